/*
 * Wraps user32 and gdi32 entry points and the Win32 constants passed to them, so callers can
 * register hotkeys, read and change a window's extended style, start a system move or resize, and
 * free GDI handles. GetWindowLong and SetWindowLong pick the 32-bit or pointer-sized export by
 * process bitness, so callers use one signature either way.
 */
using System;
using System.Runtime.InteropServices;

namespace MosaicOverlayTool
{
    /// <summary>
    /// The user32 and gdi32 calls behind the global hotkeys, click-through, dragging, resizing
    /// and screen capture.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Modifier flags are ORed together for RegisterHotKey: MOD_CONTROL | MOD_SHIFT gives
        /// 0x0006, paired with one of the virtual-key codes below.
        /// </summary>
        public const uint MOD_CONTROL = 0x0002;
        public const uint MOD_SHIFT = 0x0004;
        public const uint VK_M = 0x4D;
        public const uint VK_N = 0x4E;
        public const uint VK_DELETE = 0x2E;

        /// <summary>
        /// Setting both WS_EX_LAYERED and WS_EX_TRANSPARENT in the extended style at index
        /// GWL_EXSTYLE lets mouse input pass through a window.
        /// </summary>
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_TRANSPARENT = 0x20;
        public const int WS_EX_LAYERED = 0x80000;

        /// <summary>
        /// After ReleaseCapture, sending WM_NCLBUTTONDOWN with one of these hit-test codes makes
        /// Windows run its own move loop (HTCAPTION) or edge resize loop.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HTCAPTION = 2;
        public const int HTLEFT = 10;
        public const int HTRIGHT = 11;
        public const int HTTOP = 12;
        public const int HTTOPLEFT = 13;
        public const int HTTOPRIGHT = 14;
        public const int HTBOTTOM = 15;
        public const int HTBOTTOMLEFT = 16;
        public const int HTBOTTOMRIGHT = 17;

        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        // user32 exports the pointer-sized forms only in 64-bit processes.
        public static IntPtr GetWindowLong(IntPtr hWnd, int nIndex) =>
            IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex) : new IntPtr(GetWindowLong32(hWnd, nIndex));

        /// <summary>
        /// On 32-bit, ToInt32 narrows the value, which fits because IntPtr is then four bytes.
        /// </summary>
        public static IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong) =>
            IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, nIndex, dwNewLong) : new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        /// <summary>
        /// GDI handles are not freed by the garbage collector, so each one must be released here.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);
    }
}
