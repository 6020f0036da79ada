using System.Buffers.Binary;
using System.Text;
using DiskAnalyzer.Disks.Tracks;
using DiskAnalyzer.Viruses;

namespace DiskAnalyzer.Disks.Flux;

/// <summary>
/// Writes an Amiga disk as an SPS Interchangeable Preservation Format image: a CAPS record, an
/// INFO record, an IMGE record per track and a DATA record per track followed by its area, each
/// record with its CRC-32. A track's area is a 32-byte descriptor per block (a block runs from one
/// sector's lead-in to the next), then each block's data stream (sync, MFM data, raw and weak
/// elements) and gap stream. The cells come from the best revolution of each track the source
/// holds; a track the source holds only as sectors is rebuilt as AmigaDOS MFM.
/// </summary>
public static class IpfWriter
{
    private const int FlagForwardGap = 1, FlagDataInBits = 4;
    private const int Sync = 1, Data = 2, Raw = 4, Fuzzy = 5;
    /// <summary>The cells before a sector's sync: two MFM words of zeros.</summary>
    private const int Lead = 32;

    /// <summary>One track as written: its cells from where its first block starts, which is
    /// <see cref="StartBit"/> cells after the index.</summary>
    public sealed record Track
    {
        /// <summary>The cells, 0 or 1, from the start of the first block round to it again.</summary>
        public byte[] Cells { get; init; } = [];
        /// <summary>How many cells after the index the cells start.</summary>
        public int StartBit { get; init; }
        /// <summary>The cells that read differently each time, where any do.</summary>
        public bool[]? Weak { get; init; }
        /// <summary>Nothing was formatted on it: written as noise.</summary>
        public bool Noise { get; init; }
        /// <summary>The IPF density type: 1 noise, 2 automatic, 3 and up a protection's own.</summary>
        public int Density { get; init; } = 2;
    }

    /// <summary>What choosing one revolution a track cost.</summary>
    public sealed class Tally
    {
        /// <summary>Revolutions of flux read but not written, over all tracks.</summary>
        public int DroppedRevolutions { get; set; }
        /// <summary>Flux tracks with a sector that read good only in a revolution not written.</summary>
        public int BadChosen { get; set; }
        /// <summary>Tracks whose good reads disagree: weak bits.</summary>
        public int FuzzyTracks { get; set; }
    }

    /// <summary>True for an Amiga disk: not a PC or Atari ST sector image, not a Commodore disk,
    /// and not a flux image whose tracks decoded as IBM.</summary>
    public static bool IsAmiga(DiskImage disk) =>
        disk.Format is not ("PC disk image" or "Atari ST image") && !disk.IsCommodore &&
        !disk.Facts.Any(f => f.Key == "Track layout" && f.Value.StartsWith("IBM MFM", StringComparison.Ordinal));

    /// <summary>Opens the source while keeping each track's cells as its reader decodes them, and
    /// picks the best revolution of each: the one with most good sectors, the first on a tie.</summary>
    public static (DiskImage image, Dictionary<int, Track> allTracks, Tally tally) OpenWithCells(
        string sourcePath, IProgress<(string, double)>? progress, CancellationToken cancel)
    {
        // Each track's revolution is chosen as the reader finishes it, so only the one kept stays in memory.
        var chosen = new Dictionary<int, (Track? Track, Tally Tally)>();
        var before = FluxDisk.CellTap.Value;
        FluxDisk.CellTap.Value = (read, bits, times, fromCells) =>
        {
            var own = new Tally();
            var track = Choose(read, bits, times, fromCells, own);
            lock (chosen) chosen[read.TrackNumber] = (track, own);
        };
        DiskImage image;
        try
        {
            image = DiskReaders.Open(sourcePath, new Progress<(string, double)>(p =>
                progress?.Report((p.Item1, p.Item2 * 0.6))), cancel);
        }
        finally { FluxDisk.CellTap.Value = before; }

        var densities = image.Format == "IPF" ? Densities(DiskReaders.ReadSource(sourcePath)) : [];
        var tally = new Tally();
        var all = new Dictionary<int, Track>();
        foreach (var (number, (track, own)) in chosen)
        {
            tally.DroppedRevolutions += own.DroppedRevolutions;
            tally.BadChosen += own.BadChosen;
            tally.FuzzyTracks += own.FuzzyTracks;
            if (track is null) continue;
            all[number] = densities.TryGetValue(number, out int density)
                ? track with { Density = density }
                : track;
        }
        return (image, all, tally);
    }

