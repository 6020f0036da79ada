using System.Text;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// The shared file system of 1541, 1571 and 1581 disks. What makes the three different is `CommodoreDrive`: their sizes, the
/// track the directory is on, how many sectors each track has, and where the BAM is kept.
/// </summary>
public sealed class CbmVolume : DiskVolume
{
    /// <summary>
    /// Each sector begins with a two-byte link to the next one, so only 254 of its 256 bytes carry
    /// a file's data.
    /// </summary>
    public const int SectorBytes = 256;
    public const int DataBytes = 254;
    /// <summary>
    /// A 256-byte directory sector holds eight 32-byte entries.
    /// </summary>
    private const int EntryBytes = 32;

    /// <summary>
    /// Every track is a cylinder on head 0, so a double-sided 1571's tracks 36 to 70 are cylinders
    /// 35 to 69 of the same geometry.
    /// </summary>
    private readonly DiskGeometry g;
    public CommodoreDrive Drive { get; }
    public int DirectoryTrack { get; }
    public int Tracks { get; }
    public int HeaderBlock { get; }
    public bool HeaderReadable { get; }
    public byte[] Header { get; }

    /// <summary>True when the header and every BAM sector read.</summary>
    public bool BamReadable { get; private set; }
    public byte DosVersion { get; private set; }
    public (int t, int s) DirectoryLink { get; private set; }
    /// <summary>The DOS extension whose BAM covers tracks 36 to 40, when one is recognised.</summary>
    public string? ExtendedBam { get; private set; }
    /// <summary>The number of tracks the BAM covers.</summary>
    public int BamTracks { get; private set; }
    public bool DoubleSided { get; private set; }

    /// <summary>Set when the header carries the GEOS format signature; the block is the border sector holding GEOS's border files.</summary>
    public string? GeosSignature { get; private set; }
    public int? GeosBorderBlock { get; private set; }
    public bool IsGeos => GeosSignature != null;

    /// <summary>
    /// The header alone on a 1541 and a single-sided 1571, with 53/0 added when double-sided, and
    /// 40/1 and 40/2 on a 1581.
    /// </summary>
    public IReadOnlyList<int> BamBlocks { get; private set; } = [];
    public string DosType { get; private set; } = "";
    /// <summary>The disk's two ID bytes, as the header keeps them.</summary>
    public byte[] IdBytes { get; private set; } = [];
    public string ScreenName { get; private set; } = "";
    /// <summary>Tracks whose BAM free count differs from their bitmap: track, the count, the sectors the bitmap marks free.</summary>
    public IReadOnlyList<(int track, int bam, int bitmap)> CountMismatches { get; private set; } = [];
    public int BlocksFree { get; private set; }
    public int ExtendedBlocksFree { get; private set; }
    /// <summary>Sectors in use by a file or by DOS that the BAM marks free.</summary>
    public IReadOnlyList<int> UsedMarkedFree { get; private set; } = [];
    /// <summary>
    /// Empty until the root directory has been read, and cut short where its chain broke off.
    /// </summary>
    public IReadOnlyList<int> DirectoryChain => DirectoryChainOf(Root);
    /// <summary>The role each sector plays in the file system.</summary>
    public CbmRole[] Roles { get; }
    /// <summary>
    /// Kept apart from the root's children, and never searched for deleted entries.
    /// </summary>
    public List<DiskEntry> BorderFiles { get; } = [];
    public IReadOnlyCollection<CbmSubdirectory> Subdirectories => subdirectories.Values;

    private readonly Dictionary<DiskEntry, CbmFile> files = [];
    private readonly Dictionary<DiskEntry, List<int>> chains = [];
    private readonly Dictionary<DiskEntry, CbmSubdirectory> subdirectories = [];
    /// <summary>
    /// A record's index and the bytes its last sector holds, kept only for records whose chain
    /// ended whole.
    /// </summary>
    private readonly Dictionary<(DiskEntry, int), int> recordLast = [];

    /// <summary>
    /// The sector interleave DOS uses when it lays out a file's chain on this drive.
    /// </summary>
    public int Interleave => Drive switch
    {
        CommodoreDrive.C1571 => DoubleSided ? 6 : 10,
        CommodoreDrive.C1581 => 1,
        _ => 10,
    };
    /// <summary>
    /// The sector the allocator aims at after the given one on the same track: an interleave on, and one back once it wraps
    /// past the track's end.
    /// </summary>
    public static int NextAimedAt(int track, int sector) => NextAimedAt(Cbm1541.SectorsOn(track), sector, interleave: 10);
    /// <summary>
    /// With 21 sectors and an interleave of 10, sector 5 aims at 15, and sector 15 wraps to 25 - 21
    /// = 4, one back to 3. A wrap that lands exactly on 0 stays at 0.
    /// </summary>
    public static int NextAimedAt(int sectors, int sector, int interleave)
    {
        var next = sector + interleave;
        if (next < sectors)
            return next;
        next -= sectors;
        return next == 0 ? 0 : next - 1;
    }

    /// <summary>
    /// True when the header reads or the directory chain yields at least one sector.
    /// </summary>
    public override bool HasFileSystem => HeaderReadable || DirectoryChain.Count > 0;

    /// <summary>
    /// For example "CBM DOS, SpeedDOS 40 tracks, GEOS".
    /// </summary>
    public override string FileSystemName => HasFileSystem
        ? "CBM DOS" + (ExtendedBam == null ? "" : ", " + ExtendedBam + " 40 tracks") + (IsGeos ? ", GEOS" : "")
        : $"CBM DOS: track {DirectoryTrack} does not read";

    /// <summary>The free blocks of a sub-directory's partition; for any other directory the disk's own, as `BlocksFree`.</summary>
    public int BlocksFreeIn(DiskEntry directory) => SubdirectoryOf(directory)?.BlocksFree ?? BlocksFree;
    /// <summary>
    /// BlocksFree leaves out the directory track and a 1541's tracks 36 to 40; this adds those
    /// extended tracks back.
    /// </summary>
    public override int FreeBlocks => BlocksFree + ExtendedBlocksFree;
    /// <summary>
    /// A sector whose track the BAM does not cover, or whose BAM did not read, has no bitmap state
    /// and counts as neither used nor free.
    /// </summary>
    public override int UsedBlocks => Enumerable.Range(0, Blocks.Length).Count(b => Blocks[b].BitmapFree == false);

    public CbmFile? FileOf(DiskEntry e) => files.GetValueOrDefault(e);
    public IReadOnlyList<int> DirectoryChainOf(DiskEntry directory) => chains.GetValueOrDefault(directory) ?? [];
    public CbmSubdirectory? SubdirectoryOf(DiskEntry e) => subdirectories.GetValueOrDefault(e);

    /// <summary>The disk's ID as text.</summary>
    public string IdText => Cbm1541.IdText(IdBytes);
    public string ScreenIdText => Cbm1541.ScreenIdText(IdBytes);

    private CbmVolume(DiskImage disk) : base(disk)
    {
        g = disk.Geometry;
        // An image that names no Commodore drive is read as a 1541.
        Drive = disk.Commodore == CommodoreDrive.None ? CommodoreDrive.C1541 : disk.Commodore;
        DirectoryTrack = CbmDrives.DirectoryTrack(Drive);
        Tracks = g.Cylinders;
        Roles = new CbmRole[Blocks.Length];
        // Too few tracks to hold the directory track: HeaderBlock stays 0, the header is
        // unreadable and Header is left unset. Run stops at the same test.
        if (Tracks < DirectoryTrack)
            return;
        HeaderBlock = Block(DirectoryTrack, 0);
        HeaderReadable = Readable(HeaderBlock);
        if (HeaderReadable)
            Header = disk.Block(HeaderBlock).ToArray();
    }

