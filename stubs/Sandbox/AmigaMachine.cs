// STAND-IN, not the real thing. AmigaMachine is a sealed, emulated 68000 Amiga (CPU, memory,
// exec, dos and the chips) that loads a 68000 library such as xvs.library and calls into it.
// That whole computer is not part of this build. This file gives only the members XvsLibrary
// calls; OpenLibrary refuses with a SandboxException, so xvs.library reports that it could not
// start and the virus check goes on without it.
namespace DiskAnalyzer.Amiga.Sandbox;

/// <summary>The sandbox stopped or could not do what was asked.</summary>
public sealed class SandboxException(string message) : Exception(message);

/// <summary>The 68000's data and address registers, as set before a call and read after it.</summary>
public sealed class CpuRegisters
{
    public uint[] D { get; } = new uint[8];
    public uint[] A { get; } = new uint[8];
}

/// <summary>Stand-in for the emulated Amiga: it never starts a library.</summary>
public sealed class AmigaMachine
{
    private const string Absent = "the 68000 sandbox is not part of this build";

    /// <summary>Where the machine would find a library's bytes by name; null when it has none.</summary>
    public Func<string, byte[]?> LibraryFiles { get; init; } = _ => null;

    /// <summary>The system calls recorded; none, since nothing runs.</summary>
    public IReadOnlyDictionary<string, int> SystemCalls { get; } = new Dictionary<string, int>();

    /// <summary>Kept for the machine's file system; nothing reads it here.</summary>
    public void AddFile(string amigaPath, byte[] data, DateTime date) { }

    public uint OpenLibrary(string name, uint version) => throw new SandboxException(Absent);

    public string? LibraryIdString(uint libBase) => throw new SandboxException(Absent);
    public ushort LibraryVersion(uint libBase) => throw new SandboxException(Absent);
    public ushort LibraryRevision(uint libBase) => throw new SandboxException(Absent);

    public CpuRegisters CallLibrary(uint libBase, int lvo, Action<CpuRegisters> setRegisters) =>
        throw new SandboxException(Absent);

    public uint Allocate(uint length, bool clear) => throw new SandboxException(Absent);
    public void Free(uint address, uint length) => throw new SandboxException(Absent);
    public void WriteBytes(uint address, ReadOnlySpan<byte> data) => throw new SandboxException(Absent);
    public void Write32(uint address, uint value) => throw new SandboxException(Absent);
    public uint Read32(uint address) => throw new SandboxException(Absent);
    public byte Read8(uint address) => throw new SandboxException(Absent);
    public string? ReadString(uint address, int maxLength) => throw new SandboxException(Absent);
}
