/*
 * Turns the choices stored in a binding into what the rest of the program needs: the keystroke for
 * each preset, the key pair and the travel per step for adjusting gestures, display names and
 * glyphs, and shortened or normalised targets. Everything is static and holds no state, and each
 * method is a pure mapping from its input. A Preset or Adjust member that has no arm in a switch
 * falls to that switch's default arm: null keys, the enum's own name, a generic glyph or a 6 mm
 * step.
 */
using System.IO;

namespace PadPilot.Core;

/// <summary>The things a gesture can be told to do.</summary>
public static class Actions
{
    /// <summary>Builds a hotkey from a virtual-key code and its modifiers.</summary>
    private static Hotkey Key(int vk, bool ctrl = false, bool alt = false, bool shift = false, bool win = false) =>
        new(ctrl, alt, shift, win, vk);

    // Virtual-key codes used below.
    private const int Tab = 0x09, Left = 0x25, Up = 0x26, Right = 0x27, Down = 0x28,
                      F4 = 0x73, Period = 0xBE;

    // Media keys, also written out so anyone editing them can see what they press.
    public const int VolumeMute = 0xAD, VolumeDown = 0xAE, VolumeUp = 0xAF,
                     MediaNext = 0xB0, MediaPrevious = 0xB1, MediaPlayPause = 0xB3;

    // Browser keys.
    private const int BrowserBack = 0xA6, BrowserForward = 0xA7, BrowserRefresh = 0xA8;

    /// <summary>
    /// Each arm builds a new Hotkey. One with no modifiers set is a single key press, as for the
    /// browser and media keys. Lock, MiddleClick and any preset without an arm give null, so
    /// callers need another way to carry them out.
    /// </summary>
    public static Hotkey? PresetKeys(Preset preset) => preset switch
    {
        Preset.TaskView        => Key(Tab, win: true),
        Preset.ShowDesktop     => Key(0x44, win: true),
        Preset.SwitchApp       => Key(Tab, alt: true),
        Preset.NextDesktop     => Key(Right, ctrl: true, win: true),
        Preset.PreviousDesktop => Key(Left, ctrl: true, win: true),
        Preset.NewDesktop      => Key(0x44, ctrl: true, win: true),   // new virtual desktop
        Preset.SnapLeft        => Key(Left, win: true),
        Preset.SnapRight       => Key(Right, win: true),
        Preset.Maximise        => Key(Up, win: true),
        Preset.Minimise        => Key(Down, win: true),
        Preset.CloseWindow     => Key(F4, alt: true),
        Preset.NextTab         => Key(Tab, ctrl: true),
        Preset.PreviousTab     => Key(Tab, ctrl: true, shift: true),
        Preset.NewTab          => Key(0x54, ctrl: true),            // T
        Preset.CloseTab        => Key(0x57, ctrl: true),            // W
        Preset.ReopenTab       => Key(0x54, ctrl: true, shift: true),
        Preset.Back            => Key(BrowserBack),
        Preset.Forward         => Key(BrowserForward),
        Preset.Refresh         => Key(BrowserRefresh),
        Preset.Copy            => Key(0x43, ctrl: true),
        Preset.Paste           => Key(0x56, ctrl: true),
        Preset.Cut             => Key(0x58, ctrl: true),
        Preset.Undo            => Key(0x5A, ctrl: true),
        Preset.Redo            => Key(0x59, ctrl: true),
        Preset.SelectAll       => Key(0x41, ctrl: true),
        Preset.Search          => Key(0x53, win: true),
        Preset.Notifications   => Key(0x4E, win: true),
        Preset.QuickSettings   => Key(0x41, win: true),
        Preset.Clipboard       => Key(0x56, win: true),
        Preset.Emoji           => Key(Period, win: true),
        Preset.Screenshot      => Key(0x53, win: true, shift: true),
        Preset.FileExplorer    => Key(0x45, win: true),
        Preset.WindowsSettings => Key(0x49, win: true),
        Preset.PlayPause       => Key(MediaPlayPause),
        Preset.NextTrack       => Key(MediaNext),
        Preset.PreviousTrack   => Key(MediaPrevious),
        Preset.Mute            => Key(VolumeMute),
        // Lock and MiddleClick have no keystroke: one is a call to the system,
        // the other is a mouse button.
        _                      => null,
    };

