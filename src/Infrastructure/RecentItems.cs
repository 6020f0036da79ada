namespace DiskAnalyzer.Infrastructure;

/// <summary>
/// The files and folders opened before, most recent first, one path a line in a file beside the
/// settings. A path opened again moves to the front; the oldest fall off past <see cref="Limit"/>.
/// </summary>
public static class RecentItems
{
    public const int Limit = 10;

    static string File => Path.Combine(AppPaths.Root, "recent.txt");

    /// <summary>Recorded files and folders, most recent first; none when nothing is recorded.</summary>
    public static IReadOnlyList<string> Load() => Load(File);

    /// <summary>Puts <paramref name="path"/> in front. A failed write is logged, not thrown.</summary>
    public static void Add(string path) => Add(File, path);

    internal static IReadOnlyList<string> Load(string file)
    {
        try
        {
            return System.IO.File.ReadAllLines(file).Where(l => l.Length > 0).Take(Limit).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    internal static void Add(string file, string path)
    {
        // A disk inside an archive or a hard-disk file ("set.zip::d1.adf", "game.d64::side B") is
        // recorded as its container, the file that can be opened again.
        var cut = path.IndexOf("::", StringComparison.Ordinal);
        if (cut > 0)
            path = path[..cut];
        // Windows paths ignore case, so another spelling of the same path is not kept twice.
        var items = Load(file).Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
                              .Prepend(path).Take(Limit);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            System.IO.File.WriteAllLines(file, items);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning("{File} could not be written: {Reason}", file, ex.Message);
        }
    }
}
