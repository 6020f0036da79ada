namespace DiskAnalyzer.Dialogs;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Views;

/// <summary>Two disks compared: block for block, or file by file.</summary>
public partial class CompareWindow : Window
{
    private readonly ObservableCollection<string> choices;
    private readonly Dictionary<string, DiskAnalysis> read = new(StringComparer.OrdinalIgnoreCase);
    private string herePath;
    private Side here;
    private Side there;
    private CompareRow files;
    private CompareRow current;
    private CancellationTokenSource work;

    /// <summary>A side of the comparison: a disk, an archived partition, or a folder – read when chosen.</summary>
    private sealed record Side(string Path, DiskAnalysis Disk)
    {
        /// <summary>Disk or folder.</summary>
        public bool IsFolder => this.Disk == null;
    }

    private CompareWindow(DiskAnalysis analysis, IReadOnlyList<string> images, string with, bool showFiles)
    {
        this.InitializeComponent();
        // The window's own disk goes in the cache, so comparing it never reads it a second time.
        this.read[analysis.Disk.Path] = analysis;
        this.herePath = analysis.Disk.Path;
        this.ShowHeading(analysis.Disk.Name);
        var choices = new ObservableCollection<string>();
        foreach (string choice in images.Where(p => !string.Equals(p, analysis.Disk.Path, StringComparison.OrdinalIgnoreCase)))
        {
            choices.Add(choice);
        }

        this.choices = choices;
        this.CompareBox.ItemsSource = this.choices;
        if (with != null)
        {
            this.CompareBox.Text = with;
        }
        else
        {
            this.CompareBox.SelectedItem = this.choices.FirstOrDefault();
        }

        if (showFiles)
        {
            this.FilesChip.IsChecked = true;
        }

        // Runs last, so a folder named by either side turns Blocks off even if it was asked for.
        this.AllowBlocks();
    }

    /// <summary>Opens one disk's comparison; <paramref name="files"/> shows it file by file rather than block by block.</summary>
    public static void Open(Window owner, DiskAnalysis analysis, IReadOnlyList<string> images, string with = null, bool files = false)
    {
        var window = new CompareWindow(analysis, images, with, files);
        // WPF refuses an owner that has not been shown yet, so the window then opens on its own.
        if (owner != null && owner.IsLoaded)
        {
            window.Owner = owner;
        }

        window.Show();
    }

    /// <summary>
    /// Closing stops any read or walk, and its progress no longer writes to the window.
    /// </summary>
    private void OnClosed(object sender, EventArgs e) => this.work?.Cancel();

    // The heading names the disk open at the moment, and its path as a tooltip.
    private void ShowHeading(string name)
    {
        this.HeadingText.Text = name;
        this.HeadingText.ToolTip = this.herePath;
        this.Title = "Compare · " + name;
    }

    /// <summary>
    /// A KryoFlux folder counts as a disk, so only a plain folder rules out Blocks.
    /// </summary>
    private static bool IsFolder(string path) => Directory.Exists(path) && DiskReaders.KryoFluxFolder(path) == null;

    private static string NameOf(string path)
    {
        // A "::" after the first character splits a container from its entry: "C:\d\a.zip::b.adf"
        // names "a.zip › b.adf".
        int inner = path.IndexOf("::", StringComparison.Ordinal);
        if (inner > 0)
        {
            return Path.GetFileName(path.Substring(0, inner)) + " › " + path.Substring(inner + 2);
        }

        // Trailing slashes are trimmed so a folder gives its own name; a drive root gives an empty
        // name, so the whole path is shown.
        string name = Path.GetFileName(path.TrimEnd('\\', '/'));
        return name.Length > 0 ? name : path;
    }

