/*
 * The licence's rules that run without Windows, behind the real maker key (no valid key can be made
 * here): where a sandbox run's trial comes from, and why a pasted key is refused. On this Linux
 * machine XDG_DATA_HOME moves LocalApplicationData, so the per-user trial record is the test's own.
 */
using Xunit;

namespace PadPilot.Tests;

public class LicenceTests
{
    /// <summary>
    /// A sandbox run (registerHandler false) on a fresh data folder: it writes nothing outside the
    /// folder, and its only trial is the one already on record for the user, the earliest start
    /// winning and a clock set back before it counting as ended.
    /// </summary>
    [Theory]
    [InlineData(null, null, "Expired")] // no record: no trial of its own
    [InlineData(2, null, "Trial")]      // the user's trial carries into a fresh folder
    [InlineData(20, null, "Expired")]   // and ends by time
    [InlineData(-1, null, "Expired")]   // the clock set back before it began
    [InlineData(null, 0, "Expired")]    // nor does a start written into the folder by hand
    public void SandboxRunGetsOnlyTheUsersTrial(int? userDaysAgo, int? folderDaysAgo, string expected)
    {
        var root = Directory.CreateTempSubdirectory("padpilot-licence-").FullName;
        try
        {
            string user = Path.Combine(root, "user"), data = Path.Combine(root, "data");
            Directory.CreateDirectory(user);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", user);
            if (userDaysAgo is { } u) TrialStarted(Path.Combine(user, "PadPilot"), u);
            if (folderDaysAgo is { } f) TrialStarted(data, f);
            string Snapshot() => string.Join('|', Directory.GetFiles(user, "*", SearchOption.AllDirectories)
                .Select(p => p + "=" + File.ReadAllText(p)));
            var before = Snapshot();

            Licence.Init(data, registerHandler: false);

            Assert.Equal(expected, Licence.Current.ToString());
            Assert.Equal(before, Snapshot());
            Assert.False(Updater.CanCheck);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Directory.Delete(root, true);
        }
    }

    private static void TrialStarted(string folder, int daysAgo)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "trial.txt"), DateTime.UtcNow.AddDays(-daysAgo).ToString("o"));
    }

    /// <summary>Each refusal has its own plain reason, and nothing is stored.</summary>
    [Theory]
    [InlineData("  ", "Paste your licence key")]
    [InlineData("Asha's key", "isn't a PadPilot licence key")]
    [InlineData("PP1-QXNoYQ.not*base64", "isn't a PadPilot licence key")]
    // Shaped right, but the signature isn't the maker's.
    [InlineData("PP1-QXNoYQ.BwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBwcHBw",
                "doesn't check out")]
    public void ActivateRefusesWithItsOwnReason(string key, string reason)
    {
        var data = Directory.CreateTempSubdirectory("padpilot-licence-").FullName;
        try
        {
            Licence.Init(data, registerHandler: false);
            var (holder, error) = Licence.Activate(key);
            Assert.Null(holder);
            Assert.Contains(reason, error);
            Assert.False(File.Exists(Path.Combine(data, "licence.key")));
            Assert.Null(Licence.UpdateKey);
        }
        finally { Directory.Delete(data, true); }
    }
}
