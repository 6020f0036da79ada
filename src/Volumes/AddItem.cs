namespace DiskAnalyzer.Volumes;

/// <summary>
/// A file or folder to be written onto a volume, taken from a host drive or
/// from another volume.
/// </summary>
public sealed class AddItem
{
    /// <summary>
    /// The date given to an item copied from a volume entry that carries none, since Date is
    /// required.
    /// </summary>
    static readonly DateTime Epoch = new(1978, 1, 1);

    public required string Name { get; init; }
    public required DateTime Date { get; init; }

    /// <summary>
    /// null when this is a folder.  An empty array is a real, empty file.
    /// </summary>
    public byte[]? Data { get; init; }

    /// <summary>
    /// A non-null list marks a folder, because IsFolder tests this and not Data. An empty list is
    /// an empty folder.
    /// </summary>
    public List<AddItem>? Children { get; init; }

    public bool IsFolder => Children != null;

    /// <summary>
    /// The Amiga protection bits, so a copy keeps its access rights.
    /// </summary>
    public uint Protection { get; init; }

    /// <summary>
    /// True when <see cref="Protection"/> holds FAT attributes rather than
    /// Amiga protection bits.
    /// </summary>
    public bool FromFat { get; init; }

    /// <summary>
    /// The file's comment; the empty string when it has none.
    /// </summary>
    public string Comment { get; init; } = "";

    /// <summary>
    /// The entry on the volume that this item replaces, if any.
    /// </summary>
    public DiskEntry? Replaces { get; set; }

    public DiskEntry? Into { get; set; }

    /// <summary>
    /// Counts files at any depth, and a folder adds nothing itself. A folder with two files and a
    /// subfolder holding one gives 3; an empty folder gives 0.
    /// </summary>
    public int FileCount => IsFolder ? Children!.Sum(c => c.FileCount) : 1;

    /// <summary>
    /// Folders are walked but never counted themselves, even when their Replaces is set.
    /// </summary>
    public static int Replacing(IEnumerable<AddItem> items) =>
        items.Sum(i => i.IsFolder ? Replacing(i.Children!) : i.Replaces == null ? 0 : 1);

    /// <summary>
    /// The item for one entry of a volume, with its data or, for a directory,
    /// its children; null for any other kind of entry.
    /// </summary>
    public static AddItem? Entry(DiskVolume volume, DiskEntry e) => e.Type switch
    {
        EntryType.File => new()
        {
            Name = e.Name,
            Date = e.Date ?? Epoch,
            Data = volume.ReadFile(e),
            Protection = e.Protection,
            FromFat = e.Fat,
            Comment = e.Comment,
        },
        EntryType.Directory => new()
        {
            Name = e.Name,
            Date = e.Date ?? Epoch,
            Protection = e.Protection,
            FromFat = e.Fat,
            Comment = e.Comment,
            Children = e.Children.Select(c => Entry(volume, c)).OfType<AddItem>().ToList(),
        },
        _ => null,
    };

    /// <summary>
    /// The host side of a copy: a file or folder on a host drive, whose name and
    /// last-modified date travel with it.  Folder names may come with a trailing
    /// separator, which is taken off first.  A folder's children are read there
    /// and then.
    ///
    /// May take some time for big folders, so call it from a background task.
    /// </summary>
    public static AddItem File(string path) => new()
    {
        Name = Path.GetFileName(path),
        Date = System.IO.File.GetLastWriteTime(path),
        Data = System.IO.File.ReadAllBytes(path),
    };

    /// <summary>
    /// Subfolders come before files in Children. Every file below the folder is read into memory
    /// here.
    /// </summary>
    public static AddItem Folder(string path) => new()
    {
        Name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)),
        Date = Directory.GetLastWriteTime(path),
        Children =
        [
            .. Directory.EnumerateDirectories(path).Select(Folder),
            .. Directory.EnumerateFiles(path).Select(File),
        ],
    };
}
