/*
 * Keeps one notification-area icon whose tooltip reflects whether gestures are paused, missing a
 * touchpad, or on. Every call goes through Data, which stamps the same window handle and id 1.
 * That shared pair is how the later modify and delete calls find the icon added by Recreate.
 * HandleMessage is fed the app window's messages and turns left and right clicks on the icon into
 * the settings window or the tray menu.
 */
using System.Runtime.InteropServices;
using PadPilot.Shell;

namespace PadPilot.UI;

/// <summary>Own tray icon via Win32.</summary>
internal sealed class TrayIcon : IDisposable
{
    const int CallbackMessage = 0x800A; // WM_APP + 10
    const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x10;

    private readonly PadPilotApp _app;
    private readonly nint _icon;

    [DllImport("shell32.dll", EntryPoint = "ExtractIconEx", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, nint large, out nint small, uint count);

    public TrayIcon(PadPilotApp app)
    {
        _app = app;
        // Takes the small icon at index 0 of the running executable. If extraction fails, _icon
        // stays 0, and Dispose checks for that.
        ExtractIconEx(Environment.ProcessPath!, 0, 0, out _icon, 1);
        Recreate();
    }

    public void Recreate()
    {
        // NIM_ADD with message, icon and tip registers the icon and its callback message. The call
        // can be repeated to put the icon back.
        var data = Data(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        Native.Shell_NotifyIcon(NIM_ADD, ref data);
    }

    public void Update()
    {
        // Only the tip flag is set, so a refresh changes the tooltip text and leaves the icon and
        // callback as they are.
        var data = Data(NIF_TIP);
        Native.Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    public void Balloon(string text)
    {
        var data = Data(NIF_INFO);
        data.szInfo = text;
        data.szInfoTitle = "PadPilot";
        data.dwInfoFlags = 1; // NIIF_INFO
        Native.Shell_NotifyIcon(NIM_MODIFY, ref data);
    }

    private Native.NOTIFYICONDATA Data(uint flags)
    {
        var tip = "PadPilot";
        if (_app.Settings.Paused) tip += " · paused";
        else if (!_app.HasTouchpad) tip += " · no touchpad found";
        else tip += " · gestures on";
        // The tooltip buffer holds 128 characters including its terminating null, so longer text
        // is cut to 127.
        if (tip.Length > 127) tip = tip[..127];
        return new Native.NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<Native.NOTIFYICONDATA>(),
            hWnd = _app.MessageHandle,
            uID = 1,
            uFlags = flags,
            uCallbackMessage = CallbackMessage,
            hIcon = _icon,
            szTip = tip,
            szInfo = "",
            szInfoTitle = "",
        };
    }

    public bool HandleMessage(int msg, nint wParam, nint lParam)
    {
        if (msg != CallbackMessage) return false;
        // The low word of lParam carries the mouse message for the icon; any other value is
        // accepted without doing anything.
        switch ((int)lParam & 0xFFFF)
        {
            case 0x202: // left button up
                _app.OpenSettings();
                break;
            case 0x205: // right button up
                TrayMenu.Show(_app);
                break;
        }
        // Any callback message counts as handled, while all other messages return false so the
        // caller can process them.
        return true;
    }

    public void Dispose()
    {
        var data = Data(0);
        Native.Shell_NotifyIcon(NIM_DELETE, ref data);
        if (_icon != 0) Native.DestroyIcon(_icon);
    }
}
