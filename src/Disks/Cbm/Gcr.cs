using System;

namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// The GCR code a 1541 writes bytes in.
/// </summary>
/// <remarks>
/// Five disk cells a nibble, so no run of set cells in ordinary bytes is long enough
/// to pass for sync, and sync can be told from ordinary bytes.
/// </remarks>
public static class Gcr {
    // The five-cell code for each nibble.
    private static readonly byte[] Codes = {
        0b01010, 0b01011, 0b10010, 0b10011, 0b01110, 0b01111, 0b10110, 0b10111,
        0b01001, 0b11001, 0b11010, 0b11011, 0b01101, 0b11101, 0b11110, 0b10101 };

    // Codes back to nibbles, -1 for a code no byte is written in.
    private static readonly sbyte[] Nibbles = MakeNibbles();

    private static sbyte[] MakeNibbles() {
        var nibbles = new sbyte[32];
        // Only 16 of the 32 five-cell codes name a nibble. The rest stay -1 so Decode can count
        // them.
        Array.Fill(nibbles, (sbyte)-1);
        for (var nibble = 0; nibble < 16; nibble++) nibbles[Codes[nibble]] = (sbyte)nibble;
        return nibbles;
    }

    /// <summary>
    /// Decodes bytes written in GCR, a run of ten cells for each.
    /// </summary>
    /// <remarks>
    /// A code that names no byte shows as 0 and counts in `errors`.
    /// </remarks>
    /// 
    /// <param name="cells">The disk, one cell a byte.</param>
    /// <param name="at">Where in the cells the first byte is written.</param>
    /// <param name="bytes">How many to read.</param>
    /// <param name="errors">How many codes named no byte.</param>
    /// <returns>The bytes.</returns>
    public static byte[] Decode(byte[] cells, int at, int bytes, out int errors) {
        var result = new byte[bytes];
        errors = 0;
        var i = at;
        for (var b = 0; b < bytes; b++) {
            var value = 0;
            for (var nibble = 0; nibble < 2; nibble++) {
                var code = 0;
                // Every cell must be 0 or 1. A larger value ORs in extra bits and can index past
                // the 32 entries. Each byte reads ten cells from `at`, so fewer than 10 × bytes
                // cells there throws.
                for (var n = 0; n < 5; n++) code = code << 1 | cells[i++];
                var digit = Nibbles[code];
                // A bad code still yields a byte, 0 in its nibble, so the rest of the block is
                // decoded and the count tells how many went wrong.
                if (digit < 0) {
                    errors++;
                    digit = 0;
                }
                // The first five cells are the high nibble.
                value = value << 4 | digit;
            }
            result[b] = (byte)value;
        }
        return result;
    }

    /// <summary>
    /// Encodes bytes into the cells a disk would hold them in.
    /// </summary>
    /// 
    /// <param name="data">The bytes.</param>
    /// <returns>The cells packed eight to a byte, high bit first, ten cells a byte coded.</returns>
    public static byte[] Encode(ReadOnlySpan<byte> data) {
        // Ten cells a byte, rounded up. 3 bytes are 30 cells in 4 bytes, with the last two bits 0.
        var cells = new byte[(data.Length * 10 + 7) / 8];
        var at = 0;
        foreach (var value in data) {
            // The high nibble's code takes the top five of the ten bits. 0x00 is 01010 01010.
            var five = Codes[value >> 4] << 5 | Codes[value & 0xf];
            for (var bit = 9; bit >= 0; bit--) {
                // Cell `at` is bit 7 - (at & 7) of byte at / 8, so the first cell is the high bit.
                if ((five >> bit & 1) != 0) cells[at >> 3] |= (byte)(0x80 >> (at & 7));
                at++;
            }
        }
        return cells;
    }

    /// <summary>
    /// Expands bytes into one byte a cell, high bit first, the shape the flux read gives them in.
    /// </summary>
    /// 
    /// <param name="bytes">The bytes.</param>
    /// <returns>Eight cells a byte.</returns>
    public static byte[] Cells(ReadOnlySpan<byte> bytes) {
        var cells = new byte[bytes.Length * 8];
        for (var i = 0; i < bytes.Length; i++)
            for (var bit = 0; bit < 8; bit++) cells[i * 8 + bit] = (byte)(bytes[i] >> 7 - bit & 1);
        return cells;
    }

    /// <summary>
    /// Packs cells one to the bit back to bits a byte, high bit first.
    /// </summary>
    /// 
    /// <param name="cells">The cells.</param>
    /// <returns>Eight cells a byte, high bit first, unfilled bits 0.</returns>
    public static byte[] Pack(ReadOnlySpan<byte> cells) {
        // Cells that don't fill a last byte leave its low bits 0. 12 cells make 2 bytes.
        var bytes = new byte[(cells.Length + 7) / 8];
        for (var c = 0; c < cells.Length; c++)
            if (cells[c] != 0) bytes[c >> 3] |= (byte)(0x80 >> (c & 7));
        return bytes;
    }
}
