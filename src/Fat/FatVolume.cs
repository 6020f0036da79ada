/*
 * Reads a FAT12 floppy image into the DiskVolume model of blocks, entries and problems. Analyse
 * constructs the volume, whose constructor parses the boot sector, and then calls Run, which
 * labels every block from the boot sector's layout, decodes each FAT copy and marks free and bad
 * clusters from the first copy. Run then walks the root directory. Each live entry claims the
 * sectors of its cluster chain, and Claim recurses into subdirectories through ReadDirectory.
 * Deleted entries are traced as runs of contiguous clusters. Once the directories are read,
 * clusters the FAT marks used but no entry claims are reported as lost, and cross-linked sectors
 * are counted.
 */
using System.Buffers.Binary;
using System.Text;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Fat;

/// <summary>
///     FAT12 floppies, as PCs and the Atari ST write them.
///
///     Long file names are read when their parts and their checksum belong to the
///     short name that follows them; otherwise the short name is used.
/// </summary>
public sealed class FatVolume : DiskVolume
{
    /// <summary>
    /// All sector arithmetic in this class assumes 512-byte sectors. At 32 bytes an entry, a sector
    /// holds 16 directory entries.
    /// </summary>
    private const int SectorSize = 512, EntrySize = 32;
    /// <summary>
    /// AttrLongName is read-only, hidden, system and volume together, and it is compared for
    /// equality rather than used as a mask.
    /// </summary>
    private const byte AttrReadOnly = 0x01, AttrHidden = 0x02, AttrSystem = 0x04,
        AttrVolume = 0x08, AttrDirectory = 0x10, AttrArchive = 0x20, AttrLongName = 0x0F;

    private static readonly Encoding Dos;

    static FatVolume()
    {
        // Without the code-pages provider, GetEncoding(437) throws on .NET Core, so registration
        // must come first.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Dos = Encoding.GetEncoding(437);
    }

    private FatVolume(DiskImage disk) : base(disk)
    {
        // Boot stays null on an empty image or when FatBootSector.Read rejects block 0.
        // HasFileSystem is then false, and Run marks every block Unknown.
        if (disk.Sectors.Count > 0) Boot = FatBootSector.Read(disk.Block(0));
        // An Atari floppy: an Atari ST image, or a boot sector that an Atari can boot.
        IsAtari = disk.Format == "Atari ST image" || Boot?.AtariBootable == true;
    }

    public FatBootSector? Boot { get; }

    /// <summary>
    ///     The date and time of the root directory's volume entry
    ///     (null: no volume entry, or the root not read).
    /// </summary>
    public DateTime? LabelDate { get; private set; }
    public bool IsAtari { get; }
    /// <summary>
    /// With no boot sector a cluster is taken as one sector. Two sectors per cluster gives 1024
    /// bytes.
    /// </summary>
    public int ClusterBytes => (Boot?.SectorsPerCluster ?? 1) * SectorSize;
    public int Clusters => Boot?.Clusters ?? 0;
    public int FreeClusters { get; private set; }
    public int BadClusters { get; private set; }

    /// <summary>
    ///     The FATs, one table of cluster entries per copy, and the entries in which the
    ///     copies differ. The first copy is used; the differences are reported.
    /// </summary>
    public IReadOnlyList<int[]> Fats { get; private set; } = [];
    public IReadOnlyList<int> FatDifferences { get; private set; } = [];
    public bool FatCopiesSame { get; private set; } = true;

    /// <summary>
    ///     The clusters no file reaches: space the FAT marks used and no directory
    ///     entry claims.
    /// </summary>
    public IReadOnlyList<int> LostClusters { get; private set; } = [];

    /// <summary>
    /// Only FAT12 is read. Another FAT width still yields a Boot, but FileSystemName then says it
    /// is not read.
    /// </summary>
    public override bool HasFileSystem => Boot is { FatBits: 12 };

    public override string FileSystemName =>
        Boot is null ? "not a FAT disk"
        : Boot.FatBits == 12 ? "FAT12"
        : $"FAT{Boot.FatBits}, not read";

