namespace DiskAnalyzer.Viruses.Bootblocks;

/// <summary>
/// The databases of the user's ADF-Workshop folder, read once and only read afterwards:
/// <list type="bullet">
/// <item>database_ABB: one bootblock per file (the first 1024 bytes of each file of at least that size);</item>
/// <item>database_EXE: one program per file;</item>
/// <item>the Amiga Bootblock Reader's brainfile.xml, wherever it lies in the folder (see <see cref="AbrDatabase"/>).</item>
/// </list>
/// An entry is named by its file name without the extension. Its category is the path of the
/// sub-folder it lies in ("" at the top), and it counts as a virus when a folder on that path
/// starts with "virus".
/// </summary>
public sealed class AdfWorkshopDatabase
{
    /// <summary>A bootblock of database_ABB.</summary>
    public sealed record BootblockEntry(string Name, string Category, bool IsVirus, byte[] Data);

    /// <summary>A bootblock database_ABB holds that equals the one looked at.</summary>
    public sealed record BootblockMatch(BootblockEntry Entry);

    /// <summary>A program of database_EXE, known by its length and CRC-32.</summary>
    public sealed record FileEntry(string Name, string Category, bool IsVirus, long Length, uint Crc);

    private readonly Dictionary<uint, List<BootblockEntry>> bootblocksByKey;
    private readonly Dictionary<(long, uint), List<FileEntry>> filesByKey;

    private AdfWorkshopDatabase(AbrDatabase? abr, List<BootblockEntry> bootblocks, List<FileEntry> files)
    {
        Abr = abr;
        Bootblocks = bootblocks;
        Files = files;
        bootblocksByKey = bootblocks.GroupBy(b => Key(b.Data)).ToDictionary(g => g.Key, g => g.ToList());
        filesByKey = files.GroupBy(f => (f.Length, f.Crc)).ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>The ABR brainfile, null when the folder holds none.</summary>
    public AbrDatabase? Abr { get; }

    public IReadOnlyList<BootblockEntry> Bootblocks { get; }
    public IReadOnlyList<FileEntry> Files { get; }

    /// <summary>Reads the folder. Bad content throws FormatException, a file that cannot be read IOException.</summary>
    public static AdfWorkshopDatabase Load(string folder)
    {
        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive };
            string? brainfile = Directory.EnumerateFiles(folder, "brainfile.xml", options).Order(StringComparer.Ordinal).FirstOrDefault();
            var bootblocks = new List<BootblockEntry>();
            var files = new List<FileEntry>();
            foreach (var (path, name, category, virus) in Listed(folder, "database_ABB", options))
            {
                byte[] data = File.ReadAllBytes(path);
                if (data.Length >= 1024) bootblocks.Add(new(name, category, virus, data[..1024]));
            }
            foreach (var (path, name, category, virus) in Listed(folder, "database_EXE", options))
            {
                byte[] data = File.ReadAllBytes(path);
                if (data.Length > 0) files.Add(new(name, category, virus, data.Length, Crc32.Compute(data)));
            }
            return new(brainfile == null ? null : AbrDatabase.Load(brainfile), bootblocks, files);
        }
        catch (UnauthorizedAccessException e)
        {
            throw new IOException(e.Message, e);
        }
    }

    /// <summary>The files under the named database folder, each with its name, category and whether that says virus.</summary>
    private static IEnumerable<(string Path, string Name, string Category, bool IsVirus)> Listed(
        string folder, string database, EnumerationOptions options)
    {
        var top = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
        foreach (string root in Directory.EnumerateDirectories(folder, database, top).Order(StringComparer.Ordinal))
            foreach (string path in Directory.EnumerateFiles(root, "*", options).Order(StringComparer.Ordinal))
            {
                string category = Path.GetRelativePath(root, Path.GetDirectoryName(path)!).Replace('\\', '/');
                if (category == ".") category = "";
                bool virus = category.Split('/').Any(s => s.StartsWith("virus", StringComparison.OrdinalIgnoreCase));
                yield return (path, Path.GetFileNameWithoutExtension(path), category, virus);
            }
    }

    /// <summary>
    /// The bootblocks of database_ABB equal to <paramref name="bootblock"/>, leaving out the DOS flags
    /// byte (3) and the checksum (4–7), which differ between copies of the same boot code.
    /// </summary>
    public IReadOnlyList<BootblockMatch> MatchBootblock(byte[] bootblock)
    {
        if (bootblock.Length < 1024 || !bootblocksByKey.TryGetValue(Key(bootblock), out var candidates)) return [];
        return candidates.Where(e => Same(e.Data, bootblock)).Select(e => new BootblockMatch(e)).ToList();
    }

    /// <summary>The programs of database_EXE with the same length and CRC-32 as <paramref name="file"/>.</summary>
    public IEnumerable<FileEntry> MatchFile(byte[] file) =>
        filesByKey.TryGetValue((file.Length, Crc32.Compute(file)), out var found) ? found : [];

    private static uint Key(byte[] b) => Crc32.Append(Crc32.Compute(b.AsSpan(0, 3)), b.AsSpan(8, 1016));

    private static bool Same(byte[] a, byte[] b) =>
        a.AsSpan(0, 3).SequenceEqual(b.AsSpan(0, 3)) && a.AsSpan(8, 1016).SequenceEqual(b.AsSpan(8, 1016));
}
