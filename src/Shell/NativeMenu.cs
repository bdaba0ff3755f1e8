/*
 * Describes a popup menu as a tree of data entries and shows it either as the WPF Glass flyout or
 * as a native Win32 popup built from that same tree. Callers fill a root menu through the chaining
 * methods, then call Show. On the native path, Build walks the tree recursively and hands out
 * command ids from one shared counter, so every leaf gets a unique id mapped to its action. Show
 * then tracks the menu, runs the chosen action and destroys the menu handle.
 */
using static PadPilot.Shell.Native;

namespace PadPilot.Shell;

/// <summary>
/// A popup menu built as data, shown either as the Glass flyout or as a native Win32 popup.
/// </summary>
internal sealed class NativeMenu
{
    /// <summary>
    /// Entries are kept in insertion order, and that order is the order the menu draws its rows in.
    /// </summary>
    private readonly List<Entry> _entries = [];

    public int Count => _entries.Count;
    public IReadOnlyList<Entry> Entries => _entries;

    /// <summary>
    /// One menu row as data -- so the same tree that native Win32 draws can be
    /// converted into Glass WPF controls instead, without the two ever drifting apart. A null
    /// Text is a divider row.
    /// </summary>
    internal sealed record Entry(string? Text, Action? Action, NativeMenu? Sub, bool Checked,
        bool Enabled, bool Radio, bool Default, string? Glyph = null);

    /// <summary>Escape '&' for menu text that came from a device name (e.g. "Logitech&Co").</summary>
    public static string Literal(string text) => text.Replace("&", "&&");

    /// <param name="glyph">Shown in a fixed leading column, the WinUI flyout way: explicit
    /// icons line up whatever their widths are.</param>
    public NativeMenu Add(string text, Action action, bool check = false, bool enabled = true, bool radio = false, bool isDefault = false, string? glyph = null)
    {
        // Returns this menu rather than a new one, so calls can be chained onto the same level.
        _entries.Add(new Entry(text, action, null, check, enabled, radio, isDefault, glyph));
        return this;
    }

    /// <summary>
    /// Returns the new child instead of this, so the calls that follow add rows to the submenu, not
    /// to the parent.
    /// </summary>
    public NativeMenu Sub(string text, bool enabled = true, string? glyph = null)
    {
        var child = new NativeMenu();
        _entries.Add(new Entry(text, null, child, false, enabled, false, false, glyph));
        return child;
    }

    /// <summary>Attach an entry described elsewhere -- how the data-driven menu grows.</summary>
    public NativeMenu Append(Entry entry)
    {
        _entries.Add(entry);
        return this;
    }

    public NativeMenu Separator()
    {
        // Adds no divider at the very top and none right after another divider, so Separator never
        // produces two dividers in a row.
        if (_entries.Count > 0 && _entries[^1].Text is not null)
            _entries.Add(new Entry(null, null, null, false, true, false, false));
        return this;
    }

    public nint Build(nint menu, ref int nextId, Dictionary<int, Action> actions)
    {
        // A trailing divider is dropped.
        IEnumerable<Entry> items = _entries.Count > 0 && _entries[^1].Text is null
            ? _entries.Take(_entries.Count - 1)
            : _entries;
        foreach (var item in items)
        {
            if (item.Text is null)
            {
                AppendMenu(menu, MF_SEPARATOR, nint.Zero, null);
            }
            else if (item.Sub is not null)
            {
                // An empty submenu is shown greyed.
                var popup = item.Sub.Build(CreatePopupMenu(), ref nextId, actions);
                // For an MF_POPUP item the submenu handle goes in the id argument, so no command
                // id or action is used up for it.
                AppendMenu(menu, MF_POPUP | ((item.Enabled && item.Sub.Count > 0) ? 0u : MF_GRAYED), popup, item.Text);
            }
            else
            {
                // Ids start at 1 in Show, which keeps them apart from the 0 that TrackPopupMenuEx
                // returns when nothing is chosen.
                var id = nextId++;
                actions[id] = item.Action!;
                // For example, a checked, disabled radio item gets MF_STRING | MF_CHECKED |
                // MF_GRAYED | MFT_RADIOCHECK.
                uint flags = MF_STRING
                    | (item.Checked ? MF_CHECKED : 0)
                    | (item.Enabled ? 0 : MF_GRAYED)
                    | (item.Radio ? MFT_RADIOCHECK : 0);
                AppendMenu(menu, flags, id, item.Text);
                if (item.Default)
                    SetMenuDefaultItem(menu, (uint)id, 0);
            }
        }
        return menu;
    }

    public void Show(nint owner, int x, int y)
    {
        // The Glass flyout unless high contrast is on, where the native menu honours
        // the accessibility theme.
        if (!SystemTheme.HighContrast && System.Windows.Application.Current is not null)
        { PadPilot.UI.GlassMenu.ShowAndWait(this, x, y); return; }
        FollowSystemTheme();
        var actions = new Dictionary<int, Action>();
        var nextId = 1;
        var menu = Build(CreatePopupMenu(), ref nextId, actions);
        try
        {
            // The owner is brought to the foreground first so the native menu closes when the user
            // clicks outside it.
            SetForegroundWindow(owner);
            var result = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, x, y, owner, nint.Zero);
            // A posted message lets the menu dismiss properly on the next click elsewhere.
            PostMessage(owner, 0 /*WM_NULL*/, nint.Zero, nint.Zero);
            // A result of 0 means the menu was dismissed, and that skips the lookup.
            if (result > 0 && actions.TryGetValue(result, out var action))
                action();
        }
        finally
        {
            // Runs even if the chosen action throws. Destroying the root menu also frees the
            // submenus attached to it.
            DestroyMenu(menu);
        }
    }

    /// <summary>
    /// Opt this process's menus into the system light/dark theme.
    /// </summary>
    public static void FollowSystemTheme()
    {
        try
        {
            // The Dark setting is read once per call, so a later change of theme takes effect only
            // when this method is called again.
            SetPreferredAppMode(SystemTheme.Dark ? PreferredAppMode.ForceDark : PreferredAppMode.ForceLight);
            FlushMenuThemes();
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // Pre-1809 uxtheme exports (or none) -- the menu falls back to its own
            // fixed appearance rather than failing to show.
        }
    }
}
