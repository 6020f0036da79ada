using DiskAnalyzer.Views;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Analysis;

/// <summary>
/// The File Manager's search: the entries under a place whose names match a pattern and, when
/// bytes are given, whose files hold them. Runs on a worker: reports each folder as it is entered
/// and each hit as it is found, and returns how many entries it looked at.
/// </summary>
public static class FileSearch
{
    /// <summary>Hidden and system files are searched too; what cannot be opened is passed over, links are not followed.</summary>
    private static readonly EnumerationOptions Everything = new() { AttributesToSkip = 0, IgnoreInaccessible = true };

    /// <summary>A Windows folder and the folders under it; disk images in it are searched as files.</summary>
    public static int Windows(string folder, NamePattern names, byte[]? needle, Action<SearchHit> found,
                              Action<string> at, CancellationToken cancel)
    {
        int looked = 0;
        var pending = new Stack<DirectoryInfo>([new DirectoryInfo(folder)]);
        while (pending.TryPop(out DirectoryInfo? dir))
        {
            cancel.ThrowIfCancellationRequested();
            at(dir.FullName);
            List<DirectoryInfo> below = [];
            foreach (FileSystemInfo info in dir.EnumerateFileSystemInfos("*", Everything))
            {
                cancel.ThrowIfCancellationRequested();
                looked++;
                bool isFile = info is FileInfo && info.LinkTarget is null;
                if (names.Matches(info.Name) && (needle is null || isFile && Holds(info.FullName, needle, cancel)))
                    found(new SearchHit { Target = info.FullName, Name = info.Name, Where = dir.FullName, Size = isFile ? ((FileInfo)info).Length : null });
                if (info is DirectoryInfo sub && info.LinkTarget is null) below.Add(sub);
            }
            // Pushed in reverse, so the folders are entered in the order listed.
            for (int i = below.Count - 1; i >= 0; i--) pending.Push(below[i]);
        }
        return looked;
    }

    // Whether a file holds the bytes, read a piece at a time so a large file costs no more memory
    // than a small one; a file that cannot be read holds nothing.
    private static bool Holds(string path, byte[] needle, CancellationToken cancel)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            byte[] buffer = new byte[Math.Max(1 << 20, needle.Length * 2)];
            int kept = 0;
            int read;
            while ((read = stream.Read(buffer, kept, buffer.Length - kept)) > 0)
            {
                cancel.ThrowIfCancellationRequested();
                int filled = kept + read;
                if (buffer.AsSpan(0, filled).IndexOf(needle) >= 0) return true;
                // The last needle-length-less-one bytes go to the front, for a match across the seam.
                kept = Math.Min(needle.Length - 1, filled);
                buffer.AsSpan(filled - kept, kept).CopyTo(buffer);
            }
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>A disk's entries under a directory, deleted files left out.</summary>
    public static int Disk(DiskVolume volume, DiskEntry start, NamePattern names, byte[]? needle, Action<SearchHit> found,
                           Action<string> at, CancellationToken cancel)
    {
        // The same heading the File Manager gives a disk: the volume's name, then the path.
        string prefix = (volume.Name.Length > 0 ? volume.Name : "Disk") + ":";
        int looked = 0;
        at(prefix + start.Path);
        foreach (DiskEntry e in start.Descendants())
        {
            cancel.ThrowIfCancellationRequested();
            looked++;
            if (e.IsDirectory) at(prefix + e.Path);
            bool isFile = e.Type == EntryType.File;
            if (names.Matches(e.Name) && (needle is null || isFile && volume.ReadFile(e).AsSpan().IndexOf(needle) >= 0))
                found(new SearchHit { Target = e, Name = e.Name, Where = prefix + (e.Parent?.Path ?? ""), Size = isFile ? e.Size : null });
        }
        return looked;
    }
}
