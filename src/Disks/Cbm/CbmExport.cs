using System.Buffers.Binary;
using DiskAnalyzer.Disks.Flux;

namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// Writes a 1541 disk as a D64 (its sectors, with an error byte each where any sector read with
/// an error), a G64 (one revolution of GCR a track, with its speed zone), a NIB (8,192 bytes of
/// GCR a track, more than a revolution, as nibtools reads them) or an NBZ (a NIB packed with
/// <see cref="Lz77"/>). The GCR comes from the flux where the source holds flux, and is written
/// from the sectors, as a 1541 formats a track, where it does not.
/// </summary>
public static class CbmExport
{
    private const int NibRead = 0x2000, NibHeader = 0x100, G64Longest = 7928;
    // A block's sync, as the 1541 writes it: forty 1s.
    private static readonly byte[] Sync = [0xFF, 0xFF, 0xFF, 0xFF, 0xFF];

    /// <summary>The formats a Commodore disk exports as: a 1541's four, and none for another drive.</summary>
    public static IReadOnlyList<ExportFormat> Available(DiskImage disk) =>
        disk.Commodore == CommodoreDrive.C1541
            ? [ExportFormat.D64, ExportFormat.G64, ExportFormat.Nib, ExportFormat.Nbz]
            : [];

    public static ExportResult Export(string sourcePath, ExportFormat format,
        IProgress<(string, double)>? progress = null, CancellationToken cancel = default)
    {
        var image = DiskReaders.Open(sourcePath, new Progress<(string, double)>(p =>
            progress?.Report((p.Item1, p.Item2 * 0.6))), cancel);
        if (image.Commodore != CommodoreDrive.C1541)
            throw new DiskFormatException($"a {DiskExport.Name(format)} holds a 1541 disk; this disk is not one");
        progress?.Report(("Writing the " + DiskExport.Name(format), 65));
        var notes = new List<string>();
        byte[] file = format switch
        {
            ExportFormat.D64 => D64(image, notes),
            ExportFormat.G64 => G64(Tracks(image, sourcePath, false, notes, cancel)),
            ExportFormat.Nib => Nib(Tracks(image, sourcePath, true, notes, cancel)),
            ExportFormat.Nbz => Lz77.Pack(Nib(Tracks(image, sourcePath, true, notes, cancel))),
            _ => throw new ArgumentException($"{format} is not a Commodore format", nameof(format)),
        };
        progress?.Report(("Reading it back", 75));
        var back = DiskExport.ReadBack(() => DiskReaders.OpenBytes("export" + DiskExport.Extension(format), file, null, cancel), notes);
        progress?.Report(("Comparing", 95));
        bool same = back != null && DiskExport.Compare(image, back, notes);
        return new ExportResult([new ExportFile("", file)], same, notes);
    }

    /// <summary>The sectors in block order for 35, 40 or 42 tracks, then an error byte a sector
    /// if any sector carries a DOS error.</summary>
    private static byte[] D64(DiskImage image, List<string> notes)
    {
        int tracks = image.Geometry.Cylinders <= 35 ? 35 : image.Geometry.Cylinders <= 40 ? 40 : 42;
        int blocks = Cbm1541.Geometry(tracks).Blocks;
        bool errors = image.Sectors.Any(s => s.DosError != null);
        var file = new byte[blocks * (errors ? 257 : 256)];
        for (int b = 0; b < blocks; b++)
        {
            if (b < image.Sectors.Count) image.Sectors[b].Data.AsSpan(0, 256).CopyTo(file.AsSpan(b * 256));
            if (errors) file[blocks * 256 + b] = Cbm1541.ErrorByteOf(b < image.Sectors.Count ? image.Sectors[b].DosError : null);
        }
        if (tracks > image.Geometry.Cylinders)
            notes.Add($"Written as zeros: tracks {image.Geometry.Cylinders + 1}–{tracks}, which a D64 of {tracks} tracks holds");
        if (errors) notes.Add("Kept: each sector's DOS error, as an error byte");
        DiskExport.DescribeSectorImage(image, "a D64", image.Sectors.Count, notes);
        return file;
    }

