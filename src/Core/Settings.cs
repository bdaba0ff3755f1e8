/*
 * Holds the user's choices as plain serialisable classes. A Binding says what one gesture does,
 * Settings keeps the bindings, the per-app profiles and the thresholds, and AppConfig wraps them
 * together with state kept only in the file. Loaded data passes through Settings.Tidy, which
 * rebuilds each bindings dictionary through the static Tidy. That drops ids Gestures.Find does not
 * know and calls Binding.Tidy with the gesture's Continuous flag. Clone on Settings and on
 * AppProfile copies every Binding, so an edited copy never changes the original.
 */
using System.Text.Json.Serialization;

namespace PadPilot.Core;

/// <summary>What a gesture does.</summary>
public sealed class Binding
{
    /// <summary>
    /// Kind decides which other properties matter: Preset for presets, Keys for shortcuts, Target
    /// for apps and pages, and Adjust, Speed and the key pair for adjustments. The others keep
    /// their values and are ignored.
    /// </summary>
    public ActionKind Kind { get; set; } = ActionKind.None;

    /// <summary>Which preset, when <see cref="Kind"/> is <see cref="ActionKind.Preset"/>.</summary>
    public Preset Preset { get; set; } = Preset.TaskView;

    /// <summary>
    /// Shortcut text read by Hotkey.Parse: the shortcut of a Keys binding, or the step-up keys when
    /// an adjustment moves Adjust.Keys.
    /// </summary>
    public string Keys { get; set; } = "";
    /// <summary>
    /// The step-down keys of an Adjust.Keys adjustment. Describe shows ? for either side that is
    /// empty or does not parse.
    /// </summary>
    public string KeysBack { get; set; } = "";
    /// <summary>
    /// The app path for Launch or the address for Url. Describe treats a Target that is all
    /// whitespace as not set.
    /// </summary>
    public string Target { get; set; } = "";

    /// <summary>Which thing an <see cref="ActionKind.Adjust"/> moves: volume, brightness and the like.</summary>
    public Adjust Adjust { get; set; } = Adjust.Volume;

    /// <summary>True to step the other way.</summary>
    public bool Reverse { get; set; }

    /// <summary>How fast an adjusting gesture steps, 1 to 10.</summary>
    public int Speed { get; set; } = 5;

    /// <summary>True when the gesture is off.</summary>
    [JsonIgnore] public bool IsNone => Kind is ActionKind.None;

    /// <summary>A binding that does nothing.</summary>
    public static Binding None => new();

    public static Binding Of(Preset preset) => new() { Kind = ActionKind.Preset, Preset = preset };
    /// <summary>
    /// Speed is stored as given here. Only Tidy clamps it to 1 to 10, and StepSize clamps it again
    /// when reading it.
    /// </summary>
    public static Binding Of(Adjust adjust, int speed = 5) => new() { Kind = ActionKind.Adjust, Adjust = adjust, Speed = speed };

    /// <summary>
    /// Every property is a string, enum, int or bool, so a shallow MemberwiseClone already gives an
    /// independent copy.
    /// </summary>
    public Binding Clone() => (Binding)MemberwiseClone();

    /// <summary>
    /// Equality is by serialised JSON under ConfigStore.Json, so IsNone, marked JsonIgnore, is left
    /// out. Values the current Kind ignores still count: two Keys bindings that differ only in
    /// Preset are not the same.
    /// </summary>
    public bool SameAs(Binding other) =>
        System.Text.Json.JsonSerializer.Serialize(this, ConfigStore.Json) ==
        System.Text.Json.JsonSerializer.Serialize(other, ConfigStore.Json);

    /// <summary>
    /// Makes a binding from an old one or a hand-edit safe to use. A preset binding
    /// with an unknown preset falls back to the first preset. A held gesture set to
    /// anything but an adjustment, or a discrete gesture set to an adjustment,
    /// becomes off.
    /// </summary>
    public Binding Tidy(bool continuous)
    {
        // JSON can carry null for these strings. They become empty, so Describe and ShortTarget,
        // which call Trim on them, never get null.
        if (Keys is null) Keys = "";
        if (KeysBack is null) KeysBack = "";
        if (Target is null) Target = "";
        // For example, a Speed of 0 becomes 1 and a Speed of 42 becomes 10.
        Speed = Math.Clamp(Speed, min: 1, max: 10);
        // Enum.IsDefined catches numbers with no named member, such as a Kind of 99 in an edited
        // file, which becomes None.
        if (!Enum.IsDefined(Kind)) Kind = ActionKind.None;
        if (!Enum.IsDefined(Preset)) Preset = Preset.TaskView;
        if (!Enum.IsDefined(Adjust)) Adjust = Adjust.Volume;
        // Only Kind is reset by these checks. Preset, Keys, Target and the other values stay
        // stored as they were.
        if (continuous && Kind is not ActionKind.Adjust and not ActionKind.None)
            Kind = ActionKind.None;
        if (!continuous && Kind is ActionKind.Adjust)
            Kind = ActionKind.None;
        // The binding is changed in place and returned, so the dictionary that holds it keeps the
        // same object.
        return this;
    }