    /// <summary>
    /// The constructor is private, so every volume is built here and fully read before it is
    /// returned.
    /// </summary>
    public static CbmVolume Analyse(DiskImage disk)
    {
        var v = new CbmVolume(disk);
        v.Run();
        return v;
    }

    /// <summary>True when a track and sector name a sector of this disk.</summary>
    public bool Holds(int t, int s) => t >= 1 && t <= Tracks && s >= 0 && s < CbmDrives.SectorsOn(Drive, t);
    public int Block(int t, int s) => g.Block(t - 1, 0, s);
    public (int t, int s) TrackSector(int block) { var p = g.Position(block); return (p.cylinder + 1, p.sector); }
    public string Ts(int block) { var (t, s) = TrackSector(block); return $"{t}/{s}"; }

    /// <summary>False for sectors the image does not hold, and for those it holds but could not read.</summary>
    public bool Readable(int block) => block < disk.Sectors.Count
        && disk.Sectors[block].State is SectorState.Good or SectorState.Unchecked or SectorState.Unstable;

    private string Unreadable(int block)
    {
        // A DOS error kept in the image is reported ahead of the sector's state.
        var s = disk.Sectors[block];
        if (s.DosError is { } e)
            return $"DOS error {e}, {Cbm1541.ErrorText(e)}";
        return s.State == SectorState.NotInImage ? "not in the image" : "does not read";
    }

    public (int track, int sector) Link(int block)
    {
        // A zero track ends a chain, and the second byte then gives the offset of the last byte in
        // use.
        var b = disk.Block(block);
        return (b[0], b[1]);
    }

    private void Run()
    {
        // Everything starts outside the file system; ReadBam turns the tracks its BAM covers into
        // Free or Unknown.
        foreach (var b in Blocks)
            b.Kind = BlockKind.OutsideFileSystem;
        if (Tracks < DirectoryTrack)
            return;
        // The header must come first: ReadBam depends on the double-sided flag and the
        // extended-BAM kind it finds.
        ReadHeader();
        // The disk's bitmap must be known before the directory, since a sub-directory checks its
        // sectors against it and then replaces it with its own.
        ReadBam();
        if (HeaderReadable && DirectoryLink != FirstDirectorySector)
            Problem(HeaderBlock, $"the {HeaderWord} gives the directory as starting at {DirectoryLink.t}/{DirectoryLink.s}; " +
                $"CBM DOS starts at {FirstDirectorySector.t}/{FirstDirectorySector.sector}");
        // The directory is read from where DOS starts it, whether or not the header agrees
        ReadDirectory(Root, FirstDirectorySector.t, FirstDirectorySector.sector);
        if (!HasFileSystem)
        {
            // Without a file system there is nothing to tell the sectors apart by
            foreach (var b in Blocks)
                b.Kind = BlockKind.Unknown;
            return;
        }
        if (GeosBorderBlock is { } border)
            ReadBorder(border);
        // Deleted files are followed after the live ones, so that sectors taken into use again are known
        foreach (var (e, f) in DeletedFiles.Select(d => (d, files[d])).ToList())
            FollowDeleted(e, f);
        // Only after every file has claimed its sectors, or claimed sectors would be taken as
        // orphans.
        CheckBam();
        var crossed = CrossLinkedBlocks.Count();
        if (crossed > 0)
            Problem(CrossLinkedBlocks.First(), $"{crossed} sector{(crossed == 1 ? " is" : "s are")} claimed by more than one file");
    }

    // The directory starts at track 18 sector 1 on a 1541 and a 1571, and at 40 sector 3 on a 1581
    private (int t, int sector) FirstDirectorySector => (DirectoryTrack, Drive == CommodoreDrive.C1581 ? 3 : 1);

    // The header sector holds the BAM on the 1541 and the 1571; the 1581 keeps its BAM in sectors of its own
    private string HeaderWord => Drive == CommodoreDrive.C1581 ? "header" : "BAM";
    /// <summary>
    /// Compared only on the 1571 and the 1581; a 1541 has its own rule below.
    /// </summary>
    private byte OwnDosVersion => Drive == CommodoreDrive.C1581 ? (byte)0x44 : (byte)0x41;

    private void ReadHeader()
    {
        var is81 = Drive == CommodoreDrive.C1581;
        Roles[HeaderBlock] = is81 ? CbmRole.Header : CbmRole.Bam;
        Blocks[HeaderBlock].Kind = is81 ? BlockKind.Root : BlockKind.Bitmap;
        if (!HeaderReadable)
        {
            Problem(HeaderBlock, $"the {HeaderWord}, track {DirectoryTrack} sector 0, does not read: {Unreadable(HeaderBlock)}");
            return;
        }
        // Never null here, since the header read.
        var b = Header!;
        DosVersion = b[2];
        DirectoryLink = (b[0], b[1]);
        // A 40-track 1541 header with this signature at $B9 moves the disk name from $90 to $A4.
        var sigAt = Drive == CommodoreDrive.C1541 && Tracks >= 40 && b[0xB9] == '2' && b[0xBA] == 0x50;
        // The disk name's offset, from which the DOS type (+21) and the ID (+18) follow: $04, $A4
        // or $90.
        var name = is81 ? 4 : sigAt ? 164 : 144;

        DosType = Petscii.ToUnicode(b.AsSpan(name + 21, 2));
        if (Drive == CommodoreDrive.C1541 && Tracks >= 40)
        {
            // Only the first match counts: the signature, then SpeedDOS's table at $C0, then
            // DolphinDOS's at $AC.
            if (sigAt)
                ExtendedBam = "PrologicDOS";
            else if (ExtensionAt(b, 192))
                ExtendedBam = "SpeedDOS";
            else if (ExtensionAt(b, 0xAC) && !b.AsSpan(173, 11).SequenceEqual("GEOS format"u8))
                ExtendedBam = "DolphinDOS"; // GEOS's border string starts 47 45 4F 53 20 66 6F 72 6D 61 74 right where the table is
        }
        // Bit 7 of byte 3 marks a double-sided 1571 disk.
        DoubleSided = Drive == CommodoreDrive.C1571 && (b[3] & 0x80) != 0;
        Name = Petscii.ToUnicode(Petscii.Unpadded(b.AsSpan(name, 16)));
        ScreenName = Petscii.ToScreen(Petscii.Unpadded(b.AsSpan(name, 16)), true);
        // At $A2 on a 1541 or 1571 and at $16 on a 1581.
        IdBytes = b.AsSpan(name + 18, 2).ToArray();
        if (b.AsSpan(173, 11).SequenceEqual("GEOS format"u8))
        {
            // The signature ends at the first zero byte
            var end = b.AsSpan(173, 16).IndexOf((byte)0);
            // All 16 bytes are taken when none of them is zero.
            GeosSignature = System.Text.Encoding.ASCII.GetString(b, 173, end < 0 ? 16 : end);
            // Bytes $AB and $AC give the border sector; when it is not on the disk, no border is
            // read.
            GeosBorderBlock = Holds(b[171], b[172]) ? Block(b[171], b[172]) : null;
            if (GeosBorderBlock == null)
                Problem(HeaderBlock, $"the GEOS border sector, {b[171]}/{b[172]}, is not on the disk");
            // GEOS keeps the disk's name in ASCII
            Name = Petscii.FromAscii(Petscii.Unpadded(b.AsSpan(name, 16)));
            ScreenName = Name;
        }
        // A 1541 accepts 0 or 41, and a disk with the PrologicDOS signature also 50.
        if (Drive == CommodoreDrive.C1541 && DosVersion is not (0 or 0x41) && !(sigAt && DosVersion == 0x50))
            Problem(HeaderBlock, $"the DOS version byte is {DosVersion:X2}, not 41: a 1541 refuses to write to the disk (DOS error 73)");
        else if (Drive != CommodoreDrive.C1541 && DosVersion != OwnDosVersion)
            Problem(HeaderBlock, $"the DOS version byte is {DosVersion:X2}, not {OwnDosVersion:X2} as the {(Drive == CommodoreDrive.C1581 ? "1581" : "1571")} writes it");
    }