    /// <summary>
    /// Used is counted in sectors, so the boot, FAT and root areas and bad clusters all count as
    /// used. With 2880 sectors and 700 free two-sector clusters, 1400 are free and 1480 are used.
    /// </summary>
    public override int UsedBlocks => HasFileSystem ? Boot!.TotalSectors - FreeBlocks : 0;
    public override int FreeBlocks => HasFileSystem ? FreeClusters * Boot!.SectorsPerCluster : 0;

    public static FatVolume Analyse(DiskImage disk)
    {
        // The constructor is private, and Run needs the Boot it sets, so analysis always goes
        // through here.
        var volume = new FatVolume(disk);
        volume.Run();
        return volume;
    }

    /// <summary>Whether this disk is read as a FAT volume, whatever its volume finds wrong with it.</summary>
    public static bool IsFat(DiskImage disk) =>
        disk.Sectors.Count > 0 && FatBootSector.Read(disk.Block(0)) is not null;

    private void Run()
    {
        if (!HasFileSystem)
        {
            foreach (var block in Blocks) block.Kind = BlockKind.Unknown;
            return;
        }

        var boot = Boot!;
        // A short image is reported and not fatal: later reads skip sectors past its end.
        if (boot.TotalSectors > disk.Sectors.Count)
            Problem(null, $"the boot sector gives {boot.TotalSectors:N0} sectors; the disk has {disk.Sectors.Count:N0}");

        // The layout: the boot sector, the FATs, the root directory, the data.
        for (var b = 0; b < Blocks.Length; b++)
            Blocks[b].Kind = b < boot.FirstFatSector ? BlockKind.Boot
                : b < boot.FirstRootSector ? BlockKind.Fat
                : b < boot.FirstDataSector ? BlockKind.Root
                : b < boot.TotalSectors ? BlockKind.Free
                : BlockKind.OutsideFileSystem;

        // Fats must be filled before the first copy is taken here, and Chain and Deleted read it
        // later too.
        ReadFats();
        var fat = Fats[0];

        // Clusters are numbered 2 through Clusters + 1, because FAT entries 0 and 1 are not
        // clusters. A bad cluster (0xFF7) is not zero, so it is neither free nor counted free.
        for (var c = 2; c < Clusters + 2; c++)
        {
            var free = fat[c] == 0;
            foreach (var s in ClusterSectors(c)) Blocks[s].BitmapFree = free;
            if (fat[c] == 0xFF7) { BadClusters++; foreach (var s in ClusterSectors(c)) Blocks[s].Kind = BlockKind.Bad; }
            if (free) FreeClusters++;
        }

        // This must follow the free and bad marking, since Claim overwrites Kind with Directory or
        // Data. It must also precede the lost-cluster search, which depends on every sector's
        // Claims being filled.
        ReadDirectory(Root, RootSectors(), root: true, depth: 0);

        // The lost clusters: space the FAT calls used, that no file reaches.
        var lost = new List<int>();
        // A cluster is lost when it is neither free nor bad, has at least one sector inside the
        // image, and none of its sectors is claimed. Clusters lying wholly past the image are
        // skipped. Only the first lost cluster's first sector is given as the problem's place.
        for (var c = 2; c < Clusters + 2; c++)
            if (fat[c] != 0 && fat[c] != 0xFF7 && ClusterSectors(c).ToList() is { Count: > 0 } ss
                && ss.All(s => Blocks[s].Claims.Count == 0))
            {
                lost.Add(c);
                foreach (var s in ss) Blocks[s].Kind = BlockKind.Orphan;
            }
        LostClusters = lost;
        if (lost.Count > 0)
            Problem(ClusterSectors(lost[0]).First(),
                $"{lost.Count} cluster{(lost.Count == 1 ? " is" : "s are")} marked used in the FAT but belong to no file");

        // This is counted only after the whole tree is read, so every sector's list of claimants
        // is complete.
        var crossed = CrossLinkedBlocks.Count();
        if (crossed > 0) Problem(CrossLinkedBlocks.First(),
            $"{crossed} sector{(crossed == 1 ? " is" : "s are")} claimed by more than one file");

        // A volume-label entry in the root, read first, takes precedence over the boot sector's
        // label, and a boot label of "NO NAME" is never used.
        if (Name.Length == 0 && boot.Label is { } label && label != "NO NAME") Name = label;
    }

    // ===== the FAT =============================================================

