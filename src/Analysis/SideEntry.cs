using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Analysis;

/// <summary>
/// One side's entry in a comparison of files: a file, directory or link on a disk or in a Windows
/// folder, with what the Compare listing shows of it and a way to read its bytes. A side is
/// walked whole before the comparison starts, so the tree holds still while it runs.
/// </summary>
public sealed class SideEntry
{
    private readonly Func<byte[]> read;

    private SideEntry(Func<byte[]> read) => this.read = read;

    public required string Name { get; init; }

    /// <summary>The name as shown: a Commodore disk's in screen codes, otherwise the name.</summary>
    public required string Shown { get; init; }

    public SideKind Kind { get; init; }

    public bool IsDirectory => Kind == SideKind.Directory;

    /// <summary>Whether the entry is in a Windows folder, whose folders end in \ rather than /.</summary>
    public bool InFolder { get; init; }

    public long Size { get; init; }
    public DateTime? Date { get; init; }

    /// <summary>The protection or file type as the disk shows it; null in a Windows folder, which has none to compare.</summary>
    public string? Protection { get; init; }

    public string? LinkTarget { get; init; }

    /// <summary>The entry's comment; null in a Windows folder, which keeps none.</summary>
    public string? Comment { get; init; }

    public IReadOnlyList<string> Problems { get; init; } = [];

    /// <summary>Where the entry is: the volume and path on a disk, the full path in a Windows folder.</summary>
    public required string Location { get; init; }

    /// <summary>The location in a Commodore disk's screen codes; null where there is none.</summary>
    public string? ScreenLocation { get; init; }

    /// <summary>The location as a viewer shows it.</summary>
    public string ShownLocation => ScreenLocation ?? Location;

    /// <summary>Whether the entry's bytes are PETSCII, as a Commodore disk's are.</summary>
    public bool Petscii { get; init; }

    /// <summary>A directory's entries, in the side's own order.</summary>
    public IReadOnlyList<SideEntry> Children { get; init; } = [];

    /// <summary>The entry's bytes; may throw IOException or UnauthorizedAccessException.</summary>
    public byte[] Read() => read();

    /// <summary>
    /// A Windows folder and everything under it, walked now. The folder itself may throw
    /// IOException or UnauthorizedAccessException; a folder below it that cannot be listed shows
    /// as a problem of its own. Links are listed, not followed.
    /// </summary>
    public static SideEntry FromFolder(string path, CancellationToken cancel)
    {
        var folder = new DirectoryInfo(path);
        return Folder(folder, Listing(folder, cancel), []);
    }

    private static List<SideEntry> Listing(DirectoryInfo folder, CancellationToken cancel)
    {
        List<SideEntry> entries = [];
        foreach (FileSystemInfo info in folder.EnumerateFileSystemInfos().OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
        {
            cancel.ThrowIfCancellationRequested();
            if (info.LinkTarget is { } target)
                entries.Add(new SideEntry(() => File.ReadAllBytes(info.FullName))
                {
                    Name = info.Name, Shown = info.Name, Kind = SideKind.Link, InFolder = true, LinkTarget = target,
                    Date = info.LastWriteTime, Location = info.FullName,
                });
            else if (info is DirectoryInfo sub)
            {
                try
                {
                    entries.Add(Folder(sub, Listing(sub, cancel), []));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    entries.Add(Folder(sub, [], ["could not be listed: " + e.Message]));
                }
            }
            else
                entries.Add(new SideEntry(() => File.ReadAllBytes(info.FullName))
                {
                    Name = info.Name, Shown = info.Name, InFolder = true, Size = ((FileInfo)info).Length,
                    Date = info.LastWriteTime, Location = info.FullName,
                });
        }
        return entries;
    }

    private static SideEntry Folder(DirectoryInfo folder, List<SideEntry> children, List<string> problems) =>
        new(() => throw new IOException(folder.FullName + " is a folder"))
        {
            Name = folder.Name, Shown = folder.Name, Kind = SideKind.Directory, InFolder = true,
            Date = folder.LastWriteTime, Location = folder.FullName, Children = children, Problems = problems,
        };

    /// <summary>A disk's files from its root down, as its volume lists them; deleted files are left out.</summary>
    public static SideEntry FromVolume(DiskVolume volume)
    {
        // The same heading the File Manager gives a disk: the volume's name, then the path.
        string prefix = (volume.Name.Length > 0 ? volume.Name : "Disk") + ":";
        string? screenPrefix = volume is CbmVolume { ScreenName.Length: > 0 } cbm ? cbm.ScreenName + ":" : null;
        return Entry(volume, volume.Root, prefix, screenPrefix);
    }

    private static SideEntry Entry(DiskVolume volume, DiskEntry e, string prefix, string? screenPrefix) =>
        new(() => volume.ReadFile(e))
        {
            Name = e.Name,
            Shown = e.Shown,
            Kind = e.IsDirectory ? SideKind.Directory : e.Type == EntryType.File ? SideKind.File : SideKind.Link,
            Size = e.Size,
            Date = e.Date,
            Protection = e.ProtectionText,
            LinkTarget = e.LinkTarget,
            Comment = e.Comment,
            Problems = e.Problems,
            Location = prefix + e.Path,
            ScreenLocation = screenPrefix is null ? null : screenPrefix + e.ShownPath,
            Petscii = e.Cbm,
            Children = [.. e.Children.Select(c => Entry(volume, c, prefix, screenPrefix))],
        };
}
