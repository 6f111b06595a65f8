/*
 * The Win32 calls behind DesktopHost and Engine, as plain P/Invoke declarations.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SSWallpaper
{
    static class Native
    {
        /// <summary>
        /// Indices for GetWindowLong and SetWindowLong: the window style and the extended style.
        /// </summary>
        public const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
        /// <summary>
        /// Commands for GetWindow: the next window below in Z order, and the first child window.
        /// </summary>
        public const uint GW_HWNDNEXT = 2, GW_CHILD = 5;
        /// <summary>
        /// PrintWindow flag asking the window to render its full content, including
        /// DirectComposition output that a plain PrintWindow leaves blank.
        /// </summary>
        public const uint PW_RENDERFULLCONTENT = 2;

        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        /// <summary>
        /// Sequential layout keeps the four ints in Win32 RECT order, so it can go by ref or out to
        /// MapWindowPoints and GetWindowRect; Width and Height are computed and add no fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
            public int Width => Right - Left;
            public int Height => Bottom - Top;
        }

        /// <summary>
        /// Four bytes then two 32-bit ints, in the field order of the Win32 struct the kernel fills
        /// in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SYSTEM_POWER_STATUS
        {
            public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
            public int BatteryLifeTime, BatteryFullLifeTime;
        }

        [DllImport("user32")] public static extern IntPtr FindWindow(string cls, string name);
        [DllImport("user32")] public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string name);
        /// <summary>
        /// Returns zero if the call fails or times out; the window's reply lands in result.
        /// </summary>
        [DllImport("user32")]
        public static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam,
                                                       uint flags, uint timeout, out IntPtr result);
        [DllImport("user32")] public static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32")] public static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        /// <summary>
        /// Returning false from the callback stops the enumeration early; the caller must keep the
        /// delegate referenced until EnumWindows returns.
        /// </summary>
        [DllImport("user32")] public static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
        [DllImport("user32")] public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32")] public static extern IntPtr GetParent(IntPtr hwnd);
        [DllImport("user32")] public static extern bool IsWindow(IntPtr hwnd);
        /// <summary>
        /// With count 2 the RECT is read as two POINTs, so both corners are mapped into the target
        /// window's coordinates.
        /// </summary>
        [DllImport("user32")] public static extern int MapWindowPoints(IntPtr from, IntPtr to, ref RECT points, int count);
        [DllImport("user32")]
        public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32")] public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
        [DllImport("user32")] public static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
        [DllImport("user32")] static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
        [DllImport("user32")] public static extern bool SystemParametersInfo(uint action, uint param, string value, uint winIni);
        [DllImport("user32")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32")] public static extern bool IsZoomed(IntPtr hwnd);
        [DllImport("user32")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("shell32")] public static extern int SHQueryUserNotificationState(out int state);
        /// <summary>
        /// Private; callers use BatterySaver, which reads only the saver flag.
        /// </summary>
        [DllImport("kernel32")] static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

        /// <summary>
        /// GetClassName truncates to the buffer's capacity, and 256 covers the longest Win32 class
        /// name; if the call fails, the builder stays empty and "" is returned.
        /// </summary>
        public static string ClassOf(IntPtr hwnd)
        {
            var sb = new StringBuilder(256);
            GetClassName(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        // SystemStatusFlag is 1 while battery saver is on.
        public static bool BatterySaver() => GetSystemPowerStatus(out var s) && s.SystemStatusFlag == 1;
    }
}
