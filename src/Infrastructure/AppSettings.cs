using System.Text.Json;
using System.Text.Json.Serialization;

namespace DiskAnalyzer.Infrastructure;

/// <summary>
/// What the program remembers between runs, kept as JSON in <see cref="AppPaths.SettingsFile"/>.
/// A missing or unreadable file gives the defaults: no folders, the Light scheme, no update check
/// at start.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The folder listed last; the open dialogs start there.</summary>
    public string LastFolder { get; set; } = "";

    /// <summary>The Windows folder the File Manager showed last.</summary>
    public string WindowsFolder { get; set; } = "";

    public ColorScheme ColorScheme { get; set; } = ColorScheme.Light;

    /// <summary>Look for updates when the program starts.</summary>
    public bool AutoUpdate { get; set; }

    /// <summary>Where the update check reads its manifest, <c>{"version": …, "page": …}</c>.</summary>
    public string UpdateUrl { get; set; } = "https://disk-analyzer.example/update.json";

    /// <summary>The main window's place and size when it closed; null before the first close.</summary>
    public SavedPlacement? Placement { get; set; }

    /// <summary>A window's bounds when it is neither maximised nor minimised, and whether it was maximised.</summary>
    public sealed record SavedPlacement(double Left, double Top, double Width, double Height, bool Maximized);

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The settings in <paramref name="file"/>, or the defaults when it is missing or unreadable.</summary>
    public static AppSettings Load(string file)
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file), Json) ?? new AppSettings();
        }
        catch (FileNotFoundException) { return new AppSettings(); }
        catch (DirectoryNotFoundException) { return new AppSettings(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Serilog.Log.Warning("{File} could not be read, the defaults are used: {Reason}", file, ex.Message);
            return new AppSettings();
        }
    }

    /// <summary>Writes the settings to <paramref name="file"/>; may throw IOException or UnauthorizedAccessException.</summary>
    public void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        File.WriteAllText(file, JsonSerializer.Serialize(this, Json));
    }
}
