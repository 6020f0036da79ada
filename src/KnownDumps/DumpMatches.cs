namespace DiskAnalyzer.KnownDumps;

/// <summary>What an image matched in the DAT files, and how many DAT files it was compared with.</summary>
public sealed record DumpMatches(IReadOnlyList<KnownDump> Matches, int DatCount);

/// <summary>
/// One entry of a DAT file the image matches: <see cref="Of"/> says which sums matched, "File" for
/// the image file as it is, "Data" for the disk's data alone; <see cref="Status"/> is the rom's
/// status in the DAT (such as "baddump" or "verified"), null where the DAT gives none.
/// </summary>
public sealed record KnownDump(string Of, string Game, string Rom, string? Status, DatHeader Dat);
