using System.IO;
using System.Windows;
using DiskAnalyzer.Dialogs;
using Microsoft.VisualBasic.FileIO;

namespace DiskAnalyzer.Views;

/// <summary>
/// Copies, moves, renames and deletes files and folders. Before replacing a file that is already
/// there it asks whether to replace it, skip it or cancel.
/// </summary>
public static class WindowsFiles {
    /// <summary>Copies the paths into a folder, or moves them there, and says how it went.</summary>
    public static string CopyOrMove(Window owner, IReadOnlyList<string> paths, string into, bool move) {
        var title = move ? "Move" : "Copy";
        // Made full here so that the folder comparisons below compare like with like.
        into = Path.GetFullPath(into);
        var done = 0;
        var skipped = 0;

        // A file that is already there is the only question worth asking.
        bool CopyFile(string from, string to) {
            if (File.Exists(to)) {
                var answer = MessageDialog.Ask(owner, title, Path.GetFileName(to) + " is already there",
                    to, "Replace", "Skip", "Cancel");
                // Cancelling ends the whole run: the catch below keeps the count made so far, and
                // a half-copied folder stays as it is.
                if (answer == Answer.Cancel) throw new OperationCanceledException();
                // A skipped file makes its folder count as not copied, so a move then leaves that
                // folder in place.
                if (answer == Answer.Alternative) { skipped++; return false; }
            }
            File.Copy(from, to, overwrite: true);
            return true;
        }

        bool CopyFolder(string from, string to) {
            Directory.CreateDirectory(to);
            var all = true;
            foreach (var folder in Directory.EnumerateDirectories(from))
                all &= CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
            foreach (var file in Directory.EnumerateFiles(from))
                all &= CopyFile(file, Path.Combine(to, Path.GetFileName(file)));
            // The copy keeps the folder's date, as a move would.
            Directory.SetLastWriteTime(to, Directory.GetLastWriteTime(from));
            return all;
        }

        string? stopped = null;
        try {
            foreach (var path in paths) {
                var from = Path.GetFullPath(path);
                var name = Path.GetFileName(from);
                var isFolder = Directory.Exists(from);
                var to = Path.Combine(into, name);
                // One path already in the target folder stops the whole run, not just that path.
                if (string.Equals(Path.GetDirectoryName(from), into, StringComparison.OrdinalIgnoreCase))
                    throw new IOException(name + " is in " + into + " already");
                // A folder moved into itself would go on being copied forever.
                if (isFolder && (into + "\\").StartsWith(from + "\\", StringComparison.OrdinalIgnoreCase))
                    throw new IOException(name + " cannot go into itself");

                // The same disk and nowhere to step on: Windows moves that instantly, because it
                // only changes where the file is pointed.
                if (move && !File.Exists(to) && !Directory.Exists(to) &&
                    string.Equals(Path.GetPathRoot(from), Path.GetPathRoot(into), StringComparison.OrdinalIgnoreCase)) {
                    if (isFolder) Directory.Move(from, to);
                    else File.Move(from, to);
                    done++;
                    continue;
                }

                var copied = isFolder ? CopyFolder(from, to) : CopyFile(from, to);
                // The source is deleted only when every file in it was copied.
                if (move && copied) {
                    if (isFolder) Directory.Delete(from, recursive: true);
                    else File.Delete(from);
                }
                // Only what was copied whole counts as done.
                if (copied) done++;
            }
        } catch (OperationCanceledException) {
            stopped = "cancelled";
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            stopped = ex.Message;
        }
        // For example, "Moved 3 of 5 to D:\x; 1 file skipped, and the folders or files they were
        // in left where they were".
        return $"{(move ? "Moved" : "Copied")} {done:N0} of {paths.Count:N0} to {into}" +
               (skipped > 0
                   ? $"; {skipped} file{(skipped == 1 ? "" : "s")} skipped" +
                     (move ? ", and the folders or files they were in left where they were" : "")
                   : "") +
               (stopped != null ? "; stopped: " + stopped : "");
    }

    /// <summary>Gives a file or folder a new name in the folder it is in.</summary>
    public static void Rename(string path, string name) {
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new IOException("\"" + name + "\" has a character Windows does not allow in a name.");
        var to = Path.Combine(Path.GetDirectoryName(path)!, name);
        // Names that differ only in case count as the same here, so such a rename is not refused
        // as already there.
        var sameName = string.Equals(path, to, StringComparison.OrdinalIgnoreCase);
        if (!sameName && (File.Exists(to) || Directory.Exists(to)))
            throw new IOException(name + " is already there.");
        if (Directory.Exists(path)) {
            // Windows will not rename a folder by upper and lower case alone, a folder being one
            // place to it, so it goes round by a name nothing else has.
            if (sameName) {
                // The random suffix keeps the stopover name from meeting anything already in the
                // folder.
                var hop = to + "." + Guid.NewGuid().ToString("N");
                Directory.Move(path, hop);
                Directory.Move(hop, to);
            } else Directory.Move(path, to);
        } else File.Move(path, to);
    }

    /// <summary>Deletes things, into the Recycle Bin if there is one.</summary>
    public static string Recycle(IReadOnlyList<string> paths) {
        var done = 0;
        string? stopped = null;
        try {
            foreach (var path in paths) {
                // The first failure ends the loop, and the paths after it are left alone.
                if (Directory.Exists(path))
                    FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else
                    FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                done++;
            }
        } catch (OperationCanceledException) {
            // Cancelling an error dialog shown by FileSystem arrives here as
            // OperationCanceledException.
            stopped = "cancelled";
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            stopped = ex.Message;
        }
        return $"{done:N0} of {paths.Count:N0} moved to the Recycle Bin" + (stopped != null ? "; stopped: " + stopped : "");
    }
}
