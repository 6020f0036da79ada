using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using DiskAnalyzer.Disks.Tracks;
using DiskAnalyzer.Viruses;

namespace DiskAnalyzer.Disks.Flux;

/// <summary>
/// An SPS CT Raw image, as KryoFlux's DTC writes it (-i2): the CAPS chunk container an IPF uses,
/// with a TRCK chunk (type, cylinder, head, data key) for each track read where an IPF has IMGE,
/// and a DATA chunk holding the track's cells. A KryoFlux stream file, also named .raw, starts
/// with an out-of-band block instead of the CAPS chunk.
/// </summary>
public static class CtRawDisk
{
    private const int ChunkHeader = 12, TrackLength = 28, DataHeader = 28;

    /// <summary>True for a CAPS container whose first track chunk is a TRCK, as CT Raw has it,
    /// rather than an IPF's IMGE.</summary>
    public static bool LooksLikeCtRaw(byte[] file)
    {
        if (file.Length < ChunkHeader || !file.AsSpan(0, 4).SequenceEqual("CAPS"u8)) return false;
        int pos = 0;
        while (pos + ChunkHeader <= file.Length)
        {
            var id = file.AsSpan(pos, 4);
            if (id.SequenceEqual("TRCK"u8)) return true;
            if (id.SequenceEqual("IMGE"u8)) return false;
            uint length = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(pos + 4));
            if (length < ChunkHeader) return false;
            long next = pos + (long)length;
            if (id.SequenceEqual("DATA"u8) && pos + DataHeader <= file.Length)
                next += BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(pos + ChunkHeader));
            if (next > file.Length) return false;
            pos = (int)next;
        }
        return false;
    }

    public static DiskImage Read(string path, byte[] file, Checksums sha,
        IProgress<(string stage, double fraction)>? progress = null, CancellationToken cancel = default)
    {
        if (!LooksLikeCtRaw(file)) throw new DiskFormatException("not a CT Raw image: no CAPS container with TRCK chunks");
        uint U32(int at) => BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at));
        var notes = new List<string>();
        var reads = new List<(int Cylinder, int Head, uint Key)>();
        var areas = new Dictionary<uint, (byte[] Area, int Bits)>();
        int pos = 0;
        while (pos + ChunkHeader <= file.Length)
        {
            string type = Encoding.ASCII.GetString(file, pos, 4);
            int length = (int)Math.Min(U32(pos + 4), int.MaxValue);
            if (length < ChunkHeader || pos + length > file.Length)
            {
                notes.Add($"the {type} chunk at byte {pos:N0} runs past the end of the file; the rest is not read");
                break;
            }
            var chunk = file.AsSpan(pos, length).ToArray();
            chunk.AsSpan(8, 4).Clear();
            if (Crc32.Compute(chunk) != U32(pos + 8)) notes.Add($"the {type} chunk at byte {pos:N0} has a wrong CRC");
            if (type == "TRCK" && length >= TrackLength)
                reads.Add(((int)U32(pos + 16), (int)U32(pos + 20), U32(pos + 24)));
            else if (type == "DATA" && length >= DataHeader)
            {
                int size = (int)Math.Min(U32(pos + 12), int.MaxValue);
                if (pos + length + (long)size > file.Length)
                {
                    notes.Add($"the data of DATA chunk {U32(pos + 24)} runs past the end of the file; the rest is not read");
                    break;
                }
                var area = file.AsSpan(pos + length, size).ToArray();
                if (U32(pos + 20) is var crc and not 0 && Crc32.Compute(area) != crc)
                    notes.Add($"the data of DATA chunk {U32(pos + 24)} has a wrong CRC");
                areas[U32(pos + 24)] = (area, (int)Math.Min(U32(pos + 16), (uint)size * 8));
                pos += size;
            }
            pos += length;
        }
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
            if (!areas.TryGetValue(key, out var data) || data.Bits == 0)
                problems.Add($"the image holds no DATA chunk {key} for it");
            else if (data.Area.AsSpan().StartsWith("PACK"u8))
                problems.Add("its cells are packed with the SPS packer, which this reader does not unpack");
            else
            {
                var cells = Cells(data.Area, data.Bits);
                tracks[track] = IpfDisk.Revolutions(source, SHA256.HashData(data.Area), track, cells,
                    new bool[cells.Length], 500_000.0, problems, spt, search, false);
                continue;
            }
            tracks[track] = new TrackRead { Cylinder = cylinder, Head = head, Source = source, Problems = problems };
        }
        progress?.Report(("Read", 95));
        var facts = new List<KeyValuePair<string, string>> { new("CT Raw", $"{reads.Count} track reads") };
        return FluxDisk.Build(path, "CT Raw", tracks, spt, file.Length, sha, notes, facts,
            "the CT Raw image holds nothing of", search);
    }

    // A DATA area's bits, high bit first, one cell a byte.
    private static byte[] Cells(byte[] area, int bits)
    {
        var cells = new byte[bits];
        for (int i = 0; i < bits; i++) cells[i] = (byte)(area[i / 8] >> 7 - i % 8 & 1);
        return cells;
    }
}
