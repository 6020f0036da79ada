namespace DiskAnalyzer.Analysis;

/// <summary>
/// Good is zero, so a default track state reads as Good.
/// </summary>
public enum TrackState
{
    Good,
    NotRecorded,
    Error,
    BlockChecksum,
    Unstable,
    Virus,
    NonDos,
    NotInImage          // beyond what the image holds
}
