using System.Security.Cryptography;

using System.Text.RegularExpressions;

using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Disks.Tracks;

namespace DiskAnalyzer.Disks.Flux;

/// <summary>
/// Reads a set of KryoFlux stream files - 'trackNN.S.raw' in one folder, one per track side.
/// </summary>
public static partial class KryoFluxDisk
{
    /// <summary>The <see cref="DiskImage.Format"/> of an image read from a folder of KryoFlux
    /// streams.</summary>
    public const string FormatName = "KryoFlux stream";

    /// <summary>
    /// Group 1 is the track number (two or three digits), group 2 the side. The match ignores case,
    /// so 'TRACK05.1.RAW' is also accepted.
    /// </summary>
    [GeneratedRegex(@"^track(\d{2,3})\.([01])\.raw$", RegexOptions.IgnoreCase)]
    private static partial Regex TrackName();

    /// <summary>Whether the file name is one written by KryoFlux ('track00.0.raw').</summary>
    public static bool IsTrackFile(string path)
        => TrackName().IsMatch(Path.GetFileName(path));

    /// <summary>Whether the folder holds KryoFlux stream files.</summary>
    public static bool IsDumpFolder(string folder)
        => Directory.Exists(folder) && Directory
              .EnumerateFiles(folder, "track*.raw")
              .Any(p => IsTrackFile(p));

    /// <summary>Reads every stream file in the folder as one disk.</summary>
    public static DiskImage Read(string folder,
                                 IProgress<(string, double)>? progress = null,
                                 CancellationToken cancel = default)
        => Read(folder,
                TrackFiles(folder)
                   .Select(f => (f.Key, f.Value, new Func<byte[]>(() => FluxDisk.ReadShared(f.Value))))
                   .ToList(),
                progress,
                cancel);

    /// <summary>The stream files of the folder, keyed by 'track*2 + side' and holding the file
    /// path.</summary>
    internal static SortedDictionary<int, string> TrackFiles(string folder)
    {
        // Keys are track*2 + side, so sorting by key puts side 0 before side 1 of each track. For
        // example, track05.1.raw gets key 11.
        var files = new SortedDictionary<int, string>();

        // The wildcard only narrows the listing. The regex below decides which files count.
        foreach (var path in Directory.EnumerateFiles(folder, "track*.raw"))
        {
            var match = TrackName().Match(Path.GetFileName(path));

            // 'track5' and 'track005' both give the same key, so the file enumerated last replaces
            // the earlier one.
            if (match.Success)
                files[int.Parse(match.Groups[1].Value) * 2 + int.Parse(match.Groups[2].Value)] = path;
        }

        // This call never returns an empty set, so callers may take the first entry.
        if (files.Count == 0)
            throw new DiskFormatException("the folder holds no KryoFlux stream files (trackNN.S.raw)");

        return files;
    }

    /// <summary>The file name of a physical track: 'trackNN.S.raw'.</summary>
    internal static string TrackFileName(int track)
        => $"track{track / 2:00}.{track % 2}.raw";

    /// <summary>
    /// Reads a set of stream files: the Bytes of each entry give the contents of a track's file.
    /// A first file in a Commodore encoding makes the run a Commodore disk read with
    /// <see cref="CbmFlux"/>.
    /// </summary>
    internal static DiskImage Read(string folder,
                                   IReadOnlyList<(int Track, string Path, Func<byte[]> Bytes)> files,
                                   IProgress<(string, double)>? progress,
                                   CancellationToken cancel)
    {
        // The first file alone decides whether the disk is Commodore, and Track / 2 passes its
        // track number. That file's bytes are fetched and parsed here and again in the loop.
        if (files.Count > 0 && CbmFlux.IsCommodore(Capture(KryoFluxStream.Parse(files[0].Bytes())), files[0].Track / 2))
            return ReadCommodore(folder, files, progress, cancel);

        var search = new FormatSearch();
        // Indexed by key (track*2 + side) up to the largest key. Any key with no file keeps a null
        // slot.
        var tracks = new TrackRead[files.Max(f => f.Track) + 1];
        var details = new List<KeyValuePair<string, string>>();
        long inputBytes = 0;

        using var hasher = new Checksums.Builder();
        // These are replaced by the first capture's values, which then apply to every later track.
        var (expectedTime, rpm, descrambled) = (2e-6, 11, false);
        bool first = true;
        int done = 0;

        foreach (var (track, path, bytes) in files)
        {
            cancel.ThrowIfCancellationRequested();
            // File reading spans 0-90% of progress, and 95% is reported once all files are read.
            // For example, with 80 files the report before the 41st file is 45%.
            progress?.Report(("Reading " + Path.GetFileName(path), 90.0 * done / files.Count));
            done++;

            var data = bytes();
            inputBytes += data.Length;
            // The combined checksum depends on file order. Files come in key order when read from
            // a folder.
            hasher.Append(data);

            var stream = KryoFluxStream.Parse(data);
            var flux = Capture(stream);

            if (first)
            {
                (expectedTime, rpm, descrambled) = FluxDisk.Density(flux);
                if (stream.InfoValue("name") is { } device)
                    details.Add(new("Device", $"{device} {stream.InfoValue("version")}".Trim()));
                details.Add(new("Sample clock", $"{stream.SampleClock:N0} Hz{(stream.ClocksFromDevice ? "" : " (default)")}"));
                first = false;
            }

            // Each track gets the SHA-256 of its own stream file as well as its place in the
            // combined checksum.
            tracks[track] = FluxDisk.ReadTrack(path, SHA256.HashData(data), track, flux, expectedTime, rpm, search, descrambled);
        }

        progress?.Report(("Read", 95));

        return FluxDisk.Build(folder, FormatName, tracks, rpm, inputBytes, hasher.Finish(),
                              [], details, "no stream file for", search, descrambled);
    }

