namespace DiskAnalyzer.Disks;

/// <summary>
/// One partition of a hard disk: its name and DosType, where it lies in blocks, and the
/// environment its PART block gives. PartBlock is -1 for the single partition of a hard file
/// with no RDB.
/// </summary>
public sealed record Partition(string Name, uint DosType, long FirstBlock, long Blocks, int Reserved, int BlockSize,
    int Surfaces, int BlocksPerTrack, int LowCylinder, int HighCylinder, bool Bootable, int BootPriority, int PartBlock)
{
    /// <summary>The DosType as text, as in DOS\1.</summary>
    public string DosTypeText => HardDisk.DosTypeText(DosType);
}

/// <summary>
/// A filesystem an RDB stores (an FSHD block and its LSEG chain): its DosType and version,
/// how many blocks its code takes, the $VER string in the code, and whether every block's
/// checksum is right.
/// </summary>
public sealed record StoredFileSystem(uint DosType, uint Version, int Blocks, string? VersionString, bool ChecksumsRight);
