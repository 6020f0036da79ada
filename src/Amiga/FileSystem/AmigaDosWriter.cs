using System.Buffers.Binary;
using System.Text;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Amiga.FileSystem;

/// <summary>
/// Rewrites an OFS/FFS root block disk: new files go in, replaced files are written over their
/// own blocks, deleted files come out. Each operation returns a new image; the original disk is
/// not touched.
///
/// What gets rewritten:
/// <list type="bullet">
/// <item>the directories the changes are in, along with their hash chains, so every directory
///   still holds exactly the files it should;</item>
/// <item>the file headers themselves (their extension blocks too, where the file has more blocks
///   than one header can point to, 72 in a header and 72 in each extension), with their
///   checksums, names, sizes and times;</item>
/// <item>the bitmap, with its own checksums;</item>
/// <item>the root block, whose alteration date keeps track of all this.</item>
/// </list>
/// Free blocks are found from the bitmap, scanning from just after the root block so a ball of
/// writes stays together, wrapping round the rest.
///
/// Replacing a file reuses the old file's own blocks first, only needing fresh ones once those
/// run out; blocks it no longer needs, and those of deleted files, go back to the bitmap.
/// </summary>
public sealed class AmigaDosWriter
{
    private const int BlockSize = AmigaVolume.BlockSize;
    /// <summary>The hash table and block pointers each hold 72 slots, as the Amiga FS spec defines them.</summary>
    private const int HashSize = 72;
    internal static readonly DateTime Epoch = new(1978, 1, 1);
    private const int OfsData = 488;

    private readonly byte[] image;
    private readonly AmigaVolume volume;
    private readonly bool[] free;
    private int searchFrom;
    private ReplaceCounts? counts;
    /// <summary>
    /// One time is taken for the whole operation, so every date it stamps matches.
    /// </summary>
    private readonly DateTime now = DateTime.Now;
    private readonly List<int> allocated = [];
    private readonly List<int> released = [];

    private AmigaDosWriter(DiskImage disk, AmigaVolume volume)
    {
        this.volume = volume;
        image = disk.ToAdf();
        free = new bool[disk.Sectors.Count];
        // Only file-system blocks marked free in the bitmap are eligible. All others stay false
        // and are never allocated.
        for (var b = AmigaVolume.BootBlocks; b < volume.FileSystemBlocks; b++)
            free[b] = volume.Blocks[b].BitmapFree == true;
        // Allocation starts just past the root so new blocks cluster near it.
        searchFrom = volume.RootBlock + 1;
    }

    private static void CheckWritable(AmigaVolume volume)
    {
        if (!volume.IsDos || !volume.RootValid)
            throw new WriterException("This is not a readable AmigaDOS disk.");
        if (volume.HasDirectoryCache)
            throw new WriterException("Directory-cache disks (DOS4, DOS5) are not written: " +
                "their caches would need rewriting too.");
        if (volume.DosType > 5)
            throw new WriterException(volume.DosTypeName + " disks are not written.");
        if (volume.BitmapBlocks.Count == 0)
            throw new WriterException("The disk's bitmap cannot be read, so free blocks cannot be found.");
    }

    // --- the three operations --------------------------------------------------

    public static byte[] AddFiles(DiskImage disk, AmigaVolume volume,
        DiskEntry directory, IReadOnlyList<AddItem> items, ReplaceCounts? counts = null)
    {
        CheckWritable(volume);
        if (!directory.IsDirectory)
            throw new WriterException(directory.Path + " is not a directory.");

        var w = new AmigaDosWriter(disk, volume) { counts = counts };
        var existing = directory.Children.Select(c => c.Name).ToList();
        foreach (var item in items)
        {
            // Names added earlier in the same batch count as taken, so two items with one name
            // clash.
            w.Add(item, directory.HeaderBlock, existing);
            existing.Add(item.Name);
        }
        w.Touch(directory.HeaderBlock);
        // The bitmap comes last, once every allocation and release is known.
        w.WriteBitmap();
        return w.image;
    }

