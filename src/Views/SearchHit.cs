namespace DiskAnalyzer.Views;

/// <summary>
/// One entry a search found: its name, where it is and its size, as the results list shows them,
/// and what it stands for, to go to it.
/// </summary>
public sealed class SearchHit
{
    /// <summary>The entry: a DiskEntry on a disk, a full path in a Windows folder.</summary>
    public required object Target { get; init; }

    public required string Name { get; init; }

    /// <summary>The directory or folder it is in.</summary>
    public required string Where { get; init; }

    /// <summary>A file's size in bytes; null for a directory or link.</summary>
    public long? Size { get; init; }
}
