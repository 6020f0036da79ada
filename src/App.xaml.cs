using System.Windows;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Infrastructure;
using DiskAnalyzer.KnownDumps;
using Serilog;

namespace DiskAnalyzer;

/// <summary>
/// The program: where the settings, the virus sources and the DATs every window shares are held.
/// Start-up makes the folders, starts the log, reads the settings and puts their colours on before
/// the main window is built, whose views read the settings as they are made.
/// </summary>
public partial class App : Application
{
    /// <summary>What the program remembers between runs; saved by <see cref="SaveSettings"/>.</summary>
    public static AppSettings Settings { get; private set; } = new();

    /// <summary>
    /// The virus checker on the sources the user added. Reads in progress keep the one they
    /// started with; <see cref="VirusSourcesChanged"/> puts a new one here.
    /// </summary>
    public static VirusChecker Viruses { get; private set; } = null!;

    /// <summary>The DAT files the user added, to name known dumps.</summary>
    public static DatLibrary Dats { get; private set; } = null!;

    /// <summary>Set once start-up has run: the settings are read and the paths are known.</summary>
    public static bool Started { get; private set; }

    static VirusChecker NewVirusChecker() => new(AppPaths.XvsLibraryFile, AppPaths.AdfWorkshopFolder);

    /// <summary>Writes the settings to <see cref="AppPaths.SettingsFile"/>. A failed write is logged, not thrown.</summary>
    public static void SaveSettings()
    {
        try
        {
            Settings.Save(AppPaths.SettingsFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning("{File} could not be written: {Reason}", AppPaths.SettingsFile, ex.Message);
        }
    }

    /// <summary>A virus source was added: its files are read afresh, as the old checker keeps what it read.</summary>
    public static void VirusSourcesChanged() => Viruses = NewVirusChecker();

    /// <summary>A DAT was added or removed: the library is read again.</summary>
    public static void DatsChanged() => Dats = new DatLibrary(AppPaths.DatDirectory);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppPaths.EnsureCreated();
        // The log is the one file of this run; "Clean up logs" leaves today's alone.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(AppLogs.FilePattern, rollingInterval: RollingInterval.Day,
                          retainedFileCountLimit: null)
            .CreateLogger();
        Log.Information("Disk Analyzer {Version} started", AppVersion.Current);

        Settings = AppSettings.Load(AppPaths.SettingsFile);
        // The main window's constructor looks its icons and brushes up, so the palette goes first.
        ColorSchemes.Apply(Settings.ColorScheme);
        Viruses = NewVirusChecker();
        Dats = new DatLibrary(AppPaths.DatDirectory);
        Started = true;

        MainWindow = new MainWindow();
        MainWindow.Show();
        if (Settings.AutoUpdate)
            _ = AppUpdates.CheckAtStartAsync(MainWindow);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("Disk Analyzer closed");
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
