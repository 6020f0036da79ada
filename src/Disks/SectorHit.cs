namespace DiskAnalyzer.Disks;

/// <summary>
/// A sector header, and the data after it, found in a bit stream. Amiga MFM when neither
/// <see cref="Gcr"/> nor <see cref="Ibm"/> is set.
/// </summary>
public sealed class SectorHit
{
    public bool Gcr { get; init; }
    public bool Ibm { get; init; }
    /// <summary>The cell the block starts at.</summary>
    public int Bit { get; init; }
    /// <summary>The stream time of that cell.</summary>
    public long Time { get; init; }
    /// <summary>-1 before the first index; Revolutions.Count or more after the last.</summary>
    public int Revolution { get; init; }
    /// <summary>The Amiga format byte, or the GCR header mark.</summary>
    public byte Format { get; init; }
    /// <summary>Amiga: the header's track byte; IBM: C*2+H; GCR: the 1-based track.</summary>
    public int Track { get; init; }
    /// <summary>Amiga and GCR: the header's sector; IBM: R-1.</summary>
    public int Sector { get; init; }
    public int SectorsToGap { get; init; }
    /// <summary>The Amiga sector label, or the GCR disk ID.</summary>
    public byte[] Label { get; init; } = [];
    public uint HeaderChecksumStored { get; init; }
    public uint HeaderChecksumComputed { get; init; }
    public uint DataChecksumStored { get; init; }
    public uint DataChecksumComputed { get; init; }
    public bool HeaderOk { get; init; }
    public bool DataOk { get; init; }
    /// <summary>The GCR data block mark, 7 for data.</summary>
    public byte? DataMark { get; init; }
    public byte[] Data { get; init; } = [];
    /// <summary>Invalid GCR codes met in the header and data.</summary>
    public int GcrErrors { get; init; }
}
