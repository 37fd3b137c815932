/*
 * Copies a student's email or phone, taken from the clicked button's Tag, to the Windows clipboard
 * through direct Win32 calls. A helper retries while another program holds the clipboard, and each
 * outcome shows a brief toast. A counter makes each toast hide only if no newer toast has replaced
 * it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SyveRio.Views
{
    public partial class AdminStudentsView : UserControl
    {
        /// <summary>
        /// Works as a token: each toast increments it, and a pending hide applies only if the value
        /// is unchanged.
        /// </summary>
        private int _toastActiveCount = 0;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        public AdminStudentsView()
        {
            InitializeComponent();
        }

        private async void CopyEmail_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold a non-empty string; otherwise the click does nothing and
            // no toast appears.
            if (sender is Button btn && btn.Tag is string email && !string.IsNullOrEmpty(email))
            {
                if (await TrySetClipboardTextAsync(email))
                {
                    ShowToastNotification("تم نسخ البريد الإلكتروني بنجاح ✅");
                }
                else
                {
                    ShowToastNotification("عذراً، فشل نسخ البريد الإلكتروني ❌");
                }
            }
        }

        private async void CopyPhone_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string phone && !string.IsNullOrEmpty(phone))
            {
                if (await TrySetClipboardTextAsync(phone))
                {
                    ShowToastNotification("تم نسخ رقم الهاتف بنجاح ✅");
                }
                else
                {
                    ShowToastNotification("عذراً، فشل نسخ رقم الهاتف ❌");
                }
            }
        }

        /// <summary>
        /// There are up to 10 attempts, each followed on failure by a 100 ms wait, so a clipboard
        /// that stays busy returns false after about 1 second. Awaiting the delay keeps the UI
        /// responsive meanwhile.
        /// </summary>
        private async Task<bool> TrySetClipboardTextAsync(string text)
        {
            // نحاول عدة مرات في حال كانت الحافظة مقفلة من قبل برنامج آخر
            for (int i = 0; i < 10; i++)
            {
                if (SetClipboardTextWin32(text))
                    return true;

                await Task.Delay(100);
            }
            return false;
        }

        private static bool SetClipboardTextWin32(string text)
        {
            // Opening fails while another process holds the clipboard; that is the case the
            // caller's retries cover.
            if (!OpenClipboard(IntPtr.Zero))
                return false;

            try
            {
                // Existing clipboard formats are cleared, so only this text remains. Any later
                // failure therefore leaves the clipboard empty.
                EmptyClipboard();

                // For "abc" this is (3 + 1) * 2 = 8 bytes: 6 for the UTF-16 characters and 2 for
                // the terminator written at offset 6.
                int byteCount = (text.Length + 1) * 2; // UTF-16 double bytes + null terminator
                // SetClipboardData requires a movable global memory block, hence this flag.
                IntPtr hGlobal = GlobalAlloc(0x0002, (nuint)byteCount); // GMEM_MOVEABLE -> 0x0002

                // Returning inside the try still runs the finally block, so the clipboard is
                // closed on this path too.
                if (hGlobal == IntPtr.Zero)
                    return false;

                IntPtr lpMem = GlobalLock(hGlobal);
                if (lpMem == IntPtr.Zero)
                {
                    GlobalFree(hGlobal);
                    return false;
                }

                // كتابة النص في ذاكرة الحافظة بصيغة Unicode
                Marshal.Copy(text.ToCharArray(), 0, lpMem, text.Length);
                // كتابة صفر إنهاء النص
                Marshal.WriteInt16(lpMem, text.Length * 2, 0);

                // The block is unlocked before it is handed to the system.
                GlobalUnlock(hGlobal);

                // Until SetClipboardData succeeds the block is still ours, so a failure frees it;
                // once it succeeds, the system owns hGlobal.
                // CF_UNICODETEXT = 13
                if (SetClipboardData(13, hGlobal) == IntPtr.Zero)
                {
                    GlobalFree(hGlobal);
                    return false;
                }

                return true;
            }
            catch
            {
                // Any exception becomes an ordinary failure, which the caller treats as a reason
                // to retry.
                return false;
            }
            finally
            {
                // Every path after a successful open reaches here, including the early returns, so
                // the clipboard is always released.
                CloseClipboard();
            }
        }

        /// <summary>
        /// Runs as async void on the UI thread. For example, if clicks come at 0 s and 1 s, the
        /// counter goes to 1 and then 2. The first delay ends at 1.5 s, finds 1 ≠ 2 and leaves the
        /// second toast visible; the second hides it at 2.5 s.
        /// </summary>
        private async void ShowToastNotification(string message)
        {
            ToastTextBlock.Text = message;
            ToastBorder.Visibility = Visibility.Visible;

            _toastActiveCount++;
            int currentToken = _toastActiveCount;

            await Task.Delay(1500);

            if (currentToken == _toastActiveCount)
            {
                ToastBorder.Visibility = Visibility.Collapsed;
            }
        }
    }
}
