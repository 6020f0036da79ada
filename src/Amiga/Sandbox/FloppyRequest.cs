namespace DiskAnalyzer.Amiga.Sandbox;

/// <summary>
/// One request made of the floppy device: the command, where and how much
/// it asked for, the data it referred to, what was written, and the error
/// it came back with.
/// </summary>
public sealed record FloppyRequest(
    ushort Command, uint Offset, uint Length, uint Data, byte[]? Written, sbyte Error);

/// <summary>
/// One note recorded outside any request: the function it came from, its
/// text and its code.
/// </summary>
public sealed record SystemNote(string Function, string Text, uint Code);
