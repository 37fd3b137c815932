/*
 * Watches the local machine for screen-recording programs and reports when one is running.
 * Detection matches each process's lowercase name against a fixed list and the lowercase
 * main-window title against whole-word phrases, skipping this app's own process. A one-second
 * timer runs the scan in the background, stores the result as a flag and message, and raises
 * ViolationStatusChanged only when that state changes. CheckCurrentStatus runs the same scan on
 * demand without touching the stored state, and KillOffendingProcesses uses the same rules to end
 * matching processes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;

namespace SyveRio.Services
{
    /// <summary>
    /// Shared by the whole app through Instance; the private constructor stops other code from
    /// creating a second monitor.
    /// </summary>
    public class AudioProtectionService
    {
        private static AudioProtectionService? _instance;
        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public static AudioProtectionService Instance => _instance ??= new AudioProtectionService();

        /// <summary>
        /// Non-null only between StartMonitoring and StopMonitoring; StopMonitoring disposes it and
        /// sets it back to null.
        /// </summary>
        private System.Threading.Timer? _monitorTimer;
        private bool _isMonitoring = false;
        private bool _hasViolation = false;
        // 1 while a scan runs; a tick that finds it set is skipped, so slow scans never overlap.
        private int _scanning;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowTextLength(IntPtr hWnd);

        /// <summary>
        /// Reads a window's caption through the Win32 calls declared above and returns an empty
        /// string for a zero handle, a caption of length zero, a failed read or any exception.
        /// Callers can therefore test the result with IsNullOrEmpty instead of handling errors.
        /// </summary>
        private string GetSafeMainWindowTitle(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return string.Empty;
            try
            {
                int length = GetWindowTextLength(hWnd);
                if (length <= 0) return string.Empty;
                // The extra slot is for the terminating null that GetWindowText writes, so a
                // 10-character title needs a buffer of 11.
                var sb = new System.Text.StringBuilder(length + 1);
                int result = GetWindowText(hWnd, sb, sb.Capacity);
                return result > 0 ? sb.ToString() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Raised from SetViolation, which runs on a thread-pool thread when the timer calls it, so
        /// a UI subscriber must marshal to its own thread.
        /// </summary>
        public event Action<bool, string>? ViolationStatusChanged;

        public bool HasViolation => _hasViolation;
        public string ViolationMessage => _violationMessage;

        /// <summary>
        /// Matched against the whole lowercase process name, so "action" flags the recorder of
        /// that name but not "transaction"; each variant such as "obs64" is listed itself.
        /// </summary>
        private readonly string[] _processBlacklist = new[]
        {
            "obs", "obs32", "obs64", "obs-studio", "streamlabs", "slobs",
            "xsplit", "xsplit.core", "xsplit.broadcaster", "xsplit.gamecaster",
            "bandicam", "bdcam", "camtasia", "camtasiastudio", "camtasiaplayback", "camrecorder",
            "action", "action!", "mirillis", "fraps", "sharex", "screencast",
            "screencast-o-matic", "screencastomatic", "screenpal", "som.desktop",
            "camstudio", "apowersoft", "apowerrec", "apowersoft screen recorder",
            "snagit", "snagiteditor", "snagit32", "snagit64",
            "flashback", "flashbackrecorder", "fb recorder", "captura", "ezvid", "icecream",
            "icecream screen recorder", "tinytake", "loom", "loom.desktop",
            "movavi", "movaviscreenrecorder", "movavi recorder",
            "filmora", "wondershare filmora", "activepresenter", "debut", "smartpixel",
            "dvdvideosoft", "screencastify", "screenrec", "lightstream", "screenrecorder",
            "screenrecorder.exe", "screen-recorder", "screencapture", "screencapture.exe",
            "screen-capture", "screen-recording", "screenrecording"
        };

        private string _violationMessage = string.Empty;

        private AudioProtectionService() { }

        /// <summary>
        /// Starts a background monitor to scan for recording processes every 1 second.
        /// </summary>
        public void StartMonitoring()
        {
            // A second call while monitoring is running returns early, so it never creates a
            // second timer.
            if (_isMonitoring) return;
            _isMonitoring = true;
            _hasViolation = false;

            // A due time of 0 runs the first scan at once, and then one runs every 1000 ms.
            _monitorTimer = new System.Threading.Timer(CheckProtectionCallback, null, 0, 1000);
            Console.WriteLine("[AudioProtection] Started process monitoring.");
        }

        /// <summary>
        /// Stops the background process monitoring.
        /// </summary>
        public void StopMonitoring()
        {
            _monitorTimer?.Dispose();
            _monitorTimer = null;
            _isMonitoring = false;
            // Clears the flag directly without raising ViolationStatusChanged; the stored message
            // stays as it was.
            _hasViolation = false;
            Console.WriteLine("[AudioProtection] Stopped monitoring.");
        }

        /// <summary>
        /// Resets any active violation state (e.g. after user kills the process).
        /// </summary>
        public void ResetViolation()
        {
            // No event is raised here. If a recorder is still running, the next tick sees a state
            // that differs from the stored one and reports it again.
            _hasViolation = false;
            _violationMessage = string.Empty;
        }

        private void CheckProtectionCallback(object? state)
        {
            // Guards against a tick that was already queued when StopMonitoring ran.
            if (!_isMonitoring) return;
            if (Interlocked.Exchange(ref _scanning, 1) == 1) return;

            try
            {
                string? detected = CheckRunningProcesses();
                if (detected != null)
                {
                    SetViolation(true, $"تم كشف برنامج تسجيل نشط ({detected}). يرجى إغلاقه لمتابعة تشغيل الفيديو.");
                }
                else
                {
                    SetViolation(false, string.Empty);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AudioProtection] Monitor error: {ex.Message}");
            }
            finally
            {
                // Always releases the scan lock, even when the scan throws, so later ticks can
                // run.
                Volatile.Write(ref _scanning, 0);
            }
        }

        /// <summary>
        /// Synchronous check used when validation parameters must be performed instantly (e.g. invoking a video).
        /// </summary>
        public (bool IsBlocked, string Message) CheckCurrentStatus()
        {
            // Neither reads nor updates the stored flag and message, and it does not raise the
            // event. It works even when monitoring is stopped.
            try
            {
                string? detected = CheckRunningProcesses();
                if (detected != null)
                {
                    return (true, $"تم كشف برنامج تسجيل نشط ({detected}). يرجى إغلاقه لمتابعة تشغيل الفيديو.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AudioProtection] Quick check error: {ex.Message}");
            }
            // A scan that throws counts as not blocked.
            return (false, string.Empty);
        }

        /// <summary>
        /// Returns a description of the first match in enumeration order, or null when nothing
        /// matches. The name test runs before the title test, so a process that matches both is
        /// reported by name alone.
        /// </summary>
        private string? CheckRunningProcesses()
        {
            int currentPid = Process.GetCurrentProcess().Id;
            var processes = Process.GetProcesses();
            foreach (var p in processes)
            {
                try
                {
                    if (p.Id == currentPid) continue; // Exclude our app

                    // Process names carry no ".exe" extension. Because the name is lowercased
                    // before the exact lookup, a process named "FRAPS" matches the listed entry
                    // "fraps".
                    string name = p.ProcessName.ToLower();
                    if (_processBlacklist.Contains(name))
                    {
                        return p.ProcessName;
                    }

                    IntPtr hWnd = p.MainWindowHandle;
                    if (hWnd != IntPtr.Zero)
                    {
                        string title = GetSafeMainWindowTitle(hWnd).ToLower();
                        if (!string.IsNullOrEmpty(title))
                        {
                            // Each phrase must appear as a whole word in the lowercased title. For
                            // example, a title "my obs studio session" matches "obs studio", while
                            // "jobs studio" does not.
                            if (ContainsWord(title, "obs studio") || ContainsWord(title, "bandicam") || ContainsWord(title, "camtasia") ||
                                ContainsWord(title, "screencast") || ContainsWord(title, "screen recorder") || ContainsWord(title, "screen recording") ||
                                ContainsWord(title, "sharex") || ContainsWord(title, "movavi") || ContainsWord(title, "filmora") ||
                                ContainsWord(title, "captura") || ContainsWord(title, "loom") || ContainsWord(title, "snagit") || ContainsWord(title, "activepresenter") ||
                                ContainsWord(title, "streamlabs obs") || ContainsWord(title, "icecream screen recorder"))
                            {
                                // The title in the result is the lowercased form, for example
                                // "myapp (obs studio 30)".
                                return $"{p.ProcessName} ({title})";
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore processes that cause access denied or have already closed
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same name and title rules as CheckRunningProcesses, but checks every process
        /// instead of stopping at the first match. It returns the names of the processes whose Kill
        /// call did not throw, and it may return the same name twice when several instances are
        /// running. The stored violation state is left for the next monitor tick to clear.
        /// </summary>
        public List<string> KillOffendingProcesses()
        {
            int currentPid = Process.GetCurrentProcess().Id;
            var closed = new List<string>();
            var processes = Process.GetProcesses();
            foreach (var p in processes)
            {
                try
                {
                    if (p.Id == currentPid) continue;

                    string name = p.ProcessName.ToLower();
                    bool offending = _processBlacklist.Contains(name);

                    if (!offending)
                    {
                        IntPtr hWnd = p.MainWindowHandle;
                        if (hWnd != IntPtr.Zero)
                        {
                            string title = GetSafeMainWindowTitle(hWnd).ToLower();
                            if (!string.IsNullOrEmpty(title))
                            {
                                if (ContainsWord(title, "obs studio") || ContainsWord(title, "bandicam") || ContainsWord(title, "camtasia") ||
                                    ContainsWord(title, "screencast") || ContainsWord(title, "screen recorder") || ContainsWord(title, "screen recording") ||
                                    ContainsWord(title, "sharex") || ContainsWord(title, "movavi") || ContainsWord(title, "filmora") ||
                                    ContainsWord(title, "captura") || ContainsWord(title, "loom") || ContainsWord(title, "snagit") || ContainsWord(title, "activepresenter") ||
                                    ContainsWord(title, "streamlabs obs") || ContainsWord(title, "icecream screen recorder"))
                                {
                                    offending = true;
                                }
                            }
                        }
                    }

                    if (offending)
                    {
                        // The name is read before Kill, while the process is still certain to be
                        // alive.
                        string pName = p.ProcessName;
                        p.Kill();
                        closed.Add(pName);
                        Console.WriteLine($"[AudioProtection] Successfully killed process: {pName}");
                    }
                }
                catch (Exception ex)
                {
                    // A process that refuses termination, or exits first, is logged and skipped,
                    // and the loop goes on to the rest.
                    Console.WriteLine($"[AudioProtection] Failed to kill process: {ex.Message}");
                }
            }
            return closed;
        }

        /// <summary>
        /// Whole words only, so a title such as "Bloomberg" does not match "loom".
        /// </summary>
        private static bool ContainsWord(string text, string word) =>
            Regex.IsMatch(text, $@"\b{Regex.Escape(word)}\b");

        private void SetViolation(bool violated, string message)
        {
            // Compares the message as well as the flag, so moving from one detected recorder to
            // another re-raises the event with the new text even though the flag stays true.
            if (_hasViolation != violated || _violationMessage != message)
            {
                _hasViolation = violated;
                _violationMessage = message;
                ViolationStatusChanged?.Invoke(violated, message);
                Console.WriteLine($"[AudioProtection] Violation Status changed to: {violated}. Message: {message}");
            }
        }
    }
}
