namespace DiskAnalyzer.Analysis;

/// <summary>One line of the result panel: what was checked, how it came out, what was seen, and the block to show.</summary>
public sealed record Check(string Name, CheckResult Result, string Detail, int? Block = null);
