/*
 * Builds an edited copy of a FAT12 disk image in memory, adding, replacing, renaming or deleting
 * entries, and returns the new bytes. Each public entry point first checks that the disk can be
 * written, then makes a writer that holds a private image copy and a cloned cluster table.
 * Directories are opened through a cache so that later edits to the same folder see the slots and
 * names that earlier ones used. Clusters are allocated and freed only in the cloned table, and
 * WriteFats packs that table back into every FAT copy as the last step before the image is
 * returned.
 */
using System.Buffers.Binary;
using DiskAnalyzer.Amiga.FileSystem;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Fat;

/// <summary>Changes a FAT12 disk's files.
/// The original is never written: the new image is handed to the caller.</summary>
public sealed class FatWriter
{
    const int SectorSize = 512;
    const int EntrySize = 32;
    const byte AttrDirectory = 0x10;
    const byte AttrArchive = 0x20;
    const byte AttrLongName = 0x0f;
    const byte AttrVolume = 0x08;
    /// <summary>
    /// 4095 is the largest 12-bit value, which FAT12 reads as the end of a chain.
    /// </summary>
    const int EndOfChain = 4095;

    /// <summary>IBM code page 437: the characters that go into a short name.</summary>
    static readonly System.Text.Encoding Dos;

    static FatWriter()
    {
        // .NET does not include code page 437 unless this provider is registered. Encoding throws
        // on characters it cannot map, which is how Encodable detects them, while decoding
        // replaces bad bytes instead of failing.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        Dos = System.Text.Encoding.GetEncoding(437, System.Text.EncoderFallback.ExceptionFallback,
            System.Text.DecoderFallback.ReplacementFallback);
    }
    /// <summary>
    /// Directories already opened in this writer, keyed by their entry, so repeated edits reuse one
    /// Directory and its grown sector list.
    /// </summary>
    readonly Dictionary<DiskEntry, Directory> open = new();
    /// <summary>
    /// Entries whose slots were freed here; Has and ShortTaken skip them, so their names can be
    /// used again.
    /// </summary>
    readonly HashSet<DiskEntry> freed = new();
    /// <summary>
    /// Long and short names written here, per directory. The parsed children do not include them,
    /// so the clash checks look here as well.
    /// </summary>
    readonly Dictionary<Directory, List<string>> added = new();
    readonly Dictionary<Directory, HashSet<string>> addedShort = new();

    readonly FatVolume volume;
    readonly FatBootSector boot;
    readonly byte[] image;
    readonly int[] fat;
    ReplaceCounts? counts;

    FatWriter(DiskImage disk, FatVolume volume)
    {
        this.volume = volume;
        boot = volume.Boot;
        // The writer edits this copy; every offset below is a byte index into it.
        image = disk.ToAdf();
        // Cloned so that allocation and freeing never touch the volume's own table.
        fat = (int[])volume.Fats[0].Clone();
    }

    static void CheckWritable(FatVolume volume)
    {
        if (!volume.HasFileSystem)
            throw new WriterException("This is not a readable FAT12 disk.");
        // WriteFats writes one table into every copy, so copies that differ would silently lose
        // their differences.
        if (volume.FatDifferences.Count > 0 || !volume.FatCopiesSame)
            throw new WriterException("The disk's FAT copies differ; a write would make them one, so it is not written.");
        // Otherwise sector numbers taken from the boot sector could point past the end of the
        // image.
        if (volume.Boot.TotalSectors > volume.Blocks.Length)
            throw new WriterException("The boot sector gives more sectors than the disk has.");
    }

    /// <summary>Adds files to a folder; the names and their short names must not clash.</summary>
    public static byte[] AddFiles(DiskImage disk, FatVolume volume, DiskEntry directory,
        IReadOnlyList<AddItem> items, ReplaceCounts? counts = null)
    {
        CheckWritable(volume);
        if (!directory.IsDirectory)
            throw new WriterException(directory.Path + " is not a directory.");
        // All items share one writer, so names and clusters used by earlier items count against
        // later ones.
        var writer = new FatWriter(disk, volume) { counts = counts };
        var dir = writer.Open(directory);
        foreach (var item in items)
            writer.Add(dir, item);
        writer.WriteFats();
        return writer.image;
    }

    /// <summary>Renames an entry: its 8.3 name and, with it, its long name. Nothing moves on the disk.</summary>
    public static byte[] Rename(DiskImage disk, FatVolume volume, DiskEntry entry, string name)
    {
        CheckWritable(volume);
        var parent = entry.Parent ?? throw new WriterException("The root directory is not renamed here.");
        var writer = new FatWriter(disk, volume);
        var dir = writer.Open(parent);
        // Copied before Free, because WriteEntry may reuse this very slot and overwrite it. Byte
        // 11 holds the attribute, 26 the first cluster and 28 the size.
        var stamp = writer.Slot(entry).ToArray();      // date, attributes, first cluster
        // Freeing first lets the new name take the old slots, and lets the entry's own old short
        // name be chosen again.
        dir.Free(entry);
        if (dir.Has(name, entry))
            throw new WriterException("\"" + name + "\" is already in that directory.");
        writer.WriteEntry(dir, name, stamp, stamp[11], BinaryPrimitives.ReadUInt16LittleEndian(stamp.AsSpan(26)),
            BinaryPrimitives.ReadUInt32LittleEndian(stamp.AsSpan(28)));
        writer.WriteFats();
        return writer.image;
    }

    /// <summary>Frees the entries and the clusters that hold them. The sectors keep their
    /// old content, as FAT deletion leaves them.</summary>
    public static byte[] Delete(DiskImage disk, FatVolume volume, IReadOnlyList<DiskEntry> entries)
    {
        CheckWritable(volume);
        var writer = new FatWriter(disk, volume);
        // Deleting a folder also deletes everything under it; Distinct handles an entry that is
        // listed on its own and also lies inside a listed folder.
        var all = entries.SelectMany(e => e.Descendants().Prepend(e)).Distinct().ToList();
        // Every check runs before anything is changed, so a refusal leaves the image untouched.
        foreach (var e in all)
        {
            if (e.Problems.Count > 0)
                throw new WriterException(e.Path + ": " + e.Problems[0] + "; it is not deleted.");
            foreach (var b in e.DataBlocks)
                if (volume.Blocks[b].Claims.Count > 1)
                    throw new WriterException($"Sector {b} of {e.Path} is claimed by another entry too; freeing it would break that one.");
        }
        foreach (var e in entries)
            if (e.Parent == null) throw new WriterException("The root directory is not deleted.");
        foreach (var e in all)
        {
            writer.Open(e.Parent!).Free(e);
            var c = e.FirstCluster;
            var seen = new HashSet<int>();
            // The seen set stops a looping chain, and the range test stops a cluster number that
            // lies outside the table.
            while (c >= 2 && c < volume.Clusters + 2 && seen.Add(c))
            {
                var next = writer.fat[c];
                writer.fat[c] = 0;
                // Values from 0x0ff8 up mark the end of a chain, and 0 means the chain is already
                // broken. Either way the current cluster has already been cleared.
                if (next >= 0x0ff8 || next == 0) break;
                c = next;
            }
        }
        writer.WriteFats();
        return writer.image;
    }

    Directory Open(DiskEntry entry)
    {
        if (open.TryGetValue(entry, out var d)) return d;
        // The root lives in a fixed run of sectors given by the boot sector, while any other
        // folder lives in its cluster chain.
        var sectors = entry.Parent == null
            ? Enumerable.Range(boot.FirstRootSector, boot.RootDirectorySectors).ToList()
            : entry.DataBlocks.ToList();
        return open[entry] = new Directory(this, entry, sectors);
    }

    /// <summary>
    /// Gives the 32 bytes of the entry's own slot, located from its header sector and byte offset.
    /// </summary>
    Span<byte> Slot(DiskEntry e) => image.AsSpan(e.HeaderBlock * SectorSize + e.HeaderOffset, EntrySize);

    /// <summary>Adds one cluster to a folder and links it into the chain; the root
    /// folder has a fixed size and does not grow.</summary>
    void Grow(Directory dir)
    {
        // Allocate returns a cluster that is zeroed and marked end of chain, so the new slots
        // start free and the chain stays terminated once the old last cluster points to it.
        var c = Allocate();
        var last = LastCluster(dir.Cluster);
        fat[last] = c;
        dir.Sectors.AddRange(ClusterSectors(c));
    }

    int LastCluster(int first)
    {
        int c = first;
        while (fat[c] is >= 2 and < 0xff7) c = fat[c];
        return c;
    }

    IEnumerable<int> ClusterSectors(int c) =>
        Enumerable.Range(boot.ClusterSector(c), boot.SectorsPerCluster);

    /// <summary>Finds a free cluster, marks it used and clears it.</summary>
    int Allocate()
    {
        // A first-fit scan from cluster 2, the first data cluster.
        for (int c = 2; c < volume.Clusters + 2; c++)
            if (fat[c] == 0)
            {
                // Marked before any later Allocate call, so the same cluster is never handed out
                // twice.
                fat[c] = EndOfChain;
                foreach (var s in ClusterSectors(c))
                    image.AsSpan(s * SectorSize, SectorSize).Clear();
                return c;
            }
        throw new WriterException("The disk is full.");
    }

    /// <summary>Writes the data in a chain of clusters; returns its first cluster.</summary>
    int WriteData(byte[] data)
    {
        int perCluster = boot.SectorsPerCluster * SectorSize;
        // Rounds up. With one sector per cluster, 1500 bytes take 3 clusters, and the last holds
        // 476 bytes. Empty data takes 0 clusters, so the first cluster returned is 0.
        int count = (data.Length + perCluster - 1) / perCluster;
        // Counting free clusters first means a full disk fails before any cluster is taken.
        if (count > fat.Skip(2).Take(volume.Clusters).Count(x => x == 0))
            throw new WriterException("The disk is full.");
        int first = 0, previous = 0;
        for (int i = 0; i < count; i++)
        {
            var c = Allocate();
            if (previous == 0) first = c; else fat[previous] = c;
            previous = c;
            var at = boot.ClusterSector(c) * SectorSize;
            int len = Math.Min(perCluster, data.Length - i * perCluster);
            data.AsSpan(i * perCluster, len).CopyTo(image.AsSpan(at));
        }
        return first;
    }

    /// <summary>Writes the table back into every copy.</summary>
    void WriteFats()
    {
        var one = new byte[boot.SectorsPerFat * SectorSize];
        var start = boot.FirstFatSector * SectorSize;
        // Starts from the first FAT on disk, so any bits past the last entry of the table keep
        // their old value.
        image.AsSpan(start, one.Length).CopyTo(one);
        for (int c = 0; c < fat.Length; c++)
        {
            // Each FAT12 entry is 12 bits, so entry c starts at byte c × 1.5. For example, entry 3
            // starts at byte 4.
            int off = c + c / 2;
            if (off + 1 >= one.Length) break;
            int raw = one[off] | (one[off + 1] << 8);
            // An even entry uses the low 12 bits of its two bytes, and an odd entry uses the high
            // 12 bits. The mask keeps the nibble that belongs to the neighbouring entry.
            raw = (c & 1) == 0 ? (raw & 0xf000) | fat[c] : (raw & 0x000f) | (fat[c] << 4);
            one[off] = (byte)raw;
            one[off + 1] = (byte)(raw >> 8);
        }
        // The same bytes go into every FAT copy, one after another.
        for (int i = 0; i < boot.FatCount; i++)
            one.CopyTo(image.AsSpan(start + i * one.Length));
    }

    void Add(Directory dir, AddItem item)
    {
        // A replacing item rewrites an existing file, and an Into item only steps into an existing
        // folder to add its children. Only other items create a new entry.
        if (item.Replaces is { } old) { Replace(old, item); return; }
        if (item.Into is { } folder)
        {
            if (!folder.IsDirectory) throw new WriterException(folder.Path + " is not a directory.");
            var into = Open(folder);
            foreach (var c in item.Children) Add(into, c);
            return;
        }
        if (dir.Has(item.Name))
            throw new WriterException($"\"{item.Name}\" is already in {(dir.IsRoot ? "the root directory" : dir.Entry.Path)}.");
        var attr = item.IsFolder ? AttrDirectory : AttrArchive;
        // An item from a FAT disk keeps its read-only, hidden, system and archive bits; the
        // directory bit depends on whether the item is a folder.
        if (item.FromFat) attr = (byte)((item.Protection & 0x27) | (item.IsFolder ? AttrDirectory : 0));
        var stamp = new byte[EntrySize];
        WriteTime(stamp, item.Date);

        if (!item.IsFolder)
        {
            var first = WriteData(item.Data ?? Array.Empty<byte>());
            WriteEntry(dir, item.Name, stamp, attr, first, (uint)(item.Data?.Length ?? 0));
            return;
        }

        // a folder starts with one cluster holding its "." and ".."
        var cluster = Allocate();
        var shortName = WriteEntry(dir, item.Name, stamp, attr, cluster, 0);
        var dots = new byte[EntrySize];
        // The dot entries take the times and dates in bytes 13 to 25 from the new folder's own
        // entry.
        stamp.AsSpan(13, 13).CopyTo(dots.AsSpan(13));
        var at = boot.ClusterSector(cluster) * SectorSize;
        WriteRaw(image.AsSpan(at, EntrySize), ".          "u8, AttrDirectory, dots, cluster, 0);
        WriteRaw(image.AsSpan(at + EntrySize, EntrySize), "..         "u8, AttrDirectory, dots,
            dir.IsRoot ? 0 : dir.Cluster, 0);
        // This entry exists only so the children can be written into the new folder. HeaderBlock
        // -1 shows that it has no parsed slot, and it is not placed in the open cache.
        var made = new DiskEntry
        {
            Name = shortName, Type = EntryType.Directory, HeaderBlock = -1, FirstCluster = cluster,
            Parent = dir.Entry, Fat = true,
        };
        made.DataBlocks.AddRange(ClusterSectors(cluster));
        var folderDir = new Directory(this, made, ClusterSectors(cluster).ToList());
        foreach (var c in item.Children) Add(folderDir, c);
    }

    /// <summary>Puts a new content into an existing file's own clusters, in the order they
    /// are already in, keeping the ones it needs and freeing the rest. The old content is not wiped first.
    /// A name is not wanted here: the file is already there.</summary>
    void Replace(DiskEntry old, AddItem item)
    {
        // Every refusal comes before any change to the table or the image.
        if (old.Type != EntryType.File)
            throw new WriterException(old.Path + " is not a file; it is not replaced.");
        if (item.IsFolder)
            throw new WriterException(item.Name + " is a directory; it does not replace the file " + old.Path + ".");
        foreach (var b in old.DataBlocks)
            if (volume.Blocks[b].Claims.Any(c => c != old))
                throw new WriterException($"Sector {b} of {old.Path} is claimed by another entry too; writing over it would change that one.");
        // The file's clusters in the order of its data sectors; Distinct collapses the several
        // sectors of one cluster into one entry.
        var have = old.DataBlocks.Select(volume.ClusterOf).OfType<int>().Where(c => c >= 2 && c < volume.Clusters + 2).Distinct().ToList();
        var data = item.Data ?? Array.Empty<byte>();
        int perCluster = boot.SectorsPerCluster * SectorSize;
        int need = (data.Length + perCluster - 1) / perCluster;
        // Only the clusters needed beyond those the file already has must be free.
        if (Math.Max(0, need - have.Count) > fat.Skip(2).Take(volume.Clusters).Count(x => x == 0))
            throw new WriterException("The disk is full.");
        var use = new int[need];
        for (int i = 0; i < need; i++)
            if (i < have.Count) { use[i] = have[i]; counts?.InPlace = (counts?.InPlace ?? 0) + boot.SectorsPerCluster; }
            else { use[i] = Allocate(); counts?.Taken = (counts?.Taken ?? 0) + boot.SectorsPerCluster; }
        // Clusters no longer needed go back to free. For example, a 3-cluster file rewritten with
        // 1 cluster of data keeps its first cluster and frees the other two.
        foreach (var c in have.Skip(need)) { fat[c] = 0; counts?.Freed = (counts?.Freed ?? 0) + boot.SectorsPerCluster; }
        for (int i = 0; i < need; i++)
        {
            // The chain is relinked from scratch, so a shorter file ends at its new last cluster.
            fat[use[i]] = i + 1 < need ? use[i + 1] : EndOfChain;
            int len = Math.Min(perCluster, data.Length - i * perCluster);
            // Reused clusters keep their old bytes past the new length, while newly allocated ones
            // were zeroed.
            data.AsSpan(i * perCluster, len).CopyTo(image.AsSpan(boot.ClusterSector(use[i]) * SectorSize));
        }
        var at = Slot(old);
        var attr = (byte)(item.FromFat ? item.Protection & 0x27 : AttrArchive);
        at[11] = attr;                                 // the creation and access dates are left
        var stamp = new byte[EntrySize];
        WriteTime(stamp, item.Date);
        // Only the write time and date are copied, in bytes 22 to 25.
        stamp.AsSpan(22, 4).CopyTo(at[22..]);
        // The high word of the cluster number is always 0 on FAT12.
        at[21] = at[20] = 0;
        BinaryPrimitives.WriteUInt16LittleEndian(at[26..], (ushort)(need > 0 ? use[0] : 0));
        BinaryPrimitives.WriteUInt32LittleEndian(at[28..], (uint)data.Length);
    }

    /// <summary>Writes one entry: its long name's parts, then the 8.3 one; returns the name.</summary>
    string WriteEntry(Directory dir, string name, ReadOnlySpan<byte> stamp, byte attr, int cluster, uint size)
    {
        var (short11, numeric, needsLong) = ShortNameFor(dir, name);
        var parts = needsLong ? LongNameParts(name) : new List<char[]>();
        // One slot is needed for each 13-character part, plus one for the 8.3 entry. A growing
        // folder gets a cluster here.
        var slot = dir.FreeRun(parts.Count + 1);
        // Every long-name entry carries the checksum of the 8.3 name, which ties it to the entry
        // that follows it.
        var checksum = FatVolume.ShortNameChecksum(short11);
        for (int i = 0; i < parts.Count; i++)
        {
            // Parts are written in reverse. For a 20-character name, the first slot holds order 2
            // with the 0x40 last-entry flag and characters 13 to 19, and the next slot holds order
            // 1 with characters 0 to 12.
            int order = parts.Count - i;
            var f = dir.At(slot + i);
            f.Clear();
            f[0] = (byte)(order | (i == 0 ? 0x40 : 0));
            f[11] = 0x0f;
            f[13] = checksum;
            var chars = parts[order - 1];
            int n = 0;
            // The 13 UTF-16 characters of a part are split over three fields in the entry: 5 at
            // byte 1, 6 at byte 14 and 2 at byte 28.
            foreach (var (off, count) in new[] { (1, 5), (14, 6), (28, 2) })
                for (int k = 0; k < count; k++, n++)
                    BinaryPrimitives.WriteUInt16LittleEndian(f[(off + 2 * k)..], chars[n]);
        }
        var stamp82 = new byte[EntrySize];
        stamp.Slice(13, 13).CopyTo(stamp82.AsSpan(13));
        // Byte 12 carries the lower-case flags from PlainShort, or 0 for a generated name.
        stamp82[12] = numeric;
        WriteRaw(dir.At(slot + parts.Count), short11, attr, stamp82, cluster, size);
        (added.TryGetValue(dir, out var names) ? names : added[dir] = new()).Add(name);
        (addedShort.TryGetValue(dir, out var shorts) ? shorts : addedShort[dir] = new(StringComparer.OrdinalIgnoreCase))
            .Add(Display(short11));
        return name;
    }

    static void WriteRaw(Span<byte> slot, ReadOnlySpan<byte> name11, byte attr, ReadOnlySpan<byte> rest, int cluster, uint size)
    {
        // The whole template is copied first, and the fields written after it overwrite their
        // parts of it. Reversing the order would wipe out the name and the cluster.
        rest.CopyTo(slot);                 // all of it but the name, attribute, cluster and size
        name11.CopyTo(slot);
        slot[11] = attr;
        slot[21] = slot[20] = 0;
        BinaryPrimitives.WriteUInt16LittleEndian(slot[26..], (ushort)cluster);
        BinaryPrimitives.WriteUInt32LittleEndian(slot[28..], size);
    }

    static void WriteTime(byte[] entry, DateTime when)
    {
        // The 7-bit year counts from 1980, so dates outside 1980 to 2107 are clamped to the
        // nearest end.
        if (when.Year < 1980) when = new(1980, 1, 1);
        if (when.Year > 2107) when = new(2107, 12, 31, 23, 59, 58);
        // Seconds are stored in units of 2. For example, 14:30:45 is stored as 14<<11 | 30<<5 |
        // 22.
        ushort t = (ushort)((when.Hour << 11) | (when.Minute << 5) | (when.Second / 2));
        ushort d = (ushort)(((when.Year - 1980) << 9) | (when.Month << 5) | when.Day);
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(22), t);
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(24), d);
    }

    /// <summary>The characters a short name may contain unescaped.</summary>
    static bool ShortChar(char ch) =>
        ch is >= 'A' and <= 'Z' or >= '0' and <= '9' || ch > 127 || ShortSpecials.Contains(ch);
    /// <summary>
    /// Lower-case letters are not in the allowed set, so names are upper-cased before this test.
    /// </summary>
    const string ShortSpecials = "$%'-_@~`!(){}^#&";
    const string LongForbidden = "\"*/:<>?\\|";

    /// <summary>The display name of 11 name bytes: NAME and EXT as FAT stores them.</summary>
    static string Display(ReadOnlySpan<byte> name11)
    {
        // This text is the key that ShortTaken compares, for example "README.TXT" or "MAKEFILE".
        var b = Dos.GetString(name11[..8]).TrimEnd(' ');
        var x = Dos.GetString(name11[8..]).TrimEnd(' ');
        return x.Length > 0 ? b + "." + x : b;
    }

    /// <summary>Chooses a short name for a long one; a plain 8.3 name is kept as it is.</summary>
    (byte[] Name, byte Numeric, bool NeedsLong) ShortNameFor(Directory dir, string name)
    {
        if (name.Length == 0 || name.Length > 255)
            throw new WriterException("\"" + name + "\" is not a name FAT allows: 1 to 255 characters.");
        // A name made only of spaces and dots is refused as well.
        if (name.Any(ch => ch < ' ' || LongForbidden.Contains(ch)) || name.Trim(' ', '.').Length == 0)
            throw new WriterException("\"" + name + "\" has a character FAT does not allow in a name: \" * / : < > ? \\ | or a control character.");
        string Clean(string s) => new(s.Select(ch => ShortChar(ch) && Encodable(ch) ? ch : '_').ToArray());
        if (name is "." or "..") throw new WriterException("\"" + name + "\" is not a name FAT allows.");
        // A name that already fits 8.3, in one case per part, is stored as it is, and no long name
        // is needed.
        if (PlainShort(name) is var (plain, case_))
        {
            if (dir.ShortTaken(Display(plain)))
                throw new WriterException("\"" + name + "\" is already in that directory.");
            return (plain, volume.IsAtari ? (byte)0 : case_, false);
        }
        // Without long names, a name that does not fit 8.3 cannot be stored.
        if (volume.IsAtari)
            throw new WriterException("\"" + name + "\" is not an 8.3 name, and an Atari ST disk keeps no long names.");
        var upper = name.ToUpperInvariant();
        // Spaces and leading dots are dropped. Only the last dot marks the extension, and any
        // other dots are removed.
        var nospace = upper.Replace(" ", "").TrimStart('.');
        bool changed = nospace.Length != upper.Length;
        int dot = nospace.LastIndexOf('.');
        string baseName = dot >= 0 ? nospace[..dot] : nospace;
        string ext = dot >= 0 ? nospace[(dot + 1)..] : "";
        if (baseName.Contains('.')) { baseName = baseName.Replace(".", ""); changed = true; }
        string b = Clean(baseName), x = Clean(ext);
        // A name that had to be changed, cut short or rewritten gets a numeric tail so that it
        // stays unique.
        changed |= b != baseName || x != ext || b.Length > 8 || x.Length > 3;
        baseName = b; ext = x.Length > 3 ? x[..3] : x;
        if (baseName.Length == 0) { baseName = "_"; changed = true; }
        // Case alone differed, for example "Readme.txt". The upper-case form "README.TXT" is tried
        // as it is, with a long name kept to hold the original case.
        if (!changed)
        {
            var k0 = Pack(baseName, ext);
            if (!dir.ShortTaken(Display(k0))) return (k0, 0, true);
        }
        for (int n = 1; n < 1_000_000; n++)
        {
            var tail = $"~{n}";
            // The base is cut so the whole name fits in 8 characters. For example, "My
            // Document.txt" becomes "MYDOCU~1.TXT", then "MYDOCU~2.TXT" and so on.
            var taken = baseName.Length + tail.Length > 8 ? baseName[..(8 - tail.Length)] : baseName;
            var k = Pack(taken + tail, ext);
            if (!dir.ShortTaken(Display(k))) return (k, 0, true);
        }
        throw new WriterException("No short name is left for \"" + name + "\".");
    }

    /// <summary>Can the disk's code page (IBM 437) take the character, so the writer can
    /// print it into a name? Upper and lower case alike.</summary>
    static bool Encodable(char ch)
    {
        // Encoding a character that code page 437 lacks throws, because of the exception fallback
        // set in the static constructor.
        try { Dos.GetBytes(new[] { ch }); return true; }
        catch (System.Text.EncoderFallbackException) { return false; }
    }

    /// <summary>The plain name as 8.3 bytes, with its case flags, or null if it must wait for a long name.</summary>
    static (byte[] Name, byte Numeric)? PlainShort(string name)
    {
        // Returns 0 when all the letters are upper case, 1 when all are lower case (a part with no
        // letters counts as upper) and -1 when the case is mixed.
        int CaseOf(string s) => s.All(ch => !char.IsLetter(ch) || char.IsUpper(ch)) ? 0
            : s.All(ch => !char.IsLetter(ch) || char.IsLower(ch)) ? 1 : -1;
        int dot = name.IndexOf('.');
        // More than one dot cannot be an 8.3 name.
        if (dot != name.LastIndexOf('.')) return null;
        string b = dot >= 0 ? name[..dot] : name, x = dot >= 0 ? name[(dot + 1)..] : "";
        // A trailing dot with no extension, such as "NAME.", is also refused.
        if (b.Length > 8 || b.Length == 0 || x.Length > 3 || (dot >= 0 && x.Length == 0)) return null;
        int ncase = CaseOf(b);
        if (ncase < 0) return null;
        int ecase = CaseOf(x);
        if (ecase < 0) return null;
        var bu = b.ToUpperInvariant(); var xu = x.ToUpperInvariant();
        if (!(bu + xu).All(ch => ShortChar(ch) && Encodable(ch))) return null;
        // Lower-case flags are not used when a character above 127 is present.
        if ((ncase == 1 || ecase == 1) && (bu + xu).Any(ch => ch > 127)) return null;
        // Flag 0x08 marks a lower-case base and 0x10 a lower-case extension. For example,
        // "readme.TXT" gets 0x08.
        return (Pack(bu, xu), (byte)((ncase == 1 ? 0x08 : 0) | (ecase == 1 ? 0x10 : 0)));
    }

    static byte[] Pack(string b, string x)
    {
        var name = Enumerable.Repeat((byte)' ', 11).ToArray();
        Dos.GetBytes(b).CopyTo(name, 0);
        Dos.GetBytes(x).CopyTo(name, 8);
        // A first byte of 0xe5 marks a free slot in FAT, so a name starting with that byte is
        // stored as 0x05.
        if (name[0] == 0xe5) name[0] = 0x05;
        return name;
    }

    /// <summary>The name's long-name entries, written first one first; each has 13 characters.</summary>
    static List<char[]> LongNameParts(string name)
    {
        var parts = new List<char[]>();
        for (int i = 0; i < name.Length; i += 13)
        {
            // Unused positions are 0xFFFF, and a NUL follows the last character. A name whose
            // length is a multiple of 13 gets no NUL.
            var part = Enumerable.Repeat('\uffff', 13).ToArray();
            int n = Math.Min(13, name.Length - i);
            name.CopyTo(i, part, 0, n);
            if (n < 13) part[n] = '\0';
            parts.Add(part);
        }
        return parts;
    }

    /// <summary>A directory open for writing: its entries in their 512-byte sectors.</summary>
    sealed class Directory(FatWriter w, DiskEntry entry, List<int> sectors)
    {
        /// <summary>
        /// Sectors is shared with Grow, which appends the sectors of each new cluster, so the slot
        /// count grows as well.
        /// </summary>
        public DiskEntry Entry { get; } = entry;
        public List<int> Sectors { get; } = sectors;
        public bool IsRoot => Entry.Parent == null;
        public int Cluster => Entry.FirstCluster;

        /// <summary>
        /// A 512-byte sector holds 16 entries of 32 bytes.
        /// </summary>
        public int Slots => Sectors.Count * 16;
        public Span<byte> At(int slot) => w.image.AsSpan(Sectors[slot / 16] * SectorSize + slot % 16 * EntrySize, EntrySize);

        /// <summary>Is a name already in the folder, as a long or a short name?</summary>
        public bool Has(string name, DiskEntry? except = null) =>
            Entry.Children.Any(c => c != except && !w.freed.Contains(c)
                && (c.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || c.ShortName.Equals(name, StringComparison.OrdinalIgnoreCase)))
            || w.added.TryGetValue(this, out var names) && names.Contains(name, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Short names are compared as their display text and without regard to case.
        /// </summary>
        public bool ShortTaken(string shortName) =>
            Entry.Children.Any(c => !w.freed.Contains(c) && c.ShortName.Equals(shortName, StringComparison.OrdinalIgnoreCase))
            || w.addedShort.TryGetValue(this, out var shorts) && shorts.Contains(shortName);

        /// <summary>Reuses the entry's slots: its 8.3 one and its long-name entries before it.</summary>
        public void Free(DiskEntry e)
        {
            // The entry's header sector must be one of this folder's sectors.
            int slot = SlotOf(e);
            At(slot)[0] = 0xe5;
            int k = slot - 1;
            // Walks back through the long-name entries just before the slot and stops at the one
            // flagged 0x40, which is written first.
            while (k >= 0 && At(k) is { } f && f[11] == 0x0f && f[0] != 0xe5)
            {
                bool last = (f[0] & 0x40) != 0;
                At(k)[0] = 0xe5;
                if (last) break;
                k--;
            }
            // Marking it freed lets its name be reused in this writer.
            w.freed.Add(e);
        }

        int SlotOf(DiskEntry e) => Sectors.IndexOf(e.HeaderBlock) * 16 + e.HeaderOffset / EntrySize;

        /// <summary>Finds <paramref name="count"/> free slots in a row, adding a cluster if the
        /// folder is full and is not the fixed-size root.</summary>
        public int FreeRun(int count)
        {
            while (true)
            {
                int run = 0;
                for (int i = 0; i < Slots; i++)
                {
                    byte first = At(i)[0];
                    // A first byte of 0 marks an unused slot and 0xe5 a freed one; either can be
                    // reused.
                    run = first is 0 or 0xe5 ? run + 1 : 0;
                    // Returns the first slot of the run. For example, when count is 3 and slots 5
                    // to 7 are free, it returns 5.
                    if (run == count) return i - count + 1;
                }
                // The root's size is fixed by the boot sector. Any other folder grows by one
                // cluster and is scanned again.
                if (IsRoot) throw new WriterException(
                    $"The root directory is full: it holds {w.boot.RootEntries} entries.");
                w.Grow(this);
            }
        }
    }
}