    private void ReadBam()
    {
        var bam = new List<int>();
        if (Drive == CommodoreDrive.C1581)
            bam.AddRange([Block(40, 1), Block(40, 2)]);
        else
        {
            // The 1541 and the 1571 keep their BAM in the header sector, and a double-sided 1571
            // keeps the second side's bitmaps at 53/0.
            bam.Add(HeaderBlock);
            if (DoubleSided)
                bam.Add(Block(53, 0));
        }
        BamBlocks = bam;
        foreach (var b in bam)
        {
            Roles[b] = CbmRole.Bam;
            Blocks[b].Kind = BlockKind.Bitmap;
            // The header's own failure is already reported by ReadHeader.
            if (b != HeaderBlock && !Readable(b))
                Problem(b, $"the BAM, {Ts(b)}, does not read: {Unreadable(b)}");
        }
        if (DoubleSided)                // the rest of track 53 is kept for the BAM
            for (var s = 1; s < CbmDrives.SectorsOn(Drive, 53); s++)
            {
                Roles[Block(53, s)] = CbmRole.Reserved;
                Blocks[Block(53, s)].Kind = BlockKind.Bitmap;
            }
        // Tested before the early return, so an unreadable header leaves BamReadable false and
        // BamTracks 0.
        BamReadable = HeaderReadable && bam.All(Readable);
        if (!HeaderReadable)
            return;
        // The 1581's two BAM sectors carry a link, a signature and the disk ID of their own
        if (Drive == CommodoreDrive.C1581)
        {
            var id = IdBytes;
            CheckBamSectors(bam[0], bam[1], id);
        }
        // How many tracks the BAM covers, then each track's free count against how many of its sectors its bitmap marks free
        BamTracks = Drive switch
        {
            CommodoreDrive.C1571 => DoubleSided ? 70 : 35,
            CommodoreDrive.C1581 => 80,
            _ => ExtendedBam == null ? 35 : 40,
        };
        var mismatches = new List<(int track, int bam, int bitmap)>();
        // Tracks beyond the image, or beyond what the BAM covers, keep no bitmap state and stay
        // outside the file system.
        for (var t = 1; t <= Math.Min(BamTracks, Tracks); t++)
        {
            var (sectorBlock, entry, bitmapBlock, span) = BamEntry(t);
            if (!Readable(sectorBlock) || !Readable(bitmapBlock))
            {
                // A track whose BAM does not read is left unknown
                for (var s = 0; s < CbmDrives.SectorsOn(Drive, t); s++)
                    if (Blocks[Block(t, s)].Kind == BlockKind.OutsideFileSystem)
                Blocks[Block(t, s)].Kind = BlockKind.Unknown;
                continue;
            }
            var bamBytes = disk.Block(sectorBlock).ToArray();
            // When the count and the bitmap share a sector, it is read only once.
            var mapBytes = sectorBlock == bitmapBlock ? bamBytes : disk.Block(bitmapBlock).ToArray();
            int bamCount = bamBytes[entry], bitmapFree = 0;
            var sectorsOnTrack = CbmDrives.SectorsOn(Drive, t);
            for (var s = 0; s < sectorsOnTrack; s++)
            {
                // One bit per sector, lowest bit first, set when free: sector 10 is bit 2 of the
                // second bitmap byte.
                var free = (mapBytes[span + s / 8] >> (s % 8) & 1) != 0;
                if (free)
                    bitmapFree++;
                Blocks[Block(t, s)].BitmapFree = free;
                // Only sectors not yet given a kind become Free; the BAM, header and track 53
                // sectors keep theirs.
                if (Blocks[Block(t, s)].Kind == BlockKind.OutsideFileSystem)
                    Blocks[Block(t, s)].Kind = BlockKind.Free;
            }
            if (bamCount != bitmapFree)
                mismatches.Add((t, bamCount, bitmapFree));
            // On a 1541, tracks 1 to 35 other than the directory track count as free, and 36 to 40
            // are kept apart. On the 1571 and the 1581 only the directory track, and on a 1571
            // track 53, are left out.
            if (Drive == CommodoreDrive.C1541)
            {
                if (t <= 35 && t != DirectoryTrack) BlocksFree += bamCount;
                if (t > 35) ExtendedBlocksFree += bamCount;
            }
            else if (t != DirectoryTrack)
            {
                // Track 53 of a 1571 holds the second side's BAM and is not counted
                if (Drive != CommodoreDrive.C1571 || t != 53)
                    BlocksFree += bamCount;
            }
        }
        CountMismatches = mismatches;
        // The problem is put on the bitmap sector of the first track that differs, listing at most
        // eight tracks.
        if (mismatches.Count == 1)
            Problem(BamOf(mismatches[0].track), $"the BAM gives track {mismatches[0].track} {mismatches[0].bam} free sectors; its bitmap marks {mismatches[0].bitmap} free");
        else if (mismatches.Count > 1)
            Problem(BamOf(mismatches[0].track), $"the BAM's free count differs from its bitmap on {mismatches.Count} tracks: " +
                string.Join(", ", mismatches.Take(8).Select(m => $"{m.track} ({m.bam}, bitmap {m.bitmap})")) + (mismatches.Count > 8 ? " …" : ""));
    }

    // Where the BAM keeps a track's free count and its bitmap: the sector and offset of each
    private (int sectorBlock, int entry, int bitmapBlock, int span) BamEntry(int t)
    {
        if (Drive == CommodoreDrive.C1581)
        {
            // Six bytes per track from $10, tracks 1 to 40 in 40/1 and 41 to 80 in 40/2: a count,
            // then five bitmap bytes. Track 3 is at $1C, track 41 at $10 of 40/2.
            var b = Block(40, t <= 40 ? 1 : 2);
            var span = 16 + ((t - 1) % 40) * 6;
            return (b, span, b, span + 1);
        }
        // Track 36's count is at $DD and track 70's at $FF; the bitmaps take three bytes per track
        // from $00 of 53/0.
        if (Drive == CommodoreDrive.C1571 && t > 35)
            return (HeaderBlock, 0xDD + t - 36, Block(53, 0), (t - 36) * 3); // the count in the header, the bitmap on 53/0
        // Four bytes per track from $04, a count then three bitmap bytes: track 18 is at $48.
        var i = EntryOf(t);
        return (HeaderBlock, i, HeaderBlock, i + 1);
    }

