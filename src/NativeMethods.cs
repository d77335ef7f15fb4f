using System;
using System.Runtime.InteropServices;

namespace CloudStation
{
    // Win32 rectangle, as GetWindowRect fills it
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    internal static class NativeMethods
    {
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string? lpWindowName);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        // Shows or hides the Windows taskbar (the Shell_TrayWnd window)
        public static void SetWindowsTaskbarVisibility(bool visible)
        {
            IntPtr taskbar = FindWindow("Shell_TrayWnd", null);
            // FindWindow gives IntPtr.Zero when no Shell_TrayWnd window exists; the taskbar is
            // then left as it is.
            if (taskbar != IntPtr.Zero)
            {
                // ShowWindow's result reports the earlier visibility, not success, so it is not
                // checked.
                ShowWindow(taskbar, visible ? SW_SHOW : SW_HIDE);
            }
        }
    }
}
