using System;
using System.Collections.Generic;
using DiskAnalyzer.Disks.Flux;

namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// The sectors a 1541 wrote, read off a track's cells in GCR rather than off its flux.
/// </summary>
/// <remarks>
/// Ten or more 1s in a row are not a byte read, they are the sync the 1541 writes before each block.
/// </remarks>
public static class GcrSectors {
    /// <summary>How many 1s in a row are a sync and not a byte.</summary>
    public const int SyncBits = 10;

    /// <summary>The GCR bytes a header block takes: eight bytes decoded.</summary>
    public const int HeaderGcrBytes = 10;

    /// <summary>The GCR bytes a data block takes.</summary>
    public const int DataGcrBytes = 325;
    /// <summary>
    /// The mark, 256 data bytes and the checksum. The rest of the 325 GCR bytes, 260 decoded, is
    /// not judged.
    /// </summary>
    private const int JudgedDataBytes = 258;

    /// <summary>The 1541 marks each block's first byte: 8 a header block, 7 a data block.</summary>
    public const byte HeaderMark = 0x08;
    public const byte DataMark = 0x07;

    // How many cells after a header block the sync of its data block may end.
    private const int DataWithin = 800;

    /// <summary>
    /// The sectors in a track, each found where 1s run and each header checked.
    /// </summary>
    /// 
    /// <param name="bits">The track's bits, the GCR bits running to the end of the track.</param>
    /// <param name="indexTimes">Every index pulse's time, for revolutions.</param>
    /// <param name="syncs">How many runs of 10 1s were found, block marks or not.</param>
    /// <returns>The sectors in track order.</returns>
    /// <remarks>
    /// A header block is eight bytes: its mark, checksum, sector, track and the two ID bytes, then padding.
    /// </remarks>
    public static List<SectorHit> FindSectors(BitStream bits, IReadOnlyList<long> indexTimes, out int syncs) {
        var hits = new List<SectorHit>();
        var b = bits.Bits;
        var end = bits.Count;
        syncs = 0;

        var i = 0;
        for (; NextSync(b, end, ref i) is { } sync; ) {
            syncs++;
            // Any later sync is nearer the end still, so the scan stops rather than carrying on.
            if (sync + HeaderGcrBytes * 8 > end) break; // a block cut off by the end of the track, its header and all

            // Eight bytes from the 80 cells after the sync.
            var h = Gcr.Decode(b, sync, 8, out var headerErrors);
            // `i` is already past this sync, so the scan resumes after it.
            if (h[0] != HeaderMark) continue; // not a header block, keep looking past it

            // Its data block should follow, within GAP3. Read it when one starts there: its mark and then its checksum.
            var start = sync + HeaderGcrBytes * 8;
            byte? mark = null;
            var data = Array.Empty<byte>();
            byte stored = 0, computed = 0;
            var dataErrors = 0;
            var dataOk = false;
            // `start` moves, not `i`. The data block's sync is met again by the outer loop, where
            // its mark 7 fails the header test and it is skipped.
            if (NextSync(b, Math.Min(end, start + DataWithin), ref start) is { } follow
                && follow + 10 <= end) {
                mark = Gcr.Decode(b, follow, 1, out _)[0];
                // A block cut short by the end of the track keeps its mark, but its data stays
                // empty and DataOk false.
                if (mark == DataMark && follow + JudgedDataBytes * 10 <= end) {
                    var block = Gcr.Decode(b, follow, JudgedDataBytes, out dataErrors);
                    // The 256 bytes between the mark and the checksum.
                    data = block[1..^1];
                    // The checksum is the XOR of the data bytes only, not the mark.
                    foreach (var d in data) computed ^= d;
                    stored = block[^1];
                    dataOk = stored == computed && dataErrors == 0;
                }
            }

            // The same XOR of sector, track and both ID bytes that Checksum Computed holds. A GCR
            // error fails the header even when the XOR matches.
            var headerOk = h[1] == (byte)(h[2] ^ h[3] ^ h[4] ^ h[5]) && headerErrors == 0;
            var bit = sync;
            // Times must run one entry a cell, like Bits.
            var time = bits.Times[bit];
            var revolution = -1;
            // The last index pulse at or before the sync, and -1 before the first. With pulses at
            // 100 and 300, time 250 is revolution 0.
            for (; revolution + 1 < indexTimes.Count && indexTimes[revolution + 1] <= time; revolution++) { }

            // Label lists the ID bytes in the order opposite to the header's.
            hits.Add(new SectorHit {
                Gcr = true,
                Bit = bit, Time = time, Revolution = revolution,
                Format = HeaderMark, Track = h[3], Sector = h[2], Label = [h[5], h[4]],
                HeaderChecksumStored = h[1], HeaderChecksumComputed = (byte)(h[2] ^ h[3] ^ h[4] ^ h[5]), HeaderOk = headerOk,
                DataMark = mark, DataChecksumStored = stored, DataChecksumComputed = computed, DataOk = dataOk, Data = data,
                GcrErrors = headerErrors + dataErrors,
            });
        }
        return hits;
    }

    // The next 10 or more 1s in a row in the cells: the cell just after the run, where the block starts. `i` is left at where to carry on. Null when there is no run before the end.
    private static int? NextSync(byte[] b, int end, ref int i) {
        // A run of 1s that reaches `end` without a 0 gives null.
        var run = 0;
        while (i < end) {
            // The first 0 after ten or more 1s is the block's first cell. Ten 1s then a 0 at 10
            // return 10 and leave `i` at 11.
            if (b[i] != 0) { run++; i++; }
            else if (run >= SyncBits) return i++;
            else { run = 0; i++; }
        }
        return null;
    }
}
