using System.Windows;
using System.Windows.Controls;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Views;

namespace DiskAnalyzer.Dialogs;

/// <summary>
/// One sector on its own: what it is, its fields, how each of its reads came out and its bytes, with
/// a pager to the block before, the block after and the next block of the file it belongs to.
/// </summary>
/// <remarks>
/// It only looks: disk images are never altered in place. It has a fixed width, so Compare can set
/// one beside another for the same block on the other disk.
/// </remarks>
public partial class SectorEditorWindow {
    private readonly DiskAnalysis analysis;
    private int block;

    private SectorEditorWindow(DiskAnalysis analysis) {
        InitializeComponent();
        this.analysis = analysis;
    }

    /// <summary>
    /// Opens a new window on <paramref name="block"/> of the disk and shows it; it stays open beside
    /// the others, so the caller can still place it.
    /// </summary>
    public static SectorEditorWindow Open(Window? owner, DiskAnalysis analysis, int block) {
        var window = new SectorEditorWindow(analysis);
        // WPF refuses an Owner that has not been shown yet, so an unloaded owner leaves the
        // window unowned.
        if (owner is { IsLoaded: true }) window.Owner = owner;
        window.ShowBlock(block);
        window.Show();
        return window;
    }

    private void ShowBlock(int b) {
        var a = analysis;
        block = b;
        Title = $"{a.Disk.Name} · block {block}";
        PositionText.Text = BlockDescriptions.Position(a, block);
        C64Text.Show(DecodeText, BlockDescriptions.Decode(a, block));
        PreviousButton.IsEnabled = block > 0;
        NextButton.IsEnabled = block + 1 < a.Disk.Sectors.Count;
        // Where the chain goes on, or why it does not.
        var next = BlockDescriptions.NextInFile(a, block);
        FollowButton.IsEnabled = next is not null;
        FollowButton.ToolTip = next is { } n ? BlockDescriptions.Position(a, n)
            : a.Volume is CbmVolume cbm ? C64Text.Content(BlockDescriptions.CbmNoNext(cbm, block))
            : "Not followed by another block of a file";

        FieldsGrid.Children.Clear();
        FieldsGrid.RowDefinitions.Clear();
        foreach (var (name, value, ok) in BlockDescriptions.Fields(a, block)) TrackPanel.AddField(FieldsGrid, name, value, ok);

        var sec = a.Disk.Sectors[block];
        ReadText.Text = a.Disk.HasReadResults ? "Read: " + BlockDescriptions.ReadText(sec) : "";
        // Clearing ItemsSource drops the selection to -1, so choosing index 0 below always shows
        // the first read.
        ReadChoice.ItemsSource = null;
        var labels = sec.ReadLabels;
        ReadChoice.ItemsSource = labels.Select((l, i) => $"Read {i + 1} of {labels.Count} · {l}").ToList();
        ReadChoice.Visibility = labels.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (labels.Count > 0) ReadChoice.SelectedIndex = 0;                                // ShowRead then, by SelectionChanged
        else if (sec.State is SectorState.Missing or SectorState.HeaderChecksum or SectorState.DataMissing) Hex.Show([], 0);
        else TrackPanel.ShowRead(Hex, sec.Data, sec.Reads, a.Disk.IsCommodore);
    }

    private void OnReadChosen(object sender, SelectionChangedEventArgs e) {
        // Clearing the items raises this with index -1; nothing is shown for that.
        var reads = analysis.Disk.Sectors[block].Reads;
        if (ReadChoice.SelectedIndex >= 0 && ReadChoice.SelectedIndex < reads.Count)
            TrackPanel.ShowRead(Hex, reads[ReadChoice.SelectedIndex], reads, analysis.Disk.IsCommodore);
    }

    private void OnPrevious(object sender, RoutedEventArgs e) => ShowBlock(block - 1);

    private void OnNext(object sender, RoutedEventArgs e) => ShowBlock(block + 1);

    private void OnFollow(object sender, RoutedEventArgs e) {
        if (BlockDescriptions.NextInFile(analysis, block) is { } next) ShowBlock(next);
    }
}
