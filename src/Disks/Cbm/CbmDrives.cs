namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// What differs between the Commodore drives: where the directory is, how many sectors a
/// track holds, and how the drive and its tracks are named.
/// </summary>
public static class CbmDrives
{
    /// <summary>The track the header, BAM and directory are on: 18 on a 1541 and 1571, 40 on a 1581.</summary>
    public static int DirectoryTrack(CommodoreDrive drive) =>
        drive == CommodoreDrive.C1581 ? 40 : Cbm1541.DirectoryTrack;

    /// <summary>How many 256-byte sectors a 1-based track holds. A 1571's tracks 36 to 70 are
    /// the second side, zoned as 1 to 35; a 1581 holds 40 on every track.</summary>
    public static int SectorsOn(CommodoreDrive drive, int track) => drive switch
    {
        CommodoreDrive.C1581 => 40,
        CommodoreDrive.C1571 when track > 35 => Cbm1541.SectorsOn(track - 35),
        _ => Cbm1541.SectorsOn(track)
    };

    /// <summary>The machine a drive's disks belong to, as "Commodore 1541".</summary>
    public static string Machine(CommodoreDrive drive) => drive switch
    {
        CommodoreDrive.C1571 => "Commodore 1571",
        CommodoreDrive.C1581 => "Commodore 1581",
        _ => "Commodore 1541"
    };

    /// <summary>The number a 1-based track is shown under. A 1571 numbers its second side on
    /// from 36, so every drive shows the track's own number.</summary>
    public static string TrackName(CommodoreDrive drive, int track) => track.ToString();
}