    // A path named opens what it is – a KryoFlux folder, an archive or a
    // partitioned disk sends back its first entry – and the dropdown then
    // lists its other entries, which all compare.
    private string Resolve(string path)
    {
        string inside = DiskReaders.KryoFluxFolder(path);
        if (inside != null)
        {
            return inside;
        }

        // An archive lists its entries; a hard disk file lists its partitions only if the file
        // exists; anything else lists nothing.
        IReadOnlyList<string> items = DiskReaders.IsArchive(path)
            ? DiskReaders.ArchiveEntries(path)
            : DiskReaders.IsHardDiskFile(path) && File.Exists(path) ? DiskReaders.PartitionEntries(path) : [];
        foreach (string item in items)
        {
            // Naming the same container again adds no duplicate entries.
            if (!this.choices.Contains(item, StringComparer.OrdinalIgnoreCase))
            {
                this.choices.Add(item);
            }
        }

        // With nothing listed, the path itself is used.
        return items.FirstOrDefault() ?? path;
    }

    // The heading disk changes: its partitions join the dropdown, to compare.
    private void SetHere(string path)
    {
        // The result on show is not cleared; the next Compare reads the new side.
        this.herePath = this.Resolve(path);
        this.ShowHeading(NameOf(this.herePath));
        this.AllowBlocks();
    }

    private void SetThere(string path)
    {
        this.CompareBox.Text = this.Resolve(path);
        this.AllowBlocks();
    }

    // Blocks is a sector view, and a folder has none: the Blocks chip is only
    // offered when both sides are disks.
    private void AllowBlocks()
    {
        // The chips may not exist yet when this is reached during construction.
        if (this.BlocksChip == null)
        {
            return;
        }

        // Trimmed just as OnCompare trims it, so both judge the same path.
        bool folder = IsFolder(this.herePath) || IsFolder(this.CompareBox.Text.Trim());
        this.BlocksChip.IsEnabled = !folder;
        // Checking Files raises OnWhatChecked, which switches the view.
        if (folder && this.BlocksChip.IsChecked == true)
        {
            this.FilesChip.IsChecked = true;
        }
    }

    private void OnWithChanged(object sender, TextChangedEventArgs e) => this.AllowBlocks();

