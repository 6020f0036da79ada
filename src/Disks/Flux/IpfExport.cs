/*
 * Bundles exported bytes with a verification flag and text lines.
 */
namespace DiskAnalyzer.Disks.Flux;

/// <summary>
/// Record equality compares File and Lines by reference, not contents.
/// </summary>
public sealed record IpfExport(byte[] File, bool Verified, IReadOnlyList<string> Lines);
