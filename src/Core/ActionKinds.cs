/*
 * Names the choices a Binding is made of: what kind of action it runs, which preset, and what an
 * adjusting gesture moves. The settings file stores them by member name (ConfigStore.Json), so a
 * member can be added or moved here without changing what an existing file means; renaming one
 * would turn it into an unknown name in old files.
 */
namespace PadPilot.Core;

/// <summary>What sort of thing a binding does; Binding.Kind decides which of its other values count.</summary>
public enum ActionKind { None, Preset, Keys, Launch, Url, Adjust }

/// <summary>
/// The ready-made actions, in the order Actions.PresetName lists them. Actions.PresetKeys gives the
/// keystroke of each, except Lock and MiddleClick, which are not keystrokes.
/// </summary>
public enum Preset
{
    TaskView, ShowDesktop, SwitchApp, NextDesktop, PreviousDesktop, NewDesktop,
    SnapLeft, SnapRight, Maximise, Minimise, CloseWindow,
    NextTab, PreviousTab, NewTab, CloseTab, ReopenTab, Back, Forward, Refresh,
    Copy, Paste, Cut, Undo, Redo, SelectAll,
    Search, Notifications, QuickSettings, Clipboard, Emoji, Screenshot, FileExplorer, WindowsSettings, Lock,
    PlayPause, NextTrack, PreviousTrack, Mute,
    MiddleClick,
}

/// <summary>
/// What an adjusting gesture moves step by step, in the order Actions.AdjustOrder shows them. Keys
/// presses the binding's own pair of shortcuts.
/// </summary>
public enum Adjust { Volume, Brightness, Seek, Scroll, Zoom, Tabs, Desktops, Apps, Keys }
