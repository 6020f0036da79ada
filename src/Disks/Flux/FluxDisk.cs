using System;
using System.Linq;
using DiskAnalyzer.Disks.Tracks;

namespace DiskAnalyzer.Disks.Flux;

/// <summary>
/// A disk that never went through an MFM decoder: what was read off it is a jumble of flux transitions that the
/// controller turned into cells. This decodes those back into sectors and builds an ordinary disk description from
/// them, the same one a regular disk gives, so everything after it is unchanged.
/// </summary>
public static class FluxDisk
{
	static public readonly System.Threading.AsyncLocal<System.Action<TrackRead, BitStream, System.Collections.Generic.IReadOnlyList<long>, bool>?> CellTap = new();

	public static bool SearchFormats { get; set; } = true;

	/// <summary>
	/// Tries Amiga at 2 µs, Amiga at 1 µs, IBM at 2 µs, then IBM at 1 µs, and the first layout that
	/// finds anything wins. Amiga needs only a sector header, but IBM also needs a confirmed data
	/// checksum. When nothing matches, it falls back to 2 µs Amiga with 11 sectors.
	/// </summary>
	public static (double cell, int spt, bool ibm) Density(FluxCapture first)
	{
		if(Decode(first, 2.0E-06, ibm: false).Any(TrackRead.IsSector)) return (2E-06, 11, false);

		if(Decode(first, 1.0E-06, ibm: false).Any(TrackRead.IsSector)) return (1E-06, 22, false);

		if(Decode(first, 2.0E-06, ibm: true).Any(static h => TrackRead.IsSector(h) && h.DataOk)) return (2E-06, 11, true);

		if(Decode(first, 1.0E-06, ibm: true).Any(static h => TrackRead.IsSector(h) && h.DataOk)) return (1E-06, 22, true);

		return (2E-06, 11, false);
	}

	static System.Collections.Generic.List<SectorHit> Decode(FluxCapture c, double cellSeconds, bool ibm)
	{
		// The cell length in samples is seconds times the sample clock. For example, 2 µs at a 24
		// MHz clock is 48 samples.
		var bits = BitStream.Decode(c.Flux, cellSeconds * c.SampleClock);

		return ibm
			? IbmMfm.FindSectors(bits, c.IndexTimes)
			: AmigaMfm.FindSectors(bits, c.IndexTimes);
	}

	/// <summary>
	/// Decodes one track's flux at the given cell size and reads its sectors, revolutions and formats.
	/// </summary>
	public static TrackRead ReadTrack(string source, byte[] sha256, int track, FluxCapture c, double cellSeconds, int spt, FormatSearch formats, bool ibm = false)
	{
		var bits = BitStream.Decode(c.Flux, cellSeconds * c.SampleClock);
		return TrackFromBits(source, sha256, track, bits, c.IndexTimes,
			c.IndexFlux, c.SampleClock, c.RevolutionSecondsByOwnClock,
			c.Problems, c.HardwareStatus, c.PositionErrors, spt, formats, ibm);
	}

