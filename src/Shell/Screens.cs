/*
 * Finds the connected displays and the one under the mouse pointer, brings a window to the front,
 * and reads the user's theme, accent and high-contrast settings. Screens asks Win32 for every
 * monitor's bounds, work area and DPI scale, all in physical pixels. Displays then picks one of
 * them, either by hit-testing a point or by the shortest distance to it. SystemTheme reads its
 * values fresh on every access, so a property read always sees the current setting.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using static PadPilot.Shell.Native;

namespace PadPilot.Shell;

/// <summary>A rectangle in physical pixels.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Right and Bottom are exclusive edges, one past the last pixel.
    /// </summary>
    public int Right => X + Width;
    public int Bottom => Y + Height;

    /// <summary>
    /// The test is half-open, so two displays that share an edge never both contain the same point.
    /// </summary>
    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;

    /// <summary>
    /// Left 10 and right 30 give a width of 20.
    /// </summary>
    public static PixelRect FromEdges(int left, int top, int right, int bottom) =>
        new(left, top, right - left, bottom - top);
}

/// <summary>
/// One display: its bounds and work area in physical pixels, its DPI scale, and whether
/// it is the primary one.
/// </summary>
public sealed record MonitorInfo(string Device, PixelRect Bounds, PixelRect WorkArea, double Scale, bool Primary);

/// <summary>A pad's physical size, the contacts it reports, and whether the size was
/// guessed.</summary>
public sealed record PadInfo(double WidthMm, double HeightMm, int MaxContacts, bool SizeGuessed);

internal static class Screens
{
    public static List<MonitorInfo> Monitors()
    {
        var list = new List<MonitorInfo>();
        // The callback runs once for each display. Returning true keeps the enumeration going, and
        // a monitor whose info lookup fails is left out of the list.
        EnumDisplayMonitors(nint.Zero, nint.Zero, (handle, _, ref rect, _) =>
        {
            // cbSize has to be set before the call, because Win32 uses it to tell which form of
            // the struct it is filling.
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (GetMonitorInfo(handle, ref info))
            {
                // The scale is the effective DPI divided by the default 96. For example, 144 DPI
                // gives 1.5, and a failed or zero reading gives 1.0.
                double scale = GetDpiForMonitor(handle, MDT_EFFECTIVE_DPI, out var x, out _) == 0 && x > 0
                    ? x / (double)USER_DEFAULT_SCREEN_DPI : 1.0;
                list.Add(new MonitorInfo(info.szDevice, Rect(info.rcMonitor), Rect(info.rcWork), scale,
                    (info.dwFlags & MONITORINFOF_PRIMARY) != 0));
            }
            return true;
        }, nint.Zero);
        return list;
    }

    private static PixelRect Rect(RECT r) => PixelRect.FromEdges(r.Left, r.Top, r.Right, r.Bottom);

    public static MonitorInfo AtPointer()
    {
        var monitors = Monitors();
        GetCursorPos(out var p);
        return Displays.At(monitors, p.X, p.Y);
    }

    /// <summary>
    /// Windows may deny a plain SetForegroundWindow from a process that is not the foreground
    /// one. Attaching to the foreground thread's input queue (and restoring it after) is the
    /// legal escape.
    /// </summary>
    public static void ForceForeground(nint hwnd)
    {
        var fg = GetForegroundWindow();
        if (fg == hwnd)
            return;
        var fgThread = GetWindowThreadProcessId(fg, out _);
        var ours = GetCurrentThreadId();
        // The thread is attached only when a foreground thread exists and is not our own. It is
        // detached only if the attach succeeded.
        bool attached = fgThread != 0 && fgThread != ours && AttachThreadInput(ours, fgThread, true);
        try { SetForegroundWindow(hwnd); }
        finally { if (attached) AttachThreadInput(ours, fgThread, false); }
    }
}

/// <summary>
/// Screen selection and hit-testing on physical-pixel bounds.
/// </summary>
public static class Displays
{
    /// <summary>
    /// Needs at least one monitor. When none is flagged primary, the first in the list is used.
    /// </summary>
    public static MonitorInfo Primary(IReadOnlyList<MonitorInfo> monitors) =>
        monitors.FirstOrDefault(m => m.Primary) ?? monitors[0];

    /// <summary>
    /// A point that lies between or outside all displays goes to the nearest one. OrderBy is
    /// stable, so on a tie the display listed first wins.
    /// </summary>
    public static MonitorInfo At(IReadOnlyList<MonitorInfo> monitors, int x, int y) =>
        monitors.FirstOrDefault(m => m.Bounds.Contains(x, y))
        ?? monitors.OrderBy(m => Distance(m.Bounds, x, y)).First();

    private static long Distance(PixelRect r, int x, int y)
    {
        // With bounds (0,0,100,100) and x = 105, dx is 105 - 100 + 1 = 6, the distance to the last
        // column at 99. The function returns the squared distance, so no square root is needed.
        long dx = x < r.X ? r.X - x : x >= r.Right ? x - r.Right + 1 : 0;
        long dy = y < r.Y ? r.Y - y : y >= r.Bottom ? y - r.Bottom + 1 : 0;
        return dx * dx + dy * dy;
    }
}

/// <summary>
/// Windows' light/dark preference, accent colour and high-contrast state, for matching the
/// native menu and badge to the taskbar. The theme values are read from HKCU, and a missing
/// value falls back to a default rather than failing.
/// </summary>
internal static class SystemTheme
{
    private const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const int SPI_GETHIGHCONTRAST = 0x0042;
    private const int HCF_HIGHCONTRASTON = 0x0001;

    public static bool Dark
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Personalize);
            // A missing key or value counts as light.
            return key?.GetValue("AppsUseLightTheme") is int v ? v == 0 : false;
        }
    }

    /// <summary>Dark unless the system theme is set; an unset value counts as dark.</summary>
    public static bool TaskbarDark
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Personalize);
            return key?.GetValue("SystemUsesLightTheme") is int v ? v == 0 : true;
        }
    }

    /// <summary>The accent as 0xRRGGBB (the registry stores it R low byte); Windows blue
    /// when unset.</summary>
    public static int Accent
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\DWM");
            // A missing key or a value that is not a DWORD falls back to the default colour.
            if (key?.GetValue("AccentColor") is not int v)
                return 0x0078D4;
            // The red and blue bytes are swapped, so 0x00332211 becomes 0x112233. The top byte is
            // dropped.
            return ((v & 0xFF) << 16) | ((v >> 8 & 0xFF) << 8) | (v >> 16 & 0xFF);
        }
    }

    public static bool HighContrast
    {
        get
        {
            var hc = new HIGHCONTRAST { cbSize = Marshal.SizeOf<HIGHCONTRAST>() };
            // If the query fails, high contrast counts as off.
            return SystemParametersInfo(SPI_GETHIGHCONTRAST, hc.cbSize, ref hc, 0)
                && (hc.dwFlags & HCF_HIGHCONTRASTON) != 0;
        }
    }
}
