namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// A 1571 disk as a D71: 70 tracks of 256-byte sectors, tracks 36 to 70 being the second side,
/// read as one side of 70 tracks; error bytes as a D64 keeps them.
/// </summary>
public static class D71
{
    public static DiskImage Read(string path, byte[] file, Checksums sha)
    {
        var geometry = DiskGeometry.Zoned(70, 1,
            new ValueList<int>(Enumerable.Range(1, 70).Select(t => CbmDrives.SectorsOn(CommodoreDrive.C1571, t))), 256);
        if (file.Length != geometry.Blocks * 256 && file.Length != geometry.Blocks * 257)
            throw new DiskFormatException($"{file.Length:N0} bytes is not a D71's size: 70 tracks, with or without error bytes");
        return D64.FromSectors(path, "D71", file, sha, CommodoreDrive.C1571, geometry, (18, 0xA2));
    }
}