    /// <summary>A short sentence saying what this does, shown in the gesture list.</summary>
    public string Describe() => Kind switch
    {
        ActionKind.None => "Nothing",
        ActionKind.Preset => Actions.PresetName(Preset),
        ActionKind.Keys => Hotkey.Parse(Keys) is { IsEmpty: false } keys
            ? keys.ToString() : "A shortcut (not set)",
        ActionKind.Launch => Target.Trim().Length > 0
            ? "Open " + Actions.ShortTarget(Target) : "Open an app (not set)",
        ActionKind.Url => Target.Trim().Length > 0
            ? "Open " + Actions.ShortTarget(Target) : "Open a web page (not set)",
        ActionKind.Adjust when Adjust == PadPilot.Core.Adjust.Keys =>
            (Hotkey.Parse(Keys) is { IsEmpty: false } up ? up.ToString() : "?") + " / " +
            (Hotkey.Parse(KeysBack) is { IsEmpty: false } down ? down.ToString() : "?"),
        ActionKind.Adjust => Actions.AdjustName(Adjust),
        _ => "",
    };
}

/// <summary>The settings the user changes from the page: which gesture does what, and how it behaves.</summary>
public sealed class Settings
{
    /// <summary>Which Windows action each gesture runs, keyed by gesture id.</summary>
    public Dictionary<string, Binding> Bindings { get; set; } = Defaults();

    /// <summary>Per-app overrides, checked when the app in front matches.</summary>
    public List<AppProfile> Profiles { get; set; } = new();

    /// <summary>How far from the edge, in millimetres, an edge gesture starts.</summary>
    public double EdgeMm { get; set; } = 6.0;
    /// <summary>
    /// Passed unchanged into Tuning, and kept between 250 and 1500 by Tidy.
    /// </summary>
    public int HoldMs { get; set; } = 450;
    /// <summary>How far a finger moves, in millimetres, before a swipe counts. Higher means fewer accidental swipes.</summary>
    public double SwipeMm { get; set; } = 14.0;
    /// <summary>How fast dragging moves, 1 to 10.</summary>
    public int DragSpeed { get; set; } = 5;
    public bool ShowFeedback { get; set; } = true;
    /// <summary>
    /// Takes effect only with pro: Tuning ANDs it with pro, and WindowsGestures.Find counts it
    /// against Windows' three-finger swipes under the same condition.
    /// </summary>
    public bool ThreeFingerDrag { get; set; }
    /// <summary>True while gestures are paused.</summary>
    public bool Paused { get; set; }
    public bool StartWithWindows { get; set; } = true;
    /// <summary>
    /// Tidy turns a null value here into empty text.
    /// </summary>
    public string PauseHotkey { get; set; } = "Ctrl+Alt+Shift+G";
    /// <summary>Whether the guided walkthrough has been offered once already.</summary>
    public bool TourShown { get; set; }
    /// <summary>Whether a new version is looked for when PadPilot starts.</summary>
    public bool AutoUpdateCheck { get; set; } = true;

    /// <summary>The bindings a fresh installation starts with.</summary>
    public static Dictionary<string, Binding> Defaults() => new()
    {
        // Volume, brightness and seek are set on the edges, so someone is not made
        // to go and find them before anything else works.
        ["edge.right"]  = Binding.Of(Adjust.Volume, 5),
        ["edge.left"]   = Binding.Of(Adjust.Brightness, 5),
        ["edge.bottom"] = Binding.Of(Adjust.Seek, 5),
        ["corner.topleft"]  = Binding.Of(Preset.PlayPause),
        ["corner.topright"] = Binding.Of(Preset.Mute),
        ["twist4"] = Binding.Of(Adjust.Volume, 5),
        ["pinch5.in"]  = Binding.Of(Preset.ShowDesktop),
        ["pinch5.out"] = Binding.Of(Preset.TaskView),
        ["twist5.cw"]  = Binding.Of(Preset.ReopenTab),
        ["twist5.ccw"] = Binding.Of(Preset.CloseTab),
    };

    /// <summary>What is bound to a gesture, or nothing.</summary>
    public Binding Get(string trigger) =>
        Bindings.GetValueOrDefault(trigger) ?? Binding.None;

