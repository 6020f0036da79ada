using DiskAnalyzer.Disks.Flux;

namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// Commodore 1541 tracks: GCR sectors read from flux captures or from a track's cells, and the
/// disk image built from them in the <see cref="Cbm1541"/> layout.
/// </summary>
public static class CbmTracks {
	/// <summary>
	/// A track read from a flux capture. Tries the zone's own rate first and then the others;
	/// where no rate finds a sector, the rate the flux fits.
	/// </summary>
	public static TrackRead FromFlux(string source, byte[] sha256, int halfTrack, FluxCapture c) {
		var zone = Cbm1541.ZoneOf(halfTrack / 2 + 1);
		// Rate order: the zone's own rate first; if that finds nothing, the other three.
		(BitStream Bits, List<SectorHit> Hits, int Syncs, int CellIndex, int Sectors)? best = null;
		// With zone 2 the rates are tried in the order 2, 3, 1, 0; zone 0 gives 0, 3, 2, 1.
		foreach (int cellIndex in new[] { zone }.Concat(Enumerable.Range(0, 4).Reverse().Where(z => z != zone))) {
			var bits = BitStream.Decode(c.Flux, CbmFlux.Cell(c, cellIndex));
			var hits = GcrSectors.FindSectors(bits, c.IndexTimes, out int syncs);
			int sectors = hits.Count(h => TrackRead.IsSector(h) && h.DataOk);
			// The comparison is strict, so on a tie the earlier rate stays, and the zone's own
			// rate wins any tie.
			if (best == null || sectors > best.Value.Sectors) {
				best = (bits, hits, syncs, cellIndex, sectors);
			}
			// Only the zone's own rate can stop the search early. Any other rate is kept only if
			// it finds more good sectors than every rate tried before it.
			if (cellIndex == zone && sectors > 0) {
				break;
			}
		}
		// Neither the zone's rate nor any other's finds a sector: the rate the flux fits, if its
		// misfit is small enough to be a geometry rather than speckle.
		bool fit = false;
		// The loop runs at least once, so best is set here.
		if (best!.Value.Sectors == 0) {
			double[] misfits = [.. CbmFlux.FluxFit(c)];
			int fitCell = Array.IndexOf(misfits, misfits.Min());
			// The misfit must be under 0.1. A rate already decoded in the loop is not decoded a
			// second time.
			if (misfits[fitCell] < 0.1 && fitCell != best.Value.CellIndex) {
				var bits = BitStream.Decode(c.Flux, CbmFlux.Cell(c, fitCell));
				var hits = GcrSectors.FindSectors(bits, c.IndexTimes, out int syncs);
				// The sector count stays 0, because this rate is chosen by fit and not by sectors
				// found.
				best = (bits, hits, syncs, fitCell, 0);
				fit = true;
			}
		}
		var (found, foundHits, syncCount, cell, _) = best.Value;
		var notes = cell != zone
			? fit
				? [$"read at zone {cell}'s rate ({Cbm1541.CellSeconds(cell) * 1e6:F2} µs), the rate its flux fits, no zone's rate finding a sector; track {halfTrack / 2 + 1} is zone {zone}"]
				: [$"read at zone {cell}'s rate ({Cbm1541.CellSeconds(cell) * 1e6:F2} µs), where track {halfTrack / 2 + 1} is zone {zone}"]
			: new List<string>();
		return Track(source, sha256, halfTrack, found, foundHits, syncCount, c.IndexTimes, c.IndexFlux,
			c.SampleClock, c.RevolutionSecondsByOwnClock, c.Problems, c.HardwareStatus, c.PositionErrors, cell, notes);
	}

