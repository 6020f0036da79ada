using System.IO.Compression;
using System.Text.Json;
using DiskAnalyzer.Disks;

namespace DiskAnalyzer.KnownDumps;

/// <summary>A DAT file kept in the library: its file name in the DAT folder and how many roms it lists.</summary>
public sealed record DatInfo(string File, int Entries);

/// <summary>
/// What adding DAT files came to: how many were added, how many of those replaced one of the same
/// name, how many files were no DAT file, and why each of the others could not be read.
/// </summary>
public sealed class DatAddResult
{
    public int Added { get; internal set; }
    public int Replaced { get; internal set; }
    public int NotDats { get; internal set; }
    public List<string> Refused { get; } = [];
}

/// <summary>
/// The DAT files the user added, kept as copies in one folder with a JSON index of them, in the
/// order they were added. Loaded, it holds every rom in memory, so matching reads nothing and
/// may run on several threads at once.
/// </summary>
public sealed class DatLibrary
{
    /// <summary>The index in the DAT folder: the DATs, in the order added.</summary>
    private const string IndexName = "index.json";

    /// <summary>An entry of the index: the copy's file name, its header name and its rom count.</summary>
    private sealed record Listed(string File, string Name, int Entries);

    private readonly List<(DatHeader Header, ILookup<long, DatRom> BySize)> loaded = [];

    /// <summary>Why the DATs cannot be used, as a lower-case sentence; null when they can.</summary>
    public string? Problem { get; }

    public IReadOnlyList<DatInfo> Dats { get; }

    /// <summary>The roms listed in all the DATs together.</summary>
    public int Entries => Dats.Sum(d => d.Entries);

