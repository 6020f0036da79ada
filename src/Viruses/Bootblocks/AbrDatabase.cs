using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace DiskAnalyzer.Viruses.Bootblocks;

/// <summary>
/// The Amiga Bootblock Reader's brainfile: brainfile.xml, with searchbrain.xml and catlist.xml
/// beside it when they are there. Each &lt;Bootblock&gt; has a Name, a Class (the abbreviation of a
/// category in catlist.xml; "v" is a virus), a CRC (hex CRC-32 of the 1024 bytes) and a Recog of
/// seven "offset,value" pairs that must all hold. searchbrain.xml's Recog is a text searched for
/// anywhere in the bootblock, asked only when the brainfile knows nothing.
/// </summary>
public sealed class AbrDatabase
{
    /// <summary>One bootblock the brainfile knows; Type is its category's name.</summary>
    public sealed record Entry(string Name, string Type, bool IsVirus, uint? Crc, (int Offset, int Value)[]? Recog);

    private readonly List<(Entry Entry, byte[] Text)> searches;

    private AbrDatabase(List<Entry> entries, List<(Entry, byte[])> searches)
    {
        Entries = entries;
        this.searches = searches;
    }

    /// <summary>The brainfile's bootblocks (searchbrain.xml's not counted).</summary>
    public IReadOnlyList<Entry> Entries { get; }

    /// <summary>Reads brainfile.xml and what lies beside it; XmlException becomes FormatException.</summary>
    public static AbrDatabase Load(string brainfile)
    {
        string folder = Path.GetDirectoryName(brainfile)!;
        var categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string catlist = Path.Combine(folder, "catlist.xml");
        if (File.Exists(catlist))
            foreach (XElement c in Read(catlist).Descendants("Category"))
                categories[Text(c, "abbrev")] = Text(c, "Name");

        Entry Make(XElement b, (int, int)[]? recog, uint? crc)
        {
            string cls = Text(b, "Class");
            return new(Text(b, "Name"), categories.GetValueOrDefault(cls, cls),
                       cls.Equals("v", StringComparison.OrdinalIgnoreCase), crc, recog);
        }

        var entries = Read(brainfile).Descendants("Bootblock")
            .Select(b => Make(b, Pairs(Text(b, "Recog")),
                uint.TryParse(Text(b, "CRC"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint crc) ? crc : null))
            .ToList();

        var searches = new List<(Entry, byte[])>();
        string searchbrain = Path.Combine(folder, "searchbrain.xml");
        if (File.Exists(searchbrain))
            foreach (XElement b in Read(searchbrain).Descendants("Bootblock"))
                if (Text(b, "Recog") is { Length: > 0 } text)
                    searches.Add((Make(b, null, null), text.Select(ch => (byte)ch).ToArray()));

        return new(entries, searches);
    }

    /// <summary>Every brainfile entry whose CRC or Recog fits; failing those, the searchbrain entries whose text is found.</summary>
    public IReadOnlyList<Entry> Match(byte[] bootblock)
    {
        uint crc = Crc32.Compute(bootblock.AsSpan(0, Math.Min(1024, bootblock.Length)));
        var found = Entries.Where(e => e.Crc == crc ||
            e.Recog != null && e.Recog.All(p => p.Offset >= 0 && p.Offset < bootblock.Length && bootblock[p.Offset] == p.Value)).ToList();
        if (found.Count == 0)
            found = searches.Where(s => bootblock.AsSpan().IndexOf(s.Text) >= 0).Select(s => s.Entry).ToList();
        return found;
    }

    /// <summary>Seven offset,value pairs, or null when the text does not hold fourteen numbers.</summary>
    private static (int, int)[]? Pairs(string recog)
    {
        string[] items = recog.Split(',');
        if (items.Length < 14) return null;
        var numbers = new int[14];
        for (int i = 0; i < 14; i++)
            if (!int.TryParse(items[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        return Enumerable.Range(0, 7).Select(i => (numbers[2 * i], numbers[2 * i + 1])).ToArray();
    }

    private static string Text(XElement e, string name) => e.Element(name)?.Value.Trim() ?? "";

    private static XDocument Read(string path)
    {
        try { return XDocument.Load(path); }
        catch (XmlException e) { throw new FormatException($"{Path.GetFileName(path)} is not readable XML: {e.Message}", e); }
    }
}