    private int BamOf(int track) => BamEntry(track).bitmapBlock;
    // The entry of a track's four bytes, which differs between the 1541 and its extensions
    private int EntryOf(int track)
    {
        if (track <= 35) return 4 + (track - 1) * 4;
        // The table of tracks 36 to 40; anything else recognised is PrologicDOS at $90. Track 40
        // sits 16 bytes past the base.
        var at = ExtendedBam switch { "SpeedDOS" => 192, "DolphinDOS" => 0xAC, _ => 144 };
        return at + (track - 36) * 4;
    }

    // Five four-byte entries whose free counts match their bitmaps, at least one of them not empty
    private static bool ExtensionAt(byte[] b, int at)
    {
        var any = false;
        for (var t = 0; t < 5; t++)
        {
            var i = at + t * 4;
            var free = 0;
            // Five tracks of 17 sectors each, so only 17 bits of each entry's three bitmap bytes
            // are counted.
            for (var s = 0; s < 17; s++)
                free += b[i + 1 + s / 8] >> (s % 8) & 1;
            if (b[i] != free || b[i] > 17)
                return false;
            // An area of zeros would pass every count, so at least one entry must hold something
            // for the table to be recognised.
            any |= b[i] != 0 || b[i + 1] != 0 || b[i + 2] != 0 || b[i + 3] != 0;
        }
        return any;
    }

    // A 1581's two BAM sectors: the first links to the second, which ends the chain; both hold 44 BB at $02 and the disk ID
    // at $04. A partition's are checked the same way under its own name
    private void CheckBamSectors(int first, int second, byte[] id, DiskEntry? whose = null)
    {
        var of = whose == null ? "the BAM" : $"\"{whose.Name}\"'s BAM";
        var shownOf = whose == null ? of : $"\"{whose.Shown}\"'s BAM";
        void Fault(int block, string text) => Problem(block, $"{of}: " + text, $"{shownOf}: " + text);
        for (var i = 0; i < 2; i++)
        {
            var block = i == 0 ? first : second;
            if (!Readable(block))
                continue;
            var b = disk.Block(block);
            // The second sector must end its chain with 00 FF.
            var (t, s) = i == 0 ? TrackSector(second) : (0, 255);
            if (b[0] != t || b[1] != s)
                Fault(block, $"{Ts(block)} links to {b[0]}/{b[1]}; the 1581 writes {t}/{s}");
            if (b[2] != 0x44 || b[3] != 0xBB)
                Fault(block, $"{Ts(block)} holds {b[2]:X2} {b[3]:X2} at $02; the 1581 writes 44 BB");
            if (!b.Slice(4, 2).SequenceEqual(id))
                Fault(block, $"{Ts(block)} gives the disk ID as {Cbm1541.IdText(b.Slice(4, 2))}; the header gives {Cbm1541.IdText(id)}");
        }
    }

    private void ReadDirectory(DiskEntry dir, int t, int s)
    {
        var chain = new List<int>();
        // The chain is registered before it is followed, so a broken directory keeps the sectors
        // read so far.
        chains[dir] = chain;
        var sub = subdirectories.GetValueOrDefault(dir);
        var of = ReferenceEquals(dir, Root) ? "the directory" : $"\"{dir.Name}\"'s directory";
        var shownOf = ReferenceEquals(dir, Root) ? of : $"\"{dir.Shown}\"'s directory";
        void Fault(int? block, string text) => Problem(block, $"{of}: " + text, $"{shownOf}: " + text);
        do
        {
            // The first sector that is not on the disk has no previous one to blame, so the
            // problem is put on none.
            if (!Holds(t, s))
            {
                Fault(chain.Count > 0 ? chain[^1] : null, $"its chain points to {t}/{s}, which is not on the disk");
                return;
            }
            var block = Block(t, s);
            if (chain.Contains(block))
            {
                Fault(chain[^1], $"its chain loops back to {t}/{s}");
                return;
            }
            // A sub-directory's chain must stay inside its own partition.
            if (sub != null && !sub.Holds(block))
            {
                Fault(chain.Count > 0 ? chain[^1] : null, $"its chain runs out of its partition to {t}/{s}");
                return;
            }
            // An unreadable sector is reported but never added to the chain or marked as
            // directory.
            if (!Readable(block))
            {
                Fault(block, $"sector {t}/{s} does not read: {Unreadable(block)}");
                return;
            }
            chain.Add(block);
            Roles[block] = CbmRole.Directory;
            Blocks[block].Kind = BlockKind.Directory;
            Blocks[block].Owner = dir;
            Blocks[block].Sequence = chain.Count;
            // Only directory sectors yield deleted entries. The loop ends on a zero track,
            // whatever the second link byte holds.
            ReadEntries(block, dir, dir.Children, deleted: true);
            (t, s) = Link(block);
        }
        while (t != 0);
    }

    private void ReadBorder(int border)
    {
        // The border sector is marked as the directory's even when it does not read.
        Roles[border] = CbmRole.GeosBorder;
        Blocks[border].Kind = BlockKind.Directory;
        Blocks[border].Owner = Root;
        if (!Readable(border))
        {
            Problem(border, $"the GEOS border sector, {Ts(border)}, does not read: {Unreadable(border)}");
            return;
        }
        // The border's empty entries are not taken as deleted files.
        ReadEntries(border, Root, BorderFiles, deleted: false);
    }

    // A CBM-format block: eight 32-byte entries, the first two bytes of the block being the link to the next
    private void ReadEntries(int block, DiskEntry parent, List<DiskEntry> into, bool deleted)
    {
        var b = disk.Block(block).ToArray();
        for (var i = 0; i < SectorBytes; i += EntryBytes)
        {
            // Entry 0 shares bytes 0 and 1 with the sector's link, so every entry is read from its
            // type byte at 2 on.
            var e = b.AsSpan(i, EntryBytes);
            if (e[2] == 0)
            {
                // An entry whose type is zero but which still holds anything is a deleted file
                if (deleted && e[2..].IndexOfAnyExcept((byte)0) >= 0)
                    DeletedFiles.Add(Entry(e, block, i, isDeleted: true, parent));
                continue;
            }
            var entry = Entry(e, block, i, isDeleted: false, parent);
            into.Add(entry);
            // Entry has just filed the entry's CbmFile under it.
            Claim(entry, files[entry]);
        }
    }

    private DiskEntry Entry(ReadOnlySpan<byte> e, int block, int off, bool isDeleted, DiskEntry parent)
    {
        // Bytes 5 to 20 hold the name; 21 and 22 the side sector, or the GEOS info block; 23 the
        // record length, or the GEOS structure; 24 the GEOS type; 25 to 29 the GEOS date.
        var name = e[5..21].ToArray();
        // Only on a disk with the GEOS signature, and only when the GEOS type byte is not zero.
        var geos = IsGeos && e[24] != 0;
        var info = geos && Holds(e[21], e[22]) ? Block(e[21], e[22]) : (int?)null;
        // Little-endian: 2C 01 gives 300 blocks.
        int vlirBytesBlocks = e[30] | (e[31] << 8);
        var f = new CbmFile
        {
            TypeByte = e[2], NameBytes = name, FirstTrack = e[3], FirstSector = e[4], DirectoryBlocks = vlirBytesBlocks,
            SideTrack = e[21], SideSector = e[22], RecordLength = e[23],
            GeosInfoBlock = info, GeosStructure = geos ? e[23] : (byte)0, GeosType = geos ? e[24] : (byte)0,
            Drive = Drive,
        };
        // A live partition entry is a directory when its area holds a sub-directory's header and BAM
        var sub = !isDeleted && f.IsPartition && !geos && IsSubdirectory(f.FirstTrack, f.FirstSector, vlirBytesBlocks);
        var entry = new DiskEntry
        {
            Name = geos ? Petscii.FromAscii(Petscii.Unpadded(name)) : Petscii.ToUnicode(Petscii.Unpadded(name)),
            ScreenName = geos ? null : Petscii.ToScreen(Petscii.Unpadded(name), true),
            Type = sub ? EntryType.Directory : EntryType.File,
            HeaderBlock = block, HeaderOffset = off, Parent = parent, Protection = e[2],
            Date = geos ? GeosDate(e[25], e[26], e[27], e[28], e[29]) : null,
            Deleted = isDeleted, Cbm = true, CbmDrive = Drive,
            HeaderChecksumOk = true, // there is no header checksum
        };
        // Every entry gets a CbmFile, deleted ones included.
        files[entry] = f;
        if (geos && info == null)
            entry.Problems.Add($"its GEOS info block, {e[21]}/{e[22]}, is not on the disk");
        return entry;
    }