    public static byte[] Rename(DiskImage disk, AmigaVolume volume, DiskEntry entry, string name)
    {
        CheckWritable(volume);
        var parent = entry.Parent
            ?? throw new WriterException("The root directory is not renamed here.");
        var w = new AmigaDosWriter(disk, volume);

        // The new name is checked before any block is touched.
        AmigaName(name, 30);
        // Names are compared in the volume's upper case. The entry itself is excluded, so a
        // case-only rename passes.
        if (parent.Children.Any(c => !ReferenceEquals(c, entry) && w.Key(c.Name) == w.Key(name)))
            throw new WriterException("\"" + name + "\" is already in that directory.");

        // The hash is of the name, so the entry moves to the chain it now hashes to.
        var header = entry.HeaderBlock;
        // Unlinking looks in the chain of the old name, so it has to run before the name changes.
        w.Unlink(parent.HeaderBlock, header, entry.Name);
        // The next-in-chain pointer is cleared so that Link, which appends at the chain's end,
        // does not pull the old neighbours along.
        w.W32(header, 496, 0);

        var h = w.Block(header);
        // A length byte plus 30 name bytes, cleared so a shorter name leaves no tail behind.
        h.Slice(432, 31).Clear();
        w.WriteName(header, name);
        // Link rewrites only the block it changes, so this header needs its own sum first.
        w.Checksum(header);
        w.Link(parent.HeaderBlock, header, name);
        w.Touch(parent.HeaderBlock);

        return w.image;
    }

    public static byte[] Delete(DiskImage disk, AmigaVolume volume,
        IReadOnlyList<DiskEntry> entries)
    {
        CheckWritable(volume);
        var w = new AmigaDosWriter(disk, volume);

        // Folders bring their whole subtree. Distinct keeps an entry chosen together with its
        // folder from being counted twice.
        var expanded = entries.SelectMany(e => e.Descendants().Prepend(e)).Distinct().ToList();

        // Every refusal is checked before any block is written.
        foreach (var e in expanded)
        {
            if (e.Type is not (EntryType.File or EntryType.Directory))
                throw new WriterException(e.Path + " is a link; links are not deleted.");
            // A nonzero word at 472 is taken to mean hard links point here.
            if (w.U32(e.HeaderBlock, 472) != 0)
                throw new WriterException(e.Path + " has hard links to it; it is not deleted.");
            // Shared extension blocks, or a file that two files both list, cannot be deleted
            // safely from one side.
            foreach (var b in Owned(e))
                if (b < volume.Blocks.Length && volume.Blocks[b].Claims.Count > 1)
                    throw new WriterException($"Block {b} of {e.Path} is claimed by another entry too; " +
                        "freeing it would break that one.");
        }
        // Only the chosen entries are unlinked. Descendants disappear with their folder's freed
        // blocks.
        foreach (var e in entries)
        {
            if (e.Parent is null)
                throw new WriterException("The root directory is not deleted.");
            w.Unlink(e.Parent.HeaderBlock, e.HeaderBlock, e.Name);
        }
        foreach (var e in expanded)
            w.released.AddRange(Owned(e));
        // Each parent is dated once. The root refusal above guarantees p is not null.
        foreach (var p in entries.Select(e => e.Parent).Distinct())
            w.Touch(p!.HeaderBlock);

        w.WriteBitmap();
        return w.image;
    }

    /// <summary>Every block an entry owns: its own, its data blocks, and its extension blocks.</summary>
    private static IEnumerable<int> Owned(DiskEntry e) =>
        e.ExtensionBlocks.Concat(e.DataBlocks).Prepend(e.HeaderBlock);

    // --- the image primitives --------------------------------------------------

    private Span<byte> Block(int n) => image.AsSpan(n * BlockSize, BlockSize);
    private uint U32(int block, int offset) => BinaryPrimitives.ReadUInt32BigEndian(Block(block)[offset..]);
    private void W32(int block, int offset, uint value) => BinaryPrimitives.WriteUInt32BigEndian(Block(block)[offset..], value);
    private void W32(int block, int offset, int value) => W32(block, offset, (uint)value);

