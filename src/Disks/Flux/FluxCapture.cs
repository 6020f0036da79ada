namespace DiskAnalyzer.Disks.Flux;

/// <summary>One track's flux as captured, whatever the file format.</summary>
public sealed class FluxCapture
{
    /// <summary>The intervals between reversals, in sample ticks.</summary>
    public int[] Flux { get; init; } = [];
    /// <summary>The sample time of each index pulse from the stream's start.</summary>
    public IReadOnlyList<long> IndexTimes { get; init; } = [];
    /// <summary>The flux each index pulse fell in.</summary>
    public IReadOnlyList<int> IndexFlux { get; init; } = [];
    /// <summary>Samples per second.</summary>
    public double SampleClock { get; init; }
    public uint? HardwareStatus { get; init; }
    public int PositionErrors { get; init; }
    public IReadOnlyList<string> Problems { get; init; } = [];
    /// <summary>Each revolution's length by the format's own index clock, where it keeps one.</summary>
    public IReadOnlyList<double>? RevolutionSecondsByOwnClock { get; init; }
}
