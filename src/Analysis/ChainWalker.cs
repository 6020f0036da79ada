/*
 * Records for scan results: one source's verdict on a file, and a file's gathered verdicts plus an
 * optional unpacked form.
 */
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Analysis;

public readonly record struct TrackMark(char Symbol, TrackState State, string Meaning);

public sealed record SourceVerdict(string Source, string Name, bool IsVirus, string Detail, string? Inside = null)
{
    /// <summary>The name tagged with what it was found inside.</summary>
    public string Shown => Inside is null ? Name : $"{Name}, {Inside}";
}

public sealed record FileVerdict(DiskEntry Entry, IReadOnlyList<SourceVerdict> Sources,
    Viruses.Xfd.XfdExpansion? Unpacked = null)
{
    /// <summary>
    /// True when at least one source flags the entry; an empty Sources list gives false.
    /// </summary>
    public bool IsVirus => Sources.Any(static s => s.IsVirus);
}
