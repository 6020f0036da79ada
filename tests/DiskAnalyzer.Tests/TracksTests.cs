/*
 * Builds disk images in memory and checks that the readers, decoders and analysis recover what was
 * written. Images are plain or gzipped ADFs, UAE-1ADF files with some tracks given as raw cells,
 * KryoFlux streams made from cell arrays, and IBM MFM sectors written through the Mfm builder. The
 * helpers at the top only produce bytes. Each test passes those bytes to DiskReaders,
 * KryoFluxStream.Parse, BitStream.Decode, the sector finders, TrackFormats.Probe or
 * DiskAnalysis.Run. It then compares the decoded data with SectorData(track, sector), which fills
 * each block the same way on both sides.
 */
using System.Buffers.Binary;
using System.Text;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Flux;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Amiga.FileSystem;
using DiskAnalyzer.Disks.Tracks;
using DiskAnalyzer.Volumes;
using static DiskAnalyzer.Tests.Builders;

namespace DiskAnalyzer.Tests;

public class TracksTests
{
    /// <summary>
    /// Lays out 160 tracks of spt 512-byte blocks, each filled by SectorData(track, sector) at
    /// offset (t * spt + s) * 512; with spt 11, track 3 sector 4 lands at 37 * 512 = 18944.
    /// </summary>
    static byte[] AdfBytes(int spt = 11)
    {
        var adf = new byte[160 * spt * 512];
        for (int t = 0; t < 160; t++)
            for (int s = 0; s < spt; s++)
                SectorData(t, s).CopyTo(adf, (t * spt + s) * 512);
        return adf;
    }

    /// <summary>A UAE-1ADF of 160 tracks: the raw ones given as cells, the rest AmigaDOS tracks of the ADF.</summary>
    static byte[] ExtendedAdfBytes(byte[] adf, int spt, Dictionary<int, byte[]> raw)
    {
        int trackBytes = spt * 512;
        // The ASCII signature is followed by four bytes ending in 160, the track count, before the
        // per-track table.
        var file = new List<byte>(Encoding.ASCII.GetBytes("UAE-1ADF")) { 0, 0, 0, 160 };
        // Bodies are held back because every 12-byte table entry must come before the first body.
        var bodies = new List<byte[]>();
        for (int t = 0; t < 160; t++)
        {
            byte[] body;
            int bits;
            if (raw.TryGetValue(t, out var cells))
            {
                // Packs one cell per bit, first cell in the top bit: cell i goes to byte i / 8 at
                // bit 7 - i % 8, since subtraction binds tighter than the shift. Ten cells make
                // two bytes, and the last six bits stay zero.
                body = new byte[(cells.Length + 7) / 8];
                for (int i = 0; i < cells.Length; i++) body[i / 8] |= (byte)(cells[i] << 7 - i % 8);
                // The exact cell count is stored, so the padding bits of the last byte are not
                // read as cells.
                bits = cells.Length;
            }
            else { body = adf[(t * trackBytes)..((t + 1) * trackBytes)]; bits = body.Length * 8; }
            // Entry layout: two zero bytes, a big-endian type (1 for raw cells, 0 for an AmigaDOS
            // track), then the body length in bytes and the length in bits.
            var entry = new byte[12];
            BinaryPrimitives.WriteUInt16BigEndian(entry.AsSpan(2), (ushort)(raw.ContainsKey(t) ? 1 : 0));
            BinaryPrimitives.WriteUInt32BigEndian(entry.AsSpan(4), (uint)body.Length);
            BinaryPrimitives.WriteUInt32BigEndian(entry.AsSpan(8), (uint)bits);
            file.AddRange(entry);
            bodies.Add(body);
        }
        foreach (var b in bodies) file.AddRange(b);
        return [.. file];
    }


    /// <summary>
    /// Sample and index clocks written into each made stream's info block. StreamOf also uses them
    /// to turn cell times into sample and index-counter units, so parsed times match what was
    /// built.
    /// </summary>
    const double Sck = 24027428.5714285, Ick = 3003428.5714285625;

