/*
 * Shows an analysed disk image in three linked parts: a grid of tracks with a counted legend, a
 * tree of the files on the volume, and cards that list the findings. Show stores the analysis,
 * rebuilds the grid, legend, tree and cards, and then selects the first track found in the image.
 * Choosing a track shows it in the track view and any popped-out track window, and highlights the
 * files whose blocks lie on it. Choosing a file marks its tracks and jumps to one of its blocks.
 * Finding lines that carry a block lead back through ChooseBlock.
 */
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Volumes;
using DiskAnalyzer.Dialogs;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DiskAnalyzer.Views;

/// <summary>Picture of the disk, what is wrong with it, what it contains, and whether it is good.</summary>
public partial class DiskView : UserControl
{
    /// <summary>
    /// Legend rows for images that are not Commodore, in the order they are drawn. Render counts
    /// grid cells by symbol, and the state picks the row's colours through the XCopyGrid resource
    /// keys.
    /// </summary>
    private static readonly (char symbol, TrackState state, string meaning)[] LegendItems =
    [
        ('0', TrackState.Good, "Track good"),
        ('1', TrackState.Error, "Wrong number of sectors"),
        ('2', TrackState.Error, "No sync found"),
        ('4', TrackState.Error, "Header checksum"),
        ('6', TrackState.Error, "Data checksum"),
        ('U', TrackState.Unstable, "Differs between reads"),
        ('W', TrackState.Error, "Written on its own"),
        ('C', TrackState.BlockChecksum, "AmigaDOS block checksum wrong"),
        ('V', TrackState.Virus, "Virus"),
        ('N', TrackState.NonDos, "Non-DOS track, named"),
        ('-', TrackState.NotInImage, "Not in the image")
    ];

    /// <summary>
    /// Legend rows for Commodore images. Before drawing, Render filters them through CbmApplies, so
    /// rows that cannot occur for this image are left out.
    /// </summary>
    private static readonly (char symbol, TrackState state, string meaning)[] CbmLegendItems =
    [
        ('0', TrackState.Good, "Track good"),
        ('1', TrackState.Error, "Wrong number of sectors"),
        ('2', TrackState.Error, "No sync or no sector found"),
        ('4', TrackState.Error, "Header checksum"),
        ('D', TrackState.Error, "Data block missing"),
        ('6', TrackState.Error, "Data checksum"),
        ('I', TrackState.Error, "Disk ID differs"),
        ('E', TrackState.Error, "Error the image records"),
        ('U', TrackState.Unstable, "Differs between reads"),
        ('S', TrackState.NonDos, "Sectors on a half track"),
        ('-', TrackState.NotInImage, "Not in the image")
    ];

    /// <summary>
    /// Null while nothing is loaded; every handler and builder below returns early or draws an
    /// empty view in that case.
    /// </summary>
    private DiskAnalysis? analysis;
    /// <summary>
    /// Picks which mark grid ShownMarks returns. OnShowChecked sets it from the radio buttons.
    /// </summary>
    private GridMode mode = GridMode.Status;
    /// <summary>
    /// Set while the view itself moves the tree or grid selection; OnFileChosen does nothing while
    /// it is set.
    /// </summary>
    private bool linking;
    /// <summary>
    /// Maps each entry to its tree item. Item fills it and ShowFiles clears it; MarkFilesOnTrack
    /// uses it to highlight items and expand their folders.
    /// </summary>
    private readonly Dictionary<DiskEntry, TreeViewItem> treeItems = [];

    /// <summary>
    /// Pointer carries hover text for the track under the mouse; Status carries the message
    /// returned by a save.
    /// </summary>
    public event Action<string>? Pointer;
    public event Action<string>? Status;