    private void ReadFats()
    {
        var boot = Boot!;
        // Two extra entries make each table indexable directly by cluster number.
        var entries = Clusters + 2;
        var fats = new List<int[]>();
        var raw = new List<byte[]>();
        for (var f = 0; f < boot.FatCount; f++)
        {
            // FAT sectors past the image's end stay zero, so their entries decode as free.
            var bytes = new byte[boot.SectorsPerFat * SectorSize];
            for (var s = 0; s < boot.SectorsPerFat; s++)
            {
                var sector = boot.FirstFatSector + f * boot.SectorsPerFat + s;
                if (sector < disk.Sectors.Count) disk.Block(sector).CopyTo(bytes.AsSpan(s * SectorSize));
            }
            var table = new int[entries];
            for (var c = 0; c < entries; c++)
            {
                // FAT12 packs two 12-bit entries into three bytes, so entry c starts at byte c +
                // c/2. Even entries take the low 12 bits of the little-endian word and odd entries
                // the top 12. For c = 3, o = 4 and the value is (bytes[4] | bytes[5] << 8) >> 4.
                // An entry whose second byte lies past the table reads as 0.
                var o = c + c / 2;
                var word = o + 1 < bytes.Length ? bytes[o] | bytes[o + 1] << 8 : 0;
                table[c] = (c & 1) == 0 ? word & 0xFFF : word >> 4;
            }
            fats.Add(table);
            raw.Add(bytes);
        }
        Fats = fats;

        // Differences are found on the decoded entries, while FatCopiesSame compares the raw
        // bytes, tail included. Problems are placed at the second copy's first sector.
        var differences = new List<int>();
        for (var c = 0; c < entries; c++)
            if (fats.Any(f => f[c] != fats[0][c])) differences.Add(c);
        FatDifferences = differences;
        FatCopiesSame = raw.All(r => r.AsSpan().SequenceEqual(raw[0]));
        if (differences.Count > 0)
            Problem(boot.FirstFatSector + boot.SectorsPerFat,
                $"the FAT copies differ in {differences.Count} entr{(differences.Count == 1 ? "y" : "ies")}, from cluster {differences[0]}");
        else if (!FatCopiesSame) // only in the tail, past the last cluster's entry (byte-sequence compare)
            Problem(boot.FirstFatSector + boot.SectorsPerFat, "the FAT copies differ past the last cluster's entry");

        // The low byte of entry 0 is expected to repeat the boot sector's media byte.
        if ((fats[0][0] & 0xFF) != boot.Media)
            Problem(boot.FirstFatSector, $"the FAT starts with {fats[0][0] & 0xFF:X2}, where the boot sector's media byte is {boot.Media:X2}");
    }

    /// <summary>
    /// The root is a fixed run of sectors after the FATs, not a cluster chain.
    /// </summary>
    private IEnumerable<int> RootSectors() => Enumerable.Range(Boot!.FirstRootSector, Boot.RootDirectorySectors);

    private IEnumerable<int> ClusterSectors(int cluster)
    {
        // Sectors past the image are dropped, so a cluster can yield fewer sectors than
        // SectorsPerCluster, or none.
        var first = Boot!.ClusterSector(cluster);
        for (var s = first; s < first + Boot.SectorsPerCluster; s++)
            if (s < Blocks.Length) yield return s;
    }

    /// <summary>
    ///     The chain from a cluster, to its end or to the first fault in it, with that fault.
    /// </summary>
    private (List<int> Clusters, string? Complaint) Chain(int first)
    {
        // The clusters read before a fault are still returned, and the caller claims them. If
        // fat[5] = 6 and fat[6] = 0xFFF, the result is [5, 6] with no complaint. If fat[6] = 5,
        // the seen set catches the loop back to 5. If fat[6] = 1, the next pass rejects cluster 1
        // as out of range.
        var fat = Fats[0];
        var chain = new List<int>();
        var seen = new HashSet<int>();
        var cluster = first;
        while (true)
        {
            if (cluster < 2 || cluster >= Clusters + 2) return (chain, $"its chain points to cluster {cluster}, past the disk's {Clusters + 1}");
            if (!seen.Add(cluster)) return (chain, $"its chain loops back to cluster {cluster}");
            chain.Add(cluster);
            var next = fat[cluster];
            if (next >= 0xFF8) return (chain, null);
            if (next == 0) return (chain, $"its chain runs into cluster {cluster}, which the FAT marks free");
            if (next == 0xFF7) return (chain, $"its chain runs into cluster {cluster}, which the FAT marks bad");
            cluster = next;
        }
    }

