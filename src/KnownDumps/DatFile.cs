using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using DiskAnalyzer.Disks;

namespace DiskAnalyzer.KnownDumps;

/// <summary>One rom of a DAT file: the game it belongs to, its name, size and whichever sums the DAT gives.</summary>
internal sealed record DatRom(string Game, string Name, long Size, uint? Crc, byte[]? Md5, byte[]? Sha1, byte[]? Sha256, string? Status)
{
    /// <summary>
    /// The size and every sum the DAT gives agree with the image's; a rom with no sum at all
    /// (a "nodump") matches nothing.
    /// </summary>
    public bool Matches(Checksums sums) =>
        Size == sums.Size
        && (Crc is not null || Md5 is not null || Sha1 is not null || Sha256 is not null)
        && (Crc is null || Crc == sums.Crc32)
        && (Md5 is null || Md5.AsSpan().SequenceEqual(sums.Md5))
        && (Sha1 is null || Sha1.AsSpan().SequenceEqual(sums.Sha1))
        && (Sha256 is null || Sha256.AsSpan().SequenceEqual(sums.Sha256));
}

/// <summary>
/// A Logiqx XML DAT file, as TOSEC and the other dump collections publish them: a
/// <c>datafile</c> with a <c>header</c> (name, description, version) and <c>game</c> elements
/// holding <c>rom</c> elements with name, size, crc, md5, sha1, sha256 and status.
/// </summary>
internal sealed record DatFile(DatHeader Header, IReadOnlyList<DatRom> Roms)
{
    /// <summary>
    /// Reads a DAT; null when the stream is no DAT file at all (not XML, or XML of another kind).
    /// Throws DatFormatException for a DAT file that breaks off or holds a rom it cannot read.
    /// </summary>
    public static DatFile? Read(Stream stream, string fallbackName)
    {
        // The DOCTYPE names the Logiqx DTD on the web; it is neither fetched nor needed.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreComments = true };
        using var reader = XmlReader.Create(stream, settings);
        try
        {
            if (reader.MoveToContent() != XmlNodeType.Element || reader.Name != "datafile") return null;
        }
        catch (XmlException)
        {
            return null;                                    // not XML: some other file
        }

        DatHeader header = new(fallbackName, "", "");
        List<DatRom> roms = [];
        string game = "";
        try
        {
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element) continue;
                switch (reader.Name)
                {
                    case "header":
                        var h = XElement.Load(reader.ReadSubtree());
                        header = new(h.Element("name")?.Value.Trim() is { Length: > 0 } name ? name : fallbackName,
                                     h.Element("description")?.Value.Trim() ?? "",
                                     h.Element("version")?.Value.Trim() ?? "");
                        break;
                    case "game" or "machine":
                        game = reader.GetAttribute("name") ?? "";
                        break;
                    case "rom":
                        roms.Add(Rom(reader, game));
                        break;
                }
            }
        }
        catch (XmlException e)
        {
            throw new DatFormatException(e.Message);
        }
        return new DatFile(header, roms);
    }

    private static DatRom Rom(XmlReader reader, string game)
    {
        string name = reader.GetAttribute("name") ?? "";
        string where = $"rom \"{name}\" of \"{game}\"";
        if (!long.TryParse(reader.GetAttribute("size"), NumberStyles.None, CultureInfo.InvariantCulture, out long size))
            throw new DatFormatException($"{where} has no size it can be read by");
        uint? crc = reader.GetAttribute("crc") is { Length: > 0 } c
            ? uint.TryParse(c, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v) ? v
                : throw new DatFormatException($"{where} has a crc that is not hex: {c}")
            : null;
        return new DatRom(game, name, size, crc, Hex(reader, "md5", 16, where), Hex(reader, "sha1", 20, where),
                          Hex(reader, "sha256", 32, where), reader.GetAttribute("status"));
    }

    private static byte[]? Hex(XmlReader reader, string attribute, int length, string where)
    {
        if (reader.GetAttribute(attribute) is not { Length: > 0 } text) return null;
        try
        {
            byte[] bytes = Convert.FromHexString(text);
            if (bytes.Length == length) return bytes;
        }
        catch (FormatException) { }
        throw new DatFormatException($"{where} has an {attribute} that is not {length * 2} hex digits: {text}");
    }
}
