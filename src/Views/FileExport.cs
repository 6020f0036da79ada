using System.Text;
using System.Windows;
using DiskAnalyzer.Dialogs;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Views;

/// <summary>
/// Copies a volume's files out to the Windows computer.
///
/// A file keeps its own date.
/// </summary>
public static class FileExport
{
    /// <summary>
    /// The Windows name for an Amiga one.
    ///
    /// Amiga file names accept much that Windows forbids, so they are made safe rather than
    /// refused: forbidden characters become `_`, trailing dots and spaces are dropped.
    /// </summary>
    public static string WindowsName(string amiga)
    {
        var forbidden = Path.GetInvalidFileNameChars();
        var safe = new StringBuilder(amiga.Length);

        foreach (var c in amiga)
        {
            safe.Append(forbidden.Contains(c) ? '_' : c);
        }

        var name = safe.ToString().TrimEnd('.', ' ');
        // A name made only of dots and spaces trims to nothing, so "..." becomes "_" rather than
        // naming the folder itself.
        return name.Length == 0 ? "_" : name;
    }

    /// <summary>
    /// The Windows name for a CBM entry: the name, then a dot, then that kind of file's own
    /// extension. A colliding name becomes `name~2.ext`, `name~3.ext` and so on.
    /// </summary>
    private static string CbmName(DiskEntry entry, HashSet<string> taken)
    {
        var extension = CbmExtension(entry);
        var name = WindowsName(entry.Name);
        var file = $"{name}.{extension}";

        // Add fails only on a name already taken, compared case-insensitively by the caller;
        // "A.prg" then "a.prg" gives "a~2.prg". The set covers the whole copy, so names are
        // numbered across folders too.
        for (var n = 2; !taken.Add(file); n++)
        {
            file = $"{name}~{n}.{extension}";
        }

        return file;
    }

    /// <summary>
    /// The entry's file type name, without spaces and in lower case.
    /// </summary>
    private static string CbmExtension(DiskEntry entry) =>
        CbmFile.TypeName((int)entry.Protection & 15, entry.CbmDrive)
            .Replace(" ", "").ToLowerInvariant();

    /// <summary>
    /// The folder name for a CBM entry: the name, then a dot and the file type.
    /// </summary>
    public static string CbmFolderName(DiskEntry entry) =>
        $"{WindowsName(entry.Name)}.{CbmExtension(entry)}";

    /// <summary>
    /// Copies the given entries, and everything inside them, into a folder.
    ///
    /// For an existing file the user is asked whether to replace it, skip it or cancel.
    /// </summary>
    public static string CopyOut(
        Window owner, DiskVolume volume, IEnumerable<DiskEntry> entries, string folder)
    {
        var files = 0;
        var problems = 0;
        var skipped = 0;
        var deleted = 0;
        // One set per CopyOut call, shared by every folder of that copy.
        var cbmNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? stopped = null;

        void Copy(DiskEntry entry, string into)
        {
            var target = Path.Combine(into, entry.Cbm ? CbmName(entry, cbmNames) : WindowsName(entry.Name));

            if (entry.Type == EntryType.Directory)
            {
                Directory.CreateDirectory(target);

                foreach (var child in entry.Children)
                {
                    Copy(child, target);
                }

                if (entry.Date is { } directoryDate)
                {
                    // Set after the children are written, since writing them changes the folder's
                    // last-write time.
                    Directory.SetLastWriteTime(target, directoryDate);
                }

                return;
            }

            // Entries that are neither folders nor files are passed over and not counted.
            if (entry.Type != EntryType.File)
            {
                return;
            }

            if (File.Exists(target))
            {
                var answer = MessageDialog.Ask(
                    owner, "Copy", $"{Path.GetFileName(target)} is already there",
                    target, "Replace", "Skip", "Cancel");

                if (answer == Answer.Cancel)
                {
                    // Unwinds every level of the recursion; caught below so the summary still
                    // reports what was already copied.
                    throw new OperationCanceledException();
                }

                // Any answer other than Cancel or Alternative replaces the file.
                if (answer == Answer.Alternative)
                {
                    skipped++;
                    return;
                }
            }

            File.WriteAllBytes(target, volume.ReadFile(entry));

            if (entry.Date is { } date)
            {
                File.SetLastWriteTime(target, date);
            }

            files++;

            // A deleted file is counted only as deleted, even if it also has problems.
            if (entry.Deleted)
            {
                deleted++;
            }
            else if (entry.Problems.Count > 0)
            {
                problems++;
            }
        }

        try
        {
            foreach (var entry in entries)
            {
                Copy(entry, folder);
            }
        }
        catch (OperationCanceledException)
        {
            stopped = "cancelled";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            stopped = ex.Message;
        }

        // Example: "Copied 1 file to C:\out; 2 skipped".
        return $"Copied {files:N0} file{(files == 1 ? "" : "s")} to {folder}" +
               (problems > 0 ? $"; {problems} had read problems and were copied as far as they read" : "") +
               (deleted > 0
                   ? volume is CbmVolume
                       ? $"; {deleted} scratched, read as far as their sectors are still free"
                       : $"; {deleted} deleted, read as if unfragmented"
                   : "") +
               (skipped > 0 ? $"; {skipped} skipped" : "") +
               (stopped is null ? "" : "; stopped: " + stopped);
    }
}