    // ===== directories =========================================================

    private void ReadDirectory(DiskEntry directory, IEnumerable<int> sectors, bool root, int depth)
    {
        // Long-name parts gather here until the short entry they precede. Every path that reaches
        // a short entry empties the list, so parts never carry over.
        var pending = new List<(int Seq, byte Sum, string Part)>(); // long-name parts, in disk order
        foreach (var sector in sectors)
        {
            // Reading stops at the image's end, and a subdirectory's sector list may run past it.
            if (sector >= disk.Sectors.Count) break;
            var data = disk.Block(sector);
            for (var off = 0; off < SectorSize; off += EntrySize)
            {
                var e = data.Slice(off, EntrySize);
                // A zero first byte ends the whole directory, not just this sector, so the method
                // returns instead of breaking.
                if (e[0] == 0) return; // the end of the directory

                var attr = e[11];
                if (attr == AttrLongName)
                {
                    // Deleted long-name parts are skipped without discarding the parts already
                    // gathered.
                    if (e[0] != 0xE5) pending.Add((e[0], e[13], LongNamePart(e)));
                    continue;
                }
                if (e[0] == 0xE5)
                {
                    pending.Clear();
                    // Deleted short entries drop their gathered parts. Deleted volume labels are
                    // ignored entirely.
                    if ((attr & AttrVolume) == 0) Deleted(directory, e, sector, off);
                    continue;
                }
                if ((attr & AttrVolume) != 0)
                {
                    pending.Clear();
                    // Only a volume entry in the root sets the name, and only the first one while
                    // Name is still empty. Its date comes from the write date and time fields.
                    if (root && Name.Length == 0)
                    {
                        Name = Dos.GetString(e.Slice(0, 11)).TrimEnd(' ');
                        LabelDate = DateOf(BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(24)), BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(22)));
                    }
                    continue;
                }

                var shortName = ShortName(e);
                // Dot entries are checked and never added as children, so the walk never recurses
                // into the directory itself or its parent.
                if (shortName is "." or "..")
                {
                    pending.Clear();
                    CheckDot(directory, shortName, BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(26)), sector);
                    continue;
                }

