/*
 * Gathers everything known about one disk image for the report: picks a volume reader, runs the
 * virus sources over the bootblock, sectors and files, runs the bootblock, matches the DAT files
 * and fills the track grids. Run is the only way in, and its order matters. CheckViruses fills
 * Bootblock and SectorViruses, which MarkTracks reads. Writes must be set before MarkTracks builds
 * WriteMarks from it. Evaluation.Of comes last, so it sees the finished analysis. Progress is
 * reported at 5, then 10–50 over the sectors, 50–100 over the files, then 88, 92 and 100.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DiskAnalyzer.Amiga.FileSystem;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Disks.Flux;
using DiskAnalyzer.Disks.Tracks;
using DiskAnalyzer.Fat;
using DiskAnalyzer.KnownDumps;
using DiskAnalyzer.Viruses.Bootblocks;
using DiskAnalyzer.Viruses.Xfd;
using DiskAnalyzer.Viruses.Xvs;
using DiskAnalyzer.Volumes;
using Serilog;

namespace DiskAnalyzer.Analysis;

/// <summary>Everything found out about one disk, for the report and the file list.</summary>
public sealed class DiskAnalysis
{
    /// <summary>The grid is always 83 tracks by 2 sides, however small the disk.</summary>
    public const int GridCylinders = 83;

    /// <summary>
    /// Private, so every instance comes from Run and the volume is read before any other step.
    /// </summary>
    private DiskAnalysis(DiskImage disk, DiskVolume volume) { Disk = disk; Volume = volume; }

    /// <summary>Run everything.</summary>
    /// <param name="progress">0 – 100 percent and what is being done.</param>
    public static DiskAnalysis Run(DiskImage disk, VirusChecker viruses, DatLibrary dats,
                                   IProgress<(string Stage, double Percent)> progress,
                                   CancellationToken cancel)
    {
        progress?.Report(("Reading the filesystem", 5));
        // The volume is read first because Amiga, and so every later Amiga-only step, depends on
        // it.
        var analysis = new DiskAnalysis(disk, ReadVolume(disk));
        cancel.ThrowIfCancellationRequested();

        analysis.CheckViruses(viruses, progress, cancel);
        analysis.RunBootblock(progress);
        cancel.ThrowIfCancellationRequested();

        analysis.MatchDats(dats, progress, cancel);
        // Set before MarkTracks, which builds WriteMarks only when this is not null.
        analysis.Writes = WriteSignature.Of(disk);

        analysis.MarkTracks();
        analysis.Evaluation = Evaluation.Of(analysis);
        progress?.Report(("Done", 100));
        return analysis;
    }

    // --- The volume -------------------------------------------------------

    public DiskImage Disk { get; }
    public DiskVolume Volume { get; }
	/// <summary>
	/// Null for Commodore and FAT volumes, which makes the virus check and the bootblock run skip
	/// those disks.
	/// </summary>
	public AmigaVolume? Amiga => Volume as AmigaVolume;

    public Evaluation? Evaluation { get; private set; }

    /// <summary>
    /// Local time, taken when Run constructs the object.
    /// </summary>
    public DateTime AnalysedAt { get; } = DateTime.Now;

    private static DiskVolume ReadVolume(DiskImage disk)
    {
        // Commodore is tested first. FAT is chosen only for a floppy with at least one sector
        // whose block 0 does not begin with the bytes "DOS" and which FatVolume.IsFat accepts;
        // every other disk falls back to AmigaDOS. The sector count check keeps Block(0) from
        // being read on an empty image.
        if (disk.IsCommodore) return CbmVolume.Analyse(disk);
        if (!disk.IsHardDisk && disk.Sectors.Count > 0 && !disk.Block(0).StartsWith("DOS"u8) && FatVolume.IsFat(disk))
            return FatVolume.Analyse(disk);
        return AmigaVolume.Analyse(disk);
    }

    /// <summary>What the bootblock does, when it was run. null on hard disks and disks without an Amiga filesystem.</summary>
    public BootBehaviour? Behaviour { get; private set; }

    private void RunBootblock(IProgress<(string Stage, double Percent)>? progress)
    {
        // The first 1024 bytes of the ADF are handed over as the bootblock, so images with fewer
        // than two sectors are skipped along with hard disks and non-Amiga volumes.
        if (Amiga is null || Disk.IsHardDisk || Disk.Sectors.Count < 2) return;
        progress?.Report(("Running the bootblock", 88));
        var adf = Disk.ToAdf();
        try
        {
            // The last argument is the number of tracks, cylinders times heads: 80 cylinders by 2
            // heads gives 160.
            Behaviour = BootBehaviour.Of(adf[..1024], adf, Disk.Geometry.Cylinders * Disk.Geometry.Heads);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Error(e, "The bootblock of {Path} could not be run", Disk.Path);
            Behaviour = BootBehaviour.Failed(e.Message);
        }
    }

    // --- Virus checks -------------------------------------------------------

    /// <summary>
    /// Everything our databases say about the whole bootblock: xvs, ABR and ADF-Workshop.
    /// One line per source told as having something to say, virus or not,
    /// so bootblocks in the database but clean are visible.
    /// </summary>
    public IReadOnlyList<SourceVerdict> Bootblock { get; private set; } = [];
    /// <summary>
    /// True as soon as any one source calls the bootblock a virus.
    /// </summary>
    public bool BootblockIsVirus => Bootblock.Any(v => v.IsVirus);

    /// <summary>What the virus sources say about each file, keyed the same way as Volume.AllEntries.</summary>
    public Dictionary<DiskEntry, FileVerdict> Files { get; } = new();

    /// <summary>The sectors xvs reports as infected, and what it names each.</summary>
    public Dictionary<int, string> SectorViruses { get; } = new();

    public int InfectedFiles => Files.Values.Count(f => f.IsVirus);

    private void CheckViruses(VirusChecker? viruses,
                              IProgress<(string Stage, double Percent)>? progress,
                              CancellationToken cancel)
    {
		// A non-Amiga volume leaves Bootblock, Files and SectorViruses empty, with one note for
		// the grid.
		if (Amiga is null) { Unchecked.Add("not checked: the virus sources are for Amiga disks"); return; }
        var xvs = viruses?.Xvs;
        var db = viruses?.AdfWorkshop;
        var xfd = viruses?.Xfd;
        // Each missing source leaves a note; "not chosen" is used when no checker was passed at
        // all. The xfd note is only added when a checker was passed.
        if (xvs is null) Unchecked.Add("xvs.library: " + (viruses?.XvsStatus ?? "not chosen"));
        if (db is null) Unchecked.Add("ADF-Workshop: " + (viruses?.AdfWorkshopStatus ?? "not chosen"));
        if (viruses is not null && xfd is null) Unchecked.Add("xfdmaster.library: " + viruses.XfdStatus);

        progress?.Report(("Checking the bootblock", 10));
        // Amiga is known not to be null here because of the early return above.
        var boot = Amiga!.Bootblock();
        var verdicts = new List<SourceVerdict>();

        if (xvs is not null)
        {
            var r = xvs.CheckBootblock(boot);
            verdicts.Add(new("xvs", r.Name, r.IsVirus, r.Type.ToString()));
        }
        var abr = db?.Abr;
        if (abr is not null)
        {
            var found = abr.Match(boot);
            // ABR always adds exactly one line. Several matches are joined with " · ", and the
            // line counts as a virus if any one match is.
            verdicts.Add(found.Count == 0
                ? new("ABR", "Not in the database", false, "")
                : new("ABR", string.Join(" · ", found.Select(e => e.Name)),
                      found.Any(e => e.IsVirus), string.Join(" · ", found.Select(e => e.Type))));
        }
        // ADF-Workshop adds a bootblock line only when its database has bootblock entries, so an
        // empty database says nothing rather than "Not in the database".
        if (db is not null && db.Bootblocks.Count > 0)
        {
            var found = db.MatchBootblock(boot);
            verdicts.Add(found.Count == 0
                ? new("ADF-Workshop", "Not in the database", false, "")
                : new("ADF-Workshop", string.Join(" · ", found.Select(x => x.Entry.Name)),
                      found.Any(x => x.Entry.IsVirus),
                      string.Join(" · ", found.Select(x => x.Entry.Category))));
        }
        // Assigned even when empty, which happens when neither source is available.
        Bootblock = verdicts;

        if (xvs is not null)
            for (int block = 0, total = Amiga.FileSystemBlocks; block < total; block++)
            {
                // Every 64th block (0, 64, 128 …) checks for cancellation and reports progress
                // from 10 to 50 percent. Block 880 of 1760, for example, reports 10 + 40 × 0.5 =
                // 30.
                if ((block & 63) == 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    progress?.Report(($"Checking sector {block:N0} of {total:N0}", 10 + 40.0 * block / total));
                }
                var r = xvs.CheckSector(Disk.Block(block).ToArray(), (uint)block);
                // Only infected blocks are kept, keyed by block number. Mark uses this to turn the
                // whole track holding such a block into 'V'.
                if (r.IsVirus) SectorViruses[block] = $"{r.Name} ({r.Type})";
            }

        // Each file, packers and all.
        var files = Volume.AllEntries.Where(e => e.Type == EntryType.File).ToList();
        // Files take progress from 50 to 100 percent: the third of four files (pos 2) reports 50 +
        // 50 × 2 / 4 = 75.
        for (int pos = 0; pos < files.Count; pos++)
        {
            cancel.ThrowIfCancellationRequested();
            var entry = files[pos];
            progress?.Report(("Checking " + entry.Path, 50 + 50.0 * pos / Math.Max(1, files.Count)));

            var data = Volume.ReadFile(entry);
            var sources = new List<SourceVerdict>();
            // The file's own bytes are checked with no "inside" label. Each part that xfd unpacks
            // is then checked again under its Inside label, so a virus hidden in a packed file is
            // attributed to the packed part.
            Add(data, null);

            XfdExpansion? unpacked = null;
            if (xfd is not null)
            {
                unpacked = xfd.Expand(data);
                foreach (var part in unpacked.Parts) Add(part.Data, part.Inside);
            }
            // The expansion is null when xfd is not available.
            Files[entry] = new(entry, sources, unpacked);

            // Shares sources, xvs and db with the loop body, so every verdict for one file lands
            // in the same list.
            void Add(byte[] bytes, string? inside)
            {
                if (xvs is not null)
                {
                    var r = xvs.CheckFile(bytes);
                    sources.Add(new("xvs", r.Name, r.IsVirus, r.Type.ToString(), inside));
                }
                if (db is not null && db.Files.Count > 0)
                    foreach (var m in db.MatchFile(bytes))
                        sources.Add(new("ADF-Workshop", m.Name, m.IsVirus, m.Category, inside));
            }
        }
    }

    /// <summary>The known copies the disk matches in the DAT files.</summary>
    public KnownDumps.DumpMatches? KnownDumps { get; private set; }

    /// <summary>Why the dats could not be used, when they could not.</summary>
    public string? KnownDumpsProblem { get; private set; }

    /// <summary>Work out whether the disk is known. Needs the literal bytes, not the structure.</summary>
    private void MatchDats(DatLibrary? dats, IProgress<(string Stage, double Percent)>? progress,
                            CancellationToken cancel)
    {
        // With no library, or an empty one, KnownDumps stays null and no problem is recorded. A
        // library that reports a problem stores that text instead of matching.
        if (dats is null) return;
        if (dats.Problem is { } problem) { KnownDumpsProblem = problem; return; }
        if (dats.Dats.Count == 0) return;
        progress?.Report(("Comparing with the DAT files", 92));
        // Matching works on the disk's whole-file and data checksums. Only read and format errors
        // are turned into a problem text; anything else propagates out of Run.
        try { KnownDumps = dats.Match(Disk.FileSums, Disk.DataSums, cancel); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or DatFormatException)
        {
            KnownDumpsProblem = "the DAT files could not be read: " + e.Message;
        }
    }

    // --- The drive's reading of the disk ---------------------------------

    /// <summary>The grid: every track of every disk, whatever it is.</summary>
    public TrackMark[,] Marks { get; } = new TrackMark[GridCylinders, 2];

    /// <summary>What to say next to the grid when a track is not checked.</summary>
    public List<string> Unchecked { get; } = [];

	/// <summary>A track in a complete format other than AmigaDOS, marked with the format's name.</summary>
	public TrackMark? Named(int cyl, int head)
	{
		// Only a complete, recognised format that is not AmigaDOS yields a mark; any other track
		// returns null, so callers can fall back with ??.
		var layout = Layout(cyl, head);
		if (layout is null || !layout.Complete || layout.OnAmigaDos) return null;
		return new TrackMark('N', TrackState.NonDos, layout.Name);
	}

	/// <summary>The track's own format, whatever it decoded to: Amiga, ISO, C64 or nothing at all.</summary>
	public TrackFormat? Layout(int cyl, int head)
	{
		var track = Disk.Track(cyl, head);
		// Only the first decoded format is considered, and a track absent from the image gives
		// null.
		return track?.Formats.FirstOrDefault();
	}

	/// <summary>The tracks marked as being in a format other than AmigaDOS.</summary>
	public IEnumerable<(int Cyl, int Head)> NamedTracks =>
		Enumerable.Range(0, GridCylinders).SelectMany(c => new[] { (c, 0), (c, 1) })
			.Where(t => Marks[t.Item1, t.Item2].State == TrackState.NonDos);

	private TrackMark CbmMark(int cyl, int head)
	{
		var unseen = new TrackMark('-', TrackState.NotInImage, "Not in the image");
		// For a 1541 image, cylinders 42 and up count as outside the image; other drives use the
		// geometry's cylinder count.
		if (cyl >= (Disk.Commodore == CommodoreDrive.C1541 ? 42 : Disk.Geometry.Cylinders)) return unseen;
		// Side 1, and side-0 cylinders that the geometry does not cover, are judged from the raw
		// read. Any sector hits list the track numbers those sectors claim. Otherwise side 0 gets
		// a '2' that tells "no sync" from "no sector", and side 1 is left blank.
		if (head == 1 || !Disk.Geometry.Holds(cyl, 0))
		{
			var track = Disk.Track(cyl, head);
			if (track is null) return unseen;
			var found = track.Hits.Where(TrackRead.IsSector).Select(h => h.Track).Distinct().Order().ToList();
			if (found.Count > 0)
				return new TrackMark('S', TrackState.NonDos, "Sectors of track " + string.Join(", ", found));
			return head != 1
				? track.Syncs != 0 ? new TrackMark('2', TrackState.Error, "No sector found")
				                   : new TrackMark('2', TrackState.Error, "No sync found")
				: new TrackMark(' ', TrackState.NotRecorded, "Nothing found");
		}
		// A side-B image without a read of this cylinder's side 0 treats the track as not in the
		// image.
		if (Disk.IsSideB && Disk.Track(cyl, 0) is null) return unseen;
		var sectors = Enumerable.Range(0, Disk.Geometry.Sectors(cyl, 0))
			.Select(s => Disk.Sectors[Disk.Geometry.Block(cyl, 0, s)]).ToList();
		var states = sectors.Select(s => s.State).ToList();
		// The checks run in order and the first match wins. A track with both a header and a data
		// checksum fault therefore shows '4' with DOS error 27; NoSync gives 21, and all sectors
		// missing gives 20.
		if (states.Contains(SectorState.NoSync) || states.All(s => s == SectorState.Missing))
			return new TrackMark('2', TrackState.Error,
				(states.Contains(SectorState.NoSync) ? "No sync found" : "No sector found") + " · DOS error " +
				(states.Contains(SectorState.NoSync) ? 21 : 20));
		if (states.Contains(SectorState.Missing)) return new TrackMark('1', TrackState.Error, "Wrong number of sectors · DOS error 20");
		if (states.Contains(SectorState.HeaderChecksum)) return new TrackMark('4', TrackState.Error, "Header checksum · DOS error 27");
		if (states.Contains(SectorState.DataMissing)) return new TrackMark('D', TrackState.Error, "Data block missing · DOS error 22");
		if (states.Contains(SectorState.DataChecksum)) return new TrackMark('6', TrackState.Error, "Data checksum · DOS error 23");
		if (states.Contains(SectorState.IdMismatch)) return new TrackMark('I', TrackState.Error, "Disk ID differs · DOS error 29");
		// Errors stored in the image are listed once each: as DOS error text when a code is known,
		// otherwise as the raw error byte in hex.
		if (states.Contains(SectorState.RecordedError))
			return new TrackMark('E', TrackState.Error, "Error the image records: " + string.Join(", ",
				sectors.Where(s => s.State == SectorState.RecordedError)
					.Select(s => s.DosError is { } e ? $"DOS error {e}, {Cbm1541.ErrorText(e)}" : $"error byte {s.ErrorByte:X2}").Distinct()));
		return states.Contains(SectorState.Unstable)
			? new TrackMark('U', TrackState.Unstable, "Differs between reads")
			: new TrackMark('0', TrackState.Good, "Track good");
	}

	private TrackMark Mark(int cyl, int head, DiskGeometry g, bool bootVirus)
	{
		// Hard disks get a blank mark on every cell of the grid.
		if (Disk.IsHardDisk) return new TrackMark(' ', TrackState.NotRecorded, "–");
		// Outside the geometry, a track is "not in the image" unless a read exists that has no
		// sectors. In that case it is named by its format, or marked '2'.
		if (!g.Holds(cyl, head))
		{
			var track = Disk.Track(cyl, head);
			if (track is null || track.HasSectors) return new TrackMark('-', TrackState.NotInImage, "Not in the image");
			var track0 = Named(cyl, head);
			return track0 ?? new TrackMark('2', TrackState.Error, "No sync found");
		}
		var blocks = Enumerable.Range(0, g.Sectors(cyl, head)).Select(s => g.Block(cyl, head, s)).ToList();
		// && binds tighter than ||, so a bootblock virus marks only cylinder 0 side 0, while an
		// infected sector marks whichever track holds it. A virus outranks every read fault.
		if (bootVirus && cyl == 0 && head == 0 || blocks.Any(SectorViruses.ContainsKey))
			return new TrackMark('V', TrackState.Virus, "Virus");
		// A DMS archive keeps no reads, but does leave cylinders out and check what it unpacks.
		if (blocks.All(b => Disk.Sectors[b].State == SectorState.NotInImage)) return new TrackMark('-', TrackState.NotInImage, "Not in the image");
		// Without read results, a data checksum is the only read fault the image can report.
		if (!Disk.HasReadResults && blocks.Any(b => Disk.Sectors[b].State == SectorState.DataChecksum)) return new TrackMark('6', TrackState.Error, "Data checksum");

		if (Disk.HasReadResults)
		{
			var states = blocks.Select(b => Disk.Sectors[b].State).ToList();
			// When sectors are missing or unsynced and the track decodes as a complete other
			// format, that format explains the gap and is shown instead of an error.
			if (states.Any(s => s is SectorState.NoSync or SectorState.Missing or SectorState.DataMissing) &&
				Named(cyl, head) is { } trackFault) return trackFault;
			if (states.All(s => s == SectorState.Missing)) return new TrackMark('2', TrackState.Error, "No sync found");
			if (states.Any(s => s == SectorState.Missing)) return new TrackMark('1', TrackState.Error, "Wrong number of sectors");
			if (states.Any(s => s == SectorState.HeaderChecksum)) return new TrackMark('4', TrackState.Error, "Header checksum");
			if (states.Any(s => s == SectorState.DataChecksum)) return new TrackMark('6', TrackState.Error, "Data checksum");
			if (states.Any(s => s == SectorState.Unstable)) return new TrackMark('U', TrackState.Unstable, "Differs between reads");
		}
		// Only an explicit false counts; a block whose checksum was not judged does not mark the
		// track.
		if (blocks.Any(b => Volume.Blocks[b].ChecksumOk == false))
			return new TrackMark('C', TrackState.BlockChecksum, "AmigaDOS block checksum wrong");
		return new TrackMark('0', TrackState.Good, "Track good");
	}

	/// <summary>The rule behind <see cref="StabilityMarks"/>.</summary>
	private TrackMark Stability(int cyl, int head)
	{
		// Judges whether repeated reads of each sector agree, independently of the other grid.
		var track = Disk.Track(cyl, head);
		if (track is null) return new('-', TrackState.NotInImage, "Not in the image");
		// Commodore side 1, and cylinders outside the side-0 geometry, are not judged.
		if (Disk.IsCommodore && (head == 1 || !Disk.Geometry.Holds(cyl, 0)))
			return new(' ', TrackState.NotRecorded, "–");

		if (!track.HasSectors)
		{
			var fault = Named(cyl, head);
			return fault ?? new TrackMark('2', TrackState.Error, "No sync found");
		}
		var g = Disk.Geometry;
		if (g.Holds(cyl, head))
			for (int sector = 0; sector < g.Sectors(cyl, head); sector++)
			{
				var reads = Disk.Sectors[g.Block(cyl, head, sector)].Reads;
				// A sector needs at least two reads to be unstable, and it is unstable if any read
				// differs from the first. One such sector marks the whole track 'U'.
				if (reads.Count > 1 && reads.Any(r => !r.AsSpan().SequenceEqual(reads[0])))
					return new('U', TrackState.Unstable, "Differs between reads");
			}
		return new('0', TrackState.Good, "Track good");
	}

	/// <summary>
	/// Stays null when the image has no track reads.
	/// </summary>
	public TrackMark[,]? StabilityMarks { get; private set; }

	/// <summary>
	/// What the disk's write signature says about when each track was written.
	/// Null when the disk carries none.
	/// </summary>
	public WriteSignature? Writes { get; private set; }
	/// <summary>
	/// Stays null when Writes is null.
	/// </summary>
	public TrackMark[,]? WriteMarks { get; private set; }

	private void MarkTracks()
	{
		var g = Disk.Geometry;
		// Read once, since Any would otherwise be evaluated again for every track.
		var boot = BootblockIsVirus;
		for (int c = 0; c < GridCylinders; c++)
			for (int h = 0; h < 2; h++)
				Marks[c, h] = Disk.IsCommodore ? CbmMark(c, h) : Mark(c, h, g, boot);
		if (Writes is { } writes)
		{
			WriteMarks = new TrackMark[GridCylinders, 2];
			for (int c = 0; c < GridCylinders; c++)
				for (int h = 0; h < 2; h++)
				{
					// Tracks are numbered cylinder × 2 + head, so cylinder 40 side 1 is track 81.
					int n = c * 2 + h;
					WriteMarks[c, h] = Disk.Track(c, h) is null ? new('-', TrackState.NotInImage, "Not in the image")
						: writes.Deviation(n) is { } d
							? Math.Abs(d) <= 1 ? new('0', TrackState.Good, $"Written with the rest: {d:+0.00;-0.00} ms")
							                   : new('W', TrackState.Error, $"Written on its own: {d:+0.00;-0.00} ms from its side")
							: new(' ', TrackState.NotRecorded, "–");
				}
		}
		if (Disk.Tracks.Count == 0) return;            // No reads of the tracks: nothing to compare.
		StabilityMarks = new TrackMark[GridCylinders, 2];
		for (int c = 0; c < GridCylinders; c++)
			for (int h = 0; h < 2; h++)
				StabilityMarks[c, h] = Stability(c, h);
	}
}
