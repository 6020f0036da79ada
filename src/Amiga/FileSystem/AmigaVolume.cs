using System.Buffers.Binary;
using System.Text;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Amiga.FileSystem;

/// <summary>
/// <para>
/// An AmigaDOS volume, OFS or FFS. Blocks 0 and 1 hold the boot block: the disk type "DOS"
/// plus a flag byte, a checksum, and boot code. The root block lies halfway into the file
/// system and holds the volume's name, dates, the bitmap pointers and a hash table of the
/// entries below it.
/// </para>
/// <para>
/// The tree is walked from the root. The bitmap is then compared with what the walk
/// reached. Free blocks are searched for the headers of deleted files.
/// </para>
/// </summary>
public sealed class AmigaVolume : DiskVolume
{
    /// <summary>
    /// Shared by the whole walk, so a block reached from two directories is reported as a loop or
    /// cross link the second time, wherever the first was.
    /// </summary>
    private readonly HashSet<int> visited = [];

    public const int BlockSize = 512;
    /// <summary>The boot blocks before the file system's own, as ReadBitmap counts from.</summary>
    public const int BootBlocks = 2;
    /// <summary>The blocks one bitmap block maps, and where its bits start after its checksum.</summary>
    public const int BitsPerPage = 4064, BitmapOffset = 4;
    /// <summary>
    /// Both a directory's hash table and a file header's data block table are 72 longwords, from
    /// offset 24 to 311.
    /// </summary>
    const int HashSize = 72;

    const uint TData = 8;
    const uint THeader = 2;
    const uint TList = 16;
    const uint TDirCache = 33;

    /// <summary>
    /// Secondary types sit in a header's last longword, offset 508. Directories and links to them
    /// are positive, and files and links to them are negative.
    /// </summary>
    const int StRoot = 1;
    const int StUserDir = 2;
    const int StSoftLink = 3;
    const int StLinkDir = 4;
    const int StFile = -3;
    const int StLinkFile = -4;

    /// <summary>Whether block 0 holds an AmigaDOS type: "DOS" and a flag byte.</summary>
    public bool IsDos { get; private set; }

    /// <summary>The boot block's disk type, whether or not it is one AmigaDOS defines.</summary>
    public uint BootDiskType { get; private set; }

    /// <summary>AmigaDOS's own type: -1 if block 0 is not an AmigaDOS type at all.</summary>
    public int DosType { get; private set; } = -1;

    public bool BootChecksumOk { get; private set; }

    /// <summary>
    /// The odd DOS types are the FFS ones.
    /// </summary>
    public bool IsFfs => DosType is 1 or 3 or 5 or 7;

    public bool IsInternational => DosType >= 2;

    /// <summary>
    /// Of the types named here, only 4 and 5 keep directory cache blocks.
    /// </summary>
    public bool HasDirectoryCache => DosType is 4 or 5;

    /// <summary>The root block's number, halfway into the file system.</summary>
    public int RootBlock { get; private set; }

    public bool RootValid { get; private set; }

    public DateTime? Created { get; private set; }
    public DateTime? Altered { get; private set; }
    public DateTime? RootAltered { get; private set; }

    /// <summary>Whether the root says the bitmap is valid; when it does not, the disk was not validated after its last write.</summary>
    public bool BitmapValidFlag { get; private set; }

    /// <summary>
    /// How many blocks the file system covers: the whole of a hard disk, and at most
    /// 160 tracks of a floppy.
    /// </summary>
    public int FileSystemBlocks { get; private set; }

    public List<int> BitmapBlocks { get; } = [];

    AmigaVolume(DiskImage disk) : base(disk)
    {
    }

    public static AmigaVolume Analyse(DiskImage disk)
    {
        var fs = new AmigaVolume(disk);
        fs.Run();
        return fs;
    }

    public override bool HasFileSystem => IsDos;
    public override string FileSystemName => DosTypeName;