    public DiskView()
    {
        InitializeComponent();
        // A click both selects the track and highlights the files on it, the same pair of steps
        // Show and ChooseBlock take.
        Tracks.TrackClicked += (c, h) =>
        {
            ChooseTrack(c, h);
            MarkFilesOnTrack(c, h);
        };
        // Hover text is built from the marks currently shown, so it follows the chosen mode. A
        // missing mark leaves the meaning empty.
        Tracks.TrackHovered += (c, h) =>
        {
            if (analysis == null)
                return;
            var shown = ShownMarks();
            TrackMark? m = shown == null ? null : shown[c, h];
            // Commodore tracks are named from c + 1 because the grid's cylinder index starts at 0;
            // head 1 is a half track and adds ".5". For example, c = 17 and h = 1 names track 18
            // with ".5" after it.
            Pointer?.Invoke(analysis.Disk.IsCommodore
                ? CbmDrives.TrackName(analysis.Disk.Commodore, c + 1) + (h == 1 ? ".5" : "") + " · " + m?.Meaning
                : $"Cylinder {c} · {(h == 1 ? "upper" : "lower")} side · {m?.Meaning}");
        };
        // Pops the track currently in the inline view out into its own window; nothing happens
        // before a disk is loaded.
        TrackView.PopOut += () =>
        {
            if (analysis != null)
                TrackWindow.Open(Window.GetWindow(this), analysis, TrackView.Track.Item1, TrackView.Track.Item2);
        };
        // With no analysis yet, this draws the placeholder grid and the full legend.
        Render();
    }

    /// <summary>
    /// Rebuilds the grid, the tree and the cards first, so the track chosen at the end can
    /// highlight files in a tree that is already filled.
    /// </summary>
    public void Show(DiskAnalysis? a)
    {
        analysis = a;
        Render();
        ShowFiles();
        ShowCards();
        // Clearing the analysis also empties the inline track view and any following track window.
        if (a == null)
        {
            TrackView.Show(null, 0, 0);
            TrackWindow.Follow(null, 0, 0);
            return;
        }
        // Commodore images scan only side 0 and fall back to the zero-based directory track when
        // no track is present. Other images scan up to 83 cylinders in the order (0,0), (0,1),
        // (1,0) and so on, and fall back to (0,0).
        var first = a.Disk.IsCommodore
            ? Enumerable.Range(0, a.Disk.Geometry.Cylinders).Select(c => (c, 0))
                .FirstOrDefault(t => a.Marks[t.Item1, 0].State is not (TrackState.NotInImage or TrackState.NotRecorded),
                                (CbmDrives.DirectoryTrack(a.Disk.Commodore) - 1, 0))
            : Enumerable.Range(0, Math.Min(a.Disk.Geometry.Cylinders, 83))
                .SelectMany(c => new[] { (c, 0), (c, 1) })
                .FirstOrDefault(t => a.Marks[t.Item1, t.Item2].State is not (TrackState.NotInImage or TrackState.NotRecorded));
        ChooseTrack(first.Item1, first.Item2);
        MarkFilesOnTrack(first.Item1, first.Item2);
    }

    /// <summary>Select a disk block, from the file tree or a finding.</summary>
    public void ChooseBlock(int block)
    {
        // Blocks outside the image are ignored. Position turns the linear block number into
        // cylinder, head and sector, and the sector is passed on so the track view can point at
        // it.
        if (analysis == null || block < 0 || block >= analysis.Disk.Sectors.Count)
            return;
        var (c, h, s) = analysis.Disk.Geometry.Position(block);
        ChooseTrack(c, h, s);
        MarkFilesOnTrack(c, h);
    }

    /// <summary>
    /// Keeps the grid selection, the inline track view and the track window on the same track. The
    /// sector is only given when a single block was chosen.
    /// </summary>
    private void ChooseTrack(int cylinder, int head, int? sector = null)
    {
        Tracks.Select(cylinder, head);
        TrackView.Show(analysis, cylinder, head, sector);
        TrackWindow.Follow(analysis, cylinder, head);
    }

    private void OnShowChecked(object sender, RoutedEventArgs e)
    {
        // Checked can be raised while InitializeComponent is still loading, before Tracks is
        // assigned.
        if (Tracks == null)
            return;
        // Write signature wins over read stability when both are checked; with neither checked,
        // the plain status grid is shown.
        mode = ShowWriteSignature.IsChecked == true ? GridMode.WriteSignature
             : ShowReadStability.IsChecked == true ? GridMode.ReadStability
             : GridMode.Status;
        Render();
    }

