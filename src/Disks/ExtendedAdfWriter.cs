namespace DiskAnalyzer.Disks;

using System.Buffers.Binary;

/// <summary>An Amiga extended ADF in the "UAE-1ADF" format, written by this program. Each track is raw bit cells:
/// the ones the image holds, rebuilt from its sectors when it holds none.</summary>
public static class ExtendedAdfWriter
{
    public static ExportResult Export(string sourcePath, IProgress<(string, double)> progress = null,
        CancellationToken cancel = default)
    {
        var (image, allTracks, tally) =
            DiskAnalyzer.Disks.Flux.IpfWriter.OpenWithCells(sourcePath, progress, cancel);
        if (!DiskAnalyzer.Disks.Flux.IpfWriter.IsAmiga(image))
            throw new DiskFormatException(
                "an extended ADF holds Amiga disks; this disk's sectors are PC or Atari ST ones");
        progress?.Report(("Writing the extended ADF", 65));
        // This always lays out 160 tracks. Rebuilt counts the tracks made from sectors because the
        // image held no cells for them.
        var tracks = DiskAnalyzer.Disks.Flux.IpfWriter.Layout(image, allTracks, 160, out int rebuilt, cancel);
        byte[] file = Write(tracks);

        progress?.Report(("Reading it back", 75));
        var notes = new List<string>();
        DiskImage back = DiskExport.ReadBack(() => DiskReaders.OpenBytes("export.adf", file, null, cancel), notes);
        progress?.Report(("Comparing", 95));
        bool same = back != null && DiskExport.Compare(image, back, notes, null, null);
        if (rebuilt > 0)
            notes.Add(
                $"{rebuilt} tracks rebuilt from sectors as standard AmigaDOS tracks: {image.Format} holds no original bits");
        // Dropped revolutions matter only when the image holds tracks of its own.
        if (image.Tracks.Any(t => t != null) && tally.DroppedRevolutions > 0)
            notes.Add("Lost: every revolution but the best of each track, and the exact flux timing");
        else if (image.Format is "KryoFlux stream" or "SCP")
            notes.Add("Lost: the exact flux timing");
        if (tally.BadChosen > 0)
            notes.Add($"{tally.BadChosen} tracks have a sector that read properly only in a revolution not written");
        if (tally.FuzzyTracks > 0)
            notes.Add($"{tally.FuzzyTracks} tracks have weak data, written as one read: an extended ADF has no weak bits");
        int marked = tracks.Count(DiskAnalyzer.Disks.Flux.IpfWriter.HasDensityMark);
        if (marked > 0)
            notes.Add(
                $"{marked} tracks carry a protection's density mark, which an extended ADF does not hold");
        return new ExportResult([new ExportFile("", file)], same, notes);
    }

    /// <summary>The "UAE-1ADF" header and track table, every track raw MFM with its byte length and cell count, then
    /// the tracks' bytes.</summary>
    private static byte[] Write(DiskAnalyzer.Disks.Flux.IpfWriter.Track[] tracks)
    {
        var stream = new MemoryStream();
        var header = new byte[12];
        "UAE-1ADF"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(10), (ushort)tracks.Length);
        stream.Write(header);
        var packed = new byte[tracks.Length][];
        for (int track = 0; track < tracks.Length; track++)
        {
            // Every track is packed first, because the table that comes before the data needs each
            // byte length.
            packed[track] = Pack(tracks[track]);
            var entry = new byte[12];
            // Every track is written as type 1, raw MFM; the reader rejects any type above 1.
            BinaryPrimitives.WriteUInt16BigEndian(entry.AsSpan(2), 1);
            BinaryPrimitives.WriteUInt32BigEndian(entry.AsSpan(4), (uint)packed[track].Length);
            // The exact cell count is stored, since the byte length rounds up: 100,001 cells take
            // 12,501 bytes.
            BinaryPrimitives.WriteUInt32BigEndian(entry.AsSpan(8), (uint)tracks[track].Cells.Length);
            stream.Write(entry);
        }
        // The data follows the table in track order, back to back, as the reader expects.
        foreach (var bytes in packed)
            stream.Write(bytes);
        return stream.ToArray();
    }

    /// <summary>A track's cells from the index, its first block StartBit cells on, packed eight to a byte, one bit
    /// cell to a bit, most significant first.</summary>
    private static byte[] Pack(DiskAnalyzer.Disks.Flux.IpfWriter.Track track)
    {
        int count = track.Cells.Length;
        var bytes = new byte[(count + 7) / 8];
        for (int i = 0; i < count; i++)
            if (track.Cells[((i - track.StartBit) % count + count) % count] != 0)
                bytes[i / 8] |= (byte)(0x80 >> i % 8);
        return bytes;
    }
}