    public string DosTypeName => DosType switch
    {
        0 => "DOS0 OFS",
        1 => "DOS1 FFS",
        2 => "DOS2 OFS international",
        3 => "DOS3 FFS international",
        4 => "DOS4 OFS directory cache",
        5 => "DOS5 FFS directory cache",
        6 => "DOS6 OFS long names",
        7 => "DOS7 FFS long names",
        _ => IsDos ? $"DOS{DosType}" : OtherFileSystem(BootDiskType)
    };

    static string OtherFileSystem(uint type)
    {
        string text = HardDisk.DosTypeText(type);
        return (type & 0xFFFFFF00) switch
        {
            0x50465300 => text + " Professional File System",
            0x50445300 => text + " Professional File System, direct SCSI",
            0x53465300 => text + " Smart File System",
            _ => "not a DOS disk"
        };
    }

    /// <summary>
    /// The bitmap has no bits for the reserved blocks, so they are added as used. Blocks the bitmap
    /// does not reach have BitmapFree unset and count as neither used nor free.
    /// </summary>
    public override int UsedBlocks => Blocks.Take(FileSystemBlocks).Count(b => b.BitmapFree == false)
        + Math.Min(disk.Reserved, FileSystemBlocks);

    public override int FreeBlocks => Blocks.Take(FileSystemBlocks).Count(b => b.BitmapFree == true);

    /// <summary>
    /// Blocks from block 2 on that the bitmap marks free though something holds them, leaving out
    /// those outside the file system, the boot blocks, the root, free ones and deleted files' ones.
    /// </summary>
    public IEnumerable<int> UsedButMarkedFree => Enumerable
        .Range(2, Math.Max(0, FileSystemBlocks - 2))
        .Where(b => Blocks[b].BitmapFree == true && Blocks[b].Kind is not
            (BlockKind.OutsideFileSystem or BlockKind.Boot or BlockKind.Root or BlockKind.Free or BlockKind.Deleted));

    /// <summary>
    /// Entries dated more than a second after the volume's last change.
    /// </summary>
    public IEnumerable<DiskEntry> EntriesAfterLastChange
    {
        get
        {
            if (Altered is not { } altered) return [];
            return AllEntries.Where(e => e.Date is { } t && t > altered.AddSeconds(1));
        }
    }

    ReadOnlySpan<byte> Block(int n) => disk.Block(n);
    uint U32(int block, int offset) => BinaryPrimitives.ReadUInt32BigEndian(Block(block)[offset..]);
    /// <summary>
    /// Pointers and secondary types are read as signed, so that a file's secondary type comes out
    /// as -3.
    /// </summary>
    int S32(int block, int offset) => (int)U32(block, offset);

    /// <summary>
    /// The reserved blocks count as outside, so a pointer of 0 or into the boot block is rejected.
    /// </summary>
    bool InFileSystem(int block) => block >= disk.Reserved && block < FileSystemBlocks;

    /// <summary>A normal block checks when its longwords sum to zero mod 2^32.</summary>
    public static bool NormalChecksumOk(ReadOnlySpan<byte> block)
    {
        uint sum = 0;
        // uint addition wraps, which gives the sum mod 2^32.
        for (int i = 0; i < BlockSize; i += 4) sum += BinaryPrimitives.ReadUInt32BigEndian(block[i..]);
        return sum == 0;
    }

    /// <summary>
    /// The boot block's checksum over its 1024 bytes, leaving out the checksum longword
    /// and adding each carry back, then inverted.
    /// </summary>
    public static uint BootChecksum(ReadOnlySpan<byte> bootblock)
    {
        uint sum = 0;
        for (int i = 0; i < 1024; i += 4)
        {
            // Offset 4 holds the stored checksum and is counted as zero.
            uint v = i == 4 ? 0 : BinaryPrimitives.ReadUInt32BigEndian(bootblock[i..]);
            uint old = sum;
            sum += v;
            // Puts the carry back: 0xFFFFFFFF + 2 wraps to 1 and becomes 2.
            if (sum < old) sum++;
        }
        return ~sum;
    }