    static void Oob(List<byte> to, int type, params uint[] words)
    {
        // Out-of-band header: 0x0D, the block type, then a two-byte length of four bytes per word,
        // then the words little-endian.
        to.AddRange([0x0D, (byte)type, (byte)(words.Length * 4), 0]);
        foreach (var w in words) { var b = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, w); to.AddRange(b); }
    }

    /// <summary>A KryoFlux stream of the cells read round and round at 2 µs a cell, an index at each turn's start.</summary>
    static byte[] StreamOf(byte[] cells, int turns)
    {
        var isb = new List<byte>();
        var indexes = new List<(uint Position, uint Sample, uint Counter)>();
        var info = Encoding.ASCII.GetBytes($"name=KryoFlux DiskSystem, version=3.00s, sck={Sck}, ick={Ick}\0");
        // Samples per 2 µs cell, about 48.05 with Sck.
        double perCell = 2e-6 * Sck;
        long last = 0, cell = 0;
        int flux = 0;
        for (int t = 0; t < turns; t++)
            for (int i = 0; i < cells.Length; i++, cell++)
            {
                // Time comes from the total cell count rather than a running sum, so rounding
                // never drifts across turns.
                long now = (long)Math.Round(cell * perCell);
                // The index falls in the flux under way: its position is that flux's, its sample count what it has run.
                if (i == 0) indexes.Add(((uint)isb.Count, (uint)(now - last), (uint)Math.Round(cell * 2e-6 * Ick)));
                // A zero cell makes no flux, and its time carries into the next one's interval.
                if (cells[i] == 0) continue;
                long interval = now - last;
                last = now;
                // Only the low byte is kept, so the gap between ones must stay under 256 samples,
                // that is five cells at most at this clock.
                isb.Add((byte)interval);
                flux++;
            }
        var file = new List<byte>();
        // Info block, type 4, holding the NUL-terminated key=value text.
        file.AddRange([0x0D, 4, (byte)info.Length, 0]);
        file.AddRange(info);
        // A type-1 block giving stream position 0, which matches since no flux byte has come yet.
        Oob(file, 1, 0, 0);
        file.AddRange(isb);
        // Index blocks follow all flux bytes; their positions still point back into the flux.
        foreach (var (position, sample, counter) in indexes) Oob(file, 2, position, sample, counter);
        // End block with the final stream position and status 0, then the four-byte end-of-file
        // marker.
        Oob(file, 3, (uint)isb.Count, 0);
        file.AddRange([0x0D, 0x0D, 0x0D, 0x0D]);
        return [.. file];
    }

    [Fact]
    public void KryoFluxStreamParsesEachBlockKindAndPlacesIndexesInTheirFlux()
    {
        // Decodes as 0x20 (one byte, 32), 0x01 0x10 (0x110), 0x0C 0x12 0x34 (0x1234), three no-op
        // forms, then overflow 0x0B and 0x20, which together make 0x10020. That is 14 bytes in
        // all.
        var file = new List<byte> { 0x20, 0x01, 0x10, 0x0C, 0x12, 0x34, 0x08, 0x09, 0, 0x0A, 0, 0, 0x0B, 0x20 };
        var info = Encoding.ASCII.GetBytes("name=KryoFlux DiskSystem, sck=24000000, ick=3000000\0");
        file.AddRange([0x0D, 4, (byte)info.Length, 0]);
        file.AddRange(info);
        // Indexes at bytes 12 (the overflow) and 13 both fall in the fourth flux, 100 samples in.
        Oob(file, 2, 12, 100, 1000);
        Oob(file, 2, 13, 100, 601000);
        Oob(file, 3, 14, 0);
        file.AddRange([0x0D, 0x0D, 0x0D, 0x0D]);

        var s = KryoFluxStream.Parse([.. file]);

        Assert.Equal([32, 0x110, 0x1234, 0x10020], s.Flux);
        // First index time: 32 + 0x110 + 0x1234 = 4964, plus 100 samples gives 5064. The second
        // index adds the 0x10000 overflow.
        Assert.Equal([(3, 5064L), (3, 32 + 0x110 + 0x1234 + 0x10000 + 100L)], s.Indexes.Select(x => (x.FluxIndex, x.Time)));
        Assert.Equal(24_000_000, s.SampleClock);
        Assert.True(s.ClocksFromDevice);
        Assert.Equal("KryoFlux DiskSystem", s.InfoValue("name"));
        Assert.Equal(1, s.Revolutions);
        // The index counters differ by 600000 ticks at 3000000 a second, which is 0.2 s.
        Assert.Equal(0.2, s.RevolutionSecondsByIndexClock(0), 6);
        Assert.Equal(0u, s.EndStatus);
        Assert.Empty(s.Problems);
    }

    [Theory]
    [InlineData(new byte[] { 0x20, 0x0D, 1, 8, 0, 5, 0, 0, 0, 0, 0, 0, 0, 0x0D, 0x0D, 0x0D, 0x0D }, 1, "stream position 5 given where 1 bytes had come")]
    [InlineData(new byte[] { 0x20, 0x0C, 0x12 }, 0, "the stream ends inside a flux block")]
    [InlineData(new byte[] { 0x20, 0x0D, 2, 12, 0, 1 }, 0, "the stream ends inside an out-of-band block of type 2")]
    [InlineData(new byte[] { 0x20, 0x21 }, 0, "the stream has no end-of-file block")]
    public void KryoFluxStreamNotesWhatIsWrongWithIt(byte[] file, int positionErrors, string problem)
    {
        var s = KryoFluxStream.Parse(file);

        Assert.Contains(problem, s.Problems);
        Assert.Equal(positionErrors, s.PositionChecksFailed);
        // None of these streams has an info block, so the clock stays at its default near Sck and
        // is not marked as coming from the device.
        Assert.Equal(24027428.57, s.SampleClock, 1);
        Assert.False(s.ClocksFromDevice);
    }

    [Theory]
    [InlineData(1.0)]
    [InlineData(1.03)]
    [InlineData(0.97)]
    public void DataSeparatorFollowsAFastOrSlowDriveBackToTheCells(double speed)
    {
        var cells = AmigaTrack(7);
        var rng = new Random(1);
        var flux = new List<int>();
        double at = 0, last = 0;
        for (int i = 0; i < cells.Length; i++)
        {
            // The cell width is scaled by speed, so the separator, told 48, must lock to 46.56 or
            // 49.44.
            at += 48 * speed;
            if (cells[i] == 0) continue;
            // Jitter of -4 to 4 samples. The next interval is measured from this rounded time, so
            // jitter does not build up.
            double jittered = at + rng.Next(-4, 5);
            flux.Add((int)Math.Round(jittered - last));
            last = Math.Round(jittered);
        }

        var bits = BitStream.Decode([.. flux], 48);
        var hits = AmigaMfm.FindSectors(bits, [0]);

        Assert.Equal(11, hits.Count(h => h.HeaderOk && h.DataOk && h.Track == 7));
        // A precision of 0 means the measured average must round to the same whole number as 48 *
        // speed.
        Assert.Equal(48 * speed, bits.AverageCell, 0);
        // A time past the end maps to the bit count.
        Assert.Equal(bits.Count, bits.BitAt(long.MaxValue));
        Assert.All(hits, h => Assert.Equal(h.Bit, bits.BitAt(h.Time)));
    }

    /// <summary>An IBM sector: gap, sync, ID field, gap, sync, data field; the data CRC spoilt where asked.</summary>
    static void IbmSector(Mfm m, int c, int h, int r, byte[] data, bool badData)
    {
        // CRC-CCITT, polynomial 0x1021, starting at 0xFFFF, taken most significant bit first. The
        // callers include the three 0xA1 sync bytes, as IBM MFM does.
        static ushort Crc(IEnumerable<byte> bytes)
        {
            ushort crc = 0xFFFF;
            foreach (var x in bytes)
                for (int k = 7; k >= 0; k--)
                    crc = (ushort)(((crc >> 15 ^ x >> k) & 1) != 0 ? crc << 1 ^ 0x1021 : crc << 1);
            return crc;
        }
        void Field(byte[] bytes, ushort crc)
        {
            // Twelve zero bytes and three syncs before each field, and 22 bytes of 0x4E after the
            // CRC.
            for (int i = 0; i < 12; i++) m.Byte(0);
            m.Sync(); m.Sync(); m.Sync();
            foreach (var b in bytes) m.Byte(b);
            m.Byte(crc >> 8); m.Byte(crc & 0xFF);
            for (int i = 0; i < 22; i++) m.Byte(0x4E);
        }
        // ID mark 0xFE, cylinder, head, record, and size code 2, meaning 512-byte sectors.
        byte[] id = [0xFE, (byte)c, (byte)h, (byte)r, 2];
        Field(id, Crc([0xA1, 0xA1, 0xA1, .. id]));
        byte[] field = [0xFB, .. data];
        // A spoilt CRC differs from the right one only in its low bit, which the test of IBM
        // sectors checks exactly.
        Field(field, (ushort)(Crc([0xA1, 0xA1, 0xA1, .. field]) ^ (badData ? 1 : 0)));
    }

    [Fact]
    public void IbmSectorsAreNumberedByTrackAndFromZeroWithTheirCrcsChecked()
    {
        var m = new Mfm();
        // Cylinder 5 head 1 is track 11, and record 1 becomes sector 0. There are no indexes, so
        // no revolution is assigned.
        IbmSector(m, 5, 1, 1, SectorData(11, 0), false);
        IbmSector(m, 5, 1, 2, SectorData(11, 1), true);

        var hits = IbmMfm.FindSectors(BitStream.FromCells([.. m.Cells], m.Cells.Count), []);

        Assert.Equal([(11, 0, true, true), (11, 1, true, false)], hits.Select(x => (x.Track, x.Sector, x.HeaderOk, x.DataOk)));
        Assert.True(hits.All(x => x.Ibm && x.Revolution == -1));
        Assert.Equal(SectorData(11, 0), hits[0].Data);
        Assert.Equal(SectorData(11, 1), hits[1].Data);
        Assert.Equal(hits[1].DataChecksumComputed ^ 1, hits[1].DataChecksumStored);
    }

    [Theory]
    [InlineData("amiga", "amigados", 11)]
    [InlineData("ibm", "ibm", 9)]
    [InlineData("noise", "unformatted", 0)]
    public void LayoutSearchNamesWhatATrackHolds(string kind, string id, int valid)
    {
        byte[] cells;
        if (kind == "amiga") cells = AmigaTrack(4);
        else if (kind == "ibm")
        {
            var m = new Mfm();
            // Cylinder 2 head 0 is track 4, the track the probe is told to expect.
            for (int r = 1; r <= 9; r++) IbmSector(m, 2, 0, r, SectorData(4, r - 1), false);
            while (m.Cells.Count < 100_000) m.Byte(0x4E);
            cells = [.. m.Cells];
        }
        else { cells = new byte[100_000]; new Random(3).NextBytes(cells); cells = [.. cells.Select(c => (byte)(c & 1))]; }
        var search = new FormatSearch();

        // Index marks at 0 and the end make the cells one revolution.
        var found = TrackFormats.Probe(search, 4, TrackStream.FromCells(cells, [0, cells.Length], 2000), false, false, false);

        Assert.Equal(id, found[0].Id);
        Assert.True(found[0].Complete);
        Assert.Equal(valid, found[0].ValidSectors);
        Assert.Equal(kind == "amiga", found[0].OnAmigaDos);
        Assert.Empty(search.DecoderErrors);
    }

    /// <summary>
    /// Uses the same .adf name as the plain images, so the reader has to tell the extended form
    /// from its bytes.
    /// </summary>
    static DiskImage ReadExtended(byte[] file) => DiskReaders.OpenBytes("test.adf", file);

    /// <summary>Stream files written to a folder of their own and opened as a dump.</summary>
    static DiskImage OpenDump(params (string Name, byte[] Bytes)[] files)
    {
        // The folder is deleted in finally even if Open throws. The image must therefore hold
        // everything it read before returning.
        var folder = Directory.CreateTempSubdirectory("kryoflux").FullName;
        try
        {
            foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(folder, name), bytes);
            return DiskReaders.Open(folder);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Theory]
    [InlineData("test.adf", 11, "ADF")]
    [InlineData("test.adf", 22, "ADF")]
    [InlineData("test.adz", 11, "ADZ")]
    public void AdfReadsEveryBlockUncheckedOnItsGrid(string name, int spt, string format)
    {
        var adf = AdfBytes(spt);
        var file = adf;
        if (format == "ADZ")
        {
            var packed = new MemoryStream();
            // The gzip stream is disposed before ToArray, so its trailer is written.
            using (var gz = new System.IO.Compression.GZipStream(packed, System.IO.Compression.CompressionMode.Compress)) gz.Write(adf);
            file = packed.ToArray();
        }
        var disk = DiskReaders.OpenBytes(name, file);

        Assert.Equal(format, disk.Format);
        Assert.Equal(new DiskGeometry(80, 2, spt), disk.Geometry);
        Assert.All(disk.Sectors, s => Assert.Equal(SectorState.Unchecked, s.State));
        Assert.Equal(SectorData(3, 4), disk.Sectors[3 * spt + 4].Data);
        // Round trip: the unchecked blocks write back to the same bytes.
        Assert.Equal(adf, disk.ToAdf());
    }

    [Fact]
    public void ExtendedAdfRawTrackDecodesToTheAdfsSectors()
    {
        var adf = AdfBytes();
        var disk = ReadExtended(ExtendedAdfBytes(adf, 11, new() { [0] = AmigaTrack(0), [1] = AmigaTrack(1) }));
        var plain = DiskReaders.OpenBytes("test.adf", adf);

        Assert.Equal(plain.Geometry, disk.Geometry);
        for (int b = 0; b < plain.Sectors.Count; b++) Assert.Equal(plain.Sectors[b].Data, disk.Sectors[b].Data);
        // Only tracks 0 and 1 were given as cells, and their 22 sectors are checked. Sector 22
        // comes from plain track data and stays Unchecked.
        Assert.All(disk.Sectors.Take(22), s => Assert.Equal(SectorState.Good, s.State));
        Assert.Equal(SectorState.Unchecked, disk.Sectors[22].State);
        var layout = disk.Tracks[1].Formats[0];
        Assert.True(layout.Complete && layout.OnAmigaDos);
        Assert.Equal(11, layout.ValidSectors);
        // Track 1 covers ADF bytes 5632 to 11264.
        Assert.Equal(adf[(11 * 512)..(22 * 512)], layout.Data);
    }

    [Theory]
    [InlineData(11)]
    [InlineData(22)]
    public void ExtendedAdfOfAmigaDosTracksTakesItsSectorCountFromTheTrackLength(int spt)
    {
        var adf = AdfBytes(spt);
        // With no raw tracks, each body is spt * 512 bytes, from which the reader takes its sector
        // count.
        var disk = ReadExtended(ExtendedAdfBytes(adf, spt, []));

        Assert.Equal(new DiskGeometry(80, 2, spt), disk.Geometry);
        Assert.Equal(SectorData(5, spt - 1), disk.Sectors[5 * spt + spt - 1].Data);
    }

    [Fact]
    public void BadHeaderChecksumAndMissingSectorAreMarked()
    {
        var adf = AdfBytes();
        var disk = ReadExtended(ExtendedAdfBytes(adf, 11, new() { [2] = AmigaTrack(2, skip: 5, badHeader: 3), [3] = AmigaTrack(3, badHeader: 3) }));
        // Sectors 22 to 32 are track 2.
        var states = disk.Sectors.Skip(22).Take(11).Select(s => s.State).ToList();

        Assert.Equal(SectorState.HeaderChecksum, states[3]);
        Assert.Equal(SectorState.Missing, states[5]);
        Assert.Equal(9, states.Count(s => s == SectorState.Good));
        // A sector whose header checksum fails still keeps its data.
        Assert.Equal(SectorData(2, 3), disk.Sectors[22 + 3].Data);
        var hit = disk.Tracks[2].Hits.Single(h => h.Sector == 3);
        Assert.False(hit.HeaderOk);
        Assert.NotEqual(hit.HeaderChecksumStored, hit.HeaderChecksumComputed);
        var layout = disk.Tracks[2].Formats[0];
        Assert.False(layout.Complete);
        Assert.Equal([true, true, true, false, true, false, true, true, true, true, true], layout.SectorValid);

        // Marks are indexed by cylinder then head, so track 2 is [1, 0] and track 3 is [1, 1]. The
        // null arguments are not needed for this image.
        var marks = DiskAnalysis.Run(disk, null!, null!, null!, default).Marks;
        Assert.Equal(('1', TrackState.Error), (marks[1, 0].Symbol, marks[1, 0].State));
        Assert.Equal(('4', TrackState.Error), (marks[1, 1].Symbol, marks[1, 1].State));
        Assert.Equal(TrackState.Good, marks[0, 0].State);
    }

    [Fact]
    public void KryoFluxStreamDecodesToTheTracksSectors()
    {
        var stream = StreamOf(AmigaTrack(0), 3);
        // Three turns give three index marks, hence two full revolutions and three good reads of
        // each sector. Only track 0 is given, so sector 11 is missing.
        var disk = OpenDump(("track00.0.raw", stream));

        Assert.Equal(KryoFluxDisk.FormatName, disk.Format);
        Assert.Equal(new DiskGeometry(80, 2, 11), disk.Geometry);
        for (int s = 0; s < 11; s++)
        {
            Assert.Equal(SectorState.Good, disk.Sectors[s].State);
            Assert.Equal(SectorData(0, s), disk.Sectors[s].Data);
            Assert.Equal(3, disk.Sectors[s].GoodReads);
        }
        Assert.Equal(SectorState.Missing, disk.Sectors[11].State);
        var track = disk.Tracks[0];
        Assert.Equal(2, track.Revolutions.Count);
        Assert.All(track.Revolutions, r => Assert.Equal(0.2, r.Seconds, 3));
        Assert.All(track.Revolutions, r => Assert.Equal(0.2, r.SecondsByIndexClock, 3));
        Assert.Equal(2.0, track.CellMicroseconds, 2);
        Assert.Empty(track.Problems);
        Assert.Contains(new KeyValuePair<string, string>("Device", "KryoFlux DiskSystem 3.00s"), disk.Facts);
    }

    [Fact]
    public void KryoFluxStreamOfIbmTracksBuildsAnIbmDisk()
    {
        byte[] Track(int head)
        {
            var m = new Mfm();
            for (int r = 1; r <= 9; r++) IbmSector(m, 0, head, r, SectorData(head, r - 1), head == 1 && r == 4);
            while (m.Cells.Count < 100_000) m.Byte(0x4E);
            // The track is trimmed to exactly 100000 cells, the same length the other made tracks
            // use.
            return [.. m.Cells.Take(100_000)];
        }
        var zero = StreamOf(Track(0), 2);
        var one = StreamOf(Track(1), 2);
        var disk = OpenDump(("track00.0.raw", zero), ("track00.1.raw", one));

        // Only cylinder 0 has stream files, giving one cylinder of two heads.
        Assert.Equal(new DiskGeometry(1, 2, 9), disk.Geometry);
        Assert.Equal(SectorData(1, 8), disk.Sectors[17].Data);
        // Head 1 record 4 had its data CRC spoilt. That is block 9 + 3, and the other 17 blocks
        // are good.
        Assert.Equal(SectorState.DataChecksum, disk.Sectors[9 + 3].State);
        Assert.Equal(17, disk.Sectors.Count(s => s.State == SectorState.Good));
        Assert.Contains(disk.Facts, f => f.Key == "Track layout" && f.Value.StartsWith("IBM MFM, 9 sectors"));
        Assert.Equal(TrackFormats.Ibm, disk.Tracks[0].Formats[0].Id);
        Assert.True(disk.Tracks[0].Formats[0].Complete);
    }

    [Fact]
    public void AdfIsAnalysedToItsFilesAndACleanGrid()
    {
        var blank = DiskReaders.OpenBytes("test.adf", CompareTests.BlankAdf("Test"));
        var volume = AmigaVolume.Analyse(blank);
        var text = Encoding.ASCII.GetBytes("hello from a test disk");
        var adf = AmigaDosWriter.AddFiles(blank, volume, volume.Root, [new AddItem { Name = "hello.txt", Date = new DateTime(1990, 1, 1), Data = text }]);

        var a = DiskAnalysis.Run(DiskReaders.OpenBytes("test.adf", adf), null!, null!, null!, default);

        var file = Assert.Single(a.Volume.AllEntries, e => e.Name == "hello.txt");
        Assert.Equal(text.Length, file.Size);
        for (int c = 0; c < 80; c++)
            for (int h = 0; h < 2; h++)
                Assert.Equal(TrackState.Good, a.Marks[c, h].State);
        // The marks grid has a row past the image's 80 cylinders, shown as not in the image.
        Assert.Equal(TrackState.NotInImage, a.Marks[80, 0].State);
    }

    [Fact]
    public void ZonedGeometriesOfTheSameCountsAreEqual()
    {
        // Zones are compared by their counts, not by the collection type or reference. Three
        // cylinders of one head give 21 + 21 + 19 = 61 blocks.
        var one = DiskGeometry.Zoned(3, 1, new[] { 21, 21, 19 }, 256);
        var two = DiskGeometry.Zoned(3, 1, new List<int> { 21, 21, 19 }, 256);

        Assert.Equal(one, two);
        Assert.Equal(one.GetHashCode(), two.GetHashCode());
        Assert.NotEqual(one, DiskGeometry.Zoned(3, 1, new[] { 21, 19, 19 }, 256));
        Assert.Equal(61, two.Blocks);
    }
}
