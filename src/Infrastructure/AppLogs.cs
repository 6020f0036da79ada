namespace DiskAnalyzer.Infrastructure;

/// <summary>
/// The program's log files in <see cref="AppPaths.LogDirectory"/>, one a day: "DiskAnalyzer-20260131.log"
/// (a second run on the same day that finds the file taken writes "DiskAnalyzer-20260131_001.log").
/// Today's files are the ones this run writes to, so they are never offered for deletion.
/// </summary>
public static class AppLogs
{
    const string Prefix = "DiskAnalyzer-";

    /// <summary>The path the daily log is written to; the logger puts the date in front of ".log".</summary>
    public static string FilePattern => Path.Combine(AppPaths.LogDirectory, Prefix + ".log");

    /// <summary>The logs of days before today.</summary>
    public static IReadOnlyList<FileInfo> OldFiles() => OldFiles(AppPaths.LogDirectory, DateTime.Now);

    /// <summary>Deletes the logs of days before today, counting those that would not go.</summary>
    public static (int Deleted, int Failed) DeleteOld() => DeleteOld(AppPaths.LogDirectory, DateTime.Now);

    /// <summary>A size as people say it: "512 bytes", "14 KB", "3.2 MB".</summary>
    public static string Describe(long bytes) =>
        bytes < 1024 ? $"{bytes:N0} byte{(bytes == 1 ? "" : "s")}"
        : bytes < 1 << 20 ? $"{bytes / 1024.0:0.#} KB"
        : bytes < 1 << 30 ? $"{bytes / 1048576.0:0.#} MB"
        : $"{bytes / 1073741824.0:0.#} GB";

    internal static IReadOnlyList<FileInfo> OldFiles(string folder, DateTime today)
    {
        var folderInfo = new DirectoryInfo(folder);
        if (!folderInfo.Exists)
            return [];
        var todays = Prefix + today.ToString("yyyyMMdd");
        return folderInfo.GetFiles(Prefix + "*.log")
                         .Where(f => !f.Name.StartsWith(todays, StringComparison.OrdinalIgnoreCase))
                         .ToList();
    }

    internal static (int Deleted, int Failed) DeleteOld(string folder, DateTime today)
    {
        int deleted = 0, failed = 0;
        foreach (var file in OldFiles(folder, today))
        {
            try
            {
                file.Delete();
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
                Serilog.Log.Warning("{File} could not be deleted: {Reason}", file.FullName, ex.Message);
            }
        }
        return (deleted, failed);
    }
}
