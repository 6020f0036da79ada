namespace DiskAnalyzer.Disks.Flux;

/// <summary>
/// An index pulse recorded in a KryoFlux stream.
/// </summary>
public readonly record struct StreamIndex(
    long StreamPosition,
    long SampleCounter,
    long IndexCounter,
    int FluxIndex,
    long Time
);