    /// <summary>The tracks to write, 0 to <paramref name="trackCount"/> − 1: the source's own cells
    /// where it kept them, else rebuilt from its sectors as AmigaDOS MFM, else empty.</summary>
    public static Track[] Layout(DiskImage image, IReadOnlyDictionary<int, Track> allTracks, int trackCount,
        out int rebuilt, CancellationToken cancel)
    {
        rebuilt = 0;
        int spt = image.Geometry.SectorsPerTrack;
        var tracks = new Track[trackCount];
        for (int t = 0; t < trackCount; t++)
        {
            cancel.ThrowIfCancellationRequested();
            if (allTracks.TryGetValue(t, out var own)) tracks[t] = own;
            // Only a track of which some sector was read is rebuilt; one the source does not hold stays empty.
            else if (image.Geometry.Heads == 2 && (t + 1) * spt <= image.Sectors.Count &&
                     image.Sectors.Skip(t * spt).Take(spt).Any(s => s.State is not (SectorState.Missing or SectorState.NotInImage)))
            {
                tracks[t] = Rebuild(image, t, spt);
                rebuilt++;
            }
            else tracks[t] = new Track { Noise = true };
        }
        return tracks;
    }

    /// <summary>The track carries a protection's density mark.</summary>
    public static bool HasDensityMark(Track track) => track.Density >= 3;

    public static ExportResult Export(string sourcePath, IProgress<(string, double)>? progress = null,
        CancellationToken cancel = default)
    {
        var (image, allTracks, tally) = OpenWithCells(sourcePath, progress, cancel);
        if (image.IsHardDisk)
            throw new DiskFormatException("a hard disk image is not exported as an IPF");
        if (!IsAmiga(image))
            throw new DiskFormatException("an IPF is written here for Amiga disks; this disk's sectors are PC or Atari ST ones");
        progress?.Report(("Writing the IPF", 65));
        var tracks = Layout(image, allTracks, Math.Max(160, image.Geometry.Cylinders * 2), out int rebuilt, cancel);
        byte[] file = Write(tracks);

        progress?.Report(("Reading it back", 75));
        var notes = new List<string>();
        DiskImage? back = DiskExport.ReadBack(() => DiskReaders.OpenBytes("export.ipf", file, null, cancel), notes);
        progress?.Report(("Comparing", 95));
        bool same = back != null && DiskExport.Compare(image, back, notes);
        if (rebuilt > 0)
            notes.Add($"{rebuilt} tracks rebuilt from sectors as standard AmigaDOS tracks: {image.Format} holds no original bits");
        if (tally.DroppedRevolutions > 0)
            notes.Add("Lost: every revolution but the best of each track, and the exact flux timing");
        else if (image.Format is "KryoFlux stream" or "SCP")
            notes.Add("Lost: the exact flux timing");
        if (tally.BadChosen > 0)
            notes.Add($"{tally.BadChosen} tracks have a sector that read properly only in a revolution not written");
        if (tally.FuzzyTracks > 0)
            notes.Add($"{tally.FuzzyTracks} tracks have weak data, written as weak bits");
        return new ExportResult([new ExportFile("", file)], same, notes);
    }

