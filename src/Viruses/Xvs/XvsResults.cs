namespace DiskAnalyzer.Viruses.Xvs;

/// <summary>What xvs.library says of a bootblock: its kind, the name it knows it by, the DOS type byte and whether the checksum is right.</summary>
public sealed record XvsBootblockResult(XvsBootType Type, string Name, byte DosType, bool ChecksumOk)
{
    public bool IsVirus => Type == XvsBootType.Virus;
}

/// <summary>What xvs.library says of a sector: destroyed or infected by the named virus, or Unknown (clean).</summary>
public sealed record XvsSectorResult(XvsSectorType Type, string Name)
{
    public bool IsVirus => Type != XvsSectorType.Unknown;
}

/// <summary>What xvs.library says of a file, and whether it found it modified.</summary>
public sealed record XvsFileResult(XvsFileType Type, string Name, bool Modified)
{
    public bool IsVirus => Type is XvsFileType.DataVirus or XvsFileType.FileVirus or XvsFileType.LinkVirus;
}
