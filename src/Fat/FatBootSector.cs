using System.Buffers.Binary;
using System.Text;

namespace DiskAnalyzer.Fat;

/// <summary>
/// The BIOS parameter block of a FAT floppy's boot sector, as PCs and the Atari ST write it,
/// and the layout it implies: reserved sectors, the FATs, the root directory, then the clusters.
/// </summary>
public sealed class FatBootSector
{
    private const int SectorSize = 512;

    public string OemName { get; private init; } = "";
    public int BytesPerSector { get; private init; }
    public int SectorsPerCluster { get; private init; }
    public int ReservedSectors { get; private init; }
    public int FatCount { get; private init; }
    public int RootEntries { get; private init; }
    public int TotalSectors { get; private init; }
    public byte Media { get; private init; }
    public int SectorsPerFat { get; private init; }
    public int SectorsPerTrack { get; private init; }
    public int Heads { get; private init; }
    /// <summary>The volume label of an extended BPB (signature 0x29), trimmed; null without one.</summary>
    public string? Label { get; private init; }
    /// <summary>The volume serial of an extended BPB; null without one.</summary>
    public uint? Serial { get; private init; }
    /// <summary>55 AA at offset 510.</summary>
    public bool HasBootMark { get; private init; }
    /// <summary>The sector starts with a PC jump: EB xx 90, or E9.</summary>
    public bool HasPcJump { get; private init; }
    /// <summary>The 256 big-endian words sum to 0x1234, so an Atari ST boots from it.</summary>
    public bool AtariBootable { get; private init; }

    public int FirstFatSector => ReservedSectors;
    public int FirstRootSector => ReservedSectors + FatCount * SectorsPerFat;
    public int RootDirectorySectors => (RootEntries * 32 + SectorSize - 1) / SectorSize;
    public int FirstDataSector => FirstRootSector + RootDirectorySectors;
    public int Clusters => Math.Max(0, TotalSectors - FirstDataSector) / SectorsPerCluster;
    /// <summary>12 for fewer than 4085 clusters, else 16.</summary>
    public int FatBits => Clusters < 4085 ? 12 : 16;

    /// <summary>The first sector of a data cluster, numbered from 2.</summary>
    public int ClusterSector(int cluster) => FirstDataSector + (cluster - 2) * SectorsPerCluster;

    /// <summary>The sum of the sector's 256 big-endian words, as the Atari ST tests it.</summary>
    public static ushort AtariChecksum(ReadOnlySpan<byte> sector)
    {
        ushort sum = 0;
        for (int i = 0; i + 1 < Math.Min(sector.Length, SectorSize); i += 2)
            sum += BinaryPrimitives.ReadUInt16BigEndian(sector[i..]);
        return sum;
    }

    /// <summary>The boot sector's parameters, or null unless they describe a plausible FAT floppy.</summary>
    public static FatBootSector? Read(ReadOnlySpan<byte> sector)
    {
        if (sector.Length < SectorSize) return null;
        static int U16(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt16LittleEndian(s[at..]);
        int bytesPerSector = U16(sector, 0x0B), perCluster = sector[0x0D], reserved = U16(sector, 0x0E);
        int fats = sector[0x10], rootEntries = U16(sector, 0x11), total = U16(sector, 0x13);
        int perFat = U16(sector, 0x16), perTrack = U16(sector, 0x18), heads = U16(sector, 0x1A);
        byte media = sector[0x15];
        if (total == 0) total = (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32LittleEndian(sector[0x20..]));

        if (bytesPerSector != SectorSize || perCluster == 0 || (perCluster & (perCluster - 1)) != 0 ||
            reserved < 1 || fats < 1 || rootEntries == 0 || perFat == 0 || media < 0xF0 || total == 0 ||
            perTrack is < 1 or > 63 || heads is < 1 or > 255)
            return null;

        bool extended = sector[0x26] == 0x29;
        return new FatBootSector
        {
            OemName = Encoding.Latin1.GetString(sector[3..11]).TrimEnd(' ', '\0'),
            BytesPerSector = bytesPerSector,
            SectorsPerCluster = perCluster,
            ReservedSectors = reserved,
            FatCount = fats,
            RootEntries = rootEntries,
            TotalSectors = total,
            Media = media,
            SectorsPerFat = perFat,
            SectorsPerTrack = perTrack,
            Heads = heads,
            Label = extended ? Encoding.Latin1.GetString(sector[0x2B..0x36]).TrimEnd(' ', '\0') : null,
            Serial = extended ? BinaryPrimitives.ReadUInt32LittleEndian(sector[0x27..]) : null,
            HasBootMark = sector[510] == 0x55 && sector[511] == 0xAA,
            HasPcJump = sector[0] == 0xE9 || sector[0] == 0xEB && sector[2] == 0x90,
            AtariBootable = AtariChecksum(sector) == 0x1234,
        };
    }
}