    string Bstr(int block, int offset, int max)
    {
        var b = Block(block);
        // A length byte, then the characters. The length is capped at the field's size, so a bad
        // length byte cannot read past it. Latin1 turns each byte into one character.
        int len = Math.Min(b[offset], max);
        return Encoding.Latin1.GetString(b.Slice(offset + 1, len));
    }

    static readonly DateTime Epoch = new(1978, 1, 1);

    /// <summary>
    /// Days, then minutes after midnight, then ticks of 1/50 second since 1 January 1978;
    /// none for an empty or impossible date.
    /// </summary>
    DateTime? Date(int block, int offset)
    {
        uint days = U32(block, offset), mins = U32(block, offset + 4), ticks = U32(block, offset + 8);
        // All three zero means the date was never set.
        if (days == 0 && mins == 0 && ticks == 0) return null;
        // There are fewer than 1,440 minutes a day and 3,000 ticks a minute. Example: days 1,
        // minutes 90, ticks 150 give 2 January 1978, 01:30:03.
        if (days > 200000 || mins >= 24 * 60 || ticks >= 60 * 50) return null;
        return Epoch.AddDays(days).AddMinutes(mins).AddSeconds(ticks / 50.0);
    }

    /// <summary>
    /// Enters a block that belongs to something: the kind it was found as, the entry it
    /// belongs to, its position in a file's list, and whether its checksum was right. A
    /// second entry naming the same block is a problem, and the block keeps what the first
    /// one gave it.
    /// </summary>
    void Claim(int block, BlockKind kind, DiskEntry? owner, int sequence = 0, bool? checksum = null)
    {
        if (block < 0 || block >= Blocks.Length) return;
        var b = Blocks[block];
        if (owner != null)
        {
            // The message names the first claimant, which keeps the block.
            if (b.Claims.Count > 0 && !b.Claims.Contains(owner))
                Problem(block, $"block {block} is claimed by {Describe(b.Claims[0])} and by {Describe(owner)}");
            // The same owner claiming again is neither reported nor added twice.
            if (!b.Claims.Contains(owner)) b.Claims.Add(owner);
        }
        // A claim without an owner changes the block only while nobody has claimed it more than
        // once.
        if (b.Claims.Count <= 1)
        {
            b.Kind = kind;
            b.Owner = owner;
            b.Sequence = sequence;
            if (checksum != null) b.ChecksumOk = checksum;
        }
    }

    static string Describe(DiskEntry e) => e.Path.Length > 0 ? e.Path : "the root";

    void Run()
    {
        var g = disk.Geometry;
        int sectors = g.SectorsPerTrack;

        // A hard disk is file system throughout; a floppy's covers at most 160 tracks.
        FileSystemBlocks = disk.IsHardDisk ? disk.Sectors.Count : Math.Min(disk.Sectors.Count, 160 * sectors);
        for (int b = FileSystemBlocks; b < Blocks.Length; b++)
            Blocks[b].Kind = BlockKind.OutsideFileSystem;
        for (int b = 0; b < Math.Min(disk.Reserved, Blocks.Length); b++)
            Blocks[b].Kind = BlockKind.Boot;

        // Blocks 0 and 1, the whole boot block; the checksum is computed over both.
        {
            Span<byte> boot = stackalloc byte[2 * BlockSize];
            Block(0).CopyTo(boot);
            // On a one-block image the second half stays zero.
            if (Blocks.Length > 1) Block(1).CopyTo(boot[BlockSize..]);
            BootDiskType = BinaryPrimitives.ReadUInt32BigEndian(boot);
            BootChecksumOk = BootChecksum(boot) == BinaryPrimitives.ReadUInt32BigEndian(boot[4..]);

            // Anything but "DOS" and a flag byte is not a file system this reads.
            if ((BootDiskType & 0xFFFFFF00) != 0x444F5300)
            {
                IsDos = false;
                for (int b = 2; b < FileSystemBlocks; b++)
                    Blocks[b].Kind = BlockKind.Unknown;
                // This depends on OtherFileSystem's exact fallback text; changing that text
                // changes this test. IndexOfAnyExcept below 0 means a block is all zero.
                if (disk.IsHardDisk
                    && OtherFileSystem(BootDiskType) != "not a DOS disk"
                    && Enumerable.Range(1, FileSystemBlocks - 1)
                        .All(b => Block(b).IndexOfAnyExcept((byte)0) < 0))
                    Problem(0, $"only block 0 holds anything: the partition has its type " +
                        $"({HardDisk.DosTypeText(BootDiskType)}) but was never formatted");
                return;
            }
            IsDos = true;
            // The low byte is the flag byte.
            DosType = (int)BootDiskType & 0xFF;
            // Reported, but still read as DOS.
            if (DosType > 7) Problem(0, $"DOS type {DosType} is not one AmigaDOS defines");
        }
        // Example: 2 reserved and 1,760 blocks give (2 + 1759) / 2 = 880.
        RootBlock = (disk.Reserved + FileSystemBlocks - 1) / 2;
        ReadRoot();
        ReadBitmap();
        if (RootValid)
        {
            // Added before the walk, so a chain that leads back to the root stops as a loop.
            visited.Add(RootBlock);
            WalkDirectory(RootBlock, Root);
        }
        FindUnowned();
        CompareBitmap();
    }