    /// <summary>One revolution of a track, cut before the sector that follows its widest gap so the
    /// splice falls where nothing is written, with the cells that vary between revolutions marked weak.</summary>
    private static Track? Choose(TrackRead read, BitStream bits, IReadOnlyList<long> times, bool fromCells, Tally tally)
    {
        int revolutions = times.Count - 1;
        if (revolutions < 1) return null;
        bool Own(SectorHit h) => TrackRead.IsSector(h) && h.DataOk && h.Track == read.TrackNumber;
        var good = Enumerable.Range(0, revolutions)
            .Select(r => read.Hits.Where(h => h.Revolution == r && Own(h)).Select(h => h.Sector).ToHashSet()).ToList();
        int best = 0;
        for (int r = 1; r < revolutions; r++) if (good[r].Count > good[best].Count) best = r;
        // Revolutions of cells are the image's own turns of one track, differing only in its weak bits, which are kept.
        if (!fromCells)
        {
            tally.DroppedRevolutions += revolutions - 1;
            if (read.Hits.Any(h => Own(h) && !good[best].Contains(h.Sector))) tally.BadChosen++;
        }

        int from = bits.BitAt(times[best]), n = bits.BitAt(times[best + 1]) - from;
        if (n <= 0) return null;
        // The track starts at the sector after the widest gap, so the splice falls in the track's
        // own gap; the one revolution taken straight from the stream where the stream runs on that far,
        // else turned round at the index.
        int start = BitStream.SpliceStart(read.Hits.Where(TrackRead.IsSector).Select(h => h.Bit), from, n, Lead);
        int At(int i) => start + i < bits.Count ? start + i : from + (start - from + i) % n;
        var cells = new byte[n];
        for (int i = 0; i < n; i++) cells[i] = bits.Bits[At(i)];

        var weak = new bool[n];
        bool any = false;
        if (fromCells)
        {
            // Revolutions of cells all the same length line up cell for cell: where they differ, the bits are weak.
            for (int r = 0; r < revolutions; r++)
            {
                int other = bits.BitAt(times[r]);
                if (r == best || bits.BitAt(times[r + 1]) - other != n) continue;
                for (int i = 0; i < n; i++)
                    if (bits.Bits[other + (start - from + i) % n] != cells[i]) weak[i] = any = true;
            }
        }
        else
        {
            // From flux, an AmigaDOS sector whose good reads disagree marks the cells of the bytes that differ.
            foreach (var h in read.Hits.Where(h => h.Revolution == best && Own(h) && !h.Gcr && !h.Ibm))
            {
                int data = h.Bit - start + 32 + 14 * 32;
                foreach (var other in read.Hits.Where(o => Own(o) && !o.Gcr && !o.Ibm && o.Sector == h.Sector && o != h))
                    for (int d = 0; d < 512; d++)
                        if (other.Data[d] != h.Data[d])
                            foreach (int at in new[] { data + d / 4 * 32 + d % 4 * 8, data + (128 + d / 4) * 32 + d % 4 * 8 })
                                for (int i = at; i < at + 8; i++)
                                    weak[(i % n + n) % n] = any = true;
            }
        }
        if (any) tally.FuzzyTracks++;
        bool noise = read.Formats.Count > 0 && read.Formats[0].Id == TrackFormats.Unformatted;
        return new Track { Cells = cells, StartBit = start - from, Weak = any ? weak : null, Noise = noise };
    }

