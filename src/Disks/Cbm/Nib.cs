using System.Security.Cryptography;

namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// A 1541 disk as nibtools dump it: a NIB is "MNIB-1541-RAW", a version, and from byte 16 a pair
/// for each read (its half track, numbered 2 for track 1, and its density), then from byte 256
/// 8,192 bytes of raw GCR a read, longer than a revolution. An NBZ is a NIB packed with
/// <see cref="Lz77"/>.
/// </summary>
public static class Nib
{
    private const int HeaderLength = 0x100, ReadLength = 0x2000;

    public static DiskImage Read(string path, byte[] file, Checksums sha,
        IProgress<(string stage, double fraction)>? progress = null, CancellationToken cancel = default) =>
        Read(path, "NIB", file, file.Length, sha, progress, cancel);

    public static DiskImage ReadPacked(string path, byte[] file, Checksums sha,
        IProgress<(string stage, double fraction)>? progress = null, CancellationToken cancel = default) =>
        Read(path, "NBZ", Lz77.Unpack(file), file.Length, sha, progress, cancel);

    private static DiskImage Read(string path, string format, byte[] nib, long fileSize, Checksums sha,
        IProgress<(string stage, double fraction)>? progress, CancellationToken cancel)
    {
        if (nib.Length < HeaderLength || !nib.AsSpan(0, 13).SequenceEqual("MNIB-1541-RAW"u8))
            throw new DiskFormatException($"not a {format}: it does not hold MNIB-1541-RAW");
        var notes = new List<string>();
        var facts = new List<KeyValuePair<string, string>>();
        var tracks = new TrackRead?[Cbm1541.HalfTracks];
        string name = Path.GetFileName(DiskReaders.SideOf(path));
        int reads = 0;
        while (0x10 + reads * 2 < HeaderLength && nib[0x10 + reads * 2] != 0) reads++;
        facts.Add(new("NIB", $"version {nib[13]}, {reads} reads of {ReadLength:N0} bytes"));
        for (int i = 0; i < reads; i++)
        {
            cancel.ThrowIfCancellationRequested();
            int number = nib[0x10 + i * 2], density = nib[0x11 + i * 2];
            int half = number - 2;
            string trackName = half >= 0 ? Cbm1541.HalfTrackName(half) : number.ToString();
            progress?.Report(("Reading track " + trackName, 90.0 * i / reads));
            int at = HeaderLength + i * ReadLength;
            if (half < 0 || half >= tracks.Length)
            {
                notes.Add($"a read numbered {number} is not a track from 1 to 42.5; not read");
                continue;
            }
            if (at + ReadLength > nib.Length)
            {
                notes.Add($"the file ends before the read of track {trackName}");
                break;
            }
            var bytes = nib.AsSpan(at, ReadLength);
            int zone = density & 3;
            var trackNotes = new List<string>();
            if ((density & 0x80) != 0) trackNotes.Add("nibtools marked it a killer track (all sync)");
            if ((density & 0x40) != 0) trackNotes.Add("nibtools found no sync on it");
            tracks[half] = CbmTracks.FromBits($"{name}, track {trackName}", SHA256.HashData(bytes), half,
                Gcr.Cells(bytes), zone, trackNotes, turn: Turn(bytes, zone) * 8);
        }
        progress?.Report(("Read", 95));
        return CbmTracks.Build(path, format, tracks, fileSize, sha, notes, facts, $"the {format} holds no read of");
    }

    /// <summary>
    /// The bytes one revolution took: where a stretch from the first sector header comes round
    /// again, searched near the zone's nominal track length; the nominal length if it does not.
    /// </summary>
    private static int Turn(ReadOnlySpan<byte> read, int zone)
    {
        const int Stretch = 32;
        int nominal = Cbm1541.TrackBytes(zone);
        // Sync, gaps and an empty sector's data repeat every few bytes, so the stretch starts at
        // the first header block after a sync (0x52 is the GCR of its mark): it holds its track
        // and sector, once a revolution. A read without one starts past its first run of one byte.
        int start = read.IndexOf((ReadOnlySpan<byte>)[0xFF, 0x52]) + 1;
        if (start == 0) while (start + Stretch < read.Length && read.Slice(start, Stretch).IndexOfAnyExcept(read[start]) < 0) start++;
        for (int turn = nominal * 9 / 10; start + turn + Stretch <= read.Length && turn <= nominal * 11 / 10; turn++)
            if (read.Slice(start + turn, Stretch).SequenceEqual(read.Slice(start, Stretch)))
                return turn;
        return Math.Min(nominal, read.Length);
    }
}