    /// <summary>Each half track's GCR bytes and speed zone, by half track: one revolution of them
    /// for a G64, a read of <see cref="NibRead"/> bytes for a NIB.</summary>
    private static (byte[] Bytes, int Zone)?[] Tracks(DiskImage image, string sourcePath, bool nib,
        List<string> notes, CancellationToken cancel)
    {
        var tracks = new (byte[] Bytes, int Zone)?[Cbm1541.HalfTracks];
        if (image.Format is "SCP" or "KryoFlux stream")
        {
            var sources = CbmFlux.Sources(image, sourcePath, out var notHeld);
            foreach (var (halves, source, read) in sources)
            {
                cancel.ThrowIfCancellationRequested();
                var capture = read();
                int zone = halves < image.Tracks.Count && image.Tracks[halves]?.Zone is { } z ? z : Cbm1541.ZoneOf(halves / 2 + 1);
                if (FromFlux(capture, halves / 2 + 1, zone, nib) is { } bytes) tracks[halves] = (bytes, zone);
                else notes.Add($"{source}: no whole revolution, not written");
            }
            if (notHeld != null) notes.Add(notHeld);
            notes.Add("Lost: every revolution but the best of each track, and the exact flux timing");
            return tracks;
        }
        byte[] id = image.DiskId ?? image.Block(image.Geometry.Block(Cbm1541.DirectoryTrack - 1, 0, 0))[0xA2..0xA4].ToArray();
        for (int track = 1; track <= image.Geometry.Cylinders; track++)
        {
            cancel.ThrowIfCancellationRequested();
            int zone = Cbm1541.ZoneOf(track);
            var bytes = Format(image, track, id, Cbm1541.TrackBytes(zone));
            if (nib)
            {
                var read = new byte[NibRead];
                for (int i = 0; i < NibRead; i++) read[i] = bytes[i % bytes.Length];
                bytes = read;
            }
            tracks[(track - 1) * 2] = (bytes, zone);
        }
        if (image.Tracks.Count > 0)
            notes.Add($"Rebuilt from sectors as a 1541 formats a track: the {image.Format}'s own GCR is not kept");
        return tracks;
    }

    /// <summary>The best revolution of a track's flux as GCR, the one most of the track's own
    /// sectors read good in, cut inside the sync after its widest gap; for a NIB, the cells run
    /// on past it to fill a read.</summary>
    private static byte[]? FromFlux(FluxCapture capture, int track, int zone, bool nib)
    {
        var times = capture.IndexTimes;
        if (times.Count < 2) return null;
        var bits = BitStream.Decode(capture.Flux, CbmFlux.Cell(capture, zone));
        var hits = GcrSectors.FindSectors(bits, times, out _);
        int best = 0, most = -1;
        for (int r = 0; r + 1 < times.Count; r++)
        {
            int good = hits.Where(h => h.Revolution == r && TrackRead.IsSector(h) && h.DataOk && h.Track == track)
                .Select(h => h.Sector).Distinct().Count();
            if (good > most) (best, most) = (r, good);
        }
        int from = bits.BitAt(times[best]), n = bits.BitAt(times[best + 1]) - from;
        if (n <= 0) return null;
        // Cut inside the sync of the block after the widest gap, so the splice falls in the track's own gap.
        int start = BitStream.SpliceStart(hits.Select(h => h.Bit), from, n, 16);
        int length = nib ? NibRead * 8 : n;
        var cells = new byte[length];
        for (int i = 0; i < length; i++)
            cells[i] = start + i < bits.Count && (nib || start + n <= bits.Count) ? bits.Bits[start + i] : bits.Bits[from + (start - from + i) % n];
        return Gcr.Pack(cells);
    }

