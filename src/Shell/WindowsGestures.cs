/*
 * Reads the current user's touchpad switches from the registry and checks them against PadPilot's
 * bindings, giving back a list of clashes. Each clash holds a gesture-family prefix and a message
 * for the user. Find opens the registry key once, tests four Windows switches in a fixed order,
 * and adds an entry only where PadPilot also acts on that family. The key is disposed when Find
 * returns.
 */
using Microsoft.Win32;
using PadPilot.Core;

namespace PadPilot.Shell;

/// <summary>
/// Looks for Windows' own three-finger and four-finger gestures.
///
/// PadPilot draws its own multi-finger gestures on top of Windows' ones rather than
/// replacing them. When a gesture is set to do something, Windows' same gesture has
/// to be switched off in Windows' own settings first, or the two will both run.
/// Windows' switches are only read here, never written.
/// </summary>
internal static class WindowsGestures
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\PrecisionTouchPad";

    /// <summary>Windows' own Touchpad page, which is where these are turned off.</summary>
    public const string SettingsPage = "ms-settings:devices-touchpad";

    /// <summary>
    /// The gestures PadPilot uses that Windows is also using, so turning both on at
    /// once will give a result nobody asked for. A gesture counts when PadPilot
    /// acts on it and Windows has its switch on; a switch that is missing counts as on.
    /// </summary>
    public static List<Clash> Find(Settings settings, bool pro)
    {
        var clashes = new List<Clash>();

        // OpenSubKey opens the key read-only and returns null when it does not exist; the using
        // declaration disposes it when Find returns.
        using var key = Registry.CurrentUser.OpenSubKey(Key);

        // A switch counts as off only when the key exists and holds an integer zero. A missing
        // key, a missing value or a non-integer value all count as on, so a DWORD of 1 is on and 0
        // is off.
        bool On(string name) => key?.GetValue(name) is int value ? value != 0 : true;

        // A Windows gesture only counts where PadPilot would act as well, because
        // that is the two fighting over it.
        bool PadPilotUses(string prefix) =>
            Gestures.All.Any(t => t.Id.StartsWith(prefix) && Resolver.IsBound(settings, t.Id, pro));

        // Three-finger drag clashes with Windows' three-finger swipes even when no swipe3 gesture
        // is bound, but only with pro, which is the same condition Settings.Tuning applies to
        // ThreeFingerDrag.
        if (On("ThreeFingerSlideEnabled") && (PadPilotUses("swipe3") || (settings.ThreeFingerDrag && pro)))
            clashes.Add(new Clash("swipe3",
                "Windows also uses three-finger swipes. Set Windows' \"Three-finger gestures › Swipes\" to Nothing, or both will run."));
        if (On("ThreeFingerTapEnabled") && PadPilotUses("tap3"))
            clashes.Add(new Clash("tap3",
                "Windows also uses the three-finger tap. Set Windows' \"Three-finger gestures › Taps\" to Nothing, or both will run."));
        if (On("FourFingerSlideEnabled") && PadPilotUses("swipe4"))
            clashes.Add(new Clash("swipe4",
                "Windows also uses four-finger swipes. Set Windows' \"Four-finger gestures › Swipes\" to Nothing, or both will run."));
        if (On("FourFingerTapEnabled") && PadPilotUses("tap4"))
            clashes.Add(new Clash("tap4",
                "Windows also uses the four-finger tap. Set Windows' \"Four-finger gestures › Taps\" to Nothing, or both will run."));

        return clashes;
    }

    /// <summary>
    /// Prefix is the same prefix that was tested with PadPilotUses; Message is the sentence to show
    /// the user.
    /// </summary>
    public sealed record Clash(string Prefix, string Message);
}
