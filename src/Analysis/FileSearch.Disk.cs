using DiskAnalyzer.Views;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Analysis;

public static partial class FileSearch
{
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