    // A partition holds a sub-directory when it covers at least three whole tracks off the directory track
    private bool IsSubdirectory(int t, int s, int sectors)
    {
        // The area must start at sector 0, run in whole 40-sector tracks, and cover at least 120
        // sectors, three tracks.
        if (s != 0 || sectors < 120 || sectors % 40 != 0 || !Holds(t, 0))
            return false;
        // Starting at track 41 with 120 sectors, the last track is 43.
        var last = t + sectors / 40 - 1;
        // An area that starts at or before the directory track and reaches it is refused.
        if (last > Tracks || (t <= DirectoryTrack && last >= DirectoryTrack))
            return false;
        // Its header sector and its first BAM sector must carry the 1581's signature bytes
        var header = Block(t, 0); var bam = Block(t, 1);
        // The header is tested before the BAM, so neither is read unless it read.
        return Readable(header) && Readable(bam) && disk.Block(header)[2] == 0x44 && disk.Block(bam)[2] == 0x44 && disk.Block(bam)[3] == 0xBB;
    }

    // A GEOS date keeps its year as years since 1900; bytes that make no valid date give none
    private static DateTime? GeosDate(byte year, byte month, byte day, byte hour, byte minute)
    {
        // Year byte 99 gives 1999 and 120 gives 2020, up to 2155.
        var y = 1900 + year;
        // Day is checked against the month, so 29 February passes only in a leap year.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(y, month) || hour > 23 || minute > 59)
            return null;
        return new DateTime(y, month, day, hour, minute, 0);
    }

    // Follows a sector chain from its first sector: its sectors, the bytes the last one holds, and why it broke off if it did
    private (List<int> chain, int lastBytes, string? problem) Chain(int t, int s)
    {
        var chain = new List<int>();
        var seen = new HashSet<int>();
        while (true)
        {
            if (!Holds(t, s))
                return (chain, 0, chain.Count == 0 ? $"it starts at {t}/{s}, which is not on the disk" : $"its chain points to {t}/{s}, which is not on the disk");
            var block = Block(t, s);
            if (!seen.Add(block))
                return (chain, 0, $"its chain loops back to {t}/{s}");
            // An unreadable sector is kept in the chain, so it is still claimed, but the chain
            // ends there.
            chain.Add(block);
            if (!Readable(block))
                return (chain, 0, $"{t}/{s}, its sector {chain.Count}, does not read: {Unreadable(block)}");
            var (nt, ns) = Link(block);
            // The second link byte is the offset of the last byte in use: 255 leaves 254 data
            // bytes, 1 leaves none, and 0 is held at 0.
            if (nt == 0)
                return (chain, Math.Max(0, ns - 1), null);
            (t, s) = (nt, ns);
        }
    }

    // The sectors DOS keeps track of outside any file: files claim them rather than taking them over
    private static bool DosOwn(CbmRole role) => role is CbmRole.Directory or CbmRole.Bam or CbmRole.Header or CbmRole.Reserved or CbmRole.GeosBorder;

    private void Claim(DiskEntry entry, CbmFile f)
    {
        var where = $"\"{entry.Name}\"";
        var shown = $"\"{entry.Shown}\"";
        void Fault(string text)
        {
            entry.Problems.Add(text);
            Problem(entry.HeaderBlock, $"{where}: " + text, $"{shown}: " + text);
        }
        if (f.IsPartition)
        {
            // A partition's sectors run on from its first one and are not chained
            ClaimPartition(entry, f, Fault);
            return;
        }
        var blocks = 0;
        // The info block counts towards the file's blocks, but it is neither a data nor an
        // extension block.
        if (f.GeosInfoBlock is { } info)
        {
            Take(entry, info, CbmRole.GeosInfo, BlockKind.FileHeader);
            blocks++;
            // A GEOS info block begins 00 FF
            if (!Readable(info))
                Fault($"its GEOS info block, {Ts(info)}, does not read: {Unreadable(info)}");
            else if (disk.Block(info)[0] != 0 || disk.Block(info)[1] != 0xFF)
                Fault($"its GEOS info block, {Ts(info)}, does not start 00 FF");
        }
        if (f.IsVlir)
        {
            blocks += ClaimVlir(entry, f, Fault);
            // A VLIR file's count is checked even when a record's chain broke off.
            f.ChainBlocks = blocks;
            entry.Size = ReadFile(entry).Length;
            CheckCount(entry, f, Fault);
            return;
        }
        // A first sector of 0 means no chain, so only the info block, if any, is counted.
        if (f.FirstTrack == 0)   // a file of zero blocks
        {
            if (f.DirectoryBlocks > 0)
                Fault($"the directory gives {f.DirectoryBlocks} blocks, but no first sector");
            f.ChainBlocks = blocks;
            return;
        }
        var (chain, lastBytes, cut) = Chain(f.FirstTrack, f.FirstSector);
        if (cut != null)
            Fault(cut);
        f.LastSectorBytes = lastBytes;
        // Data sectors are numbered 1 on in chain order.
        foreach (var b in chain)
            Take(entry, b, CbmRole.Data, BlockKind.Data, entry.DataBlocks.Count + 1, data: true);
        blocks += chain.Count;
        // GEOS files of type 4 are never given side sectors.
        if (f.Type == 4 && f.GeosInfoBlock == null)
            // A relative file's side sectors: on the 1581 under a super side sector, elsewhere from the entry itself
            blocks += Drive == CommodoreDrive.C1581
                ? ClaimSuperSideSector(entry, f, chain, Fault)
                : ClaimSideSectors(entry, f, f.SideTrack, f.SideSector, chain, Fault, grouped: false);
        f.ChainBlocks = blocks;
        entry.Size = ReadFile(entry).Length;
        // The directory's block count is checked only against a whole chain
        if (cut == null)
            CheckCount(entry, f, Fault);
        // Only the first such sector is reported.
        foreach (var b in entry.DataBlocks.Concat(entry.ExtensionBlocks).Where(b => DosOwn(Roles[b])).Take(1))
            Fault($"its chain runs into {RoleWord(Roles[b])} at {Ts(b)}");
        // Kept on the entry only; CrossLinkedBlocks reports the disk-wide count.
        foreach (var b in entry.DataBlocks.Concat(entry.ExtensionBlocks).Where(b => Blocks[b].Claims.Count > 1).Take(1))
            entry.Problems.Add($"{Ts(b)} is claimed by another file too");
    }

