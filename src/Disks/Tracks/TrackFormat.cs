namespace DiskAnalyzer.Disks.Tracks;

/// <summary>One track layout a decoder found on a track: its sectors and the data they gave.</summary>
public sealed class TrackFormat
{
    /// <summary>The layout's id, as TrackFormats.ById and TrackTypes.Description know it.</summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>Every sector of the layout decoded with good checksums.</summary>
    public bool Complete { get; init; }
    /// <summary>The track's decoded data, sector after sector.</summary>
    public byte[] Data { get; init; } = [];
    /// <summary>The layout is AmigaDOS's own, so its data is the ADF's.</summary>
    public bool OnAmigaDos { get; init; }
    public int Sectors { get; init; }
    public int ValidSectors { get; init; }
    /// <summary>Bits from the index to the start of the data.</summary>
    public long DataBitOff { get; init; }
    /// <summary>Where each sector's bytes lie in <see cref="Data"/>: their offset and length.</summary>
    public IEnumerable<(int Offset, int Length)> SectorSpans { get; init; } = [];
    public IReadOnlyList<bool> SectorValid { get; init; } = [];
    public IEnumerable<string> Warnings { get; init; } = [];
}
