namespace DiskAnalyzer.KnownDumps;

/// <summary>The header of a dat file: its name, description and version.</summary>
public sealed record DatHeader(string Name, string Description, string Version);

/// <summary>A dat file this program cannot read.</summary>
public sealed class DatFormatException(string message) : Exception(message);