    public Settings Clone()
    {
        // MemberwiseClone copies every scalar setting. The two collections are then replaced,
        // because otherwise the copy would share them, and editing a binding on the copy would
        // change the original.
        var copy = (Settings)MemberwiseClone();
        copy.Bindings = Bindings.ToDictionary(p => p.Key, p => p.Value.Clone());
        // Each profile is cloned as well, and that clone copies the profile's own bindings.
        copy.Profiles = Profiles.Select(p => p.Clone()).ToList();
        return copy;
    }

    /// <summary>
    /// Makes a value loaded from a file usable: missing dictionaries become empty,
    /// values outside their range are clamped, and bindings are checked against the
    /// gesture they belong to.
    /// </summary>
    public Settings Tidy()
    {
        // The bindings are rebuilt into a new dictionary rather than edited in place, so unknown
        // ids are gone afterwards.
        Bindings = Tidy(Bindings);
        // A missing profile list becomes empty, and null entries are removed before the loop reads
        // their members.
        Profiles = (Profiles ?? new List<AppProfile>()).Where(p => p is not null).ToList();
        foreach (var profile in Profiles)
        {
            if (profile.Name is null) profile.Name = "";
            if (profile.Apps is null) profile.Apps = "";
            // Each profile's bindings go through the same gesture checks as the main set.
            profile.Bindings = Tidy(profile.Bindings);
        }
        // NaN passes any clamp, so a value that is not a number takes the shipped one.
        EdgeMm = Math.Clamp(double.IsFinite(EdgeMm) ? EdgeMm : 6.0, min: 3.0, max: 15.0);
        HoldMs = Math.Clamp(HoldMs, min: 250, max: 1500);
        // As with EdgeMm, an infinity also takes the shipped 14 rather than being pinned to 30 by
        // the clamp.
        SwipeMm = Math.Clamp(double.IsFinite(SwipeMm) ? SwipeMm : 14.0, min: 6.0, max: 30.0);
        // Out-of-range values are clamped rather than replaced, so 0 becomes 1 and 11 becomes 10.
        DragSpeed = Math.Clamp(DragSpeed, 1, 10);
        if (PauseHotkey is null) PauseHotkey = "";
        return this;
    }

    /// <summary>The gesture thresholds these settings configure, in one place.</summary>
    public Tuning Tuning(bool pro) => new()
    {
        EdgeMm = EdgeMm,
        CornerMm = Math.Max(EdgeMm + 4, 10.0),
        HoldMs = HoldMs,
        SwipeMm = SwipeMm,
        ThreeFingerDrag = ThreeFingerDrag && pro,
    };

    /// <summary>
    /// A null dictionary is treated as empty. The result is always a new dictionary holding only
    /// known gesture ids with non-null bindings.
    /// </summary>
    internal static Dictionary<string, Binding> Tidy(Dictionary<string, Binding>? bindings)
    {
        var result = new Dictionary<string, Binding>();
        foreach (var (id, binding) in bindings ?? new())
        {
            // Anything that is not a gesture the program knows is dropped, however it
            // arrived: pressing a gesture that does not exist does nothing, so keeping
            // its binding would show the user one that can never work.
            var gesture = Gestures.Find(id);
            // Null binding values, which JSON can carry, are dropped along with unknown ids.
            if (gesture is not null && binding is not null)
                result[id] = binding.Tidy(gesture.Continuous);
        }
        return result;
    }
}

/// <summary>
/// A named group of bindings that replaces the shipped ones while a particular app is in front.
/// </summary>
public sealed class AppProfile
{
    public bool Enabled { get; set; } = true;

    /// <summary>What the profile is called, for telling several apart.</summary>
    public string Name { get; set; } = "";

    /// <summary>The apps that trigger the profile.</summary>
    public string Apps { get; set; } = "";

    /// <summary>The bindings in force while one of the apps is in front.</summary>
    public Dictionary<string, Binding> Bindings { get; set; } = new();

    /// <summary>The name shown for the profile: its name, else its apps, else a placeholder.</summary>
    [JsonIgnore]
    public string Title =>
        Name.Trim().Length > 0 ? Name.Trim()
        : Apps.Trim().Length > 0 ? Apps.Trim()
        : "New profile";

    /// <summary>
    /// MemberwiseClone copies Enabled, Name and Apps. Only Bindings needs rebuilding, with each
    /// Binding cloned, so the copy can be edited without changing this profile.
    /// </summary>
    public AppProfile Clone()
    {
        var copy = (AppProfile)MemberwiseClone();
        copy.Bindings = Bindings.ToDictionary(p => p.Key, p => p.Value.Clone());
        return copy;
    }
}

/// <summary>The file PadPilot writes, which is the settings plus state that does not belong on the page.</summary>
public sealed class AppConfig
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// A new AppConfig starts with a new Settings, which already holds the Defaults bindings.
    /// </summary>
    public Settings Settings { get; set; } = new();

    /// <summary>When a new version was last looked for.</summary>
    public DateTime? LastUpdateCheck { get; set; }
}
