namespace DiskAnalyzer.Views;

/// <summary>
/// What the search's 'Containing' box asks for, as bytes. Text stands for its characters in the
/// Amiga's character set, ISO 8859-1; text in double quotes likewise, so it may begin with $ or
/// with spaces. A $ or 0x in front makes the rest hex, two digits to a byte, spaces allowed
/// between them: <c>$4E75</c> or <c>0x 4E 75</c>.
/// </summary>
public static class IFF
{
    /// <summary>The bytes the text asks for; FormatException, with a message for the user, when it asks for none.</summary>
    public static byte[] Pattern(string text)
    {
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
            return Latin1(text[1..^1]);
        if (text.StartsWith('$')) return Hex(text[1..]);
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return Hex(text[2..]);
        return Latin1(text);
    }

    private static byte[] Latin1(string text)
    {
        if (text.Length == 0) throw new FormatException("Give some text between the quotes.");
        if (text.FirstOrDefault(c => c > 0xFF) is var c and not '\0')
            throw new FormatException($"'{c}' is not in the Amiga's character set (ISO 8859-1).");
        return System.Text.Encoding.Latin1.GetBytes(text);
    }

    private static byte[] Hex(string digits)
    {
        string joined = string.Concat(digits.Where(c => !char.IsWhiteSpace(c)));
        if (joined.Length == 0) throw new FormatException("Give the hex digits after the $ or 0x.");
        if (joined.FirstOrDefault(c => !char.IsAsciiHexDigit(c)) is var c and not '\0')
            throw new FormatException($"'{c}' is not a hex digit: after $ or 0x come only 0-9 and A-F.");
        if (joined.Length % 2 != 0) throw new FormatException("Hex takes two digits to a byte: one is missing.");
        return Convert.FromHexString(joined);
    }
}