    /// <summary>
    /// Reads a set of Commodore stream files: the '.0' files are read as the disk, the '.1'
    /// files are noted and searched for a flip side.
    /// </summary>
    private static DiskImage ReadCommodore(string folder,
                                           IReadOnlyList<(int Track, string Path, Func<byte[]> Bytes)> files,
                                           IProgress<(string, double)>? progress,
                                           CancellationToken cancel)
    {
        long inputBytes = 0;

        using var hasher = new Checksums.Builder();
        var notes = new List<string>();
        var details = new List<KeyValuePair<string, string>>();

        // Files of both sides count towards the byte total and checksum, even though only side 0
        // is read as the disk.
        foreach (var (track, path, bytes) in files)
        {
            cancel.ThrowIfCancellationRequested();

            var data = bytes();
            inputBytes += data.Length;
            hasher.Append(data);

            // Device details come from the lowest-keyed file only.
            if (track == files[0].Track)
            {
                var stream = KryoFluxStream.Parse(data);

                if (stream.InfoValue("name") is { } device)
                    details.Add(new("Device", $"{device} {stream.InfoValue("version")}".Trim()));
                details.Add(new("Sample clock", $"{stream.SampleClock:N0} Hz{(stream.ClocksFromDevice ? "" : " (default)")}"));
            }
        }

        var side1 = Entries(files, 1);
        // A flip side is only searched for when there are '.1' files.
        var second = side1.Count > 0 ? CbmFlux.FindFlipSide(side1) : null;

        if (side1.Count > 0)
            notes.Add(CbmFlux.SideOneNote(side1.Count, "files", second));

        return CbmFlux.Read(folder, FormatName, Entries(files, 0), inputBytes, hasher.Finish(), notes, details,
                            "no stream file for", progress, cancel, null, second?.FirstTrack);
    }

    /// <summary>The files of one side as Commodore flux entries, read when asked for.</summary>
    private static List<CbmFlux.Entry> Entries(IReadOnlyList<(int Track, string Path, Func<byte[]> Bytes)> files, int side)
        => files.Where(f => f.Track % 2 == side)
                .Select(f => new CbmFlux.Entry(f.Track / 2, Path.GetFileName(f.Path),
                                               () => { var data = f.Bytes();
                                                       // Bytes are fetched again and parsed only when the
                                                       // entry is read. Nothing from the first loop is
                                                       // reused.
                                                       return (Capture(KryoFluxStream.Parse(data)), SHA256.HashData(data)); }))
                .ToList();

    /// <summary>
    /// Reads the second side of a dump that holds both: the '.1' files of the folder are read as
    /// a disk of their own.
    /// </summary>
    public static DiskImage ReadSideB(string folder,
                                      IProgress<(string, double)>? progress = null,
                                      CancellationToken cancel = default)
    {
        var files = TrackFiles(folder)
                       .Select(f => (f.Key, f.Value, new Func<byte[]>(() => FluxDisk.ReadShared(f.Value))))
                       .ToList();
        long inputBytes = 0;

        using var hasher = new Checksums.Builder();
        var details = new List<KeyValuePair<string, string>>();

        foreach (var (track, path, bytes) in files)
        {
            cancel.ThrowIfCancellationRequested();

            var data = bytes();
            inputBytes += data.Length;
            hasher.Append(data);

            // Item1 is the key (track*2 + side).
            if (track == files[0].Item1)
            {
                var stream = KryoFluxStream.Parse(data);

                if (stream.InfoValue("name") is { } device)
                    details.Add(new("Device", $"{device} {stream.InfoValue("version")}".Trim()));
                details.Add(new("Sample clock", $"{stream.SampleClock:N0} Hz{(stream.ClocksFromDevice ? "" : " (default)")}"));
            }
        }

        return CbmFlux.ReadSideB(folder, FormatName, Entries(files, 1),
                                 files.Count(f => f.Item1 % 2 == 0), "files", inputBytes,
                                 hasher.Finish(), [], details, "no file of side 1 holds", progress, cancel);
    }

    /// <summary>Converts a KryoFlux stream to neutral flux, noting anything wrong with it.</summary>
    internal static FluxCapture Capture(KryoFluxStream s)
    {
        // Copying keeps the status messages out of the stream's own list.
        var problems = new List<string>(s.Problems);

        // A missing status adds nothing, and status 0 is not a problem.
        if (s.EndStatus is { } status)
            switch (status)
            {
                case 0:
                    break;
                case 1:
                    problems.Add("the KryoFlux reported a buffering problem: the computer did not keep up with the drive");
                    break;
                case 2:
                    problems.Add("the KryoFlux reported no index signal");
                    break;
                // Any other code is reported by its number.
                default:
                    problems.Add($"the KryoFlux reported status {s.EndStatus}");
                    break;
            }

        return new FluxCapture
        {
            Flux = s.Flux,
            IndexTimes = [..s.Indexes.Select(x => x.Time)],
            IndexFlux = [..s.Indexes.Select(x => x.FluxIndex)],
            SampleClock = s.SampleClock,
            RevolutionSecondsByOwnClock = [..Enumerable.Range(0, s.Revolutions).Select(s.RevolutionSecondsByIndexClock)],
            Problems = problems,
            HardwareStatus = s.EndStatus,
            PositionErrors = s.PositionChecksFailed
        };
    }
}
