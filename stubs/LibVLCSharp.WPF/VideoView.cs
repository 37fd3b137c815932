// Stand-in for LibVLCSharp.WPF's VideoView: a native child window whose handle is handed to the
// player, which draws the video into it.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF
{
    /// <summary>
    /// Unlike the library's VideoView, which is a content control that can show WPF content over
    /// the video, this is a bare native child window with no content of its own.
    /// </summary>
    public class VideoView : HwndHost
    {
        private IntPtr _hwnd;
        private MediaPlayer? _mediaPlayer;

        /// <summary>
        /// The player that draws into this control; it gets the window handle once one exists.
        /// </summary>
        public MediaPlayer? MediaPlayer
        {
            get => _mediaPlayer;
            set
            {
                if (_mediaPlayer != null && _mediaPlayer != value) _mediaPlayer.Hwnd = IntPtr.Zero;
                _mediaPlayer = value;
                if (_mediaPlayer != null && _hwnd != IntPtr.Zero) _mediaPlayer.Hwnd = _hwnd;
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyWindow(IntPtr hwnd);

        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_CLIPCHILDREN = 0x02000000;

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            _hwnd = CreateWindowEx(0, "static", string.Empty, WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN,
                0, 0, (int)Math.Max(1, ActualWidth), (int)Math.Max(1, ActualHeight), hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (_mediaPlayer != null) _mediaPlayer.Hwnd = _hwnd;
            return new HandleRef(this, _hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            if (_mediaPlayer != null) _mediaPlayer.Hwnd = IntPtr.Zero;
            DestroyWindow(hwnd.Handle);
            _hwnd = IntPtr.Zero;
        }
    }
}
