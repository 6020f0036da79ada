/*
 * Exercises the application's infrastructure against real files and a local HTTP server: settings
 * round-trips, the recent-items list, log clean-up and size wording, and the update check. Each
 * test gets its own temporary folder from the field initializer, and Dispose deletes it
 * recursively, so no files are shared. The update tests start an HttpListener on a port FreePort
 * has just found free, answer one request with a canned manifest, and compare the checker's answer
 * with the expected status.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DiskAnalyzer.Infrastructure;
using Xunit;

namespace DiskAnalyzer.Tests;

public sealed class AppTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("app-tests-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        // The "sub" folder does not exist yet, so this round trip also needs Save to create the
        // missing directory.
        var file = Path.Combine(folder, "sub", "settings.json");
        new AppSettings
        {
            LastFolder = @"C:\Disks", WindowsFolder = @"D:\Out", ColorScheme = ColorScheme.Dark, AutoUpdate = true,
            Placement = new(10, 20, 800, 600, true),
        }.Save(file);

        var read = AppSettings.Load(file);

        Assert.Equal((@"C:\Disks", @"D:\Out", ColorScheme.Dark, true), (read.LastFolder, read.WindowsFolder, read.ColorScheme, read.AutoUpdate));
        // This passes only if SavedPlacement compares by value, since a new instance is built for
        // the comparison.
        Assert.Equal(new AppSettings.SavedPlacement(10, 20, 800, 600, true), read.Placement);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void MissingOrBrokenSettingsGiveTheDefaults(string? text)
    {
        var file = Path.Combine(folder, "settings.json");
        // The null case writes no file, so Load meets a missing file; the other case writes text
        // that is not JSON. Both must give the defaults.
        if (text is not null)
            File.WriteAllText(file, text);

        var read = AppSettings.Load(file);

        Assert.Equal(("", ColorScheme.Light, false), (read.LastFolder, read.ColorScheme, read.AutoUpdate));
    }

    [Fact]
    public void RecentItemsPutTheLatestFirstOnceAndKeepTheLimit()
    {
        var file = Path.Combine(folder, "recent.txt");
        RecentItems.Add(file, @"C:\a.adf");
        RecentItems.Add(file, @"C:\b");
        // This differs from the first path only in case. Passing the two-item check below needs
        // Add to drop the older entry, match paths without regard to case, and put the new
        // spelling first.
        RecentItems.Add(file, @"c:\A.ADF");
        Assert.Equal([@"c:\A.ADF", @"C:\b"], RecentItems.Load(file));
        // For a path to an entry inside an archive, only the archive's path is stored.
        RecentItems.Add(file, @"C:\set.zip::d1.adf");
        Assert.Equal(@"C:\set.zip", RecentItems.Load(file)[0]);

        // Limit further adds push every older item out. The count stays at Limit,
        // "C:\{Limit-1}.adf" comes first and "C:\b" is gone.
        for (var i = 0; i < RecentItems.Limit; i++)
            RecentItems.Add(file, $@"C:\{i}.adf");
        Assert.Equal(RecentItems.Limit, RecentItems.Load(file).Count);
        Assert.Equal($@"C:\{RecentItems.Limit - 1}.adf", RecentItems.Load(file)[0]);
        Assert.DoesNotContain(@"C:\b", RecentItems.Load(file));
    }

    [Fact]
    public void CleaningUpLogsKeepsTodaysAndDeletesOlderOnes()
    {
        // A fixed "today" keeps the result independent of the clock.
        var today = new DateTime(2026, 3, 2, 9, 0, 0);
        foreach (var name in new[] { "DiskAnalyzer-20260302.log", "DiskAnalyzer-20260302_001.log",
                                     "DiskAnalyzer-20260301.log", "DiskAnalyzer-20251231.log", "notes.txt" })
            File.WriteAllText(Path.Combine(folder, name), "0123456789");

        // Only the two logs from earlier days count as old. Today's numbered log and the file that
        // is not a log are left alone.
        Assert.Equal(2, AppLogs.OldFiles(folder, today).Count);
        Assert.Equal((2, 0), AppLogs.DeleteOld(folder, today));
        Assert.Equal(["DiskAnalyzer-20260302.log", "DiskAnalyzer-20260302_001.log", "notes.txt"],
                     Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // A folder that does not exist gives an empty list rather than an exception.
        Assert.Empty(AppLogs.OldFiles(Path.Combine(folder, "none"), today));
    }

    [Theory]
    [InlineData(1023L, "1,023 bytes")]
    [InlineData(1536L, "1.5 KB")]
    [InlineData(3L << 20, "3 MB")]
    public void LogSizesAreSaidInTheirUnit(long bytes, string said)
    {
        // With the invariant culture the separators are fixed: 1536 / 1024 = 1.5 gives "1.5 KB", 3
        // << 20 = 3,145,728 gives "3 MB", and 1023 stays in bytes with a thousands comma.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        Assert.Equal(said, AppLogs.Describe(bytes));
    }

    [Theory]
    [InlineData("""{"version": "1.3.0", "page": "http://x/"}""", UpdateStatus.Newer)]
    [InlineData("""{"version": "v1.2", "page": "http://x/"}""", UpdateStatus.UpToDate)]
    [InlineData("""{"page": "http://x/"}""", UpdateStatus.CouldNotCheck)]
    public async Task UpdateCheckComparesTheManifestWithTheRunningVersion(string manifest, UpdateStatus expected)
    {
        // The running version is "1.2.0": "1.3.0" is newer, "v1.2" with its leading v reads as the
        // same version, and a manifest with no version cannot be judged.
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The server task accepts exactly one request, writes the manifest and closes the
        // response.
        var serving = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(manifest);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        var answer = await UpdateCheck.RunAsync($"http://127.0.0.1:{port}/update-manifest.json", "1.2.0");
        // Awaiting the server surfaces any exception it threw.
        await serving;

        Assert.Equal(expected, answer.Status);
        if (expected == UpdateStatus.Newer)
            Assert.Equal(("1.3.0", "http://x/"), (answer.Version, answer.Page));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task UpdateCheckWithNoServerCouldNotCheck(bool http)
    {
        // Two failures: a free port where nothing listens, and a string that is no address. Each
        // must give CouldNotCheck with a Problem text.
        var answer = await UpdateCheck.RunAsync(http ? $"http://127.0.0.1:{FreePort()}/update.json" : "not an address", "1.0.0");

        Assert.Equal(UpdateStatus.CouldNotCheck, answer.Status);
        Assert.NotNull(answer.Problem);
    }

    static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is stopped straight away to
        // release the port for the test's own server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
