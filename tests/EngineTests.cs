/*
 * Drives the Engine through its own frame handling with made-up frames and bindings that run on any
 * machine: a Launch of a script the test writes, and an adjustment whose keys are left empty, so no
 * SendInput, WMI or other Win32 call is reached. The app in front is stood in for.
 */
using System.Diagnostics;
using PadPilot.Core;
using PadPilot.Shell;
using Xunit;

namespace PadPilot.Tests;

public sealed class EngineTests : IDisposable
{
    private static readonly PadInfo Pad = new(100, 65, 5, false);
    private readonly string _folder = Directory.CreateTempSubdirectory("padpilot-engine").FullName;
    private readonly Engine _engine = new() { AppInFront = () => null };
    private readonly List<GestureNote> _notes = [];
    private readonly List<string> _problems = [];
    private readonly List<string> _live = [];

    public EngineTests()
    {
        _engine.Happened += _notes.Add;
        _engine.Problem += _problems.Add;
        _engine.Live += (_, _, active) => _live.Add(active);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string Marker => Path.Combine(_folder, "ran");

    /// <summary>An executable that leaves a marker file behind when it runs.</summary>
    private string Script()
    {
        if (OperatingSystem.IsWindows())
        {
            var cmd = Path.Combine(_folder, "mark.cmd");
            File.WriteAllText(cmd, $"@echo ran> \"{Marker}\"\r\n");
            return cmd;
        }
        var sh = Path.Combine(_folder, "mark.sh");
        File.WriteAllText(sh, $"#!/bin/sh\ntouch '{Marker}'\n");
        File.SetUnixFileMode(sh, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return sh;
    }

    private void Configure(string trigger, Binding binding, bool pro, bool paused = false)
    {
        var settings = new Settings();
        settings.Bindings[trigger] = binding;
        _engine.Configure(settings, pro, paused);
    }

    private static TouchFrame Fingers(long t, params (double X, double Y)[] at) =>
        new(t, at.Select((p, i) => new Contact(i + 1, p.X, p.Y)).ToArray(), false);

    /// <summary>Three fingers down for 150 ms without moving: a three-finger tap.</summary>
    private void Tap3(long t = 0)
    {
        _engine.OnFrame(Fingers(t, (30, 30), (40, 30), (50, 30)), Pad);
        _engine.OnFrame(Fingers(t + 100, (30, 30), (40, 30), (50, 30)), Pad);
        _engine.OnFrame(TouchFrame.Empty(t + 150), Pad);
    }

    [Fact]
    public void TapLaunchesItsApp()
    {
        // Quoted, as a path with spaces would be.
        Configure("tap3", new Binding { Kind = ActionKind.Launch, Target = $"\"{Script()}\"" }, pro: true);

        Tap3();

        var note = Assert.Single(_notes);
        Assert.Equal(("tap3", ActionKind.Launch, false), (note.Trigger, note.Binding.Kind, note.Started));
        Assert.Empty(_problems);
        var until = Stopwatch.StartNew();
        while (!File.Exists(Marker) && until.ElapsedMilliseconds < 10_000) Thread.Sleep(20);
        Assert.True(File.Exists(Marker));
        Assert.Same(Pad, _engine.Pad);
    }

    [Theory]
    [InlineData(true, true)]    // paused: the pad still shows the fingers, nothing runs
    [InlineData(false, false)]  // no Pro: Launch is a Pro action
    public void PauseAndLackOfProStopIt(bool pro, bool paused)
    {
        Configure("tap3", new Binding { Kind = ActionKind.Launch, Target = Script() }, pro, paused);

        Tap3();

        Assert.Empty(_notes);
        Assert.Empty(_problems);
        Assert.Equal(3, _live.Count);
    }

    [Fact]
    public void ReleaseDropsTheGestureInProgress()
    {
        Configure("tap3", new Binding { Kind = ActionKind.Launch, Target = Script() }, pro: true);

        _engine.OnFrame(Fingers(0, (30, 30), (40, 30), (50, 30)), Pad);
        _engine.Release();
        _engine.OnFrame(TouchFrame.Empty(100), Pad);

        Assert.Empty(_notes);
    }

    [Theory]
    [InlineData(ActionKind.Launch, "  ")]
    [InlineData(ActionKind.Launch, "/no/such/folder/app")]
    [InlineData(ActionKind.Url, "ftp://example.com")]
    public void WhatCantBeOpenedIsAProblem(ActionKind kind, string target)
    {
        _engine.Test("tap3", new Binding { Kind = kind, Target = target });

        Assert.Single(_problems);
        Assert.Empty(_notes);
    }

    [Fact]
    public void SlideNotesItsStartThenWholeSteps()
    {
        // Adjust.Keys with no keys set steps without pressing anything; its step is 6 mm.
        Configure("edge.right", Binding.Of(Adjust.Keys), pro: true);

        // Up the right edge: 4 mm, then 6 more, which makes one step and leaves 4 over.
        _engine.OnFrame(Fingers(0, (97, 40)), Pad);
        _engine.OnFrame(Fingers(20, (97, 36)), Pad);
        _engine.OnFrame(Fingers(40, (97, 30)), Pad);
        _engine.OnFrame(TouchFrame.Empty(60), Pad);
        // A new slide of 3 mm starts from nothing, not from the 4 left over.
        _engine.OnFrame(Fingers(100, (97, 40)), Pad);
        _engine.OnFrame(Fingers(120, (97, 37)), Pad);

        Assert.Equal(new[] { true, false, true }, _notes.Select(n => n.Started));
        Assert.All(_notes, n => Assert.Equal("edge.right", n.Trigger));
        Assert.Equal(new[] { "", "edge.right", "edge.right", "", "", "edge.right" }, _live);
    }
}