    /// <summary>
    /// Returns the mark grid for the current mode. When the analysis has no stability or write
    /// marks, it builds a placeholder grid instead of showing the status marks under the wrong
    /// heading.
    /// </summary>
    private TrackMark[,]? ShownMarks()
    {
        if (analysis == null)
            return null;
        if (mode == GridMode.Status)
            return analysis.Marks;
        if (mode == GridMode.ReadStability && analysis.StabilityMarks != null)
            return analysis.StabilityMarks;
        if (mode == GridMode.WriteSignature && analysis.WriteMarks != null)
            return analysis.WriteMarks;
        // The placeholder is always 83 cylinders by 2 sides. Cells beyond the image's cylinder
        // count say "not in the image" only when the image holds no track data. For example, an
        // 80-cylinder sector image marks cylinders 80 to 82 with '-' and leaves the rest blank.
        var none = new TrackMark[83, 2];
        for (var c = 0; c < 83; c++)
            for (var h = 0; h < 2; h++)
                none[c, h] = analysis.Disk.Tracks.Count == 0 && c >= analysis.Disk.Geometry.Cylinders
                    ? new TrackMark('-', TrackState.NotInImage, "Not in the image")
                    : new TrackMark(' ', TrackState.NotRecorded, "–");
        return none;
    }

