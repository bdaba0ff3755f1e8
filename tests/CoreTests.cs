/*
 * Tests for the core, non-Windows logic: hotkey text that must survive a round trip through its
 * written form, the resolver's choice among per-app profiles and Pro-only actions, the settings
 * file's load, save and repair, and the unpacking of native libraries. The resolver tests each
 * build their settings fresh from one shared builder, so no case sees another's changes. The file
 * and unpacking tests write into a temporary folder that the class creates and deletes around each
 * test.
 */
using System.Text.Json;
using PadPilot.Core;
using Xunit;

namespace PadPilot.Tests;

/// <summary>Hotkeys, the resolver, the settings file and native-library unpacking.</summary>
public class CoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test case, so each case gets its own folder, and
    /// Dispose removes it with everything inside.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("padpilot-core-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void EveryKeyTheProgramPressesReadsBackFromItsText()
    {
        // Collects every hotkey that presets and both directions of each adjustment can press; the
        // `p is { } k` pattern skips adjustments without keys, and OfType drops the null entries
        // left by presets without keys.
        var keys = Enum.GetValues<Preset>().Select(Actions.PresetKeys)
            .Concat(Enum.GetValues<Adjust>().Select(Actions.AdjustKeys).SelectMany(p => p is { } k ? new[] { k.Up, k.Down } : []))
            .OfType<Hotkey>().ToList();
        // Without this check, an empty list would let the round-trip assertion below pass without
        // checking anything.
        Assert.NotEmpty(keys);
        Assert.All(keys, k => Assert.Equal(k, Hotkey.Parse(k.ToString())));
        // The default pause hotkey text must parse to exactly this value, so a change to the
        // default or to the parser shows up here.
        Assert.Equal(new Hotkey(true, true, true, false, 0x47), Hotkey.Parse(new Settings().PauseHotkey));
        // Describe must write the modifiers in one fixed order whatever order they were typed in,
        // and must read "page up" with spaces and in any case as PageUp.
        Assert.Equal("Ctrl+Shift+PageUp", new Binding { Kind = ActionKind.Keys, Keys = "shift + ctrl + page up" }.Describe());
    }

    [Theory]
    [InlineData("win+alt+f24", "Alt+Win+F24")]
    [InlineData(" Control + Escape ", "Ctrl+Esc")]
    [InlineData("ctrl+plus", "Ctrl+=")]
    [InlineData("mediaplaypause", "MediaPlayPause")]
    [InlineData("Win+.", "Win+.")]
    public void HotkeyTextIsReadTolerantlyAndWrittenInOneOrder(string text, string written)
    {
        // For example, "ctrl+plus" must print as "Ctrl=" with the plus spelled as "=", and that
        // printed text must parse back to the same key.
        var key = Hotkey.Parse(text);
        Assert.Equal(written, key.ToString());
        Assert.Equal(key, Hotkey.Parse(written));
    }

    /// <summary>
    /// Covers null and blank text, modifiers with no key, a trailing plus, two keys, an unknown
    /// modifier, a non-ASCII letter and F25, which is past F24.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+")]
    [InlineData("Ctrl+G+H")]
    [InlineData("Hyper+G")]
    [InlineData("Ctrl+Ä")]
    [InlineData("F25")]
    public void UnreadableHotkeyTextGivesTheEmptyHotkey(string? text)
    {
        var key = Hotkey.Parse(text);
        Assert.True(key.IsEmpty);
        // An unreadable hotkey must equal the all-false, zero-key value and print as the empty
        // string, so empty text gives a hotkey that reads back as empty.
        Assert.Equal(new Hotkey(false, false, false, false, 0), key);
        Assert.Equal("", key.ToString());
    }

    /// <summary>
    /// Sets two main bindings, then adds three profiles in this order: a disabled chrome profile,
    /// an enabled profile for chrome and msedge.exe, and one whose Apps text is blank.
    /// </summary>
    private static Settings WithProfiles()
    {
        var settings = new Settings();
        settings.Bindings["tap3"] = Binding.Of(Preset.Copy);
        settings.Bindings["swipe3.up"] = new Binding { Kind = ActionKind.Keys, Keys = "Ctrl+K" };
        settings.Profiles.Add(new AppProfile { Apps = "chrome", Enabled = false, Bindings = { ["tap3"] = Binding.Of(Preset.Undo) } });
        settings.Profiles.Add(new AppProfile
        {
            Apps = "chrome, msedge.exe",
            Bindings = { ["tap3"] = Binding.Of(Preset.NextTab), ["tap4"] = Binding.Of(Preset.NewTab) },
        });
        settings.Profiles.Add(new AppProfile { Apps = " ", Bindings = { ["swipe4.up"] = Binding.Of(Preset.TaskView) } });
        return settings;
    }

    /// <summary>
    /// Expects app names to match without regard to case or a trailing ".exe", profiles to be tried
    /// in list order with disabled ones skipped, and the main set to be used when no profile binds
    /// the trigger.
    /// </summary>
    [Theory]
    [InlineData("tap3", "msedge", true, "Next tab")]
    [InlineData("tap3", "Chrome.EXE", true, "Next tab")]   // the disabled profile before it is skipped
    [InlineData("tap3", "notepad", true, "Copy")]
    [InlineData("tap3", null, true, "Copy")]
    [InlineData("tap3", "chrome", false, "Copy")]          // no profiles without Pro
    [InlineData("swipe3.up", "chrome", true, "Ctrl+K")]    // the profile leaves it to the main set
    [InlineData("swipe3.up", null, false, "Nothing")]      // own keys are Pro
    [InlineData("pinch5.in", null, true, "Show desktop")]
    [InlineData("pinch5.in", null, false, "Nothing")]      // five fingers are Pro
    public void ResolveTakesTheAppsProfileAndDropsProWithoutPro(string trigger, string? app, bool pro, string expected)
    {
        Assert.Equal(expected, Resolver.Resolve(WithProfiles(), trigger, app, pro).Describe());
    }

    /// <summary>
    /// tap4 is bound only in a profile, so it counts only with Pro. swipe4.up's profile names no
    /// app, so it counts for nothing. edge.top is bound nowhere.
    /// </summary>
    [Theory]
    [InlineData("tap4", true, true)]        // only in a profile
    [InlineData("tap4", false, false)]
    [InlineData("swipe4.up", true, false)]  // only in a profile that names no app
    [InlineData("edge.top", true, false)]
    public void IsBoundCountsProfilesOnlyWithPro(string trigger, bool pro, bool expected)
    {
        Assert.Equal(expected, Resolver.IsBound(WithProfiles(), trigger, pro));
    }

    [Fact]
    public void AHandEditedFileIsTidiedOnLoad()
    {
        // The file holds a comment line and trailing commas, which the loader must accept, and
        // each entry carries a different kind of bad value.
        File.WriteAllText(Path.Combine(_folder, "settings.json"), """
            // edited by hand
            {
              "Settings": {
                "Bindings": {
                  "edge.left": { "Kind": "Preset", "Preset": "Copy" },
                  "tap3": { "Kind": "adjust", "Adjust": "Zoom" },
                  "swipe3.up": { "Kind": 99, "Preset": 1234 },
                  "swipe4.up": { "Kind": "Keys", "Keys": null, "Speed": 42 },
                  "swipe9.up": { "Kind": "Preset" },
                  "tap4": null,
                  "edge.right": { "Kind": "Adjust", "Adjust": "Brightness", "Speed": 0 },
                },
                "Profiles": [ null, { "Name": null, "Apps": "chrome", "Bindings": { "nope": {}, "twist4": { "Kind": "Preset" } } } ],
                "EdgeMm": 100,
                "HoldMs": 10,
                "PauseHotkey": null,
              },
            }
            """);
        var settings = ConfigStore.Load(_folder).Settings;

        // The null binding and the unknown trigger swipe9.up must be dropped, while the entries
        // with wrong or missing values are kept but emptied.
        Assert.Equal(["edge.left", "edge.right", "swipe3.up", "swipe4.up", "tap3"], settings.Bindings.Keys.Order());
        Assert.All(new[] { "edge.left", "tap3", "swipe3.up" }, id => Assert.True(settings.Get(id).IsNone));
        Assert.Equal(Preset.TaskView, settings.Get("swipe3.up").Preset);
        // An out-of-range Speed is brought into range: the tests expect 42 to become 10 and 0 to
        // become 1.
        Assert.Equal(("A shortcut (not set)", 10), (settings.Get("swipe4.up").Describe(), settings.Get("swipe4.up").Speed));
        Assert.Equal(("Brightness", 1), (settings.Get("edge.right").Describe(), settings.Get("edge.right").Speed));
        // The null profile must be dropped, its null Name must become "", and its unknown trigger
        // "nope" must be removed.
        var profile = Assert.Single(settings.Profiles);
        Assert.Equal(("", "twist4"), (profile.Name, Assert.Single(profile.Bindings.Keys)));
        Assert.True(profile.Bindings["twist4"].IsNone);
        // Out-of-range EdgeMm and HoldMs must come back as 15 and 250, and a null PauseHotkey as
        // "".
        Assert.Equal((15.0, 250, ""), (settings.EdgeMm, settings.HoldMs, settings.PauseHotkey));
    }

    [Fact]
    public void SavedConfigLoadsBackTheSameAndLeavesOneFile()
    {
        var config = new AppConfig { LastUpdateCheck = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc) };
        config.Settings.Bindings["tap3"] = new Binding { Kind = ActionKind.Url, Target = "https://example.org/" };
        config.Settings.Profiles.Add(new AppProfile { Name = "Browsers", Apps = "chrome", Bindings = { ["tap4"] = Binding.Of(Preset.NewTab) } });
        config.Settings.PauseHotkey = "Ctrl+Alt+P";

        // Saving twice shows that Save replaces an existing file, and the check on the folder's
        // file list shows it leaves no other file behind.
        ConfigStore.Save(_folder, new AppConfig());
        ConfigStore.Save(_folder, config);   // over the earlier file
        var loaded = ConfigStore.Load(_folder);

        // Comparing the two serialised forms checks every field of the loaded config, not only the
        // few that are asserted by name.
        Assert.Equal(JsonSerializer.Serialize(config, ConfigStore.Json), JsonSerializer.Serialize(loaded, ConfigStore.Json));
        Assert.True(loaded.Settings.Get("tap3").SameAs(config.Settings.Get("tap3")));
        // Enums must be written by name, so a hand-edited file can use words rather than numbers.
        Assert.Contains("\"Kind\": \"Url\"", File.ReadAllText(Path.Combine(_folder, "settings.json")));
        Assert.Equal(["settings.json"], Directory.GetFiles(_folder).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(null)]   // no file
    [InlineData("")]
    [InlineData("{ \"Settings\": { \"Bindings\": ")]
    [InlineData("{ \"Version\": \"two\" }")]
    [InlineData("null")]
    public void AMissingOrUnreadableFileGivesAFreshConfig(string? text)
    {
        // A null case writes no file at all. The others cover an empty file, JSON cut off
        // part-way, a Version of the wrong type and a literal null.
        if (text is not null) File.WriteAllText(Path.Combine(_folder, "settings.json"), text);
        var config = ConfigStore.Load(_folder);
        // Each of these must give the default bindings and Version 1 rather than an exception.
        Assert.Equal(Settings.Defaults().Keys.Order(), config.Settings.Bindings.Keys.Order());
        Assert.Equal(1, config.Version);
    }

    [Fact]
    public void UnpackWritesEachLibraryOnceAndReusesOneOfTheSameLength()
    {
        var opened = new List<string>();
        // The stub records each time its stream is opened, so the test can tell which libraries
        // were written out again.
        NativeLibraries.Library Library(string name, byte[] bytes) =>
            new(name, bytes.Length, () => { opened.Add(name); return new MemoryStream(bytes); });
        byte[] a = [1, 2, 3], b = [4, 5];

        var paths = NativeLibraries.Unpack([Library("a.dll", a), Library("b.dll", b)], _folder, "build1");
        Assert.Equal([Path.Combine(_folder, "build1", "a.dll"), Path.Combine(_folder, "build1", "b.dll")], paths);
        Assert.Equal(a, File.ReadAllBytes(paths[0]));
        Assert.Equal(b, File.ReadAllBytes(paths[1]));

        // Same length is taken as written; another length (as after a cut-short write) is written again.
        File.WriteAllBytes(paths[0], [9, 9, 9]);
        // a.dll now has the wrong bytes at the right length, and b.dll is shorter than expected.
        File.WriteAllBytes(paths[1], [9]);
        opened.Clear();
        Assert.Equal(paths, NativeLibraries.Unpack([Library("a.dll", a), Library("b.dll", b)], _folder, "build1"));
        // Only b.dll was opened, so the length check alone decides whether a file is written
        // again.
        Assert.Equal(["b.dll"], opened);
        Assert.Equal([9, 9, 9], File.ReadAllBytes(paths[0]));
        Assert.Equal(b, File.ReadAllBytes(paths[1]));
        // Rewriting b.dll must leave no temporary file beside the two libraries.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(_folder, "build1")).Length);

        // A folder that cannot be made (here a file is in the way) reaches the caller.
        Assert.ThrowsAny<IOException>(() => NativeLibraries.Unpack([Library("a.dll", a)], paths[0], "build2"));
    }
}
