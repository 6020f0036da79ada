/*
 * Turns flux captures of a Commodore 1541 disk into a disk image by placing each capture in one of
 * 84 half-track slots. Entries pair a track number with a deferred reader. HalfSteps decides from
 * sector headers whether those numbers count whole or half tracks, and Read fills the slots before
 * handing them to CbmTracks.Build. For a disk's second side, FindFlipSide plays side-1 captures
 * backwards through Reversed and votes on how far their header numbering sits from the entry
 * numbers; ReadSideB then renumbers the entries with that FlipSide and calls Read. Sources lists
 * the same slots with lazy readers for KryoFlux stream folders and SCP files, and Cell scales the
 * nominal bit cells to the measured rotation speed.
 */
namespace DiskAnalyzer.Disks.Cbm;

using DiskAnalyzer.Disks.Flux;

public static class CbmFlux
{
    // The bit cell of a zone in sample clocks, scaled by the median revolution measured in the capture; a revolution
    // outside 0.1 to 0.4 seconds is taken as the nominal 0.2.
    internal static double Cell(FluxCapture c, int zone)
    {
        // Each gap between neighbouring index times, divided by the sample clock, is one
        // revolution in seconds. The list is sorted so the middle element is the median, the upper
        // of the two middle values on an even count. Fewer than two index times leave the list
        // empty.
        var seconds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Order(System.Linq.Enumerable.Range(0, System.Math.Max(0, c.IndexTimes.Count - 1)).Select(r => (c.IndexTimes[r + 1] - c.IndexTimes[r]) / c.SampleClock)));
        var measured = seconds.Count > 0 ? seconds[seconds.Count / 2] : 0.2;
        if (measured < 0.1 || measured > 0.4) measured = 0.2;
        // Example: a median of 0.21 s stretches the zone's nominal cell by 1.05 before it is
        // turned into sample clocks.
        return Cbm1541.CellSeconds(zone) * measured / 0.2 * c.SampleClock;
    }

    /// <summary>
    /// Scores how well the capture's intervals fit each of the four zone cells. For each zone it
    /// takes the mean distance of an interval, counted in cells, from the nearest of 1, 2 or 3
    /// cells, so lower is a better fit. A capture with no usable interval scores 1.0 on every zone.
    /// </summary>
    internal static double[] FluxFit(FluxCapture c)
    {
        var cell = System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 4), z => Cell(c, z)).ToArray();
        // Intervals below half a zone-3 cell or above three and a half zone-0 cells are left out
        // of every zone's score and of the count.
        var floor = cell[3] * 0.5;
        var ceiling = cell[0] * 3.5;
        var error = new double[4];
        long count = 0;
        foreach (var interval in c.Flux)
        {
            if (interval < floor || interval > ceiling) continue;
            count++;
            for (var z = 0; z < 4; z++)
            {
                var cells = interval / cell[z];
                // Example: 2.1 cells rounds to 2 and adds 0.1, while 4.0 cells is clamped to 3 and
                // adds 1.0, so overlong gaps count against a zone.
                error[z] += System.Math.Abs(cells - System.Math.Clamp(System.Math.Round(cells), 1, 3));
            }
        }
        return System.Linq.Enumerable.Select(error, s => count == 0 ? 1.0 : s / count).ToArray();
    }

    /// <summary>
    /// True when any sector header decoded at zone 3's cell names the track the number stands for.
    /// The number is read either as a whole track (17 is track 18) or, when even, as a half track
    /// (34 is track 18).
    /// </summary>
    public static bool IsCommodore(FluxCapture c, int number = 0)
    {
        var bits = GcrSectors.FindSectors(BitStream.Decode(c.Flux, Cell(c, 3)), c.IndexTimes, out _);
        return bits.Any(h => TrackRead.IsSector(h) && (h.Track == number + 1 || (number % 2 == 0 && h.Track == number / 2 + 1)));
    }

    // One read stretch per occupied track of the read, read in order, progress out, cancellable
    // between tracks.
    public static DiskImage Read(
        string path, string format, IReadOnlyList<Entry> entries, long fileSize, Checksums fileSums,
        List<string> notes, List<KeyValuePair<string, string>> facts,
        string missingTrack, IProgress<(string Text, double Percent)>? progress, CancellationToken cancel,
        bool? halfTracks = null, int? flipSideStart = null)
    {
        // An explicit halfTracks skips detection and leaves the numbering fact to the caller, as
        // ReadSideB does after adding its own.
        var half = halfTracks ?? HalfSteps(entries, notes);
        if (halfTracks is null) facts.Add(new KeyValuePair<string, string>("Track numbers",
            half ? "half tracks: each number one half track (96 tracks an inch)"
                 : "whole tracks: each number one track"));
        // Slots count half tracks from zero, so slots 0 to 83 reach track 42.5 and whole-track
        // number n lands in slot 2n. A later entry with the same slot replaces an earlier one.
        var halves = new TrackRead?[84];
        var n = 0;
        foreach (var e in entries)
        {
            cancel.ThrowIfCancellationRequested();
            // Reading spans 0 to 90 percent by entry count; 95 is reported just before the build.
            progress?.Report(("Reading " + e.Source, 90.0 * n++ / entries.Count));
            var track = half ? e.Number : e.Number * 2;
            if (track >= halves.Length) { notes.Add(e.Source + ": beyond track 42.5, not read"); continue; }
            var (capture, bytes) = e.Read();
            halves[track] = CbmTracks.FromFlux(e.Source, bytes, track, capture);
        }
        progress?.Report(("Read", 95));
        return CbmTracks.Build(path, format, halves, fileSize, fileSums, notes, facts, missingTrack, flipSideStart);
    }

    /// <summary>
    /// Reads up to twelve of the lowest-numbered side-1 entries backwards and takes the track most
    /// often named by their sector headers. Each reading votes for a whole-track shift and, on even
    /// numbers, a half-track shift. The positive shift with the most votes wins if it has at least
    /// three; otherwise the result is null.
    /// </summary>
    public static FlipSide? FindFlipSide(IReadOnlyList<Entry> sideOne)
    {
        var votes = new Dictionary<(bool Half, int Shift), int>();
        foreach (var e in System.Linq.Enumerable.Take(sideOne.OrderBy(e => e.Number), 12))
        {
            var c = Reversed(e.Read().Item1);
            var h = System.Linq.Enumerable.FirstOrDefault(GcrSectors.FindSectors(BitStream.Decode(c.Flux, Cell(c, 3)), c.IndexTimes, out _)
                .Where(TrackRead.IsSector).GroupBy(h => h.Track).OrderByDescending(g => g.Count()).Select(g => g.Key));
            // Zero means no sector header was found on this entry, so it casts no vote.
            if (h == 0) continue;
            Vote(false, h - (e.Number + 1));
            // Example: number 4 whose headers mostly name track 38 votes whole shift 33 and half
            // shift 35.
            if (e.Number % 2 == 0) Vote(true, h - (e.Number / 2 + 1));
        }
        // With no positive shift, FirstOrDefault yields a default pair whose count of zero fails
        // the three-vote test below.
        var best = System.Linq.Enumerable.FirstOrDefault(votes.Where(v => v.Key.Shift > 0).OrderByDescending(v => v.Value));
        void Vote(bool half, int shift) => votes[(half, shift)] = votes.GetValueOrDefault((half, shift)) + 1;
        return best.Value >= 3 ? new FlipSide(best.Key.Half, best.Key.Shift) : null;
    }

    /// <summary>
    /// Reads side 1 as side B. Each entry is renumbered into side B's numbering by the flip, and
    /// its reader is wrapped to return the reversed capture. Throws DiskFormatException when side 1
    /// is empty or no flip is found.
    /// </summary>
    public static DiskImage ReadSideB(
        string path, string format, IReadOnlyList<Entry> sideOne, int sideZero, string unit,
        long fileSize, Checksums fileSums, List<string> notes, List<KeyValuePair<string, string>> facts,
        string missingTrack, IProgress<(string Text, double Percent)>? progress, CancellationToken cancel)
    {
        if (sideOne.Count == 0) throw new DiskFormatException("the dump has no " + unit + " of side 1");
        var flip = FindFlipSide(sideOne) ?? throw new DiskFormatException("side 1 holds no 1541 sectors, read either way");
        facts.Add(new KeyValuePair<string, string>("Side", "B: side 1 read backwards, as the disk passes the second head the other way"));
        facts.Add(new KeyValuePair<string, string>("Second head", $"{flip.Shift} tracks in from the first: its first step reads side B's track {flip.FirstTrack}, as the sector headers name it"));
        facts.Add(new KeyValuePair<string, string>("Track numbers", flip.Half ? "half tracks: each number one half track (96 tracks an inch)" : "whole tracks: each number one track"));
        notes.Add($"side B's tracks 1 to {flip.Shift} lie outside the second head's reach: its first step is track {flip.FirstTrack}");
        if (sideZero > 0) notes.Add(sideZero + " " + unit + " of side 0 not read: they are side A");
        // Entries whose half-track slot reaches 84 lie past track 42.5; they are noted and
        // dropped, with first and last named in side 1's order.
        var beyond = System.Linq.Enumerable.ToList(sideOne.Where(e => flip.HalfTrack(e.Number) >= 84));
        if (beyond.Count > 0) notes.Add($"{beyond.Count} {unit} of side 1 lie beyond side B's track 42.5, not read: {beyond[0].Source} to {beyond[^1].Source}");
        var sided = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Except(sideOne, beyond), e => new Entry(flip.Number(e.Number), e.Source,
            () => { var (c, b) = e.Read(); return (Reversed(c), b); })));
        // Passing flip.Half keeps Read from running HalfSteps, so the numbering is not detected
        // again and the track-numbers fact is added only once.
        return Read(path + "::side B", format, sided, fileSize, fileSums, notes, facts, missingTrack, progress, cancel, flip.Half);
    }

    public static string SideOneNote(int count, string unit, FlipSide? flip) => flip is null
        ? $"{count} {unit} of side 1 not read: no 1541 sectors on them, read either way"
        : $"the {count} {unit} of side 1 hold the disk's other side, read backwards: it opens on its own as side B";

    // The same flux played the other way round the disk: the timings are kept as they were measured, only their order and
    // their place under the head are reversed, and the index with them.
    public static FluxCapture Reversed(FluxCapture c)
    {
        // total is the capture's full length in flux time. Each index time t becomes total minus
        // t, its distance from the end, and reversing the list keeps the times ascending.
        long total = 0;
        foreach (var f in c.Flux) total += f;
        var flux = System.Linq.Enumerable.ToArray(c.Flux);
        Array.Reverse(flux);
        // Example: flux [3, 5, 2] sums to 10, so an index time of 3 moves to 7, and an index at
        // flux position 0 moves to position 2, the last.
        var last = c.Flux.Length - 1;
        return new FluxCapture
        {
            Flux = flux,
            IndexTimes = [.. System.Linq.Enumerable.Select(System.Linq.Enumerable.Reverse(c.IndexTimes), t => total - t)],
            IndexFlux = [.. System.Linq.Enumerable.Select(System.Linq.Enumerable.Reverse(c.IndexFlux), i => Math.Max(0, last - i))],
            SampleClock = c.SampleClock,
            RevolutionSecondsByOwnClock = c.RevolutionSecondsByOwnClock?.Reverse().ToList(),
            Problems = c.Problems, HardwareStatus = c.HardwareStatus, PositionErrors = c.PositionErrors
        };
    }

    /// <summary>
    /// Every call to Read runs the delegate again, so HalfSteps and Read each read the same entry
    /// separately.
    /// </summary>
    public sealed record Entry(int Number, string Source, Func<(FluxCapture Capture, byte[] Bytes)> Read);

    // How far side B's numbering sits from side 1's, and whether side 1's numbers count half tracks.
    public sealed record FlipSide(bool Half, int Shift)
    {
        public int FirstTrack => Shift + 1;

        /// <summary>
        /// Maps a side-1 number to side B's half-track slot. Example: whole tracks with Shift 35
        /// put number 0 in slot 70, which is track 36.
        /// </summary>
        public int HalfTrack(int number) => Half ? number + 2 * Shift : (number + Shift) * 2;

        /// <summary>
        /// Gives the same placement in side 1's units, so Read's slot rule (n for half tracks, 2n
        /// for whole tracks) lands on HalfTrack's slot.
        /// </summary>
        public int Number(int number) => Half ? number + 2 * Shift : number + Shift;
    }

    /// <summary>
    /// Lists the readable slots of the disk's source as half-track slot below 84, source name and
    /// capture reader. notHeld reports side data left out, or stays null.
    /// </summary>
    internal static List<(int Halves, string Source, Func<FluxCapture> Read)> Sources(DiskImage disk, string sourcePath, out string? notHeld)
    {
        notHeld = null;
        List<Entry> sideZero, sideOne;
        string unit;
        if (disk.Format == "KryoFlux stream")
        {
            var files = KryoFluxDisk.TrackFiles(DiskReaders.KryoFluxFolder(DiskReaders.SideOf(sourcePath)) ?? DiskReaders.SideOf(disk.Path));
            // Stream files with an even key form side 0 and odd keys form side 1; StreamEntry
            // halves the key for the track number.
            sideZero = System.Linq.Enumerable.ToList(files.Where(f => f.Key % 2 == 0).Select(StreamEntry));
            sideOne = System.Linq.Enumerable.ToList(files.Where(f => f.Key % 2 == 1).Select(StreamEntry));
            unit = "stream files";
        }
        else if (disk.Format == "SCP")
        {
            var bytes = DiskReaders.ReadSource(DiskReaders.SideOf(sourcePath));
            var tracks = ScpDisk.Offsets(bytes);
            var twoSided = ScpDisk.TwoSided(bytes, tracks);
            // A one-sided SCP puts every track on side 0 and leaves side 1 empty.
            sideZero = System.Linq.Enumerable.ToList(tracks.Where(o => !twoSided || o.Track % 2 == 0)
                .Select(o => new Entry(ScpDisk.CbmNumber(o.Track, twoSided), "track " + o.Track, () => (ScpDisk.Capture(bytes, o.Track, o.Offset), Array.Empty<byte>()))));
            sideOne = twoSided
                ? System.Linq.Enumerable.ToList(tracks.Where(o => o.Track % 2 == 1).Select(o => new Entry(ScpDisk.CbmNumber(o.Track, twoSided), "track " + o.Track, () => (ScpDisk.Capture(bytes, o.Track, o.Offset), Array.Empty<byte>()))))
                : new List<Entry>();
            unit = "tracks";
        }
        else throw new DiskFormatException("a " + disk.Format + " holds no flux");
        // For a side B source only side 1 is listed, reversed and placed by the flip, and side 0
        // is reported as not held.
        if (DiskReaders.IsSideB(sourcePath))
        {
            var flip = FindFlipSide(sideOne) ?? throw new DiskFormatException("side 1 holds no 1541 sectors, read either way");
            notHeld = $"Not held: {sideZero.Count} {unit} of side 0, side A";
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(sideOne.Select(e => (Track: flip.HalfTrack(e.Number), Entry: e)), x => x.Track < 84),
                x => (x.Track, x.Entry.Source, (Func<FluxCapture>)(() => Reversed(x.Entry.Read().Capture)))));
        }
        if (sideOne.Count > 0) notHeld = disk.FlipSideStart is null
            ? $"Not held: {sideOne.Count} {unit} of side 1, which hold no 1541 sectors"
            : $"Not held: {sideOne.Count} {unit} of side 1, side B, which exports on its own";
        var all = sideZero;
        // A throwaway notes list, so detection here records nothing on the disk.
        var half = HalfSteps(all, new List<string>());
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(all, e => (Halves: half ? e.Number : e.Number * 2, Entry: e)), x => x.Halves < 84),
            x => (x.Halves, x.Entry.Source, (Func<FluxCapture>)(() => x.Entry.Read().Capture))));
    }

    /// <summary>
    /// Decides whether entry numbers count half tracks by reading entries numbered 2, 4, 6 and 8
    /// and comparing each entry's most common header track with both meanings. Number 0 is left out
    /// because both meanings give track 1 there; on the numbers used, the two meanings never
    /// coincide.
    /// </summary>
    internal static bool HalfSteps(IReadOnlyList<Entry> entries, List<string> notes)
    {
        var whole = 0; var half = 0;
        foreach (var e in System.Linq.Enumerable.Where(entries, e => e.Number is 2 or 4 or 6 or 8))
        {
            var (c, _) = e.Read();
            var h = System.Linq.Enumerable.FirstOrDefault(GcrSectors.FindSectors(BitStream.Decode(c.Flux, Cell(c, 3)), c.IndexTimes, out _)
                .Where(TrackRead.IsSector).GroupBy(h => h.Track).OrderByDescending(g => g.Count()).Select(g => g.Key));
            // Example: number 4 with headers naming 5 votes whole, and naming 3 votes half.
            // Anything else, including no header, votes for neither.
            if (h == e.Number + 1) whole++; else if (h == e.Number / 2 + 1) half++;
        }
        // On a tie, no vote included, the highest number decides: above 43 means half tracks. No
        // entries at all count as whole tracks.
        if (whole != half) return half > whole;
        var deepest = System.Linq.Enumerable.DefaultIfEmpty(entries.Select(e => e.Number)).Max() > 43;
        notes.Add("the sector headers did not tell whole tracks from half tracks; taken as " + (deepest ? "half" : "whole") + " tracks by their count");
        return deepest;
    }

    /// <summary>
    /// A KryoFlux track file keyed by its file number becomes an entry for track key / 2, named
    /// after the file. The file is opened shared and parsed only when Read is called.
    /// </summary>
    internal static Entry StreamEntry(KeyValuePair<int, string> f)
        => new(f.Key / 2, Path.GetFileName(f.Value), () => (KryoFluxDisk.Capture(KryoFluxStream.Parse(FluxDisk.ReadShared(f.Value))), Array.Empty<byte>()));
}
