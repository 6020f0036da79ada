namespace DiskAnalyzer.Disks.Flux;

/// <summary>
/// A track's bit cells, one a byte (0 or 1), each with the stream time it starts at: cut from flux
/// intervals by a data separator, or taken as they are from an image that keeps cells.
/// </summary>
public sealed class BitStream
{
    /// <summary>The cells, one a byte, each exactly 0 or 1.</summary>
    public byte[] Bits { get; }
    /// <summary>How many cells there are.</summary>
    public int Count => Bits.Length;
    /// <summary>The stream time each cell starts at, in the stream's own unit (samples, or cells).</summary>
    public long[] Times { get; }
    /// <summary>The mean cell length, in the stream's time unit (samples per cell; 1 for cells).</summary>
    public double AverageCell { get; }

    BitStream(byte[] bits, long[] times, double averageCell)
    {
        Bits = bits; Times = times; AverageCell = averageCell;
    }

    /// <summary>
    /// Cuts flux intervals into cells: each interval becomes some 0 cells and then a 1. A phase-locked
    /// loop follows the drive's speed: the cell length moves towards what each short interval
    /// measures (within 10% of the nominal one) and the phase error left over is partly kept.
    /// </summary>
    /// <param name="flux">The intervals between reversals, in samples.</param>
    /// <param name="samplesPerCell">The nominal cell length in samples.</param>
    public static BitStream Decode(int[] flux, double samplesPerCell)
    {
        const double periodAdjust = 0.05, phaseAdjust = 0.6;
        double centre = samplesPerCell, clock = centre;
        double low = centre * 0.9, high = centre * 1.1;
        var bits = new List<byte>(flux.Length * 3);
        var times = new List<long>(flux.Length * 3);
        long start = 0, now = 0;
        double ticks = 0;
        foreach (int f in flux)
        {
            now += f;
            ticks += f;
            // An interval shorter than half a cell is noise: it joins the next one.
            if (ticks < clock / 2) continue;
            int zeros = 0;
            while (true)
            {
                ticks -= clock;
                if (ticks < clock / 2) break;
                zeros++;
            }
            // The interval's cells share its time evenly, the 1 last.
            int n = zeros + 1;
            for (int i = 0; i < n; i++)
            {
                times.Add(start + (now - start) * i / n);
                bits.Add(i == zeros ? (byte)1 : (byte)0);
            }
            start = now;
            // Short runs tell the speed; long ones only draw the clock back towards its centre.
            if (zeros <= 3) clock += ticks * periodAdjust;
            else clock += (centre - clock) * periodAdjust;
            clock = Math.Clamp(clock, low, high);
            ticks *= 1 - phaseAdjust;
        }
        return new BitStream([.. bits], [.. times], bits.Count > 0 ? (double)start / bits.Count : samplesPerCell);
    }

    /// <summary>Takes the first <paramref name="count"/> cells as they are; the time unit is one cell.</summary>
    public static BitStream FromCells(byte[] cells, int count)
    {
        count = Math.Min(count, cells.Length);
        var bits = new byte[count];
        var times = new long[count];
        for (int i = 0; i < count; i++)
        {
            bits[i] = cells[i] != 0 ? (byte)1 : (byte)0;
            times[i] = i;
        }
        return new BitStream(bits, times, 1);
    }

    /// <summary>
    /// Where to cut the revolution of <paramref name="n"/> cells from <paramref name="from"/> so the
    /// splice falls in the track's own gap: <paramref name="lead"/> cells before the block that
    /// follows the widest gap between block starts (the last one counted a revolution back);
    /// <paramref name="from"/> when no block starts in it.
    /// </summary>
    internal static int SpliceStart(IEnumerable<int> blocks, int from, int n, int lead)
    {
        var syncs = blocks.Distinct().Order().ToList();
        var own = syncs.Where(b => b - lead >= from && b - lead < from + n).ToList();
        int start = from, widest = -1;
        foreach (int sync in own)
        {
            int before = syncs.LastOrDefault(b => b < sync, own[^1] - n);
            if (sync - before > widest) (start, widest) = (sync - lead, sync - before);
        }
        return start;
    }

    /// <summary>The first cell starting at or after the time; Count past the last.</summary>
    public int BitAt(long time)
    {
        // Cell times rise strictly, so a match is the one cell starting then.
        int i = Array.BinarySearch(Times, 0, Count, time);
        return i < 0 ? ~i : i;
    }
}
