namespace DiskAnalyzer.Emulation.M68k;

/// <summary>
/// The address space the 680x0 core executes in.
/// </summary>
public interface IBus
{
    byte Read8(uint address);
    /// <summary>
    /// Byte order of the wider accessors is left to each implementation.
    /// </summary>
    ushort Read16(uint address);
    uint Read32(uint address);
    void Write8(uint address, byte value);
    void Write16(uint address, ushort value);
    void Write32(uint address, uint value);
}