    /// <summary>
    /// Reads the DATs the folder's index lists. Never throws: an index or a DAT that cannot be
    /// read is the library's <see cref="Problem"/>, and no folder or no index is a library of none.
    /// </summary>
    public DatLibrary(string datDirectory)
    {
        List<Listed> index;
        try
        {
            index = ReadIndex(datDirectory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Dats = [];
            Problem = "the list of DAT files could not be read: " + e.Message;
            return;
        }

        Dats = [.. index.Select(l => new DatInfo(l.File, l.Entries))];
        foreach (Listed dat in index)
        {
            try
            {
                using FileStream stream = File.OpenRead(Path.Combine(datDirectory, dat.File));
                DatFile file = DatFile.Read(stream, Path.GetFileNameWithoutExtension(dat.File))
                    ?? throw new DatFormatException("it is no DAT file");
                loaded.Add((file.Header, file.Roms.ToLookup(r => r.Size)));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or DatFormatException)
            {
                // The list stays, so the broken one can be removed in Settings.
                Problem = $"the DAT file {dat.File} could not be read: {e.Message}";
                loaded.Clear();
                return;
            }
        }
    }

    /// <summary>
    /// The roms of every DAT the image matches by size and sums: first as the image file is, then
    /// by the disk's data alone, where that is another match.
    /// </summary>
    public DumpMatches Match(Checksums fileSums, Checksums dataSums, CancellationToken cancel)
    {
        List<KnownDump> matches = [];
        foreach ((DatHeader header, ILookup<long, DatRom> bySize) in loaded)
        {
            cancel.ThrowIfCancellationRequested();
            List<DatRom> ofFile = [.. bySize[fileSums.Size].Where(r => r.Matches(fileSums))];
            matches.AddRange(ofFile.Select(r => new KnownDump("File", r.Game, r.Name, r.Status, header)));
            // An image that is nothing but its data matches the same roms both ways: said once.
            foreach (DatRom r in bySize[dataSums.Size].Where(r => r.Matches(dataSums) && !ofFile.Contains(r)))
                matches.Add(new KnownDump("Data", r.Game, r.Name, r.Status, header));
        }
        return new DumpMatches(matches, loaded.Count);
    }

    /// <summary>Whether the path may be DATs to add: a folder, or a .dat, .xml or .zip file.</summary>
    public static bool CanTry(string path) =>
        Directory.Exists(path)
        || Path.GetExtension(path).ToLowerInvariant() is ".dat" or ".xml" or ".zip";

    /// <summary>
    /// Copies the DATs of a .dat or .xml file, of the .dat and .xml files in a folder and its
    /// folders, or of those in a .zip into the DAT folder, and lists them in its index. A DAT with the
    /// file name or the header name of one already there takes its place. Each DAT is listed as
    /// soon as it is copied, so what was added before a cancel stays.
    /// </summary>
    public static DatAddResult Add(string datDirectory, string path, IProgress<(string Step, double Fraction)>? progress,
                                   CancellationToken cancel)
    {
        Directory.CreateDirectory(datDirectory);
        List<Listed> index = ReadIndex(datDirectory);
        var result = new DatAddResult();
        using ZipArchive? zip = Directory.Exists(path) || !Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase)
            ? null : ZipFile.OpenRead(path);

        // Each source is its name and a way to read it.
        List<(string Name, Func<Stream> Open)> sources =
            zip is not null
                ? [.. zip.Entries.Where(e => e.Name.Length > 0 && IsDatName(e.Name)).Select(e => (e.FullName, (Func<Stream>)e.Open))]
                : Directory.Exists(path)
                    ? [.. Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Where(IsDatName).Order()
                          .Select(f => (f, (Func<Stream>)(() => File.OpenRead(f))))]
                    : [(path, () => File.OpenRead(path))];

        for (int i = 0; i < sources.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            (string name, Func<Stream> open) = sources[i];
            string file = Path.GetFileName(name);
            // The progress dialog takes the fraction in percent, as the export writers give it.
            progress?.Report((file, 100.0 * i / sources.Count));

            byte[] bytes;
            DatFile? dat;
            try
            {
                using (Stream stream = open())
                using (var copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    bytes = copy.ToArray();
                }
                dat = DatFile.Read(new MemoryStream(bytes), Path.GetFileNameWithoutExtension(file));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or DatFormatException)
            {
                result.Refused.Add($"{file}: {e.Message}");
                continue;
            }
            if (dat is null) { result.NotDats++; continue; }

            // The first one of the same name keeps its place in the list; any other goes.
            int at = index.FindIndex(l => Same(l, file, dat.Header.Name));
            foreach (Listed old in index.Where(l => Same(l, file, dat.Header.Name)).ToList())
            {
                index.Remove(old);
                if (!old.File.Equals(file, StringComparison.OrdinalIgnoreCase))
                    File.Delete(Path.Combine(datDirectory, old.File));
            }
            File.WriteAllBytes(Path.Combine(datDirectory, file), bytes);
            var listed = new Listed(file, dat.Header.Name, dat.Roms.Count);
            if (at >= 0) { index.Insert(at, listed); result.Replaced++; }
            else index.Add(listed);
            result.Added++;
            WriteIndex(datDirectory, index);
        }
        progress?.Report(("", 100));
        return result;
    }

    /// <summary>Takes a DAT out of the DAT folder and its index; only the file's name counts.</summary>
    public static void Remove(string datDirectory, FileInfo file)
    {
        List<Listed> index = ReadIndex(datDirectory);
        index.RemoveAll(l => l.File.Equals(file.Name, StringComparison.OrdinalIgnoreCase));
        File.Delete(Path.Combine(datDirectory, file.Name));
        WriteIndex(datDirectory, index);
    }

    private static bool IsDatName(string name) => Path.GetExtension(name).ToLowerInvariant() is ".dat" or ".xml";

    private static bool Same(Listed l, string file, string name) =>
        l.File.Equals(file, StringComparison.OrdinalIgnoreCase) || l.Name.Equals(name, StringComparison.OrdinalIgnoreCase);

    private static List<Listed> ReadIndex(string datDirectory)
    {
        string index = Path.Combine(datDirectory, IndexName);
        if (!File.Exists(index)) return [];
        return JsonSerializer.Deserialize<List<Listed>>(File.ReadAllText(index)) ?? [];
    }

    private static void WriteIndex(string datDirectory, List<Listed> index) =>
        File.WriteAllText(Path.Combine(datDirectory, IndexName), JsonSerializer.Serialize(index, new JsonSerializerOptions { WriteIndented = true }));
}