	/// <summary>The decoding that ReadTrack does on a file, applied to a stream that did not come from one.</summary>
	public static TrackRead TrackFromBits(string source, byte[] sha256, int track,
		BitStream bits, System.Collections.Generic.IReadOnlyList<long> times, System.Collections.Generic.IReadOnlyList<int>? indexFlux,
		double sampleClock, System.Collections.Generic.IReadOnlyList<double>? ownClock, System.Collections.Generic.IEnumerable<string> sourceProblems,
		uint? hardwareStatus, int positionErrors, int spt, FormatSearch formats, bool ibm = false)
	{
		// The wrap-around search runs only on streams without per-index flux counts, and only when
		// at least two index pulses exist.
		var hits = ibm
			? IbmMfm.FindSectors(bits, times)
			: (indexFlux is null && times.Count >= 2
				? WrappedSectors(bits, times)
				: AmigaMfm.FindSectors(bits, times));

		var problems = new System.Collections.Generic.List<string>(sourceProblems);
		var rs = new System.Collections.Generic.List<RevolutionRead>();
		// A revolution lies between two successive index pulses, so n pulses give n - 1
		// revolutions and a single pulse gives none.
		for(int r = 0; r + 1 < times.Count; r++) {
			var own = hits.Where(h => h.Revolution == r && TrackRead.IsSector(h)).ToList();

			// For Amiga, the revolution's first sector is the hit whose SectorsToGap equals spt.
			// IBM simply takes the earliest hit. Without one, firstSector stays null.
			var own0 = ibm ? own.FirstOrDefault() : own.FirstOrDefault(h => h.SectorsToGap == spt);

			double period = (times[r + 1] - times[r]) / sampleClock;
			// A clock given for this revolution takes the place of the measured period. A list
			// that is too short falls back to the period.
			double clock = ownClock is { } k && r < k.Count ? k[r] : period;
			// With no per-index flux counts this is 0, not a measurement.
			int flux = indexFlux is null ? 0 : indexFlux[r + 1] - indexFlux[r];
			int cells = bits.BitAt(times[r + 1]) - bits.BitAt(times[r]);
			// The first sector this revolution found, measured from the index.
			double? firstSector = own0 is null ? null : (own0.Time - times[r]) / sampleClock * 1e6;
			var nums = new System.Collections.Generic.List<int>();
			nums.AddRange(own.Select(h => h.Sector));
			rs.Add(new RevolutionRead(period, clock, flux, cells, firstSector, nums));
		}

		if(rs.Count == 0)
			problems.Add(times.Count == 0
				? "no index pulse was recorded"
				: "only one index pulse was recorded");

		// Each foreign track number is listed once, in ascending order.
		var foreign = hits.Where(h => TrackRead.IsSector(h) && h.Track != track).Select(h => h.Track).Distinct().OrderBy(n => n).ToList();
		if(foreign.Count > 0)
			problems.Add($"sector headers give track {string.Join(", ", foreign)}, where this is track {track}");

		var t = new TrackRead
		{
			Cylinder = track / 2, Head = track % 2,
			Source = source, Sha256 = sha256,
			Revolutions = rs, Hits = hits,
			CellMicroseconds = bits.AverageCell / sampleClock * 1e6,
			HardwareStatus = hardwareStatus, PositionErrors = positionErrors,
			ForeignTrackNumbers = foreign, Problems = problems,
		};

		// Counts distinct good sectors naming this track with numbers below spt. IBM always passes
		// 0.
		t.Formats = Formats(bits, times, indexFlux is null, sampleClock, spt, track, formats,
							ibm ? 0 : hits.Where(h => TrackRead.IsSector(h) && h.DataOk && h.Track == track && h.Sector < spt)
												.Select(h => h.Sector).Distinct().Count(), ibm);

		// The tap is per async flow and sees every finished track with its stream. The last
		// argument is true when the stream came from cells.
		CellTap.Value?.Invoke(t, bits, times, indexFlux is null);
		return t;
	}

	/// <summary>
	/// A sector that runs across the last index is cut off at the end of the stream. Appending the start of the
	/// stream after its end puts it back together; what is found past the end is dropped.
	/// </summary>
	static System.Collections.Generic.List<SectorHit> WrappedSectors(BitStream bits, System.Collections.Generic.IReadOnlyList<long> times)
	{
		// Here the last index time is a cell position. If it is outside the stream, the plain
		// search runs instead.
		int end = (int)times[times.Count - 1];
		if(end <= 0 || end > bits.Count) return AmigaMfm.FindSectors(bits, times);

		// At most 8704 cells are appended. An end of 100000 appends 8704, while an end of 5000
		// appends all 5000.
		int n = Math.Min(end, 8704);
		var cells = new byte[end + n];
		Array.Copy(bits.Bits, cells, end);
		Array.Copy(bits.Bits, 0, cells, end, n);

		var hits = AmigaMfm.FindSectors(BitStream.FromCells(cells, cells.Length), times);
		hits.RemoveAll(h => h.Time >= end);       // what was found between the bits that follow the index is the same find, recorded twice
		return hits;
	}

	/// <summary>
	/// What format or formats this track holds, decided from the track itself rather than from sectors that decode.
	/// </summary>
	static System.Collections.Generic.List<Disks.Tracks.TrackFormat> Formats(BitStream bits, System.Collections.Generic.IReadOnlyList<long> times, bool cells, double sampleClock, int spt, int track, FormatSearch formats, int amigaDosSectors, bool ibm)
	{
		// Without at least two index pulses there is no revolution to take a format from.
		if(!SearchFormats || times.Count < 2) return new();

		// The lead is 1000 for 22-sector tracks and 2000 otherwise.
		int lead = spt == 22 ? 1000 : 2000;
		var stream = cells
			? TrackStream.FromCells(bits.Bits, times, lead)
			: TrackStream.FromFlux(bits, times, sampleClock, lead);

		// With spt 11, 11 good sectors set twelve, and 6 to 10 set wrongGeometry. Neither is set
		// at 5 or fewer.
		bool twelve = amigaDosSectors == spt, wrongGeometry = amigaDosSectors * 2 > spt && amigaDosSectors < spt;
		return Disks.Tracks.TrackFormats.Probe(formats, track, stream, twelve, wrongGeometry, ibm);
	}