    void ReadRoot()
    {
        int block = RootBlock;
        bool ok = NormalChecksumOk(Block(block));
        Root = new DiskEntry { Name = "", Type = EntryType.Directory, HeaderBlock = block, HeaderChecksumOk = ok };
        // Claimed before its type is checked, so the block shows as the root even when it is not a
        // valid one.
        Claim(block, BlockKind.Root, Root, 0, ok);

        if (U32(block, 0) != THeader || S32(block, 508) != StRoot)
        {
            Problem(block, $"block {block} is not a root block (type {U32(block, 0)}, secondary type {S32(block, 508)})");
            return;
        }
        RootValid = true;
        if (!ok) Problem(block, "the root block's checksum is wrong");

        // The hash table is read at its fixed position and size.
        if (U32(block, 12) != HashSize)
            Problem(block, $"the root's hash table size is {U32(block, 12)}, not {HashSize}");

        Name = Bstr(block, 432, 30);
        RootAltered = Date(block, 420);
        Altered = Date(block, 472);
        Created = Date(block, 484);
        // All ones at offset 312 means valid.
        BitmapValidFlag = U32(block, 312) == 0xFFFFFFFF;
        if (!BitmapValidFlag) Problem(block, "the root says the bitmap is not valid: the disk was not validated after its last write");
    }

    /// <summary>
    /// The bitmap: the first 25 entries in the root, more chained behind the extension
    /// block. Each bitmap block checks to zero and holds one bit per block.
    /// </summary>
    void ReadBitmap()
    {
        if (!RootValid) return;

        // The root holds 25 bitmap pointers; each extension block holds 127 more and
        // names the next extension in its last longword.
        void Pointer(int block, int offset, int n)
        {
            // A zero pointer is an unused slot and is not a problem.
            int b = S32(block, offset);
            if (b == 0) return;
            if (!InFileSystem(b))
            {
                Problem(block, $"bitmap pointer {n} is block {b}, outside the disk");
                return;
            }
            // The order here decides which blocks each bitmap block's bits cover. A block with a
            // bad checksum is still added, so the ones after it keep their places.
            BitmapBlocks.Add(b);
            bool ok = NormalChecksumOk(Block(b));
            Claim(b, BlockKind.Bitmap, Root, 0, ok);
            if (!ok) Problem(b, $"bitmap block {b}'s checksum is wrong");
        }

        // Root pointers lie at offsets 316 to 412, the extension pointer at 416.
        for (int i = 0; i < 25; i++) Pointer(RootBlock, 316 + i * 4, i);

        var seen = new HashSet<int>();
        for (int ext = S32(RootBlock, 416); ext != 0; ext = S32(ext, 508))
        {
            // The seen set ends a chain that loops back on itself.
            if (!InFileSystem(ext) || !seen.Add(ext))
            {
                Problem(RootBlock, $"bitmap extension block {ext} is outside the disk or seen before");
                break;
            }
            Claim(ext, BlockKind.Bitmap, Root);
            // Pointers at offsets 0 to 504. The next extension is at 508.
            for (int i = 0; i < 127; i++) Pointer(ext, i * 4, 25 + i);
        }

        if (BitmapBlocks.Count == 0)
        {
            Problem(RootBlock, "the root points to no bitmap block");
            return;
        }

        // The bits name the blocks after the reserved ones, in order, 4,064 to a bitmap
        // block after its checksum; a set bit is a free block.
        int baseBlock = disk.Reserved;
        for (int block = baseBlock; block < FileSystemBlocks; block++)
        {
            int relative = block - baseBlock;
            int per = relative / 4064;
            // Blocks past the last bitmap block keep BitmapFree unset.
            if (per >= BitmapBlocks.Count) break;
            int bit = relative % 4064;
            uint longword = U32(BitmapBlocks[per], 4 + bit / 32 * 4);
            Blocks[block].BitmapFree = (longword & (1 << bit % 32)) != 0;
        }
    }

