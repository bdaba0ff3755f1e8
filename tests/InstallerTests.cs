/*
 * Tests the part of Installer that runs without Windows: the wait a relaunched copy makes for the
 * one it replaces.
 */
using System.Diagnostics;
using Xunit;

namespace PadPilot.Tests;

public class InstallerTests
{
    [Fact]
    public void WaitForExit_WaitsForTheProcessToEnd()
    {
        using var old = Process.Start("sleep", "1");
        var clock = Stopwatch.StartNew();
        Installer.WaitForExit(old.Id);
        Assert.True(old.HasExited);
        Assert.InRange(clock.Elapsed.TotalSeconds, 0.5, 9);
    }

    [Fact]
    public void WaitForExit_ReturnsAtOnceForAProcessThatIsGone()
    {
        using var old = Process.Start("true");
        old.WaitForExit();
        var clock = Stopwatch.StartNew();
        Installer.WaitForExit(old.Id);
        Assert.True(clock.Elapsed.TotalSeconds < 1);
    }
}
