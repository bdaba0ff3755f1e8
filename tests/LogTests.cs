/*
 * The log is written from the UI, touchpad and pipe threads at once: entries must land whole, one
 * time-stamped line each, none lost or torn.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace PadPilot.Tests;

public class LogTests
{
    [Fact]
    public void LinesFromTwoThreadsAllLandWhole()
    {
        var folder = Directory.CreateTempSubdirectory("padpilot-log-").FullName;
        try
        {
            Log.Start(folder);
            const int count = 2500;
            var payload = new string('x', 200);
            Parallel.For(0, 2, new ParallelOptions { MaxDegreeOfParallelism = 2 }, t =>
            {
                for (int i = 0; i < count; i++)
                    Log.Write($"thread{t} line{i} {payload}");
            });

            var lines = File.ReadAllLines(Path.Combine(folder, "PadPilot.log"));
            // Every line starts with its time, so none was split or run into another.
            var time = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} ");
            Assert.All(lines, l => Assert.Matches(time, l));
            var expected = from t in Enumerable.Range(0, 2) from i in Enumerable.Range(0, count)
                           select $"thread{t} line{i} {payload}";
            var written = lines.Where(l => l.EndsWith(payload)).Select(l => time.Replace(l, ""));
            Assert.Equal(expected.Order(StringComparer.Ordinal), written.Order(StringComparer.Ordinal));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
