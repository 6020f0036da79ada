namespace DiskAnalyzer.Disks;

/// <summary>
/// What one revolution of a disk amounted to once decoded (#1097): how long it took, how
/// many flux reversals it had, and what it gave up along the way.
/// </summary>
/// <param name="Seconds">The revolution's length in seconds.</param>
/// <param name="SecondsByIndexClock">The same interval by the format's own index clock; the measured length when the format keeps none.</param>
/// <param name="FluxCount">The raw reversals the decode read.</param>
/// <param name="BitCells">The bit cells those reversals were cut into.</param>
/// <param name="WriteStart">Where in the revolution the track's last-noted write began, in µs from the index, or null when nothing is known.</param>
/// <param name="Sectors">Which of the revolution's sectors the decode read.</param>
public sealed record RevolutionRead(double Seconds, double SecondsByIndexClock, int FluxCount, int BitCells,
    double? WriteStart, IReadOnlyList<int> Sectors)
{
    /// <summary>The rotation speed this interval implies.</summary>
    public double Rpm => Seconds > 0 ? 60 / Seconds : 0;
}