    /// <summary>
    /// A directory's table of names: each slot heads a chain linked through the headers
    /// themselves, and each header names its parent. A block pointer outside the disk or
    /// seen twice stops the walk, since reading on would go somewhere else or never end.
    /// </summary>
    void WalkDirectory(int dirBlock, DiskEntry dir)
    {
        for (int slot = 0; slot < HashSize; slot++)
        {
            // Slot pointers lie at offsets 24 to 308.
            int block = S32(dirBlock, 24 + slot * 4);
            int guard = 0;
            while (block != 0)
            {
                if (!InFileSystem(block))
                {
                    Problem(dirBlock, $"{DescribeDir(dir)} points to block {block}, outside the disk");
                    break;
                }
                if (!visited.Add(block))
                {
                    Problem(block, $"block {block} is reached twice from {DescribeDir(dir)}: a loop or a cross link");
                    break;
                }

                var e = ReadEntry(block, dir);
                // A block that is not a header ends the chain, since its next pointer means
                // nothing.
                if (e == null) break;
                dir.Children.Add(e);
                // The next entry in the same hash chain is at offset 496.
                block = S32(block, 496);
                // Bounds the chain even if visited were bypassed.
                if (++guard > FileSystemBlocks) break;
            }
        }
        dir.Children.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        // A directory's cache blocks are chained from its header.
        if (HasDirectoryCache)
        {
            // The first cache block is at the header's offset 504, and each cache block names the
            // next at offset 16. At most 1,000 are followed.
            int cache = S32(dirBlock, 504);
            int guard = 0;
            for (; cache != 0 && InFileSystem(cache) && guard++ < 1000; cache = S32(cache, 16))
            {
                bool ok = NormalChecksumOk(Block(cache));
                Claim(cache, BlockKind.DirectoryCache, dir, 0, ok);
                if (U32(cache, 0) != TDirCache)
                {
                    Problem(cache, $"block {cache} should be a directory cache block");
                    break;
                }
                if (!ok) Problem(cache, $"directory cache block {cache}'s checksum is wrong");
            }
        }
    }

    static string DescribeDir(DiskEntry dir) => dir.Path.Length > 0 ? dir.Path : "the root";

