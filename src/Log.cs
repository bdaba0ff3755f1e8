/*
 * The app's plain text log, PadPilot.log in the data folder: one time-stamped line per entry,
 * written by the UI, touchpad and pipe threads alike. A lock keeps entries whole and in order, and
 * the file is opened only for each write, so nothing stays locked while the app idles. Logging
 * never throws: before Start, or when the file can't be written, an entry is simply dropped.
 */
using System.Globalization;
using System.IO;

namespace PadPilot;

internal static class Log
{
    private static readonly object Gate = new();
    private static string? _path;

    /// <summary>Sends later entries to PadPilot.log in folder, which the caller has created.</summary>
    public static void Start(string folder)
    {
        lock (Gate)
            _path = Path.Combine(folder, "PadPilot.log");
    }

    public static void Write(string text)
    {
        // Invariant, because ':' in a format string is the culture's time separator.
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ", CultureInfo.InvariantCulture) + text + Environment.NewLine;
        lock (Gate)
        {
            if (_path is null)
                return;
            try
            {
                // Shared for reading and writing, so a second copy of the app (setup, an update)
                // can append at the same time, and the log can be read while the app runs.
                using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                using var writer = new StreamWriter(stream);
                writer.Write(line);
            }
            catch (Exception)
            {
                // A full disk, a read-only folder or a bad path: the log is a help, not a duty, and a
                // throw here would take down whatever was being logged.
            }
        }
    }

    /// <summary>The exception's full text (type, message and stack) follows text on the entry.</summary>
    public static void Write(string text, Exception ex) => Write($"{text}: {ex}");
}