    /// <summary>
    /// Every preset has an arm here, including Lock and MiddleClick, which have no keys. The
    /// default arm shows the enum member's own name, so an unlisted preset still gets a label.
    /// </summary>
    public static string PresetName(Preset preset) => preset switch
    {
        Preset.TaskView        => "Task View",
        Preset.ShowDesktop     => "Show desktop",
        Preset.SwitchApp       => "Switch to the last app",
        Preset.NextDesktop     => "Next desktop",
        Preset.PreviousDesktop => "Previous desktop",
        Preset.NewDesktop      => "New desktop",
        Preset.SnapLeft        => "Snap window left",
        Preset.SnapRight       => "Snap window right",
        Preset.Maximise        => "Maximise window",
        Preset.Minimise        => "Minimise window",
        Preset.CloseWindow     => "Close window",
        Preset.NextTab         => "Next tab",
        Preset.PreviousTab     => "Previous tab",
        Preset.NewTab          => "New tab",
        Preset.CloseTab        => "Close tab",
        Preset.ReopenTab       => "Reopen closed tab",
        Preset.Back            => "Back",
        Preset.Forward         => "Forward",
        Preset.Refresh         => "Refresh",
        Preset.Copy            => "Copy",
        Preset.Paste           => "Paste",
        Preset.Cut             => "Cut",
        Preset.Undo            => "Undo",
        Preset.Redo            => "Redo",
        Preset.SelectAll       => "Select all",
        Preset.Search          => "Search",
        Preset.Notifications   => "Notifications",
        Preset.QuickSettings   => "Quick settings",
        Preset.Clipboard       => "Clipboard history",
        Preset.Emoji           => "Emoji panel",
        Preset.Screenshot      => "Screenshot (snip)",
        Preset.FileExplorer    => "File Explorer",
        Preset.WindowsSettings => "Windows Settings",
        Preset.Lock            => "Lock the PC",
        Preset.PlayPause       => "Play / pause",
        Preset.NextTrack       => "Next track",
        Preset.PreviousTrack   => "Previous track",
        Preset.Mute            => "Mute",
        Preset.MiddleClick     => "Middle click",
        _                      => preset.ToString(),
    };

    /// <summary>The name shown for each thing an adjusting gesture can move.</summary>
    public static string AdjustName(Adjust adjust) => adjust switch
    {
        Adjust.Volume      => "Volume",
        Adjust.Brightness  => "Brightness",
        Adjust.Seek        => "Seek in a video",
        Adjust.Scroll      => "Scroll sideways",
        Adjust.Zoom        => "Zoom",
        Adjust.Tabs        => "Switch tabs",
        Adjust.Desktops    => "Switch desktops",
        Adjust.Apps        => "Flick through open apps",
        Adjust.Keys        => "My own keys",
        _                  => adjust.ToString(),
    };

    /// <summary>
    /// The keys an adjusting gesture presses for one step up and one step down,
    /// or null where the step is not a fixed pair of keys.
    /// </summary>
    public static (Hotkey Up, Hotkey Down)? AdjustKeys(Adjust adjust) => adjust switch
    {
        Adjust.Volume   => (Key(VolumeUp), Key(VolumeDown)),
        Adjust.Seek     => (Key(Right), Key(Left)),                    // forward and back
        Adjust.Tabs     => (Key(Tab, ctrl: true), Key(Tab, ctrl: true, shift: true)),
        Adjust.Desktops => (Key(Right, ctrl: true, win: true), Key(Left, ctrl: true, win: true)),
        _               => null,
    };

    /// <summary>
    /// The base travel per step, in millimetres, for what an adjusting gesture
    /// moves, before speed is applied.
    /// </summary>
    private static double BaseStepMm(Adjust adjust) => adjust switch
    {
        Adjust.Scroll                            => 0.8,
        Adjust.Volume or Adjust.Brightness      => 1.2,
        Adjust.Seek or Adjust.Zoom               => 4.0,
        Adjust.Tabs or Adjust.Apps               => 8.0,
        Adjust.Desktops                         => 14.0,
        _                                           => 6.0,
    };

    /// <summary>
    /// Millimetres of travel per step of an adjusting gesture: the base step for
    /// what it moves, times 6 over speed plus 1 (three times the base at speed 1,
    /// six elevenths of it at speed 10), and four and a half times that for a twist.
    /// </summary>
    public static double StepSize(Binding binding, bool twist)
    {
        // A Speed outside 1 to 10 is treated as the nearer end, so the divisor runs from 2 to 11.
        // At the default speed of 5 the scale is 6 / 6 = 1, and the base step is used as it is.
        var scale = 6.0 / (Math.Clamp(binding.Speed, 1, 10) + 1);
        // Worked examples: Desktops at speed 1 gives 14 × 3 = 42 mm per step, and Scroll at speed
        // 10 gives 0.8 × 6 / 11 ≈ 0.44 mm.
        var step = BaseStepMm(binding.Adjust) * scale;
        // A twist set to Volume at speed 5 needs 1.2 × 4.5 = 5.4 mm of travel per step, so for the
        // same travel it steps less often than a slide does.
        return twist ? step * 4.5 : step;
    }

