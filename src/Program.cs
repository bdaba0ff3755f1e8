/*
 * Derives run-wide values once, from environment variables and the assembly: whether this is a
 * sandboxed test run, whether windows stay hidden, where data lives, and the names of the
 * single-instance mutex and the command pipe. Setting PADPILOT_DATA changes all of them, so a test
 * run stays apart from a real one.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Windows.Threading;

namespace PadPilot;

/// <summary>Values that depend on how the app is being run, and where its data lives.</summary>
internal static class AppEnv
{
    /// <summary>PADPILOT_DATA: keeps a test run's settings out of the real ones, and off the real device.</summary>
    public static readonly string? TestData = Environment.GetEnvironmentVariable("PADPILOT_DATA") is { Length: > 0 } p
        ? p : null;

    /// <summary>
    /// Every sandbox check in the app depends on PADPILOT_DATA being non-empty; an empty value
    /// counts as unset.
    /// </summary>
    public static readonly bool Sandbox = TestData is not null;

    /// <summary>Hide all windows during automated runs; they'd just sit in the middle of the screen.</summary>
    public static readonly bool OffScreen = Sandbox && Environment.GetEnvironmentVariable("PADPILOT_VISIBLE") != "1";

    /// <summary>PADPILOT_SETUP_PREVIEW: open the setup wizard over a real settings window, without installing.</summary>
    public static readonly bool SetupPreview = Environment.GetEnvironmentVariable("PADPILOT_SETUP_PREVIEW") == "1";

    /// <summary>A user path: "<c>Users\name\AppData\Roaming\PadPilot</c>", or a supplied test folder.</summary>
    public static string DataFolder => TestData ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PadPilot");

    /// <summary>A tag for machine-wide names (mutex, pipe), so a test run can't collide with a real one.</summary>
    private static readonly string Tag = TestData is null ? "" :
        "." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(TestData.ToLowerInvariant())))[..12];

    /// <summary>Names of the single-instance lock and of the pipe a second launch sends its request through.</summary>
    public static readonly string MutexName = "Local\\PadPilot.SingleInstance" + Tag;
    /// <summary>
    /// The user name keeps each account's pipe separate. The Tag is the first 12 hex digits of a
    /// SHA-256 of the lower-cased test path; it is empty for real runs, and folders that differ
    /// only by case share it.
    /// </summary>
    public static readonly string PipeName = "PadPilot.Commands." + Environment.UserName + Tag;

    /// <summary>The assembly version, e.g. "1.0.0": the same number the updater compares.</summary>
    public static string Version => typeof(AppEnv).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}
