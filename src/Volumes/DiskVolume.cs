using DiskAnalyzer.Disks;

namespace DiskAnalyzer.Volumes;

/// <summary>
/// There is one per sector of the disk, starting Free with no owner and no claims.
/// </summary>
public sealed class BlockInfo
{
    public BlockKind Kind { get; set; } = BlockKind.Free;
    public DiskEntry? Owner { get; set; }
    /// <summary>
    /// Every entry that lays claim to the block; more than one marks it as cross-linked.
    /// </summary>
    public List<DiskEntry> Claims { get; } = [];

    /// <summary>
    /// Where the block falls in the chain of blocks belonging to its owner, and
    /// whether its checksum is right (null for blocks that have none).
    /// </summary>
    public int Sequence { get; set; }
    public bool? ChecksumOk { get; set; }

    /// <summary>
    /// Whether the volume's own bitmap has the block free; null where the file
    /// system has no bitmap for it.
    /// </summary>
    public bool? BitmapFree { get; set; }
}

/// <summary>
/// A problem found while checking a volume, with an optional second spelling
/// for the screen.
/// </summary>
public readonly record struct VolumeProblem(int? Block, string Text, string? ScreenText = null)
{
    public string Shown => ScreenText ?? Text;
}

public abstract class DiskVolume
{
    protected readonly DiskImage disk;
    protected readonly List<VolumeProblem> problems = [];

    protected DiskVolume(DiskImage disk)
    {
        this.disk = disk;
        // Indexed by block number, with every slot filled, so no element is ever null.
        Blocks = new BlockInfo[disk.Sectors.Count];

        for (int i = 0; i < Blocks.Length; i++)
            Blocks[i] = new BlockInfo();
    }

    public string Name { get; protected set; } = "";
    /// <summary>
    /// The empty name keeps entry paths from starting with a slash.
    /// </summary>
    public DiskEntry Root { get; protected set; } = new() { Name = "", Type = EntryType.Directory, HeaderBlock = 0 };
    public List<DiskEntry> DeletedFiles { get; } = [];
    public BlockInfo[] Blocks { get; }

    public IReadOnlyList<VolumeProblem> Problems => problems;
    protected void Problem(int? block, string text, string? screenText = null) =>
        problems.Add(new(block, text, screenText));

    public abstract bool HasFileSystem { get; }
    public abstract string FileSystemName { get; }
    public abstract int UsedBlocks { get; }
    public abstract int FreeBlocks { get; }
    public abstract byte[] ReadFile(DiskEntry e);

    public IEnumerable<DiskEntry> AllEntries => Root.Descendants();
    public int FileCount => AllEntries.Count(e => e.Type == EntryType.File);
    public int DirectoryCount => AllEntries.Count(e => e.IsDirectory);
    public IEnumerable<int> CrossLinkedBlocks =>
        Enumerable.Range(0, Blocks.Length).Where(b => Blocks[b].Claims.Count > 1);
    public IEnumerable<int> OrphanBlocks =>
        Enumerable.Range(0, Blocks.Length).Where(b => Blocks[b].Kind == BlockKind.Orphan);

    /// <summary>
    /// The most recent modification date on the volume, or null if no entry
    /// carries one.
    /// </summary>
    public DateTime? NewestEntry => AllEntries
        .Select(e => e.Date)
        .Where(d => d is not null)
        .Max();

    /// <summary>
    /// The path and contents of a file named the AmigaDOS way, or null when there
    /// is no such file.  A name with a device prefix is looked up from the root;
    /// any other name from the directory of <paramref name="relativeTo"/>.  An
    /// empty path element goes up to the parent.  Matching ignores case.
    /// </summary>
    public (string Path, byte[] Data)? FileByName(string name, string relativeTo)
    {
        int slash = relativeTo.LastIndexOf('/');
        // Everything before the last slash of relativeTo, or the root when there is no slash.
        string directoryOfScript = slash >= 0 ? relativeTo[..slash] : "";

        DiskEntry dir = Root;

        int colon = name.IndexOf(':');

        if (colon >= 0)
            name = name[(colon + 1)..];          // the device name is not part of the path on this volume
        else
        {
            // A directory element that isn't found is skipped and the walk stays where it was,
            // rather than failing.
            foreach (string part in directoryOfScript.Split('/', StringSplitOptions.RemoveEmptyEntries))
                dir = dir.Children.FirstOrDefault(c => c.IsDirectory && c.Name.Equals(part, StringComparison.OrdinalIgnoreCase)) ?? dir;
        }

        // A leading slash gives an empty first element, so it goes up one level; at the root it
        // stays at the root.
        foreach (string part in name.Split('/'))
        {
            if (part.Length == 0)
                dir = dir.Parent ?? dir;          // an empty element is the parent directory
            else if (dir.Children.FirstOrDefault(c => c.Name.Equals(part, StringComparison.OrdinalIgnoreCase)) is { } next)
                dir = next;
            else
                return null;
        }

        // A name that ends on a directory, or with a trailing slash, gives null.
        return dir.Type == EntryType.File ? (dir.Path, ReadFile(dir)) : null;
    }
}