	public static DiskImage Build(string path, string format, TrackRead[] tracks, int spt, long fileSize, Checksums fileSums,
		System.Collections.Generic.List<string> notes, System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> facts, string missingTrack, FormatSearch formats,
		bool ibm = false)
	{
		notes.AddRange(formats.DecoderErrors.Select(e => "track layout search: " + e));

		if(ibm) return BuildIbm(path, format, tracks, fileSize, fileSums, notes, facts, missingTrack);

		// Eighty cylinders is all a disk has, unless a track holds sectors past it.
		int cyls = 80;
		// Scans downward from the last track, stopping at the first track from 160 on that holds a
		// sector naming itself. Track 163 gives 82 cylinders.
		for(int t = tracks.Length - 1; t >= 160; t--) {
			var tr = tracks[t];
			if(tr is not null && tr.Hits.Any(h => TrackRead.IsSector(h) && h.Track == t)) { cyls = t / 2 + 1; break; }
		}
		if(cyls > 80) notes.Add($"sectors found up to cylinder {cyls - 1}, beyond the standard 80");

		var geometry = new DiskGeometry(cyls, 2, spt);
		var blocks = new SectorRead[geometry.Blocks];
		for(int c = 0; c < cyls; c++)
			for(int h = 0; h < 2; h++) {
				int t = c * 2 + h;
				for(int s = 0; s < spt; s++) {
					// With spt 11, track 3 sector 2 is block 35.
					int block = t * spt + s;
					blocks[block] = t < tracks.Length && tracks[t] is { } tr
						? Assemble(block, tr, s)
						: new SectorRead(block, SectorState.Missing, new byte[512], new(), new());
				}
				// This is noted once per track, not per sector.
				if(t >= tracks.Length || tracks[t] is null) notes.Add($"{missingTrack} cylinder {c} side {h}");
			}

		// Uses the fewest revolutions among the tracks present, or 0 when there are none.
		var kept = tracks.Where(x => x is not null).Select(x => x!.Revolutions.Count).DefaultIfEmpty(0).Min();
		return new DiskImage(path, format, geometry, blocks, fileSize, fileSums, true, kept, notes, tracks, facts);
	}

	/// <summary>
	/// A track's own sectors: IBM ones naming this track, whose data the checksum confirms and whose position is one in
	/// the track.
	/// </summary>
	static System.Collections.Generic.IEnumerable<SectorHit> OwnIbmSectors(TrackRead t)
		=> t.Hits.Where(h => h.Ibm && TrackRead.IsSector(h) && h.DataOk && h.Track == t.TrackNumber && h.Data.Length == 512 && h.Sector < 64);

	/// <summary>
	/// An IBM disk, whatever size it is: how many sectors a track has and how many sides there are is whatever the
	/// tracks hold.
	/// </summary>
	static DiskImage BuildIbm(string path, string format, TrackRead[] tracks, long fileSize, Checksums fileSums,
		System.Collections.Generic.List<string> notes, System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> facts, string missingTrack)
	{
		// Only the sectors a track's own checksums confirm are counted. The count that decides the geometry is the
		// one that occurs most often among the tracks that hold any, the larger one on a tie.
		var holders = tracks.Where(t => t is not null && OwnIbmSectors(t!).Any()).Select(t => t!).ToList();
		// A track's count is its highest own sector number plus one. Counts of 9 and 18 on 70
		// tracks each give 18. With no such track, the count is 9.
		int spt = holders.Select(t => OwnIbmSectors(t).Max(h => h.Sector) + 1)
			.GroupBy(n => n).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key)
			.Select(g => g.Key)
			.DefaultIfEmpty(9).First();

		int sides = holders.Any(t => t.Head == 1) ? 2 : 1;
		// If no track holds sectors, this is a single cylinder.
		int cyls = holders.Select(t => t.Cylinder).DefaultIfEmpty(0).Max() + 1;

		// The boot sector may give more cylinders than hold sectors.
		var first = tracks.Length > 0 ? tracks[0] is { } z ? Assemble(0, z, 0) : null : null;
		// Only a boot sector whose data a checksum confirmed is read.
		if(first is { State: SectorState.Good or SectorState.Unstable })
		{
			var bs = DiskAnalyzer.Fat.FatBootSector.Read(first.Data);
			// The boot sector is used only if it agrees with the derived sectors and sides and
			// divides into whole cylinders. It can only raise the count.
			if(bs is not null && bs.SectorsPerTrack == spt && bs.Heads == sides && bs.TotalSectors % (spt * sides) == 0)
			{
				int n = bs.TotalSectors / (spt * sides);
				if(cyls > n) notes.Add($"sectors found up to cylinder {cyls - 1}, beyond the {n} the boot sector gives");
				cyls = Math.Max(cyls, n);
			}
		}

