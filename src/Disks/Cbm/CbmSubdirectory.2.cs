namespace DiskAnalyzer.Disks.Cbm;

using DiskAnalyzer.Volumes;

/// <summary>
/// One sub-directory of a 1581: a partition of whole tracks holding its own header sector, its own BAM and the directory its
/// entries lie in. Its own BAM says what is free inside it.
/// </summary>
public sealed partial class CbmSubdirectory
{
    /// <summary>The track-and-sector link its header gives for its directory.</summary>
    public (int t, int s) DirectoryLink => (Header[0], Header[1]);
}
