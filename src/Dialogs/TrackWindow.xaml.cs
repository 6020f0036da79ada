using System.Windows;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Views;

namespace DiskAnalyzer.Dialogs;

/// <summary>
/// The magnifying glass over one track: everything it stores — the data sync, every sector's header and, for the
/// protection track, the bits along it — at a size bigger than the bird's-eye view can give.
/// </summary>
/// <remarks>
/// Always the one window: a second flux pattern is another picture of the same question, and two of them behind
/// the first have helped nobody.
/// </remarks>
public partial class TrackWindow {
    /// <summary>
    /// The one instance. Closed clears it, so the next Open builds a new window.
    /// </summary>
    private static TrackWindow? open;

    private TrackWindow() {
        InitializeComponent();
        Panel.PopOutVisible = false;   // this is already the one; popping it out again is not offered
        Closed += (_, _) => open = null;
    }

    /// <summary>
    /// Show this track in the magnifying glass — the one window, raised if it is already up.
    /// </summary>
    public static void Open(Window? owner, DiskAnalysis analysis, int cylinder, int head) {
        if (open is null) {
            open = new TrackWindow();
            // WPF refuses an Owner that has not been shown yet, so an unloaded owner leaves the
            // window unowned.
            if (owner is { IsLoaded: true }) open.Owner = owner;
            open.Show();
        }
        // Runs for a new window and a reused one alike.
        open.ShowTrack(analysis, cylinder, head);
        open.Activate();
    }

    /// <summary>
    /// Move an open track window to this track; do nothing when none of them is open.
    /// </summary>
    public static void Follow(DiskAnalysis? analysis, int cylinder, int head) {
        if (open is null) return;
        // With no analysis there is nothing to show, so the window closes, and Closed clears open.
        if (analysis is null) {
            open.Close();
            return;
        }

        open.ShowTrack(analysis, cylinder, head);
    }

    private void ShowTrack(DiskAnalysis analysis, int cylinder, int head) {
        // Head 1 is called the upper side; any other value the lower.
        Title = $"{analysis.Disk.Name} · cylinder {cylinder}, {(head == 1 ? "upper" : "lower")} side";
        Panel.Show(analysis, cylinder, head, null);
    }
}
