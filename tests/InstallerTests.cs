/*
 * Tests the part of Installer that runs without Windows: the wait a relaunched copy makes for the
 * one it replaces, and the refusal to install from a build that isn't a single file.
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

    // A build with its assembly on disk (dotnet run, this test run) has no single exe to copy.
    [Fact]
    public void CanInstall_IsFalseForABuildThatIsNotOneFile() => Assert.False(Installer.CanInstall);
}
