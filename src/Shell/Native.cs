/*
 * The Win32 declarations the app's own files call through Native: monitors, the cursor and the
 * foreground window for Screens; popup menus and uxtheme's menu theming for NativeMenu; DWM frame,
 * corner and acrylic attributes for Glass; extended styles and placement for Overlay; the
 * notification-area icon for TrayIcon; the pause hotkey and the taskbar broadcast for PadPilotApp;
 * synthetic input and the workstation lock for the Engine. Every signature, layout and value is
 * Windows' own; strings are UTF-16, so the W exports are bound, and handles are nint.
 */
using System.Runtime.InteropServices;

namespace PadPilot.Shell;

internal static class Native
{
    // ------------------------------------------------------------------ shared

    /// <summary>Edges in physical pixels; Right and Bottom are exclusive.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X, Y;
    }

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    /// <summary>Returns the window's thread id; the process id comes back through processId.</summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    // ------------------------------------------------------------------ Screens

    public const uint MONITORINFOF_PRIMARY = 0x1;
    /// <summary>MONITOR_DPI_TYPE: the DPI after the user's scale setting, the one to lay out by.</summary>
    public const int MDT_EFFECTIVE_DPI = 0;
    public const int USER_DEFAULT_SCREEN_DPI = 96;

    /// <summary>
    /// MONITORINFOEXW. cbSize is an int because callers fill it from Marshal.SizeOf; the device
    /// name is a fixed buffer of 32 UTF-16 characters (CCHDEVICENAME).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    /// <summary>
    /// HIGHCONTRASTW. The scheme name is left a raw pointer: it points at system memory that the
    /// marshaller must not copy or free.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HIGHCONTRAST
    {
        public int cbSize;
        public uint dwFlags;
        public nint lpszDefaultScheme;
    }

    /// <summary>MONITORENUMPROC: return true to go on to the next monitor.</summary>
    public delegate bool MonitorEnumProc(nint hMonitor, nint hdcMonitor, ref RECT lprcMonitor, nint dwData);

    /// <summary>Calls back synchronously, so a lambda passed here needs no keeping alive.</summary>
    [DllImport("user32.dll")]
    public static extern bool EnumDisplayMonitors(nint hdc, nint lprcClip, MonitorEnumProc lpfnEnum, nint dwData);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFOEX lpmi);

    /// <summary>Returns an HRESULT: 0 (S_OK) on success. Windows 8.1 and later.</summary>
    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    /// <summary>The SPI_GETHIGHCONTRAST form: uiParam is the struct's size.</summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool SystemParametersInfo(uint uiAction, int uiParam, ref HIGHCONTRAST pvParam, uint fWinIni);

    // ------------------------------------------------------------------ NativeMenu

    public const uint MF_STRING = 0x0, MF_GRAYED = 0x1, MF_CHECKED = 0x8, MF_POPUP = 0x10,
        MFT_RADIOCHECK = 0x200, MF_SEPARATOR = 0x800;
    public const uint TPM_RIGHTBUTTON = 0x2, TPM_RETURNCMD = 0x100;

    [DllImport("user32.dll")]
    public static extern nint CreatePopupMenu();

    /// <summary>
    /// uIDNewItem is a UINT_PTR: the command id, or the submenu's handle for an MF_POPUP item.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool AppendMenu(nint hMenu, uint uFlags, nint uIDNewItem, string? lpNewItem);

    [DllImport("user32.dll")]
    public static extern bool SetMenuDefaultItem(nint hMenu, uint uItem, uint fByPos);

    /// <summary>With TPM_RETURNCMD the result is the chosen item's id, or 0 when none was.</summary>
    [DllImport("user32.dll")]
    public static extern int TrackPopupMenuEx(nint hMenu, uint uFlags, int x, int y, nint hwnd, nint lptpm);

    [DllImport("user32.dll")]
    public static extern bool DestroyMenu(nint hMenu);

    /// <summary>uxtheme's undocumented process-wide theme choice for menus (Windows 10 1903+).</summary>
    public enum PreferredAppMode
    {
        ForceDark = 2,
        ForceLight = 3,
    }

    /// <summary>Exported by ordinal only; returns the previous mode.</summary>
    [DllImport("uxtheme.dll", EntryPoint = "#135")]
    public static extern PreferredAppMode SetPreferredAppMode(PreferredAppMode appMode);

    /// <summary>Exported by ordinal only; makes menus already themed pick up the new mode.</summary>
    [DllImport("uxtheme.dll", EntryPoint = "#136")]
    public static extern void FlushMenuThemes();

    // ------------------------------------------------------------------ Glass

    public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;

    /// <summary>The value set with DWMWA_WINDOW_CORNER_PREFERENCE (DWMWCP_ROUND).</summary>
    public enum DWM_WINDOW_CORNER_PREFERENCE
    {
        Round = 2,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MARGINS
    {
        public int Left, Right, Top, Bottom;
    }

    /// <summary>Returns an HRESULT.</summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmExtendFrameIntoClientArea(nint hWnd, ref MARGINS pMarInset);

    /// <summary>Returns an HRESULT; every attribute the app sets is a 4-byte int.</summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(nint hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    /// <summary>ACCENT_POLICY, the value of WCA_ACCENT_POLICY; GradientColor is 0xAABBGGRR.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AccentPolicy
    {
        public int AccentState;
        public int AccentFlags;
        public int GradientColor;
        public int AnimationId;
    }

    public enum WindowCompositionAttribute
    {
        WCA_ACCENT_POLICY = 19,
    }

    /// <summary>WINDOWCOMPOSITIONATTRIBDATA: Data points at the attribute's value, SizeOfData bytes long.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WindowCompositionAttributeData
    {
        public WindowCompositionAttribute Attribute;
        public nint Data;
        public int SizeOfData;
    }

    [DllImport("user32.dll")]
    public static extern bool SetWindowCompositionAttribute(nint hwnd, ref WindowCompositionAttributeData data);

    // ------------------------------------------------------------------ Overlay

    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000,
        WS_EX_NOACTIVATE = 0x08000000;
    public const nint HWND_TOPMOST = -1;
    public const uint SWP_NOSIZE = 0x1, SWP_NOACTIVATE = 0x10;

    /// <summary>
    /// 32-bit user32 has no GetWindowLongPtrW export (the header maps it to GetWindowLongW), so the
    /// export is picked by pointer size.
    /// </summary>
    public static nint GetWindowLongPtr(nint hWnd, int nIndex) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex) : GetWindowLong32(hWnd, nIndex);

    /// <summary>Picked by pointer size like GetWindowLongPtr; returns the previous value.</summary>
    public static nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong) =>
        IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, nIndex, dwNewLong) : SetWindowLong32(hWnd, nIndex, (int)dwNewLong);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr64(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong32(nint hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

    // ------------------------------------------------------------------ TrayIcon

    /// <summary>
    /// NOTIFYICONDATAW in its full (Vista and later) form, which is what cbSize announces. The
    /// text fields are fixed UTF-16 buffers of 128, 256 and 64 characters, null included.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        /// <summary>A union with uTimeout.</summary>
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA lpData);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(nint hIcon);

    // ------------------------------------------------------------------ PadPilotApp

    public const int WM_HOTKEY = 0x0312;
    public const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll")]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>Returns the message number, in 0xC000-0xFFFF, or 0 on failure.</summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern uint RegisterWindowMessage(string lpString);

    // ------------------------------------------------------------------ Engine

    public const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2;
    public const uint MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_LEFTDOWN = 0x2, MOUSEEVENTF_LEFTUP = 0x4,
        MOUSEEVENTF_MIDDLEDOWN = 0x20, MOUSEEVENTF_MIDDLEUP = 0x40, MOUSEEVENTF_WHEEL = 0x800,
        MOUSEEVENTF_HWHEEL = 0x1000;
    /// <summary>One wheel notch, in mouseData units.</summary>
    public const int WHEEL_DELTA = 120;

    /// <summary>
    /// INPUT: the union starts pointer-aligned after type (offset 8 on 64-bit, 4 on 32-bit), so
    /// Marshal.SizeOf gives 40 or 28, the cbSize SendInput checks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion U;
    }

    /// <summary>MOUSEINPUT is the largest member of Windows' union, so leaving HARDWAREINPUT out keeps the size.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public nint dwExtraInfo;
    }

    /// <summary>Returns how many inputs were inserted; fewer than nInputs when blocked (UIPI).</summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    public static extern bool LockWorkStation();
}
