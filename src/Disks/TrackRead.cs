using DiskAnalyzer.Disks.Tracks;

namespace DiskAnalyzer.Disks;

/// <summary>
/// One physical track as it was read (flux, cells or GCR): its revolutions, the sector headers
/// found in it and what went wrong on the way. Held in DiskImage.Tracks at cylinder*2+head.
/// </summary>
public sealed class TrackRead
{
    public int Cylinder { get; init; }
    public int Head { get; init; }
    /// <summary>Where the track came from, as "file, track n".</summary>
    public string Source { get; init; } = "";
    /// <summary>SHA-256 of the track's source bytes; may be empty.</summary>
    public byte[] Sha256 { get; init; } = [];
    public double CellMicroseconds { get; init; }
    public IReadOnlyList<RevolutionRead> Revolutions { get; init; } = [];
    public IReadOnlyList<SectorHit> Hits { get; init; } = [];
    /// <summary>The status the drive hardware reported, or null where the format keeps none.</summary>
    public uint? HardwareStatus { get; init; }
    public int PositionErrors { get; init; }
    public IReadOnlyList<int> ForeignTrackNumbers { get; init; } = [];
    public IReadOnlyList<string> Problems { get; init; } = [];
    /// <summary>The speed zone a GCR track was written in, where known.</summary>
    public int? Zone { get; init; }
    public int Syncs { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = [];
    /// <summary>The track layouts found in it, best first.</summary>
    public List<TrackFormat> Formats { get; set; } = [];

    public int TrackNumber => Cylinder * 2 + Head;

    public bool HasSectors => Hits.Any(IsSector);

    /// <summary>A hit counts as a sector when its header checks out.</summary>
    public static bool IsSector(SectorHit hit) => hit.HeaderOk;
}