    /// <summary>
    /// A target trimmed to what people recognise, kept out here so the page and
    /// the tray name it the same way. The file name for an app, the host name
    /// for a link.
    /// </summary>
    public static string ShortTarget(string target)
    {
        // Surrounding whitespace goes first, then quote marks at either end, so a quoted path such
        // as "C:\Tools\app.exe" is examined as C:\Tools\app.exe.
        var trimmed = target.Trim().Trim('"');
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
            return uri.Host.StartsWith("www.", StringComparison.Ordinal) ? uri.Host[4..] : uri.Host;
        // Text that the path routine rejects with an ArgumentException is returned as trimmed
        // rather than passed up to the caller.
        try
        {
            // Trailing slashes and backslashes are removed first, so a folder path such as
            // C:\Tools\ shows Tools rather than an empty name.
            var file = Path.GetFileName(trimmed.TrimEnd('\\', '/'));
            // When nothing follows the last separator, the whole trimmed text is shown instead of
            // an empty label.
            return file.Length > 0 ? file : trimmed;
        }
        catch (ArgumentException) { return trimmed; }
    }

    /// <summary>
    /// What the URL box accepts as a page, or null when it is not one, so the page
    /// and the store refuse the same things. Only http and https pages are taken,
    /// and a bare host gets https:// in front.
    /// </summary>
    public static string? NormaliseUrl(string text)
    {
        // Surrounding whitespace is ignored; text that is empty or only whitespace is not a page.
        var trimmed = text.Trim();
        if (trimmed.Length is 0) return null;
        if (!trimmed.Contains("://", StringComparison.Ordinal))
            trimmed = "https://" + trimmed;
        // What is returned is Uri.AbsoluteUri, the parser's canonical text, not what was typed.
        // For example, a bare host gains a trailing slash and its letters are lowercased.
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) &&
               uri.Scheme is "http" or "https"
            ? uri.AbsoluteUri
            : null;
    }

    /// <summary>
    /// A Segoe MDL2 glyph for a binding, shown in the gesture list and in the tray
    /// menu so the two places agree. Empty when nothing is assigned.
    /// </summary>
    public static string Glyph(Binding binding) => binding.Kind switch
    {
        ActionKind.Adjust => binding.Adjust switch
        {
            Adjust.Volume     => "\uE767",
            Adjust.Brightness => "\uE706",
            Adjust.Seek       => "\uE768",
            Adjust.Zoom       => "\uE71E",
            Adjust.Tabs       => "\uE737",
            Adjust.Desktops   => "\uE7C4",
            Adjust.Apps       => "\uE7C4",
            Adjust.Scroll     => "\uE8AB",
            _                 => "\uE765",
        },
        ActionKind.Keys   => "\uE765",
        ActionKind.Launch => "\uE8E5",
        ActionKind.Url    => "\uE774",
        ActionKind.Preset => binding.Preset switch
        {
            Preset.PlayPause or Preset.NextTrack or Preset.PreviousTrack => "\uE768",
            Preset.Mute       => "\uE74F",
            Preset.Lock       => "\uE72E",
            Preset.Screenshot => "\uE924",
            Preset.Search     => "\uE721",
            _                 => "\uE7C4",
        },
        _ => "",
    };

    /// <summary>The presets grouped, in the order the combo box shows them.</summary>
    public static readonly (string Group, Preset[] Items)[] PresetGroups =
    {
        ("Windows and desktops", new[]
        {
            Preset.TaskView, Preset.ShowDesktop, Preset.SwitchApp,
            Preset.NextDesktop, Preset.PreviousDesktop, Preset.NewDesktop,
            Preset.SnapLeft, Preset.SnapRight, Preset.Maximise, Preset.Minimise,
            Preset.CloseWindow,
        }),
        ("Browser and tabs", new[]
        {
            Preset.NextTab, Preset.PreviousTab, Preset.NewTab, Preset.CloseTab,
            Preset.ReopenTab, Preset.Back, Preset.Forward, Preset.Refresh,
        }),
        ("Editing", new[]
        {
            Preset.Copy, Preset.Paste, Preset.Cut, Preset.Undo, Preset.Redo, Preset.SelectAll,
        }),
        ("Windows features", new[]
        {
            Preset.Search, Preset.Notifications, Preset.QuickSettings, Preset.Clipboard,
            Preset.Emoji, Preset.Screenshot, Preset.FileExplorer, Preset.WindowsSettings,
            Preset.Lock,
        }),
        ("Media", new[]
        {
            Preset.PlayPause, Preset.NextTrack, Preset.PreviousTrack, Preset.Mute,
        }),
        ("Mouse", new[]
        {
            Preset.MiddleClick,
        }),
    };

    /// <summary>The order the things an adjusting gesture can move are shown in.</summary>
    public static readonly Adjust[] AdjustOrder =
    {
        Adjust.Volume, Adjust.Brightness, Adjust.Seek, Adjust.Scroll,
        Adjust.Zoom, Adjust.Tabs, Adjust.Desktops, Adjust.Apps, Adjust.Keys,
    };
}
