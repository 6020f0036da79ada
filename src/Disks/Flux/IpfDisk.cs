using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using DiskAnalyzer.Disks.Tracks;
using DiskAnalyzer.Viruses;

namespace DiskAnalyzer.Disks.Flux;

/// <summary>
/// An SPS Interchangeable Preservation Format image. Records of a 4-character type, a length and a
/// CRC-32 (taken with the CRC field zeroed): CAPS opens the file, INFO describes the disk, one IMGE
/// per track gives its layout and the key of its DATA record, and each DATA record is followed by
/// its area: a 32-byte descriptor per block, then the blocks' data streams (sync, data, gap, raw
/// and weak elements) and gap streams. The tracks are rebuilt as cells and decoded as any track of
/// cells is; a track with weak bits is given three revolutions that differ where the bits are weak.
/// </summary>
public static class IpfDisk
{
    private const int RecordHeader = 12, DataHeader = 28, InfoLength = 96, ImageLength = 80, Descriptor = 32;
    private const int FlagForwardGap = 1, FlagBackwardGap = 2, FlagDataInBits = 4;

    private static readonly string[] Platforms =
        ["", "Amiga", "Atari ST", "PC", "Amstrad CPC", "Spectrum", "Sam Coupé", "Archimedes", "C64", "Atari 8-bit"];

    private sealed record Image(int Track, int Side, int Density, int StartBit, int TrackBits, int Blocks, uint DataKey);

