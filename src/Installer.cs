/*
 * Installs, updates and uninstalls PadPilot for the current user, with no administrator rights:
 * the running single-file exe is copied into the user's local programs folder, then a Start-menu
 * shortcut, the per-user Uninstall key that lists it in Settings › Apps, and the sign-in entry are
 * added. An installed copy that is still running can't be overwritten, but it can be renamed, so it
 * is moved aside and TidyOldCopies deletes it once the new copy runs. Launch starts the installed
 * copy and hands over from whichever copy still holds the single-instance mutex. Uninstall removes
 * all of it; the files go last, through a short-lived cmd.exe, since a running exe can't delete
 * itself.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using PadPilot.Shell;

namespace PadPilot;

/// <summary>The per-user install: copy, shortcut, Settings › Apps entry, sign-in entry, and their removal.</summary>
internal static class Installer
{
    /// <summary>Under HKCU, so Settings › Apps lists a per-user install without administrator rights.</summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PadPilot";

    /// <summary>"<c>Users\name\AppData\Local\Programs\PadPilot</c>"; the native libraries unpack into its "native" folder.</summary>
    public static string InstallFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PadPilot");

    public static string InstalledExe => Path.Combine(InstallFolder, "PadPilot.exe");

    /// <summary>The exe of this process, wherever it was started from.</summary>
    public static string ExePath => Environment.ProcessPath ?? "";

    private static string Shortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PadPilot.lnk");

    /// <summary>
    /// Installing copies one file, so only a single-file build on Windows can do it; a `dotnet run`
    /// build has an assembly on disk beside a host exe and runs as it is.
    /// </summary>
    public static bool CanInstall => OperatingSystem.IsWindows() && string.IsNullOrEmpty(typeof(Installer).Assembly.Location);

    /// <summary>True when this process is the installed exe; both paths are full, and Windows ignores case.</summary>
    public static bool IsInstalled => string.Equals(ExePath, InstalledExe, StringComparison.OrdinalIgnoreCase);

    /// <summary>The installed exe's version, e.g. "1.0.0" (the three parts AppEnv.Version gives), or null when none is installed.</summary>
    public static string? InstalledVersion
    {
        get
        {
            if (!File.Exists(InstalledExe)) return null;
            var info = FileVersionInfo.GetVersionInfo(InstalledExe);
            return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
        }
    }

    /// <summary>What Install does, in order; SetupWindow weights them, and step 1 (the copy) reports its fraction.</summary>
    public static readonly string[] Steps =
    {
        "Getting ready",
        "Copying PadPilot",
        "Adding it to the Start menu",
        "Adding it to Settings › Apps",
        "Starting it with Windows",
        "Finishing",
    };

    /// <summary>
    /// Installs this exe for the current user, reporting (step, fraction) as it goes; throws on
    /// failure. An update keeps the sign-in entry as the user left it.
    /// </summary>
    public static void Install(bool update, Action<int, double>? progress)
    {
        if (AppEnv.SetupPreview)
        {
            // The wizard gets its steps and a moving bar, and nothing on the machine changes.
            for (var step = 0; step < Steps.Length; step++)
            {
                var parts = step == 1 ? 20 : 1;
                for (var i = 0; i <= parts; i++)
                {
                    progress?.Invoke(step, (double)i / parts);
                    Thread.Sleep(step == 1 ? 60 : 150);
                }
            }
            Log.Write("setup preview: nothing installed");
            return;
        }

        progress?.Invoke(0, 0);
        Directory.CreateDirectory(InstallFolder);

        progress?.Invoke(1, 0);
        // Copied beside the target first, so a failed copy leaves the installed exe as it was.
        var fresh = InstalledExe + ".new";
        using (var from = File.OpenRead(ExePath))
        using (var to = File.Create(fresh))
        {
            var buffer = new byte[1 << 20];
            long done = 0;
            int read;
            while ((read = from.Read(buffer)) > 0)
            {
                to.Write(buffer, 0, read);
                done += read;
                progress?.Invoke(1, (double)done / from.Length);
            }
        }
        if (File.Exists(InstalledExe))
        {
            // A running exe can be renamed but not overwritten or deleted.
            var aside = Aside();
            File.Move(InstalledExe, aside);
            Log.Write($"moved the installed copy aside to {aside}");
        }
        File.Move(fresh, InstalledExe);

        progress?.Invoke(2, 0);
        dynamic shell = Activator.CreateInstance(
            Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new System.Runtime.InteropServices.COMException("WScript.Shell isn't available"))!;
        dynamic link = shell.CreateShortcut(Shortcut);
        link.TargetPath = InstalledExe;
        link.WorkingDirectory = InstallFolder;
        link.Description = "Custom touchpad gestures";
        link.Save();

        progress?.Invoke(3, 0);
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", "PadPilot");
            key.SetValue("DisplayVersion", AppEnv.Version);
            key.SetValue("DisplayIcon", InstalledExe);
            key.SetValue("InstallLocation", InstallFolder);
            key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
            key.SetValue("QuietUninstallString", $"\"{InstalledExe}\" --uninstall --silent");
        }

        progress?.Invoke(4, 0);
        // A fresh install starts with Windows, as the done page says. An update leaves the entry as
        // the user set it; the installed copy points it at itself each time it starts.
        if (!update) Integration.SetStartup(true, InstalledExe);

        progress?.Invoke(5, 0);
        // A silent update never launches the new copy, so what earlier updates moved aside goes here too.
        TidyOldCopies();
        Log.Write($"{(update ? "updated" : "installed")} PadPilot {AppEnv.Version} in {InstallFolder}");
        progress?.Invoke(5, 1);
    }

    /// <summary>The first free "PadPilot.exe.old-n" in the install folder.</summary>
    private static string Aside()
    {
        for (var n = 1; ; n++)
        {
            var path = $"{InstalledExe}.old-{n}";
            if (!File.Exists(path)) return path;
        }
    }

    /// <summary>Deletes the copies earlier updates moved aside; one whose process still runs stays until next time.</summary>
    public static void TidyOldCopies()
    {
        if (!Directory.Exists(InstallFolder)) return;
        foreach (var old in Directory.EnumerateFiles(InstallFolder, "PadPilot.exe.old-*"))
        {
            try
            {
                File.Delete(old);
                Log.Write($"removed {old}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Starts the installed copy. Whatever copy holds the single-instance mutex is asked to exit,
    /// and the new one is told to wait for it.
    /// </summary>
    public static void Launch()
    {
        var args = "";
        if (Mutex.TryOpenExisting(AppEnv.MutexName, out var mutex))
        {
            mutex.Dispose();
            // On a first run the holder is this setup process, which exits once the wizard closes.
            using var old = RunningCopy();
            if (old is not null) CommandPipe.Send(["--exit"]);
            args = $"--wait-for {old?.Id ?? Environment.ProcessId}";
        }
        Log.Write($"starting {InstalledExe} {args}");
        Process.Start(new ProcessStartInfo(InstalledExe, args) { UseShellExecute = false, WorkingDirectory = InstallFolder })?.Dispose();
    }

    /// <summary>
    /// Removes everything Install added, after asking unless silent. It runs before the log is
    /// started, so it logs nothing.
    /// </summary>
    public static void Uninstall(bool silent)
    {
        if (!silent && System.Windows.MessageBox.Show(
                "Remove PadPilot from this PC?", "Uninstall PadPilot",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;

        // The running copy holds the exe and its native libraries open, so it goes first.
        if (Mutex.TryOpenExisting(AppEnv.MutexName, out var mutex))
        {
            mutex.Dispose();
            using var old = RunningCopy();
            CommandPipe.Send(["--exit"]);
            if (old is not null) WaitForExit(old.Id);
        }

        Integration.SetStartup(false, InstalledExe);
        File.Delete(Shortcut);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

        // This process may be the installed exe, with native libraries loaded from the install
        // folder (or Program's Temp fallback), so cmd.exe deletes both a moment after it exits. It
        // runs from Temp, since a folder that is a process's working directory can't be removed.
        // The data folder under AppData is not touched: the settings are there for a later install.
        var temp = Path.GetTempPath();
        Process.Start(new ProcessStartInfo("cmd.exe",
            $"/c ping -n 3 127.0.0.1 >nul & rd /s /q \"{InstallFolder}\" & rd /s /q \"{Path.Combine(temp, "PadPilot-native")}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = temp,
        })?.Dispose();
    }

    /// <summary>True when the copy already running is this same exe file (not another download or the installed one).</summary>
    public static bool SameCopyRunning()
    {
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExePath)))
            using (process)
                if (process.Id != Environment.ProcessId && string.Equals(PathOf(process), ExePath, StringComparison.OrdinalIgnoreCase))
                    return true;
        return false;
    }

    /// <summary>Waits up to 10 seconds for process pid to end; returns at once when it is already gone.</summary>
    public static void WaitForExit(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.WaitForExit(10_000);
        }
        catch (ArgumentException) { } // no such process
    }

    /// <summary>A PadPilot process other than this one, or null.</summary>
    private static Process? RunningCopy() =>
        Process.GetProcessesByName("PadPilot").FirstOrDefault(p => p.Id != Environment.ProcessId);

    /// <summary>The process's exe, or null when it can't be read (exited, or another user's).</summary>
    private static string? PathOf(Process process)
    {
        try { return process.MainModule?.FileName; }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { return null; }
    }
}
