using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;

namespace DiskAnalyzer.Volumes;

/// <summary>
/// One file, directory, link or partition found on a volume.
/// </summary>
public sealed class DiskEntry
{
    public required string Name { get; init; }
    public required EntryType Type { get; init; }
    public required int HeaderBlock { get; init; }
    public int HeaderOffset { get; init; }
    public DiskEntry? Parent { get; init; }
    public long Size { get; set; }

    /// <summary>
    /// The protection bits, bit 0 being delete-protection on an Amiga volume.
    /// Zero means "nothing set".
    /// </summary>
    public uint Protection { get; init; }

    public DateTime? Date { get; init; }
    public string LinkTarget { get; init; }

    /// <summary>
    /// True for a file that has been deleted but is still on the disk.
    /// </summary>
    public bool Deleted { get; init; }

    public bool HeaderChecksumOk { get; init; }
    public List<int> DataBlocks { get; } = [];

    /// <summary>
    /// File-list and extension blocks chained from the header.
    /// </summary>
    public List<int> ExtensionBlocks { get; } = [];
    public List<DiskEntry> Children { get; } = [];
    public List<string> Problems { get; } = [];
    /// <summary>The comment stored with the entry; the empty string when there isn't one.</summary>
    public string Comment { get; init; } = "";

    /// <summary>
    /// True when the protection came from FAT's own attributes rather than
    /// from Amiga protection bits.
    /// </summary>
    public bool Fat { get; init; }

    /// <summary>
    /// True when the protection word is a Commodore file type byte rather than
    /// Amiga protection bits.
    /// </summary>
    public bool Cbm { get; init; }

    /// <summary>Which Commodore drive the entry came off, so the file type is named as that drive's.</summary>
    public CommodoreDrive CbmDrive { get; init; }

    /// <summary>
    /// The name to show instead of <see cref="Name"/> for a volume that keeps a
    /// second spelling; null where there is nothing distinct to show.
    /// </summary>
    public string? ScreenName { get; init; }

    /// <summary>The name a viewer shows.</summary>
    public string Shown => ScreenName ?? Name;

    /// <summary>
    /// The first cluster of a file on a volume that keeps one, or 0.
    /// </summary>
    public int FirstCluster { get; init; }

    public DateTime? Created { get; init; }
    public DateOnly? Accessed { get; init; }

    /// <summary>
    /// Hard links to directories count as directories too, so DirectoryCount and the directory walk
    /// in FileByName include them.
    /// </summary>
    public bool IsDirectory => Type is EntryType.Directory or EntryType.HardLinkDirectory;

    /// <summary>
    /// An entry whose parent's path is empty gets no leading slash. A file F in directory D under
    /// the root reads "D/F". The parent's Path is rebuilt at every level.
    /// </summary>
    public string Path => Parent is { } p && p.Path.Length > 0 ? $"{p.Path}/{Name}" : Name;

    /// <summary>Like <see cref="Path"/>, in the names a viewer shows.</summary>
    public string ShownPath => Parent is { } p && p.ShownPath.Length > 0 ? $"{p.ShownPath}/{Shown}" : Shown;

    /// <summary>
    /// There are three layouts, tried in order. Cbm wins when Cbm and Fat are both set.
    /// </summary>
    public string ProtectionText
    {
        get
        {
            uint p = Protection;

            if (Cbm)
            {
                // A Commodore file type byte: bit 7 clear marks an unclosed file,
                // bit 6 a locked one.
                bool scratch = (p & 128) == 0;
                bool pokes = (p & 64) != 0;

                // Only the low four bits pick the type name; the two flags show as a leading "*"
                // and a trailing "<".
                return (scratch ? "*" : "") + CbmFile.TypeName((int)p & 15, CbmDrive)
                    + (pokes ? "<" : "");
            }

            if (Fat)
            {
                // Read-only, hidden, system and archive, from FAT attribute bits 0, 1, 2 and 5.
                // All other bits are not shown.
                return new string(new[]
                {
                    (p & 1) != 0    ? 'R' : '-',
                    (p & 2) != 0    ? 'H' : '-',
                    (p & 4) != 0    ? 'S' : '-',
                    (p & 32) != 0   ? 'A' : '-',
                });
            }

            // The upper four bits show when set. Read, write, execute and delete show when clear,
            // so a protection of 0 gives "----rwed".
            return new string(new[]
            {
                (p & 128) != 0 ? 'h' : '-',
                (p & 64) != 0  ? 's' : '-',
                (p & 32) != 0  ? 'p' : '-',
                (p & 16) != 0  ? 'a' : '-',
                (p & 8) == 0   ? 'r' : '-',
                (p & 4) == 0   ? 'w' : '-',
                (p & 2) == 0   ? 'e' : '-',
                (p & 1) == 0   ? 'd' : '-',
            });
        }
    }

    /// <summary>Everything under the entry, depth-first.</summary>
    public IEnumerable<DiskEntry> Descendants()
    {
        // Pre-order: each child comes before its own children. The nested iterators make the cost
        // per entry grow with depth.
        foreach (DiskEntry child in Children)
        {
            yield return child;

            foreach (DiskEntry deeper in child.Descendants())
                yield return deeper;
        }
    }

    /// <summary>
    /// A short name stored next to the long one, for a file system that has
    /// one; the empty string where there is none.
    /// </summary>
    public string ShortName { get; init; } = "";
}
