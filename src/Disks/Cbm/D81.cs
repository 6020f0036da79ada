namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// A 1581 disk as a D81: 80 tracks of 40 sectors of 256 bytes; error bytes as a D64 keeps them.
/// The disk ID is in the header on track 40.
/// </summary>
public static class D81
{
    public static DiskImage Read(string path, byte[] file, Checksums sha)
    {
        var geometry = DiskGeometry.Zoned(80, 1, new ValueList<int>(Enumerable.Repeat(40, 80)), 256);
        if (file.Length != geometry.Blocks * 256 && file.Length != geometry.Blocks * 257)
            throw new DiskFormatException($"{file.Length:N0} bytes is not a D81's size: 80 tracks, with or without error bytes");
        return D64.FromSectors(path, "D81", file, sha, CommodoreDrive.C1581, geometry, (40, 0x16));
    }
}
