namespace DiskAnalyzer.Disks.Cbm;

using DiskAnalyzer.Volumes;

/// <summary>
/// One sub-directory of a 1581: a partition of whole tracks holding its own header sector, its own BAM and the directory its
/// entries lie in. Its own BAM says what is free inside it.
/// </summary>
public sealed class CbmSubdirectory
{
    /// <summary>
    /// Set whenever a sub-directory is read.
    /// </summary>
    public DiskEntry Entry { get; init; } = null!;
    /// <summary>The sector its header is kept in, where the partition's area begins.</summary>
    public int FirstBlock { get; init; }
    /// <summary>
    /// Whole 40-sector tracks: 120 sectors from track 41 make LastTrack 43.
    /// </summary>
    public int Sectors { get; init; }
    /// <summary>The partition's first track.</summary>
    public int FirstTrack { get; init; }
    /// <summary>The partition's last track.</summary>
    public int LastTrack => FirstTrack + (Sectors - 1) / 40;
    /// <summary>The track-and-sector link its header gives for its directory.</summary>
    public (int t, int s) DirectoryLink => (Header[0], Header[1]);
    public byte[] Header { get; init; } = [];
    /// <summary>The name its header keeps.</summary>
    public string? ScreenName { get; init; }
    /// <summary>The ID its header keeps.</summary>
    public byte[] IdBytes { get; init; } = [];
    public string DosType { get; init; } = "";

    /// <summary>
    /// The partition is one run of block numbers, header first.
    /// </summary>
    public bool Holds(int block) => block >= FirstBlock && block < FirstBlock + Sectors;

    /// <summary>What its own BAM says is free inside this partition.</summary>
    public int BlocksFree { get; set; }
}
