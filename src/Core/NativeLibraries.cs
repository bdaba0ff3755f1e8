/*
 * Writes the native libraries a single-file build carries out to disk, so they can be loaded from
 * there. Each build gets its own subfolder, and a file already there with the right length is taken
 * as written, so later launches write nothing. A library is written under a temporary name and then
 * moved into place, so a copy starting at the same moment never loads a half-written file.
 */
using System.IO;

namespace PadPilot.Core;

/// <summary>Unpacks embedded native libraries.</summary>
public static class NativeLibraries
{
    /// <summary>
    /// One library: its file name, its length in bytes and a way to open its contents, called only
    /// when the file has to be written.
    /// </summary>
    public sealed record Library(string Name, long Length, Func<Stream> Open);

    /// <summary>
    /// Makes sure each library is in folder/build and returns the paths, in the order given. IO and
    /// access errors reach the caller, which tries another folder.
    /// </summary>
    public static List<string> Unpack(IEnumerable<Library> libraries, string folder, string build)
    {
        var target = Path.Combine(folder, build);
        Directory.CreateDirectory(target);
        var paths = new List<string>();
        foreach (var library in libraries)
        {
            var path = Path.Combine(target, library.Name);
            var existing = new FileInfo(path);
            // A write cut short leaves a file of another length, which is written again.
            if (!existing.Exists || existing.Length != library.Length)
            {
                // The process id keeps two copies unpacking at once from writing the same temporary file.
                var temp = $"{path}.{Environment.ProcessId}.tmp";
                using (var source = library.Open())
                using (var file = File.Create(temp))
                {
                    source.CopyTo(file);
                }
                File.Move(temp, path, overwrite: true);
            }
            paths.Add(path);
        }
        return paths;
    }
}