		var geometry = new DiskGeometry(cyls, sides, spt);
		var blocks = new SectorRead[geometry.Blocks];
		for(int c = 0; c < cyls; c++)
			for(int side = 0; side < sides; side++) {
				// Tracks are indexed by cylinder times two plus head even on one side, so head-1
				// tracks are skipped then.
				int t = c * 2 + side;
				for(int s = 0; s < spt; s++) {
					int block = geometry.Block(c, side, s);
					blocks[block] = t < tracks.Length && tracks[t] is { } tr
						? Assemble(block, tr, s)
						: new SectorRead(block, SectorState.Missing, new byte[512], new(), new());
				}
				if(t >= tracks.Length || tracks[t] is null) notes.Add($"{missingTrack} cylinder {c} side {side}");
			}

		var showFacts = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>(facts);
		showFacts.Add(new("Track layout", $"IBM MFM, {spt} sectors of 512 bytes a track, {(sides == 2 ? "both sides" : "one side")}"));

		var kept = tracks.Where(x => x is not null).Select(x => x!.Revolutions.Count).DefaultIfEmpty(0).Min();
		return new DiskImage(path, format, geometry, blocks, fileSize, fileSums, true, kept, notes, tracks, showFacts);
	}

	/// <summary>Everything one sector decodes to across all the revolutions it was read on, together.</summary>
	public static SectorRead Assemble(int block, TrackRead track, int sector)
	{
		// Only 512-byte data counts. Other lengths never become a sector's contents.
		var all = track.Hits.Where(h => TrackRead.IsSector(h) && h.Sector == sector && h.Data.Length == 512).ToList();

		// A sector belongs to the track whose header names it; hits naming another track count only where none name
		// this one.
		var mine = all.Where(h => h.Track == track.TrackNumber).ToList();
		var hits = mine.Count > 0 ? mine : all;
		var tries = hits.Select(h => h.Data).ToList();
		var readings = hits.Select(h => Revolution(h, track) + " · " + (h.DataOk ? "good" : "data checksum wrong")).ToList();

		var good = hits.Where(h => h.DataOk).ToList();
		if(good.Count > 0)
		{
			// The most frequent content wins. Any disagreement among good reads makes the sector
			// Unstable.
			var chosen = good.GroupBy(h => Convert.ToHexString(h.Data)).OrderByDescending(g => g.Count()).ToList();
			return new SectorRead(block, chosen.Count == 1 ? SectorState.Good : SectorState.Unstable,
				chosen[0].First().Data, tries, readings) { GoodReads = good.Count };
		}

		// A sector only ever met under a checksum that fails still comes out as what it read.
		if(hits.Count > 0) return new SectorRead(block, SectorState.DataChecksum, hits[0].Data, tries, readings);

		// A header the checksum could not confirm, on a track that has sectors: its bytes are kept rather than leaving
		// the block as if nothing had been found there.
		var headOnly = track.Hits.Where(h => !h.HeaderOk && h.Format == 0xFF && h.Sector == sector && h.Track == track.TrackNumber).ToList();
		if(headOnly.Count > 0 && track.HasSectors)
			return new SectorRead(block, SectorState.HeaderChecksum, headOnly[0].Data,
				headOnly.Select(h => h.Data).ToList(),
				headOnly.Select(h => Revolution(h, track) + " · header checksum wrong").ToList());

		return new SectorRead(block, SectorState.Missing, new byte[512], new(), new());
	}

	/// <summary>
	/// Revolutions are numbered from 1 here. A negative number means the hit came before the first
	/// index.
	/// </summary>
	static string Revolution(SectorHit h, TrackRead track)
		=> h.Revolution < 0 ? "before the first index"
			: h.Revolution >= track.Revolutions.Count ? "after the last index"
			: $"revolution {h.Revolution + 1}";

	/// <summary>
	/// Reads a whole file while letting others keep it open for reading, writing or deleting.
	/// </summary>
	public static byte[] ReadShared(string file)
	{
		using var fs = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read,
			System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);

		// The length is taken once at open, and ReadExactly throws if fewer bytes arrive.
		var bytes = new byte[fs.Length];
		fs.ReadExactly(bytes);
		return bytes;
	}

	public static byte[] Sha256(byte[] bytes) => System.Security.Cryptography.SHA256.HashData(bytes);
}
