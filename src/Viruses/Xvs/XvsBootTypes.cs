/*
 * These enums use byte and uint backing with explicit values, so each member maps to a fixed
 * stored number.
 */
namespace DiskAnalyzer.Viruses.Xvs;

public enum XvsBootType : byte
{
    Unknown = 0,
    NotDos = 1,
    Standard13 = 2,
    Standard20 = 3,
    Virus = 4
}

/// <summary>
/// Numbering starts at one, so default(XvsFileType) is zero and matches no named member.
/// </summary>
public enum XvsFileType : byte
{
    EmptyFile = 1,
    DataFile = 2,
    ExeFile = 3,
    DataVirus = 4,
    FileVirus = 5,
    LinkVirus = 6
}

public enum XvsSectorType : byte
{
    Unknown = 0,
    Destroyed = 1,
    Infected = 2
}

public enum XvsVirusList : uint
{
    BootViruses = 0x42,
    DataViruses = 0x44,
    FileViruses = 0x46,
    LinkViruses = 0x4C
}
