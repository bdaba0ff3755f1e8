/*
 * Shows a native context menu at the cursor for the tray icon. The menu offers settings pages, a
 * pause toggle and exit. It is rebuilt on every call, so the pause item and the Pro label always
 * reflect the current state.
 */
using PadPilot.Shell;

namespace PadPilot.UI;

/// <summary>The notification-area menu, a real Win32 menu.</summary>
internal static class TrayMenu
{
    public static void Show(PadPilotApp app)
    {
        var menu = new NativeMenu();
        menu.Add("Settings", () => app.OpenSettings(), isDefault: true, glyph: "\uE713");
        menu.Add("Gestures", () => app.OpenSettings("gestures"), glyph: "\uE7C9");
        menu.Add(app.Pro ? "App profiles" : "App profiles  (Pro)", () => app.OpenSettings("profiles"), glyph: "\uE71D");
        menu.Separator();

        // Only one of the two items is shown, chosen from the saved Paused flag, so the menu
        // offers the opposite of the current state.
        if (app.Settings.Paused)
            menu.Add("Resume gestures", () => app.SetPaused(false), glyph: "\uE768");
        else
            menu.Add("Pause gestures", () => app.SetPaused(true), glyph: "\uE769");
        menu.Separator();

        menu.Add("Exit PadPilot", app.Exit, glyph: "\uE711");

        // The cursor position is read when the menu opens, so the menu appears where the icon was
        // clicked.
        Native.GetCursorPos(out var pt);
        menu.Show(app.MessageHandle, pt.X, pt.Y);
    }
}
