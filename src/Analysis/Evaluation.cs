/*
 * Judges a disk image on two questions for the result panel: whether it still works, and whether
 * it was changed after mastering. Each question is answered by a list of Check entries, each with
 * a name, a result, a text and often a block to jump to. The verdicts come from those lists.
 * Working is lost only on a Fail. Changed takes the worst of Fail, Warn and Pass. Commodore disks
 * take a separate path with checks of their own and their own verdict rule.
 */
using DiskAnalyzer.Amiga.FileSystem;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Disks.Tracks;
using DiskAnalyzer.Fat;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Analysis;

/// <summary>The values the result panel turns on.</summary>
public sealed class Evaluation
{
    /// <summary>Nothing on the disk looks broken.</summary>
    public required bool Working { get; init; }
    /// <summary>
    /// One-line answer to the working question, built from the working checks and the count of
    /// failed sectors.
    /// </summary>
    public required string WorkingText { get; init; }
    /// <summary>
    /// The checks the working verdict was drawn from, in the order they were added.
    /// </summary>
    public required IReadOnlyList<Check> WorkingChecks { get; init; }

    /// <summary>
    /// Worst result among the change checks; ChangedText puts it in words.
    /// </summary>
    public required CheckResult Changed { get; init; }
    public required string ChangedText { get; init; }
    /// <summary>
    /// The checks behind Changed, in the order they were added.
    /// </summary>
    public required IReadOnlyList<Check> ChangeChecks { get; init; }

