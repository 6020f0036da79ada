using System.Windows;

namespace DiskAnalyzer.Infrastructure;

/// <summary>
/// The main window's place and size, kept in the settings from one run to the next. A place that
/// is no longer on any screen (a monitor unplugged since) is not restored.
/// </summary>
public static class WindowPlacement
{
    /// <summary>Puts the window where it was; called before it is first shown.</summary>
    public static void Restore(Window window)
    {
        if (App.Settings.Placement is not { } p || p.Width <= 0 || p.Height <= 0)
            return;
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                              SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        if (!screen.IntersectsWith(new Rect(p.Left, p.Top, p.Width, p.Height)))
            return;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = p.Left;
        window.Top = p.Top;
        window.Width = p.Width;
        window.Height = p.Height;
        if (p.Maximized)
            window.WindowState = WindowState.Maximized;
    }

    /// <summary>Records where the window is; a maximised or minimised one by the bounds it returns to.</summary>
    public static void Save(Window window)
    {
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
            : window.RestoreBounds;
        if (bounds.IsEmpty)
            return;
        App.Settings.Placement = new(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                                     window.WindowState == WindowState.Maximized);
        App.SaveSettings();
    }
}
