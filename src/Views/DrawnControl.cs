using System.Windows;
using System.Windows.Media;
using DiskAnalyzer.Infrastructure;

namespace DiskAnalyzer.Views;

/// <summary>
/// The base for a control that draws itself.
///
/// While it is loaded, the control redraws whenever `ColorSchemes.Changed` is raised, so that
/// what it drew follows the current colour scheme.
/// </summary>
public abstract class DrawnControl : FrameworkElement
{
    protected DrawnControl()
    {
        // Subscribe only while loaded: the handler holds the control, so leaving it on
        // ColorSchemes.Changed after unloading would keep redrawing and keep the control
        // reachable.
        Loaded += (_, _) => ColorSchemes.Changed += InvalidateVisual;
        Unloaded += (_, _) => ColorSchemes.Changed -= InvalidateVisual;
        SnapsToDevicePixels = true;
    }

    /// <summary>
    /// A missing key, or a resource that is not a Brush, draws magenta rather than throwing.
    /// </summary>
    protected Brush Res(string key) =>
        TryFindResource(key) as Brush ?? Brushes.Magenta;

    protected FormattedText Text(
        string text, double size, Brush brush, bool bold = false, bool mono = true) =>
        new(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(mono ? new("Consolas") : new("Segoe UI"),
                         FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal,
                         FontStretches.Normal),
            size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// Text wider or taller than the cell gets a negative offset and spills equally on both sides.
    /// </summary>
    protected static void Centre(DrawingContext dc, FormattedText text, Rect cell) =>
        dc.DrawText(
            text,
            new(cell.X + (cell.Width - text.Width) / 2,
                cell.Y + (cell.Height - text.Height) / 2));
}
