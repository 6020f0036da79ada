/*
 * Lists the disk images found under a folder, reads the selected one in the background and hands
 * the resulting analysis to the Disk, Summary, File Manager and Report tabs. Every opened, dropped
 * or recent path goes through OpenPath, which turns it into a folder to list and an item to
 * select. OpenFolder fills the images collection, and setting the selection triggers
 * OnImageSelected, which reads the disk, stores the analysis in analyses by path and calls
 * ShowAnalysis. The analyses cache, the reading token source and the shown analysis are shared by
 * the read, refresh, export, compare and settings paths. Removing a path from the cache is how a
 * later selection is made to read that disk again.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.KnownDumps;
using DiskAnalyzer.Disks.Flux;
using DiskAnalyzer.Infrastructure;
using DiskAnalyzer.Views;

namespace DiskAnalyzer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Token source of the latest read started by a selection. A newer selection cancels it. A
    /// finished read updates the tabs only while this field still holds its own source.
    /// </summary>
    private CancellationTokenSource? reading;
    /// <summary>
    /// The analysis the tabs display, or null when they are empty. Export and Compare refuse to run
    /// while it is null.
    /// </summary>
    private DiskAnalysis? shown;
    /// <summary>
    /// The folder OpenFolder listed last; Refresh and OnImageWritten list it again.
    /// </summary>
    private string? folder;

    /// <summary>
    /// The first description and pattern pair joins every supported extension, so a single filter
    /// entry shows all image types at once.
    /// </summary>
    internal const string ImageFilter =
        "Disk images (*.adf;*.adz;*.dms;*.scp;*.ipf;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz)|*.adf;*.adz;*.dms;*.scp;*.ipf;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz|All files|*.*";

    // What the folder list shows and the File Manager compares.
    private readonly ObservableCollection<ImageItem> images = new();
    /// <summary>
    /// Keyed by full path, ignoring case like every other path comparison here. Paths of archive
    /// entries and side B carry a "::" suffix and are keys of their own. OpenFolder colours its
    /// dots from this cache, and a selection found here is shown without reading.
    /// </summary>
    private readonly Dictionary<string, DiskAnalysis> analyses = new(StringComparer.OrdinalIgnoreCase);

    public MainWindow()
    {
        InitializeComponent();
        // The list is bound to the observable collection, so Clear, Add and Insert in OpenFolder
        // and AddSideB update it with no further calls.
        ImageList.ItemsSource = images;

        // The groups appear on the ribbon in the order they are added.
        Band.Children.Add(DiskGroup());
        Band.Children.Add(ViewsGroup());
        Band.Children.Add(ToolsGroup());
        Band.Children.Add(ViewGroup());
        DiskView.Pointer += text => PointerText.Text = text;
        DiskView.Status += text => StatusText.Text = text;
        // Tab 0 is the Disk view; it is brought to the front before the block is picked so the
        // choice is visible.
        SummaryView.BlockChosen += block =>
        {
            Views.SelectedIndex = 0;
            DiskView.ChooseBlock(block);
        };
        FilesView.ImageWritten += OnImageWritten;
        FilesView.Status += text => StatusText.Text = text;
        // The File Manager reads disks through ReadForFiles, so its reads land in the same cache
        // as the list's.
        FilesView.ReadImage = ReadForFiles;
        // The final true is the same flag OnCompare passes for the File Manager, which selects the
        // comparison against its Windows folder.
        FilesView.CompareAsked += (a, with) => Dialogs.CompareWindow.Open(
            this, a, images.Select(i => i.Path).ToList(), with, true);
        ReportView.Status += text => StatusText.Text = text;
        // Switching the scheme recolours the dots in the list.
        ColorSchemes.Changed += () =>
        {
            foreach (var item in images)
                item.Dot = DotFor(item.State);
        };
        StatusText.Text = "Open a disk image or a folder of them";
    }

    #region The ribbon

    // An icon button of the ribbon; the icon is a resource.
    private Button RibbonButton(string label, string icon,
                                RoutedEventHandler click, string? tooltip = null)
    {
        // Tag holds the icon object looked up by resource key; FindResource throws when the key is
        // missing.
        var b = new Button
        {
            Content = label,
            Tag = FindResource(icon),
            ToolTip = tooltip,
        };
        // A resource reference rather than a fixed Style, so the button picks up a replaced style
        // resource.
        b.SetResourceReference(StyleProperty, "RibbonBtn");
        b.Click += click;
        return b;
    }

    /// <summary>
    /// Buttons sit in one horizontal row with the caption beneath them, all inside a styled border.
    /// </summary>
    private Border Group(string caption, params UIElement[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var b in buttons)
            row.Children.Add(b);
        var cap = new TextBlock { Text = caption };
        cap.SetResourceReference(StyleProperty, "RibbonCap");
        var group = new Border
        {
            Child = new StackPanel { Children = { row, cap } },
        };
        group.SetResourceReference(StyleProperty, "RibbonGroup");
        return group;
    }

    private Border DiskGroup() => Group("Disk",
        RibbonButton("Open file", "icFile", OnOpenFile,
            "Open a disk image; its folder fills the list"),
        RibbonButton("Open folder", "icFolderOpen", OnOpenFolder,
            "List every disk image in a folder and its subfolders"),
        RibbonButton("Recent", "icBook", OnRecent,
            "Images and folders opened before"),
        RibbonButton("Export", "icFile", OnExport,
            "Save this disk in another format; the original is only read"));

    /// <summary>
    /// Tab indices used throughout: 0 Disk, 1 Summary, 2 File Manager, 3 Report.
    /// </summary>
    private Border ViewsGroup() => Group("Views",
        RibbonButton("Disk", "icDisk",
            (_, _) => Views.SelectedIndex = 0),
        RibbonButton("Summary", "icDashboard",
            (_, _) => Views.SelectedIndex = 1),
        RibbonButton("Report", "icTable",
            (_, _) => Views.SelectedIndex = 3));

    /// <summary>
    /// Compare passes whether the File Manager tab (index 2) is in front, and that flag chooses the
    /// comparison mode in OnCompare.
    /// </summary>
    private Border ToolsGroup() => Group("Tools",
        RibbonButton("File Manager", "icLayers",
            (_, _) => Views.SelectedIndex = 2),
        RibbonButton("Compare", "icCompare",
            (_, _) => OnCompare(Views.SelectedIndex == 2), "Compare this disk with another disk image or a folder"));

    private Border ViewGroup() => Group("View",
        RibbonButton("Refresh", "icRefresh", OnRefresh,
            "Read the folder, the disk and the Windows folder in the File Manager again"));

    // From the File Manager the disk is compared with its Windows folder; otherwise the listed images are the candidates.
    private void OnCompare(bool files)
    {
        if (shown is null)
        {
            StatusText.Text = "Open a disk image first";
            return;
        }
        // The listed image paths are always offered. The File Manager's Windows folder is passed
        // only in files mode and is null otherwise.
        Dialogs.CompareWindow.Open(this, shown, images.Select(i => i.Path).ToList(),
            files ? FilesView.WindowsFolder : null, files);
    }
    #endregion

    #region Open

    private void OnOpenFile(object sender, RoutedEventArgs e)
    {
        // The dialog starts in the last listed folder only while that folder still exists.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open a disk image",
            Filter = ImageFilter,
            InitialDirectory = Directory.Exists(App.Settings.LastFolder)
                ? App.Settings.LastFolder : "",
        };
        if (dialog.ShowDialog(this) == true)
            OpenPath(dialog.FileName);
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Open a folder of disk images",
            InitialDirectory = Directory.Exists(App.Settings.LastFolder)
                ? App.Settings.LastFolder : "",
        };
        if (dialog.ShowDialog(this) == true)
            OpenPath(dialog.FolderName);
    }

    // Recorded files and folders, the image or folder that was open in front.
    private void OnRecent(object sender, RoutedEventArgs e)
    {
        // The menu is anchored below the Recent button that was clicked.
        var menu = new ContextMenu
        {
            PlacementTarget = (UIElement)sender,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        // An empty history shows a single disabled entry instead of paths.
        var recent = RecentItems.Load();
        if (recent.Count == 0)
            menu.Items.Add(new MenuItem { Header = "Nothing opened yet", IsEnabled = false });
        foreach (var path in recent)
        {
            // A header's first "_" marks its access key; doubled, each shows as itself.
            var item = new MenuItem { Header = path.Replace("_", "__") };
            // Each iteration has its own path variable, so every entry opens its own path.
            item.Click += (_, _) => OpenPath(path);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    // The save dialog's filter index says which format was picked.
    private void OnExport(object sender, RoutedEventArgs e)
    {
        if (shown is null)
        {
            StatusText.Text = "Open a disk image first";
            return;
        }
        // The formats this disk can be written as; an empty list means it cannot be exported at
        // all.
        var formats = DiskAnalyzer.Disks.DiskExport.Available(shown.Disk);
        if (formats.Count == 0)
        {
            if (shown.Disk.IsCommodore)
                Dialogs.MessageDialog.Show(this, "Export",
                    "A " + CbmDrives.Machine(shown.Disk.Commodore)[10..] + " disk cannot be exported",
                    "Export writes a Commodore disk as a 1541 image: D64, G64, NIB or NBZ.");
            else
                Dialogs.MessageDialog.Show(this, "Export", "A hard disk cannot be exported",
                    "Export writes floppy disk images.");
            return;
        }
        // The original lives in the archive: the save dialog must start outside it.
        var source = shown.Disk.Path;
        // A "::" separates a container file from the disk inside it. For example,
        // "D:\a\games.zip::x.adf" gives folder "D:\a\games.zip". With cut > 0, a path that starts
        // with "::" is kept whole.
        var cut = source.IndexOf("::", StringComparison.Ordinal);
        var folder = cut > 0 ? source[..cut] : source;
        // The filter has one entry per format, in the order of formats, so the 1-based FilterIndex
        // maps straight back into that list.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export the disk",
            Filter = string.Join("|", formats.Select(DiskExport.Filter)),
            FilterIndex = 1,
            InitialDirectory = Path.GetDirectoryName(folder),
            FileName = Path.GetFileNameWithoutExtension(shown.Disk.Name),
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true)
            return;
        // FilterIndex 2 picks formats[1]. The clamp keeps any returned index inside the list.
        var format = formats[Math.Clamp(dialog.FilterIndex - 1, 0, formats.Count - 1)];
        var path = dialog.FileName;
        var extension = DiskExport.Extension(format);
        // A KryoFlux export is a folder of files, so its name gets no extension, only trailing
        // dots removed. Other formats get their extension appended when the chosen name lacks it.
        if (format == ExportFormat.KryoFlux)
            path = path.TrimEnd('.');
        else if (!path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            path += extension;

        // Compared with the container file or the image itself, as full paths ignoring case, so no
        // name form can point back at the source.
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(folder),
                          StringComparison.OrdinalIgnoreCase))
        {
            Dialogs.MessageDialog.Show(this, "Export", "That is the original",
                "The original is never written. Choose another name.");
            return;
        }
        // A folder of dump files cannot overwrite the one file already there.
        if ((format == ExportFormat.KryoFlux || path != dialog.FileName) &&
            (Directory.Exists(path) || File.Exists(path)))
        {
            // The dialog's overwrite prompt only checked the name it returned. When an extension
            // was appended, or the target is a dump folder, the final name was never checked, so
            // anything already there stops the export.
            Dialogs.MessageDialog.Show(this, "Export", "That name is already taken",
                path + "\n\nChoose another name.");
            return;
        }
        // Set by the worker and read only after the dialog closes with neither cancellation nor
        // error.
        ExportResult? result = null;
        // The export runs on the thread pool under a modal progress dialog. Its progress tuples
        // are converted to the dialog's report type, and the dialog's token lets the user cancel
        // it.
        var progress = Dialogs.ProgressDialog.Determinate(this,
            "Exporting as " + DiskAnalyzer.Disks.DiskExport.Name(format), (report, token) =>
            Task.Run(() =>
            {
                var p = new Progress<(string Message, double Fraction)>(
                    x => report.Report(new Dialogs.ProgressReport(x.Message, x.Fraction)));
                // The source keeps its "::" suffix, so the export reads the disk inside an archive
                // or hard-disk image.
                result = DiskAnalyzer.Disks.DiskExport.Export(source, format, p, token);
            }, token));
        // ShowDialog blocks until the export task ends or is cancelled.
        progress.ShowDialog();
        if (progress.WasCancelled)
            return;
        if (progress.Error is { } error)
        {
            // The real file is untouched when the write stops: disk images are never altered in place.
            Dialogs.MessageDialog.Show(this, "Export", "The disk was not exported", error.Message);
            return;
        }
        try
        {
            // The export only produced bytes in memory; here they are written from the UI thread.
            if (format == ExportFormat.KryoFlux)
            {
                // A dump file already there is reported, not overwritten.
                Directory.CreateDirectory(path);
                foreach (var file in result!.Files)
                {
                    // FileMode.CreateNew throws an IOException when the file exists, and the catch
                    // below reports it.
                    using var stream = new FileStream(
                        Path.Combine(path, file.Name), FileMode.CreateNew, FileAccess.Write);
                    stream.Write(file.Bytes);
                }
            }
            else
                File.WriteAllBytes(path, result!.File);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.MessageDialog.Show(this, "Export", "The file could not be written", ex.Message);
            return;
        }
        StatusText.Text = "Wrote " + path;
        // Verified tells whether the written image read back the same; the exporter's lines follow
        // the path.
        Dialogs.MessageDialog.Show(this, "Export",
            result!.Verified ? "Exported and read back the same" : "Exported, but NOT the same when read back",
            path + "\n\n" + string.Join("\n", result.Lines));
    }

    // Picks up an external copy-back or delete on both sides of the analysis.
    private void OnRefresh(object sender, RoutedEventArgs e)
    {
        // The File Manager's Windows side is read again first, before the image list is rebuilt.
        FilesView.RefreshWindows();
        // Only the selected image's cached analysis is dropped. Relisting selects it again and
        // OnImageSelected reads it afresh, while the other images keep their cache.
        var selected = (ImageList.SelectedItem as ImageItem)?.Path;
        if (selected is not null)
            analyses.Remove(selected);
        // A folder removed or renamed outside the program is not listed again.
        if (folder is not null && Directory.Exists(folder))
            OpenFolder(folder, selected);
        else if (folder is not null)
            StatusText.Text = folder + " is not there";
    }

    #endregion

    #region Drag and drop

    // An image file or a folder come from Explorer, and the file's folder is then listed.
    internal static bool CanOpen(string path) =>
        Directory.Exists(path) || DiskReaders.IsSupported(path) ||
        DiskReaders.IsArchive(path) || DiskReaders.IsHardDiskFile(path) ||
        DiskReaders.KryoFluxFolder(path) is not null;

    /// <summary>
    /// Only the first of several dropped paths is used.
    /// </summary>
    private static string? DroppedPath(DragEventArgs e) =>
        e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths ? paths[0] : null;

    private void OnFileDragOver(object sender, DragEventArgs e)
    {
        var path = DroppedPath(e);
        // The Copy effect shows the drop is accepted; marking it handled stops the default drag
        // behaviour.
        e.Effects = path is not null && CanOpen(path)
            ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private void OnFileDrop(object sender, DragEventArgs e)
    {
        var path = DroppedPath(e);
        if (path is not null && CanOpen(path))
            OpenPath(path);
        e.Handled = true;
    }
    #endregion

    // A dropped or opened path decides the folder and the file to start with.
    public void OpenPath(string path)
    {
        // The full path is used as the cache key and for every comparison, so relative and
        // absolute forms meet.
        try { path = Path.GetFullPath(path); }
        // A path that names no place here: not drive letters or file names.
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            StatusText.Text = path + " is not a path";
            return;
        }
        // A .raw inside a Kryoflux dump folder stands for the whole folder, not for one side.
        if (DiskReaders.KryoFluxFolder(path) is { } fluxDump)
        {
            // The dump folder's parent is listed with the dump folder selected, and a KryoFlux
            // dump folder is one list entry.
            var fluxFolder = Path.GetDirectoryName(fluxDump);
            if (fluxFolder is not null)
            {
                OpenFolder(fluxFolder, fluxDump);
                return;
            }
        }

        // A disk inside an archive shows its folder, with that archive selected.
        if (DiskReaders.IsArchive(path) && File.Exists(path))
        {
            // The list holds the archive's entries, not the archive itself, so the first entry is
            // selected. When the archive has no entries, its own path is used.
            OpenFolder(Path.GetDirectoryName(path)!,
                       DiskReaders.ArchiveEntries(path).FirstOrDefault() ?? path);
            return;
        }
        // A disk in a hard-disk image lists its folder; the first partition is shown.
        if (DiskReaders.IsHardDiskFile(path) && File.Exists(path))
        {
            OpenFolder(Path.GetDirectoryName(path)!,
                       DiskReaders.PartitionEntries(path).FirstOrDefault() ?? path);
            return;
        }
        // These checks come after the archive and hard-disk ones. Such a file, selected by its
        // plain path, would match no list entry.
        if (Directory.Exists(path))
        {
            OpenFolder(path, null);
            return;
        }
        if (File.Exists(path))
        {
            OpenFolder(Path.GetDirectoryName(path)!, path);
            return;
        }
        StatusText.Text = path + " is not there";
    }

    // Every disk image the folder holds, subfolders included; select names it when it is one.
    private void OpenFolder(string directory, string? select)
    {
        // Set before enumerating, so Refresh relists this folder even when it turns out to hold no
        // images.
        folder = directory;
        FolderText.Text = directory;
        FolderText.ToolTip = directory;

        // Every KryoFlux dump folder, the top one included, is one candidate.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        // IgnoreInaccessible skips folders that cannot be read instead of throwing. Prepend lets a
        // dump folder that was opened directly list itself.
        var fluxFolders = Directory
            .EnumerateDirectories(directory, "*", options)
            .Prepend(directory)
            .Where(KryoFluxDisk.IsDumpFolder);
        // Materialised once because the file list is filtered three times below.
        var files = Directory.EnumerateFiles(directory, "*", options).ToList();
        // Archive entries are named by archive and entry. For example, z "D:\d\games.zip" with e
        // "D:\d\games.zip::a.adf" gives "games.zip › a.adf", since e begins with z plus "::". A
        // hard-disk entry equal to the file itself is the whole image and keeps the plain name.
        // All candidates are then sorted by name, ignoring case.
        var found = files
            .Where(DiskReaders.IsSupported)
            .Select(p => (Path: p, Name: Path.GetRelativePath(directory, p)))
            // An archive appears as one candidate per disk it contains.
            .Concat(files.Where(DiskReaders.IsArchive)
                         .SelectMany(z => DiskReaders.ArchiveEntries(z)
                                         .Select(e => (Path: e, Name: Path.GetRelativePath(directory, z)
                                                                   + " › " + e[(z.Length + "::".Length)..]))))
            // A hard-disk image's disks sort under it.
            .Concat(files.Where(DiskReaders.IsHardDiskFile)
                         .SelectMany(h => DiskReaders.PartitionEntries(h).Select(e =>
                             e == h ? (Path: e, Name: Path.GetRelativePath(directory, h))
                                    : (Path: e, Name: Path.GetRelativePath(directory, h) + " › "
                                                      + e[(h.Length + "::".Length)..]))))
            .Concat(fluxFolders.Select(p => (Path: p, Name: Path.GetRelativePath(directory, p))))
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The list is rebuilt from scratch; dots of images read before keep their state from the
        // cache.
        images.Clear();
        foreach (var (p, name) in found)
        {
            // Side B rows are inserted in a second pass over a copy. Inserting while found is
            // still being added would put rows out of place.
            var state = analyses.TryGetValue(p, out var a) ? StateOf(a) : ImageState.NotRead;
            images.Add(new ImageItem { Path = p, Name = name, State = state, Dot = DotFor(state) });
        }
        // An image read earlier, and a side B shown with it when the disk has one.
        foreach (var item in images.ToList())
            if (analyses.TryGetValue(item.Path, out var read))
                AddSideB(item, read);
        // The history records the selected item when there is one, otherwise the folder.
        RecentItems.Add(select ?? directory);
        App.Settings.LastFolder = directory;
        App.SaveSettings();
        // When select names nothing in the list, first is null, no item is selected and the tabs
        // are emptied below.
        var first = select is not null
            ? images.FirstOrDefault(i => string.Equals(i.Path, select, StringComparison.OrdinalIgnoreCase))
            : images.FirstOrDefault();
        // Formats as "1 disk image in …" or "1,234 disk images in …".
        StatusText.Text = $"{images.Count:N0} disk image{(images.Count == 1 ? "" : "s")} in {directory}";
        // Selecting fires OnImageSelected, which reads it in the background.
        ImageList.SelectedItem = first;
        if (first is not null)
            ImageList.ScrollIntoView(first);
        else
            ShowAnalysis(null);
    }

    // A disk with a flip side is listed as two images, not one.
    private void AddSideB(ImageItem item, DiskAnalysis read)
    {
        // No flip side, or this row already is a side B: nothing is added.
        if (read.Disk.FlipSideStart is null || DiskReaders.IsSideB(item.Path))
            return;
        var sideB = item.Path + "::side B";
        // OpenFolder and both read paths call this repeatedly, so an existing side B row is not
        // added twice.
        if (images.Any(i => string.Equals(i.Path, sideB, StringComparison.OrdinalIgnoreCase)))
            return;
        var state = analyses.TryGetValue(sideB, out var analysis) ? StateOf(analysis) : ImageState.NotRead;
        var index = images.IndexOf(item);
        if (index < 0)
            return;
        // The side B row goes directly below its side A.
        images.Insert(index + 1, new ImageItem
        {
            Path = sideB,
            Name = item.Name + " · side B",
            State = state,
            Dot = DotFor(state),
        });
    }

    #region Reading

    // Selecting reads in the background; selecting again shows what is already there.
    private async void OnImageSelected(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection does nothing, leaving the tabs as they were.
        if (ImageList.SelectedItem is not ImageItem item)
            return;

        // The previous read is cancelled even when this selection is served from the cache.
        reading?.Cancel();
        if (analyses.TryGetValue(item.Path, out var analysis))
        {
            ShowAnalysis(analysis);
            return;
        }
        // A new source for each read; completion compares the field with it by reference.
        var cts = new CancellationTokenSource();
        reading = cts;
        item.State = ImageState.Reading;
        item.Dot = DotFor(item.State);
        StatusText.Text = "Reading " + item.Name;
        var progress = new Progress<(string Message, double Fraction)>(p =>
        {
            // Selections move on; the message of the image read last may still arrive.
            if (!cts.IsCancellationRequested)
                StatusText.Text = item.Name + ": " + p.Message;
        });
        // The virus and dat sources are taken on the UI thread before the worker starts.
        var viruses = App.Viruses;
        var dats = App.Dats;
        try
        {
            // Opening and analysing both receive the token. If the token is cancelled before the
            // task starts, Task.Run throws OperationCanceledException.
            var read = await Task.Run(() =>
            {
                var disk = DiskReaders.Open(item.Path, progress, cts.Token);
                return DiskAnalysis.Run(disk, viruses, dats, progress, cts.Token);
            }, cts.Token);
            // Cached even when the selection has moved on, so choosing this image later shows it
            // without reading.
            analyses[item.Path] = read;
            item.State = StateOf(read);
            item.Dot = DotFor(item.State);
            AddSideB(item, read);
            // Only the read still current updates the tabs; an earlier one that finished late just
            // fills the cache.
            if (ReferenceEquals(reading, cts))
                ShowAnalysis(read);
        }
        // A new selection is not a failure of this one.
        catch (OperationCanceledException)
        {
            // Back to not read, so selecting it again starts a new read.
            item.State = ImageState.NotRead;
            item.Dot = DotFor(item.State);
        }
        catch (Exception ex) when (ex is DiskFormatException or IOException or UnauthorizedAccessException)
        {
            // A failed read is not cached, so selecting the image again tries once more.
            item.State = ImageState.Unreadable;
            item.Dot = DotFor(item.State);
            if (ReferenceEquals(reading, cts))
            {
                ShowAnalysis(null);
                StatusText.Text = item.Name + " could not be read: " + ex.Message;
            }
            // A disk nothing recognises is a fact about that disk.
            Serilog.Log.Information("{Path} unreadable: {Reason}", item.Path, ex.Message);
        }
    }

    // The read a name refers to; a disk inside an archive arrives here by its own name.
    private async Task<DiskAnalysis?> ReadForFiles(string path)
    {
        // Normalised to match the cache keys.
        path = Path.GetFullPath(path);
        if (analyses.TryGetValue(path, out var read))
            return read;
        // The item is null when the path is not listed, for example a disk outside the folder.
        // Then only the cache is filled.
        var item = images.FirstOrDefault(i =>
            string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
        var name = FilePane.ImageName(path);
        StatusText.Text = "Reading " + name;
        var progress = new Progress<(string Message, double Fraction)>(
            p => StatusText.Text = name + ": " + p.Message);
        var viruses = App.Viruses;
        var dats = App.Dats;
        try
        {
            var analysis = await Task.Run(() =>
            {
                // No cancellation token: this read runs to the end and touches neither reading nor
                // shown.
                var disk = DiskReaders.Open(path, progress, CancellationToken.None);
                return DiskAnalysis.Run(disk, viruses, dats, progress, CancellationToken.None);
            });
            analyses[path] = analysis;
            if (item is not null)
            {
                item.State = StateOf(analysis);
                item.Dot = DotFor(item.State);
                AddSideB(item, analysis);
            }
            StatusText.Text = "Read " + name;
            return analysis;
        }
        // The File Manager simply has nothing for a disk that will not read.
        catch (Exception ex) when (ex is DiskFormatException or IOException or UnauthorizedAccessException)
        {
            StatusText.Text = name + " could not be read: " + ex.Message;
            // Not a fault of the program: the disk is what it is.
            Serilog.Log.Information("{Path} unreadable: {Reason}", path, ex.Message);
            return null;
        }
    }

    // A disk that was written to is read again next time.
    private void OnImageWritten(string path)
    {
        // Both the image and its side B are dropped from the cache.
        analyses.Remove(Path.GetFullPath(path));
        analyses.Remove(Path.GetFullPath(path) + DiskReaders.SideB);
        if (folder is null || ImageList.SelectedItem is not ImageItem selected)
            return;
        // A write inside the listed folder lists it again.
        var folderPath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The separator is appended so that folder "C:\disks" does not match a write to
        // "C:\disks2\a.adf".
        if (Path.GetFullPath(path).StartsWith(folderPath, StringComparison.OrdinalIgnoreCase))
            OpenFolder(folder, selected.Path);
    }
    #endregion

    #region What is shown

    // One image's findings in every tab; null empties them.
    private void ShowAnalysis(DiskAnalysis? a)
    {
        // Every tab gets the same analysis, or null to empty it.
        shown = a;
        DiskView.Show(a);
        SummaryView.Show(a);
        FilesView.Show(a);
        ReportView.Show(a);

        if (a is null)
            return;
        // Tracks with errors on the first 83 cylinders, both sides.
        var damaged = 0;
        // At most 83 cylinders times two heads are counted. An 80-cylinder disk checks 160 tracks,
        // each adding one when marked with a checksum error or an error.
        for (var cyl = 0; cyl < Math.Min(a.Disk.Geometry.Cylinders, 83); cyl++)
            for (var head = 0; head < 2; head++)
                if (a.Marks[cyl, head].State is TrackState.BlockChecksum or TrackState.Error)
                    damaged++;
        // The file count shows only when the volume has a file system. A CbmVolume without one
        // shows its file-system name, and any other disk shows "not a DOS disk".
        StatusText.Text = $"Read {a.Disk.Name}: {a.Disk.Sectors.Count:N0} blocks" +
            (a.Volume.HasFileSystem ? $", {a.Volume.FileCount:N0} files"
                : a.Volume is CbmVolume ? ", " + a.Volume.FileSystemName : ", not a DOS disk") +
            (damaged > 0 ? $", {damaged} track{(damaged == 1 ? "" : "s")} with errors" : "") +
            (a.BootblockIsVirus ? ", bootblock virus" : "") +
            (a.InfectedFiles > 0 ? $", {a.InfectedFiles} infected file{(a.InfectedFiles == 1 ? "" : "s")}" : "");
    }

    /// <summary>
    /// Any virus finding outranks problems. Otherwise Clean needs a working evaluation and no
    /// volume problems, and anything else is Problems.
    /// </summary>
    private static ImageState StateOf(DiskAnalysis a)
    {
        if (a.BootblockIsVirus || a.InfectedFiles > 0 || a.SectorViruses.Count > 0)
            return ImageState.Virus;
        return a.Evaluation.Working && a.Volume.Problems.Count <= 0
            ? ImageState.Clean
            : ImageState.Problems;
    }

    // A dot's colour follows the active scheme.
    private Brush DotFor(ImageState state) => (Brush)FindResource(state switch
    {
        ImageState.Clean => "TrackGoodBrush",
        ImageState.Problems or ImageState.Unreadable => "TrackErrorBrush",
        ImageState.Virus => "TrackVirusBrush",
        ImageState.Reading => "AccentBrush",
        _ => "TrackAbsentBrush",
    });

    #endregion

    // The hamburger's menu opens under the button.
    private void OnHamburger(object sender, RoutedEventArgs e)
    {
        // Placement is set on every click, so the menu always opens under the button.
        HamburgerButton.ContextMenu!.PlacementTarget = HamburgerButton;
        HamburgerButton.ContextMenu!.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        HamburgerButton.ContextMenu!.IsOpen = true;
    }

    private void OnMenuSettings(object sender, RoutedEventArgs e)
    {
        var settings = new Dialogs.SettingsWindow { Owner = this };
        // Goes on when the dialog was confirmed, or when it was closed but its sources changed
        // anyway.
        if (settings.ShowDialog() != true && !settings.SourcesChanged)
            return;
        // Changed settings rebuild the rows' brushes; findings are read again too.
        analyses.Clear();
        // The cache was cleared, so every dot returns to not read.
        foreach (var item in images)
        {
            item.State = ImageState.NotRead;
            item.Dot = DotFor(item.State);
        }
        if (ImageList.SelectedItem is ImageItem selected)
        {
            // Clearing and then restoring the selection fires SelectionChanged again. With the
            // cache empty, the selected image is read anew under the changed settings.
            ImageList.SelectedItem = null;
            ImageList.SelectedItem = selected;
        }
    }

    private void OnMenuLogs(object sender, RoutedEventArgs e)
    {
        // The log folder is created first, so Explorer opens an existing folder; the path is
        // quoted so spaces survive.
        AppPaths.EnsureCreated();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe", "\"" + AppPaths.LogDirectory + "\"") { UseShellExecute = true });
    }

    // Yesterday's and older log files; today's log is the open file of this run.
    private void OnMenuCleanLogs(object sender, RoutedEventArgs e)
    {
        var old = AppLogs.OldFiles();
        if (old.Count == 0)
        {
            Dialogs.MessageDialog.Show(this, "Clean up logs", "Nothing to clean up",
                "Only today's log is there, and it is kept.");
            return;
        }
        // Total size of the old log files, shown in the question.
        var bytes = old.Sum(f => f.Length);
        // Ask returns the index of the chosen button, and only 0, Delete, goes on.
        if (Dialogs.MessageDialog.Ask(this, "Clean up logs",
            $"Delete {old.Count} log file{(old.Count == 1 ? "" : "s")}?",
            AppLogs.Describe(bytes) + ". Today's log is kept.", "Delete", null, "Cancel", true) != 0)
            return;
        // Files that could not be deleted are counted, not thrown.
        var (deleted, failed) = AppLogs.DeleteOld();
        StatusText.Text = failed == 0
            ? $"Deleted {deleted} log files"
            : $"Deleted {deleted} log files; {failed} could not be deleted";
    }

    private async void OnMenuCheckUpdates(object sender, RoutedEventArgs e) =>
        await AppUpdates.CheckNowAsync(this);

    /// <summary>
    /// Shows the version and where the settings file and the logs are kept.
    /// </summary>
    private void OnMenuAbout(object sender, RoutedEventArgs e) =>
        Dialogs.MessageDialog.Show(this, "About",
            "SOLVONIA Disk Analyzer " + AppVersion.Current, "disk-analyzer.example\n\nSettings: " +
            AppPaths.SettingsFile + "\nLogs: " + AppPaths.LogDirectory);

    private void OnMenuExit(object sender, RoutedEventArgs e) => Close();

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // Placement is restored here, and saved on closing, only when App.Started is set.
        if (App.Started)
            WindowPlacement.Restore(this);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // A read still running is cancelled when the window closes.
        reading?.Cancel();
        if (App.Started)
            WindowPlacement.Save(this);
    }
}
