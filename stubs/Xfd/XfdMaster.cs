// STAND-IN, not the real thing. XfdMaster runs xfdmaster.library and its unpackers (68000 code)
// in the emulated Amiga to unpack packed and linked files. Neither the library nor the emulated
// Amiga is part of this build: OpenBuiltIn always throws XfdException, so files are checked as
// they are, unpacked only.
namespace DiskAnalyzer.Viruses.Xfd;

/// <summary>Stand-in for xfdmaster.library, which this build does not hold.</summary>
public sealed class XfdMaster
{
    private XfdMaster() { }

    /// <summary>Throws XfdException, and nothing else: there is no xfdmaster.library to open.</summary>
    public static XfdMaster OpenBuiltIn() =>
        throw new XfdException("xfdmaster.library is not built into this version: the 68000 sandbox is not part of this build");

    public ushort Version => 0;
    public ushort Revision => 0;

    /// <summary>The number of unpackers (slaves) the library has.</summary>
    public int Unpackers => 0;

    /// <summary>Nothing is unpacked.</summary>
    public XfdExpansion Expand(byte[] data) => new([], []);
}
