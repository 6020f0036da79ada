using System.Buffers;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Fat;
using DiskAnalyzer.Volumes;
using Path = System.IO.Path;

namespace DiskAnalyzer.Views;

/// <summary>One file list, used for either side. Shows either a real folder or the
/// file listing of the current analysis, and reports its selection.</summary>
public partial class FilePane : UserControl
{
    readonly ObservableCollection<PaneRow> rows = [];

    bool allowEdit;

    /// <summary>Setting the source box from code fires selection-changed, which must
    /// not be taken as the user's choice.</summary>
    bool settingSource;

    PaneRow? editing;

    public FilePane()
    {
        InitializeComponent();
        // rows is never replaced, only cleared and refilled, so this binding holds for the pane's
        // life.
        List.ItemsSource = rows;
        // This applies the inactive look at start. Named elements exist only after
        // InitializeComponent.
        IsActive = false;
        List.LoadingRow += (_, e) =>
        {
            // A row container can be reused for another item, so the muted brush is cleared for a
            // live row rather than left over from a deleted one.
            if (e.Row.Item is PaneRow { IsDeleted: true })
                e.Row.SetResourceReference(Control.ForegroundProperty, "MutedTextBrush");
            else
                e.Row.ClearValue(Control.ForegroundProperty);
        };
    }

    public PaneSource Source { get; private set; } = PaneSource.Windows;
    public string Folder { get; private set; } = "";

    /// <summary>What this pane is showing, in words another tool can use to say where
    /// a file comes from.</summary>
    public string Place { get; private set; } = "";
    public DiskAnalysis? Analysis { get; private set; }
    public DiskEntry? DiskDirectory { get; private set; }
    public bool IsDisk => Source == PaneSource.Disk;
    public bool HasFiles => IsDisk ? DiskDirectory != null : Folder.Length > 0;
    public bool IsEditing => editing != null;

    public event Action<FilePane>? Activated;
    public event Action<FilePane>? SourceChanged;
    public event Action<FilePane>? BrowseAsked;
    public event Action<FilePane, PaneRow>? FileOpened;
    public event Action<FilePane, PaneRow, string>? NameEdited;
    public event Action<string>? FolderShown;
    public event Action<string>? Status;

    bool active;
    public bool IsActive
    {
        get => active;
        set
        {
            active = value;
            if (value)
            {
                ActiveBar.SetResourceReference(Shape.FillProperty, "AccentBrush");
                PathText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                PathText.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                ActiveBar.Fill = Brushes.Transparent;
                PathText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
                PathText.FontWeight = FontWeights.Normal;
            }
        }
    }

    public void FocusList()
    {
        // With nothing selected, the first row is chosen. Focus goes into the selected row when
        // its container exists, so arrow keys start from it; otherwise the grid itself takes
        // focus.
        if (List.SelectedItem == null && rows.Count > 0) List.SelectedIndex = 0;
        if (List.SelectedItem is { } picked
         && List.ItemContainerGenerator.ContainerFromItem(picked) is DataGridRow row)
            row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        else List.Focus();
    }

    /// <summary>What this pane gives another tool to act on: selected, and not a row
    /// that is still only being named.</summary>
    public IReadOnlyList<PaneRow> ChosenRows() =>
        List.SelectedItems.OfType<PaneRow>().Where (r => !r.IsNew).ToList();

    /// <summary>Every row in view except one still being named.</summary>
    public IEnumerable<PaneRow> Rows => rows.Where (r => !r.IsNew);

    public void SetSource(PaneSource source)
    {
        settingSource = true;
        SourceBox.SelectedIndex = source == PaneSource.Disk ? 1 : 0;
        settingSource = false;
        // Setting Source here raises no SourceChanged; only a change the user makes does.
        Source = source;
        ShowColumns();
    }