    private static string RoleWord(CbmRole role) => role switch
    {
        CbmRole.Bam => "the BAM",
        CbmRole.Header => "a header",
        CbmRole.Reserved => "track 53, kept for the BAM",
        CbmRole.GeosBorder => "GEOS's border sector",
        _ => "the directory",
    };

    // The blocks a file's chains hold against the count the directory gives
    private void CheckCount(DiskEntry entry, CbmFile f, Action<string> broken)
    {
        if (f.ChainBlocks != f.DirectoryBlocks)
            broken($"its chains hold {f.ChainBlocks} blocks; the directory gives {f.DirectoryBlocks}");
    }

    private void Take(DiskEntry entry, int block, CbmRole role, BlockKind kind, int sequence = 0, bool data = false)
    {
        var b = Blocks[block];
        // Every claim is recorded, so a cross-linked sector lists all the files that claim it.
        b.Claims.Add(entry);
        // The first file to claim a sector owns it, and the sectors DOS keeps track of are never taken over
        if (b.Claims.Count == 1 && !DosOwn(Roles[block]))
        {
            b.Owner = entry;
            b.Kind = kind;
            b.Sequence = sequence;
            Roles[block] = role;
        }
        // A GEOS info block goes into neither list.
        if (data)
            entry.DataBlocks.Add(block);
        else if (role is CbmRole.SideSector or CbmRole.VlirIndex or CbmRole.VlirRecord or CbmRole.SuperSideSector)
            entry.ExtensionBlocks.Add(block);
    }

    // The blocks a partition covers, and what is wrong with them: its sectors run on from its first one
    private void ClaimPartition(DiskEntry entry, CbmFile f, Action<string> broken)
    {
        if (!Holds(f.FirstTrack, f.FirstSector))
        {
            broken($"it starts at {f.FirstTrack}/{f.FirstSector}, which is not on the disk");
            return;
        }
        var first = Block(f.FirstTrack, f.FirstSector);
        // The area is cut at the disk's end. ChainBlocks takes the cut count, and the directory's
        // count is never checked against it.
        var count = Math.Min(f.DirectoryBlocks, Blocks.Length - first);
        if (count < f.DirectoryBlocks)
            broken($"its {f.DirectoryBlocks} sectors run {f.DirectoryBlocks - count} past the disk's end");
        // A partition runs on in block order, across track ends.
        var area = Enumerable.Range(first, count).ToList();
        // A partition must not cover the directory track, nor reach outside the partition of the sub-directory listing it
        if (area.Any(b => TrackSector(b).t == DirectoryTrack))
            broken($"it covers track {DirectoryTrack}, which holds the directory and the BAM");
        if (entry.Parent is { } outer && subdirectories.TryGetValue(outer, out var outerDir) && area.Any(b => !outerDir.Holds(b)))
            broken("it reaches outside the partition of the sub-directory that lists it");
        // A sub-directory's area is not claimed as data: only its header and BAM sectors are
        // taken, and its own files claim the rest.
        f.ChainBlocks = count;
        if (entry.IsDirectory)
        {
            // A sub-directory listed inside its own partition would read the same directory
            // again, without end.
            for (var up = entry.Parent; up != null; up = up.Parent)
                if (subdirectories.TryGetValue(up, out var around) && around.FirstBlock == first)
                {
                    broken("it is the partition of a sub-directory it is listed in");
                    return;
                }
            ReadSubdirectory(entry, f, area, broken);
            return;
        }
        foreach (var b in area)
            Take(entry, b, CbmRole.Partition, BlockKind.Data, entry.DataBlocks.Count + 1, data: true);
        entry.Size = ReadFile(entry).Length;
        foreach (var b in area.Where(b => DosOwn(Roles[b])).Take(1))
            broken($"it runs into {RoleWord(Roles[b])} at {Ts(b)}");
        foreach (var b in area.Where(b => Blocks[b].Claims.Count > 1).Take(1))
            entry.Problems.Add($"{Ts(b)} is claimed by another file too");
    }

    // A sub-directory keeps its own header sector, two BAM sectors and a directory of its own inside its partition
    private void ReadSubdirectory(DiskEntry entry, CbmFile f, List<int> area, Action<string> broken)
    {
        // IsSubdirectory made sure the area holds at least 120 sectors on the disk and that the
        // header and first BAM sector read.
        var header = area[0];
        var firstBam = area[1];
        var secondBam = area[2];
        var b = disk.Block(header).ToArray();
        // Filed before its directory is read, so ReadDirectory and partitions nested in it can
        // test against it. Its header keeps the 1581's offsets: name at $04, ID at $16, DOS type
        // at $19.
        var sub = subdirectories[entry] = new CbmSubdirectory
        {
            Entry = entry, FirstBlock = area[0], Sectors = area.Count, FirstTrack = f.FirstTrack, Header = b,
            ScreenName = Petscii.ToScreen(Petscii.Unpadded(b.AsSpan(4, 16)), true),
            IdBytes = b.AsSpan(22, 2).ToArray(), DosType = Petscii.ToUnicode(b.AsSpan(25, 2)),
        };
        Take(entry, header, CbmRole.Header, BlockKind.Root);
        Take(entry, firstBam, CbmRole.Bam, BlockKind.Bitmap);
        Take(entry, secondBam, CbmRole.Bam, BlockKind.Bitmap);
        // Only the second BAM sector can be unreadable here.
        if (!Readable(secondBam))
            broken($"its BAM, {Ts(secondBam)}, does not read: {Unreadable(secondBam)}");
        // Its directory starts at sector 3 of its first track
        if (sub.DirectoryLink != (f.FirstTrack, 3))
            broken($"its header gives the directory as starting at {sub.DirectoryLink.t}/{sub.DirectoryLink.s}; it starts at {f.FirstTrack}/3");
        CheckBamSectors(firstBam, secondBam, sub.IdBytes, entry);
        // Its free count against its own bitmap, track by track
        var used = 0;
        var unallocated = 0;
        var mismatches = new List<(int track, int bam, int bitmap)>();
        // Every track is scanned, not only the partition's, so that free marks outside it are
        // found.
        for (var t = 1; t <= Math.Min(80, Tracks); t++)
        {
            var bm = t <= 40 ? firstBam : secondBam;
            if (!Readable(bm))
                continue;
            var m = disk.Block(bm);
            var span = 16 + ((t - 1) % 40) * 6;
            var bitmapFree = 0;
            var listed = t >= sub.FirstTrack && t <= sub.LastTrack;
            // Forty sectors per track, as on a 1581.
            for (var s = 0; s < 40; s++)
            {
                var free = (m[span + 1 + s / 8] >> (s % 8) & 1) != 0;
                if (free)
                    bitmapFree++;
                var block = Block(t, s);
                if (!listed)
                {
                    // Outside the partition its own BAM should mark nothing free
                    if (free) unallocated++;
                    continue;
                }
                // Checked before the disk's bitmap state is replaced by the partition's, so
                // CheckBam then judges these sectors by the sub-directory's BAM.
                if (Blocks[block].BitmapFree == true) used++;   // marked free in the disk's BAM
                Blocks[block].BitmapFree = free;
            }
            if (listed)
            {
                if (m[span] != bitmapFree)
                    mismatches.Add((t, m[span], bitmapFree));
                // The first track, holding its header, BAM and directory start, is not counted
                if (t != sub.FirstTrack)
                    sub.BlocksFree += m[span];
            }
        }
        if (used > 0)
            broken($"{used} of its sectors {(used == 1 ? "is" : "are")} marked free in the BAM that lists it");
        if (unallocated > 0)
            broken($"its own BAM marks {unallocated} sector{(unallocated == 1 ? "" : "s")} outside it free");
        if (mismatches.Count > 0)
            broken($"its BAM's free count differs from its bitmap on {mismatches.Count} track{(mismatches.Count == 1 ? "" : "s")}: " +
                string.Join(", ", mismatches.Take(8).Select(m => $"{m.track} ({m.bam}, bitmap {m.bitmap})")) + (mismatches.Count > 8 ? " …" : ""));
        // Read last, once its header and BAM are claimed and it is filed.
        ReadDirectory(entry, f.FirstTrack, 3);
    }

