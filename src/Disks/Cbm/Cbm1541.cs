using System;
using System.Collections.Generic;
using System.Linq;

namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// A 1541 disk: its layout on the flux track, and what its bytes mean once it is read in GCR.
/// </summary>
public static class Cbm1541 {
    /// <summary>The highest whole track.</summary>
    public const int MaxTrack = 42;

    /// <summary>How many half tracks an image holds.</summary>
    public const int HalfTracks = 84;

    /// <summary>The directory track: the BAM and the file list.</summary>
    public const int DirectoryTrack = 18;

    /// <summary>How many sectors a track holds, by which zone of the disk it is in.</summary>
    /// 
    /// <param name="track">The track, 1 to 42.</param>
    /// <returns>17 to 21.</returns>
    /// <remarks>
    /// Tracks 1 to 17 are zone 3, where the fastest rate holds 21 sectors.
    /// </remarks>
    public static int SectorsOn(int track) => track <= 17 ? 21 : track <= 24 ? 19 : track <= 30 ? 18 : 17;

    /// <summary>The zone of the disk a track is in, by its rate.</summary>
    public static int ZoneOf(int track) => track <= 17 ? 3 : track <= 24 ? 2 : track <= 30 ? 1 : 0;

    /// <summary>How long one bit is on the disk for a zone.</summary>
    public static double CellSeconds(int zone) => (4.0 - 0.25 * zone) * 1e-6;

    /// <summary>How many bytes of GCR a track holds in a zone: a rotation of 200ms at that rate.</summary>
    /// <remarks>
    /// A 1541 reads at four rates, one for each zone of the disk, from 3.25 microseconds a bit to 4.
    /// </remarks>
    /// 
    /// <param name="zone">0 the slowest, as on the disk.</param>
    public static int TrackBytes(int zone) => (int)(0.2 / CellSeconds(zone) + 1e-6) / 8;

    /// <summary>The layout of a 1541 of the given number of tracks.</summary>
    public static DiskGeometry Geometry(int tracks) => DiskGeometry.Zoned(tracks, 1, new ValueList<int>(Enumerable.Range(1, tracks).Select(SectorsOn).ToList()), 256);

    /// <summary>The name of a half track: 35, and 35.5 for the middle of it.</summary>
    /// 
    /// <param name="halfTrack">0 to 83.</param>
    public static string HalfTrackName(int halfTrack) => halfTrack % 2 == 0
        ? $"{halfTrack / 2 + 1}"
        : $"{halfTrack / 2 + 1}.5";

    /// <summary>What a 1541 DOS error code means.</summary>
    public static string ErrorText(int dosError) => dosError switch {
        20 => "header block not found",
        21 => "no sync found",
        22 => "data block not found",
        23 => "data checksum wrong",
        24 => "write verify error on format",
        25 => "write verify error",
        26 => "write protect on",
        27 => "header checksum wrong",
        28 => "write error",
        29 => "disk ID mismatch",
        74 => "drive not ready",
        _ => $"error {dosError}"
    };

    /// <summary>The DOS error code a sector's recorded error byte stands for, or null when it records OK or none.</summary>
    /// 
    /// <param name="errorByte">2 to 11 and 15 for an error, or 1 when the sector was read clean.</param>
    public static int? DosErrorOf(byte errorByte) => errorByte switch {
        2 => 20, 3 => 21, 4 => 22, 5 => 23, 6 => 24, 7 => 25, 8 => 26, 9 => 27, 10 => 28, 11 => 29, 15 => 74, _ => null };

    /// <summary>The error byte the 1541 stands for a DOS error code, and 1 for none.</summary>
    /// 
    /// <param name="dosError">The error code, or none.</param>
    public static byte ErrorByteOf(int? dosError) => dosError switch {
        20 => 2, 21 => 3, 22 => 4, 23 => 5, 24 => 6, 25 => 7, 26 => 8, 27 => 9, 28 => 10, 29 => 11, 74 => 15, _ => 1 };

