/*
 * Reads a G64 image into one GCR track read per half track, which the shared Commodore track code
 * then decodes. Byte 9 gives the count of half tracks, and two tables of that many entries follow:
 * track offsets from byte 12, then speed zones. Each stored half track becomes a TrackRead, built
 * by CbmTracks.FromBits from its cells and zone, and CbmTracks.Build turns the set into the disk
 * image. A damaged entry is skipped or cut short with a note, and the rest of the file is still
 * read.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// A 1541 disk as a G64: "GCR-1541", a version, the number of half tracks and the longest track,
/// then a table of track offsets and one of speed zones (little-endian longs), and each stored
/// half track as a 16-bit length and its GCR bytes, one revolution of them.
/// </summary>
public static class G64
{
    private const int HeaderLength = 12;

    public static DiskImage Read(string path, byte[] file, Checksums sha,
        IProgress<(string stage, double fraction)>? progress = null, CancellationToken cancel = default)
    {
        if (file.Length < HeaderLength || !file.AsSpan(0, 8).SequenceEqual("GCR-1541"u8))
            throw new DiskFormatException("not a G64: it does not start with GCR-1541");
        int count = file[9], longest = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(10));
        int speeds = HeaderLength + count * 4;
        // Both tables must fit in the file: with 84 half tracks the speed table starts at 12 + 84
        // × 4 = 348 and ends at 684.
        if (speeds + count * 4 > file.Length)
            throw new DiskFormatException($"the G64's tables of {count} half tracks run past the end of the file");

        var notes = new List<string>();
        var facts = new List<KeyValuePair<string, string>>
        {
            new("G64", $"version {file[8]}, {count} half tracks, up to {longest:N0} bytes a track"),
        };
        var tracks = new TrackRead?[Cbm1541.HalfTracks];
        string name = Path.GetFileName(DiskReaders.SideOf(path));
        for (int half = 0; half < count; half++)
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report(("Reading " + Cbm1541.HalfTrackName(half), 90.0 * half / count));
            uint offset = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(HeaderLength + half * 4));
            // An offset of zero marks a half track that is not stored.
            if (offset == 0) continue;
            string trackName = Cbm1541.HalfTrackName(half);
            if (half >= tracks.Length)
            {
                notes.Add($"track {trackName} is beyond track 42.5; not read");
                continue;
            }
            // The 16-bit length at the offset must itself lie inside the file before it can be
            // read.
            if (offset + 2 > (uint)file.Length)
            {
                notes.Add($"track {trackName} is said to start at byte {offset:N0}, past the end of the file");
                continue;
            }
            int length = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan((int)offset));
            if (offset + 2 + length > file.Length)
            {
                notes.Add($"track {trackName} runs {offset + 2 + length - file.Length:N0} bytes past the end of the file; the rest is read");
                // A track that runs past the end keeps the bytes up to the end of the file.
                length = file.Length - (int)offset - 2;
            }
            var bytes = file.AsSpan((int)offset + 2, length);

            var trackNotes = new List<string>();
            uint speed = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(speeds + half * 4));
            // Half track 0 is track 1, so half 35 (track 18.5) takes track 18's default zone.
            int zone = Cbm1541.ZoneOf(half / 2 + 1);
            if (speed <= 3) zone = (int)speed;
            else trackNotes.Add("its speed changes within the track (a speed zone map); read at its track's own rate");
            tracks[half] = CbmTracks.FromBits($"{name}, track {trackName}", SHA256.HashData(bytes), half,
                Gcr.Cells(bytes), zone, trackNotes);
        }
        progress?.Report(("Read", 95));
        // Build gets the whole array, with null for every half track not read, along with the
        // notes and facts gathered here.
        return CbmTracks.Build(path, "G64", tracks, file.Length, sha, notes, facts, "the G64 holds no");
    }
}
