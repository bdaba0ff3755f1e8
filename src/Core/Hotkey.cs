/*
 * A keyboard shortcut as one virtual-key code plus the four modifiers, read from and written to the
 * text a person types, such as "Ctrl+Alt+Shift+G". The same text is kept in the settings file, shown
 * in the gesture list and split at '+' into key caps by the tour, so no key name here holds a '+'.
 * Parse gives the empty hotkey for anything it cannot read rather than throwing, since the text may
 * come from a hand-edited file.
 */
namespace PadPilot.Core;

/// <summary>
/// A key with its modifiers. VirtualKey is the Windows virtual-key code; 0 means no key, which is the
/// empty hotkey.
/// </summary>
public sealed record Hotkey(bool Ctrl, bool Alt, bool Shift, bool Win, int VirtualKey)
{
    /// <summary>True when there is no key to press.</summary>
    public bool IsEmpty => VirtualKey == 0;

    private static readonly Hotkey Empty = new(false, false, false, false, 0);

    /// <summary>The name written for each virtual-key code, and the name Parse reads for it.</summary>
    private static readonly Dictionary<int, string> Names = KeyNames();

    /// <summary>
    /// Every name Parse reads, ignoring case: the written names plus a few other ways people spell
    /// the same keys.
    /// </summary>
    private static readonly Dictionary<string, int> Codes = KeyCodes();

    private static Dictionary<int, string> KeyNames()
    {
        var names = new Dictionary<int, string>
        {
            [0x08] = "Backspace", [0x09] = "Tab", [0x0D] = "Enter", [0x1B] = "Esc", [0x20] = "Space",
            [0x21] = "PageUp", [0x22] = "PageDown", [0x23] = "End", [0x24] = "Home",
            [0x25] = "Left", [0x26] = "Up", [0x27] = "Right", [0x28] = "Down",
            [0x2D] = "Insert", [0x2E] = "Delete",
            // The OEM keys by what they carry on a US layout, which is what Windows' own shortcut
            // lists call them.
            [0xBA] = ";", [0xBB] = "=", [0xBC] = ",", [0xBD] = "-", [0xBE] = ".", [0xBF] = "/",
            [0xC0] = "`", [0xDB] = "[", [0xDC] = "\\", [0xDD] = "]", [0xDE] = "'",
            // The browser and media keys that Actions presses.
            [0xA6] = "BrowserBack", [0xA7] = "BrowserForward", [0xA8] = "BrowserRefresh",
            [0xAD] = "VolumeMute", [0xAE] = "VolumeDown", [0xAF] = "VolumeUp",
            [0xB0] = "MediaNext", [0xB1] = "MediaPrevious", [0xB3] = "MediaPlayPause",
        };
        // Letters and digits have virtual-key codes equal to their ASCII codes.
        for (var c = 'A'; c <= 'Z'; c++) names[c] = c.ToString();
        for (var c = '0'; c <= '9'; c++) names[c] = c.ToString();
        // F1 is 0x70 and the codes run on without a gap to F24 at 0x87.
        for (var n = 1; n <= 24; n++) names[0x6F + n] = "F" + n;
        return names;
    }

    private static Dictionary<string, int> KeyCodes()
    {
        var codes = Names.ToDictionary(p => p.Value, p => p.Key, StringComparer.OrdinalIgnoreCase);
        codes["Escape"] = 0x1B;
        codes["Return"] = 0x0D;
        codes["Del"] = 0x2E;
        codes["PgUp"] = 0x21;
        codes["PgDn"] = 0x22;
        // "Ctrl+Plus" is how zoom-in is usually written; the key is the one marked "=" and "+".
        codes["Plus"] = 0xBB;
        codes["Minus"] = 0xBD;
        return codes;
    }

    /// <summary>
    /// Reads shortcut text such as "ctrl + shift + page up": parts split at '+', spaces and case
    /// ignored, modifiers in any order. Null, blank or unknown text, a shortcut with no key or one
    /// with two keys gives the empty hotkey.
    /// </summary>
    public static Hotkey Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Empty;
        bool ctrl = false, alt = false, shift = false, win = false;
        var key = 0;
        foreach (var raw in text.Split('+'))
        {
            // Spaces inside a part are dropped too, so "Page Up" reads as PageUp.
            var part = string.Concat(raw.Where(c => !char.IsWhiteSpace(c)));
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": ctrl = true; break;
                case "alt": alt = true; break;
                case "shift": shift = true; break;
                case "win" or "windows": win = true; break;
                default:
                    // An empty part (as in "Ctrl+" or "Ctrl++G"), an unknown name or a second key
                    // makes the whole text unreadable.
                    if (key != 0 || !Codes.TryGetValue(part, out key)) return Empty;
                    break;
            }
        }
        return key == 0 ? Empty : new Hotkey(ctrl, alt, shift, win, key);
    }

    /// <summary>
    /// The shortcut as Parse reads it back: modifiers in the order Ctrl, Alt, Shift, Win, then the
    /// key, joined by '+'. The empty hotkey gives empty text.
    /// </summary>
    public override string ToString()
    {
        if (IsEmpty) return "";
        var parts = new List<string>();
        if (Ctrl) parts.Add("Ctrl");
        if (Alt) parts.Add("Alt");
        if (Shift) parts.Add("Shift");
        if (Win) parts.Add("Win");
        // A code with no name here is shown by number; only hotkeys built in code can carry one.
        parts.Add(Names.GetValueOrDefault(VirtualKey) ?? $"0x{VirtualKey:X2}");
        return string.Join('+', parts);
    }
}
