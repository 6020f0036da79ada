using System.Buffers.Binary;
using System.Security.Cryptography;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Disks.Tracks;

namespace DiskAnalyzer.Disks.Flux;

/// <summary>
/// A SuperCard Pro flux image: a 16-byte header ("SCP", version, disk type, revolutions, first
/// and last track, flags, cell width, heads, resolution, checksum), a table of 168 track offsets,
/// and for each track a "TRK" block: per revolution its index time, flux count and data offset,
/// then the flux as 16-bit big-endian intervals, 0 carrying 65,536 into the next.
/// </summary>
public static class ScpDisk
{
    private const int Entries = 168;
    internal const double BaseClock = 40e6;

    /// <summary>The tracks the file holds, in order, and where each one's TRK block starts.</summary>
    public static List<(int Track, int Offset)> Offsets(byte[] file)
    {
        Check(file);
        int table = (file[8] & 0x40) != 0 ? 0x80 : 0x10;
        var list = new List<(int Track, int Offset)>();
        for (int t = 0; t < Entries && table + t * 4 + 4 <= file.Length; t++)
        {
            uint offset = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(table + t * 4));
            if (offset != 0 && offset + 4 <= (uint)file.Length) list.Add((t, (int)offset));
        }
        return list;
    }

    /// <summary>True when the tracks are numbered cylinder × 2 + head, as the format has them;
    /// false for the old single-sided files that number cylinders one after another.</summary>
    public static bool TwoSided(byte[] file, IReadOnlyList<(int Track, int Offset)> offsets) =>
        file[0x0A] switch
        {
            1 => offsets.All(o => o.Track % 2 == 0),
            2 => offsets.All(o => o.Track % 2 == 1),
            _ => true
        };

    /// <summary>The number a Commodore read gives a track: its cylinder when the file counts both
    /// sides, its own number otherwise.</summary>
    public static int CbmNumber(int track, bool twoSided) => twoSided ? track / 2 : track;

    /// <summary>One track's flux, every revolution of it end to end, with the index between them.</summary>
    public static FluxCapture Capture(byte[] file, int track, int offset)
    {
        int revolutions = file[5], resolution = file[0x0B];
        var problems = new List<string>();
        if (offset + 4 + revolutions * 12 > file.Length || !file.AsSpan(offset, 3).SequenceEqual("TRK"u8))
            throw new DiskFormatException($"track {track}'s block at byte {offset:N0} is not a TRK block");
        if (file[offset + 3] != track) problems.Add($"its block is marked track {file[offset + 3]}");

        var flux = new List<int>();
        var indexTimes = new List<long> { 0 };
        var indexFlux = new List<int> { 0 };
        var ownClock = new List<double>();
        long time = 0;
        for (int r = 0; r < revolutions; r++)
        {
            var entry = file.AsSpan(offset + 4 + r * 12);
            uint indexTime = BinaryPrimitives.ReadUInt32LittleEndian(entry);
            int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);
            long at = offset + BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
            if (at + 2L * count > file.Length)
            {
                problems.Add($"revolution {r + 1} runs past the end of the file; it and any after it are left out");
                break;
            }
            int carry = 0;
            for (int i = 0; i < count; i++)
            {
                int value = BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan((int)at + 2 * i));
                if (value == 0) { carry += 65536; continue; }
                flux.Add(carry + value);
                time += carry + value;
                carry = 0;
            }
            indexTimes.Add(time);
            indexFlux.Add(flux.Count);
            ownClock.Add(indexTime * 25e-9);
        }
        return new FluxCapture
        {
            Flux = flux.ToArray(), IndexTimes = indexTimes, IndexFlux = indexFlux,
            SampleClock = BaseClock / (resolution + 1), Problems = problems,
            RevolutionSecondsByOwnClock = ownClock,
        };
    }

    public static DiskImage Read(string path, byte[] file, Checksums sha,
        IProgress<(string stage, double fraction)>? progress = null, CancellationToken cancel = default)
    {
        var offsets = Offsets(file);
        if (offsets.Count == 0) throw new DiskFormatException("the SCP holds no tracks");
        bool twoSided = TwoSided(file, offsets);
        var (notes, facts) = Describe(file);

        var first = Capture(file, offsets[0].Track, offsets[0].Offset);
        if (CbmFlux.IsCommodore(first, CbmNumber(offsets[0].Track, twoSided)))
        {
            var sideOne = Commodore(file, offsets, twoSided, 1);
            var flip = sideOne.Count > 0 ? CbmFlux.FindFlipSide(sideOne) : null;
            if (sideOne.Count > 0) notes.Add(CbmFlux.SideOneNote(sideOne.Count, "tracks", flip));
            return CbmFlux.Read(path, "SCP", Commodore(file, offsets, twoSided, 0), file.Length, sha, notes, facts,
                "the SCP holds nothing of", progress, cancel, null, flip?.FirstTrack);
        }

        var (cell, spt, ibm) = FluxDisk.Density(first);
        var search = new FormatSearch();
        var tracks = new TrackRead[offsets.Max(o => Place(o.Track, twoSided)) + 1];
        int done = 0;
        foreach (var (track, offset) in offsets)
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report(("Reading track " + track, 90.0 * done++ / offsets.Count));
            int place = Place(track, twoSided);
            tracks[place] = FluxDisk.ReadTrack($"{Path.GetFileName(path)}, track {track}", Sha256(file, offset),
                place, Capture(file, track, offset), cell, spt, search, ibm);
        }
        progress?.Report(("Read", 95));
        return FluxDisk.Build(path, "SCP", tracks, spt, file.Length, sha, notes, facts,
            "the SCP holds nothing of", search, ibm);
    }

    /// <summary>Side 1 of a Commodore SCP read as a disk of its own: the other side of a flip disk.</summary>
    public static DiskImage ReadSideB(string path, byte[] file, Checksums sha, List<KeyValuePair<string, string>> facts,
        IProgress<(string stage, double fraction)>? progress = null, CancellationToken cancel = default)
    {
        var offsets = Offsets(file);
        bool twoSided = TwoSided(file, offsets);
        var (notes, own) = Describe(file);
        facts.AddRange(own);
        return CbmFlux.ReadSideB(path, "SCP", Commodore(file, offsets, twoSided, 1),
            Commodore(file, offsets, twoSided, 0).Count, "tracks", file.Length, sha, notes, facts,
            "no track of side 1 holds", progress, cancel);
    }

    private static void Check(byte[] file)
    {
        if (file.Length < 0x10 + Entries * 4 || !file.AsSpan(0, 3).SequenceEqual("SCP"u8))
            throw new DiskFormatException(file.AsSpan().StartsWith("SCP"u8)
                ? $"the SCP ends after {file.Length:N0} bytes, inside its track table"
                : "not an SCP: it does not start with SCP");
        if (file[9] is not (0 or 16))
            throw new DiskFormatException($"the SCP keeps its flux in {file[9]}-bit cells; only 16-bit cells are read");
    }

    private static (List<string> Notes, List<KeyValuePair<string, string>> Facts) Describe(byte[] file)
    {
        Check(file);
        var notes = new List<string>();
        uint stored = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(0x0C));
        uint sum = Checksum(file);
        if (stored != 0 && stored != sum) notes.Add($"the SCP's checksum is wrong: it says {stored:X8}, the file sums to {sum:X8}");
        var facts = new List<KeyValuePair<string, string>>
        {
            new("SCP", $"version {file[3] >> 4}.{file[3] & 15}, disk type {file[4]:X2}, {file[5]} revolution{(file[5] == 1 ? "" : "s")} a track"),
            new("Sample clock", $"{BaseClock / (file[0x0B] + 1):N0} Hz"),
        };
        return (notes, facts);
    }

    /// <summary>The SCP's checksum: every byte after the 16-byte header summed.</summary>
    internal static uint Checksum(byte[] file)
    {
        uint sum = 0;
        foreach (var b in file.AsSpan(0x10)) sum += b;
        return sum;
    }

    // Where a track goes in the image's track list: cylinder × 2 + head.
    internal static int Place(int track, bool twoSided) => twoSided ? track : track * 2;

    private static List<CbmFlux.Entry> Commodore(byte[] file, List<(int Track, int Offset)> offsets, bool twoSided, int side) =>
        offsets.Where(o => side == 0 ? !twoSided || o.Track % 2 == 0 : twoSided && o.Track % 2 == 1)
            .Select(o => new CbmFlux.Entry(CbmNumber(o.Track, twoSided), "track " + o.Track,
                () => (Capture(file, o.Track, o.Offset), Sha256(file, o.Offset))))
            .ToList();

    // The SHA-256 of a track's block: its header and every revolution's flux.
    private static byte[] Sha256(byte[] file, int offset)
    {
        int revolutions = file[5];
        long end = offset + 4 + revolutions * 12;
        for (int r = 0; r < revolutions && offset + 16 + r * 12 <= file.Length; r++)
        {
            var entry = file.AsSpan(offset + 4 + r * 12);
            end = Math.Max(end, offset + BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]) + 2L * BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]));
        }
        return SHA256.HashData(file.AsSpan(offset, (int)Math.Min(end, file.Length) - offset));
    }
}
