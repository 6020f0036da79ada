/*
 * Checks small building blocks against fixed values: CRC-32 and the combined checksums, GCR
 * encoding, PETSCII conversion, and the 68000 disassembler. No files are involved.
 */
using System.Text;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Emulation.M68k;
using DiskAnalyzer.Viruses;

namespace DiskAnalyzer.Tests;

public class EngineBasicsTests
{
    [Fact]
    public void Crc32AndChecksumsAgreeWithTheStandardCheckValues()
    {
        var data = Encoding.ASCII.GetBytes("123456789");
        // 0xCBF43926 is the standard CRC-32 check value for "123456789". Append continues a CRC,
        // so 4 bytes and then 5 give the same value as all 9.
        Assert.Equal(0xCBF43926u, Crc32.Compute(data));
        Assert.Equal(Crc32.Compute(data), Crc32.Append(Crc32.Compute(data.AsSpan(0, 4)), data.AsSpan(4)));

        var whole = Checksums.Of(data);
        using var builder = new Checksums.Builder();
        // Feeding the builder 5 bytes and then 4 must give the same sums as hashing the whole
        // input at once.
        builder.Append(data.AsSpan(0, 5));
        builder.Append(data.AsSpan(5));
        var pieces = builder.Finish();
        Assert.Equal(9, whole.Size);
        Assert.Equal(whole.Crc32, pieces.Crc32);
        Assert.Equal("25F9E794323B453885F5181F1B624D0B", Convert.ToHexString(whole.Md5));
        Assert.Equal(whole.Sha256, pieces.Sha256);
    }

    [Fact]
    public void GcrDecodesWhatItEncodesAndCountsCodesThatNameNoByte()
    {
        byte[] data = [0x08, 0x00, 0xFF, 0x5A, 0x12];
        // Encode turns the 5 bytes into GCR bytes, and Cells expands those to one cell per bit, 10
        // cells per data byte.
        var cells = Gcr.Cells(Gcr.Encode(data));
        Assert.Equal(data, Gcr.Decode(cells, 0, data.Length, out var errors));
        Assert.Equal(0, errors);
        // Packing the first 50 cells must give the encoded bytes back.
        Assert.Equal(Gcr.Encode(data), Gcr.Pack(cells.AsSpan(0, data.Length * 10)));

        Array.Clear(cells, 0, 5); // 00000 is no nibble's code
        Gcr.Decode(cells, 0, 1, out errors);
        Assert.Equal(1, errors);
    }

    [Fact]
    public void PetsciiShowsGlyphsAndGivesControlsInHex()
    {
        Assert.Equal("AB£↑{$0D}", Petscii.ToUnicode([0x41, 0x42, 0x5C, 0x5E, 0x0D]));
        // Unpadded strips the trailing 0xA0 padding before the ASCII conversion.
        Assert.Equal("DISK", Petscii.FromAscii(Petscii.Unpadded([0x44, 0x49, 0x53, 0x4B, 0xA0, 0xA0])));
        var screen = Petscii.ToScreen([0x22, 0x05, 0x22], quoted: false);
        Assert.Equal((char)(Petscii.ReversedBase + 0x45), screen[1]);
        Assert.All(screen, c => Assert.True(Petscii.IsScreen(c)));
    }

    [Fact]
    public void DisassemblerListsHandAssembledWords()
    {
        // The final lone 0xFF is too short for an instruction and gives no line.
        byte[] code = [0x70, 0x01, 0x4E, 0x71, 0x60, 0xFA, 0x4E, 0x75, 0xFF];
        var lines = Disassembler.Disassemble(code, 0x1000);
        Assert.Equal([0x1000u, 0x1002u, 0x1004u, 0x1006u], lines.Select(l => l.Address));
        // Spaces are collapsed so that column padding does not matter. bra.s at 0x1004 with
        // displacement 0xFA (-6) jumps to 0x1004 + 2 - 6 = 0x1000.
        Assert.Equal(["moveq #1,d0", "nop", "bra.s $1000", "rts"], lines.Select(l => string.Join(" ", l.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries))));
    }
}