    /// <summary>
    /// Builds the Amiga and FAT evaluation from an analysis that has already run; Commodore disks
    /// are handed to OfCommodore before anything else is read.
    /// </summary>
    public static Evaluation Of(DiskAnalysis a)
    {
        if (a.Disk.IsCommodore) return OfCommodore(a);
        var disk = a.Disk;
        DiskVolume? volume = a.Volume;
        // The Amiga volume is used only when it carries a DOS file system, and FAT only when a
        // file system was found; every file-system check below is skipped when its variable is
        // null.
        AmigaVolume? amiga = a.Amiga is { IsDos: true } ? a.Amiga : null;
        FatVolume? fat = volume is FatVolume { HasFileSystem: true } f ? f : null;
        var g = disk.Geometry;
        var working = new List<Check>();

        // Tracks with a named layout of their own are left out of the sector count, so their
        // sectors are not reported as unreadable.
        var named = a.NamedTracks.ToHashSet();
        bool onDisk(SectorRead s)
        {
            var (cyl, head, _) = g.Position(s.Block);
            return !named.Contains((cyl, head));
        }
        // Gives the first block of a track, or null when the geometry does not hold that cylinder
        // and head, so such a check carries no block to jump to.
        int? blockOf((int c, int h) t) => g.Holds(t.c, t.h) ? g.Block(t.c, t.h, 0) : null;
        // bad holds every sector that lies outside the named tracks, readable or not; the failure
        // states are filtered from it on the next line.
        var bad = disk.Sectors.Where(onDisk).ToList();
        var failed = bad.Where(s => s.State is SectorState.HeaderChecksum or SectorState.DataChecksum
            or SectorState.Missing or SectorState.NoSync or SectorState.DataMissing or SectorState.IdMismatch or SectorState.RecordedError).ToList();
        // Counts distinct tracks rather than sectors, so three failed sectors on one track and one
        // on another give 2.
        int badTracks = failed.Select(s => g.TrackOf(s.Block)).Distinct().Count();

        // Whether anything was attempted at all is what separates "all readable"
        // from "we never looked": a virgin Disk carries no read results and must
        // read Unknown, not Pass.
        if (disk.HasReadResults)
        {
            // The Pass text counts every sector outside the named tracks. The Fail check points at
            // the first failed sector.
            working.Add(failed.Count > 0
                ? new("Reads", CheckResult.Fail, $"{failed.Count:N0} sectors on {badTracks} tracks unreadable", failed[0].Block)
                : new("Reads", CheckResult.Pass, $"all {bad.Count:N0} sectors"));
        }
        else
        {
            working.Add(new Check("Reads", CheckResult.Unknown, "–"));
        }

        // Walks cylinders 0 to 82 on both heads, 166 track positions in all, and keeps those for
        // which Layout returns a format; with no tracks in the image the check is left out
        // entirely.
        var layouts = disk.Tracks.Count > 0
            ? (from t in Enumerable.Range(0, 83).SelectMany(c => new[] { (c, 0), (c, 1) })
               select (t, fmt: a.Layout(t.Item1, t.Item2))).Where(x => x.fmt is not null).ToList()
            : null;
        if (layouts is not null)
        {
            var odd = layouts.Where(x => !x.fmt!.Complete).ToList();
            // Groups the layouts by description into text such as "A 3, B 2", giving each kind and
            // how many tracks it occupies.
            var names = string.Join(", ", layouts.GroupBy(x => TrackTypes.Description(x.fmt!.Id))
                .Select(grp => $"{grp.Key} {grp.Count()}"));
            // A partly read layout makes this a Fail pointing at the first such track; otherwise
            // it passes and points at the first layout found.
            working.Add(layouts.Count > 0
                ? odd.Count > 0
                    ? new("Other layouts", CheckResult.Fail, $"{layouts.Count} tracks: {names} · {odd.Count} read partly", blockOf(odd[0].t))
                    : new("Other layouts", CheckResult.Pass, $"{layouts.Count} tracks: {names}", blockOf(layouts[0].t))
                : new("Other layouts", CheckResult.Pass, "none"));
        }

        // A sector counts as unstable when any of its reads differs byte for byte from its first
        // read; a single read can never qualify.
        var repeated = disk.Sectors.Where(s => s.Reads.Count > 1 && s.Reads.Any(r => !r.AsSpan().SequenceEqual(s.Reads[0]))).ToList();
        // This is judged only when more than one read per track was taken. It is a Warn, so
        // differing reads alone never cost the Working verdict.
        working.Add(disk.HasReadResults && disk.ReadsPerTrack > 1
            ? repeated.Count > 0
                ? new Check("Same every read", CheckResult.Warn,
                    $"{repeated.Count} sectors on {repeated.Select(s => g.TrackOf(s.Block)).Distinct().Count()} tracks differ", repeated[0].Block)
                : new Check("Same every read", CheckResult.Pass, "yes")
            : new Check("Same every read", CheckResult.Unknown, "–"));

        if (amiga is not null)
        {
            // A wrong bootblock checksum is a Warn, not a Fail, so a disk that cannot boot can
            // still count as working.
            working.Add(new Check("Bootblock checksum",
                amiga.BootChecksumOk ? CheckResult.Pass : CheckResult.Warn,
                amiga.BootChecksumOk ? "right" : "wrong: does not boot", 0));

            // Only blocks present both in the volume and in the sector list are tested, and only
            // those whose ChecksumOk equals false are counted.
            var wrong = Enumerable.Range(0, Math.Min(volume.Blocks.Length, disk.Sectors.Count))
                .Where(b => volume.Blocks[b].ChecksumOk == false).ToList();
            working.Add(wrong.Count > 0
                ? new Check("Block checksums", CheckResult.Fail, $"{wrong.Count} wrong", wrong[0])
                : new Check("Block checksums", CheckResult.Pass, "all right"));
        }

        if (fat is not null)
        {
            var boot = fat.Boot;
            // An Atari ST boot sector always passes, bootable or not. A PC boot sector without the
            // 55 AA mark reads Unknown rather than Fail.
            working.Add(fat.IsAtari
                ? new Check("Boot sector", CheckResult.Pass, boot.AtariBootable ? "Atari ST, bootable" : "Atari ST, not bootable", 0)
                : boot.HasBootMark
                    ? new Check("Boot sector", CheckResult.Pass, "55 AA mark", 0)
                    : new Check("Boot sector", CheckResult.Unknown, "no 55 AA mark", 0));
        }

        if (amiga is not null || fat is not null)
        {
            // Only file entries that carry problems count; the text names the first three paths
            // and the check points at the first header block.
            var damaged = volume.AllEntries.Where(e => e.Type == EntryType.File && e.Problems.Count > 0).ToList();
            working.Add(damaged.Count > 0
                ? new Check("Files", CheckResult.Fail, $"{damaged.Count} damaged: {string.Join(", ", damaged.Take(3).Select(e => e.Path))}", damaged[0].HeaderBlock)
                : new Check("Files", CheckResult.Pass, $"all {volume.FileCount} whole"));
        }

        // Warn and Unknown leave the disk working; only a Fail in any working check turns it off.
        bool working_ok = working.All(c => c.Result != CheckResult.Fail);

        // ---- The image ransacked: what signs point past mastering ----
        var sign = new List<Check>();
        // The first bootblock match flagged as a virus, or null when none is.
        var signs = a.Bootblock.FirstOrDefault(s => s.IsVirus);
        // An empty bootblock result means no scan was run, which reads Unknown; its label turns to
        // "Boot sector" on FAT disks.
        sign.Add(a.Bootblock.Count == 0
            ? new Check(fat is null ? "Bootblock" : "Boot sector", CheckResult.Unknown, "not checked")
            : signs is not null
                ? new Check("Bootblock", CheckResult.Fail, $"virus: {signs.Name}", 0)
                : new Check("Bootblock", CheckResult.Pass, "no virus"));

        // Files that have at least one source were actually scanned. When none were and the volume
        // claims files, the result is Unknown rather than Pass.
        int checked_files = a.Files.Values.Count(f => f.Sources.Count > 0);
        var infected = a.Files.Values.Where(f => f.IsVirus).ToList();
        sign.Add(checked_files > 0 || volume.FileCount <= 0
            ? infected.Count > 0
                ? new Check("Files", CheckResult.Fail, $"{infected.Count} infected", infected[0].Entry.HeaderBlock)
                : new Check("Files", CheckResult.Pass, "none infected")
            : new Check("Files", CheckResult.Unknown, "not checked"));

        // Added only when a sector virus was found; it points at the block of the first entry.
        if (a.SectorViruses.Count > 0)
            sign.Add(new Check("Sectors", CheckResult.Fail,
                $"{a.SectorViruses.Count} changed by a virus", a.SectorViruses.Keys.First()));

        if (amiga is not null)
        {
            var late = amiga.EntriesAfterLastChange.ToList();
            sign.Add(late.Count > 0
                ? new Check("Dates", CheckResult.Fail, $"{late.Count} after the last change", late[0].HeaderBlock)
                : new Check("Dates", CheckResult.Pass, "none after the last change"));
            // Without a valid root block the bitmap flag cannot be judged. A cleared flag is a
            // Fail pointing at the root block.
            sign.Add(!amiga.RootValid
                ? new Check("Bitmap", CheckResult.Unknown, "no root block")
                : amiga.BitmapValidFlag
                    ? new Check("Bitmap", CheckResult.Pass, "valid")
                    : new Check("Bitmap", CheckResult.Fail, "not validated after a write", amiga.RootBlock));
        }

        if (fat is not null)
        {
            // FAT stores no date for the volume, so the newest file date is shown for reference
            // only and stays Unknown.
            var newest = fat.AllEntries.Where(e => e.Date is not null).MaxBy(e => e.Date);
            sign.Add(new Check("Dates", CheckResult.Unknown,
                newest is not null
                    ? $"newest {newest.Date:yyyy-MM-dd HH:mm} ({newest.Path}); FAT keeps no date of the last change"
                    : "none",
                newest?.HeaderBlock));

            // Either differing entries or copies that differ past the last entry give a Warn. The
            // block is the first sector after the first FAT, where the second copy begins: with
            // the first FAT at 1 and 9 sectors per FAT, that is block 10.
            sign.Add(fat.FatDifferences.Count != 0 || !fat.FatCopiesSame
                ? new Check("FAT copies", CheckResult.Warn,
                    fat.FatDifferences.Count > 0
                        ? $"differ in {fat.FatDifferences.Count} entries"
                        : "differ past the last entry",
                    fat.Boot.FirstFatSector + fat.Boot.SectorsPerFat)
                : new Check("FAT copies", CheckResult.Pass,
                    fat.Fats.Count == 1 ? "one copy" : "the same"));
        }

        var w = a.Writes;
        // Track numbers here encode cylinder as t / 2 and head as t % 2, so 37 shows as "18.1". At
        // most six are listed, with an ellipsis after. Scattered writes fail outright with the
        // full count.
        sign.Add(w is null
            ? new Check("Track writes", CheckResult.Unknown, "–")
            : !w.Scattered
                ? w.Separate.Count > 0
                    ? new Check("Track writes", CheckResult.Fail,
                        $"{w.Separate.Count} written again: {string.Join(", ", w.Separate.Take(6).Select(t => $"{t / 2}.{t % 2}"))}{(w.Separate.Count > 6 ? " …" : "")}",
                        disk.Geometry.Block(w.Separate[0] / 2, w.Separate[0] % 2, 0))
                    : new Check("Track writes", CheckResult.Pass, $"all {w.Measured} in one pass")
                : new Check("Track writes", CheckResult.Fail,
                    $"{w.Separate.Count} of {w.Measured} tracks written on their own: written track by track, as a copier writes",
                    disk.Geometry.Block(w.Separate[0] / 2, w.Separate[0] % 2, 0)));

        if (amiga is not null || fat is not null)
        {
            var deleted = volume.DeletedFiles;
            sign.Add(deleted.Count > 0
                ? new Check("Deleted files", CheckResult.Warn, $"{deleted.Count}", deleted[0].HeaderBlock)
                : new Check("Deleted files", CheckResult.Pass, "none"));

            // Orphans are listed once so the count and the first block come from the same
            // enumeration.
            var orphans = volume.OrphanBlocks.ToList();
            sign.Add(orphans.Count > 0
                ? new Check("Unowned blocks", CheckResult.Warn,
                    $"{orphans.Count} used, owned by nothing", orphans[0])
                : new Check("Unowned blocks", CheckResult.Pass, "none"));
        }

        if (amiga is not null)
        {
            // Matched on problem text: only entries whose problems contain one of these exact
            // phrases are counted.
            var moved = volume.AllEntries.Where(e => e.Problems.Any(p =>
                p.Contains("not the header the data was written with") ||
                p.Contains("not as AmigaDOS writes it"))).ToList();
            sign.Add(moved.Count > 0
                ? new Check("File layout", CheckResult.Warn, $"{moved.Count} files not as AmigaDOS writes them", moved[0].HeaderBlock)
                : new Check("File layout", CheckResult.Pass, "as AmigaDOS writes"));
        }

        // Unknown checks play no part, so a list with no Fail or Warn reads Pass even when nothing
        // could be checked.
        CheckResult changed =
            sign.Any(c => c.Result == CheckResult.Fail) ? CheckResult.Fail
            : sign.Any(c => c.Result == CheckResult.Warn) ? CheckResult.Warn
            : CheckResult.Pass;

        // Working can be false with no failed sectors, for example from damaged files, partly read
        // layouts or bad block checksums; the text then reads just "No".
        return new Evaluation
        {
            Working = working_ok,
            WorkingText = working_ok ? (disk.HasReadResults ? "Yes" : "Yes, as far as the image shows") : failed.Count > 0 ? $"No · {badTracks} tracks, {failed.Count} sectors" : "No",
            WorkingChecks = working,
            Changed = changed,
            ChangedText = changed switch { CheckResult.Fail => "Changed after mastering", CheckResult.Warn => "Signs of change", CheckResult.Pass => "No change found", _ => "–" },
            ChangeChecks = sign,
        };
    }

