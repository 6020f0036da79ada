/*
 * A mutable struct of four byte fields and a ushort Crc, plus three MFM bit layouts.
 */
namespace DiskAnalyzer.Disks.Tracks;

public struct IbmIdam
{
    public byte Cyl, Head, Sec, No;
    public ushort Crc;
}

public enum MfmLayout
{
    Mfm,
    EvenOdd,
    OddEven
}
