using System.Windows;

namespace DiskAnalyzer.Dialogs;

/// <summary>
/// The File Manager's Select: a name pattern, and whether folders that match are taken too. Modal;
/// Cancel gives nothing.
/// </summary>
public partial class SelectDialog {
    private SelectDialog(string place) {
        InitializeComponent();
        HeadingText.Text = "Select in " + place;
        HeadingText.ToolTip = place;          // Paths are what ellipsis is for.
        Loaded += (_, _) => { PatternBox.Focus(); PatternBox.SelectAll(); };
    }

    /// <summary>The pattern and whether folders are included, or null when the person cancelled.</summary>
    public static (string Pattern, bool IncludeFolders)? Ask(Window? owner, string place) {
        var dialog = new SelectDialog(place);
        // WPF refuses an Owner that has not been shown, so a missing or unloaded owner falls back
        // to centring on the screen.
        if (owner is { IsLoaded: true }) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return dialog.ShowDialog() == true ? (dialog.PatternBox.Text, dialog.FoldersBox.IsChecked == true) : null;
    }

    private void OnSelect(object sender, RoutedEventArgs e) => DialogResult = true;
}
