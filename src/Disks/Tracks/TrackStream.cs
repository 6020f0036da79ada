using DiskAnalyzer.Disks.Flux;

namespace DiskAnalyzer.Disks.Tracks;

/// <summary>
/// A track's cells cut at its index pulses for the layout search: each revolution starts a lead
/// of cells before its index, and the last runs on to the end of what was read.
/// </summary>
public sealed class TrackStream
{
    /// <summary>The cells, 0 or 1.</summary>
    public byte[] Cells { get; }
    /// <summary>The cell each index pulse falls at.</summary>
    public IReadOnlyList<int> Indexes { get; }
    /// <summary>How many cells before its index a revolution starts.</summary>
    public int Lead { get; }
    /// <summary>The nominal cell length this track was read at, in nanoseconds: 1000 HD, 2000 DD.</summary>
    public double CellNs { get; }

    TrackStream(byte[] cells, IReadOnlyList<int> indexes, int lead, double cellNs)
    {
        Cells = cells; Indexes = indexes; Lead = lead; CellNs = cellNs;
    }

    /// <summary>The revolutions: between two index pulses, so one fewer than the pulses.</summary>
    public int Revolutions => Math.Max(0, Indexes.Count - 1);

    /// <summary>One revolution's cells, from the lead before its index, and where its index falls in them.</summary>
    public (byte[] Cells, int Index) Revolution(int r)
    {
        int from = Math.Max(0, Indexes[r] - Lead);
        int to = r + 2 < Indexes.Count ? Indexes[r + 1] : Cells.Length;
        return (Cells[from..Math.Max(from, to)], Indexes[r] - from);
    }

    /// <summary>From cells, 0 or 1 as a BitStream holds them, whose index times are cell positions.</summary>
    public static TrackStream FromCells(byte[] cells, IReadOnlyList<long> times, int lead)
    {
        var indexes = times.Select(t => (int)Math.Clamp(t, 0, cells.Length)).ToList();
        // A revolution of a 300 rpm drive is 100,000 cells at DD and 200,000 at HD.
        int span = indexes.Count > 1 ? indexes[1] - indexes[0] : cells.Length;
        return new TrackStream(cells, indexes, lead, span > 150_000 ? 1000 : 2000);
    }

    /// <summary>From a decoded flux stream whose index times are sample times.</summary>
    public static TrackStream FromFlux(BitStream bits, IReadOnlyList<long> times, double sampleClock, int lead)
    {
        double ns = bits.AverageCell / sampleClock * 1e9;
        return new TrackStream(bits.Bits, [.. times.Select(bits.BitAt)], lead, ns < 1500 ? 1000 : 2000);
    }
}