    DiskEntry? ReadEntry(int block, DiskEntry parent)
    {
        bool ok = NormalChecksumOk(Block(block));

        // A header is type 2 and names itself at offset 4.
        if (U32(block, 0) != THeader || S32(block, 4) != block)
        {
            Problem(block, $"{DescribeDir(parent)} points to block {block}, which is not a header block");
            Claim(block, BlockKind.Orphan, parent);
            return null;
        }

        int st = S32(block, 508);
        var type = st switch
        {
            StFile => EntryType.File,
            StUserDir => EntryType.Directory,
            StSoftLink => EntryType.SoftLink,
            StLinkDir => EntryType.HardLinkDirectory,
            StLinkFile => EntryType.HardLinkFile,
            _ => (EntryType?)null
        };
        if (type == null)
        {
            // An unknown entry stays unclaimed but is in visited, so it is not read again.
            Problem(block, $"block {block} has the unknown secondary type {st}");
            return null;
        }

        var e = new DiskEntry
        {
            Name = Bstr(block, 432, 30),
            Type = type.Value,
            HeaderBlock = block,
            Parent = parent,
            Size = type == EntryType.File ? U32(block, 324) : 0,
            Protection = U32(block, 320),
            Date = Date(block, 420),
            Comment = Bstr(block, 328, 79),
            LinkTarget = type switch
            {
                EntryType.SoftLink => ReadCString(block, 24, 288),
                EntryType.HardLinkDirectory or EntryType.HardLinkFile => $"block {S32(block, 468)}",
                _ => null
            },
            HeaderChecksumOk = ok
        };
        if (!ok) e.Problems.Add("header checksum wrong");
        // Offset 500 holds the parent. For entries in the root, that is RootBlock.
        if (S32(block, 500) != parent.HeaderBlock)
            e.Problems.Add($"its parent field says {S32(block, 500)}, not {parent.HeaderBlock}");

        switch (type.Value)
        {
            case EntryType.Directory:
                Claim(block, BlockKind.Directory, e, 0, ok);
                WalkDirectory(block, e);
                break;
            case EntryType.File:
                Claim(block, BlockKind.FileHeader, e, 0, ok);
                ReadFileBlocks(e, true);
                break;
            case EntryType.SoftLink:
                Claim(block, BlockKind.SoftLink, e, 0, ok);
                break;
            default:
                Claim(block, BlockKind.HardLink, e, 0, ok);
                break;
        }

        // This also reports what ReadFileBlocks added. Deleted files go through FindUnowned, so
        // their problems stay on the entry only.
        foreach (var p in e.Problems) Problem(block, $"{e.Path}: {p}");
        return e;
    }

    string ReadCString(int block, int offset, int max)
    {
        var span = Block(block).Slice(offset, max);
        int nul = span.IndexOf((byte)0);
        return Encoding.Latin1.GetString(nul < 0 ? span : span[..nul]);
    }

