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
using System.Runtime.InteropServices;
using System.Windows;
using PadPilot.UI;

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

/*
 * Starts the app by unpacking any embedded native libraries, then sorting the launch by its
 * arguments: uninstall, install or update, or a normal start guarded by a named mutex. A second
 * launch either offers setup or forwards its arguments over the named pipe to the running copy,
 * which reads them on a background thread and runs them on the UI thread. The first copy starts
 * the log, may ask how to run, queues the app's start onto the dispatcher and runs the WPF loop.
 * nativeNote carries the unpacking result until the log exists, so LoadNativeLibraries must run
 * before StartLog.
 */
static class Program
{
    /// <summary>
    /// Filled by LoadNativeLibraries before any log is open; StartLog writes it out once, and an
    /// empty value means nothing is logged.
    /// </summary>
    static string nativeNote = "";

    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll")] static extern bool TerminateProcess(IntPtr process, uint exitCode);

    // A single-file build carries its native libraries as embedded resources. They are written out on first launch
    // and a DllImportResolver points P/Invoke at the unpacked copies.
    static void LoadNativeLibraries()
    {
        var assembly = typeof(Program).Assembly;
        if (!string.IsNullOrEmpty(assembly.Location)) return; // only a single-file build carries them as resources

        var libraries = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("native/", StringComparison.Ordinal))
            .Select(n => { using var s = assembly.GetManifestResourceStream(n); return new Core.NativeLibraries.Library(n["native/".Length..], s!.Length, () => assembly.GetManifestResourceStream(n)!); })
            .ToList();
        if (libraries.Count == 0) return;

        // The first twelve hex digits of the module version id tag this build, and the final note
        // reports the libraries under folder/build, so each build gets its own subfolder.
        var build = assembly.ManifestModule.ModuleVersionId.ToString("N")[..12];
        // A non-null AppEnv.TestData replaces the install folder as the base.
        var folder = Path.Combine(AppEnv.TestData ?? Installer.InstallFolder, "native");

        List<string> unpacked;
        try
        {
            unpacked = Core.NativeLibraries.Unpack(libraries, folder, build);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // install folder not writable
            nativeNote = $"native libraries: {folder} unusable ({ex.Message}), using Temp. ";
            folder = Path.Combine(Path.GetTempPath(), "PadPilot-native");
            // If this second unpack also fails, the exception is not caught and leaves Main.
            unpacked = Core.NativeLibraries.Unpack(libraries, folder, build);
        }