    /// <summary>
    /// A track as a 1541 formats it: for each sector its sync, header block, gap, sync, data
    /// block and gap, the gaps sharing out the rest of the track's bytes. A sector's DOS error is
    /// written as the fault that gives it: no header or no sync (gap bytes in its place), no data
    /// block mark, a wrong checksum or another disk ID.
    /// </summary>
    private static byte[] Format(DiskImage image, int track, byte[] id, int trackBytes)
    {
        int sectors = Cbm1541.SectorsOn(track);
        int gap = Math.Max(4, (trackBytes - sectors * 354) / sectors);
        var bytes = new List<byte>(trackBytes);
        for (int s = 0; s < sectors; s++)
        {
            var sector = image.Sectors[image.Geometry.Block(track - 1, 0, s)];
            int start = bytes.Count;
            if (sector.DosError is 20 or 21)
            {
                bytes.AddRange(Enumerable.Repeat((byte)0x55, 354));
            }
            else
            {
                byte id1 = id[0], id2 = id[1];
                if (sector.DosError == 29) (id1, id2) = ((byte)~id1, (byte)~id2);
                byte check = (byte)(s ^ track ^ id2 ^ id1);
                if (sector.DosError == 27) check ^= 0xFF;
                bytes.AddRange(Sync);
                bytes.AddRange(Gcr.Encode([GcrSectors.HeaderMark, check, (byte)s, (byte)track, id2, id1, 0x0F, 0x0F]));
                bytes.AddRange(Enumerable.Repeat((byte)0x55, 9));
                bytes.AddRange(Sync);
                var block = new byte[260];
                block[0] = sector.DosError == 22 ? (byte)0 : GcrSectors.DataMark;
                sector.Data.AsSpan(0, 256).CopyTo(block.AsSpan(1));
                byte sum = 0;
                foreach (var d in sector.Data.AsSpan(0, 256)) sum ^= d;
                block[257] = sector.DosError == 23 ? (byte)~sum : sum;
                bytes.AddRange(Gcr.Encode(block));
            }
            bytes.AddRange(Enumerable.Repeat((byte)0x55, s + 1 < sectors ? gap : Math.Max(gap, trackBytes - bytes.Count)));
        }
        return [.. bytes];
    }

    /// <summary>"GCR-1541", version 0, 84 half tracks and the longest track; the offset and speed
    /// tables; then each track as its length and bytes, padded to the longest.</summary>
    private static byte[] G64((byte[] Bytes, int Zone)?[] tracks)
    {
        int longest = Math.Max(G64Longest, tracks.Max(t => t?.Bytes.Length ?? 0));
        var file = new MemoryStream();
        var header = new byte[12 + tracks.Length * 8];
        "GCR-1541"u8.CopyTo(header);
        header[9] = (byte)tracks.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(10), (ushort)longest);
        file.Write(header);
        for (int half = 0; half < tracks.Length; half++)
        {
            if (tracks[half] is not { } track) continue;
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12 + half * 4), (uint)file.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12 + (tracks.Length + half) * 4), (uint)track.Zone);
            var data = new byte[2 + longest];
            BinaryPrimitives.WriteUInt16LittleEndian(data, (ushort)track.Bytes.Length);
            track.Bytes.CopyTo(data, 2);
            data.AsSpan(2 + track.Bytes.Length).Fill(0x55);
            file.Write(data);
        }
        var bytes = file.ToArray();
        header.CopyTo(bytes, 0);
        return bytes;
    }

    /// <summary>"MNIB-1541-RAW", version 3, from byte 16 each read's half track (2 for track 1) and
    /// density, then from byte 256 the reads of 8,192 bytes each.</summary>
    private static byte[] Nib((byte[] Bytes, int Zone)?[] tracks)
    {
        var held = Enumerable.Range(0, tracks.Length).Where(h => tracks[h] != null).ToList();
        var file = new byte[NibHeader + held.Count * NibRead];
        "MNIB-1541-RAW"u8.CopyTo(file);
        file[13] = 3;
        for (int i = 0; i < held.Count; i++)
        {
            var (bytes, zone) = tracks[held[i]]!.Value;
            file[0x10 + i * 2] = (byte)(held[i] + 2);
            file[0x11 + i * 2] = (byte)zone;
            bytes.AsSpan(0, Math.Min(NibRead, bytes.Length)).CopyTo(file.AsSpan(NibHeader + i * NibRead));
        }
        return file;
    }
}