                // When the long name is missing or rejected, the short name is used, lower-cased
                // as its NT flags ask.
                var name = TakeLongName(pending, e, shortName, directory) ?? CaseOf(shortName, e[12]);
                var entry = Entry(directory, e, name, shortName, sector, off, deleted: false);
                directory.Children.Add(entry);
                Claim(entry, depth);
            }
        }
    }

    private static string ShortName(ReadOnlySpan<byte> e)
    {
        var raw = e.Slice(0, 11).ToArray();
        // A first byte of 0x05 stands for a real 0xE5 character, which would otherwise mean a
        // deleted entry. "README  TXT" gives "README.TXT", and a blank extension gives no dot.
        if (raw[0] == 0x05) raw[0] = 0xE5;
        var baseName = Dos.GetString(raw, 0, 8).TrimEnd(' ');
        var ext = Dos.GetString(raw, 8, 3).TrimEnd(' ');
        return ext.Length > 0 ? baseName + "." + ext : baseName;
    }

    /// <summary>Windows's lower-case flags, NT's NTreserved bits 3 and 4.</summary>
    private static string CaseOf(string shortName, byte nt)
    {
        // Bit 0x08 lower-cases the base and bit 0x10 the extension, so "README.TXT" with 0x18
        // becomes "readme.txt".
        var dot = shortName.IndexOf('.');
        var b = dot < 0 ? shortName : shortName[..dot];
        var x = dot < 0 ? "" : shortName[(dot + 1)..];
        if ((nt & 0x08) != 0) b = b.ToLowerInvariant();
        if ((nt & 0x10) != 0) x = x.ToLowerInvariant();
        return x.Length > 0 ? b + "." + x : b;
    }

    private static string LongNamePart(ReadOnlySpan<byte> e)
    {
        // Five characters in bytes 1-10, six in 14-25, two in 28-31; 0 ends it.
        var chars = new List<char>(13);
        foreach (var (start, count) in new[] { (1, 5), (14, 6), (28, 2) })
            for (var i = 0; i < count; i++) chars.Add((char)BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(start + 2 * i)));
        var end = chars.IndexOf('\0');
        return new string((end < 0 ? chars : chars.Take(end)).ToArray());
    }

    /// <summary>
    ///     A long name's checksum of its short name: rotate right, add each of the
    ///     eleven name bytes.
    /// </summary>
    public static byte ShortNameChecksum(ReadOnlySpan<byte> name11)
    {
        byte sum = 0;
        // The sum is rotated right one bit within eight bits before each byte is added, and the
        // addition wraps modulo 256 through the byte cast.
        foreach (var b in name11) sum = (byte)(((sum & 1) << 7) + (sum >> 1) + b);
        return sum;
    }

    /// <summary>The long name, when the parts belong together; null, with the short one, when they do not.</summary>
    private string? TakeLongName(List<(int, byte, string)> parts, ReadOnlySpan<byte> e, string shortName, DiskEntry directory)
    {
        if (parts.Count == 0) return null;
        // The list is copied and then cleared, so the caller's list is empty whether or not the
        // name is accepted.
        var got = parts.ToList();
        parts.Clear();

        // They read backwards from the short name: top marked 0x40, counting down,
        // each carrying the short name's checksum.
        var sum = ShortNameChecksum(e.Slice(0, 11));
        // In disk order the first part must carry 0x40 and a sequence equal to the part count, and
        // part i must be numbered count − i. Three parts must read 0x43, 2, 1. Each part's
        // checksum, entry byte 13, must match the short name's.
        var ok = (got[0].Item1 & 0x40) != 0 && got.Count == (got[0].Item1 & 0x3F)
            && got.Select((p, i) => (p.Item1 & 0x3F) == got.Count - i).All(x => x)
            && got.All(p => p.Item2 == sum);
        if (!ok)
        {
            Problem(null, (directory.Path.Length > 0 ? directory.Path + "/" : "") + shortName + ": its long name does not belong to it (parts or checksum wrong); the short name is used");
            return null;
        }
        // The parts are stored last part first, so they are reversed before joining.
        return string.Concat(got.AsEnumerable().Reverse().Select(p => p.Item3));
    }

    private void CheckDot(DiskEntry directory, string name, int cluster, int sector)
    {
        // "." must give the directory's own first cluster. ".." must give the parent's, or 0 when
        // the directory has no parent.
        var expected = name == "." ? directory.FirstCluster : directory.Parent?.FirstCluster ?? 0;
        if (cluster != expected)
            Problem(sector, $"{directory.Path}: its \"{name}\" entry gives cluster {cluster}, where it should be {expected}");
    }

    private DiskEntry Entry(DiskEntry directory, ReadOnlySpan<byte> e, string name, string shortName, int sector, int off, bool deleted)
    {
        var attr = e[11];
        var cTime = BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(14));
        var cDate = BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(16));
        var date = DateOf(cDate, cTime);
        // Byte 13 is added in 10 ms units, only from 1 to 199, so the creation time gains up to
        // 1.99 seconds beyond the two-second step; 150 adds 1500 ms.
        if (date is not null && e[13] is > 0 and < 200) date = date.Value.AddMilliseconds(e[13] * 10); // the tenths' hundredth

        // Directories get size 0 whatever their entry holds. Only the low 16 bits of the first
        // cluster are read, at offset 26. The access date comes from offset 18 and has no time.
        return new DiskEntry
        {
            Name = name,
            ShortName = shortName,
            Type = (attr & AttrDirectory) != 0 ? EntryType.Directory : EntryType.File,
            HeaderBlock = sector,
            HeaderOffset = off,
            Parent = directory,
            Size = (attr & AttrDirectory) != 0 ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(e.Slice(28)),
            Protection = attr,
            Fat = true,
            Date = DateOf(BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(24)), BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(22))),
            Created = date,
            Accessed = DateOf(BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(18)), 0) is { } acc ? DateOnly.FromDateTime(acc) : null,
            FirstCluster = BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(26)),
            Deleted = deleted,
            HeaderChecksumOk = true
        };
    }

    /// <summary>1 January 1980 to the end of 2107, in two-second steps.</summary>
    private static DateTime? DateOf(ushort date, ushort time)
    {
        // A zero date means none. The day is bits 0–4, the month bits 5–8, the year bits 9–15
        // counted from 1980, and seconds are stored halved.
        if (date == 0) return null;
        int day = date & 0x1F, month = date >> 5 & 0xF, year = 1980 + (date >> 9);
        var sec = (time & 0x1F) * 2;
        int min = time >> 5 & 0x3F, hour = time >> 11;
        // Impossible values give null, not an exception. Time 0x7BBF decodes to 15:29 with seconds
        // field 31, which is 62 seconds, so it is rejected. A day past the month's length is
        // rejected through DaysInMonth.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) || hour > 23 || min > 59 || sec > 59) return null;
        return new DateTime(year, month, day, hour, min, sec);
    }

    private void Claim(DiskEntry entry, int depth)
    {
        var path = entry.Path;
        // Without a cluster, empty files pass, but directories and files with a size are flagged.
        if (entry.FirstCluster == 0)
        {
            if (entry.IsDirectory) Problem(entry.HeaderBlock, $"{path}: a directory with no cluster");
            else if (entry.Size > 0) Problem(entry.HeaderBlock, $"{path}: {entry.Size:N0} bytes, but no cluster");
            if (entry.Size > 0 || entry.IsDirectory) entry.Problems.Add("no cluster");
            return;
        }

        var (chain, complaint) = Chain(entry.FirstCluster);
        // Even a faulty chain's clusters are claimed, so its sectors are neither lost nor free.
        if (complaint is not null) { entry.Problems.Add(complaint); Problem(entry.HeaderBlock, $"{path}: {complaint}"); }

        var seq = 0;
        foreach (var c in chain)
            foreach (var s in ClusterSectors(c))
            {
                var block = Blocks[s];
                block.Claims.Add(entry);
                // The first claimant owns the sector and sets its kind and sequence number. Later
                // claimants only join Claims, which makes the sector cross-linked. The sequence
                // counts owned sectors only.
                if (block.Claims.Count == 1)
                {
                    block.Owner = entry;
                    block.Kind = entry.IsDirectory ? BlockKind.Directory : BlockKind.Data;
                    block.Sequence = ++seq;
                }
                entry.DataBlocks.Add(s);
            }

        if (entry.IsDirectory)
        {
            // The depth limit stops recursion when a directory's clusters lead back into an
            // ancestor.
            if (depth >= 32) { Problem(entry.HeaderBlock, $"{path}: directories nested deeper than 32; not read further"); return; }
            ReadDirectory(entry, entry.DataBlocks.ToList(), root: false, depth: depth + 1);
            return;
        }

        // This is a ceiling division: 1025 bytes in 1024-byte clusters needs 2. A zero-size file
        // that has a chain therefore counts as too long. A short chain is reported only when the
        // chain itself had no fault.
        var needed = (entry.Size + ClusterBytes - 1) / ClusterBytes;
        if (complaint is null && chain.Count < needed)
        {
            entry.Problems.Add($"its chain is {chain.Count} clusters; its size needs {needed}");
            Problem(entry.HeaderBlock, $"{path}: its chain is {chain.Count} clusters; its size needs {needed}");
        }
        else if (chain.Count > needed)
        {
            entry.Problems.Add($"its chain is {chain.Count} clusters; its size needs {needed}");
            Problem(entry.HeaderBlock, $"{path}: its chain is {chain.Count} clusters; its size needs {needed}");
        }

        // Only the first shared sector is named on the entry.
        foreach (var s in entry.DataBlocks.Where(s => Blocks[s].Claims.Count > 1).Take(1))
            entry.Problems.Add($"sector {s} is claimed by another file too");
    }

    private void Deleted(DiskEntry directory, ReadOnlySpan<byte> e, int sector, int off)
    {
        var shortName = ShortName(e);
        // The first character is shown as '?', since the deletion mark overwrote it.
        var entry = Entry(directory, e, "?" + shortName[1..], "?" + shortName[1..], sector, off, deleted: true);
        DeletedFiles.Add(entry);

        // The freed chain is gone, so the file is assumed to lie in contiguous clusters from its
        // first one. Directories, empty files and entries without a data cluster are not traced.
        if (entry.IsDirectory || entry.FirstCluster < 2 || entry.Size == 0) return;
        var needed = (entry.Size + ClusterBytes - 1) / ClusterBytes;
        var fat = Fats[0];
        for (var c = entry.FirstCluster; c < entry.FirstCluster + needed; c++)
        {
            if (c >= Clusters + 2) { entry.Problems.Add($"it runs past the disk at cluster {c}"); return; }
            var sectors = ClusterSectors(c).ToList();
            // Tracing stops at the first cluster the FAT marks used, that a live entry claims, or
            // whose sectors are neither free nor deleted. A live file read later can still claim
            // these sectors and overwrite their kind.
            if (fat[c] != 0 || sectors.Any(s => Blocks[s].Claims.Count > 0 || Blocks[s].Kind is not (BlockKind.Deleted or BlockKind.Free)))
            {   // the space's been reused: stop at the last cluster that still is this file's
                entry.Problems.Add($"cluster {c} is in use again: read as far as cluster {c - 1}");
                return;
            }
            foreach (var s in sectors)
            {
                Blocks[s].Kind = BlockKind.Deleted;
                entry.DataBlocks.Add(s);
                // An earlier deleted file keeps ownership. The sequence is 1-based, taken after
                // the sector is added.
                if (Blocks[s].Owner is null) { Blocks[s].Owner = entry; Blocks[s].Sequence = entry.DataBlocks.Count; }
            }
        }
    }

    // ===== what the rest needs =================================================

    public override byte[] ReadFile(DiskEntry e)
    {
        // The length is capped by both the size and the sectors collected, so a partly traced
        // deleted file comes back short. For a size of 1300 bytes, the reads are 512, 512 and 276
        // bytes.
        var want = (int)Math.Min(e.Size, e.DataBlocks.Count * 512L);
        var data = new byte[want];
        for (var i = 0; (long)i * SectorSize < want; i++)
        {
            var n = (int)Math.Min(512, want - (long)i * SectorSize);
            var sector = disk.Block(e.DataBlocks[i]);
            sector[..n].CopyTo(data.AsSpan(i * SectorSize));
        }
        return data;
    }

    public int? ClusterOf(int block)
    {
        if (!HasFileSystem || block < Boot!.FirstDataSector || block >= Boot.FirstDataSector + Clusters * Boot.SectorsPerCluster)
            return null;
        // This inverts the cluster-to-sector layout. With two sectors per cluster, data sector 5
        // gives 5 / 2 + 2 = 4. Blocks outside the data area give null.
        return (block - Boot.FirstDataSector) / Boot.SectorsPerCluster + 2;
    }

    /// <summary>The first FAT's entry for a cluster, in words.</summary>
    public string FatEntryText(int cluster)
    {
        // A dash is returned when no FAT was read or the cluster is past the table.
        if (Fats.Count == 0 || cluster >= Fats[0].Length) return "–";
        var v = Fats[0][cluster];
        return v switch
        {
            0 => "free",
            0xFF7 => "bad",
            >= 0xFF8 => "end of chain",
            1 => "1, not a cluster",
            _ => $"next cluster {v}"
        };
    }

    /// <summary>
    ///     The machine the disk was made for: an Atari ST, a PC, or either.
    /// </summary>
    public string MadeFor =>
        IsAtari ? "Atari ST"
        : Boot is { HasBootMark: true, HasPcJump: true } ? "PC"
        : "PC or Atari ST";

    /// <summary>The volume serial the boot sector keeps, as XXXX-XXXX.</summary>
    public string? SerialText => Boot?.Serial is { } s ? $"{s >> 16:X4}-{s & 0xFFFF:X4}" : null;

    /// <summary>The attribute bits a directory entry has, in words, or none.</summary>
    public static string AttributeWords(uint attr)
    {
        // Only these four bits are named, so the volume and directory bits never appear. For
        // example, 0x21 gives "read-only, archive".
        var words = new List<string>();
        if ((attr & 0x01) != 0) words.Add("read-only");
        if ((attr & 0x02) != 0) words.Add("hidden");
        if ((attr & 0x04) != 0) words.Add("system");
        if ((attr & 0x20) != 0) words.Add("archive");
        return words.Count > 0 ? string.Join(", ", words) : "none";
    }
}