    private void Render()
    {
        var marks = ShownMarks();
        var cbm = analysis?.Disk.IsCommodore ?? false;
        // Sets the drive from the analysis, or the default value when there is none, before the
        // marks are handed to the grid.
        Tracks.Drive = (CommodoreDrive)(analysis?.Disk.Commodore ?? default);
        Tracks.Show(marks);
        Legend.Children.Clear();
        foreach (var (symbol, state, meaning) in cbm ? CbmLegendItems.Where(i => CbmApplies(i.symbol)) : (IEnumerable<(char, TrackState, string)>)LegendItems)
        {
            // Counts the cells carrying this symbol across every cylinder of the marks and both
            // sides, but only cells the grid actually draws. The count is added to the row only
            // when it is above zero.
            var n = marks == null ? 0
                : Enumerable.Range(0, marks.GetLength(0)).Sum(c => Enumerable.Range(0, 2)
                    .Count(h => Tracks.Draws(c, h) && marks[c, h].Symbol == symbol));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
            var symbolText = new TextBlock { Text = symbol.ToString(), FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontWeight = FontWeights.Bold, FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Resource references rather than fixed brushes, so the legend follows theme changes.
            // A state without a fill key uses GridCellBrush.
            symbolText.SetResourceReference(TextBlock.ForegroundProperty, XCopyGrid.SymbolKey(state));
            var box = new Border
            {
                Width = 15, Height = 15, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 0),
                Child = symbolText
            };
            box.SetResourceReference(Border.BorderBrushProperty, "GridLineStrongBrush");
            box.SetResourceReference(Border.BackgroundProperty, XCopyGrid.FillKey(state) ?? "GridCellBrush");
            row.Children.Add(box);
            var meaningText = new TextBlock { Text = meaning, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
            meaningText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            row.Children.Add(meaningText);
            // Only the '0' row of the status view gets this hint, and only for images without read
            // results. The wording depends on whether the disk is Commodore, an Amiga volume or
            // something else.
            if (symbol == '0' && analysis?.Disk is { HasReadResults: false } && mode == GridMode.Status)
                row.Children.Add(new HintMark { Text = cbm
                        ? "A " + analysis.Disk.Format + " keeps only the data and, where it has error bytes, the error its dumping tool recorded for each sector. Here 0 means no error is recorded for the track."
                        : analysis.Volume is Amiga.FileSystem.AmigaVolume
                        ? "An " + analysis.Disk.Format + " keeps only the data, not how the disk read. Here 0 means every AmigaDOS block on the track checks out; C means one does not."
                        : "A " + analysis.Disk.Format + " keeps only the data, not how the disk read. Here 0 means only that the track is in the image.", Margin = new Thickness(6, 0, 0, 0) });
            if (n > 0)
            {
                var count = new TextBlock { Text = $"  {n}", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                count.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
                row.Children.Add(count);
            }
            Legend.Children.Add(row);
        }
    }

    /// <summary>
    /// With no disk, every row applies. '-' and '0' always apply; 'E' needs a sector with a
    /// recorded DOS error; 'S' and 'U' need track data; the rest need track data or a recorded
    /// error. A sector image without error bytes therefore shows only 0 and -.
    /// </summary>
    private bool CbmApplies(char symbol) => analysis?.Disk is { } d
        ? symbol switch
        {
            '-' or '0' => true,
            'E' => d.Sectors.Any(s => s.DosError != null),
            'S' or 'U' => d.Tracks.Count > 0,
            _ => d.Tracks.Count > 0 || d.Sectors.Any(s => s.DosError != null)
        }
        : true;

    // ---- files ----

    private void ShowFiles()
    {
        // Clears the tree, the item map and any file marks on the grid before rebuilding.
        FileTree.Items.Clear();
        treeItems.Clear();
        Tracks.Mark(Array.Empty<(int c, int h)>());
        // Without a file system, the title names the file system for FAT and Commodore volumes and
        // says "not a DOS disk" for anything else.
        if (analysis == null || !analysis.Volume.HasFileSystem)
        {
            FilesTitle.Text = analysis == null ? "Files"
                : analysis.Volume is Fat.FatVolume || analysis.Volume is Disks.Cbm.CbmVolume
                ? "Files · " + analysis.Volume.FileSystemName : "Files · not a DOS disk";
            return;
        }
        var v = analysis.Volume;
        // Commodore volumes have no directories, so their title gives only the file count.
        FilesTitle.Text = $"Files · {v.FileCount:N0}" + (v is Disks.Cbm.CbmVolume ? "" : $" in {v.DirectoryCount:N0} directories")
                           + (v.DeletedFiles.Count > 0 ? $" · {v.DeletedFiles.Count} deleted" : "");
        // Root children come first, then a separate "Deleted" node that holds the deleted entries.
        foreach (var child in Children(v.Root))
            FileTree.Items.Add(child);
        if (v.DeletedFiles.Count > 0)
        {
            var deleted = new TreeViewItem { Header = Header("Deleted", "", null, "WarningBrush") };
            foreach (var e in v.DeletedFiles)
                deleted.Items.Add(Item(e, deleted: true));
            FileTree.Items.Add(deleted);
        }
    }

    /// <summary>
    /// Commodore entries keep their directory order. Other volumes list directories before files,
    /// each group sorted by name without regard to case.
    /// </summary>
    private IEnumerable<TreeViewItem> Children(DiskEntry dir)
        => (analysis!.Volume is Disks.Cbm.CbmVolume ? (IEnumerable<DiskEntry>)dir.Children : dir.Children
            .OrderBy(e => e.IsDirectory ? 0 : 1).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)).Select(e => Item(e));

    /// <summary>A tree item for an entry, marked when it is infected or damaged.</summary>
    private TreeViewItem Item(DiskEntry e, bool deleted = false)
    {
        // Counts as a virus only when a file verdict exists and says so. The colour priority is
        // virus, then problems, then deleted, then normal.
        var verdict = analysis!.Files.TryGetValue(e, out var v) && v.IsVirus;
        var brush = verdict ? "TrackVirusBrush" : e.Problems.Count > 0 ? "TrackErrorBrush"
            : deleted ? "MutedTextBrush" : "TextPrimaryBrush";
        var mark = verdict ? " ✗ virus" : e.Problems.Count > 0 ? " ✗" : "";
        // Problems are listed one per line; otherwise a virus shows the scanners that flagged it,
        // each with what it reported.
        var tip = e.Problems.Count > 0 ? string.Join("\n", e.Problems)
                  : verdict ? string.Join(", ", v!.Sources.Where(s => s.IsVirus).Select(s => s.Source + ": " + s.Shown)) : null;
        var item = new TreeViewItem
        {
            Header = (analysis.Volume is CbmVolume cbmVolume && cbmVolume.FileOf(e) is { } cbmFile)
                ? CbmHeader(cbmFile.DirectoryBlocks, e.Shown + mark, e.ProtectionText, tip, brush)
                : Header(e.IsDirectory ? e.Name + "/" : e.Name + mark, e.Type == EntryType.File ? Size(e.Size) : "", tip, brush),
            Tag = e
        };
        // Recorded before recursing into the children, so every item in the tree ends up in the
        // map.
        treeItems[e] = item;
        if (e.IsDirectory)
            foreach (var child in Children(e))
                item.Items.Add(child);
        return item;
    }

    private static FrameworkElement Header(string name, string size, string? tip, string brush)
    {
        // The size is docked right and added first, so the name, added last, fills the remaining
        // width.
        var panel = new DockPanel { LastChildFill = true, MinWidth = 200, ToolTip = tip };
        var sizeText = new TextBlock { Text = size, Margin = new Thickness(10, 0, 0, 0), FontSize = 12 };
        sizeText.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        DockPanel.SetDock(sizeText, Dock.Right);
        var nameText = new TextBlock { Text = name, FontSize = 12 };
        nameText.SetResourceReference(TextBlock.ForegroundProperty, brush);
        panel.Children.Add(sizeText);
        panel.Children.Add(nameText);
        return panel;
    }

    /// <summary>A Commodore directory entry in its own columns, blocks, type and name, with the name drawn as the Commodore shows it.</summary>
    private static FrameworkElement CbmHeader(int blocks, string name, string type, string? tip, string brush)
    {
        // The block count is docked left at a fixed width and the type right, so the names line up
        // between them; C64Text.Show fills in the name text.
        var panel = new DockPanel { LastChildFill = true, MinWidth = 200, ToolTip = tip };
        var blocksText = new TextBlock { Text = blocks.ToString(), Width = 34, FontSize = 12 };
        blocksText.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        DockPanel.SetDock(blocksText, Dock.Left);
        var typeText = new TextBlock { Text = type, Margin = new Thickness(10, 0, 0, 0), FontSize = 12 };
        typeText.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        DockPanel.SetDock(typeText, Dock.Right);
        var nameText = new TextBlock { FontSize = 12, MinWidth = 192 };
        C64Text.Show(nameText, name);
        nameText.SetResourceReference(TextBlock.ForegroundProperty, brush);
        panel.Children.Add(blocksText);
        panel.Children.Add(typeText);
        panel.Children.Add(nameText);
        return panel;
    }

    /// <summary>
    /// Sizes below 1024 bytes are shown exactly; larger ones get one optional decimal. For example,
    /// 1536 gives "1.5 K" and 1048576 gives "1 M".
    /// </summary>
    private static string Size(long bytes) => bytes < 1024 ? $"{bytes} B"
        : bytes < 1048576 ? $"{bytes / 1024.0:0.#} K" : $"{bytes / 1048576.0:0.#} M";

    /// <summary>
    /// Lists the header, extension and data blocks in that order. OnFileChosen drops any that fall
    /// outside the image.
    /// </summary>
    private static IEnumerable<int> BlocksOf(DiskEntry e) => new[] { e.HeaderBlock }.Concat(e.ExtensionBlocks).Concat(e.DataBlocks);

    private void OnFileChosen(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Selections made while linking is set, or on the Deleted node, which has no entry tag,
        // are ignored.
        if (analysis == null || linking || FileTree.SelectedItem is not TreeViewItem { Tag: DiskEntry entry })
            return;
        var g = analysis.Disk.Geometry;
        var blocks = BlocksOf(entry).Where(b => b >= 0 && b < analysis.Disk.Sectors.Count).ToList();
        // Marks every track that holds one of the file's blocks in the image.
        Tracks.Mark(blocks.Select(b => g.Position(b)).Select(p => (p.cylinder, p.head)));
        if (blocks.Count > 0)
        {
            linking = true;
            // FAT and Commodore files jump to their first data block when they have one; other
            // entries jump to their header block.
            var first = (entry.Fat || entry.Cbm) && entry.DataBlocks.Count > 0 ? entry.DataBlocks[0] : entry.HeaderBlock;
            // One outside the image gives way to the first block that is in it.
            if (!blocks.Contains(first)) first = blocks[0];
            var (fc, fh, fs) = g.Position(first);
            ChooseTrack(fc, fh, fs);
            // Cleared again once the track is chosen, so later user selections in the tree are
            // handled.
            linking = false;
        }
    }

    /// <summary>Once a track is chosen, say which files reach it.</summary>
    private void MarkFilesOnTrack(int cylinder, int head)
    {
        // Removes the previous highlights first, even when no analysis is loaded.
        foreach (var item in treeItems.Values)
            item.ClearValue(Control.BackgroundProperty);
        if (analysis == null)
            return;
        var g = analysis.Disk.Geometry;
        // A cylinder or head the geometry does not hold has no blocks to look up.
        if (!g.Holds(cylinder, head))
            return;
        // Collects the entries claiming any sector of the track, each entry only once.
        var onTrack = Enumerable.Range(0, g.Sectors(cylinder, head))
            .SelectMany(s => analysis.Volume.Blocks[g.Block(cylinder, head, s)].Claims).Distinct().ToList();
        linking = true;
        TreeViewItem? first = null;
        foreach (var entry in onTrack)
            if (treeItems.TryGetValue(entry, out var item))
            {
                item.SetResourceReference(Control.BackgroundProperty, "TrackFileHighlightBrush");
                // Expands every ancestor folder so the highlighted item can be seen.
                for (var p = entry.Parent; p != null; p = p.Parent)
                    if (treeItems.TryGetValue(p, out var folder))
                        folder.IsExpanded = true;
                // Only the first highlighted entry is scrolled into view.
                first ??= item;
            }
        first?.BringIntoView();
        // Clears any tracks marked by an earlier file choice, since the chosen track now drives
        // the tree.
        Tracks.Mark(Array.Empty<(int, int)>());
        linking = false;
    }

    private void OnViewFile(object sender, RoutedEventArgs e)
    {
        // Only plain files open in the viewer; directories and the Deleted node do nothing.
        if (analysis == null || FileTree.SelectedItem is not TreeViewItem { Tag: DiskEntry entry }
            || entry.Type != EntryType.File)
            return;
        // The full path is used when the entry has one, otherwise just its name.
        FileViewerWindow.Open(Window.GetWindow(this), entry.Path.Length > 0 ? entry.Path : entry.Name,
            analysis.Volume.ReadFile(entry),
            analysis.Volume.FileByName,
            entry.Cbm, entry.ScreenName);
    }

    /// <summary>Copy the selected file out to the Windows filesystem.</summary>
    private void OnSaveFiles(object sender, RoutedEventArgs e)
    {
        if (analysis == null || FileTree.SelectedItem is not TreeViewItem { Tag: DiskEntry entry })
            return;
        // Cancelling the folder dialog does nothing. Otherwise the message returned by CopyOut is
        // passed on through Status.
        var dialog = new OpenFolderDialog { Title = "Save to Windows" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;
        Status?.Invoke(FileExport.CopyOut(Window.GetWindow(this), analysis.Volume, [entry], dialog.FolderName));
    }

    // ---- the findings ----

    private void ShowCards()
    {
        // The cards are built in a fixed order: working, changed, viruses, then volume.
        Cards.Children.Clear();
        if (analysis == null)
            return;
        var e = analysis.Evaluation;
        Card("Working?");
        Headline(e.WorkingText, e.Working ? "TrackGoodBrush" : "TrackErrorBrush");
        foreach (var c in e.WorkingChecks)
            CheckRow(c);

        Card("Changed after mastering?");
        // Maps each change result to a colour; any other result counts as good.
        Headline(e.ChangedText, e.Changed switch
        {
            CheckResult.Fail => "TrackErrorBrush", CheckResult.Warn => "WarningBrush",
            CheckResult.Unknown => "MutedTextBrush", _ => "TrackGoodBrush"
        });
        foreach (var c in e.ChangeChecks)
            CheckRow(c);

        Card("Viruses");
        // For Commodore disks, the virus card only lists the notes about what was not checked.
        if (analysis.Disk.IsCommodore)
        {
            foreach (var note in analysis.Unchecked)
                Line("", note, "MutedTextBrush");
        }
        else
        {
            ShowViruses(analysis);
        }

        ShowVolume(analysis);
    }

    /// <summary>The virus section of the findings: the bootblock, its behaviour, the files and the sectors.</summary>
    private void ShowViruses(DiskAnalysis a)
    {
        // With no bootblock results, a single "not checked" line is shown, labelled "Boot sector"
        // on FAT volumes.
        if (a.Bootblock.Count == 0)
            Line(a.Volume is Fat.FatVolume ? "Boot sector" : "Bootblock", "not checked", "MutedTextBrush");
        // Only the xvs result carries the label, so the other results line up beneath it. Virus
        // results link to block 0.
        foreach (var v in a.Bootblock)
            Line(v.Source == "xvs" ? "Bootblock" : "", v.Source + ": " + v.Name,
                v.IsVirus ? "TrackVirusBrush" : "TextPrimaryBrush", v.IsVirus ? 0 : null);
        // A suspicious behaviour shows as a warning and links to block 0. A run that did not
        // happen is muted.
        if (a.Behaviour is { } behaviour)
            Line("Behaviour", behaviour.Summary, behaviour.Suspicious ? "WarningBrush"
                    : behaviour.NotRun == null ? "TextPrimaryBrush" : "MutedTextBrush",
                behaviour.Suspicious ? 0 : null,
                "The bootblock is run in a sealed 68000 sandbox the way Kickstart starts it, with "
                + "a copy of the disk in the drive; the image itself is never written. Then a clean "
                + "disk is put in, the machine is reset the way Kickstart 1.3's exec resets it, and "
                + "a clean disk is put in again. What the code was seen to do is listed, with where "
                + "in the bootblock it did it. This never says whether it is a virus.");
        // Counts only the files that at least one scanner looked at.
        var checked_ = a.Files.Values.Count(f => f.Sources.Count > 0);
        foreach (var f in a.Files.Values.Where(f => f.IsVirus))
            Line("File", f.Entry.Path + ": " + string.Join(", ", f.Sources.Where(s => s.IsVirus).Select(s => s.Shown).Distinct()),
                "TrackVirusBrush", f.Entry.HeaderBlock);
        // The summary line appears only when no file is infected, and says "not checked" when no
        // file was scanned.
        if (a.InfectedFiles == 0)
            Line("Files", checked_ == 0 ? "not checked" : $"none infected of {checked_}", checked_ == 0 ? "MutedTextBrush" : "TrackGoodBrush");
        // Each virus found in a sector links to that block.
        foreach (var (block, name) in a.SectorViruses)
            Line($"Block {block}", name, "TrackVirusBrush", block);
        foreach (var n in a.Unchecked)
            Line("", n, "MutedTextBrush");
    }

    /// <summary>The volume card: name, filesystem, format and space, for a Commodore, a FAT or an Amiga disk.</summary>
    private void ShowVolume(DiskAnalysis a)
    {
        // Tries a Commodore volume first, then FAT, then Amiga, and each returns once its card is
        // written. When none applies, the card keeps only its title.
        var im = a.Disk;
        Card("Volume");
        if (a.Volume is Disks.Cbm.CbmVolume cbm)
        {
            Line("Filesystem", cbm.FileSystemName);
            if (cbm.HeaderReadable)
            {
                Line("Name", cbm.ScreenName.Length > 0 ? cbm.ScreenName : "–");
                Line("DOS type", $"{cbm.DosType} · version {cbm.DosVersion:X2}");
            }
            Line("Disk ID", Disks.Cbm.Cbm1541.ScreenDiskId(im));
            if (cbm.HasFileSystem)
                Line("Files", $"{cbm.FileCount:N0}" + (cbm.DeletedFiles.Count > 0 ? $" · {cbm.DeletedFiles.Count} scratched" : ""));
            if (cbm.HeaderReadable)
                Line("Blocks free", $"{cbm.BlocksFree}" + (cbm.ExtendedBlocksFree > 0 ? $" · {cbm.ExtendedBlocksFree} on tracks 36–40" : ""));
            Line("Format", im.Format);
            return;
        }
        if (a.Volume is Fat.FatVolume fat)
        {
            Line("Name", fat.Name.Length > 0 ? fat.Name : "–");
            Line("Filesystem", fat.FileSystemName);
            Line("Format", im.Format);
            if (fat.HasFileSystem)
            {
                Line("Made for", fat.MadeFor);
                Line("OEM name", fat.Boot.OemName.Length > 0 ? fat.Boot.OemName : "–");
                Line("Serial", fat.SerialText ?? "–");
                Line("Label written", fat.LabelDate?.ToString("yyyy-MM-dd HH:mm") ?? "–");
                // The total is taken as used plus free sectors.
                Line("Used", $"{fat.UsedBlocks:N0} of {fat.UsedBlocks + fat.FreeBlocks:N0} sectors");
            }
            return;
        }
        if (a.Amiga is not { } fs)
            return;
        Line("Name", fs.IsDos && fs.Name.Length > 0 ? fs.Name : "–");
        Line("Filesystem", fs.IsDos ? fs.DosTypeName : "not DOS");
        Line("Format", im.Format);
        if (fs.IsDos)
        {
            Line("Formatted", fs.Created?.ToString("yyyy-MM-dd HH:mm") ?? "–");
            Line("Last changed", fs.Altered?.ToString("yyyy-MM-dd HH:mm") ?? "–");
            Line("Used", $"{fs.UsedBlocks:N0} of {fs.UsedBlocks + fs.FreeBlocks:N0} blocks");
        }
    }

    private void Card(string title)
    {
        // The first card has no top margin; later ones are set apart by 10.
        var text = new TextBlock { Text = title, Margin = new Thickness(0, Cards.Children.Count == 0 ? 0 : 10, 0, 2) };
        text.SetResourceReference(StyleProperty, "PanelTitle");
        Cards.Children.Add(text);
    }

    private void Headline(string text, string brush)
    {
        var headline = new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 3), TextWrapping = TextWrapping.Wrap };
        headline.SetResourceReference(TextBlock.ForegroundProperty, brush);
        Cards.Children.Add(headline);
    }

