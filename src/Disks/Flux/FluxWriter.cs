using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace DiskAnalyzer.Disks.Flux;

/// <summary>
/// Carries a flux dump over from one format to the other: a KryoFlux stream set becomes one SCP
/// file, an SCP a set of KryoFlux stream files (trackNN.S.raw). The flux is taken over as it was
/// captured, its times moved to the other format's sample clock; the result is read back and
/// compared with the source.
/// </summary>
public static class FluxWriter
{
    public static ExportResult Export(string sourcePath, ExportFormat format,
        IProgress<(string, double)>? progress = null, CancellationToken cancel = default)
    {
        var image = DiskReaders.Open(sourcePath, new Progress<(string, double)>(p =>
            progress?.Report((p.Item1, p.Item2 * 0.6))), cancel);
        var notes = new List<string>();
        List<ExportFile> files;
        DiskImage? back;
        if (format == ExportFormat.Scp)
        {
            if (image.Format != KryoFluxDisk.FormatName)
                throw new DiskFormatException("an SCP is made here from a KryoFlux stream; this disk is " + image.Format);
            var folder = DiskReaders.KryoFluxFolder(sourcePath) ?? image.Path;
            var captures = new List<(int Track, FluxCapture Capture)>();
            foreach (var (track, path) in KryoFluxDisk.TrackFiles(folder))
            {
                cancel.ThrowIfCancellationRequested();
                captures.Add((track, KryoFluxDisk.Capture(KryoFluxStream.Parse(FluxDisk.ReadShared(path)))));
            }
            progress?.Report(("Writing the SCP", 65));
            byte[] file = Scp(captures, Flux.IpfWriter.IsAmiga(image), notes);
            files = [new ExportFile("", file)];
            progress?.Report(("Reading it back", 75));
            back = DiskExport.ReadBack(() => DiskReaders.OpenBytes("export.scp", file, null, cancel), notes);
            notes.Add("Lost: the flux before the first index and after the last of each track, and the KryoFlux's own index clock");
        }
        else if (format == ExportFormat.KryoFlux)
        {
            if (image.Format != "SCP")
                throw new DiskFormatException("a KryoFlux stream is made here from an SCP; this disk is " + image.Format);
            var bytes = DiskReaders.ReadSource(DiskReaders.SideOf(sourcePath));
            var offsets = ScpDisk.Offsets(bytes);
            bool twoSided = ScpDisk.TwoSided(bytes, offsets);
            progress?.Report(("Writing the stream files", 65));
            var tracks = new List<(int Track, string Path, Func<byte[]> Bytes)>();
            files = [];
            foreach (var (track, offset) in offsets)
            {
                cancel.ThrowIfCancellationRequested();
                int place = ScpDisk.Place(track, twoSided);
                var stream = Stream(ScpDisk.Capture(bytes, track, offset));
                files.Add(new ExportFile(KryoFluxDisk.TrackFileName(place), stream));
                tracks.Add((place, KryoFluxDisk.TrackFileName(place), () => stream));
            }
            progress?.Report(("Reading it back", 75));
            back = DiskExport.ReadBack(() => KryoFluxDisk.Read("export", tracks, null, cancel), notes);
        }
        else throw new ArgumentException($"{format} is not a flux format", nameof(format));

        progress?.Report(("Comparing", 95));
        bool same = back != null && DiskExport.Compare(image, back, notes);
        return new ExportResult(files, same, notes);
    }

