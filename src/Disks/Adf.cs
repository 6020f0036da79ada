namespace DiskAnalyzer.Disks;

using System;
using System.Collections.Generic;

// An ADF is the Amiga disk sector by sector: 512 byte sectors, 11 or 22 of
// them per track, two sides. DD and HD differ only in how many sectors a
// track holds — 880K and 1.76M.

public static class Adf
{
    private const int SectorSize = 512;
    private const int DdCylinderBytes = 11 * 2 * SectorSize;
    private const int HdCylinderBytes = 22 * 2 * SectorSize;

    public static DiskImage Read(string path, string format, byte[] data, long fileSize, Checksums fileSums)
    {
        List<string> notes = [];

        // An HD image is exactly 80 cylinders of 22 sectors a track.
        int sectorsPerTrack;
        // An HD image is 80 × 22528 = 1,802,240 bytes.
        if (data.Length == 80 * HdCylinderBytes)
            sectorsPerTrack = 22;
        else if (data.Length % DdCylinderBytes == 0 &&
                 data.Length / DdCylinderBytes is >= 1 and <= 84)
            sectorsPerTrack = 11;
        else
            throw new DiskFormatException(
                $"{data.Length:N0} bytes is not a whole number of Amiga cylinders");

        // For example, 901,120 / (2 × 11 × 512) gives 80.
        int cylinders = data.Length / (2 * sectorsPerTrack * SectorSize);
        if (cylinders != 80)
            notes.Add($"{cylinders} cylinders, where a standard disk has 80");

        var geometry = new DiskGeometry(cylinders, 2, sectorsPerTrack);
        var sectors = new SectorRead[geometry.Blocks];
        // Block n is the 512 bytes starting at byte n × 512, with both sides of a cylinder stored
        // one after the other.
        for (int block = 0; block < sectors.Length; block++)
            sectors[block] = new SectorRead(block, SectorState.Unchecked,
                data.AsSpan(block * SectorSize, SectorSize).ToArray());

        return new DiskImage(path, format, geometry, sectors, fileSize, fileSums, false, 1, notes);
    }
}
