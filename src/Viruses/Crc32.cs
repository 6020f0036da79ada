namespace DiskAnalyzer.Viruses;

/// <summary>
/// The standard reflected CRC-32 (polynomial 0xEDB88320), initial value all
/// ones, inverted at the end.
/// </summary>
public static class Crc32
{
    private static readonly uint[] Table = MakeTable();

    private static uint[] MakeTable()
    {
        var table = new uint[256];

        for (uint n = 0; n < 256; n++)
        {
            uint c = n;

            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;

            table[n] = c;
        }

        return table;
    }

    /// <summary>
    /// The checksum of <paramref name="data"/>.
    /// </summary>
    public static uint Compute(ReadOnlySpan<byte> data) => Append(0, data);

    /// <summary>
    /// The same checksum built up over several spans of the same data.
    /// </summary>
    public static uint Append(uint crc, ReadOnlySpan<byte> data)
    {
        // The inversions cancel, so a result can be passed back in: Append(Compute(a), b) equals
        // the checksum of a followed by b. Compute's 0 becomes all ones here.
        crc = ~crc;

        foreach (byte b in data)
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);

        return ~crc;
    }
}
