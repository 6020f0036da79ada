using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DiskAnalyzer.Disks;

/// <summary>The outcome of reading one sector.</summary>
public sealed class SectorRead(int block, SectorState state, byte[] data,
                               List<byte[]>? reads = null, List<string>? readLabels = null)
{
    public int Block { get; } = block;
    public SectorState State { get; set; } = state;
    public byte[] Data { get; } = data;

    /// <summary>The decodings made of this sector, one per reading, in the order they were
    /// made. Defaults to just the one decoding, the data itself.</summary>
    public List<byte[]> Reads { get; } = reads ?? [ data ];

    /// <summary>A label for each reading in <see cref="Reads"/>. Defaults to no labels.</summary>
    public List<string> ReadLabels { get; } = readLabels ?? [];

    public int GoodReads { get; init; }
    /// <summary>The error code the format recorded for this sector, where it keeps one.</summary>
    public int? DosError { get; init; }
    /// <summary>The error byte stored beside the sector's data, where the format keeps one.</summary>
    public byte? ErrorByte { get; init; }
    /// <summary>The header bytes read before the sector's data, where the format keeps them.</summary>
    public byte[]? HeaderId { get; init; }
}

/// <summary>What a disk's surface is laid out to hold, in whole sectors.
///
/// <para>Most disks hold the same count on every track, and <see cref="TrackSectors"/>
/// is then null. A disk that does not lists one count per physical track, and its
/// block arithmetic goes through the track starts summed from those counts.</para></summary>
public readonly record struct DiskGeometry(int Cylinders, int Heads, int SectorsPerTrack)
{
    public int Cylinders { get; init; } = Cylinders;
    public int Heads { get; init; } = Heads;
    /// <summary>On a zoned disk this is the most any track holds; the per-track counts are
    /// <see cref="TrackSectors"/>.</summary>
    public int SectorsPerTrack { get; init; } = SectorsPerTrack;
    /// <summary>
    /// This is not a constructor parameter, so it stays 512 unless an initializer or Zoned sets it.
    /// </summary>
    public int SectorSize { get; init; } = 512;

    /// <summary>The number of sectors on each physical track, indexed
    /// <c>cylinder * Heads + head</c>, where the disk varies by track; null where
    /// every track holds <see cref="SectorsPerTrack"/>.</summary>
    public IReadOnlyList<int>? TrackSectors { get; init; }
    /// <summary>The first block of each track plus the block one past the disk, summed
    /// from the counts once when the geometry is made.</summary>
    private IReadOnlyList<int>? TrackStarts { get; init; }

    /// <summary>A disk whose tracks hold different counts, the counts given one per
    /// physical track, cylinder-major, heads minor.</summary>
    public static DiskGeometry Zoned(int cylinders, int heads,
                                     IReadOnlyList<int> trackSectors, int sectorSize)
    {
        // There is one more entry than there are tracks, and starts[0] stays 0. For example,
        // counts 11, 11 and 10 give starts 0, 11, 22 and 32, so Blocks is 32.
        int[] starts = new int[trackSectors.Count + 1];
        for (int t = 0; t < trackSectors.Count; t++) starts[t + 1] = starts[t] + trackSectors[t];
        // DefaultIfEmpty lets an empty count list give 0 sectors per track instead of Max
        // throwing.
        return new DiskGeometry(cylinders, heads, trackSectors.DefaultIfEmpty(0).Max())
        {
            SectorSize = sectorSize, TrackSectors = new ValueList<int>(trackSectors), TrackStarts = new ValueList<int>(starts)
        };
    }

    /// <summary>Cylinders × heads × sectors; where the disk varies by track,
    /// the sum of its tracks.</summary>
    public int Blocks => TrackStarts?[^1] ?? Cylinders * Heads * SectorsPerTrack;

    /// <summary>The number of sectors on the given physical track; on a disk that
    /// does not keep a count per track, every track holds <see cref="SectorsPerTrack"/>.
    /// On a zoned disk, zero off the disk.</summary>
    public int Sectors(int cylinder, int head)
        => TrackSectors is not { } counts ? SectorsPerTrack
         : Holds(cylinder, head) ? counts[cylinder * Heads + head] : 0;

    /// <summary>The block number of a sector: cylinder-major, heads minor.</summary>
    public int Block(int cylinder, int head, int sector)
        => TrackStarts is not { } starts
            ? (cylinder * Heads + head) * SectorsPerTrack + sector
            : starts[cylinder * Heads + head] + sector;

    /// <summary>The position a block number names, the inverse of <see cref="Block"/>;
    /// on a zoned disk found by searching the track starts for the last one
    /// no later than the block.</summary>
    public (int cylinder, int head, int sector) Position(int block)
    {
        // On a uniform disk with 2 heads and 11 sectors per track, block 81 gives cylinder 81 / 22
        // = 3, head (81 / 11) % 2 = 1 and sector 81 % 11 = 4, which is the inverse of Block(3, 1,
        // 4).
        if (TrackStarts is not { } starts) return (block / (Heads * SectorsPerTrack),
            (block / SectorsPerTrack) % Heads, block % SectorsPerTrack);
        // The search stops at the last real track, so the one-past-the-disk entry is never chosen.
        int track = 0, last = starts.Count - 2;
        while (track < last)
        {
            // Rounding the midpoint up ensures that setting track to middle always moves forward,
            // so the loop ends. For example, with starts 0, 11, 22 and 32 and block 25, it settles
            // on track 2 at sector 3.
            int middle = (track + last + 1) / 2;
            if (starts[middle] <= block) track = middle; else last = middle - 1;
        }
        return (track / Heads, track % Heads, block - starts[track]);
    }

    /// <summary>The physical track a block number falls on: cylinder and head together.</summary>
    public int TrackOf(int block) { var (c, h, _) = Position(block); return c * Heads + h; }

    /// <summary>True for a cylinder and head this geometry lays a track at.</summary>
    public bool Holds(int cylinder, int head)
        => cylinder >= 0 && cylinder < Cylinders && head >= 0 && head < Heads;

    /// <summary>The recording density this geometry is laid on, judged by the
    /// sectors per track.</summary>
    public string Density => TrackSectors != null ? "DD" // a zoned layout is its own size
        : SectorsPerTrack switch { > 35 => "ED", >= 15 => "HD", _ => "DD" };
}

