/*
 * Sets the Win32 display affinity of WPF windows so that their content is left out of screen
 * captures, and resets it afterwards. EnableProtection tries the exclude-from-capture mode first
 * and falls back to monitor-only mode. DisableProtection restores normal display. Both methods
 * return false when there is no window handle or an exception occurs.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SyveRio.Services
{
    public class ScreenProtectionService
    {
        // SetWindowDisplayAffinity flags
        private const uint WDA_NONE = 0x00000000;
        private const uint WDA_MONITOR = 0x00000001;
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011; // Windows 10 2004+

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

        /// <summary>
        /// Protects a window from being captured by screenshots or screen sharing apps (Zoom, Teams, etc).
        /// </summary>
        public static bool EnableProtection(Window window)
        {
            try
            {
                var helper = new WindowInteropHelper(window);
                // EnsureHandle creates the native window if it does not exist yet, so protection
                // can be applied before the window is shown.
                IntPtr hWnd = helper.EnsureHandle();

                if (hWnd != IntPtr.Zero)
                {
                    // A false result from this call triggers the monitor-mode fallback below.
                    bool success = SetWindowDisplayAffinity(hWnd, WDA_EXCLUDEFROMCAPTURE);
                    if (!success)
                    {
                        // Fallback to MONITOR (hides window from all screenshots, but can still be captured by external hardware capture)
                        success = SetWindowDisplayAffinity(hWnd, WDA_MONITOR);
                    }
                    System.Console.WriteLine($"[ScreenProtection] Protection enabled for window: {window.Title}. Result: {success}");
                    return success;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ScreenProtection] Error enabling protection: {ex.Message}");
            }
            return false;
        }

        public static bool DisableProtection(Window window)
        {
            try
            {
                var helper = new WindowInteropHelper(window);
                // Handle is zero when the native window was never created, and then the method
                // returns false without calling the API.
                IntPtr hWnd = helper.Handle;

                if (hWnd != IntPtr.Zero)
                {
                    // WDA_NONE turns off both capture modes, whichever one EnableProtection ended
                    // up setting.
                    bool success = SetWindowDisplayAffinity(hWnd, WDA_NONE);
                    System.Console.WriteLine($"[ScreenProtection] Protection disabled for window: {window.Title}. Result: {success}");
                    return success;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[ScreenProtection] Error disabling protection: {ex.Message}");
            }
            return false;
        }
    }
}
