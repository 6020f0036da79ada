using DiskAnalyzer.Fat;

namespace DiskAnalyzer.Disks;

/// <summary>
/// A floppy image as it stands on the disk: one 512-byte sector after another,
/// 0..(cylinders*heads*sectors), as PC and Atari ST images share it (#151); the extension
/// says which machine's it is.
/// </summary>
public static class SectorImage
{
    // The floppy geometries actually used, in cylinders x sides x sectors.
    private static readonly (int c, int h, int s)[] Standard =
    [
        (40, 1, 8), (40, 1, 9), (40, 2, 8), (40, 2, 9), (80, 1, 9), (80, 1, 10), (80, 2, 9),
        (80, 2, 10), (80, 2, 11), (80, 2, 15), (80, 2, 18), (80, 2, 21), (80, 2, 36),
    ];
    private const int SectorSize = 512;

    /// <summary>True for the extensions a sector image is read under: .img, .ima and .st (#151).</summary>
    public static bool IsSectorImageName(string path)
    {
        string n = Path.GetExtension(path).ToLowerInvariant();
        return n is ".img" or ".ima" or ".st";
    }

    /// <summary>True for a .img file that is a floppy: its size fits a floppy's geometry and its
    /// first sector is a PC boot sector. False, never an exception, for a file that cannot be read.</summary>
    public static bool IsFloppyImg(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < SectorSize) return false;
            var sector = new byte[SectorSize];
            // Sharing read, write and delete lets a file another program holds open still be
            // probed.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.Read | FileShare.Write | FileShare.Delete))
                stream.ReadExactly(sector);
            return FatBootSector.Read(sector) is { } bpb && Geometry(info.Length, bpb) is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    // The boot sector's own figures give the geometry when they are plausible and describe the
    // whole image; otherwise the image's size has to match one of the standard geometries.
    private static DiskGeometry? Geometry(long length, FatBootSector? bpb)
    {
        if (length % SectorSize != 0) return null;
        long total = length / SectorSize;
        // Sectors 8 to 36 and 1 or 2 heads, dividing the image evenly: 2880 sectors at 18 × 2
        // gives 80 cylinders, inside 35 to 86.
        if (bpb is { SectorsPerTrack: >= 8 and <= 36, Heads: 1 or 2 } && total % (bpb.SectorsPerTrack * bpb.Heads) == 0)
        {
            long cyl = total / (bpb.SectorsPerTrack * bpb.Heads);
            if (cyl is >= 35 and <= 86)
                return new((int)cyl, bpb.Heads, bpb.SectorsPerTrack);
        }

        // The first size match in table order wins: 720 sectors fits both 40×2×9 and 80×1×9 and is
        // taken as 40×2×9.
        foreach (var (c, h, s) in Standard)
        {
            if (total == (long)c * h * s) return new(c, h, s);
        }
        return null;
    }

    /// <summary>Reads a whole, already in-memory .img, .ima or .st as a disk (#151).</summary>
    public static DiskImage Read(string path, string name, byte[] data, long fileSize, Checksums fileSums)
    {
        bool atari = Path.GetExtension(name).Equals(".st", StringComparison.OrdinalIgnoreCase);
        // With too little data for a boot sector, the size alone decides the geometry.
        var bpb = data.Length >= SectorSize ? FatBootSector.Read(data.AsSpan(0, SectorSize)) : null;
        var geo = Geometry(data.Length, bpb) ?? throw new DiskFormatException(
            $"{data.Length:N0} bytes is not a {(atari ? "Atari ST" : "PC")} floppy's size");
        var notes = new List<string>();
        // A boot sector that disagrees with the image is noted, not refused.
        if (bpb is not null && bpb.TotalSectors != geo.Blocks)
            notes.Add($"the boot sector gives {bpb.TotalSectors:N0} sectors; the image holds {geo.Blocks:N0}");
        var sectors = new SectorRead[geo.Blocks];
        for (int s = 0; s < sectors.Length; s++)
            sectors[s] = new(s, SectorState.Unchecked, data.AsSpan(s * SectorSize, SectorSize).ToArray());
        return new(path, atari ? "Atari ST image" : "PC disk image", geo, sectors, fileSize, fileSums, false, 1, notes, null, null);
    }
}