    /// <summary>Makes a block sum to zero: zeroes its checksum field, sums the block, negates the total.</summary>
    private void Checksum(int block, int at = 20)
    {
        W32(block, at, 0);
        uint sum = 0;
        // The sum wraps in uint, so negating it makes the whole block total exactly zero.
        for (var i = 0; i < BlockSize; i += 4) sum += U32(block, i);
        W32(block, at, 0u - sum);
    }

    private int Allocate()
    {
        var total = volume.FileSystemBlocks;
        for (var i = 0; i < total; i++)
        {
            var b = searchFrom + i;
            // Running past the last file-system block wraps round to the first block after the
            // boot blocks. Over the loop every block gets one look.
            if (b >= total) b = b - total + AmigaVolume.BootBlocks;
            // Boot blocks, blocks past the file system, and blocks in use are never handed out.
            if (b < AmigaVolume.BootBlocks || b >= total || !free[b]) continue;
            free[b] = false;
            allocated.Add(b);
            searchFrom = b + 1;
            // A fresh block may hold stale bytes, and the writers only fill the fields they set.
            Block(b).Clear();
            return b;
        }
        throw new WriterException("The disk is full.");
    }

    private void WriteDate(int block, int offset, DateTime when)
    {
        var d = when - Epoch;
        // Dates before the epoch are stored as the epoch itself.
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        W32(block, offset, d.Days);
        // Minutes since midnight.
        W32(block, offset + 4, d.Hours * 60 + d.Minutes);
        // For 12.345 s this is 12*50 + 345/20 = 617.
        W32(block, offset + 8, d.Seconds * 50 + d.Milliseconds / 20); // ticks: 1/50 of a second
    }

    /// <summary>The name's bytes in the file system's encoding, checked against AmigaDOS's rules.</summary>
    private static byte[] AmigaName(string name, int max)
    {
        var b = Encoding.Latin1.GetBytes(name);
        if (b.Length > max)
            throw new WriterException($"\"{name}\" is longer than the {max} characters AmigaDOS allows.");
        if (name.IndexOfAny([':', '/']) >= 0)
            throw new WriterException("\"" + name + "\" has a : or /, which AmigaDOS does not allow in a name.");
        return b;
    }

    private void WriteName(int block, string name)
    {
        var bytes = AmigaName(name, max: 30);
        var b = Block(block);
        b[432] = (byte)bytes.Length;                       // it is length-prefixed
        bytes.CopyTo(b[433..]);
    }

    private void WriteProtectionAndComment(int block, AddItem item)
    {
        // FAT attributes have no AmigaDOS meaning: Amiga protection is active-low and all clear.
        W32(block, 320, item.FromFat ? 0u : item.Protection);
        var comment = Encoding.Latin1.GetBytes(item.Comment);
        if (comment.Length > 79)
            throw new WriterException("The comment of \"" + item.Name + "\" is longer than the 79 characters AmigaDOS allows.");
        var b = Block(block);
        b[328] = (byte)comment.Length;
        comment.CopyTo(b[329..]);
    }

    /// <summary>The name's directory hash chain, as the spec computes it.</summary>
    private int Hash(string name)
    {
        var bytes = Encoding.Latin1.GetBytes(name);
        uint h = (uint)bytes.Length;
        // Masked to 11 bits at every step, then taken mod 72. For "A": 1*13+65 = 78, and 78 % 72 =
        // 6. "a" gives the same chain because Upper is applied first.
        foreach (var c in bytes) h = (h * 13 + Upper(c)) & 0x7ff;
        return (int)(h % (uint)HashSize);
    }

    /// <summary>A letter's place in the upper case the file system compares and stores names by.</summary>
    private uint Upper(byte c) => volume.IsInternational
        ? (c is >= 224 and <= 254 || c is >= 97 and <= 122) && c != 247 ? c - 32u : c
        : (uint)(c is >= 97 and <= 122 ? c - 32u : c);

    /// <summary>A name reduced to the upper-case form directories are matched by.</summary>
    private string Key(string name) => new(Encoding.Latin1.GetBytes(name).Select(b => (char)Upper(b)).ToArray());

    // --- adding ----------------------------------------------------------------

