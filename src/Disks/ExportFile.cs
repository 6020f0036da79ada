namespace DiskAnalyzer.Disks;

/// <summary>A named file and its bytes. <see cref="Bytes"/> may be empty.</summary>
public sealed record ExportFile(string Name, byte[] Bytes);
