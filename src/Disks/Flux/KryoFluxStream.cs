using System.Buffers.Binary;
using System.Globalization;

namespace DiskAnalyzer.Disks.Flux;

/// <summary>
/// One KryoFlux stream file (trackNN.S.raw) parsed: the flux intervals, the index pulses, the
/// device's information and how the stream ended.
/// </summary>
/// <remarks>
/// The stream interleaves flux blocks (Flux1 0x0E-0xFF, Flux2 0x00-0x07 + 1 byte, Flux3 0x0C + 2
/// bytes big-endian), Nop1-3 (0x08-0x0A), Ovl16 (0x0B, 65,536 more for the next flux) and
/// out-of-band blocks (0x0D, type, 16-bit little-endian size): StreamInfo (1), Index (2),
/// StreamEnd (3), KFInfo (4) and EOF (0x0D). Positions count the in-stream bytes only.
/// </remarks>
public sealed class KryoFluxStream
{
    /// <summary>The sample clock the device uses when a stream does not say: ((18.432 MHz × 73) / 14) / 4.</summary>
    public const double DefaultSampleClock = 18432000.0 * 73 / 14 / 4;
    /// <summary>The index clock the device uses when a stream does not say: the sample clock / 8.</summary>
    public const double DefaultIndexClock = DefaultSampleClock / 8;

    readonly List<string> problems = [];
    readonly List<StreamIndex> indexes = [];
    readonly Dictionary<string, string> info = new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<string> Problems => problems;
    /// <summary>The StreamEnd block's result code: 0 good, 1 buffering, 2 no index; null without one.</summary>
    public uint? EndStatus { get; private set; }
    /// <summary>The intervals between reversals, in samples.</summary>
    public int[] Flux { get; private set; } = [];
    public IEnumerable<StreamIndex> Indexes => indexes;
    /// <summary>Samples per second: the device's 'sck', else the default.</summary>
    public double SampleClock { get; private set; } = DefaultSampleClock;
    /// <summary>Index clock ticks per second: the device's 'ick', else the default.</summary>
    public double IndexClock { get; private set; } = DefaultIndexClock;
    /// <summary>Whole revolutions: the spans between successive index pulses.</summary>
    public int Revolutions => Math.Max(0, indexes.Count - 1);
    /// <summary>StreamInfo and StreamEnd blocks whose position disagreed with the bytes received.</summary>
    public int PositionChecksFailed { get; private set; }
    /// <summary>True when the stream gave its own sample clock.</summary>
    public bool ClocksFromDevice { get; private set; }

    /// <summary>A KFInfo value ("name", "version", "sck"...), or null where none gave it.</summary>
    public string? InfoValue(string key) => info.TryGetValue(key, out var v) ? v : null;

    /// <summary>A revolution's length by the device's index clock.</summary>
    public double RevolutionSecondsByIndexClock(int revolution)
        => (uint)(indexes[revolution + 1].IndexCounter - indexes[revolution].IndexCounter) / IndexClock;

    public static KryoFluxStream Parse(byte[] data)
    {
        var s = new KryoFluxStream();
        var flux = new List<int>(data.Length);
        // For each flux, the stream position just past its last byte; and where each Ovl16 stood.
        var fluxEnd = new List<long>(data.Length);
        var overflows = new List<long>();
        var raw = new List<(long Position, long Sample, long Index)>();
        long position = 0;
        int overflow = 0;
        bool ended = false;
        int i = 0;
        while (i < data.Length && !ended)
        {
            byte b = data[i];
            if (b == 0x0D)
            {
                if (i + 4 > data.Length) { s.problems.Add("the stream ends inside an out-of-band block's header"); break; }
                byte type = data[i + 1];
                int size = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i + 2));
                if (type == 0x0D) { ended = true; break; }
                if (i + 4 + size > data.Length) { s.problems.Add($"the stream ends inside an out-of-band block of type {type}"); break; }
                var payload = data.AsSpan(i + 4, size);
                switch (type)
                {
                    case 1 when size >= 8:
                    case 3 when size >= 8:
                        long at = BinaryPrimitives.ReadUInt32LittleEndian(payload);
                        if (at != position)
                        {
                            s.PositionChecksFailed++;
                            s.problems.Add($"stream position {at:N0} given where {position:N0} bytes had come");
                        }
                        if (type == 3) s.EndStatus = BinaryPrimitives.ReadUInt32LittleEndian(payload[4..]);
                        break;
                    case 2 when size >= 12:
                        raw.Add((BinaryPrimitives.ReadUInt32LittleEndian(payload), BinaryPrimitives.ReadUInt32LittleEndian(payload[4..]),
                            BinaryPrimitives.ReadUInt32LittleEndian(payload[8..])));
                        break;
                    case 4:
                        s.ReadInfo(System.Text.Encoding.ASCII.GetString(payload).TrimEnd('\0'));
                        break;
                    default:
                        s.problems.Add($"an out-of-band block of type {type} and {size} bytes");
                        break;
                }
                i += 4 + size;
                continue;
            }
            int length = b switch { <= 0x07 => 2, 0x08 => 1, 0x09 => 2, 0x0A => 3, 0x0B => 1, 0x0C => 3, _ => 1 };
            if (i + length > data.Length) { s.problems.Add("the stream ends inside a flux block"); break; }
            int value = -1;
            if (b <= 0x07) value = (b << 8) | data[i + 1];
            else if (b == 0x0B) { overflow++; overflows.Add(position); }
            else if (b == 0x0C) value = (data[i + 1] << 8) | data[i + 2];
            else if (b >= 0x0E) value = b;
            i += length;
            position += length;
            if (value >= 0)
            {
                flux.Add(overflow * 0x10000 + value);
                fluxEnd.Add(position);
                overflow = 0;
            }
        }
        if (!ended) s.problems.Add("the stream has no end-of-file block");
        s.Flux = [.. flux];

        // An index names the stream position of the flux it fell in, and the samples that flux had
        // counted by then (less the overflows it had already passed).
        var starts = new long[flux.Count + 1];
        for (int f = 0; f < flux.Count; f++) starts[f + 1] = starts[f] + flux[f];
        foreach (var (at, sample, index) in raw)
        {
            int f = fluxEnd.BinarySearch(at + 1);
            if (f < 0) f = ~f;
            long from = f == 0 ? 0 : fluxEnd[f - 1];
            int passed = overflows.Count(o => o >= from && o < at);
            s.indexes.Add(new StreamIndex(at, sample, index, f, starts[f] + passed * 0x10000L + sample));
        }
        return s;
    }

    /// <summary>Reads "key=value, key=value" pairs; the clocks set the stream's own.</summary>
    void ReadInfo(string text)
    {
        foreach (var pair in text.Split(','))
        {
            int eq = pair.IndexOf('=');
            if (eq <= 0) continue;
            string key = pair[..eq].Trim(), value = pair[(eq + 1)..].Trim();
            info[key] = value;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double hz) || hz <= 0) continue;
            if (key.Equals("sck", StringComparison.OrdinalIgnoreCase)) { SampleClock = hz; ClocksFromDevice = true; }
            else if (key.Equals("ick", StringComparison.OrdinalIgnoreCase)) IndexClock = hz;
        }
    }
}
