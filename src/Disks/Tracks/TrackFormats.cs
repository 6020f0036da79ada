using DiskAnalyzer.Disks.Flux;

namespace DiskAnalyzer.Disks.Tracks;

/// <summary>
/// The track layout search: runs each layout decoder over a track's revolutions and gives the
/// layouts found, best first.
/// </summary>
public static class TrackFormats
{
    public const string AmigaDos = "amigados", AmigaDosHd = "amigados-hd", Ibm = "ibm", IbmHd = "ibm-hd", Unformatted = "unformatted";

    public static readonly IReadOnlyDictionary<string, TrackType> ById = new Dictionary<string, TrackType>
    {
        [AmigaDos] = new(AmigaDos, "AmigaDOS", 2000),
        [AmigaDosHd] = new(AmigaDosHd, "AmigaDOS HD", 1000),
        [Ibm] = new(Ibm, "IBM MFM", 2000),
        [IbmHd] = new(IbmHd, "IBM MFM HD", 1000),
        [Unformatted] = new(Unformatted, "Unformatted", 2000),
    };

    /// <summary>
    /// The layouts the track holds, best first: complete ones before partial ones, more good sectors
    /// before fewer. A track without a single MFM sync is "unformatted".
    /// </summary>
    /// <param name="twelve">Every AmigaDOS sector of the track read good, so no other layout is looked for.</param>
    /// <param name="wrongGeometry">More than half the AmigaDOS sectors read good, but not all.</param>
    /// <param name="ibm">The disk is read as IBM, so IBM goes first among equals.</param>
    public static List<TrackFormat> Probe(FormatSearch formats, int track, TrackStream stream, bool twelve, bool wrongGeometry, bool ibm)
    {
        var found = new List<TrackFormat>();
        bool hd = stream.CellNs < 1500;
        if (Run(formats, track, hd ? AmigaDosHd : AmigaDos, () => Amiga(track, stream, hd, twelve, wrongGeometry)) is { } amiga)
            found.Add(amiga);
        if (!twelve && Run(formats, track, hd ? IbmHd : Ibm, () => IbmLayout(track, stream, hd)) is { } iso)
            found.Add(iso);
        if (found.Count == 0 && Run(formats, track, Unformatted, () => Blank(stream)) is { } blank)
            found.Add(blank);
        return [.. found.OrderByDescending(f => f.Complete).ThenByDescending(f => f.ValidSectors)
            .ThenBy(f => f.OnAmigaDos == ibm)];
    }

    /// <summary>A decoder's run; what it throws goes to the search's errors.</summary>
    static TrackFormat? Run(FormatSearch formats, int track, string id, Func<TrackFormat?> decoder)
    {
        try { return decoder(); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            formats.Failed(track, id, e);
            return null;
        }
    }

    /// <summary>Each revolution's sector hits, with where its index fell in its cells.</summary>
    static IEnumerable<(List<SectorHit> Hits, int Index)> Hits(TrackStream stream, Func<BitStream, IReadOnlyList<long>, List<SectorHit>> find)
    {
        for (int r = 0; r < stream.Revolutions; r++)
        {
            var (cells, index) = stream.Revolution(r);
            yield return (find(BitStream.FromCells(cells, cells.Length), [index]), index);
        }
    }

    /// <summary>AmigaDOS: 11 sectors a track (22 at HD), each the first good read of it over the revolutions.</summary>
    static TrackFormat? Amiga(int track, TrackStream stream, bool hd, bool twelve, bool wrongGeometry)
    {
        int spt = hd ? 22 : 11;
        var sectors = new byte[spt][];
        long? offset = null;
        var foreign = new SortedSet<int>();
        bool any = false;
        foreach (var (hits, index) in Hits(stream, AmigaMfm.FindSectors))
            foreach (var h in hits.Where(h => h.HeaderOk && h.Format == 0xFF))
            {
                if (h.Track != track) { foreign.Add(h.Track); continue; }
                any = true;
                offset ??= h.Bit - index;
                if (h.DataOk && h.Sector < spt) sectors[h.Sector] ??= h.Data;
            }
        if (!any) return null;
        int valid = sectors.Count(s => s is not null);
        var warnings = new List<string>();
        if (foreign.Count > 0) warnings.Add($"sector headers give track {string.Join(", ", foreign)}");
        if (wrongGeometry) warnings.Add($"{valid} of {spt} AmigaDOS sectors read good: the track may be laid out for another count");
        return new TrackFormat
        {
            Id = hd ? AmigaDosHd : AmigaDos, Name = $"AmigaDOS, {spt} sectors", OnAmigaDos = true,
            Complete = twelve || valid == spt, Sectors = spt, ValidSectors = valid,
            Data = [.. sectors.SelectMany(s => s ?? new byte[512])], DataBitOff = offset ?? 0,
            SectorSpans = [.. Enumerable.Range(0, spt).Select(s => (s * 512, 512))],
            SectorValid = [.. sectors.Select(s => s is not null)], Warnings = warnings,
        };
    }

    /// <summary>IBM MFM: sectors numbered from 1 up to the highest one read naming this track.</summary>
    static TrackFormat? IbmLayout(int track, TrackStream stream, bool hd)
    {
        var sectors = new SortedDictionary<int, byte[]?>();
        long? offset = null;
        foreach (var (hits, index) in Hits(stream, IbmMfm.FindSectors))
            foreach (var h in hits.Where(h => h.HeaderOk && h.Track == track && h.Sector >= 0))
            {
                offset ??= h.Bit - index;
                if (!sectors.TryGetValue(h.Sector, out var data) || data is null)
                    sectors[h.Sector] = h.DataOk ? h.Data : null;
            }
        if (sectors.Count == 0) return null;
        int count = sectors.Keys.Max() + 1;
        int size = sectors.Values.FirstOrDefault(d => d is not null)?.Length ?? 512;
        var present = Enumerable.Range(0, count).Select(s => sectors.GetValueOrDefault(s)).ToList();
        int valid = present.Count(d => d is not null);
        var lengths = present.Select(d => d?.Length ?? size).ToList();
        return new TrackFormat
        {
            Id = hd ? IbmHd : Ibm, Name = $"IBM MFM, {count} sectors of {size} bytes",
            Complete = valid == count, Sectors = count, ValidSectors = valid,
            Data = [.. present.SelectMany(d => d ?? new byte[size])], DataBitOff = offset ?? 0,
            SectorSpans = [.. lengths.Select((n, s) => (lengths.Take(s).Sum(), n))],
            SectorValid = [.. present.Select(d => d is not null)],
        };
    }

    /// <summary>
    /// A track without two MFM sync words in a row anywhere (AmigaDOS and IBM both write them): nothing
    /// was ever formatted on it. One sync word alone turns up in noise.
    /// </summary>
    static TrackFormat? Blank(TrackStream stream)
    {
        uint shift = 0;
        foreach (byte c in stream.Cells)
        {
            shift = shift << 1 | c;
            if (shift == AmigaMfm.Sync) return null;
        }
        return new TrackFormat { Id = Unformatted, Name = "Unformatted", Complete = true };
    }
}