    /// <summary>
    /// The records of a CAPS container, an IPF's or a CT Raw image's, in file order as they are
    /// asked for, each checked against its CRC. The data area after each DATA record is kept in
    /// <paramref name="areas"/> by the record's key; what is wrong goes to <paramref name="notes"/>,
    /// and reading stops at a record that runs past the end.
    /// </summary>
    internal static IEnumerable<(string Type, int Pos, int Length)> Records(byte[] file, List<string> notes, Dictionary<uint, byte[]> areas)
    {
        uint U32(int at) => BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at));
        int pos = 0;
        while (pos + RecordHeader <= file.Length)
        {
            string type = Encoding.ASCII.GetString(file, pos, 4);
            int length = (int)Math.Min(U32(pos + 4), int.MaxValue);
            if (length < RecordHeader || pos + length > file.Length)
            {
                notes.Add($"the {type} record at byte {pos:N0} runs past the end of the file; the rest is not read");
                break;
            }
            var record = file.AsSpan(pos, length).ToArray();
            record.AsSpan(8, 4).Clear();
            if (Crc32.Compute(record) != U32(pos + 8))
                notes.Add($"the {type} record at byte {pos:N0} has a wrong CRC");
            yield return (type, pos, length);
            if (type == "DATA" && length >= DataHeader)
            {
                int size = (int)Math.Min(U32(pos + RecordHeader), int.MaxValue);
                uint crc = U32(pos + RecordHeader + 8), key = U32(pos + RecordHeader + 12);
                if (pos + length + (long)size > file.Length)
                {
                    notes.Add($"the data of DATA record {key} runs past the end of the file; the rest is not read");
                    break;
                }
                var area = file.AsSpan(pos + length, size).ToArray();
                if (crc != 0 && Crc32.Compute(area) != crc) notes.Add($"the data of DATA record {key} has a wrong CRC");
                areas[key] = area;
                pos += size;
            }
            pos += length;
        }
    }

    public static DiskImage Read(string path, byte[] file, Checksums sha,
        IProgress<(string stage, double fraction)>? progress = null, CancellationToken cancel = default)
    {
        if (file.Length < RecordHeader || !file.AsSpan(0, 4).SequenceEqual("CAPS"u8))
            throw new DiskFormatException("not an IPF: it does not start with a CAPS record");
        uint U32(int at) => BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(at));

        var notes = new List<string>();
        var facts = new List<KeyValuePair<string, string>>();
        var images = new List<Image>();
        var areas = new Dictionary<uint, byte[]>();
        var platforms = new List<int>();
        int encoderType = 2;
        foreach (var (type, pos, length) in Records(file, notes, areas))
        {
            int body = pos + RecordHeader;
            switch (type)
            {
                case "INFO" when length >= InfoLength:
                    int encoder = (int)U32(body + 4);
                    for (int i = 0; i < 4; i++)
                        if (U32(body + 48 + 4 * i) is var p and > 0) platforms.Add((int)p);
                    facts.Add(new("IPF", $"{(encoder == 2 ? "SPS" : encoder == 1 ? "CAPS" : $"type {encoder}")} encoder revision {U32(body + 8)}, release {U32(body + 12)} revision {U32(body + 16)}"));
                    facts.Add(new("Platform", string.Join(", ", platforms.Select(p => p < Platforms.Length ? Platforms[p] : $"platform {p}"))));
                    facts.Add(new("Tracks", $"cylinders {U32(body + 24)}–{U32(body + 28)}, sides {U32(body + 32)}–{U32(body + 36)}"));
                    if (U32(body + 64) is var disk and > 0) facts.Add(new("Disk number", disk.ToString()));
                    encoderType = encoder;
                    break;
                case "IMGE" when length >= ImageLength:
                    images.Add(new((int)U32(body), (int)U32(body + 4), (int)U32(body + 8), (int)U32(body + 24),
                        (int)U32(body + 36), (int)U32(body + 40), U32(body + 52)));
                    break;
            }
        }
        if (images.Count == 0) throw new DiskFormatException("the IPF describes no tracks");

        bool ibm = platforms.Count > 0 && !platforms.Contains(1) && platforms.Any(p => p is 2 or 3);
        int spt = images.Any(i => i.TrackBits > 150000) ? 22 : 11;
        double cellsPerSecond = spt == 22 ? 1_000_000.0 : 500_000.0;
        var search = new FormatSearch();
        var tracks = new TrackRead[images.Max(i => i.Track * 2 + i.Side) + 1];
        var protectedDensity = new List<string>();
        string name = Path.GetFileName(path);
        int done = 0;
        foreach (var image in images)
        {
            cancel.ThrowIfCancellationRequested();
            int track = image.Track * 2 + image.Side;
            progress?.Report(($"Reading cylinder {image.Track} side {image.Side}", 90.0 * done++ / images.Count));
            string source = $"{name}, cylinder {image.Track} side {image.Side}";
            if (image.Density >= 3) protectedDensity.Add($"{image.Track}.{image.Side}");
            var problems = new List<string>();
            byte[]? area = areas.GetValueOrDefault(image.DataKey);
            if (area is null || image.Blocks == 0 || image.Density == 1)
            {
                if (area is null && image.Blocks > 0) problems.Add($"the IPF holds no DATA record {image.DataKey} for it");
                else problems.Add("unformatted: the IPF keeps it as noise");
                tracks[track] = new TrackRead
                {
                    Cylinder = image.Track, Head = image.Side, Source = source, Problems = problems,
                };
                continue;
            }
            var (cells, weak) = Cells(area, image, encoderType == 2, problems);
            tracks[track] = Revolutions(source, SHA256.HashData(area), track, cells, weak, cellsPerSecond,
                problems, spt, search, ibm);
        }
        if (protectedDensity.Count > 0)
            facts.Add(new("Variable density", $"{protectedDensity.Count} track{(protectedDensity.Count == 1 ? "" : "s")}: {string.Join(", ", protectedDensity)}"));
        progress?.Report(("Read", 95));
        return FluxDisk.Build(path, "IPF", tracks, spt, file.Length, sha, notes, facts, "the IPF holds nothing of", search, ibm);
    }

    /// <summary>A track's cells from index to index, and which of them are weak.</summary>
    private static (byte[] Cells, bool[] Weak) Cells(byte[] area, Image image, bool sps, List<string> problems)
    {
        var cells = new List<byte>(image.TrackBits);
        var weak = new List<bool>(image.TrackBits);
        int previous = 0;

        void Raw(ReadOnlySpan<byte> bytes, int count, bool isWeak)
        {
            for (int i = 0; i < count; i++)
            {
                previous = bytes.IsEmpty ? 0 : bytes[i / 8] >> 7 - i % 8 & 1;
                cells.Add((byte)previous);
                weak.Add(isWeak);
            }
        }
        // Each data bit after its clock, the clock set only between two zeros.
        void Mfm(ReadOnlySpan<byte> bytes, int count, bool isWeak)
        {
            for (int i = 0; i < count; i++)
            {
                int bit = bytes.IsEmpty ? 0 : bytes[i / 8] >> 7 - i % 8 & 1;
                cells.Add((byte)(previous == 0 && bit == 0 ? 1 : 0));
                cells.Add((byte)bit);
                weak.Add(isWeak);
                weak.Add(isWeak);
                previous = bit;
            }
        }

        for (int b = 0; b < image.Blocks; b++)
        {
            if ((b + 1) * Descriptor > area.Length)
            {
                problems.Add($"its data ends inside block {b}'s descriptor");
                break;
            }
            uint D(int i) => BinaryPrimitives.ReadUInt32BigEndian(area.AsSpan(b * Descriptor + 4 * i));
            int dataCells = (int)D(0), gapCells = (int)D(1);
            int flags = (int)D(5), gapValue = (int)D(6);
            int at = (int)D(7), start = cells.Count;
            // The data stream: each element a head byte (its size's byte count above, its kind
            // below), the size, then what the kind needs.
            while (at < area.Length)
            {
                int head = area[at++], kind = head & 0x1F, width = head >> 5;
                if (kind == 0) break;
                int size = 0;
                for (int i = 0; i < width && at < area.Length; i++) size = size << 8 | area[at++];
                int bits = sps && (flags & FlagDataInBits) != 0 ? size : size * 8;
                int bytes = kind == 5 ? 0 : (bits + 7) / 8;
                if (at + bytes > area.Length)
                {
                    problems.Add($"block {b}'s data stream runs past its area");
                    break;
                }
                var data = area.AsSpan(at, bytes);
                at += bytes;
                switch (kind)
                {
                    case 1 or 4: Raw(data, bits, false); break;
                    case 2 or 3: Mfm(data, bits, false); break;
                    case 5: Mfm([], bits, true); break;
                    default: problems.Add($"block {b}'s data stream holds an element of unknown kind {kind}"); break;
                }
                if (kind is not (1 or 2 or 3 or 4 or 5)) break;
            }
            if (cells.Count - start != dataCells)
                problems.Add($"block {b}'s data gives {cells.Count - start:N0} cells, where its descriptor says {dataCells:N0}");

            // The gap: the first sample its gap stream gives, or the block's gap value, repeated.
            byte[] sample = [(byte)gapValue];
            int sampleBits = 8;
            if (sps && (flags & (FlagForwardGap | FlagBackwardGap)) != 0 && D(2) is var gapAt && gapAt < area.Length)
            {
                int g = (int)gapAt, ends = 0;
                while (g < area.Length && ends < 2)
                {
                    int head = area[g++], kind = head & 0x1F, width = head >> 5;
                    if (kind == 0) { ends++; continue; }
                    int size = 0;
                    for (int i = 0; i < width && g < area.Length; i++) size = size << 8 | area[g++];
                    if (kind != 2) continue;
                    int bytes = (size + 7) / 8;
                    if (size > 0 && g + bytes <= area.Length)
                    {
                        sample = area.AsSpan(g, bytes).ToArray();
                        sampleBits = size;
                    }
                    break;
                }
            }
            int gapStart = cells.Count;
            while (cells.Count - gapStart < gapCells) Mfm(sample, sampleBits, false);
            cells.RemoveRange(gapStart + gapCells, cells.Count - gapStart - gapCells);
            weak.RemoveRange(gapStart + gapCells, weak.Count - gapStart - gapCells);
        }
        if (image.TrackBits > 0 && cells.Count != image.TrackBits)
            problems.Add($"its blocks give {cells.Count:N0} cells, where the track says {image.TrackBits:N0}");

        // The blocks start StartBit cells after the index: turned so cell 0 is at the index.
        int n = cells.Count, shift = n == 0 ? 0 : ((image.StartBit % n) + n) % n;
        var turnedCells = new byte[n];
        var turnedWeak = new bool[n];
        for (int i = 0; i < n; i++)
        {
            turnedCells[(i + shift) % n] = cells[i];
            turnedWeak[(i + shift) % n] = weak[i];
        }
        return (turnedCells, turnedWeak);
    }

    /// <summary>
    /// The track decoded from its cells: one revolution, or three where some cells are weak, each
    /// with its own values there, and the start of the track again after the last so a sector
    /// across the index reads whole.
    /// </summary>
    private static TrackRead Revolutions(string source, byte[] sha256, int track, byte[] cells, bool[] weak,
        double cellsPerSecond, List<string> problems, int spt, FormatSearch search, bool ibm)
    {
        int n = cells.Length;
        int turns = weak.Contains(true) ? 3 : 1;
        int tail = Math.Min(n, 8671);
        var all = new byte[n * turns + tail];
        var random = new Random(track);
        for (int t = 0; t < turns; t++)
            for (int i = 0; i < n; i++)
                all[t * n + i] = weak[i] ? (byte)random.Next(2) : cells[i];
        Array.Copy(all, 0, all, n * turns, tail);
        var times = Enumerable.Range(0, turns + 1).Select(t => (long)t * n).ToArray();
        return FluxDisk.TrackFromBits(source, sha256, track, BitStream.FromCells(all, all.Length), n == 0 ? [] : times,
            null, cellsPerSecond, null, problems, null, 0, spt, search, ibm);
    }
}
