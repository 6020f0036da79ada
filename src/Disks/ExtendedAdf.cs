namespace DiskAnalyzer.Disks;

using System.Buffers.Binary;
using System.Security.Cryptography;
using Flux;
using Tracks;

/// <summary>Amiga extended ADF — the "UAE--ADF" and "UAE-1ADF" emulator formats. A small header holds the track
/// table, then each track's data — raw Amiga bit cells, or a standard AmigaDOS track — back to back.</summary>
public static class ExtendedAdf
{
    public const string FormatName = "Extended ADF";

    /// <summary>The two 8-byte signatures: v1 "UAE-1ADF", old exporters "UAE--ADF".</summary>
    public static bool LooksLikeExtended(ReadOnlySpan<byte> start) =>
        start.Length >= 8 && (start[..8].SequenceEqual("UAE-1ADF"u8) || start[..8].SequenceEqual("UAE--ADF"u8));

    public static DiskImage Read(string path, byte[] data, long fileSize, Checksums fileSums)
    {
        var span = (ReadOnlySpan<byte>)data;
        bool old = span[..8].SequenceEqual("UAE--ADF"u8);
        // The old variant always has 160 entries; v1 reads the count from bytes 10 and 11.
        int trackCount = old ? 160 : BinaryPrimitives.ReadUInt16BigEndian(span[10..]);
        int tableAt = old ? 8 : 12;               // the old header is 8 bytes, v1 lengthens it to 12
        int entryLength = old ? 4 : 12;           // type; v1 entries add a length and a cell count
        // The whole table must fit in the file before any entry is read.
        if (tableAt + trackCount * entryLength > data.Length)
            throw new DiskFormatException("the extended ADF's track table runs past the end of the file");

        var notes = new List<string>();
        var information = new (bool Mfm, int Length, int Bits, ushort Prefix)[trackCount];
        for (int track = 0; track < trackCount; track++)
        {
            var entry = span[(tableAt + track * entryLength)..];
            if (old)
            {
                // An old entry is two words. A nonzero first word marks a raw track and is kept as
                // its prefix; the second word is the byte length.
                ushort bits = BinaryPrimitives.ReadUInt16BigEndian(entry);
                int length = BinaryPrimitives.ReadUInt16BigEndian(entry[2..]);
                information[track] = (bits != 0, length, length * 8, bits);
            }
            else
            {
                int type = BinaryPrimitives.ReadUInt16BigEndian(entry[2..]);
                // Only type 0 and type 1 are accepted; any higher type rejects the whole file.
                if (type > 1)
                    throw new DiskFormatException($"track {track}: type {type} is neither AmigaDOS (0) nor raw MFM (1)");
                information[track] = (type == 1, (int)BinaryPrimitives.ReadUInt32BigEndian(entry[4..]),
                    (int)BinaryPrimitives.ReadUInt32BigEndian(entry[8..]), 0);
            }
        }
        // This finds the first AmigaDOS track of at least 5,632 bytes. When there is none, the
        // default tuple has Length 0.
        var option = information.FirstOrDefault(t => !t.Mfm && t.Length >= 5632);
        int spt;
        // Sectors per track come from that track's length when one is found or when no track is
        // raw; otherwise they come from the raw tracks' cell counts. An AmigaDOS track of 5,632
        // bytes holds 11 sectors, one of 11,264 bytes 22.
        if (option.Length != 0 || !information.Any(t => t.Mfm))
            spt = option.Length < 11264 ? 11 : 22;
        else
            spt = information.Any(t => t.Mfm && t.Bits > 150000) ? 22 : 11;
        int cylinders = Math.Max(80, (trackCount + 1) / 2);
        var formats = new FormatSearch();
        var rawTracks = new TrackRead[trackCount];
        var trackData = new byte[trackCount][];

        // The tracks' data follows the table, back to back
        var offset = tableAt + trackCount * entryLength;
        for (int track = 0; track < trackCount; track++)
        {
            int bytes = information[track].Length;
            // Each track must lie wholly inside the file; bytes after the last track are only
            // noted.
            if (offset + bytes > data.Length)
                throw new DiskFormatException($"track {track}: its data runs past the end of the file");
            trackData[track] = data[offset..(offset + bytes)];
            offset += bytes;
        }
        if (offset < data.Length)
            notes.Add($"{data.Length - offset:N0} bytes after the last track");

        // The last track that holds anything: an AmigaDOS track with data (past track 159 only if it is not all
        // zeros), or a raw track with a sector of its own
        int last = -1;
        for (int track = 0; track < trackCount; track++)
        {
            if (!information[track].Mfm)
            {
                // An AmigaDOS track past 159 counts only when some byte in it is not zero.
                if (information[track].Length > 0 &&
                    (track < 160 || trackData[track].AsSpan().IndexOfAnyExcept((byte)0) >= 0))
                    last = track;
                continue;
            }
            rawTracks[track] = RawTrack(path, track, information[track], trackData[track], spt, formats);
            // A raw track counts only when it decodes a sector that names this same track.
            if (rawTracks[track].Hits.Any(h => TrackRead.IsSector(h) && h.Track == track))
                last = track;
        }
        // There are never fewer than 80 cylinders: with nothing found, last is -1 and this gives
        // 80.
        cylinders = Math.Max(80, last / 2 + 1);

        // A raw track gives its sectors as decoded, an AmigaDOS track its stored bytes
        var geometry = new DiskGeometry(cylinders, 2, spt);
        var sectors = new SectorRead[geometry.Blocks];
        // This loop counts tracks, both heads included. A sector's index is track × spt + sector,
        // so at 11 sectors, track 3 sector 4 is 37.
        for (int cylinder = 0; cylinder < cylinders * 2; cylinder++)
        {
            for (int sector = 0; sector < spt; sector++)
            {
                int index = cylinder * spt + sector;
                // Tracks past the table's end, and sectors past a short AmigaDOS track's data, are
                // Missing and zero-filled. Stored AmigaDOS bytes are taken as Unchecked.
                if (cylinder >= trackCount)
                    sectors[index] = new SectorRead(index, SectorState.Missing, new byte[512], [], []);
                else if (rawTracks[cylinder] is { } read)
                    sectors[index] = FluxDisk.Assemble(index, read, sector);
                else if (trackData[cylinder].Length >= (sector + 1) * 512)
                    sectors[index] = new SectorRead(index, SectorState.Unchecked,
                        trackData[cylinder][(sector * 512)..((sector + 1) * 512)], null, null);
                else
                    sectors[index] = new SectorRead(index, SectorState.Missing, new byte[512], [], []);
            }
        }

        if (cylinders != 80)
            notes.Add($"{cylinders} cylinders, where a standard disk has 80");
        notes.AddRange(formats.DecoderErrors.Select(e => "track layout search: " + e));

        int rawCount = information.Count(t => t.Mfm);
        var infoLines = new List<KeyValuePair<string, string>>
        {
            new("Variant", old ? "UAE--ADF (old)" : "UAE-1ADF"),
            new("Tracks", $"{trackCount}: {trackCount - rawCount} AmigaDOS, {rawCount} raw MFM"),
        };
        return new DiskImage(path, FormatName, geometry, sectors, fileSize, fileSums, rawCount > 0, 1, notes,
            rawTracks, infoLines);
    }

