using System.Windows;

namespace DiskAnalyzer.Infrastructure;

/// <summary>
/// The colour scheme on screen. Each scheme is a palette of brushes under the same keys
/// (Themes/Light.xaml, Themes/Dark.xaml); applying one swaps the palette among the application's
/// resources, so every DynamicResource and resource reference follows at once.
/// </summary>
public static class ColorSchemes
{
    /// <summary>The scheme last applied.</summary>
    public static ColorScheme Current { get; private set; }

    /// <summary>Raised after a scheme is applied, for what looked its brushes up once.</summary>
    public static event Action? Changed;

    public static void Apply(ColorScheme scheme)
    {
        var merged = Application.Current.Resources.MergedDictionaries;
        // The palettes are replaced, never changed, so frozen brushes handed out before stay as they were.
        foreach (var old in merged.Where(IsPalette).ToList())
            merged.Remove(old);
        merged.Insert(0, new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/DiskAnalyzer;component/Themes/{scheme}.xaml"),
        });
        Current = scheme;
        Changed?.Invoke();
    }

    static bool IsPalette(ResourceDictionary d) =>
        d.Source?.OriginalString.Contains("Themes/", StringComparison.OrdinalIgnoreCase) == true;
}
