using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using DiskAnalyzer.Disks.Tracks;
using DiskAnalyzer.Viruses;

namespace DiskAnalyzer.Disks.Flux;

/// <summary>
/// An SPS CT Raw image, as KryoFlux's DTC writes it (-i2): the CAPS chunk container an IPF uses,
/// with a TRCK chunk (type, cylinder, head, data key) for each track read where an IPF has IMGE,
/// and a DATA chunk holding the track's dump: its timing and its reads, each packed. The reads
/// are decoded as cells at 2 µs; the timing, which only says how the cells' lengths varied, is
/// left packed. A KryoFlux stream file, also named .raw, starts with an out-of-band block
/// instead of the CAPS chunk.
/// </summary>
public static class CtRawDisk
{
    private const int ChunkHeader = 12, TrackLength = 28, PackHeader = 24;

    /// <summary>True for a CAPS container whose first track chunk is a TRCK, as CT Raw has it,
    /// rather than an IPF's IMGE.</summary>
    public static bool LooksLikeCtRaw(byte[] file) =>
        file.Length >= ChunkHeader && file.AsSpan(0, 4).SequenceEqual("CAPS"u8) &&
        IpfDisk.Records(file, [], []).Select(r => r.Type).FirstOrDefault(t => t is "TRCK" or "IMGE") == "TRCK";

    public static DiskImage Read(string path, byte[] file, Checksums sha,
        IProgress<(string stage, double fraction)>? progress = null, CancellationToken cancel = default)
    {
        if (!LooksLikeCtRaw(file)) throw new DiskFormatException("not a CT Raw image: no CAPS container with TRCK chunks");
        uint U32(int at) => BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at));
        var notes = new List<string>();
        var reads = new List<(int Cylinder, int Head, uint Key)>();
        var areas = new Dictionary<uint, byte[]>();
        foreach (var (type, pos, length) in IpfDisk.Records(file, notes, areas))
            if (type == "TRCK" && length >= TrackLength)
                reads.Add(((int)U32(pos + 16), (int)U32(pos + 20), U32(pos + 24)));
        if (reads.Count == 0) throw new DiskFormatException("the CT Raw image holds no tracks");

        var search = new FormatSearch();
        var tracks = new TrackRead[reads.Max(r => r.Cylinder * 2 + r.Head) + 1];
        string name = Path.GetFileName(path);
        int spt = 11, done = 0;
        foreach (var (cylinder, head, key) in reads)
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report(($"Reading cylinder {cylinder} side {head}", 90.0 * done++ / reads.Count));
            int track = cylinder * 2 + head;
            string source = $"{name}, cylinder {cylinder} side {head}";
            var problems = new List<string>();
            if (!areas.TryGetValue(key, out var area) || area.Length == 0)
                problems.Add($"the image holds no DATA chunk {key} for it");
            else if (Revolutions(area, problems) is { Count: > 0 } revolutions)
            {
                // The reads one after another, an index between each two.
                var cells = revolutions.SelectMany(r => Enumerable.Range(0, r.Length * 8).Select(i => (byte)(r[i / 8] >> 7 - i % 8 & 1))).ToArray();
                var times = new List<long> { 0 };
                foreach (var r in revolutions) times.Add(times[^1] + r.Length * 8L);
                tracks[track] = FluxDisk.TrackFromBits(source, SHA256.HashData(area), track,
                    BitStream.FromCells(cells, cells.Length), times, null, 500_000.0, null, problems, null, 0, spt, search);
                continue;
            }
            tracks[track] = new TrackRead { Cylinder = cylinder, Head = head, Source = source, Problems = problems };
        }
        progress?.Report(("Read", 95));
        var facts = new List<KeyValuePair<string, string>> { new("CT Raw", $"{reads.Count} track reads") };
        return FluxDisk.Build(path, "CT Raw", tracks, spt, file.Length, sha, notes, facts,
            "the CT Raw image holds nothing of", search);
    }

    /// <summary>
    /// The reads a track's dump holds: after two longs giving the lengths of its packed timing
    /// and packed cells, each a PACK block ("PACK", unpacked size, its CRC, packed size, its CRC,
    /// the header's CRC). The cells hold a count of reads and each one's length, the first read as
    /// it is and the others as runs of it (shifted by up to 7 bits) and runs of their own bytes.
    /// </summary>
    private static List<byte[]> Revolutions(byte[] area, List<string> problems)
    {
        if (area.Length < 8)
        {
            problems.Add("its dump is too short to hold its header");
            return [];
        }
        long timeLength = BinaryPrimitives.ReadUInt32BigEndian(area), rawLength = BinaryPrimitives.ReadUInt32BigEndian(area.AsSpan(4));
        if (8 + timeLength + rawLength > area.Length)
        {
            problems.Add("its dump is shorter than its header says");
            return [];
        }
        var pack = area.AsSpan((int)(8 + timeLength), (int)rawLength);
        if (pack.Length < PackHeader || !pack.StartsWith("PACK"u8))
        {
            problems.Add("its cells are not in a PACK block");
            return [];
        }
        uint U32(ReadOnlySpan<byte> at) => BinaryPrimitives.ReadUInt32BigEndian(at);
        var header = pack[..PackHeader].ToArray();
        header.AsSpan(20).Clear();
        uint size = U32(pack[4..]), sizeCrc = U32(pack[8..]), packed = U32(pack[12..]), packedCrc = U32(pack[16..]);
        if (Crc32.Compute(header) != U32(pack[20..]) || PackHeader + packed != pack.Length)
        {
            problems.Add("its PACK block's header is damaged");
            return [];
        }
        var stream = pack[PackHeader..];
        if (Crc32.Compute(stream) != packedCrc) problems.Add("its packed cells have a wrong CRC");

        var reads = new List<byte[]>();
        try
        {
            int at = 0, count = stream[at++];
            for (int r = 0; r < count; r++, at += 2) reads.Add(new byte[BinaryPrimitives.ReadUInt16BigEndian(stream[at..])]);
            if (count == 0) return reads;
            stream.Slice(at, reads[0].Length).CopyTo(reads[0]);
            at += reads[0].Length;
            var first = reads[0];
            foreach (var read in reads.Skip(1))
                for (int o = 0; o < read.Length;)
                {
                    int b = stream[at++];
                    if ((b & 0x80) == 0)
                    {
                        int n = b << 8 | stream[at++];
                        stream.Slice(at, n).CopyTo(read.AsSpan(o));
                        at += n;
                        o += n;
                        continue;
                    }
                    int shift = b >> 4 & 7, length = (b & 0xF) << 8 | stream[at++];
                    int from = stream[at] << 8 | stream[at + 1];
                    at += 2;
                    for (int i = 0; i < length; i++, o++)
                        read[o] = shift == 0 ? first[from + i] : (byte)((first[from + i] << 8 | first[from + i + 1]) >> shift);
                }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException or ArgumentException)
        {
            problems.Add("its packed cells end before its reads do");
            return [];
        }
        if (reads.Sum(r => r.Length) != size || Crc32.Compute(reads.SelectMany(r => r).ToArray()) != sizeCrc)
            problems.Add("its unpacked cells do not match the CRC their PACK block gives");
        return reads;
    }
}
