using DiskAnalyzer.Disks;

namespace DiskAnalyzer.Analysis;

/// <summary>
/// How this image was written, as far as revolution timing says.
/// 
/// A copier writes a track at the drive's own speed, so where each track's
/// write starts is close to one number per side for every track one drive
/// wrote. Tracks that start far from their side's median were written some
/// other way, and those are what this collects.
/// 
/// It takes the revolution layer at its word, as every other check in this
/// application does.
/// </summary>
public sealed class WriteSignature
{
    /// <summary>
    /// The largest difference, either way, between a track's start and its
    /// side's median that is still the same write.
    /// </summary>
    public const double LimitMs = 1.0;

    /// <summary>
    /// Average milliseconds from a track's first bit to where its write
    /// starts, averaged over the revolutions a read is made of. Null where
    /// no revolution had a write start, which is a track that was read as
    /// data or not at all, or one outside the disk's geometry.
    /// </summary>
    public required double?[] StartMs { get; init; }

    /// <summary>
    /// The median for each side. Null where that side had no measured
    /// track to give a median.
    /// </summary>
    public required double?[] SideMedianMs { get; init; }

    /// <summary>
    /// The tracks whose start sits further from their own side's median
    /// than LimitMs. These are the signature.
    /// </summary>
    public required IReadOnlyList<int> Separate { get; init; }

    /// <summary>Tracks that had a start to measure, separate or not.</summary>
    public required int Measured { get; init; }

    /// <summary>
    /// Whether more than half of the measured tracks are separate, which
    /// reads as no evidence of a signature rather than as one.
    /// </summary>
    public bool Scattered => Measured >= 10 && Separate.Count * 2 > Measured;

    /// <summary>
    /// The side is the parity of the track index, as in Of. Only StartMs is bounds-checked, since
    /// SideMedianMs always has two entries.
    /// </summary>
    public double? Deviation(int track) => track < StartMs.Length &&
        StartMs[track] is { } start && SideMedianMs[track % 2] is { } median
            ? start - median
            : null;

    /// <summary>
    /// Null where the image has no tracks, and where fewer than ten tracks
    /// had anything to be measured on: a mark read off so few tracks is an
    /// assertion, not a measurement.
    /// </summary>
    public static WriteSignature? Of(DiskImage disk)
    {
        if (disk.Tracks.Count == 0)
            return null;

        double?[] starts = new double?[disk.Tracks.Count];

        for (int track = 0; track < disk.Tracks.Count; track++)
        {
            TrackRead? read = disk.Tracks[track];

            // Missing reads and tracks outside the geometry stay null and do not count towards
            // Measured.
            if (read is null || !disk.Geometry.Holds(read.Cylinder, read.Head))
                continue;

            // WriteStart is divided by 1000 to give milliseconds, so 2500 becomes 2.5. Revolutions
            // without a write start are left out of the average, not counted as zero.
            List<double> ms = read.Revolutions.Where(r => r.WriteStart is not null)
                .Select(r => r.WriteStart!.Value / 1000.0).ToList();

            if (ms.Count > 0)
                starts[track] = ms.Average();
        }

        int measured = starts.Count(s => s is not null);

        if (measured < 10)
            return null;

        double?[] medians = new double?[2];

        for (int side = 0; side < medians.Length; side++)
        {
            List<double> sorted = starts.Where((s, track) => s is not null &&
                track % 2 == side).Select(s => s!.Value).Order().ToList();

            // With an even count this takes the upper middle value, not the mean of the two: for
            // 1, 2, 3, 4 it is 3.
            if (sorted.Count > 0)
                medians[side] = sorted[sorted.Count / 2];
        }

        // The test is strictly greater, so a start exactly LimitMs from its median counts as the
        // same write. Tracks on a side with no median never appear.
        List<int> separate = Enumerable.Range(0, starts.Length).Where(track =>
            starts[track] is { } start && medians[track % 2] is { } median &&
            Math.Abs(start - median) > LimitMs).ToList();

        return new WriteSignature
        {
            StartMs = starts,
            SideMedianMs = medians,
            Separate = separate,
            Measured = measured
        };
    }
}