/// <summary>
/// A disk image parsed into typed form: the surface's shape, every sector's
/// bytes and what became of its read, and checksums for the file and the
/// payload separately.
/// </summary>
public sealed class DiskImage
{
    public string Path { get; }
    public string Format { get; }
    public DiskGeometry Geometry { get; }
    public IReadOnlyList<SectorRead> Sectors { get; }
    public long FileSize { get; }
    public Checksums FileSums { get; }
    public Checksums DataSums { get; }
    public bool HasReadResults { get; }
    public int ReadsPerTrack { get; }
    public IReadOnlyList<string> Notes { get; }
    public int Reserved { get; init; } = 2;

    /// <summary>The per-track physical data, where the format keeps it: the
    /// flux streams and SCP, empty for the sector formats. Indexed
    /// <c>cylinder * 2 + head</c>.</summary>
    public IReadOnlyList<TrackRead> Tracks { get; }
    public IReadOnlyList<KeyValuePair<string, string>> Facts { get; }

    public DiskImage(string path, string format, DiskGeometry geometry, IReadOnlyList<SectorRead> sectors,
        long fileSize, Checksums fileSums,
        bool hasReadResults, int readsPerTrack, IReadOnlyList<string> notes,
        IReadOnlyList<TrackRead>? tracks = null,
        IReadOnlyList<KeyValuePair<string, string>>? facts = null)
    {
        // Sector formats pass no tracks, so Tracks.Count is 0, which NameOf relies on to leave
        // their file names alone.
        Tracks = tracks ?? Array.Empty<TrackRead>();
        Facts = facts ?? Array.Empty<KeyValuePair<string, string>>();
        Path = path; Format = format; Geometry = geometry; Sectors = sectors;
        FileSize = fileSize; FileSums = fileSums;
        HasReadResults = hasReadResults; ReadsPerTrack = readsPerTrack; Notes = notes;
        // The payload sums cover only sector data in block order, so they do not depend on the
        // container format around that data.
        using var payload = new Checksums.Builder();
        foreach (var s in sectors) payload.Append(s.Data);
        DataSums = payload.Finish();
    }