    private void Add(AddItem item, int parent, IEnumerable<string> existing)
    {
        // A replacement keeps the old entry's name and chain place, so the name check is skipped.
        if (item.Replaces is { } target)
        {
            Replace(target, item);
            return;
        }
        if (item.Into is { } into)
        {
            if (!into.IsDirectory)
                throw new WriterException(into.Path + " is not a directory.");
            var taken = into.Children.Select(c => c.Name).ToList();
            foreach (var child in item.Children)
            {
                Add(child, into.HeaderBlock, taken);
                taken.Add(child.Name);
            }
            Touch(into.HeaderBlock);
            return;
        }
        if (existing.Any(n => Key(n) == Key(item.Name)))
            throw new WriterException("\"" + item.Name + "\" is already in that directory.");

        int header = item.IsFolder ? AddFolder(item, parent) : AddFile(item, parent);
        // The header is complete and summed before the chain is made to point at it.
        Link(parent, header, item.Name);
    }

    private int DataBlocksFor(int length)
    {
        var perBlock = volume.IsFfs ? BlockSize : OfsData;
        // Rounded-up division, and zero blocks for empty data. OFS keeps 488 data bytes per block
        // behind a 24-byte header, so 1000 bytes take 3 blocks on OFS and 2 on FFS.
        return (length + perBlock - 1) / perBlock;
    }

    /// <summary>
    /// Extension blocks beyond the header's own 72 pointers, rounded up: 72 blocks need 0, 73 need
    /// 1, 144 need 1, 145 need 2. With a count of 0 the division gives 0 and Math.Max keeps it from
    /// going negative.
    /// </summary>
    private static int ExtensionsFor(int count) => Math.Max(0, (count - HashSize + HashSize - 1) / HashSize);

    private int AddFile(AddItem item, int parent)
    {
        var data = item.Data ?? [];
        var count = DataBlocksFor(data.Length);
        var header = Allocate();
        var blocks = new int[count];
        for (var i = 0; i < count; i++) blocks[i] = Allocate();
        var ext = new int[ExtensionsFor(count)];
        for (var i = 0; i < ext.Length; i++) ext[i] = Allocate();

        WriteFile(header, blocks, ext, item, data);
        WriteName(header, item.Name);
        W32(header, 500, parent);
        Checksum(header);
        return header;
    }

    // --- replacing -------------------------------------------------------------

    /// <summary>Writes a fresh version of a file over its own header's block, data and extension blocks.</summary>
    private void Replace(DiskEntry old, AddItem item)
    {
        if (old.Type != EntryType.File)
            throw new WriterException(old.Path + " is not a file; it is not replaced.");
        if (item.IsFolder)
            throw new WriterException(item.Name + " is a directory; it does not replace the file " + old.Path + ".");
        var header = old.HeaderBlock;
        if (!OwnHeader(header))
            throw new WriterException(old.Path + " has no header block of its own; it is not replaced.");

        // Another file listing this one's blocks as its own would end up aliasing them.
        foreach (var b in Owned(old).Where(OwnHeader))
            if (volume.Blocks[b].Claims.Any(c => !ReferenceEquals(c, old)))
                throw new WriterException($"Block {b} of {old.Path} is claimed by another entry too; " +
                    "writing over it would change that one.");

        // The root, bitmap, boot blocks and the header itself are never reused as data.
        var oldData = old.DataBlocks.Where(b => OwnHeader(b) && b != header).Distinct().ToList();
        // A block listed both as data and as extension is reused only once.
        var oldExt = old.ExtensionBlocks.Where(b => OwnHeader(b) && b != header).Except(oldData).Distinct().ToList();

        var data = item.Data ?? [];
        var needData = DataBlocksFor(data.Length);
        var blocks = new int[needData];
        var ext = new int[ExtensionsFor(needData)];
        // Old blocks are filled in their old order, and fresh ones are taken only after those run
        // out.
        for (var i = 0; i < needData; i++) blocks[i] = i < oldData.Count ? Reuse(oldData[i]) : Taken();
        for (var i = 0; i < ext.Length; i++) ext[i] = i < oldExt.Count ? Reuse(oldExt[i]) : Taken();
        // Old blocks the smaller version no longer needs go back to the bitmap.
        var spare = oldData.Skip(needData).Concat(oldExt.Skip(ext.Length)).ToList();
        released.AddRange(spare);
        if (counts is not null) counts.Freed += spare.Count;

        // The old header's leading fields and comment are cleared before it is written again.
        var h = Block(header);
        h.Slice(0, 24).Clear();
        // 80 bytes: the comment's length byte plus up to 79 characters.
        h.Slice(328, 80).Clear();

        WriteFile(header, blocks, ext, item, data);
        Checksum(header);

        bool OwnHeader(int block) => block >= AmigaVolume.BootBlocks && block < volume.FileSystemBlocks
            && block != volume.RootBlock && !volume.BitmapBlocks.Contains(block);
    }

