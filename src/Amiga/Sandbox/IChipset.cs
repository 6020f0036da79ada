/*
 * Gives byte-wide reads and writes at 32-bit addresses, with no wider access.
 */
namespace DiskAnalyzer.Amiga.Sandbox
{
    public interface IChipset
    {
        byte Read8(uint address);
        void Write8(uint address, byte value);
    }
}
