namespace DiskAnalyzer.Disks.Tracks;

/// <summary>A track layout the search knows: its id, its name and its nominal cell length.</summary>
public sealed record TrackType(string Id, string Description, double CellNs);

/// <summary>The names of the track layouts.</summary>
public static class TrackTypes
{
    /// <summary>A layout id's name; an id the search does not know is shown as it is.</summary>
    public static string Description(string id)
        => TrackFormats.ById.TryGetValue(id, out var type) ? type.Description : id;
}