    /// <summary>A block to write into, counted as a re-used block rather than a freshly allocated one.</summary>
    private int Reuse(int b)
    {
        allocated.Add(b);
        if (counts is not null) counts.InPlace++;
        return b;
    }

    /// <summary>A fresh block for the new version, when the file had to grow, counted as such.</summary>
    private int Taken()
    {
        var b = Allocate();
        if (counts is not null) counts.Taken++;
        return b;
    }

    /// <summary>Lays out a file's blocks, its contents and its header and extension fields.</summary>
    private void WriteFile(int header, int[] blocks, int[] ext, AddItem item, byte[] data)
    {
        var ffs = volume.IsFfs;
        var perBlock = ffs ? BlockSize : OfsData;
        var count = blocks.Length;

        void Table(int block, int from)
        {
            var b = Block(block);
            // Pointers are stored from the table's end backwards. The first block goes in slot 71
            // at offset 308, the second at 304, and so on.
            b.Slice(24, HashSize * 4).Clear();
            var n = Math.Min(HashSize, count - from);
            // The count at offset 8 is how many slots of this table are used, at most 72.
            W32(block, 8, Math.Max(0, n));
            for (var level = 0; level < n; level++)
                W32(block, 24 + (HashSize - 1 - level) * 4, blocks[from + level]);
        }

        for (var i = 0; i < count; i++)
        {
            var block = blocks[i];
            var at = i * perBlock;
            // The last block takes the remainder. 1000 bytes on OFS split 488, 488, 24.
            var n = Math.Min(perBlock, data.Length - at);
            if (ffs)
                data.AsSpan(at, n).CopyTo(Block(block));
            else
            {
                W32(block, 0, 8);                                   // T.DATA
                W32(block, 4, header);
                W32(block, 8, i + 1);                               // the sequence number, from 1
                W32(block, 12, n);
                W32(block, 16, i + 1 < count ? blocks[i + 1] : 0);  // the block it continues in
                data.AsSpan(at, n).CopyTo(Block(block)[24..]);
                Checksum(block);
            }
        }

        W32(header, 0, 2);                                          // T.SHORT
        W32(header, 4, header);
        Table(header, 0);
        W32(header, 16, count > 0 ? blocks[0] : 0);                 // f.firstData
        WriteProtectionAndComment(header, item);
        W32(header, 324, data.Length);                              // file size
        WriteDate(header, 420, item.Date);
        W32(header, 504, ext.Length > 0 ? ext[0] : 0);
        W32(header, 508, -3);                                       // ST.FILE

        for (var i = 0; i < ext.Length; i++)
        {
            var block = ext[i];
            var b = Block(block);
            // Reused extension blocks keep old bytes, so everything outside the table is cleared
            // here; Table clears the table itself.
            b.Slice(0, 24).Clear();
            b.Slice(24 + HashSize * 4).Clear();
            W32(block, 0, 16);                                      // T.LIST
            W32(block, 4, block);
            // Extension i carries pointers 72*(i+1) onwards.
            Table(block, (i + 1) * HashSize);
            W32(block, 500, header);                                // the header it extends
            W32(block, 504, i + 1 < ext.Length ? ext[i + 1] : 0);
            W32(block, 508, -3);                                    // ST.FILE
            Checksum(block);
        }
    }