    /// <summary>The image's name as titles show it.</summary>
    public string Name
    {
        get
        {
            // A side-B image is titled after the path DiskReaders.SideOf returns, with the side
            // marked.
            if (IsSideB) return NameOf(DiskReaders.SideOf(Path)) + " · side B";
            return NameOf(Path);
        }
    }

    /// <summary>A file's name; for a KryoFlux stream set, whose files sit in a
    /// kryoflux folder, the name of the folder holding that one.</summary>
    private string NameOf(string path)
    {
        string file = System.IO.Path.GetFileName(path);
        string? folder = System.IO.Path.GetDirectoryName(path);
        // A path such as disks/MyDisk/kryoflux/stream is titled MyDisk. Only images that hold
        // track data get this treatment.
        if (Tracks.Count > 0 && file.Equals("stream", StringComparison.OrdinalIgnoreCase) && folder != null
            && System.IO.Path.GetFileName(folder).Equals("kryoflux", StringComparison.OrdinalIgnoreCase))
        {
            string? disk = System.IO.Path.GetDirectoryName(folder);
            // When the kryoflux folder sits at a root with no parent, the file name is used
            // instead.
            if (disk != null) return System.IO.Path.GetFileName(disk);
        }
        return file;
    }

    public bool IsSideB => DiskReaders.IsSideB(Path);

    /// <summary>True for a hard disk image.</summary>
    public bool IsHardDisk { get; init; }

    public int? FlipSideStart { get; init; }

    /// <summary>The Commodore drive the image is for, if any.</summary>
    public CommodoreDrive Commodore { get; init; }
    /// <summary>True for an image of any Commodore drive.</summary>
    public bool IsCommodore => Commodore != CommodoreDrive.None;
    public byte[]? DiskId { get; init; }
    public bool DiskIdInBam { get; init; }

    /// <summary>The track read for a cylinder and head, or null where there is none.</summary>
    public TrackRead? Track(int cylinder, int head)
    {
        // This indexing assumes two heads per cylinder whatever Geometry.Heads says; any index
        // past the list yields null rather than throwing.
        int number = cylinder * 2 + head;
        return number < Tracks.Count ? Tracks[number] : null;
    }

    public ReadOnlySpan<byte> Block(int block) => Sectors[block].Data;

    /// <summary>Flattened ADF bytes: sector data concatenated in block order,
    /// each sector cut or padded to the geometry's sector size.</summary>
    public byte[] ToAdf()
    {
        int size = Geometry.SectorSize;
        // The new array starts zeroed, so a sector shorter than the size is padded with zeros,
        // while a longer one is cut. For example, 1,760 sectors of 512 bytes give 901,120 bytes.
        byte[] output = new byte[Sectors.Count * size];
        for (int b = 0; b < Sectors.Count; b++)
            Sectors[b].Data.AsSpan(0, Math.Min(size, Sectors[b].Data.Length))
                .CopyTo(output.AsSpan(b * size));
        return output;
    }
}

/// <summary>Thrown for a file that is not a disk image, or not one it can read.</summary>
public sealed class DiskFormatException : Exception
{
    public DiskFormatException(string message) : base(message) { }
}