    /// <summary>
    /// Reads a file's data blocks in order, following the extension blocks where the
    /// header runs out. Blocks are claimed only for files the walk reaches; deleted files
    /// found by scanning for headers are read the same way but only mark blocks nothing
    /// has claimed.
    /// </summary>
    void ReadFileBlocks(DiskEntry e, bool claim)
    {
        int header = e.HeaderBlock;
        int block = header;
        int guard = 0;
        // Owner fields that do not name the file header, kept apart by what they name
        // so that they are reported together.
        var ownersElsewhere = new List<int>();
        var ownersAway = new List<int>();
        var ownersOutsideHeaders = new List<int>();
        var blockHeaders = new List<int>();
        while (true)
        {
            // Offset 8 holds how many slots of this block's table are used.
            int count = S32(block, 8);
            if (count < 0 || count > HashSize)
            {
                e.Problems.Add($"block {block} lists {count} data blocks, more than fit");
                break;
            }
            for (int i = 0; i < count; i++)
            {
                // The table fills from its last longword backwards.
                int b = S32(block, 24 + (71 - i) * 4);
                if (!InFileSystem(b))
                    e.Problems.Add($"data block pointer {e.DataBlocks.Count + 1} is {b}, outside the disk");
                else
                {
                    e.DataBlocks.Add(b);
                    // Kept in step with DataBlocks: which header or extension block listed each
                    // data block.
                    blockHeaders.Add(block);
                }
            }
            // Offset 504 holds the next extension block.
            int ext = S32(block, 504);
            if (ext == 0) break;
            // An extension block already read would list the same data blocks again.
            if (e.ExtensionBlocks.Contains(ext))
            {
                e.Problems.Add($"extension pointer {ext} loops back to an extension block already read");
                break;
            }
            if (!InFileSystem(ext) || ++guard > FileSystemBlocks)
            {
                e.Problems.Add($"extension pointer {ext} is outside the disk");
                break;
            }
            bool ok = NormalChecksumOk(Block(ext));
            // For a deleted file, a block something else has claimed is left as it is.
            if (claim) Claim(ext, BlockKind.FileExtension, e, 0, ok);
            else if (Blocks[ext].Claims.Count == 0) Blocks[ext].Kind = BlockKind.Deleted;
            // Added before its type is checked, so a wrong block still shows in the list.
            e.ExtensionBlocks.Add(ext);
            if (U32(ext, 0) != TList || S32(ext, 4) != ext)
            {
                e.Problems.Add($"block {ext} is not an extension block (type {U32(ext, 0)})");
                break;
            }
            // An extension block names its file header at offset 500.
            if (S32(ext, 500) != header) ownersElsewhere.Add(S32(ext, 500));
            if (!ok) e.Problems.Add($"extension block {ext}'s checksum is wrong");
            block = ext;
        }

        // FFS stores 512 data bytes a block and OFS 488. Example: 1,000 bytes need 2 FFS blocks or
        // 3 OFS blocks, and 0 bytes need none.
        long expected = IsFfs ? (e.Size + BlockSize - 1) / BlockSize
                              : (e.Size + BlockSize - 24 - 1) / (BlockSize - 24);
        if (e.DataBlocks.Count != expected)
            e.Problems.Add($"{e.DataBlocks.Count} data blocks for {e.Size:N0} bytes, where {expected} are needed");

        for (int i = 0; i < e.DataBlocks.Count; i++)
        {
            int b = e.DataBlocks[i];
            // Only OFS data blocks have a header and a checksum of their own to check.
            bool? dok = null;
            if (!IsFfs)
            {
                dok = NormalChecksumOk(Block(b));
                if (U32(b, 0) != TData)
                    e.Problems.Add($"data block {i + 1} (block {b}) is not a data block (type {U32(b, 0)})");
                else
                {
                    // Offset 4 should name the file header.
                    int owner = S32(b, 4);
                    if (owner != header)
                    {
                        // Tells apart a data block that names the extension block listing it from
                        // one that names some other block.
                        if (owner == blockHeaders[i]) ownersOutsideHeaders.Add(owner);
                        else ownersAway.Add(owner);
                    }
                    // Offset 8 holds the block's position in the file, counting from 1.
                    if (S32(b, 8) != i + 1)
                        e.Problems.Add($"data block {i + 1} (block {b}) says it is number {S32(b, 8)}");
                    if (dok == false) e.Problems.Add($"data block {i + 1} (block {b})'s checksum is wrong");
                }
                // The next pointer is compared with the list, not followed.
                int next = S32(b, 16);
                // The last data block should name 0.
                int want = i + 1 < e.DataBlocks.Count ? e.DataBlocks[i + 1] : 0;
                if (next != want)
                    e.Problems.Add($"data block {i + 1} (block {b}) says the next is {next}, the list says {want}");
            }
            // For FFS, dok is null, which leaves the block's checksum state untouched.
            if (claim) Claim(b, BlockKind.Data, e, i + 1, dok);
            else if (Blocks[b].Claims.Count == 0)
            {
                Blocks[b].Kind = BlockKind.Deleted;
                Blocks[b].Owner = e;
                Blocks[b].Sequence = i + 1;
            }
        }

        Summarise(e, ownersElsewhere, e.ExtensionBlocks.Count, "extension block",
            "as their file", "not as AmigaDOS writes it");
        Summarise(e, ownersAway, e.DataBlocks.Count, "data block",
            "as their header", "not the header the data was written with");

        if (ownersOutsideHeaders.Count > 0)
            e.Problems.Add($"{ownersOutsideHeaders.Count} of {e.DataBlocks.Count} data blocks name the extension block " +
                           "that lists them as their header, not the file header: not as AmigaDOS writes it");
    }