    // A relative file's side-sector chain: each side sector's number, record length and list of side sectors, and the data
    // sectors they list against the file's own chain
    private int ClaimSideSectors(DiskEntry entry, CbmFile f, int t, int s, List<int> data, Action<string> broken, bool grouped)
    {
        // Reported, but the side sectors are still followed.
        if (f.RecordLength == 0)
            broken("a REL file with record length 0");
        var (side, _, cut) = Chain(t, s);
        if (cut != null)
            broken("side sectors: " + cut.Replace("its chain", "the chain"));
        // The data sectors the side sectors list from $10 on; -1 for any not on the disk
        var links = new List<int>();
        for (var i = 0; i < side.Count; i++)
        {
            var ssec = side[i];
            // Grouped, side sector 7 is number 1 of the group starting at 6.
            var row = grouped ? i % 6 : i;          // the number this side sector's own $02 should hold
            var group = grouped ? i / 6 * 6 : 0;    // the first side sector of its group
            Take(entry, ssec, CbmRole.SideSector, BlockKind.FileExtension, i + 1);
            f.SideSectors.Add(ssec);
            if (!Readable(ssec))
                continue;
            var b = disk.Block(ssec);
            if (b[2] != row)
                broken($"side sector {Ts(ssec)} is numbered {b[2]}; it is number {row} {(grouped ? $"of group {i / 6}" : "in the chain")}");
            if (b[3] != f.RecordLength)
                broken($"side sector {Ts(ssec)} gives record length {b[3]}; the directory gives {f.RecordLength}");
            // A short last group is checked only as far as the chain reaches.
            for (var j = 0; j < 6 && group + j < side.Count; j++)
                if (!Holds(b[4 + 2 * j], b[5 + 2 * j]) || Block(b[4 + 2 * j], b[5 + 2 * j]) != side[group + j])
                {
                    broken($"side sector {Ts(ssec)} lists side sector {j} as {b[4 + 2 * j]}/{b[5 + 2 * j]}; the chain has it at {Ts(side[group + j])}");
                    break;
                }
            // The last side sector holds pairs only up to its second link byte: 33 gives pairs
            // from $10 to $20.
            var last = b[0] == 0 ? Math.Min(SectorBytes, b[1] + 1) : SectorBytes;
            for (var o = 16; o + 1 < last; o += 2)
            {
                // A zero track ends the list; -1 keeps a link that is not on the disk in its
                // place.
                if (b[o] == 0)
                    break;
                links.Add(Holds(b[o], b[o + 1]) ? Block(b[o], b[o + 1]) : -1);
            }
        }
        // The list is checked against the data chain only when the side-sector chain is whole
        if (cut == null && side.Count > 0)
        {
            var k = 0;
            // k is the first data sector the two lists disagree on.
            while (k < links.Count && k < data.Count && links[k] == data[k])
                k++;
            if (k != links.Count || k != data.Count)
                broken(k < links.Count && k < data.Count
                    ? $"its side sectors list data sector {k + 1} as {(links[k] < 0 ? "a sector not on the disk" : Ts(links[k]))}; the chain has {Ts(data[k])}"
                    : $"its side sectors list {links.Count} data sectors; the chain has {data.Count}");
        }
        return side.Count;
    }

    // The 1581's scheme for a REL file: a super side sector linking to the side-sector chain and naming the first side sector
    // of each group of six from $03 on
    private int ClaimSuperSideSector(DiskEntry entry, CbmFile f, List<int> data, Action<string> broken)
    {
        if (!Holds(f.SideTrack, f.SideSector))
        {
            broken($"its super side sector, {f.SideTrack}/{f.SideSector}, is not on the disk");
            return 0;
        }
        var block = Block(f.SideTrack, f.SideSector);
        f.SuperSideSector = block;
        Take(entry, block, CbmRole.SuperSideSector, BlockKind.FileExtension);
        if (!Readable(block))
        {
            broken($"its super side sector, {Ts(block)}, does not read: {Unreadable(block)}");
            return 1;
        }
        var b = disk.Block(block).ToArray();
        // $02 of a super side sector holds FE.
        if (b[2] != DataBytes)
            broken($"its super side sector, {Ts(block)}, holds {b[2]:X2} at $02, not FE");
        var side = ClaimSideSectors(entry, f, b[0], b[1], data, broken, grouped: true);
        // The groups' first side sectors, up to a zero track or 126 of them
        var groups = new List<(int t, int s)>();
        // From $03, two bytes each; 126 pairs reach the sector's last byte.
        for (var o = 3; o + 1 < SectorBytes && groups.Count < 126; o += 2)
        {
            if (b[o] == 0)
                break;
            groups.Add((b[o], b[o + 1]));
        }
        // Rounded up: seven side sectors make two groups.
        var groupsUsed = (f.SideSectors.Count + 5) / 6;
        if (groups.Count != groupsUsed)
            broken($"its super side sector lists {groups.Count} group{(groups.Count == 1 ? "" : "s")} of side sectors; the chain has {groupsUsed}");
        for (var g = 0; g < Math.Min(groups.Count, groupsUsed); g++)
            if (!Holds(groups[g].t, groups[g].s) || Block(groups[g].t, groups[g].s) != f.SideSectors[g * 6])
            {
                broken($"its super side sector lists group {g} as starting at {groups[g].t}/{groups[g].s}; the chain has {Ts(f.SideSectors[g * 6])}");
                break;
            }
        // The super side sector itself counts as one of the file's blocks.
        return 1 + side;
    }

    private int ClaimVlir(DiskEntry entry, CbmFile f, Action<string> broken)
    {
        if (!Holds(f.FirstTrack, f.FirstSector))
        {
            broken($"its record block, {f.FirstTrack}/{f.FirstSector}, is not on the disk");
            return 0;
        }
        var first = Block(f.FirstTrack, f.FirstSector);
        f.VlirIndexBlock = first;
        Take(entry, first, CbmRole.VlirIndex, BlockKind.FileExtension);
        // The record block counts as one of the file's blocks, even when it does not read.
        var blocks = 1;
        if (!Readable(first))
        {
            broken($"its record block, {Ts(first)}, does not read: {Unreadable(first)}");
            return blocks;
        }
        var b = disk.Block(first).ToArray();
        // Reported, but the index is still read.
        if (b[0] != 0 || b[1] != 0xFF)
            broken($"its record block, {Ts(first)}, does not start 00 FF");
        // Each two-byte entry names a record's first sector: 00 00 ends the index, a zero track is an empty record
        for (var entryAt = 2; entryAt + 1 < SectorBytes; entryAt += 2)
        {
            var t = b[entryAt];
            var s = b[entryAt + 1];
            if (t == 0 && s == 0)
                break;                                // the end of the index
            if (t == 0)
                f.Records.Add(null);                  // empty record
            else
            {
                // Empty records count too, so n stays the record's position in the index.
                int n = f.Records.Count;
                var (chain, lastBytes, cut) = Chain(t, s);
                if (cut != null)
                    broken($"record {n}: {cut}");
                foreach (var b2 in chain)
                    Take(entry, b2, CbmRole.Data, BlockKind.Data, entry.DataBlocks.Count + 1, data: true);
                f.Records.Add(chain);
                // Without an entry here, ReadFile takes all 254 bytes of the record's last sector.
                if (cut == null && chain.Count > 0)
                    recordLast[(entry, n)] = lastBytes;
                blocks += chain.Count;
            }
        }
        return blocks;
    }

