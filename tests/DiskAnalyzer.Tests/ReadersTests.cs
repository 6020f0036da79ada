/*
 * Tests the disk readers on images built byte by byte: DMS archives, Commodore sector and GCR
 * track images, PC FAT floppies, Amiga hard-disk files with an RDB, SCP flux, IPF and CT Raw
 * dumps, zips, and truncated files. Builders supplies repeatable data and MFM tracks, and the
 * helpers here wrap them in each format's container. Each image is saved in the class's own folder
 * and opened with DiskReaders.Open, or run through the whole DiskAnalysis. Grid turns the analysis
 * marks into one character per cylinder, so a test can state a whole side as a string.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.KnownDumps;
using DiskAnalyzer.Viruses;
using static DiskAnalyzer.Tests.Builders;

namespace DiskAnalyzer.Tests;

/// <summary>
/// The base class gives each test instance its own temporary folder, which Save writes into.
/// </summary>
public class ReadersTests() : FolderTests("readers")
{
    // ---- DMS ----

    /// <summary>SIMPLE packing: 0x90 escaped as 0x90 0, runs of four or more as 0x90 n b.</summary>
    static byte[] Rle(byte[] data)
    {
        var o = new List<byte>();
        for (int i = 0; i < data.Length;)
        {
            // A run is counted up to 254 bytes.
            int n = 1;
            while (i + n < data.Length && data[i + n] == data[i] && n < 254) n++;
            // A run of four or more becomes three bytes, even a run of 0x90. For example, five
            // 0x41 become 0x90 5 0x41, while three 0x90 become 0x90 0 three times, six bytes in
            // all.
            if (n >= 4) { o.AddRange([0x90, (byte)n, data[i]]); i += n; continue; }
            if (data[i] == 0x90) o.AddRange([0x90, 0]); else o.Add(data[i]);
            i++;
        }
        return [.. o];
    }

    static byte[] Dms(params (int Cylinder, byte Mode, byte[] Data)[] cylinders)
    {
        // A 56-byte header, then for each cylinder a 20-byte track header followed by its packed
        // bytes. Mode 1 packs with Rle; any other mode stores the data as it is.
        var file = new List<byte>();
        var header = new byte[56];
        "DMS!"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(18), 79);
        // The header CRC covers the 50 bytes between the magic and the CRC field itself.
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(54), DmsDisk.Crc16(header.AsSpan(4, 50)));
        file.AddRange(header);
        foreach (var (cylinder, mode, data) in cylinders)
        {
            var packed = mode == 1 ? Rle(data) : data;
            var t = new byte[20];
            "TR"u8.CopyTo(t);
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(2), (ushort)cylinder);
            // The packed length, then the unpacked length written twice.
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(6), (ushort)packed.Length);
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(8), (ushort)data.Length);
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(10), (ushort)data.Length);
            t[13] = mode;
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(14), DmsDisk.Sum16(data));
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(16), DmsDisk.Crc16(packed));
            // The track header's own CRC covers its first 18 bytes, so it is written last, after
            // the sum and the packed data's CRC.
            BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(18), DmsDisk.Crc16(t.AsSpan(0, 18)));
            file.AddRange(t);
            file.AddRange(packed);
        }
        return [.. file];
    }

    static byte[] Cylinder(int seed)
    {
        // 11,264 bytes = 2 heads × 11 sectors × 512, one cylinder.
        var data = Filled(11264, seed);
        data.AsSpan(1000, 3000).Fill(0x90); // a long run of the escape byte for SIMPLE
        return data;
    }

    [Fact]
    public void DmsUnpacksStoredAndSimpleCylindersAndMarksTheRestNotInTheArchive()
    {
        // Cylinder 0 is stored and cylinder 1 is packed with SIMPLE.
        var image = DiskReaders.Open(Save("a.dms", Dms((0, 0, Cylinder(0)), (1, 1, Cylinder(1)))));

        Assert.Equal("DMS", image.Format);
        Assert.Equal(new DiskGeometry(80, 2, 11), image.Geometry);
        // The first 22,528 bytes of the ADF must be the two cylinders back to back.
        Assert.Equal([.. Cylinder(0), .. Cylinder(1)], image.ToAdf()[..(2 * 11264)]);
        // 44 sectors = 2 cylinders × 22. They count as Unchecked, not Good, and every later sector
        // is absent.
        Assert.All(image.Sectors.Take(44), s => Assert.Equal(SectorState.Unchecked, s.State));
        Assert.All(image.Sectors.Skip(44), s => Assert.Equal(SectorState.NotInImage, s.State));
        Assert.Contains("the archive holds 2 of the 80 cylinders", image.Notes);
    }

    [Fact]
    public void DmsCylinderWithAWrongCrcIsShownBadAndAFileCutShortEndsTheArchive()
    {
        var file = Dms((0, 0, Cylinder(0)), (1, 1, Cylinder(1)));
        // 56 (header) + 20 + 11,264 (cylinder 0) + 20 (cylinder 1's track header) + 5 lands on the
        // sixth byte of cylinder 1's packed data.
        file[56 + 20 + 11264 + 20 + 5] ^= 0xFF; // inside cylinder 1's packed data
        var image = DiskImageOf("bad.dms", file);
        // Cylinder 0 is untouched. Only cylinder 1's 22 sectors are marked bad.
        Assert.All(image.Sectors.Take(22), s => Assert.Equal(SectorState.Unchecked, s.State));
        Assert.All(image.Sectors.Skip(22).Take(22), s => Assert.Equal(SectorState.DataChecksum, s.State));
        Assert.Contains(image.Notes, n => n.Contains("cylinder 1's packed data has a wrong CRC"));

        // The cut falls 5,000 bytes into cylinder 0's 11,264 data bytes, so no cylinder is
        // complete and every sector is absent.
        var cut = DiskImageOf("cut.dms", file[..(56 + 20 + 5000)]);
        Assert.All(cut.Sectors, s => Assert.Equal(SectorState.NotInImage, s.State));
        Assert.Contains(cut.Notes, n => n.StartsWith("the file ends inside cylinder 0's data"));
    }

    [Fact]
    public void DmsFromDmsWriterListsItsFileAndTheGridShowsCylindersLeftOutOrBad()
    {
        var adf = new byte[901120];
        AmigaDos(adf, 0, 1760, "hello world"u8.ToArray());
        // An ADF holding one file is written, exported by DmsWriter, and the exported bytes are
        // analysed again.
        var written = Analyse(Save("written.dms", DmsWriter.Export(Save("source.adf", adf)).File));
        Assert.Equal("Hello", Assert.Single(written.Volume.AllEntries).Name);
        Assert.Equal("hello world"u8.ToArray(), written.Volume.ReadFile(written.Volume.AllEntries.First()));
        // All 80 cylinders are read ('0'); the three columns beyond them show '-'.
        Assert.Equal(new string('0', 80) + "---", Grid(written));

        // Only cylinders 0 and 2 are in the archive.
        var some = Dms((0, 0, Cylinder(0)), (2, 0, Cylinder(2)));
        some[^5] ^= 0xFF; // cylinder 2 unpacks to a wrong CRC
        // Side 1 shows cylinder 0 read, cylinder 1 absent, cylinder 2 marked bad, and the rest
        // absent.
        Assert.Equal("0-6" + new string('-', 80), Grid(Analyse(Save("some.dms", some)), 1));
    }

    DiskImage DiskImageOf(string name, byte[] bytes) => DiskReaders.Open(Save(name, bytes));

    /// <summary>The disk opened and analysed as the program does, with no virus sources or DATs set up.</summary>
    DiskAnalysis Analyse(string path) => DiskAnalysis.Run(DiskReaders.Open(path),
        new VirusChecker(Path.Combine(folder, "none"), Path.Combine(folder, "none")), new DatLibrary(Path.Combine(folder, "none")), null!, default);

    /// <summary>One side of the grid as its symbols.</summary>
    static string Grid(DiskAnalysis a, int head = 0) => new([.. Enumerable.Range(0, DiskAnalysis.GridCylinders).Select(c => a.Marks[c, head].Symbol)]);

    // ---- Commodore sector images ----

    [Theory]
    [InlineData("disk.d64", 683, CommodoreDrive.C1541, 357, 0xA2)]
    [InlineData("disk.d71", 1366, CommodoreDrive.C1571, 357, 0xA2)]
    [InlineData("disk.d81", 3200, CommodoreDrive.C1581, 1560, 0x16)]
    public void CommodoreSectorImagesKeepTheirIdAndErrorBytes(string name, int blocks, CommodoreDrive drive, int header, int idAt)
    {
        // Each block's 256 bytes, then one error byte per block, hence 257 per block. A D64 of 683
        // blocks is 175,787 bytes.
        var file = new byte[blocks * 257];
        file[header * 256 + idAt] = (byte)'A';
        file[header * 256 + idAt + 1] = (byte)'B';
        // A directory entry: a PRG "HELLO" on track 17.
        var entry = (header + 1) * 256 + 2;
        file[entry] = 0x82;
        file[entry + 1] = 17;
        Encoding.ASCII.GetBytes("HELLO").CopyTo(file, entry + 3);
        // All error bytes are set to 1, and block 5's to 5. The reader reports the 5 as error 23
        // and treats the 1s as no error.
        file.AsSpan(blocks * 256).Fill(1);
        file[blocks * 256 + 5] = 5; // sector 5 recorded with error 23

        var image = DiskReaders.Open(Save(name, file));

        Assert.Equal(drive, image.Commodore);
        Assert.Equal(blocks, image.Geometry.Blocks);
        Assert.Equal("AB"u8.ToArray(), image.DiskId);
        Assert.Equal(file.AsSpan((header + 1) * 256, 256).ToArray(), image.Sectors[header + 1].Data);
        Assert.Equal((SectorState.DataChecksum, 23), (image.Sectors[5].State, image.Sectors[5].DosError));
        Assert.All(image.Sectors.Where(s => s.Block != 5), s => Assert.Equal(SectorState.Unchecked, s.State));
    }

    /// <summary>A sector of a 1541 disk holding one PRG, "HELLO" on 17/0: its BAM, directory and data; every other sector zero.</summary>
    static byte[] CbmSector(int track, int sector, byte[] id)
    {
        var b = new byte[256];
        // The BAM block. It links to 18/1 and marks every sector free except 18/0, 18/1 and the
        // file's 17/0. Sector s of track t is bit s % 8 of byte 4t + 1 + s / 8, after the count at
        // 4t.
        if ((track, sector) == (18, 0))
        {
            (b[0], b[1], b[2]) = (18, 1, 0x41);
            for (int t = 1; t <= 35; t++)
            {
                var free = Enumerable.Range(0, Cbm1541.SectorsOn(t)).Where(s => t != 18 && (t, s) != (17, 0) || t == 18 && s > 1).ToList();
                b[4 * t] = (byte)free.Count;
                foreach (var s in free) b[4 * t + 1 + s / 8] |= (byte)(1 << s % 8);
            }
            // The disk name, padded with 0xA0, then the ID bytes at 0xA2 and 0xA3.
            b.AsSpan(0x90, 27).Fill(0xA0);
            "TEST"u8.CopyTo(b.AsSpan(0x90));
            (b[0xA2], b[0xA3], b[0xA5], b[0xA6]) = (id[0], id[1], (byte)'2', (byte)'A');
        }
        else if ((track, sector) == (18, 1))
        {
            (b[1], b[2], b[3], b[30]) = (0xFF, 0x82, 17, 1);
            b.AsSpan(5, 16).Fill(0xA0);
            "HELLO"u8.CopyTo(b.AsSpan(5));
        }
        else if ((track, sector) == (17, 0))
        {
            // The data block: link track 0 and 11 as its last used byte, so bytes 2 to 11 hold the
            // 10 digits.
            b[1] = 11;
            "0123456789"u8.CopyTo(b.AsSpan(2));
        }
        return b;
    }

    [Theory]
    [InlineData("disk.d64")]
    [InlineData("disk.zip::in.d64")]
    public void D64ListsItsFileAndMarksItsRecordedErrorOnTheGrid(string name)
    {
        // Every sector of tracks 1 to 35 in order, then 683 error bytes.
        byte[] d64 = [.. Enumerable.Range(1, 35).SelectMany(t => Enumerable.Range(0, Cbm1541.SectorsOn(t)).SelectMany(s => CbmSector(t, s, "AB"u8.ToArray()))), .. new byte[683]];
        d64.AsSpan(683 * 256).Fill(1);
        // Track 1 has 21 sectors (indices 0 to 20), so index 22 is track 2, sector 1.
        d64[683 * 256 + 22] = 5; // track 2, sector 1: error 23
        var path = Path.Combine(folder, name.Split("::")[0]);
        // In the archive case, the zip is written with one entry, and the name with "::" is what
        // gets analysed.
        if (name.Contains("::"))
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var s = zip.CreateEntry("in.d64").Open())
                s.Write(d64);
        else System.IO.File.WriteAllBytes(path, d64);

        var a = Analyse(Path.Combine(folder, name));

        var cbm = Assert.IsType<CbmVolume>(a.Volume);
        Assert.Equal(("TEST", "HELLO"), (cbm.Name, Assert.Single(cbm.AllEntries).Name));
        Assert.Equal("0123456789"u8.ToArray(), cbm.ReadFile(cbm.AllEntries.First()));
        Assert.Empty(cbm.Problems);
        // Column c stands for track c + 1. Column 1 carries track 2's recorded error, the other 34
        // tracks read, and the last 48 columns are empty.
        Assert.Equal("06" + new string('0', 33) + new string('-', 48), Grid(a));
        Assert.Equal(new string('-', 83), Grid(a, 1));
    }

    [Fact]
    public void D81SubdirectoryListingItsOwnPartitionAgainIsNotReadTwice()
    {
        // 3,200 blocks of 256. Both directory blocks list SUB starting at track 41 with 120
        // sectors, so the sub-directory lists itself.
        var d81 = new byte[3200 * 256];
        // The disk's directory (40/3) and the sub-directory's own (41/3) both list "SUB", 41/0 for 120 sectors.
        foreach (var directory in new[] { 1563, 1603 })
        {
            (d81[directory * 256 + 2], d81[directory * 256 + 3], d81[directory * 256 + 30]) = (0x85, 41, 120);
            "SUB"u8.CopyTo(d81.AsSpan(directory * 256 + 5));
        }
        (d81[1600 * 256 + 2], d81[1601 * 256 + 2], d81[1601 * 256 + 3]) = (0x44, 0x44, 0xBB);

        var cbm = Assert.IsType<CbmVolume>(Analyse(Save("sub.d81", d81)).Volume);

        // The inner SUB has no children and a problem instead of its partition being listed a
        // second time.
        var inner = Assert.Single(Assert.Single(cbm.Root.Children).Children);
        Assert.Empty(inner.Children);
        Assert.Contains("it is the partition of a sub-directory it is listed in", inner.Problems);
    }

    /// <summary>A track of a 1541 disk as GCR (track 1 unless told): each sector a header and a data block after its sync.</summary>
    static byte[] GcrTrack(byte[] id, int number = 1, Func<int, byte[]>? sector = null)
    {
        var track = new List<byte>();
        for (int s = 0; s < Cbm1541.SectorsOn(number); s++)
        {
            // Each sector: a 0xFF sync and an 8-byte header encoded to 10 GCR bytes, with its
            // check byte the XOR of sector, track and ID. Then 0x55 filler, a second sync, and
            // 0x07 + 256 data bytes + their XOR + two zeros (325 GCR bytes), then more filler.
            track.AddRange(Enumerable.Repeat((byte)0xFF, 5));
            track.AddRange(Gcr.Encode([0x08, (byte)(s ^ number ^ id[0] ^ id[1]), (byte)s, (byte)number, id[1], id[0], 0x0F, 0x0F]));
            track.AddRange(Enumerable.Repeat((byte)0x55, 9));
            track.AddRange(Enumerable.Repeat((byte)0xFF, 5));
            var data = sector?.Invoke(s) ?? Filled(256, s);
            byte sum = 0;
            foreach (var b in data) sum ^= b;
            track.AddRange(Gcr.Encode([0x07, .. data, sum, 0, 0]));
            track.AddRange(Enumerable.Repeat((byte)0x55, 8));
        }
        while (track.Count < Cbm1541.TrackBytes(Cbm1541.ZoneOf(number))) track.Add(0x55);
        return [.. track];
    }

    /// <summary>Track 1 in a G64, or in a NIB read that starts 3,000 bytes in (unless told) and runs past a revolution.</summary>
    static byte[] GcrImage(string format, byte[] track, int start = 3000)
    {
        if (format == "G64")
        {
            var g64 = new byte[0x2AC + 2 + track.Length];
            "GCR-1541"u8.CopyTo(g64);
            g64[9] = 84;
            BinaryPrimitives.WriteUInt16LittleEndian(g64.AsSpan(10), 7928);
            BinaryPrimitives.WriteUInt32LittleEndian(g64.AsSpan(12), 0x2AC);
            BinaryPrimitives.WriteUInt32LittleEndian(g64.AsSpan(12 + 84 * 4), 3);
            BinaryPrimitives.WriteUInt16LittleEndian(g64.AsSpan(0x2AC), (ushort)track.Length);
            track.CopyTo(g64, 0x2AE);
            return g64;
        }
        var nib = new byte[0x100 + 0x2000];
        "MNIB-1541-RAW"u8.CopyTo(nib);
        (nib[13], nib[0x10], nib[0x11]) = (3, 2, 3);
        // The NIB holds 0x2000 bytes of one track, read from offset start and wrapping round, so a
        // revolution plus some of the next is present.
        for (int i = 0; i < 0x2000; i++) nib[0x100 + i] = track[(i + start) % track.Length];
        // NBZ is the same NIB packed with Lz77.
        return format == "NBZ" ? Lz77.Pack(nib) : nib;
    }

    [Theory]
    [InlineData("G64")]
    [InlineData("NIB")]
    [InlineData("NBZ")]
    public void GcrTrackImagesReadTheirSectorsAndTheDiskId(string format)
    {
        var image = DiskReaders.Open(Save("one." + format, GcrImage(format, GcrTrack("XY"u8.ToArray()))));

        Assert.Equal((format, CommodoreDrive.C1541), (image.Format, image.Commodore));
        Assert.Equal("XY"u8.ToArray(), image.DiskId);
        // Track 1's 21 sectors read good with their Filled data. Index 21 is track 2, sector 0,
        // which the image does not hold.
        Assert.All(image.Sectors.Take(21), s => Assert.Equal(SectorState.Good, s.State));
        Assert.Equal(Enumerable.Range(0, 21).SelectMany(s => Filled(256, s)), image.Sectors.Take(21).SelectMany(s => s.Data));
        Assert.Equal(SectorState.Missing, image.Sectors[21].State);
    }

    [Fact]
    public void NibReadStartingInsideAnEmptySectorReadsClean()
    {
        // The read starts inside sector 8's data, where GCR of zero bytes repeats every 5 bytes.
        var image = DiskReaders.Open(Save("empty.nib", GcrImage("NIB", GcrTrack("XY"u8.ToArray(), sector: _ => new byte[256]), 2933)));

        // The reader must find every sector's sync even though the read starts in a stretch where
        // the pattern repeats.
        Assert.All(image.Sectors.Take(21), s => Assert.Equal(SectorState.Good, s.State));
    }

    [Fact]
    public void FlipDiskSideBIsReadBackwardsFromSide1ToItsListingAndGrid()
    {
        // Side 0 holds track 1 of side A; side 1 holds side B's tracks 16 to 18 backwards, as its head meets them.
        byte[] id = "ZZ"u8.ToArray();
        // Each side B track is built from the BAM, directory and file sectors, expanded to cells,
        // and turned into flux at its zone's cell time × 40 MHz ticks.
        int[] Cells(int track) => Flux(Gcr.Cells(GcrTrack(id, track, s => CbmSector(track, s, id))), (int)(Cbm1541.CellSeconds(Cbm1541.ZoneOf(track)) * 40e6));
        // With heads set to 0, odd SCP tracks are side 1. Tracks 1, 3 and 5 hold side B's 16 to
        // 18, reversed.
        var path = Save("flip.scp", Scp(0, (0, Flux(Gcr.Cells(GcrTrack(id)), 130)),
            (1, [.. Cells(16).Reverse()]), (3, [.. Cells(17).Reverse()]), (5, [.. Cells(18).Reverse()])));

        Assert.Equal(16, DiskReaders.Open(path).FlipSideStart);
        // The SideB suffix on the path makes the analysis read side 1 as its own disk.
        var a = Analyse(path + DiskReaders.SideB);

        Assert.Equal("HELLO", Assert.Single(a.Volume.AllEntries).Name);
        Assert.Equal("0123456789"u8.ToArray(), a.Volume.ReadFile(a.Volume.AllEntries.First()));
        // Columns 15 to 17 are tracks 16 to 18. Every other track is absent, not an error.
        Assert.Equal(new string('-', 15) + "000" + new string('-', 65), Grid(a));
        // The tracks side 1 does not hold are not in the image, not errors of the disk.
        Assert.Equal(CheckResult.Pass, a.Evaluation!.WorkingChecks.First(c => c.Name == "Reads").Result);
        Assert.Equal("none", Cbm1541.ErrorsText(a.Disk.Sectors));
    }

    // ---- PC floppies and hard disks ----

    static byte[] Fat720K()
    {
        // 1,440 × 512 = 737,280 bytes.
        var img = new byte[1440 * 512];
        byte[] boot = [0xEB, 0x3C, 0x90, .. "MSDOS5.0"u8, 0x00, 0x02, 2, 1, 0, 2, 112, 0, 0xA0, 0x05, 0xF9, 3, 0, 9, 0, 2, 0];
        boot.CopyTo(img, 0);
        // 0x55 0xAA ends the boot sector, as on any PC boot sector.
        img[510] = 0x55;
        img[511] = 0xAA;
        img[512] = 0xF9;
        return img;
    }

    [Fact]
    public void ImgWithAFatBootSectorIsAFloppyAndWithoutOneAHardDisk()
    {
        var floppy = Save("floppy.img", Fat720K());
        var other = Save("other.img", new byte[1440 * 512]);

        // The floppy image is recognised from its boot sector. The all-zero image of the same size
        // counts as a hard-disk file, and a missing path gives false rather than an exception.
        Assert.True(SectorImage.IsFloppyImg(floppy));
        Assert.False(DiskReaders.IsHardDiskFile(floppy));
        var image = DiskReaders.Open(floppy);
        Assert.Equal(("PC disk image", new DiskGeometry(80, 2, 9)), (image.Format, image.Geometry));

        Assert.False(SectorImage.IsFloppyImg(other));
        Assert.True(DiskReaders.IsHardDiskFile(other));
        Assert.False(SectorImage.IsFloppyImg(Path.Combine(folder, "missing.img")));
    }

    [Theory]
    [InlineData("disk.img")]
    [InlineData("disk.ima")]
    [InlineData("disk.st")]
    public void FatFloppyListsItsFileAndRecoversADeletedOneFromFreeClusters(string name)
    {
        var img = Fat720K();
        // The same FAT bytes go into both copies, at sector 1 and sector 4.
        foreach (var copy in new[] { 512, 4 * 512 }) new byte[] { 0xF9, 0xFF, 0xFF, 0xFF, 0x0F }.CopyTo(img, copy);
        // In the root: HELLO.TXT in cluster 2 (sector 14), and a deleted OLD.TXT whose cluster 3 the FAT has freed.
        foreach (var (entry, cluster, text) in new[] { ("HELLO   TXT", 2, "0123456789"), ("\u00E5LD     TXT", 3, "gone!") })
        {
            // The root directory starts at sector 7 with 32-byte entries. The entry's index
            // follows cluster - 2, so HELLO comes first and the deleted entry second.
            int at = 7 * 512 + 32 * (cluster - 2);
            Encoding.Latin1.GetBytes(entry).CopyTo(img, at);
            (img[at + 11], img[at + 26], img[at + 28]) = (0x20, (byte)cluster, (byte)text.Length);
            // The data area starts at sector 14 with 2 sectors per cluster: cluster 2 is sector
            // 14, cluster 3 is sector 16.
            Encoding.ASCII.GetBytes(text).CopyTo(img, (14 + 2 * (cluster - 2)) * 512);
        }

        var a = Analyse(Save(name, img));

        var fat = Assert.IsType<DiskAnalyzer.Fat.FatVolume>(a.Volume);
        Assert.Equal("HELLO.TXT", Assert.Single(fat.AllEntries).Name);
        Assert.Equal("0123456789"u8.ToArray(), fat.ReadFile(fat.AllEntries.First()));
        var deleted = Assert.Single(fat.DeletedFiles);
        // The first byte of the deleted entry is lost, so the recovered name shows '?'. Its
        // content is read from the cluster the FAT has freed.
        Assert.Equal(("?LD.TXT", "gone!"), (deleted.Name, Encoding.ASCII.GetString(fat.ReadFile(deleted))));
        // Both sides of all 80 cylinders read; the three extra columns are empty.
        Assert.Equal(new string('0', 80) + "---", Grid(a));
        Assert.Equal(new string('0', 80) + "---", Grid(a, 1));
    }

    /// <summary>
    /// Fills a block of 64 longwords (256 bytes): the id, the size 64 at 4, the caller's fields,
    /// then at 8 the negated sum that makes the longwords add to zero. fill must leave offset 8 at
    /// zero, or the sum is wrong.
    /// </summary>
    static void Block(byte[] disk, int block, string id, Action<Span<byte>> fill)
    {
        var b = disk.AsSpan(block * 512, 512);
        Encoding.ASCII.GetBytes(id).CopyTo(b);
        BinaryPrimitives.WriteInt32BigEndian(b[4..], 64);
        fill(b);
        int sum = 0;
        for (int i = 0; i < 64; i++) sum += BinaryPrimitives.ReadInt32BigEndian(b[(4 * i)..]);
        BinaryPrimitives.WriteInt32BigEndian(b[8..], -sum);
    }

    /// <summary>A disk of the given blocks with an RDB and one partition, DH0, from cylinder 2 (block 64) to the one given.</summary>
    static byte[] Rdb(int blocks, int highCylinder)
    {
        var disk = new byte[blocks * 512];
        // Block 0 holds the RDSK block and block 1 the one PART block, named DH0.
        Block(disk, 0, "RDSK", b =>
        {
            BinaryPrimitives.WriteInt32BigEndian(b[16..], 512);
            BinaryPrimitives.WriteInt32BigEndian(b[24..], -1);
            BinaryPrimitives.WriteInt32BigEndian(b[28..], 1);
            BinaryPrimitives.WriteInt32BigEndian(b[32..], -1);
        });
        Block(disk, 1, "PART", b =>
        {
            BinaryPrimitives.WriteInt32BigEndian(b[16..], -1);
            b[36] = 3;
            "DH0"u8.CopyTo(b[37..]);
            int[] env = [16, 128, 0, 1, 1, 32, 2, 0, 0, 2, highCylinder, 0, 0, 0, 0, 0, 0x444F5301];
            for (int i = 0; i < env.Length; i++) BinaryPrimitives.WriteInt32BigEndian(b[(128 + 4 * i)..], env[i]);
        });
        return disk;
    }

    [Fact]
    public void HdfWithAnRdbOpensItsPartitionByName()
    {
        // 128 blocks with high cylinder 3 give a partition of 64 blocks starting at block 64.
        var disk = Rdb(128, 3);
        var start = Filled(512, 7);
        start.CopyTo(disk, 64 * 512);
        var path = Save("disk.hdf", disk);

        // Partitions are offered as the path followed by "::" and their name.
        Assert.Equal([path + "::DH0"], DiskReaders.PartitionEntries(path));
        var image = DiskReaders.Open(path + "::DH0");

        Assert.True(image.IsHardDisk);
        Assert.Equal(64, image.Sectors.Count);
        Assert.Equal(start, image.Sectors[0].Data);
        // The facts name the partition with its DOS type.
        Assert.Contains(image.Facts, f => f.Value.Contains("DH0 · DOS\\1"));
        // An HDZ that is no gzip lists nothing, and the path is offered as it is.
        Assert.Empty(DiskReaders.PartitionEntries(Save("bad.hdz", new byte[100])));
    }

    /// <summary>An FFS volume written into the blocks given: its boot block, root, bitmap and one file, "Hello".</summary>
    static void AmigaDos(byte[] disk, int first, int blocks, byte[] content)
    {
        // B(n) is block n of the volume, counted from first, so the same layout works on a whole
        // disk or inside a partition.
        Span<byte> B(int n) => disk.AsSpan((first + n) * 512, 512);
        void L(int n, int at, uint v) => BinaryPrimitives.WriteUInt32BigEndian(B(n)[at..], v);
        void Sum(int n, int at)
        {
            uint sum = 0;
            for (int i = 0; i < 512; i += 4) sum += BinaryPrimitives.ReadUInt32BigEndian(B(n)[i..]);
            L(n, at, 0u - sum);
        }
        "DOS\u0001"u8.CopyTo(B(0));
        // The root sits at the middle (1,760 blocks → 880, 224 → 112, 200 → 100), followed by the
        // bitmap, the file header and the file's single data block.
        int root = (blocks + 1) / 2, file = root + 2, hash = 5;
        // The name hash: starting at 5, "HELLO" gives 137, 1850, 1598, 370, 793. Then 793 % 72 = 1
        // puts the header in hash slot 1, at offset 28.
        foreach (var c in "HELLO") hash = (hash * 13 + c) & 0x7FF;
        // The root: hash table, bitmap valid, its bitmap block, the name; then the file's header and its one block.
        foreach (var (at, v) in new[] { (0, 2u), (12, 72u), (24 + hash % 72 * 4, (uint)file), (312, ~0u), (316, (uint)root + 1), (508, 1u) }) L(root, at, v);
        "\u0004Work"u8.CopyTo(B(root)[432..]);
        Sum(root, 20);
        // The header lists itself, one data block at 16 and in the list slot at 308, the size at
        // 324 and the root as parent at 500.
        foreach (var (at, v) in new[] { (0, 2u), (4, (uint)file), (8, 1u), (16, (uint)file + 1), (308, (uint)file + 1), (324, (uint)content.Length), (500, (uint)root), (508, unchecked((uint)-3)) }) L(file, at, v);
        "\u0005Hello"u8.CopyTo(B(file)[432..]);
        Sum(file, 20);
        content.CopyTo(B(file + 1));
        // Bits count from block 2. Root, bitmap, header and data stay in use, and every other
        // block is marked free.
        for (int n = 2; n < blocks; n++)
            if (n < root || n > file + 1) B(root + 1)[4 + (n - 2) / 32 * 4 + 3 - (n - 2) % 32 / 8] |= (byte)(1 << (n - 2) % 8);
        Sum(root + 1, 0);
    }

    [Fact]
    public void AmigaDosExtensionBlockNamingItselfEndsTheFile()
    {
        // In the 1,760-block layout the root is 880, the file header 882 and the data 883.
        var adf = new byte[1760 * 512];
        AmigaDos(adf, 0, 1760, "hello world"u8.ToArray());
        // The header (882) goes on to extension block 884, which lists data block 883 and goes on to itself.
        foreach (var (block, at, value) in new[] { (882, 504, 884u), (884, 0, 16u), (884, 4, 884u), (884, 8, 1u), (884, 308, 883u), (884, 500, 882u), (884, 504, 884u) })
            BinaryPrimitives.WriteUInt32BigEndian(adf.AsSpan(block * 512 + at), value);

        var file = Assert.Single(Analyse(Save("loop.adf", adf)).Volume.AllEntries);

        // The data block is listed twice, once from the header's list and once from the
        // extension's. The second visit to 884 ends the chain.
        Assert.Equal([883, 883], file.DataBlocks);
        Assert.Equal([884], file.ExtensionBlocks);
        Assert.Contains("extension pointer 884 loops back to an extension block already read", file.Problems);
    }

    [Theory]
    [InlineData("disk.hdf", "::DH0")]
    [InlineData("disk.hdz", "::DH0")]
    [InlineData("plain.hdz", "")]
    public void HardDiskListsItsPartitionWhoseAmigaDosFileOpensOnABlankGrid(string name, string partition)
    {
        byte[] disk;
        // The RDB disk has 300 blocks, with a 224-block volume placed at block 64 inside DH0. The
        // plain disk is a 200-block volume from block 0 with no partition table.
        if (partition != "") AmigaDos(disk = Rdb(300, 8), 64, 224, "hello world"u8.ToArray());
        else AmigaDos(disk = new byte[200 * 512], 0, 200, "hello world"u8.ToArray());
        if (name.EndsWith(".hdz"))
        {
            using var packed = new MemoryStream();
            // The GZipStream is disposed before ToArray so all compressed bytes are flushed.
            using (var gzip = new GZipStream(packed, CompressionLevel.Fastest)) gzip.Write(disk);
            disk = packed.ToArray();
        }
        var path = Save(name, disk);

        // Without an RDB the path is listed as it is, with no partition suffix.
        Assert.Equal([path + partition], DiskReaders.PartitionEntries(path));
        var a = Analyse(path + partition);

        var amiga = Assert.IsType<DiskAnalyzer.Amiga.FileSystem.AmigaVolume>(a.Volume);
        Assert.Equal(("Work", "Hello"), (amiga.Name, Assert.Single(amiga.AllEntries).Name));
        Assert.Equal("hello world"u8.ToArray(), amiga.ReadFile(amiga.AllEntries.First()));
        Assert.Empty(amiga.Problems);
        // Hard disks leave all 83 × 2 = 166 grid cells blank.
        Assert.Equal(new string(' ', 166), Grid(a) + Grid(a, 1));
    }

    // ---- Flux ----

    /// <summary>The flux of cells, each interval the ticks from one set cell to the next.</summary>
    static int[] Flux(byte[] cells, int ticks)
    {
        // A set cell ends an interval of run × ticks. For example, cells 0 1 0 0 1 at 80 ticks
        // give 160 and 240. Zeros after the last set cell are dropped.
        var flux = new List<int>();
        int run = 0;
        foreach (var cell in cells)
        {
            run++;
            if (cell == 0) continue;
            flux.Add(run * ticks);
            run = 0;
        }
        return [.. flux];
    }

    /// <summary>An SCP of one revolution a track at 40 MHz; heads 0 for both sides, 1 for side 0.</summary>
    static byte[] Scp(int heads, params (int Track, int[] Flux)[] tracks)
    {
        // A 0x2B0-byte header; from 0x10 each track's file offset takes 4 bytes, in the machine's
        // byte order as BitConverter writes it.
        var file = new List<byte>([.. "SCP"u8, .. new byte[0x2B0 - 3]]);
        (file[3], file[4], file[5], file[0x0A]) = (0x19, 0x04, 1, (byte)heads);
        foreach (var (track, flux) in tracks)
        {
            var at = BitConverter.GetBytes(file.Count);
            for (int i = 0; i < 4; i++) file[0x10 + 4 * track + i] = at[i];
            file.AddRange([.. "TRK"u8, (byte)track]);
            // Each track block records its total ticks, its interval count, and 16, which is where
            // the intervals start (4 bytes of "TRK" plus the number, then 12 bytes of fields). The
            // intervals are 16-bit big-endian.
            foreach (var v in new[] { flux.Sum(), flux.Length, 16 }) file.AddRange(BitConverter.GetBytes(v));
            foreach (var f in flux) file.AddRange([(byte)(f >> 8), (byte)f]);
        }
        return [.. file];
    }

    [Fact]
    public void ScpOfAnAmigaDosTrackDecodesItsSectors()
    {
        // One revolution at 2 µs a cell, 80 ticks of the 40 MHz clock.
        var file = Scp(1, (0, Flux(AmigaTrack(0), 80)));
        // One revolution of 100,000 cells at 80 ticks each.
        var image = DiskReaders.Open(Save("amiga.scp", file));

        Assert.Equal("SCP", image.Format);
        Assert.Equal(1, image.Tracks[0].Revolutions.Count);
        Assert.All(image.Sectors.Take(11), s => Assert.Equal(SectorState.Good, s.State));
        Assert.Equal(Enumerable.Range(0, 11).SelectMany(s => SectorData(0, s)), image.ToAdf()[..(11 * 512)]);
        // Only track 0 is present, so sector 11, the first of the next track, is missing.
        Assert.Equal(SectorState.Missing, image.Sectors[11].State);
    }

    /// <summary>A CAPS chunk: its name, length and CRC-32, its fields, then any data after it.</summary>
    static byte[] Chunk(string id, byte[] after, params uint[] fields)
    {
        // The chunk's length and CRC cover only the chunk itself. The CRC is computed with its
        // field still zero, and the after bytes are appended outside both.
        var c = new byte[12 + 4 * fields.Length];
        Encoding.ASCII.GetBytes(id).CopyTo(c, 0);
        BinaryPrimitives.WriteUInt32BigEndian(c.AsSpan(4), (uint)c.Length);
        for (int i = 0; i < fields.Length; i++) BinaryPrimitives.WriteUInt32BigEndian(c.AsSpan(12 + 4 * i), fields[i]);
        BinaryPrimitives.WriteUInt32BigEndian(c.AsSpan(8), Crc32.Compute(c));
        return [.. c, .. after];
    }

    /// <summary>
    /// The DATA fields: area length in bytes and in bits, the area's CRC, and the key that ties it
    /// to its record.
    /// </summary>
    static byte[] Data(byte[] area, uint key) => Chunk("DATA", area, (uint)area.Length, (uint)area.Length * 8, Crc32.Compute(area), key);

    static byte[] Packed(byte[] cells)
    {
        // Eight cells per byte, first cell in the top bit; 100,000 cells pack into 12,500 bytes.
        var bytes = new byte[cells.Length / 8];
        for (int i = 0; i < cells.Length; i++) bytes[i / 8] |= (byte)(cells[i] << 7 - i % 8);
        return bytes;
    }

    [Fact]
    public void IpfTrackOfOneRawBlockDecodesAndADamagedAreaIsNoted()
    {
        // One block: a descriptor (100,000 cells, sizes in bits, its stream at 32), then one raw element.
        uint[] descriptor = [100_000, 0, 0, 1, 1, 4, 0, 32];
        var area = descriptor.SelectMany(d => new[] { (byte)(d >> 24), (byte)(d >> 16), (byte)(d >> 8), (byte)d })
            .Concat(new byte[] { 3 << 5 | 4, 0x01, 0x86, 0xA0 }).Concat(Packed(AmigaTrack(0))).Append((byte)0).ToArray();
        byte[] ipf = [.. Chunk("CAPS", []), .. Chunk("INFO", [], 1, 2, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 0),
            .. Chunk("IMGE", [], 0, 0, 2, 1, 12500, 0, 0, 100_000, 0, 100_000, 1, 0, 0, 1, 0, 0, 0), .. Data(area, 1)];

        var image = DiskReaders.Open(Save("one.ipf", ipf));
        Assert.Equal("IPF", image.Format);
        Assert.All(image.Sectors.Take(11), s => Assert.Equal(SectorState.Good, s.State));
        Assert.Equal(Enumerable.Range(0, 11).SelectMany(s => SectorData(0, s)), image.ToAdf()[..(11 * 512)]);

        // This byte lies in the DATA area, so the area's CRC no longer matches. The reader notes
        // it rather than refusing the file.
        ipf[^100] ^= 0xFF;
        Assert.Contains("the data of DATA record 1 has a wrong CRC", DiskReaders.Open(Save("bad.ipf", ipf)).Notes);
    }

    [Fact]
    public void CtRawDumpOfTwoReadsDecodesBothAndAnotherRawIsRefused()
    {
        // Two reads of the track: the first stored, the second the same cells 3 later, as runs of the first shifted 5 bits.
        var first = Packed(AmigaTrack(0));
        var stream = new List<byte> { 2, 0x30, 0xD4, 0x30, 0xD4 };
        stream.AddRange(first);
        // The second read is built from pieces copied from the first, each up to 4,000 bytes:
        // offsets 0, 4000, 8000 and 12000, lengths 4,000 ×3 and 499.
        for (int from = 0; from < 12499; from += 4000)
        {
            int n = Math.Min(4000, 12499 - from);
            stream.AddRange([(byte)(0xD0 | n >> 8), (byte)n, (byte)(from >> 8), (byte)from]);
        }
        stream.AddRange([0, 1, 0xAA]);
        // The bytes the copies must produce: every byte of the first read shifted by 5 bits, then
        // 0xAA, 12,500 bytes in all.
        var second = Enumerable.Range(0, 12499).Select(i => (byte)((first[i] << 8 | first[i + 1]) >> 5)).Append((byte)0xAA);
        byte[] Pack(byte[] unpacked, byte[] packed)
        {
            // A 24-byte header: "PACK", the unpacked length and CRC, the packed length and CRC,
            // then at 20 a CRC over the header taken with that field still zero.
            var h = new byte[24];
            "PACK"u8.CopyTo(h);
            uint[] fields = [(uint)unpacked.Length, Crc32.Compute(unpacked), (uint)packed.Length, Crc32.Compute(packed)];
            for (int i = 0; i < 4; i++) BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(4 + 4 * i), fields[i]);
            BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(20), Crc32.Compute(h));
            return [.. h, .. packed];
        }
        byte[] timing = Pack([], []), cells = Pack([.. first, .. second], [.. stream]);
        // Two 4-byte big-endian lengths, then the two packs. Only the low bytes are written, as
        // the lengths fit in them.
        byte[] dump = [0, 0, 0, (byte)timing.Length, 0, 0, (byte)(cells.Length >> 8), (byte)cells.Length, .. timing, .. cells];

        // The dump sits in a DATA area whose key 7 matches the TRCK record's.
        var image = DiskReaders.Open(Save("dump.raw", [.. Chunk("CAPS", []), .. Chunk("TRCK", [], 1, 0, 0, 7), .. Data(dump, 7)]));

        Assert.Equal(("CT Raw", 2), (image.Format, image.Tracks[0].Revolutions.Count));
        // Every sector decodes good in both reads.
        Assert.All(image.Sectors.Take(11), s => Assert.Equal((SectorState.Good, 2), (s.State, s.GoodReads)));
        // A .raw file that does not start with a CAPS chunk is refused.
        Assert.Throws<DiskFormatException>(() => DiskReaders.Open(Save("other.raw", [0x0D, 4, 0, 0, .. new byte[100]])));
    }

    // ---- Archives and refusals ----

    [Fact]
    public void ZipOfTwoAdfsListsBothAndOpensTheOneNamed()
    {
        var path = Path.Combine(folder, "two.zip");
        // Two full-size ADFs with different seeds, so the test can tell which one opened.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (name, seed) in new[] { ("one.adf", 1), ("two.adf", 2) })
                using (var s = zip.CreateEntry(name).Open())
                    s.Write(Filled(901120, seed));

        var entries = DiskReaders.ArchiveEntries(path);
        // Entries are listed as the path, "::", and the entry name, in archive order.
        Assert.Equal([path + "::one.adf", path + "::two.adf"], entries);
        var image = DiskReaders.Open(entries[1]);

        Assert.Equal(("ADF", 1760), (image.Format, image.Sectors.Count));
        Assert.Equal(Filled(901120, 2), image.ToAdf());
        // The archive's stored CRC-32 of the entry is checked and reported as right.
        Assert.Contains(image.Facts, f => f.Key == "Archive CRC32" && f.Value.StartsWith("right"));
    }

    [Theory]
    [InlineData("cut.d64", "", 1000)]
    [InlineData("cut.dms", "DMS!", 30)]
    [InlineData("cut.g64", "GCR-1541\0\u0054", 200)]
    [InlineData("cut.scp", "SCP", 100)]
    [InlineData("cut.nib", "MNIB-1541-RAW", 100)]
    [InlineData("cut.adf", "", 5000)]
    public void ATruncatedFileIsRefused(string name, string start, int length)
    {
        // Each file is too short for its format, some holding only their signature, and Open must
        // refuse every one.
        var file = new byte[length];
        Encoding.Latin1.GetBytes(start).CopyTo(file, 0);
        Assert.Throws<DiskFormatException>(() => DiskReaders.Open(Save(name, file)));
    }
}