    /// <summary>
    /// One problem per distinct other value, headed "N of M", or "all M" when every block
    /// says it, rather than one problem per block.
    /// </summary>
    void Summarise(DiskEntry e, List<int> values, int total, string what, string role, string meaning)
    {
        if (values.Count == 0) return;
        foreach (var group in values.GroupBy(v => v))
        {
            int found = group.Count();
            // For example "3 of 10 data blocks", or "all 10 data blocks".
            string count = found == total ? $"all {found} {what}s" : $"{found} of {total} {what}s";
            e.Problems.Add($"{count} name block {group.Key} {role}, not {e.HeaderBlock}: {meaning}");
        }
    }

    /// <summary>
    /// Deleted files leave their headers where they were: every free block nothing has
    /// claimed is checked for a file header with a good checksum, and the file's blocks are
    /// read from it. Blocks already claimed are not scanned again.
    /// </summary>
    void FindUnowned()
    {
        if (!RootValid) return;

        // Starts at 2 to skip the boot block.
        for (int block = 2; block < FileSystemBlocks; block++)
        {
            if (Blocks[block].Claims.Count > 0) continue;
            if (Blocks[block].Kind != BlockKind.Free) continue;
            if (U32(block, 0) != THeader || S32(block, 4) != block) continue;
            if (S32(block, 508) != StFile) continue;
            // Only a good checksum counts, so that stray data shaped like a header is passed over.
            if (!NormalChecksumOk(Block(block))) continue;

            var e = new DiskEntry
            {
                Name = Bstr(block, 432, 30),
                Type = EntryType.File,
                HeaderBlock = block,
                Size = U32(block, 324),
                Protection = U32(block, 320),
                Date = Date(block, 420),
                Comment = Bstr(block, 328, 79),
                Deleted = true,
                HeaderChecksumOk = true
            };
            // Marked before its blocks are read, so its own header is not taken for a data or
            // extension block.
            Blocks[block].Kind = BlockKind.Deleted;
            Blocks[block].Owner = e;
            ReadFileBlocks(e, false);
            DeletedFiles.Add(e);
        }

        // What neither walk reaches and the bitmap marks used belongs to nothing.
        for (int block = 2; block < FileSystemBlocks; block++)
            if (Blocks[block].Kind == BlockKind.Free && Blocks[block].BitmapFree == false)
                Blocks[block].Kind = BlockKind.Orphan;
    }

    void CompareBitmap()
    {
        int orphans = OrphanBlocks.Count();
        if (orphans > 0)
            Problem(null, $"{orphans} block{(orphans == 1 ? " is" : "s are")} marked used but belong to nothing");
        int lost = UsedButMarkedFree.Count();
        if (lost > 0)
            Problem(null, $"{lost} block{(lost == 1 ? " is" : "s are")} in use but marked free: a new file would overwrite them");
    }

    public override byte[] ReadFile(DiskEntry e)
    {
        // Capacity is capped at 1 << 22 = 4,194,304 bytes, so a huge size field does not allocate
        // up front.
        using var stream = new MemoryStream((int)Math.Min(e.Size, 1 << 22));
        foreach (int b in e.DataBlocks)
        {
            var block = Block(b);
            if (IsFfs)
            {
                // An FFS block is all data. The end of the last block is trimmed below.
                stream.Write(block);
            }
            else
            {
                // Offset 12 holds how many data bytes follow the 24-byte header, capped at 488.
                int used = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(block[12..]), BlockSize - 24);
                stream.Write(block.Slice(24, used));
            }
            if (stream.Length >= e.Size) break;
        }
        var bytes = stream.ToArray();
        // A file whose blocks hold less than its size is returned short, as read.
        return bytes.Length <= e.Size ? bytes : bytes[..(int)e.Size];
    }

    /// <summary>
    /// The boot block as bytes: blocks 0 and 1 together, which is what the checksum covers.
    /// </summary>
    public byte[] Bootblock()
    {
        var bytes = new byte[2 * BlockSize];
        Block(0).CopyTo(bytes);
        if (disk.Sectors.Count > 1) Block(1).CopyTo(bytes.AsSpan(BlockSize));
        return bytes;
    }
}