    // A deleted file's chain is followed only as long as its sectors are not in use again and still read
    private void FollowDeleted(DiskEntry entry, CbmFile f)
    {
        var (t, s) = (f.FirstTrack, f.FirstSector);
        var seen = new HashSet<int>();
        // A first track of 0 follows nothing, and the size is read from no sectors.
        while (t != 0)
        {
            if (!Holds(t, s))
            {
                entry.Problems.Add($"its chain points to {t}/{s}, which is not on the disk");
                return;
            }
            var block = Block(t, s);
            if (!seen.Add(block))
            {
                entry.Problems.Add($"its chain loops back to {t}/{s}");
                return;
            }
            var b = Blocks[block];
            // Stops at a sector claimed by a live file, holding any role, or marked used in the
            // BAM; a sector with no bitmap state does not stop it.
            if (b.Claims.Count > 0 || Roles[block] != 0 || b.BitmapFree == false)
            {
                entry.Problems.Add($"{t}/{s} is in use again: read as far as its sector {entry.DataBlocks.Count}");
                return;
            }
            if (!Readable(block))
            {
                entry.Problems.Add($"{t}/{s} does not read: {Unreadable(block)}");
                return;
            }
            b.Kind = BlockKind.Deleted;
            // Where an earlier deleted file already reached this sector, the sector stays that
            // file's.
            if (b.Owner == null)
            {
                b.Owner = entry;
                b.Sequence = entry.DataBlocks.Count + 1;
            }
            entry.DataBlocks.Add(block);
            (t, s) = Link(block);
            // The last sector's byte count is set only when the chain ends whole.
            if (t == 0)
                f.LastSectorBytes = Math.Max(0, s - 1);
        }
        entry.Size = ReadFile(entry).Length;
    }

    // Sectors in use that the BAM marks free, and sectors it marks used that nothing claims
    private void CheckBam()
    {
        if (!HeaderReadable)
            return;
        var used = new List<int>();
        for (var b = 0; b < Blocks.Length; b++)
        {
            var st = Blocks[b];
            // DOS's own sectors count as in use even when no file claims them.
            var dos = st.Claims.Count > 0 || DosOwn(Roles[b]);
            if (dos && st.BitmapFree == true)
                used.Add(b);
            // Only sectors still Free are orphaned, so deleted, claimed and DOS sectors are never
            // orphans.
            if (!dos && st.BitmapFree == false && st.Kind == BlockKind.Free)
                st.Kind = BlockKind.Orphan;
        }
        UsedMarkedFree = used;
        if (used.Count > 0)
            Problem(used[0], $"{used.Count} sector{(used.Count == 1 ? " is" : "s are")} in use but marked free in the BAM, the first {Ts(used[0])}");
        var orphans = OrphanBlocks.Count();
        if (orphans > 0)
            Problem(OrphanBlocks.First(), $"{orphans} sector{(orphans == 1 ? " is" : "s are")} marked used in the BAM but belong to no file, the first {Ts(OrphanBlocks.First())}");
    }

    // -------------------------------------------------------------------------------------------------------------------
    // Reading a file back
    // -------------------------------------------------------------------------------------------------------------------

    public override byte[] ReadFile(DiskEntry e)
    {
        // A directory is read as no bytes.
        if (!files.TryGetValue(e, out var f) || e.IsDirectory)
            return [];
        if (f.IsPartition)
        {
            // A partition is read as whole 256-byte sectors, link bytes included, up to the first
            // that does not read.
            var all = new List<byte>(e.DataBlocks.Count * SectorBytes);
            foreach (var b in e.DataBlocks)
            {
                if (!Readable(b))
                    break;
                all.AddRange(disk.Block(b));
            }
            return all.ToArray();
        }
        if (f.IsVlir)
        {
            var all = new List<byte>();
            // Records are joined in index order, and empty ones add nothing.
            for (var i = 0; i < f.Records.Count; i++)
                if (f.Records[i] is { } r)
                    all.AddRange(ChainBytes(r, recordLast.TryGetValue((e, i), out var last) ? last : null));
            return all.ToArray();
        }
        var chain = e.DataBlocks;
        // Unless the chain ended whole, its last sector is read as a full 254 bytes.
        bool complete = chain.Count > 0 && Readable(chain[^1]) && Link(chain[^1]).track == 0;
        int? last1 = complete ? f.LastSectorBytes : null;
        return ChainBytes(chain, last1);
    }

    /// <summary>
    /// Reads the whole file again on every call.
    /// </summary>
    public long SizeOf(DiskEntry e) => ReadFile(e).Length;

    private byte[] ChainBytes(List<int> chain, int? lastBytes)
    {
        var all = new List<byte>(chain.Count * DataBytes);
        for (var i = 0; i < chain.Count; i++)
        {
            var b = chain[i];
            if (!Readable(b))
                break;
            // A last-sector count above 254 is held to 254.
            var n = i == chain.Count - 1 && lastBytes is { } lb ? Math.Min(lb, DataBytes) : DataBytes;
            all.AddRange(disk.Block(b).Slice(2, n));
        }
        return all.ToArray();
    }

    // The first two consecutive sectors of a file on one track where DOS, going by the interleave, would have reached a
    // free sector before the next one: a layout a DOS save would not have produced
    public (int t, int s)? LayoutBreak(DiskEntry e)
    {
        if (!files.TryGetValue(e, out var f) || f.IsPartition)
            return null;
        // Each VLIR record is checked as a chain of its own
        IEnumerable<List<int>> layouts = f.IsVlir
            ? f.Records.OfType<List<int>>()
            : [e.DataBlocks];
        foreach (var chain in layouts)
            for (var i = 0; i + 1 < chain.Count; i++)
            {
                var (t, s) = TrackSector(chain[i]);
                var (nt, ns) = TrackSector(chain[i + 1]);
                // Only steps within one track are judged.
                if (nt != t)
                    continue;
                var sectors = CbmDrives.SectorsOn(Drive, t);
                // On a 1541 with interleave 10, sector 0 aims at 10; if the next sector is 12,
                // sectors 10 and 11 are examined.
                var aimed = NextAimedAt(sectors, s, Interleave);
                // Ends, because the next sector lies on the same track and the search wraps round
                // it.
                while (aimed != ns)
                {
                    var b = Block(t, aimed);
                    // A sector with no bitmap state counts as free here, unless a deleted file
                    // still holds it.
                    if (Blocks[b].Claims.Count == 0 && Roles[b] == 0 && Blocks[b].BitmapFree != false && Blocks[b].Kind != BlockKind.Deleted)
                        return (chain[i], chain[i + 1]);
                    aimed = (aimed + 1) % sectors;
                }
            }
        return null;
    }
}
