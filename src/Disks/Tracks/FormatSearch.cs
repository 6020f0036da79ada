namespace DiskAnalyzer.Disks.Tracks;

/// <summary>
/// One image's track layout search: what the layout decoders met on the way, kept for the
/// image's notes.
/// </summary>
public sealed class FormatSearch
{
    readonly List<string> errors = [];

    /// <summary>Each decoder failure, as "track n: layout: message".</summary>
    public IEnumerable<string> DecoderErrors => errors;

    internal void Failed(int track, string id, Exception e) => errors.Add($"track {track}: {id}: {e.Message}");
}
