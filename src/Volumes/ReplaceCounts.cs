namespace DiskAnalyzer.Volumes;

/// <summary>
/// How a replace used the space it was given.
/// </summary>
public sealed class ReplaceCounts
{
    /// <summary>
    /// Counters only; they start at zero and nothing here checks them.
    /// </summary>
    public int InPlace { get; set; }
    public int Taken { get; set; }
    public int Freed { get; set; }
}