    /// <summary>How a DOS error code shows in the grid: its kind of sector read, whatever it is named.</summary>
    /// 
    /// <param name="dosError">A code from <see cref = "DosErrorOf" />.</param>
    public static SectorState StateOf(int dosError) => dosError switch {
        20 => SectorState.Missing,
        21 => SectorState.NoSync,
        22 => SectorState.DataMissing,
        23 => SectorState.DataChecksum,
        27 => SectorState.HeaderChecksum,
        29 => SectorState.IdMismatch,
        _ => SectorState.RecordedError
    };

    /// <summary>The geometry the drive sees, in words.</summary>
    /// <remarks>
    /// When the tracks hold different numbers of sectors, the run is given: 17 to 21.
    /// </remarks>
    public static string GeometryText(DiskGeometry g, CommodoreDrive drive = CommodoreDrive.C1541) {
        // Only head 0 is counted on each cylinder. Min and Max below throw on an empty list, so
        // the geometry needs at least one cylinder.
        var sectors = Enumerable.Range(0, g.Cylinders).Select(c => g.Sectors(c, 0)).ToList();
        // A 1571's cylinders count both sides' tracks, so half are a side: 70 gives "35 a side".
        var sides = drive == CommodoreDrive.C1571 ? $", {g.Cylinders / 2} a side" : "";
        // One number when every track agrees. A 35-track 1541 gives "17 to 21".
        var run = sectors.Min() == sectors.Max() ? $"{sectors.Min()}" : $"{sectors.Min()} to {sectors.Max()}";
        return $"{g.Cylinders} tracks{sides}, {run} sectors a track of {g.SectorSize} bytes";
    }

    /// <summary>The sectors that were not read clean, in words: how many, and what of.</summary>
    public static string ErrorsText(IEnumerable<SectorRead> sectors) {
        // Good, Unchecked, Unstable and NotInImage are not errors here. Every other state counts.
        var bad = sectors.Where(s => s.State is not (SectorState.Good or SectorState.Unchecked or SectorState.Unstable or SectorState.NotInImage)).ToList();
        if (bad.Count == 0) return "none";
        // The key is the DOS code and its text when known, else the raw error byte in hex, else
        // the state's name. The ordinal sort puts numeric keys such as "20 header block not found"
        // before "error byte …". Each group shows as, say, "2 × 23 data checksum wrong".
        var kinds = bad.GroupBy(s => s.DosError is int e ? $"{e} {ErrorText(e)}" : s.ErrorByte is byte b ? $"error byte {b:X2}" : s.State.ToString()).OrderBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => $"{x.Count()} × {x.Key}");
        // "1 sector", but "3 sectors".
        return $"{bad.Count} sector{(bad.Count == 1 ? "" : "s")}: {string.Join(", ", kinds)}";
    }

    /// <summary>A disk ID written in PETSCII, in words: what it says, then each byte in hex.</summary>
    public static string IdText(ReadOnlySpan<byte> id) => id.Length == 0 ? "–" : $"\"{Petscii.ToUnicode(id)}\" ({IdHex(id)})";

    /// <summary>A name as the screen shows it, in words.</summary>
    public static string ScreenIdText(ReadOnlySpan<byte> id) => id.Length == 0 ? "–" : $"\"{Petscii.ToScreen(id, quoted: false)}\" ({IdHex(id)})";

    /// <summary>
    /// Two hex digits a byte, spaced: 41 42.
    /// </summary>
    private static string IdHex(ReadOnlySpan<byte> id) => string.Join(" ", id.ToArray().Select(b => b.ToString("X2")));

    /// <summary>A disk's ID as the screen shows it, untouched, with where the drive knows it from.</summary>
    public static string ScreenDiskId(DiskImage d) {
        // The suffix is added only when the ID came from the BAM. A 1581 keeps it in its header
        // rather than a BAM.
        if (d.DiskId is { } bam) return ScreenIdText(bam) + (!d.DiskIdInBam ? "" : d.Commodore == CommodoreDrive.C1581 ? " in the header" : " in the BAM");
        // With no ID bytes, the fact named "Disk ID" is shown, and a dash when it has no value.
        return d.Facts.FirstOrDefault(f => f.Key == "Disk ID").Value ?? "–";
    }
}
