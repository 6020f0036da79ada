namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// A 1541 disk as a D64: every sector's 256 bytes in track order, 35, 40 or 42 tracks, followed
/// where the dumping tool kept them by one error byte per sector.
/// </summary>
public static class D64
{
    public static DiskImage Read(string path, byte[] file, Checksums sha)
    {
        foreach (int tracks in new[] { 35, 40, 42 })
        {
            var geometry = Cbm1541.Geometry(tracks);
            if (file.Length == geometry.Blocks * 256 || file.Length == geometry.Blocks * 257)
                return FromSectors(path, "D64", file, sha, CommodoreDrive.C1541, geometry, (18, 0xA2));
        }
        throw new DiskFormatException($"{file.Length:N0} bytes is not a D64's size: 35, 40 or 42 tracks, with or without error bytes");
    }

    /// <summary>
    /// A sector image of a Commodore drive: the sectors in block order, then, if the file is long
    /// enough, an error byte for each. The disk ID is read from the sector and offset given.
    /// </summary>
    internal static DiskImage FromSectors(string path, string format, byte[] file, Checksums sha,
        CommodoreDrive drive, DiskGeometry geometry, (int Track, int Offset) id)
    {
        int blocks = geometry.Blocks;
        bool errorBytes = file.Length >= blocks * 257;
        var sectors = new SectorRead[blocks];
        int recorded = 0;
        for (int b = 0; b < blocks; b++)
        {
            var data = file.AsSpan(b * 256, 256).ToArray();
            if (!errorBytes)
            {
                sectors[b] = new SectorRead(b, SectorState.Unchecked, data);
                continue;
            }
            byte error = file[blocks * 256 + b];
            int? dosError = Cbm1541.DosErrorOf(error);
            if (dosError is not null) recorded++;
            sectors[b] = new SectorRead(b, dosError is { } e ? Cbm1541.StateOf(e) : SectorState.Unchecked, data)
                { ErrorByte = error, DosError = dosError };
        }

        var notes = new List<string>();
        var facts = new List<KeyValuePair<string, string>>();
        int header = geometry.Block(id.Track - 1, 0, 0);
        byte[] diskId = file.AsSpan(header * 256 + id.Offset, 2).ToArray();
        facts.Add(new("Disk ID", Cbm1541.IdText(diskId)));
        facts.Add(new("Error bytes", !errorBytes ? "none kept"
            : recorded == 0 ? "kept, every sector without error"
            : $"kept, {recorded} sector{(recorded == 1 ? "" : "s")} with an error"));
        if (drive == CommodoreDrive.C1571)
            facts.Add(new("Sides", (file[header * 256 + 3] & 0x80) != 0 ? "2" : "1, as the header says, though the image holds both"));
        // A C128 boots a disk whose track 1, sector 0 starts with CBM.
        if (file.AsSpan(0, 3).SequenceEqual("CBM"u8))
            facts.Add(new("Auto-boot", "a C128 boot sector on track 1, sector 0"));
        if (drive == CommodoreDrive.C1541 && geometry.Cylinders > 35)
            notes.Add($"{geometry.Cylinders} tracks, where a standard disk has 35");

        return new DiskImage(path, format, geometry, sectors, file.Length, sha, false, 1, notes, null, facts)
        {
            Commodore = drive, DiskId = diskId, DiskIdInBam = true,
        };
    }
}
