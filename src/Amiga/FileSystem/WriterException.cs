namespace DiskAnalyzer.Amiga.FileSystem;

/// <summary>A change the File Manager asked of a disk that its writer refuses, with the reason in words.</summary>
public sealed class WriterException(string message) : Exception(message);