    /// <summary>The density type of each track an IPF's IMGE records give, by track number.</summary>
    private static Dictionary<int, int> Densities(byte[] file)
    {
        int U32(int at) => (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at));
        var densities = new Dictionary<int, int>();
        foreach (var (type, pos, length) in IpfDisk.Records(file, [], []))
            if (type == "IMGE" && length >= 24)
                densities[U32(pos + 12) * 2 + U32(pos + 16)] = U32(pos + 20);
        return densities;
    }

    /// <summary>A standard AmigaDOS track from the disk's sectors: each sector's lead-in, sync,
    /// header and data, then the gap to the end of a revolution at 2 µs (1 µs for 22 sectors).</summary>
    private static Track Rebuild(DiskImage image, int track, int spt)
    {
        var cells = new List<byte>(spt * 10_000);
        int previous = 0;
        for (int s = 0; s < spt; s++)
        {
            RawLong(cells, 0xAAAAAAAA, ref previous);
            RawLong(cells, AmigaMfm.Sync, ref previous);
            var longs = AmigaMfm.Encode(0xFF000000u | (uint)track << 16 | (uint)s << 8 | (uint)(spt - s), image.Sectors[track * spt + s].Data);
            foreach (uint v in longs)
                for (int bit = 30; bit >= 0; bit -= 2) MfmBit(cells, (int)(v >> bit & 1), ref previous);
        }
        int length = spt == 22 ? 200_000 : 100_000;
        while (cells.Count < length) MfmBit(cells, 0, ref previous);
        return new Track { Cells = [.. cells] };
    }

    private static void RawLong(List<byte> cells, uint v, ref int previous)
    {
        for (int bit = 31; bit >= 0; bit--) cells.Add((byte)(v >> bit & 1));
        previous = (int)(v & 1);
    }

    /// <summary>One data bit in MFM: its clock cell, set only between two zeros, then the bit.</summary>
    private static void MfmBit(List<byte> cells, int bit, ref int previous)
    {
        cells.Add((byte)(previous == 0 && bit == 0 ? 1 : 0));
        cells.Add((byte)bit);
        previous = bit;
    }

    /// <summary>The IPF file: CAPS, INFO, every IMGE, then every DATA with its area.</summary>
    private static byte[] Write(Track[] tracks)
    {
        var file = new MemoryStream();
        Record(file, "CAPS", []);
        var now = DateTime.UtcNow;
        var info = new byte[84];
        void I(int at, long v) => BinaryPrimitives.WriteUInt32BigEndian(info.AsSpan(at), (uint)v);
        I(0, 1);                            // floppy disk
        I(4, 2);                            // SPS encoder
        I(8, 1);                            // encoder revision
        I(16, 1);                           // file revision
        I(28, (tracks.Length + 1) / 2 - 1); // cylinders 0 to this
        I(36, 1);                           // sides 0 to 1
        I(40, now.Year * 10000 + now.Month * 100 + now.Day);
        I(44, now.Hour * 10_000_000 + now.Minute * 100_000 + now.Second * 1000 + now.Millisecond);
        I(48, 1);                           // platform: Amiga
        Record(file, "INFO", info);

        var areas = new byte[tracks.Length][];
        for (int t = 0; t < tracks.Length; t++)
        {
            var track = tracks[t];
            bool noise = track.Noise || track.Cells.Length == 0;
            var (area, blocks, dataBits, gapBits) = noise ? (Array.Empty<byte>(), 0, 0, 0) : Area(track);
            areas[t] = area;
            var image = new byte[68];
            void M(int at, long v) => BinaryPrimitives.WriteUInt32BigEndian(image.AsSpan(at), (uint)v);
            int bits = noise ? 0 : track.Cells.Length;
            M(0, t / 2);
            M(4, t % 2);
            M(8, noise ? 1 : track.Density);
            M(12, 1);                       // 2 µs cells
            M(16, (bits + 7) / 8);
            M(20, noise ? 0 : track.StartBit / 8);
            M(24, noise ? 0 : track.StartBit);
            M(28, dataBits);
            M(32, gapBits);
            M(36, bits);
            M(40, blocks);
            M(44, 2);                       // SPS encoder
            M(48, track.Weak != null && !noise ? 1 : 0);
            M(52, t + 1);                   // the key of its DATA record
            Record(file, "IMGE", image);
        }
        for (int t = 0; t < tracks.Length; t++)
        {
            var data = new byte[16];
            BinaryPrimitives.WriteUInt32BigEndian(data, (uint)areas[t].Length);
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(4), (uint)areas[t].Length * 8);
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), areas[t].Length == 0 ? 0 : Crc32.Compute(areas[t]));
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(12), (uint)(t + 1));
            Record(file, "DATA", data);
            file.Write(areas[t]);
        }
        return file.ToArray();
    }

    /// <summary>A record: its type, its length with the header, its CRC-32 taken with the CRC field zero, its body.</summary>
    private static void Record(Stream file, string type, byte[] body)
    {
        var record = new byte[12 + body.Length];
        Encoding.ASCII.GetBytes(type, record);
        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(4), (uint)record.Length);
        body.CopyTo(record, 12);
        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(8), Crc32.Compute(record));
        file.Write(record);
    }

    /// <summary>A track's area: a block from each sector's lead-in to the next, each block's data
    /// stream and, where its end is a run of MFM zeros, its gap stream.</summary>
    private static (byte[] Area, int Blocks, int DataBits, int GapBits) Area(Track track)
    {
        var cells = track.Cells;
        int n = cells.Length;
        var starts = new List<int> { 0 };
        uint shift = 0;
        for (int i = 0; i < n; i++)
        {
            shift = shift << 1 | cells[i];
            int at = i - 31 - Lead;
            if (i >= 31 && shift == AmigaMfm.Sync && at > starts[^1] + 2 * Lead) starts.Add(at);
        }
        bool Weak(int i) => track.Weak != null && track.Weak[i];

        var streams = new MemoryStream();
        var descriptors = new byte[starts.Count * 32];
        int offset = descriptors.Length, dataBits = 0, gapBits = 0, previous = 0;
        for (int b = 0; b < starts.Count; b++)
        {
            int s = starts[b], e = b + 1 < starts.Count ? starts[b + 1] : n;
            // The gap: the pairs of cells at the block's end that MFM zeros give, after a zero cell.
            int gap = 0;
            if ((e - s) % 2 == 0)
                while (e - gap - 2 >= s && cells[e - gap - 2] == 1 && cells[e - gap - 1] == 0 && !Weak(e - gap - 2) && !Weak(e - gap - 1))
                    gap += 2;
            if (gap > 0 && (e - gap - 1 >= s ? cells[e - gap - 1] : previous) != 0) gap -= 2;

            int dataAt = offset + (int)streams.Length;
            DataStream(streams, cells, s, e - gap, Weak, ref previous);
            int gapAt = 0;
            if (gap > 0)
            {
                gapAt = offset + (int)streams.Length;
                // The sample the gap repeats: eight zero bits.
                streams.Write([(byte)(1 << 5 | 2), 8, 0, 0]);
                previous = 0;
            }
            var d = descriptors.AsSpan(b * 32);
            BinaryPrimitives.WriteUInt32BigEndian(d, (uint)(e - gap - s));
            BinaryPrimitives.WriteUInt32BigEndian(d[4..], (uint)gap);
            BinaryPrimitives.WriteUInt32BigEndian(d[8..], (uint)gapAt);
            BinaryPrimitives.WriteUInt32BigEndian(d[12..], 1);     // 2 µs cells
            BinaryPrimitives.WriteUInt32BigEndian(d[16..], 1);     // MFM
            BinaryPrimitives.WriteUInt32BigEndian(d[20..], (uint)(FlagDataInBits | (gap > 0 ? FlagForwardGap : 0)));
            BinaryPrimitives.WriteUInt32BigEndian(d[24..], 0);     // the gap's byte
            BinaryPrimitives.WriteUInt32BigEndian(d[28..], (uint)dataAt);
            dataBits += e - gap - s;
            gapBits += gap;
        }
        return ([.. descriptors, .. streams.ToArray()], starts.Count, dataBits, gapBits);
    }

    /// <summary>
    /// Cells as data stream elements, each a head byte (its size's byte count above, its kind
    /// below), its size in bits and its bits: a sync word as a sync element, pairs of cells MFM
    /// gives for a data bit as data, weak pairs as a weak element with no bits, the rest as raw
    /// cells; then the end mark.
    /// </summary>
    private static void DataStream(Stream to, byte[] cells, int from, int end, Func<int, bool> weak, ref int previous)
    {
        int kind = 0;
        var bits = new List<byte>();
        void Flush()
        {
            if (kind == 0) return;
            int size = bits.Count, width = size < 0x100 ? 1 : size < 0x10000 ? 2 : size < 0x1000000 ? 3 : 4;
            to.WriteByte((byte)(width << 5 | kind));
            for (int i = width - 1; i >= 0; i--) to.WriteByte((byte)(size >> 8 * i));
            if (kind != Fuzzy)
            {
                var packed = new byte[(size + 7) / 8];
                for (int i = 0; i < size; i++) if (bits[i] != 0) packed[i / 8] |= (byte)(0x80 >> i % 8);
                to.Write(packed);
            }
            bits.Clear();
        }
        void Add(int k, byte bit)
        {
            if (k != kind) { Flush(); kind = k; }
            bits.Add(bit);
        }
        int at = from;
        while (at < end)
        {
            if (at + 16 <= end && Word(cells, at) == 0x4489 && !Enumerable.Range(at, 16).Any(weak))
            {
                Flush();
                kind = Sync;
                for (int i = 0; i < 16; i++) bits.Add(cells[at + i]);
                Flush();
                kind = 0;
                previous = cells[at + 15];
                at += 16;
            }
            else if (at + 2 <= end && (weak(at) || weak(at + 1)))
            {
                Add(Fuzzy, 0);
                previous = 0;
                at += 2;
            }
            else if (at + 2 <= end && cells[at] == (previous == 0 && cells[at + 1] == 0 ? 1 : 0))
            {
                Add(Data, cells[at + 1]);
                previous = cells[at + 1];
                at += 2;
            }
            else
            {
                int count = Math.Min(2, end - at);
                for (int i = 0; i < count; i++) Add(Raw, cells[at + i]);
                previous = cells[at + count - 1];
                at += count;
            }
        }
        Flush();
        to.WriteByte(0);
    }

    private static int Word(byte[] cells, int at)
    {
        int v = 0;
        for (int i = 0; i < 16; i++) v = v << 1 | cells[at + i];
        return v;
    }
}