        // Keyed by file name without extension, ignoring case, so a request for "X" or "x.dll"
        // finds "x.dll"; two files with the same stem leave only the last one loaded.
        var handles = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in unpacked)
            handles[Path.GetFileNameWithoutExtension(path)] = NativeLibrary.Load(path);

        // P/Invoke asks by name and no path; the resolver is registered per assembly that declares the P/Invoke,
        // here WPF's own assemblies.
        DllImportResolver resolver = (name, _, _) =>
            handles.TryGetValue(Path.GetFileNameWithoutExtension(name), out var handle) ? handle : IntPtr.Zero;
        // These types may live in overlapping assemblies, so Distinct keeps one assembly from
        // being registered twice, which would throw.
        var carriers = new[] { typeof(System.Windows.UIElement).Assembly, typeof(System.Windows.Window).Assembly, typeof(System.Windows.DependencyObject).Assembly };
        foreach (var carrier in carriers.Distinct())
        {
            try { NativeLibrary.SetDllImportResolver(carrier, resolver); }
            catch (InvalidOperationException) { } // resolver already set for it
        }

        nativeNote += $"native libraries loaded from {Path.Combine(folder, build)} ({string.Join(", ", handles.Keys)})";
    }

    // Ends the process directly with Run's exit code instead of going through the normal runtime shutdown.
    [STAThread]
    public static int Main(string[] args)
    {
        // Runs first, before any WPF type is touched, so the resolvers are in place before WPF's
        // first P/Invoke.
        LoadNativeLibraries();
        var code = Run(args);
        TerminateProcess(GetCurrentProcess(), (uint)code);
        return code;
    }

    /// <summary>
    /// Creates the data folder before the log is started in it, then writes the version, the
    /// arguments, a sandbox tag and any pending native-library note.
    /// </summary>
    static void StartLog(string[] args)
    {
        Directory.CreateDirectory(AppEnv.DataFolder);
        Log.Start(AppEnv.DataFolder);
        Log.Write($"PadPilot {AppEnv.Version} starting ({string.Join(' ', args)})" + (AppEnv.Sandbox ? " [sandbox]" : ""));
        if (nativeNote.Length > 0) Log.Write(nativeNote);
    }

    static int Run(string[] args)
    {
        // Uninstall is handled before the log or the mutex, and "--silent" is passed on as a flag.
        if (args.Contains("--uninstall")) { Installer.Uninstall(args.Contains("--silent")); return 0; }

        // In the sandbox, or where installing isn't possible, "--install" falls through to an
        // ordinary launch with the argument still present.
        if (args.Contains("--install") && !AppEnv.Sandbox && Installer.CanInstall)
        {
            StartLog(args);
            if (args.Contains("--silent")) { Installer.Install(true, null); return 0; }
            // Builds a WPF Application so windows can be shown; explicit shutdown keeps closing a
            // window from ending it.
            new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            SetupWindow.RunUpdate();
            return 0;
        }

        // When relaunched over ourselves, wait for the old process to be gone first: otherwise the mutex
        // below is still held and we'd just hand it our own arguments and exit.
        var waitFor = args.SkipWhile(a => a != "--wait-for").Skip(1).FirstOrDefault();
        // "--wait-for 1234" waits for process 1234; a missing or non-numeric value skips the wait.
        if (waitFor != null && int.TryParse(waitFor, out int pid)) Installer.WaitForExit(pid);

        // Asks to own the mutex at creation; firstInstance is false when another process already
        // created it.
        using var mutex = new Mutex(true, AppEnv.MutexName, out bool firstInstance);
        if (!firstInstance)
        {
            // Another copy is running. A plain launch of a copy that isn't installed offers setup;
            // anything else is handed to the running instance.
            if (args.Length == 0 && !AppEnv.Sandbox && Installer.CanInstall && !Installer.IsInstalled && !Installer.SameCopyRunning())
            {
                // Releases this process's handle on the mutex before the setup window, which may
                // stay open a long time.
                mutex.Dispose();
                StartLog(["(setup over a running copy)"]);
                new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                SetupWindow.Ask(true, null);
                return 0;
            }
            // An empty launch becomes "--settings", so the running copy gets a non-empty command.
            CommandPipe.Send(args.Length == 0 ? ["--settings"] : args);
            return 0;
        }

        StartLog(args);

        // Tidying runs only for an installed copy.
        if (Installer.IsInstalled) Installer.TidyOldCopies();

        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Errors on the UI thread are logged and marked handled so the loop keeps running; errors
        // elsewhere are only logged.
        app.DispatcherUnhandledException += (_, e) => { Log.Write("unhandled", e.Exception); e.Handled = true; };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("fatal", (Exception)e.ExceptionObject);

        // First run of a copy that isn't installed: offer the choice before starting. "--portable" and
        // "--startup" skip it; only the portable choice carries on in this process.
        if (!AppEnv.Sandbox && Installer.CanInstall && !Installer.IsInstalled && !args.Contains("--portable") && !args.Contains("--startup")
            && SetupWindow.Ask(false, () => mutex.ReleaseMutex()) != SetupWindow.Choice.Portable)
            return 0;

        var padpilot = new PadPilotApp(app.Dispatcher);

        // Queued rather than called, so Start runs once app.Run has started the loop; if it
        // throws, the error is logged and shown, and the app shuts down with 1.
        app.Dispatcher.BeginInvoke(() =>
        {
            try { padpilot.Start(args); }
            catch (Exception ex)
            {
                Log.Write("start", ex);
                System.Windows.MessageBox.Show("PadPilot couldn't start:\n\n" + ex.Message, "PadPilot", MessageBoxButton.OK, MessageBoxImage.Error);
                app.Shutdown(1);
            }
        });

        // Listening starts before the loop, but commands only run once the dispatcher is pumping.
        CommandPipe.Listen(app.Dispatcher, padpilot.HandleCommand);

        var exitCode = app.Run();
        Log.Write("PadPilot stopped");
        return exitCode;
    }
}

/// <summary>Single-instance comms: a second launch hands its arguments to the running instance instead of starting a second copy.</summary>
static class CommandPipe
{
    /// <summary>
    /// Sends all arguments as one UTF-8 line joined by the 0x1F unit separator. If no server
    /// connects within 3 seconds, or the pipe fails, the error is swallowed and the launch simply
    /// exits.
    /// </summary>
    public static void Send(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", AppEnv.PipeName, PipeDirection.Out);
            client.Connect(3000);
            using var writer = new StreamWriter(client, Encoding.UTF8);
            writer.WriteLine(string.Join('\x1f', args));
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException) { }
    }

    /// <summary>Reads commands from the pipe on a background thread and hands each one to the UI thread.</summary>
    public static void Listen(Dispatcher ui, Action<string[]> handle)
    {
        // A background thread, so it never keeps the process alive. Each pass makes a fresh
        // single-instance server, reads one line and splits it; empty entries are dropped. On a
        // pipe or access error it waits 500 ms and tries again.
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var server = new NamedPipeServerStream(AppEnv.PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    var line = reader.ReadLine();
                    // A client that disconnects without writing yields null, and the loop goes
                    // back to wait for the next one.
                    if (line == null) continue;
                    var args = line.Split('\x1f', StringSplitOptions.RemoveEmptyEntries);
                    ui.BeginInvoke(() => handle(args));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Thread.Sleep(500); }
            }
        }) { IsBackground = true, Name = "PadPilot commands" }.Start();
    }
}