    /// <summary>
    /// An SCP: the 16-byte header, the table of 168 track offsets, and a TRK block per track with
    /// the revolutions every track holds, each from one index to the next at 40 MHz, the flux as
    /// 16-bit big-endian intervals with 0 carrying 65,536 into the next; the checksum sums every
    /// byte after the header.
    /// </summary>
    private static byte[] Scp(List<(int Track, FluxCapture Capture)> captures, bool amiga, List<string> notes)
    {
        var kept = captures.Where(c => c.Track < 168 && c.Capture.IndexTimes.Count >= 2).ToList();
        if (kept.Count == 0) throw new DiskFormatException("no track of the stream holds a whole revolution");
        if (kept.Count < captures.Count)
            notes.Add($"Not held: {captures.Count - kept.Count} tracks without a whole revolution, or past track 167");
        int revolutions = Math.Min(255, kept.Min(c => c.Capture.IndexTimes.Count - 1));
        if (kept.Any(c => c.Capture.IndexTimes.Count - 1 > revolutions))
            notes.Add($"{revolutions} revolutions a track kept, as many as every track has");

        var file = new MemoryStream();
        var header = new byte[0x10 + 168 * 4];
        "SCP"u8.CopyTo(header);
        header[3] = 0x22;                               // version 2.2
        header[4] = (byte)(amiga ? 0x04 : 0x80);        // Amiga, or other
        header[5] = (byte)revolutions;
        header[6] = (byte)kept.Min(c => c.Track);
        header[7] = (byte)kept.Max(c => c.Track);
        header[8] = 0x01;                               // index aligned, read only
        file.Write(header);
        foreach (var (track, capture) in kept)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0x10 + track * 4), (uint)file.Length);
            double scale = ScpDisk.BaseClock / capture.SampleClock;
            long Tick(long time) => (long)Math.Round(time * scale);
            var times = capture.IndexTimes;
            var block = new MemoryStream();
            var entries = new byte[4 + revolutions * 12];
            "TRK"u8.CopyTo(entries);
            entries[3] = (byte)track;
            long at = 0, previous = Tick(times[0]);
            int f = 0;
            // The flux before the first index is left out.
            for (; f < capture.Flux.Length && at + capture.Flux[f] <= times[0]; f++) at += capture.Flux[f];
            for (int r = 0; r < revolutions; r++)
            {
                int count = 0, offset = entries.Length + (int)block.Length;
                for (; f < capture.Flux.Length && at + capture.Flux[f] <= times[r + 1]; f++)
                {
                    at += capture.Flux[f];
                    long interval = Tick(at) - previous;
                    previous = Tick(at);
                    for (; interval > 0xFFFF; interval -= 0x10000, count++) block.Write([0, 0]);
                    // An interval of a whole 65,536 is written a tick short, 0 being the carry.
                    block.Write([(byte)(Math.Max(1, interval) >> 8), (byte)Math.Max(1, interval)]);
                    count++;
                }
                var entry = entries.AsSpan(4 + r * 12);
                BinaryPrimitives.WriteUInt32LittleEndian(entry, (uint)(Tick(times[r + 1]) - Tick(times[r])));
                BinaryPrimitives.WriteUInt32LittleEndian(entry[4..], (uint)count);
                BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], (uint)offset);
            }
            file.Write(entries);
            file.Write(block.ToArray());
        }
        var bytes = file.ToArray();
        header.CopyTo(bytes, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(0x0C), ScpDisk.Checksum(bytes));
        return bytes;
    }

    /// <summary>
    /// A KryoFlux stream file of one track: the device's clocks as KFInfo, the flux at the
    /// KryoFlux's sample clock (Flux1, Flux2, Flux3, Ovl16), an Index block before the flux each
    /// index fell in, then StreamEnd and EOF.
    /// </summary>
    private static byte[] Stream(FluxCapture capture)
    {
        const double sck = KryoFluxStream.DefaultSampleClock, ick = KryoFluxStream.DefaultIndexClock;
        double scale = sck / capture.SampleClock;
        var starts = new long[capture.Flux.Length + 1];
        long at = 0;
        for (int f = 0; f < capture.Flux.Length; f++)
        {
            at += capture.Flux[f];
            starts[f + 1] = (long)Math.Round(at * scale);
        }
        var indexes = capture.IndexTimes.Select(t => (long)Math.Round(t * scale)).ToList();

        var stream = new MemoryStream();
        long position = 0;
        void Oob(byte type, ReadOnlySpan<byte> payload)
        {
            stream.Write([0x0D, type, (byte)payload.Length, (byte)(payload.Length >> 8)]);
            stream.Write(payload);
        }
        void Index(long time, int flux)
        {
            var payload = new byte[12];
            BinaryPrimitives.WriteUInt32LittleEndian(payload, (uint)position);
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(4), (uint)(time - starts[flux]));
            BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(8), (uint)Math.Round(time / sck * ick));
            Oob(2, payload);
        }
        Oob(4, Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "sck={0}, ick={1}\0", sck, ick)));
        int next = 0;
        for (int f = 0; f < capture.Flux.Length; f++)
        {
            // An index goes with the flux it fell in, the one running on past it.
            for (; next < indexes.Count && indexes[next] < starts[f + 1]; next++) Index(Math.Max(indexes[next], starts[f]), f);
            long value = starts[f + 1] - starts[f];
            for (; value >= 0x10000; value -= 0x10000, position++) stream.WriteByte(0x0B);
            if (value is >= 0x0E and <= 0xFF) { stream.WriteByte((byte)value); position++; }
            else if (value < 0x800) { stream.Write([(byte)(value >> 8), (byte)value]); position += 2; }
            else { stream.Write([0x0C, (byte)(value >> 8), (byte)value]); position += 3; }
        }
        for (; next < indexes.Count; next++) Index(indexes[next], capture.Flux.Length);
        var end = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(end, (uint)position);
        Oob(3, end);
        stream.Write([0x0D, 0x0D, 0x0D, 0x0D]);
        return stream.ToArray();
    }
}
