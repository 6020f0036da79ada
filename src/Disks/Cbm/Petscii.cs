using System;
using System.Text;

namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// The PETSCII character set: what Commodore names are written in.
/// </summary>
/// <remarks>
/// A byte is given either as the Unicode character that draws its glyph, or, for the screen, as a character
/// of the Private Use Area.
/// </remarks>
public static class Petscii {
    /// <summary>The base the screen characters draw up from: PETSCII byte n is U+E000 + n.</summary>
    public const char ScreenBase = '\uE000';

    /// <summary>The base the reversed characters draw up from, which controls inside quotes show as.</summary>
    public const char ReversedBase = '\uE200';

    // What PETSCII 60 to 7f, and c0 to df, draw.
    private static readonly int[] Graphics60 = [0x2500, 0x2660, 0x1FB72, 0x1FB78, 0x1FB77, 0x1FB76, 0x1FB7A, 0x1FB71, 0x1FB74, 0x256E, 0x2570, 0x256F, 0x1FB7C, 0x2572, 0x2571, 0x1FB7D, 0x1FB7E, 0x2022, 0x1FB7B, 0x2665, 0x1FB70, 0x256D, 0x2573, 0x25CB, 0x2663, 0x1FB75, 0x2666, 0x253C, 0x1FB8C, 0x2502, 0x03C0, 0x25E5];
    // What PETSCII a0 to bf, and e0 to fe, draw.
    private static readonly int[] GraphicsA0 = [0x00A0, 0x258C, 0x2584, 0x2594, 0x2581, 0x258F, 0x2592, 0x2595, 0x1FB8F, 0x25E4, 0x1FB87, 0x251C, 0x2597, 0x2514, 0x2510, 0x2582, 0x250C, 0x2534, 0x252C, 0x2524, 0x258E, 0x258D, 0x1FB88, 0x1FB82, 0x1FB83, 0x2583, 0x1FB7F, 0x2596, 0x259D, 0x2518, 0x2598, 0x259A];

    /// <summary>The Unicode code point PETSCII byte shows as, null where it has none.</summary>
    /// <remarks>
    /// The control bytes 00 to 1f and 80 to 9f have none, and a drive's disk ID can hold any byte, so a control byte is null rather than whatever a font happens to have there.
    /// </remarks>
    public static int? CodePoint(byte b) => b switch {
        < 0x20 => null,
        <= 0x5B => (int)b,
        0x5C => 0x00A3, // £
        0x5D => 0x5D,
        0x5E => 0x2191, // ↑
        0x5F => 0x2190, // ←
        < 0x80 => Graphics60[b - 0x60],
        < 0xA0 => null,
        < 0xC0 => GraphicsA0[b - 0xA0],
        < 0xE0 => Graphics60[b - 0xC0],
        < 0xFF => GraphicsA0[b - 0xE0],
        _ => 0x03C0, // π
    };

    /// <summary>Whether a character is one the screen characters are drawn from, plain or reversed.</summary>
    /// 
    /// <param name="c">The character.</param>
    public static bool IsScreen(char c) => c is >= ScreenBase and <= (char)(ReversedBase + 0xFF);

    /// <summary>PETSCII bytes as what the drive's screen shows them as.</summary>
    /// <remarks>
    /// Inside quotes a control other than return, delete and shifted return shows reversed, as quote mode shows it; any other byte with no glyph gives its code in hex.
    /// </remarks>
    public static string ToScreen(ReadOnlySpan<byte> bytes, bool quoted = true) {
        var text = new StringBuilder(bytes.Length);
        foreach (var b in bytes) {
            // The quote is toggled before it is shown, so it shows plain and what follows it is in
            // quote mode.
            if (b == '"') quoted = !quoted;
            // Each byte with a glyph goes to its place in the screen font: 0x41 is U+E041.
            if (CodePoint(b) is not null) text.Append((char)(ScreenBase + b));
            else if (quoted && b is not (0x0D or 0x14 or 0x8D)) text.Append((char)(ReversedBase + b + 0x40));
            else text.Append($"{{${b:X2}}}");
        }
        return text.ToString();
    }

    /// <summary>PETSCII bytes as the Unicode characters that draw them.</summary>
    /// <remarks>
    /// A byte with no character gives its code in hex.
    /// </remarks>
    public static string ToUnicode(ReadOnlySpan<byte> bytes) {
        var text = new StringBuilder(bytes.Length);
        foreach (var b in bytes)
            if (CodePoint(b) is { } code) text.Append(char.ConvertFromUtf32(code));
            else text.Append($"{{${b:X2}}}");
        return text.ToString();
    }

    /// <summary>Plain ASCII bytes shown as they are, the rest in hex.</summary>
    public static string FromAscii(ReadOnlySpan<byte> bytes) {
        var text = new StringBuilder(bytes.Length);
        foreach (var b in bytes) {
            // A tab, for one, shows as {$09}.
            if (b is >= 0x20 and <= 0x7E) text.Append((char)b);
            else text.Append($"{{${b:X2}}}");
        }
        return text.ToString();
    }

    /// <summary>Up to the A0 a disk's files are padded with: what the name is without the room the 16 bytes leave for it.</summary>
    public static ReadOnlySpan<byte> Unpadded(ReadOnlySpan<byte> name) {
        // Only the first A0 counts, and what follows is dropped. With no A0 the name is whole, and
        // an A0 first gives an empty name.
        var pad = name.IndexOf((byte)0xA0);
        return pad < 0 ? name : name[..pad];
    }
}