    private void CheckRow(Check c)
    {
        // Any result other than pass, fail or warn is shown as a muted dash. The check's block, if
        // any, makes the row clickable.
        var (sign, brush) = c.Result switch { CheckResult.Pass => ("✓", "TrackGoodBrush"), CheckResult.Fail => ("✗", "TrackErrorBrush"),
                                              CheckResult.Warn => ("!", "WarningBrush"), _ => ("–", "MutedTextBrush") };
        Line(sign + " " + c.Name, c.Detail, brush, c.Block);
    }

    private void Line(string label, string value, string brush = "TextPrimaryBrush", int? block = null, string? hint = null)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 1) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var l = new TextBlock { Text = label, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // Labels of ordinary lines are muted; a coloured line uses its colour for the label too.
        l.SetResourceReference(TextBlock.ForegroundProperty, brush == "TextPrimaryBrush" ? "MutedTextBrush" : brush);
        var v = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        C64Text.Show(v, value);
        v.SetResourceReference(TextBlock.ForegroundProperty, brush);
        Grid.SetColumn(v, 1);
        // With a hint, the label and the hint mark share the first column.
        if (hint == null)
            grid.Children.Add(l);
        else
        {
            var name = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            name.Children.Add(l);
            name.Children.Add(new HintMark { Text = hint, Margin = new Thickness(4, 0, 0, 0) });
            grid.Children.Add(name);
        }
        grid.Children.Add(v);
        if (block is { } b)
        {
            // A transparent background lets clicks land anywhere on the row, not just on its text.
            // A click selects the block.
            grid.Background = System.Windows.Media.Brushes.Transparent;
            grid.Cursor = Cursors.Hand;
            grid.MouseLeftButtonUp += (_, _) => ChooseBlock(b);
        }
        Cards.Children.Add(grid);
    }
}