    private int AddFolder(AddItem item, int parent)
    {
        // A directory has no data and no chain; its children are linked in afterwards.
        var header = Allocate();
        W32(header, 0, 2);                                          // T.SHORT
        W32(header, 4, header);
        WriteProtectionAndComment(header, item);
        WriteDate(header, 420, item.Date);
        WriteName(header, item.Name);
        W32(header, 500, parent);
        W32(header, 508, 2);                                        // ST.DIR
        Checksum(header);

        // A new folder starts empty, so only names among its own new children can clash.
        var taken = new List<string>();
        foreach (var child in item.Children)
        {
            Add(child, header, taken);
            taken.Add(child.Name);
        }
        return header;
    }

    // --- hash chains -----------------------------------------------------------

    /// <summary>Takes an entry out of its directory's hash chain, relinking its neighbours.</summary>
    private void Unlink(int directory, int entry, string name)
    {
        // The chain's head sits in the directory's hash slot, 24 + 4*hash.
        var at = 24 + Hash(name) * 4;
        var next = (int)U32(entry, 496);
        var first = (int)U32(directory, at);
        // At the head, the slot simply takes over the entry's successor.
        if (first == entry)
        {
            W32(directory, at, next);
            Checksum(directory);
            return;
        }
        var steps = 0;
        // The step limit stops a looping chain from hanging the walk.
        for (var b = first; b > 0 && b < volume.FileSystemBlocks && steps < volume.FileSystemBlocks;
             steps++, b = (int)U32(b, 496))
        {
            if (U32(b, 496) == (uint)entry)
            {
                W32(b, 496, next);
                Checksum(b);
                return;
            }
        }
        throw new WriterException("\"" + name + "\" is not in its directory's hash chain, so it cannot be taken out.");
    }

    /// <summary>Puts an entry at the end of its hash chain.</summary>
    private void Link(int directory, int entry, string name)
    {
        var at = 24 + Hash(name) * 4;
        var first = (int)U32(directory, at);
        if (first == 0)
        {
            W32(directory, at, entry);
            Checksum(directory);
            return;
        }
        var b = first;
        // The step limit stops a looping chain from hanging the walk.
        for (var steps = 0; U32(b, 496) != 0 && steps++ < volume.FileSystemBlocks;)
            b = (int)U32(b, 496);
        W32(b, 496, entry);
        Checksum(b);
    }

    /// <summary>Stamps a directory's and the root's dates, so the additions and deletions read as recent.</summary>
    private void Touch(int directory)
    {
        var root = volume.RootBlock;
        WriteDate(directory, 420, now);
        // The root is summed below after its own date, so it is summed once.
        if (directory != root) Checksum(directory);
        WriteDate(root, 472, now);
        Checksum(root);
    }

    /// <summary>Writes the bitmap to match the allocations and the freed blocks, and recomputes its sums.</summary>
    private void WriteBitmap()
    {
        void Bit(int block, bool isFree)
        {
            // Bits count from the first block after the boot blocks, BitsPerPage to a bitmap
            // block.
            var i = block - AmigaVolume.BootBlocks;
            var page = i / AmigaVolume.BitsPerPage;
            if (i < 0 || page >= volume.BitmapBlocks.Count)
                throw new WriterException($"Block {block} is beyond the bitmap.");
            var bit = i % AmigaVolume.BitsPerPage;
            var b = volume.BitmapBlocks[page];
            var at = AmigaVolume.BitmapOffset + (bit / 32) * 4;
            var mask = 1u << (bit % 32);
            // A 1 bit is a free block, bit 0 being the block at the page's low end.
            W32(b, at, isFree ? U32(b, at) | mask : U32(b, at) & ~mask);
        }
        // Released blocks are set free first and allocations marked after, so a block in both
        // lists ends up in use.
        foreach (var b in released) Bit(b, isFree: true);
        foreach (var b in allocated) Bit(b, isFree: false);
        // Bitmap blocks keep their checksum at offset 0, not 20.
        foreach (var b in volume.BitmapBlocks) Checksum(b, 0);
    }
}
