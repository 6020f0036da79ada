namespace DiskAnalyzer.Infrastructure;

/// <summary>Where the program keeps its settings, logs, DATs and the virus sources the user added.</summary>
public static class AppPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskAnalyzer");

    public static string SettingsFile => Path.Combine(Root, "settings.json");
    public static string LogDirectory => Path.Combine(Root, "Logs");
    public static string DatDirectory => Path.Combine(Root, "DATs");
    public static string PluginDirectory => Path.Combine(Root, "Plugins");
    public static string XvsLibraryFile => Path.Combine(PluginDirectory, "xvs.library");
    public static string AdfWorkshopFolder => Path.Combine(PluginDirectory, "ADF-Workshop");

    /// <summary>Makes the folders the program writes to.</summary>
    public static void EnsureCreated()
    {
        foreach (var folder in new[] { Root, LogDirectory, DatDirectory, PluginDirectory })
            Directory.CreateDirectory(folder);
    }
}