    /// <summary>A track held as raw Amiga bit cells, decoded from its bits. The cells run once and then again in
    /// part, so a sector across the track's end reads whole.</summary>
    private static TrackRead RawTrack(string path, int track, (bool Mfm, int Length, int Bits, ushort Prefix) raw,
        byte[] data, int spt, FormatSearch formats)
    {
        var notes = new List<string>();
        byte[] bytes;
        int bitCount = raw.Bits;
        // With no cells or no bytes, the result is a track with no revolutions and one problem,
        // and nothing is decoded.
        if (raw.Bits == 0 || data.Length == 0)
            return new TrackRead
            {
                Cylinder = track / 2, Head = track % 2, Source = $"{Path.GetFileName(path)}, track {track}",
                Sha256 = [], Revolutions = [], Hits = [], CellMicroseconds = 0,
                Problems = ["the image holds no data for this track"],
            };
        {
            // The old format's first entry word goes before the track's bits as two more bytes
            if (raw.Prefix == 0)
                bytes = data;
            else
            {
                // The high byte goes first, so the prefix's 16 bits come before the data's bits.
                var prefix = new[] { (byte)(raw.Prefix >> 8), (byte)raw.Prefix };
                bytes = [.. prefix, .. data];
                bitCount = raw.Bits + 8 * prefix.Length;
            }
        }
        // A cell count larger than the bytes present is cut down to them and noted.
        if (bitCount > bytes.Length * 8)
        {
            notes.Add($"the track says {bitCount} bits, its data holds {bytes.Length * 8}");
            bitCount = bytes.Length * 8;
        }
        // The first min(bitCount, 8671) cells are repeated after the track, so a sector that wraps
        // past the end still reads whole.
        int length = bitCount == 0 ? 0 : Math.Min(bitCount, 8671);
        var cells = new byte[bitCount + length];
        for (int i = 0; i < bitCount; i++)
            cells[i] = (byte)(bytes[i / 8] >> 7 - i % 8 & 1);
        Array.Copy(cells, 0, cells, bitCount, length);
        double period = spt == 22 ? 1_000_000.0 : 500_000.0;
        string source = $"{Path.GetFileName(path)}, track {track}";
        // The hash is of the stored bytes, without the prefix. The one revolution runs from cell 0
        // to bitCount, leaving the repeated tail outside it.
        return FluxDisk.TrackFromBits(source, SHA256.HashData(data), track,
            BitStream.FromCells(cells, cells.Length), bitCount == 0 ? [] : [0L, bitCount], null, period,
            null, notes, null, 0, spt, formats, false);
    }
}