	/// <summary>A track read from a track's own cells.</summary>
	public static TrackRead FromBits(string source, byte[] sha256, int halfTrack, byte[] cells, int zone,
		IReadOnlyList<string> notes, IEnumerable<string>? problems = null, bool wrap = true, int? turn = null) {
		int length = cells.Length;
		// The span of one turn: the turn given, or the whole record.
		int span = Math.Clamp(turn ?? length, 1, length);
		// The record is followed by up to 3480 cells from the start of its last turn, so a
		// sector that crosses the end decodes whole.
		int tail = wrap ? Math.Min(span, 3480) : 0;
		var view = new byte[length + tail];
		Array.Copy(cells, view, length);
		// Tail is never more than span, so the copy stays inside the record. With 8000 cells, a
		// turn of 7700 and a tail of 3480, cells 300 to 3779 are appended.
		Array.Copy(cells, length - span, view, length, tail);
		var bits = BitStream.FromCells(view, view.Length);
		// The whole record counts as one revolution, so tail bits fall after its closing index.
		var times = new long[] { 0, length };
		var hits = GcrSectors.FindSectors(bits, times, out int syncs);
		// Sectors that begin in the wrapped tail were already found at the start of the turn.
		hits.RemoveAll(h => h.Bit >= length);
		// Syncs are counted on the record alone, so the wrapped tail adds none.
		int syncCount = CountSyncs(cells);
		return Track(source, sha256, halfTrack, bits, hits, syncCount, times, null, 1 / Cbm1541.CellSeconds(zone),
			null, problems ?? [], null, default, zone, notes);
	}

	/// <summary>Runs of ten or more nonzero cells.</summary>
	static int CountSyncs(byte[] cells) {
		int n = 0, run = 0;
		foreach (byte b in cells) {
			if (b != 0) {
				run++;
			} else {
				// A run is counted only when a zero cell ends it. A run that reaches the end of
				// the cells is never counted.
				if (run >= 10) {
					n++;
				}
				run = 0;
			}
		}
		return n;
	}

	static TrackRead Track(string source, byte[] sha256, int halfTrack, BitStream bits, List<SectorHit> hits,
		int syncs, IReadOnlyList<long> times, IReadOnlyList<int>? indexFlux, double sampleClock,
		IReadOnlyList<double>? ownClock, IEnumerable<string> sourceProblems, uint? hardwareStatus,
		int positionErrors, int zone, IReadOnlyList<string> notes) {
		var problems = new List<string>(sourceProblems);
		// Between each pair of index pulses the capture saw there is a revolution.
		var revolutions = new List<RevolutionRead>();
		for (int r = 0; r + 1 < times.Count; r++) {
			// For reads from cells, times are cell counts and the clock is 1 / cell seconds, so
			// this gives cells × cell seconds.
			double length = (times[r + 1] - times[r]) / sampleClock;
			revolutions.Add(new RevolutionRead(length, ownClock is { } o && r < o.Count ? o[r] : length,
				indexFlux == null ? 0 : indexFlux[r + 1] - indexFlux[r],
				bits.BitAt(times[r + 1]) - bits.BitAt(times[r]), null,
				[.. hits.Where(h => h.Revolution == r && TrackRead.IsSector(h)).Select(h => h.Sector)]));
		}
		if (revolutions.Count == 0) {
			// With fewer than two index times there is no revolution to list.
			problems.Add(times.Count == 0 ? "no index pulse was recorded" : "only one index pulse was recorded");
		}
		int track = halfTrack / 2 + 1;
		// Only whole tracks are checked. A half track may carry either neighbour's headers.
		var foreign = halfTrack % 2 == 0 ? hits.Where(h => TrackRead.IsSector(h) && h.Track != track).Select(h => h.Track)
			.Distinct().Order().ToList() : [];
		if (foreign.Count > 0) {
			problems.Add($"sector headers give track {string.Join(", ", foreign)}, where this is track {track}");
		}
		return new TrackRead {
			Cylinder = halfTrack / 2, Head = halfTrack % 2, Source = source, Sha256 = sha256,
			Revolutions = revolutions, Hits = hits, CellMicroseconds = bits.AverageCell / sampleClock * 1e6,
			HardwareStatus = hardwareStatus, PositionErrors = positionErrors, ForeignTrackNumbers = foreign,
			Problems = problems, Zone = zone, Syncs = syncs, Notes = notes,
		};
	}