    private void OnWithKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            this.OnCompare(sender, e);
        }
    }

    // Browse offers what can be compared: a disk image or a folder.
    private void OnBrowseHere(object sender, RoutedEventArgs e) => this.Browse((Button)sender, this.SetHere);

    private void OnBrowseThere(object sender, RoutedEventArgs e) => this.Browse((Button)sender, this.SetThere);

    private void Browse(Button button, Action<string> chosen)
    {
        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var file = new MenuItem { Header = "Disk image" };
        file.Click += (_, _) =>
        {
            var open = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose a disk image",
                Filter = "Disk images (*.adf;*.adz;*.dms;*.scp;*.ipf;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz)|*.adf;*.adz;*.dms;*.scp;*.ipf;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz|All files|*.*",
                InitialDirectory = Directory.Exists(App.Settings.LastFolder) ? App.Settings.LastFolder : string.Empty,
            };
            if (open.ShowDialog(this) == true)
            {
                chosen(open.FileName);
            }
        };
        var folder = new MenuItem { Header = "Folder" };
        folder.Click += (_, _) =>
        {
            var browse = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder" };
            if (browse.ShowDialog(this) == true)
            {
                chosen(browse.FolderName);
            }
        };
        menu.Items.Add(file);
        menu.Items.Add(folder);
        // The menu opens below the button that was clicked.
        menu.IsOpen = true;
    }

    // Dropping on the heading strip names what this window compares against;
    // dropping on the comparison rows below names what is compared with it.
    private static bool Over(FrameworkElement element, DragEventArgs e)
    {
        Point at = e.GetPosition(element);
        return at.X >= 0 && at.Y >= 0 && at.X < element.ActualWidth && at.Y < element.ActualHeight;
    }

    private Action<string> DropTarget(DragEventArgs e)
    {
        string[] path = e.Data.GetData(DataFormats.FileDrop) as string[];
        // Only the first dropped path counts, and only if the main window could open it.
        if (path == null || path.Length == 0 || !MainWindow.CanOpen(path[0]))
        {
            return null;
        }

        // No file read: the heading strip names this side, the rows below it
        // the other – never a drop waited on.
        if (Over(this.HeadingRow, e))
        {
            return this.SetHere;
        }

        // A drop anywhere else, such as the margin, is refused.
        return Over(this.WithRow, e) || Over(this.ResultCard, e) ? (Action<string>)this.SetThere : null;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = this.DropTarget(e) == null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        Action<string> target = this.DropTarget(e);
        // A non-null target means the drop held at least one path, so the cast and index hold.
        target?.Invoke(((string[])e.Data.GetData(DataFormats.FileDrop))[0]);
        e.Handled = true;
    }

    private async void OnCompare(object sender, RoutedEventArgs e)
    {
        string therePath = this.CompareBox.Text.Trim();
        if (therePath.Length == 0)
        {
            this.CompareSummary.Text = "Choose what to compare with";
            return;
        }

        this.work?.Cancel();
        var cts = new CancellationTokenSource();
        this.work = cts;
        // Both sides and the cached file tree are reset first, so a chip switch during the read
        // cannot show the pair from before.
        this.here = this.there = null;
        this.files = this.current = null;
        this.ClearResult();
        // Tracks which side is being read, so an error names the disk that failed, not always this
        // side.
        string reading = this.herePath;
        try
        {
            this.here = await this.Load(this.herePath, cts.Token).ConfigureAwait(true);
            reading = therePath;
            this.there = await this.Load(therePath, cts.Token).ConfigureAwait(true);
            await this.ShowResult(cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Another comparison was chosen: the window speaks only for the last one.
        }
        catch (Exception error) when (error is DiskFormatException or IOException or UnauthorizedAccessException)
        {
            // A disk that will not read, a folder that cannot be walked, a file
            // that vanishes mid-way: its message, never an unhandled crash.
            if (ReferenceEquals(this.work, cts))
            {
                // Only the newest comparison reports: a failure from one that has since been
                // replaced is silent.
                this.CompareSummary.Text = NameOf(reading) + " could not be read: " + error.Message;
            }
        }
    }

    // Reads a side: a folder is listed later, a disk already read – the one the
    // window was made from, or one compared with before – is reused, and any
    // other is read now, by a worker, off the window.
    private async Task<Side> Load(string path, CancellationToken cancel)
    {
        if (IsFolder(path))
        {
            return new Side(path, null); // Listed when both sides are known: blocks need disks.
        }

        // Disks are cached by path, ignoring case; folders never are, so each comparison walks
        // them again.
        if (this.read.TryGetValue(path, out DiskAnalysis held))
        {
            return new Side(path, held);
        }

        string name = NameOf(path);
        this.CompareSummary.Text = "Reading " + name;
        var progress = new Progress<(string What, double Fraction)>(p =>
        {
            // Progress posts to the window's thread and may arrive after a newer comparison has
            // started, so reports from a cancelled read are dropped rather than overwrite the
            // newer status.
            if (!cancel.IsCancellationRequested)
            {
                this.CompareSummary.Text = name + ": " + p.What; // The disk's named step.
            }
        });
        DiskAnalysis analysis = await Task.Run(
            () => DiskAnalysis.Run(DiskReaders.Open(path, progress, cancel), null, null, progress, cancel), cancel).ConfigureAwait(true);
        // Only a successful read is kept; one that failed or was cancelled is read again the next
        // time it is named.
        this.read[path] = analysis;
        return new Side(path, analysis);
    }

    private void ClearResult()
    {
        this.CompareSummary.Text = string.Empty;
        this.CompareTree.Items.Clear();
        this.FileList.ItemsSource = null;
        this.FilesBar.Visibility = Visibility.Collapsed;
        this.ShowSame.Content = "Same";
        this.ShowDifferent.Content = "Different";
        this.ShowOnlyHere.Content = "Only here";
        this.ShowOnlyThere.Content = "Only there";
    }

    // Blocks or Files: the sides already read are shown again the other way.
    private async void OnWhatChecked(object sender, RoutedEventArgs e)
    {
        if (this.FileList == null)
        {
            return; // Before InitializeComponent – chip construction.
        }

        bool files = this.FilesChip.IsChecked == true;
        this.ShowPanel.Visibility = files ? Visibility.Visible : Visibility.Collapsed;
        this.FileList.Visibility = files ? Visibility.Visible : Visibility.Collapsed;
        this.CompareTree.Visibility = files ? Visibility.Collapsed : Visibility.Visible;
        this.ClearResult();
        // Both sides may have been read already – show them right away – or not
        // yet, or for other paths than those named now.
        if (this.here == null || this.there == null || this.here.Path != this.herePath || this.there.Path != this.CompareBox.Text.Trim())
        {
            return;
        }

        // Switching the view replaces any comparison still running, so only this one may write the
        // result.
        this.work?.Cancel();
        var cts = new CancellationTokenSource();
        this.work = cts;
        try
        {
            await this.ShowResult(cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Another comparison was chosen: the window speaks only for the last one.
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A file read a moment ago and gone now – its message, not a crash.
            if (ReferenceEquals(this.work, cts))
            {
                this.CompareSummary.Text = "Could not be compared: " + error.Message;
            }
        }
    }

    // Shows both sides: the block diff if both are disks, the file list if either
    // is a disk, a folder, or a KryoFlux folder.
    private async Task ShowResult(CancellationToken cancel)
    {
        if (this.here == null || this.there == null)
        {
            return; // Cancelled by a newer comparison before this one finished reading.
        }

        if (this.BlocksChip.IsChecked == true)
        {
            // With a folder on either side Blocks shows nothing.
            if (this.here.Disk is { } a && this.there.Disk is { } b)
            {
                this.ShowComparison(a, b);
            }

            return;
        }

        // A disk without a file system has no files to compare.
        foreach (Side side in new[] { this.here, this.there })
        {
            // Both sides are checked before any walk, so neither is listed in vain.
            if (side.Disk is { Volume: { HasFileSystem: false } } disk)
            {
                this.CompareSummary.Text = disk.Disk.IsCommodore
                    ? disk.Disk.Name + ": " + disk.Volume.FileSystemName + ". No files to compare."
                    : disk.Disk.Name + " is not a DOS disk: no files to compare.";
                return;
            }
        }

        // The file tree is built once per comparison and kept across Blocks and Files switches;
        // OnCompare clears it.
        if (this.files == null)
        {
            var progress = new Progress<string>(where =>
            {
                if (!cancel.IsCancellationRequested)
                {
                    this.CompareSummary.Text = "Comparing " + where;
                }
            });
            // The sides are copied to locals because the worker runs while a newer OnCompare may
            // set the fields to null; the lambda must not read them after that.
            Side hereSide = this.here, thereSide = this.there;
            this.files = await Task.Run(() => FileCompare.Compare(Entries(hereSide, cancel), Entries(thereSide, cancel), progress, cancel), cancel).ConfigureAwait(true);
        }

        this.current = this.files;
        this.ShowFiles();
    }

    // A side's files, in whichever form it takes: a disk's volume, or a plain
    // folder walked now.
    private static SideEntry Entries(Side side, CancellationToken cancel) =>
        side.Disk is { } disk ? SideEntry.FromVolume(disk.Volume) : SideEntry.FromFolder(side.Path, cancel);

    private void ShowComparison(DiskAnalysis a, DiskAnalysis b)
    {
        this.CompareTree.Items.Clear();
        if (a.Disk.IsCommodore != b.Disk.IsCommodore)
        {
            // A C64 disk's blocks and another disk's do not line up.
            DiskAnalysis c64 = a.Disk.IsCommodore ? a : b;
            DiskAnalysis other = a.Disk.IsCommodore ? b : a;
            this.CompareSummary.Text = c64.Disk.Name + " is a C64 disk and " + other.Disk.Name + " is not: their blocks do not compare.";
            return;
        }

        // Sizes of 1,760 and 3,520 blocks compare blocks 0 to 1,759.
        int shared = Math.Min(a.Disk.Sectors.Count, b.Disk.Sectors.Count);
        List<int> differing = [.. Enumerable.Range(0, shared).Where(n => !a.Disk.Block(n).SequenceEqual(b.Disk.Block(n)))];

        // Images of different sizes are compared over the blocks they share.
        string sizes = a.Disk.Sectors.Count == b.Disk.Sectors.Count
            ? string.Empty
            : $" The images differ in size ({a.Disk.Sectors.Count:N0} and {b.Disk.Sectors.Count:N0} blocks); the first {shared:N0} are compared.";

        this.CompareSummary.Text = differing.Count == 0
            ? $"All {shared:N0} blocks are identical.{sizes}"
            : $"{differing.Count:N0} of {shared:N0} blocks differ.{sizes} Double-click a block to open it on both disks.";

        // Grouped by track: the track, then its blocks.
        foreach (var byTrack in differing.GroupBy(a.Disk.Geometry.TrackOf))
        {
            (int cylinder, int head, _) = a.Disk.Geometry.Position(byTrack.First());
            // The C64 heading counts tracks from 1: cylinder 17 shows as "Track 18".
            string where = a.Disk.IsCommodore ? $"Track {cylinder + 1}" : $"Cylinder {cylinder}, {(head == 1 ? "upper" : "lower")} side";
            var block = new TreeViewItem { Header = where + ": " + byTrack.Count() + (byTrack.Count() == 1 ? " block" : " blocks") };
            foreach (int n in byTrack)
            {
                int differing_bytes = 0;
                ReadOnlySpan<byte> x = a.Disk.Block(n), y = b.Disk.Block(n);
                // Only the bytes both blocks have are counted; a difference in length adds
                // nothing.
                for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
                {
                    if (x[i] != y[i])
                    {
                        differing_bytes++;
                    }
                }

                block.Items.Add(new TreeViewItem
                {
                    Tag = n,
                    Header = C64Text.Content($"Block {n}: {differing_bytes} byte{(differing_bytes == 1 ? string.Empty : "s")} differ · here {BlockDescriptions.Short(a, n)} · there {BlockDescriptions.Short(b, n)}"),
                });
            }

            this.CompareTree.Items.Add(block);
        }
    }

    // Double-clicking a changed block opens it on both disks, side by side.
    private void OnCompareOpen(object sender, MouseButtonEventArgs e)
    {
        if (this.CompareTree.SelectedItem is TreeViewItem item && item.Tag is int n
            && this.here?.Disk is { } a && this.there?.Disk is { } b)
        {
            SectorEditorWindow here = SectorEditorWindow.Open(this, a, n);
            SectorEditorWindow there = SectorEditorWindow.Open(this, b, n);
            // The second editor sits 8 pixels to the right of the first, at the same height.
            there.Left = here.Left + here.Width + 8;
            there.Top = here.Top;
        }
    }

    // The entries of the folder open, those the Show chips have on.
    private void ShowFiles()
    {
        if (this.files == null || this.current == null || this.here == null || this.there == null)
        {
            return;
        }

        // Totals cover the whole tree, whatever folder is open and whichever chips are on.
        CompareCounts totals = CompareCounts.Of(this.files.Descendants());
        string scope = this.here.IsFolder && this.there.IsFolder ? "Whole folders" : this.here.IsFolder || this.there.IsFolder ? "Whole disk and folder" : "Whole disks";
        // Entries that differ only in date, protection or comment count as
        // different, and are named apart.
        this.CompareSummary.Text = $"{scope}: {totals.Here:N0} entries here, {totals.There:N0} there · {totals.Same:N0} the same"
            + $" · {totals.Details + totals.Different:N0} different"
            + (totals.Details > 0 ? $" ({totals.Details:N0} only in date, protection or comment)" : string.Empty)
            + $" · {totals.OnlyHere:N0} only here · {totals.OnlyThere:N0} only there";
        this.ShowSame.Content = $"Same {totals.Same:N0}";
        this.ShowDifferent.Content = $"Different {totals.Details + totals.Different:N0}";
        this.ShowOnlyHere.Content = $"Only here {totals.OnlyHere:N0}";
        this.ShowOnlyThere.Content = $"Only there {totals.OnlyThere:N0}";
        this.FilesBar.Visibility = Visibility.Visible;
        // Up is off at the top of the tree.
        this.UpButton.IsEnabled = this.current.Parent != null;

        // Where each side sits.
        C64Text.Show(this.HereWhere, this.current.Here?.ScreenLocation ?? this.current.Here?.Location ?? "–");
        C64Text.Show(this.ThereWhere, this.current.There?.ScreenLocation ?? this.current.There?.Location ?? "–");
        this.HereWhere.ToolTip = C64Text.Content(this.current.Here?.ScreenLocation ?? this.current.Here?.Location ?? "–");
        this.ThereWhere.ToolTip = C64Text.Content(this.current.There?.ScreenLocation ?? this.current.There?.Location ?? "–");
        // The list is rebuilt from the open folder every time a chip or the folder changes.
        this.FileList.ItemsSource = this.current.Children.Where(this.Shown).Select(r => new CompareListRow(r)).ToList();
    }

    // Whether the Show chips have a row's kind on.
    private bool Shown(CompareRow r) => r.Mark switch
    {
        CompareMark.Same => this.ShowSame.IsChecked == true,
        CompareMark.Details or CompareMark.Different => this.ShowDifferent.IsChecked == true,
        CompareMark.OnlyHere => this.ShowOnlyHere.IsChecked == true,
        _ => this.ShowOnlyThere.IsChecked == true,
    };

    private void OnShowChanged(object sender, RoutedEventArgs e) => this.ShowFiles();

    private void OnUp(object sender, RoutedEventArgs e)
    {
        if (this.current?.Parent is { } above)
        {
            this.current = above;
            this.ShowFiles();
        }
    }

    private void OnFileKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Back)
        {
            this.OnUp(sender, e);
            // Handled, so the grid does nothing more with Backspace.
            e.Handled = true;
        }
    }

    private void OnFileDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (this.FileList.SelectedItem is not CompareListRow { Row: { } selected })
        {
            return;
        }

        // A folder is opened in place, even one found on one side only.
        if (selected.IsDirectory)
        {
            this.current = selected;
            this.ShowFiles();
            return;
        }

        this.View(selected);
    }

    private void OnView(object sender, RoutedEventArgs e)
    {
        if (this.FileList.SelectedItem is CompareListRow { Row: { } selected })
        {
            this.View(selected);
        }
    }

    // A file present on both sides opens side by side; one present on one
    // side only opens in its own viewer.
    private void View(CompareRow row)
    {
        // Only file entries are read; a folder or a missing side drops out, keeping the order here
        // then there.
        List<SideEntry> sides = new[] { row.Here, row.There }.Where(e => e is { Kind: SideKind.File }).Select(e => e).ToList();
        var data = new List<byte[]>();
        // A read that fails is its message under the list.
        foreach (SideEntry side in sides)
        {
            try
            {
                data.Add(side.Read());
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                this.CompareSummary.Text = side.Location + " could not be read: " + error.Message;
                return;
            }
        }

        if (sides.Count == 2)
        {
            FileCompareWindow.Open(this, row.Name, row.Explanation, sides[0].Location, data[0], sides[1].Location, data[1],
                new FileCompareWindow.FileSides((row.Here ?? row.There).Shown, sides[0].ShownLocation, sides[1].ShownLocation, sides[0].Petscii, sides[1].Petscii));
        }
        else if (sides.Count == 1)
        {
            // A file present on one side only is its own viewer.
            FileViewerWindow.Open(this, sides[0].Location, data[0], null, sides[0].Petscii, sides[0].ScreenLocation);
        }
    }
}