    void OnSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when the box is cleared, which is no choice.
        if (settingSource || SourceBox.SelectedIndex < 0) return;
        Source = SourceBox.SelectedIndex == 0 ? PaneSource.Windows : PaneSource.Disk;
        ShowColumns();
        SourceChanged?.Invoke(this);
    }

    /// <summary>The columns only an image can fill are shown only when the pane shows
    /// a disk.</summary>
    void ShowColumns()
    {
        var v = IsDisk ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // The indices follow the XAML column order: 2 Protection, 3 Date, 4 Virus, 5 Problems. For
        // a Windows folder, Date takes the remaining width, since Problems is hidden.
        List.Columns[2].Visibility = v;
        List.Columns[4].Visibility = v;
        List.Columns[5].Visibility = v;
        List.Columns[3].Width = IsDisk
            ? DataGridLength.Auto
            : new DataGridLength (1, DataGridLengthUnitType.Star);
        // This is reset on every switch, and ListDisk shows screen names again when the volume is
        // a Commodore one.
        ShowCbmNames (false);
    }

    /// <summary>Shows the screen-name column in place of the plain name column for a
    /// Commodore disk.</summary>
    void ShowCbmNames (bool cbm)
    {
        // The screen-name column always sits first in display order, so whichever name column is
        // visible leads.
        List.Columns[6].DisplayIndex = 0;
        List.Columns[0].Visibility = cbm ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        List.Columns[6].Visibility = cbm ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    void OnBrowse(object sender, RoutedEventArgs e) => BrowseAsked?.Invoke(this);
    void OnPreviewMouseDown(object sender, MouseButtonEventArgs e) => Activated?.Invoke(this);
    void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => Activated?.Invoke(this);

    /// <summary>Shows an analysis. stayAt is the directory to return to; without it, a
    /// new analysis of the same image stays in the directory shown before.</summary>
    public void ShowDisk(DiskAnalysis? a = null, string? stayAt = null)
    {
        // stayAt wins. Otherwise the old directory is kept only for the same image path; another
        // image, or no previous analysis, starts at the root.
        var prefer = stayAt ?? (Analysis != null && a != null && Analysis.Disk.Path == a.Disk.Path ? DiskDirectory?.Path : null);
        Analysis = a;
        DiskDirectory = a?.Volume.HasFileSystem == true ? Nearest (a.Volume.Root, prefer) : null;
        ListDisk();
    }

    /// <summary>Descends as far along a path as its directories exist.</summary>
    static DiskEntry Nearest (DiskEntry root, string? path)
    {
        var d = root;
        // Empty parts are dropped, so "/A//B" walks A then B, and a null or empty path gives the
        // root. Names match case-sensitively, and "/A/B/C" with B gone stops at A.
        foreach (var n in (path ?? "").Split ('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var c = d.Children.FirstOrDefault (c => c.Type == EntryType.Directory && c.Name == n);
            if (c == null) break;
            d = c;
        }
        return d;
    }

    /// <summary>The disk's name alone, where this shows the whole path it was found by.</summary>
    public static string ImageName (string path)
    {
        // A path that starts with "::" fails i > 0 and is treated as a plain path.
        // "D:\img\set.zip::one.d64" shows as "set.zip › one.d64".
        var i = path.IndexOf ("::", StringComparison.Ordinal);
        return i > 0
            ? Path.GetFileName (path[..i]) + " › " + path[(i + 2)..]
            : Path.GetFileName (path.TrimEnd ('\\', '/'));
    }

    void ListDisk()
    {
        rows.Clear();
        if (Analysis == null || DiskDirectory == null)
        {
            Place = PathText.Text = Analysis == null
                ? "No disk open"
                : ImageName (Analysis.Disk.Path) + ": " + (Analysis.Volume is FatVolume || Analysis.Volume is Disks.Cbm.CbmVolume ? Analysis.Volume.FileSystemName : "not a DOS disk") + ", no files to show";
            PathText.ToolTip = Analysis?.Disk.Path;
            UpdateCount(); return;
        }
        var partition = Analysis.Volume.Name.Length > 0 ? Analysis.Volume.Name : "Disk";
        Place = $"{ImageName (Analysis.Disk.Path)} › {partition}:{DiskDirectory.Path}";
        C64Text.Show (PathText, Analysis.Volume is Disks.Cbm.CbmVolume cv && !string.IsNullOrEmpty (cv.ScreenName)
            ? $"{ImageName (Analysis.Disk.Path)} › {cv.ScreenName}:{DiskDirectory.ShownPath}"
            : Place);
        PathText.ToolTip = Analysis.Disk.Path;
        var cbm = Analysis.Volume is Disks.Cbm.CbmVolume;
        List.Columns[2].Header = cbm ? "Type" : "Protection";
        ShowCbmNames (cbm);
        // Directories first, then by name; a Commodore disk keeps its own order.
        var shown = cbm
            ? DiskDirectory.Children
            : [.. DiskDirectory.Children.OrderBy (e => e.IsDirectory ? 0 : 1)
                                         .ThenBy (e => e.Name, StringComparer.OrdinalIgnoreCase)];
        foreach (var e in shown)
            rows.Add (new PaneRow
            {
                Name = e.IsDirectory ? e.Name + "/" : e.Name,
                BareName = e.Name, ScreenName = e.ScreenName,
                Entry = e, IsFolder = e.IsDirectory,
                Bytes = e.Type == EntryType.File ? e.Size : null,
                SizeText = e.Type == EntryType.File ? e.Size.ToString ("N0") : e.IsDirectory ? "" : e.Type.ToString(),
                Protection = e.ProtectionText,
                DateText = e.Date?.ToString ("yyyy-MM-dd HH:mm") ?? "",
                Virus = VirusText (e),
                Problems = e.Problems.Count == 0 ? "" : e.Problems.Count == 1 ? e.Problems[0] : $"{e.Problems.Count}: {e.Problems[0]} …"
            });
        // Deleted entries are appended after the live ones, unsorted. Only those whose parent is
        // the directory shown are listed.
        if (Analysis.Volume is FatVolume or Disks.Cbm.CbmVolume)
            foreach (var d in Analysis.Volume.DeletedFiles.Where (d => d.Parent == DiskDirectory))
                rows.Add (new PaneRow
                {
                    Name = d.IsDirectory ? d.Name + "/" : d.Name,
                    BareName = d.Name, ScreenName = d.ScreenName,
                    Entry = d,
                    Bytes = d.Type == EntryType.File ? d.Size : null,
                    SizeText = d.Type == EntryType.File ? d.Size.ToString ("N0") : "",
                    Protection = d.ProtectionText,
                    DateText = d.Date?.ToString ("yyyy-MM-dd HH:mm") ?? "",
                    Problems = (cbm ? "scratched" : "deleted") + (d.Problems.Count > 0 ? " · " + d.Problems[0] : "")
                });
        UpdateCount();
    }

    string VirusText (DiskEntry e)
    {
        if (e.Type != EntryType.File || Analysis == null) return "";
        // This gives "not checked" when there is no verdict or the verdict has no sources. "clean"
        // appears only when sources exist and none reports a virus. The first reporting source is
        // the one shown.
        if (!Analysis.Files.TryGetValue (e, out var v) || v.Sources.Count == 0)
            return "not checked";
        var bad = v.Sources.FirstOrDefault (s => s.IsVirus);
        return bad == null ? "clean" : $"{bad.Source}: {bad.Shown}";
    }

    public void ShowFolder(string folder)
    {
        try
        {
            var info = new DirectoryInfo(folder);
            // The whole listing is built before anything changes, so a folder that cannot be read
            // leaves Folder, Place and the rows as they were. Hidden entries are skipped, and
            // folders come first, each group sorted ignoring case.
            var items = info.EnumerateDirectories()
                            .Where(d => !d.Attributes.HasFlag(FileAttributes.Hidden))
                            .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                            .Select(d => new PaneRow
                            {
                                Name = d.Name + "\\", BareName = d.Name, FullPath = d.FullName, IsFolder = true,
                                DateText = d.LastWriteTime.ToString("yyyy-MM-dd HH:mm")
                            })
                            .Concat(
                            info.EnumerateFiles()
                            .Where(f => !f.Attributes.HasFlag(FileAttributes.Hidden))
                            .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                            .Select(f => new PaneRow
                            {
                                Name = f.Name, BareName = f.Name, FullPath = f.FullName,
                                Bytes = f.Length, SizeText = f.Length.ToString("N0"),
                                DateText = f.LastWriteTime.ToString("yyyy-MM-dd HH:mm")
                            }))
                            .ToList();
            Folder = info.FullName;
            PathText.Text = Folder;
            Place = Folder;
            PathText.ToolTip = Folder;
            rows.Clear();
            foreach (var r in items) rows.Add(r);
            UpdateCount();
            FolderShown?.Invoke(Folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The pane keeps what it showed before.
            Status?.Invoke(folder + " could not be listed: " + ex.Message);
        }
    }

    /// <summary>Refreshes what is being shown: a folder gone, an image changed.
    /// Walks up to a folder that still exists.</summary>
    public void Reload()
    {
        if (IsDisk) { ListDisk(); return; }
        var p = Folder;
        // GetDirectoryName returns null past the root, which ends the loop. If no ancestor exists,
        // the pane keeps its listing.
        while (!string.IsNullOrEmpty (p) && !Directory.Exists (p))
            p = Path.GetDirectoryName (p);
        if (!string.IsNullOrEmpty (p)) ShowFolder (p);
    }

    public void SelectMatching(NamePattern pattern, bool includeFolders)
    {
        // Matching uses BareName, so a folder's trailing separator does not count. A row is added
        // only if it is not already selected.
        foreach (var row in Rows.Where(r => pattern.Matches(r.BareName) && (includeFolders || !r.IsFolder)).ToList())
        {
            if (!List.SelectedItems.Contains(row)) List.SelectedItems.Add(row);
        }
    }

    /// <summary>Lists the directory holding an entry and selects it by name.</summary>
    public void ShowEntry (DiskEntry entry)
    {
        if (entry.Parent == null) return;
        DiskDirectory = entry.Parent;
        ListDisk();
        Choose ([entry.Name]);
    }

    public void ShowPath (string path)
    {
        var folder = Path.GetDirectoryName (path);
        if (folder == null) return;
        ShowFolder (folder);
        Choose ([Path.GetFileName (path)]);
    }

    /// <summary>Selects the files with these names, scrolling to the first: how a search
    /// result takes the pane there.</summary>
    public void Choose (IEnumerable<string> names)
    {
        // Names match ignoring case, and the earlier selection is dropped. Rows are added in list
        // order, so SelectedItem is the first match.
        var set = new HashSet<string> (names, StringComparer.OrdinalIgnoreCase);
        List.SelectedItems.Clear();
        foreach (var r in rows.Where (r => set.Contains (r.BareName))) List.SelectedItems.Add (r);
        if (List.SelectedItem is { } shown) List.ScrollIntoView (shown);
    }

    void OnUp(object sender, RoutedEventArgs e)
    {
        if (IsDisk)
        {
            if (DiskDirectory?.Parent is not { } up) return;
            var came = DiskDirectory.Name;
            DiskDirectory = up;
            ListDisk();
            // After going up, the directory just left is selected.
            Choose ([came]);
        }
        else if (Folder.Length > 0)
        {
            var up = Directory.GetParent(Folder);
            if (up != null)
            {
                var came = Path.GetFileName(Folder);
                ShowFolder(up.FullName);
                Choose([came]);
            }
        }
    }

    void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click is ignored while a name is being edited and on a row not yet created.
        if (editing != null || List.SelectedItem is not PaneRow { IsNew: false } row) return;
        if (IsDisk)
        {
            var f = row.Entry;
            // A deleted directory is not entered.
            if (f != null && f.Type == EntryType.Directory && !f.Deleted)
            { DiskDirectory = f; ListDisk(); }
            else if (f is { Type: EntryType.File }) FileOpened?.Invoke (this, row);
        }
        else if (!IsDisk && row.IsFolder) { if (row.FullPath is { } fp) ShowFolder(fp); }
    }

    void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateCount();

    public void UpdateCount()
    {
        if (!HasFiles) { CountText.Text = ""; return; }
        var chosen = ChosenRows();
        var parts = new List<string> { $"{chosen.Count:N0} of {Rows.Count():N0} chosen" };
        // A directory on an image counts what is inside it, at any depth.
        if (chosen.Count > 0)
        {
            long total = 0;
            int folders = 0;
            foreach (var r in chosen)
                if (r.Entry is { IsDirectory: true } g) total += DiskBytes (g);
                else if (r.Bytes is { } n) total += n;
                else if (r.IsFolder) folders++;            // a Windows folder: its size is not counted
            parts.Add($"{total:N0} bytes{(folders > 0 ? $" + {folders} folder{(folders == 1 ? "" : "s")}" : "")}");
        }
        if (FreeBytes() is { } free) parts.Add(SizeText (free) + " free");
        CountText.Text = string.Join(" · ", parts);
    }

    /// <summary>What is in a directory on an image, at any depth: a directory holds no
    /// size of its own, so this is its size.</summary>
    public static long DiskBytes (DiskEntry directory) =>
        directory.Descendants().Where (d => d.Type == EntryType.File).Sum (d => d.Size);

    public long? FreeBytes()
    {
        if (IsDisk)
            // Free blocks in bytes: 254 per Commodore block, 512 otherwise.
            return Analysis?.Volume.HasFileSystem == true
                ? (Analysis.Volume is Disks.Cbm.CbmVolume cbm
                    ? (DiskDirectory is { } d && cbm.SubdirectoryOf (d) is { } sub
                        ? sub.BlocksFree : cbm.FreeBlocks) * 254L
                    : Analysis.Volume.FreeBlocks * 512L)
                : null;
        try
        {
            var root = Path.GetPathRoot(Folder);
            // This is the free space of the drive holding the folder. With no folder there is no
            // root and no figure.
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>
    /// Below 10 MiB this shows exact bytes, below 10 GiB whole MB (truncated), below 1 TiB whole
    /// GB, and above that TB with one decimal. For example, 5 GiB shows as "5,120 MB".
    /// </summary>
    public static string SizeText(long bytes) =>
        bytes < 10L << 20 ? $"{bytes:N0}"
        : bytes < 10L << 30 ? $"{bytes >> 20:N0} MB"
        : bytes < 1L << 40 ? $"{bytes >> 30:N0} GB"
        : $"{bytes / 1099511627776.0:0.0} TB";

/// <summary>Puts a row into edit mode on its Name cell.</summary>
    public void BeginRename(PaneRow row)
    {
        List.SelectedItems.Clear();
        List.SelectedItem = row;
        List.ScrollIntoView(row);
        // The row container has to exist before BeginEdit. ScrollIntoView alone leaves that to a
        // later layout pass.
        List.UpdateLayout();
        List.CurrentCell = new DataGridCellInfo(row, List.Columns[0]);
        List.Focus();
        // BeginEdit calls OnBeginningEdit synchronously, so the flag is up only for that call and
        // F2, typing or a click cannot start an edit of their own. The finally lowers it even if
        // BeginEdit throws.
        allowEdit = true;
        try { List.BeginEdit(); } finally { allowEdit = false; }
    }

    /// <summary>A new row in edit mode, on its own before the folder is created, so
    /// naming one and renaming one go through the same edit.</summary>
    public void BeginNewFolder()
    {
        // Name stays empty, so the row shows no name until the edit ends. A Windows folder is
        // offered "New folder"; a disk name starts empty.
        var r = new PaneRow { Name = "", BareName = IsDisk ? "" : "New folder", IsFolder = true, IsNew = true };
        // The new row goes at the top whatever the sort order. Because it is IsNew, it stays out
        // of ChosenRows, Rows, the count and double-click.
        rows.Insert(0, r);
        BeginRename(r);
    }

    /// <summary>Only an edit that BeginRename starts, on the Name column it edits, is allowed.</summary>
    void OnBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        if (!allowEdit || e.Column != List.Columns[0] || e.Row.Item is not PaneRow row) { e.Cancel = true; return; }
        editing = row;
    }

    void OnPreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        if (e.EditingElement is not TextBox box || e.Row.Item is not PaneRow row) return;
        // The cell shows Name, which carries a trailing "/" or "\" for folders, so the editor
        // starts from the bare name instead. For example, "GAMES/" is edited as "GAMES".
        box.Text = row.BareName;
        box.SelectAll();
        box.Focus();
    }

    void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (editing is not { } row) return;
        // Cleared before the deferred close because CancelEdit raises this handler again. That
        // second call then returns above, so NameEdited fires once per edit.
        editing = null;
        // Null unless the edit was committed, so a cancelled edit reaches NameEdited with a null
        // name.
        var text = e.EditAction == DataGridEditAction.Commit
            && e.EditingElement is TextBox box ? box.Text.Trim() : null;
        // The edit is still open inside the grid when this runs, so it is closed and
        // reported afterwards.
        Dispatcher.BeginInvoke(() => { List.CancelEdit(DataGridEditingUnit.Cell); NameEdited?.Invoke(this, row, text!); });
    }
}