	/// <summary>GCR sector headers that record the track asked for.</summary>
	static IEnumerable<SectorHit> Own(TrackRead t, int track) =>
		t.Hits.Where(h => h.Gcr && TrackRead.IsSector(h) && h.Track == track);

	/// <summary>The image the 1541 holds, or a bare track read.</summary>
	public static DiskImage Build(string path, string format, TrackRead?[] tracks, long fileSize,
		Checksums fileSums, List<string> notes, IReadOnlyList<KeyValuePair<string, string>> facts,
		string missingTrack, int? flipSideStart = null) {
		int count = 35;
		// Tracks are searched downward from 42. The highest track with its own headers sets the
		// count, and any gaps below it are kept.
		for (int track = 42; track > 35; track--) {
			var t = Get(tracks, (track - 1) * 2);
			if (t != null && Own(t, track).Any()) {
				count = track;
				break;
			}
		}
		if (count > 35) {
			notes.Add($"sectors found up to track {count}, beyond the standard 35");
		}
		// The disk ID is the one most sector headers on track 18 carry; failing those, the one
		// most headers on any track carry.
		var t18 = Get(tracks, 34);
		// Index 34 is half track 34, which is track 18.
		var headers = t18 != null ? Own(t18, 18).ToList() : [];
		if (headers.Count == 0) {
			// Half tracks also count here, under the track number their cylinder gives.
			headers = [.. tracks.Where(t => t != null).SelectMany(t => Own(t!, t!.Cylinder + 1))];
		}
		// Only the first two label bytes are grouped. Ordering is stable, so on a tie the first
		// group seen wins. Null when no header was read.
		byte[]? diskId = headers.GroupBy(h => (h.Label[0], h.Label[1])).OrderByDescending(g => g.Count())
			.Select(g => g.First().Label).FirstOrDefault();
		var geometry = Cbm1541.Geometry(count);
		var sectors = new SectorRead[geometry.Blocks];
		// Only even indices, the whole tracks, fill the image.
		for (int track = 1; track <= count; track++) {
			var t = Get(tracks, (track - 1) * 2);
			if (t == null) {
				notes.Add($"{missingTrack} track {track}");
			}
			for (int s = 0; s < Cbm1541.SectorsOn(track); s++) {
				int block = geometry.Block(track - 1, 0, s);
				// On side B a track not read is one the second head does not reach: not in the image.
				sectors[block] = t == null
					? new SectorRead(block, DiskReaders.IsSideB(path) ? SectorState.NotInImage : SectorState.Missing, new byte[256], [], [])
					: Assemble(block, t, track, s, diskId);
			}
		}
		var statusFacts = new List<KeyValuePair<string, string>>(facts) {
			new("Track layout", $"Commodore 1541 GCR, {count} tracks, {geometry.Blocks:N0} sectors of 256 bytes"),
			new("Disk ID", diskId == null ? "– (no sector header read)" : Cbm1541.IdText(diskId)),
		};
		int half = tracks.Where((t, i) => i % 2 == 1 && t != null).Count();
		if (half > 0) {
			statusFacts.Add(new KeyValuePair<string, string>("Half tracks", $"{half} in the image"));
		}
		// The number of revolutions all tracks have in common.
		int revolutions = tracks.Where((t, i) => i % 2 == 0 && t != null && i / 2 < count)
			.Select(t => t!.Revolutions.Count).DefaultIfEmpty(0).Min();
		return new DiskImage(path, format, geometry, sectors, fileSize, fileSums, true, revolutions, notes,
			tracks, statusFacts) {
			Commodore = CommodoreDrive.C1541, DiskId = diskId, FlipSideStart = flipSideStart,
		};
	}

	/// <summary>
	/// Tracks past the end of the array count as not read.
	/// </summary>
	static TrackRead? Get(TrackRead?[] tracks, int i) => i < tracks.Length ? tracks[i] : null;