    // ---------------------------------------------------------------- Commodore

    /// <summary>
    /// The same question on a CBM disk: does the file system hold together,
    /// and is there a sign that it was changed after it was written.
    /// </summary>
    private static Evaluation OfCommodore(DiskAnalysis a)
    {
        var disk = a.Disk;
        var g = disk.Geometry;
        var working = new List<Check>();

        // Every sector whose state is none of Good, Unchecked, Unstable or NotInImage is counted here.
        var bad = disk.Sectors.Where(s => s.State is not (SectorState.Good or SectorState.Unchecked or SectorState.Unstable or SectorState.NotInImage)).ToList();
        // Counted like the other path: distinct tracks among the bad sectors.
        int badTracks = bad.Select(s => g.TrackOf(s.Block)).Distinct().Count();
        // An image that records a DOS error carries them whether or not the
        // sector itself came back bad, so that is what is measured here and
        // not disk.HasReadResults alone - a .d64 with no error overlay says
        // nothing about the reads, and reporting "not checked" there would
        // throw away what the file system already told us below.
        bool measured = disk.HasReadResults || disk.Sectors.Any(s => s.DosError is not null);
        // The failure text adds a breakdown of the recorded DOS errors, grouped by code in
        // ascending order, such as "3 × DOS error 23, 1 × DOS error 27". It is left off when no
        // bad sector carries an error code.
        working.Add(measured
            ? bad.Count > 0
                ? new Check("Reads", CheckResult.Fail,
                    $"{bad.Count:N0} sectors on {badTracks} tracks {(disk.HasReadResults ? "unreadable" : "with an error recorded")}" +
                    (string.Join(", ", bad.Where(s => s.DosError is not null).GroupBy(s => s.DosError!.Value)
                        .OrderBy(x => x.Key).Select(x => $"{x.Count()} × DOS error {x.Key}")) is { Length: > 0 } detail ? $": {detail}" : ""),
                    bad[0].Block)
                : new Check("Reads", CheckResult.Pass,
                    disk.HasReadResults ? $"all {disk.Sectors.Count:N0} sectors" : $"no error recorded for any of {disk.Sectors.Count:N0} sectors")
            : new Check("Reads", CheckResult.Unknown, "–"));

        // Same stability test as the other path: any read that differs from the first read marks
        // the sector.
        var repeated = disk.Sectors.Where(s => s.Reads.Count > 1 && s.Reads.Any(r => !r.AsSpan().SequenceEqual(s.Reads[0]))).ToList();
        working.Add(disk.HasReadResults && disk.ReadsPerTrack > 1
            ? repeated.Count > 0
                ? new Check("Same every read", CheckResult.Warn,
                    $"{repeated.Count} sectors on {repeated.Select(s => g.TrackOf(s.Block)).Distinct().Count()} tracks differ", repeated[0].Block)
                : new Check("Same every read", CheckResult.Pass, "yes")
            : new Check("Same every read", CheckResult.Unknown, "–"));

        // Every entry with a problem counts, not only files, and names are shown quoted as they
        // appear in the directory.
        if (a.Volume is CbmVolume cbm && cbm.HasFileSystem)
        {
            var damaged = cbm.AllEntries.Where(e => e.Problems.Count > 0).ToList();
            working.Add(damaged.Count > 0
                ? new Check("Files", CheckResult.Fail, $"{damaged.Count} damaged: {string.Join(", ", damaged.Take(3).Select(e => $"\"{e.Shown}\""))}", damaged[0].HeaderBlock)
                : new Check("Files", CheckResult.Pass, $"all {cbm.FileCount} whole"));
        }

        // As above, only a Fail among the working checks clears Working.
        bool working_ok = working.All(c => c.Result != CheckResult.Fail);

        // ---- The image ransacked: what signs point past mastering ----
        var sign = new List<Check>(a.Volume is CbmVolume v && v.HasFileSystem
            ? BamChecks(v, disk)
            : [new Check("Directory", CheckResult.Unknown, (a.Volume as CbmVolume)?.FileSystemName ?? "–")]);

        // Write timing is never measured for Commodore images, so this check is always Unknown.
        sign.Add(new Check("Track writes", CheckResult.Unknown, "–"));

        // The Disk ID check is shown but kept out of the verdict, so an ID mismatch alone never
        // marks the disk as changed.
        var known = sign.Where(c => c.Name != "Disk ID").ToList();
        // Unlike the other path, this one falls to Unknown when no check passed, warned or failed.
        // It happens when only the Directory and Track writes checks stand.
        CheckResult changed = known.Any(c => c.Result == CheckResult.Fail) ? CheckResult.Fail
            : known.Any(c => c.Result == CheckResult.Warn) ? CheckResult.Warn
            : known.Any(c => c.Result == CheckResult.Pass) ? CheckResult.Pass
            : CheckResult.Unknown;

        return new Evaluation
        {
            Working = working_ok,
            WorkingText = working_ok ? (disk.HasReadResults ? "Yes" : "Yes, as far as the image shows") : bad.Count > 0 ? $"No · {badTracks} tracks, {bad.Count} sectors" : "No",
            WorkingChecks = working,
            Changed = changed,
            ChangedText = changed switch { CheckResult.Fail => "Changed after mastering", CheckResult.Warn => "Signs of change", CheckResult.Pass => "No change found", _ => "–" },
            ChangeChecks = sign,
        };

        // Builds the change checks for a CBM volume whose file system was found, in a fixed order:
        // BAM, Disk ID, deleted, splat files, layout, then GEOS dates.
        static IEnumerable<Check> BamChecks(CbmVolume v, DiskImage disk)
        {
            var bam = new List<Check>();
            // Any sector in use but marked free, any sector marked used that no file owns, or any
            // track whose free count is off makes a Warn. The parts present are joined with " · ",
            // and null parts are dropped by OfType: two sectors marked free plus one bad count
            // read "2 sectors in use marked free · free count wrong on 1 track". The block points
            // at the first sector marked free, else the first orphan, else the header.
            int marked = v.UsedMarkedFree.Count + v.OrphanBlocks.Count();
            bam.Add(v.BamReadable
                ? marked > 0 || v.CountMismatches.Count > 0
                    ? new Check("BAM", CheckResult.Warn,
                        string.Join(" · ", new[] { v.UsedMarkedFree.Count > 0 ? $"{v.UsedMarkedFree.Count} sector{(v.UsedMarkedFree.Count == 1 ? "" : "s")} in use marked free" : null,
                            v.OrphanBlocks.Any() ? $"{v.OrphanBlocks.Count()} marked used, owned by nothing" : null,
                            v.CountMismatches.Count > 0 ? $"free count wrong on {v.CountMismatches.Count} track{(v.CountMismatches.Count == 1 ? "" : "s")}" : null }.OfType<string>()),
                        v.UsedMarkedFree.Count > 0 ? v.UsedMarkedFree[0] : v.OrphanBlocks.Any() ? v.OrphanBlocks.First() : v.HeaderBlock)
                    : new Check("BAM", CheckResult.Pass, "agrees with the files")
                : new Check("BAM", CheckResult.Unknown, "does not read", v.BamBlocks.Prepend(v.HeaderBlock).First(b => !v.Readable(b))));

            // A 1541 keeps one ID, in the BAM at 18/0; the 1581 keeps it in
            // the header sector and its BAM has no room for it. Either is the
            // disk's own claim on what it is, and it has to agree with the
            // sector headers the same way.
            var label = v.Drive == CommodoreDrive.C1581 ? "the header" : "the BAM";
            // The ID is compared only when the header reads, the image gives an ID from the sector
            // headers, and DiskIdInBam is false. The two IDs are compared byte for byte.
            bam.Add(v.HeaderReadable && disk.DiskId is { } diskId && !disk.DiskIdInBam
                ? !v.IdBytes.AsSpan().SequenceEqual(diskId)
                    ? new Check("Disk ID", CheckResult.Warn,
                        $"{v.ScreenIdText} in {label}, {Cbm1541.ScreenIdText(diskId)} in the sector headers", v.HeaderBlock)
                    : new Check("Disk ID", CheckResult.Pass,
                        $"{v.ScreenIdText}, the same in {label} and the sector headers")
                : new Check("Disk ID", CheckResult.Unknown, "–"));

            // Scratched entries give a Warn pointing at the first of them.
            bam.Add(v.DeletedFiles.Count > 0
                ? new Check("Deleted files", CheckResult.Warn, $"{v.DeletedFiles.Count} scratched", v.DeletedFiles[0].HeaderBlock)
                : new Check("Deleted files", CheckResult.Pass, "none"));

            // An entry counts only when FileOf returns a file whose Closed is false; entries for
            // which it returns null are not counted.
            var never = v.AllEntries.Where(e => v.FileOf(e) is { Closed: false }).ToList();
            bam.Add(never.Count > 0
                ? new Check("Splat files", CheckResult.Warn,
                    $"{never.Count} never closed: {string.Join(", ", never.Take(3).Select(e => $"\"{e.Shown}\""))}", never[0].HeaderBlock)
                : new Check("Splat files", CheckResult.Pass, "none"));

            // LayoutBreak returns null for a file laid out as CBM DOS would; otherwise its second
            // item is the block the check points at.
            var stray = v.AllEntries.Where(e => v.LayoutBreak(e) is not null).ToList();
            bam.Add(stray.Count > 0
                ? new Check("File layout", CheckResult.Warn,
                    $"{stray.Count} file{(stray.Count == 1 ? "" : "s")} not as CBM DOS lays them", v.LayoutBreak(stray[0])!.Value.Item2)
                : new Check("File layout", CheckResult.Pass, "as CBM DOS lays files"));

            // Only where the disk carries a date at all: GEOS keeps one per
            // file, and the newest of those is the last time the disk is
            // believed to have been written.
            if (v.IsGeos)
            {
                // The newest GEOS date is informational and Unknown, so it never moves the
                // verdict.
                var last = v.AllEntries.Where(e => e.Date is not null).MaxBy(e => e.Date);
                bam.Add(new Check("Dates", CheckResult.Unknown,
                    last is not null
                        ? $"newest {last.Date:yyyy-MM-dd HH:mm} (\"{last.Shown}\"); the disk keeps no date of its last change"
                        : "none", last?.HeaderBlock));
            }

            // The list is returned in full; the caller adds Track writes after it.
            return bam;
        }
    }
}