	/// <summary>Judges one sector from every read of it on the track.</summary>
	public static SectorRead Assemble(int block, TrackRead track, int trackNumber, int sector, byte[]? diskId) {
		// Without a disk ID, every header matches.
		bool IdMatches(SectorHit h) => diskId == null || h.Label.AsSpan().SequenceEqual(diskId);

		// Every read of this sector's header, whichever revolution it came from.
		var mine = Own(track, trackNumber).Where(h => h.Sector == sector).ToList();
		if (mine.Count > 0) {
			// A read counts as data only with block mark 7 and a full 256 bytes.
			var withData = mine.Where(h => h.DataMark == 7 && h.Data.Length == 256).ToList();
			if (withData.Count == 0) {
				return new SectorRead(block, SectorState.DataMissing, new byte[256],
					[], [.. mine.Select(h => $"{Revolution(h, track)} · {(h.DataMark is { } m ? $"block mark {m:X2}, not a data block" : "no data block after the header")}")]) {
					DosError = 22, HeaderId = mine[0].Label,
				};
			}
			var data = withData.Select(h => h.Data).ToList();
			var foundIn = withData.Select(h => $"{Revolution(h, track)} · {(h.DataOk ? "good" : "data checksum wrong")}"
				+ (IdMatches(h) ? "" : " · disk ID " + Cbm1541.IdText(h.Label))).ToList();
			// Reads that pass their data checksum with the disk's ID: the most common data wins,
			// and reads that disagree put the sector in conflict.
			var good = withData.Where(h => h.DataOk).ToList();
			var idOk = good.Where(IdMatches).ToList();
			if (idOk.Count > 0) {
				// Reads are grouped by their exact bytes. On equal counts, the first group seen
				// wins.
				var groups = idOk.GroupBy(h => Convert.ToHexString(h.Data)).OrderByDescending(g => g.Count()).ToList();
				// A single differing good read is enough to make the sector a conflict.
				return new SectorRead(block, groups.Count == 1 ? SectorState.Good : SectorState.Unstable,
					groups[0].First().Data, data, foundIn) {
					GoodReads = idOk.Count, HeaderId = groups[0].First().Label,
				};
			}
			// Reads that pass their data checksum but carry another disk ID; failing those, the
			// first read with data.
			if (good.Count > 0) {
				return new SectorRead(block, SectorState.IdMismatch, good[0].Data, data, foundIn) {
					DosError = 29, HeaderId = good[0].Label,
				};
			}
			return new SectorRead(block, SectorState.DataChecksum, withData[0].Data, data, foundIn) {
				DosError = 23, HeaderId = withData[0].Label,
			};
		}
		// Header blocks whose checksum failed.
		var broken = track.Hits.Where(h => h.Gcr && !h.HeaderOk && h.Track == trackNumber && h.Sector == sector).ToList();
		if (broken.Count > 0) {
			return new SectorRead(block, SectorState.HeaderChecksum,
				broken[0].Data.Length == 256 ? broken[0].Data : new byte[256],
				broken.Where(h => h.Data.Length == 256).Select(h => h.Data).ToList(),
				broken.Where(h => h.Data.Length == 256).Select(h => Revolution(h, track) + " · header checksum wrong").ToList()) {
				DosError = 27, HeaderId = broken[0].Label,
			};
		}
		// No header for this sector: missing on a track that has syncs, no sync otherwise.
		return track.Syncs != 0
			? new SectorRead(block, SectorState.Missing, new byte[256], [], []) { DosError = 20 }
			: new SectorRead(block, SectorState.NoSync, new byte[256], [], []) { DosError = 21 };
	}

	/// <summary>Where a sector was found, as the reports say it: a revolution, or — where the
	/// track has a single revolution — the byte of the track's bits it begins at.</summary>
	static string Revolution(SectorHit h, TrackRead track) => track.Revolutions.Count > 1 || h.Revolution != 0
		? h.Revolution < 0 ? "before the first index" : h.Revolution < track.Revolutions.Count ? $"revolution {h.Revolution + 1}" : "after the last index"
		: $"the image's bits from byte {h.Bit / 8:N0}";
}
