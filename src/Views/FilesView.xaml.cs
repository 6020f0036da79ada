using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using DiskAnalyzer.Amiga.FileSystem;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Dialogs;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Fat;
using DiskAnalyzer.Viruses.Bootblocks;
using DiskAnalyzer.Viruses.Xfd;
using DiskAnalyzer.Viruses.Xvs;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Views;

// Two panes, each on one source — a Windows folder or a disk image — with the common Doublecmd keys between
// them. Common because a disk image is opened most of the time to check it against a folder, or to take files
// out of it or put files into it, and that needs the two side by side.
public partial class FilesView : UserControl
{
    FilePane active;
    DiskAnalysis? fromList;
    /// <summary>
    /// Full paths of images written by this view, so later changes to them write back in place. The
    /// set ignores case as Windows paths do.
    /// </summary>
    readonly HashSet<string> workingCopies = new(StringComparer.OrdinalIgnoreCase);

    // Reads an image of any supported kind, as the host does every time one is opened.
    public Func<string, Task<DiskAnalysis?>>? ReadImage { get; set; }

    // A disk image that has been changed and written, its new name, so the host can say so and refresh it.
    public event Action<string>? ImageWritten;
    public event Action<string>? Status;

    // A disk image and a Windows folder open on the two sides, asked with Find / Compare between them: the
    // image first, as the old, whichever side it is on.
    public event Action<DiskAnalysis, string>? CompareAsked;

    // The Windows folder on show: the active pane's, or the other's when the active one shows a disk.
    public string? WindowsFolder => active.IsDisk ? (Other.IsDisk ? null : Other.Folder) : active.Folder;

    FilePane Other => active != Left ? Left : Right;

    Window? Owner => Window.GetWindow(this);

    public FilesView()
    {
        InitializeComponent();

        active = Left;
        foreach (FilePane pane in new[] { Left, Right })
        {
            pane.Activated += Activate;
            pane.SourceChanged += OnSourceChanged;
            pane.BrowseAsked += OnBrowse;
            pane.FileOpened += (p, r) => ViewDiskFile(p, r);
            pane.NameEdited += OnNameEdited;
            pane.FolderShown += folder =>
            {
                App.Settings.WindowsFolder = folder;
                App.SaveSettings();
            };
            pane.Status += text => Status?.Invoke(text);
        }

        // Left opens the disk list the tree is pointed at, the disks themselves until one is pointed at; Right
        // is a Windows folder, the one last looked at or the documents folder.
        Left.SetSource(PaneSource.Disk);
        Left.ShowDisk();
        Right.SetSource(PaneSource.Windows);
        Right.ShowFolder(StartFolder());
        Activate(Left);
    }

    static string StartFolder()
        => Directory.Exists(App.Settings.WindowsFolder)
            ? App.Settings.WindowsFolder
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    void Activate(FilePane pane)
    {
        active = pane;
        Left.IsActive = pane == Left;
        Right.IsActive = pane == Right;

        // Move is between two Windows folders only; Find / Compare needs a disk on one side.
        MoveButton.IsEnabled = !Left.IsDisk && !Right.IsDisk;
        // Recomputed on every activation, and a pane changing source activates it, so the buttons
        // follow what each side shows.
        CompareButton.IsEnabled = Left.IsDisk || Right.IsDisk;
    }

    // The list opens a disk: the pane the tree is pointed at, refreshed in place while it does.
    public void Show(DiskAnalysis? a)
    {
        // Asked again with the disk already taken from the list, nothing moves, so a pane the user
        // navigated stays where it is.
        if (a == fromList) return;
        fromList = a;
        List<FilePane> showing = a == null
            ? new List<FilePane>()
            : new[] { Left, Right }.Where(p => p.IsDisk && p.Analysis?.Disk.Path == a.Disk.Path).ToList();
        if (showing.Count > 0)
        {
            foreach (FilePane pane in showing)
            {
                pane.ShowDisk(a, pane.DiskDirectory?.Path);     // Back where the pane stood
            }
            return;
        }
        // The active pane is preferred when both show disks.
        FilePane pane2 = active.IsDisk ? active : Other.IsDisk ? Other : null;
        if (pane2 == null) return;      // Both showing Windows files: the new disk is not this page's to move
        pane2.ShowDisk(a);
    }

    void OnSourceChanged(FilePane pane)
    {
        // fromList can be null. A pane switched to disks then shows whatever ShowDisk gives with
        // nothing chosen.
        if (pane.IsDisk) pane.ShowDisk(fromList);               // Back to the disk the tree is pointed at
        else pane.ShowFolder(StartFolder());
        Activate(pane);
    }

    async void OnBrowse(FilePane pane)
    {
        if (!pane.IsDisk)
        {
            OpenFolderDialog dialog = new() { Title = "Choose a Windows folder", InitialDirectory = pane.Folder };
            if (dialog.ShowDialog(Owner) == true) pane.ShowFolder(dialog.FolderName);
            return;
        }

        OpenFileDialog open = new()
        {
            Title = "Open a disk image in this pane",
            Filter = "Disk images (*.adf;*.adz;*.dms;*.scp;*.ipf;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz)|*.adf;*.adz;*.dms;*.scp;*.ipf;*.raw;*.img;*.ima;*.st;*.zip;*.hdf;*.hdz;*.dd;*.d64;*.d71;*.d81;*.g64;*.nib;*.nbz|All files|*.*",
            InitialDirectory = Directory.Exists(App.Settings.LastFolder) ? App.Settings.LastFolder : ""
        };
        if (!open.ShowDialog(Owner).GetValueOrDefault() || ReadImage == null) return;
        DiskAnalysis? a = await ReadImage(DiskReaders.FirstImage(open.FileName));
        if (a != null) pane.ShowDisk(a);
    }

    public void RefreshWindows()
    {
        foreach (FilePane pane in new[] { Left, Right }) if (!pane.IsDisk) pane.Reload();
    }

    // The F-keys are the active pane's, as in the file manager this follows. One still a field while being
    // typed keeps its keys to itself.
    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // A key with Ctrl, Shift or Alt held is left unhandled here, as is every key while a name
        // is being edited in either pane.
        if (Left.IsEditing || Right.IsEditing || Keyboard.Modifiers != ModifierKeys.None) return;

        // A key Windows takes as a system key, F10 among them, comes as System with the key itself beside it.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        Action? run = key switch
        {
            Key.F2 => () => OnRename(this, e),
            Key.F3 => () => OnView(this, e),
            Key.F4 => () => OnInfo(this, e),
            Key.F5 => () => OnCopy(this, e),
            Key.F6 when MoveButton.IsEnabled => () => OnMove(this, e),
            Key.F7 => () => OnMakeDir(this, e),
            Key.F8 => () => OnDelete(this, e),
            Key.F9 => () => OnCheck(this, e),
            Key.F10 when CompareButton.IsEnabled => () => OnCompare(this, e),
            Key.Tab => () => { Activate(Other); active.FocusList(); },
            _ => null
        };
        // Only a key that runs is marked handled, so arrows, Enter and typing still reach the
        // pane's list.
        if (run == null) return;
        e.Handled = true;
        run();
    }

    // The two ways of adding files to a directory, the one used by the kind of disk it is on.
    static byte[] AddFiles(DiskAnalysis a, DiskEntry dir, IReadOnlyList<AddItem> items, ReplaceCounts counts = null)
        => a.Volume is FatVolume fat
            ? FatWriter.AddFiles(a.Disk, fat, dir, items, counts)
            : AmigaDosWriter.AddFiles(a.Disk, a.Amiga!, dir, items, counts);

    static byte[] Rename(DiskAnalysis a, DiskEntry entry, string name)
        => a.Volume is FatVolume fat
            ? FatWriter.Rename(a.Disk, fat, entry, name)
            : AmigaDosWriter.Rename(a.Disk, a.Amiga!, entry, name);

    static byte[] Delete(DiskAnalysis a, IReadOnlyList<DiskEntry> entries)
        => a.Volume is FatVolume fat
            ? FatWriter.Delete(a.Disk, fat, entries)
            : AmigaDosWriter.Delete(a.Disk, a.Amiga!, entries);

    // Where a directory on a disk is, in its own words: an Amiga volume's name and a colon before the path, a
    // FAT volume's name and a backslash path.
    static string Place(DiskAnalysis a, DiskEntry dir)
        => a.Volume is FatVolume
            ? $"{(a.Volume.Name.Length > 0 ? a.Volume.Name + " " : "")}\\{dir?.Path.Replace('/', '\\')}"
            : $"{a.Volume.Name}:{dir?.Path}";
    static string PlaceOf(DiskAnalysis a, DiskEntry e)
        => a.Volume is FatVolume
            ? $"{(a.Volume.Name.Length > 0 ? a.Volume.Name + " " : "")}\\{e.Path.Replace('/', '\\')}"
            : $"{a.Volume.Name}:{e.Path}";

    // Saving a changed disk: never the image opened, which stays as found as much as a Windows folder is;
    // beside it, with a name of its own, because a disk changed is a different thing from the one left. A
    // changed copy already being worked on, though, is written back: step by step becomes one continuing
    // edit of one file rather than a string of near-identical ones beside the first.
    async Task SaveNewImage(FilePane pane, string title, Func<byte[]> change, Func<string> done)
    {
        DiskAnalysis a = pane.Analysis!;
        byte[] disk;
        try
        {
            // The change is computed before any name is asked for, so a writer that refuses leaves
            // no dialog shown and no file touched.
            disk = change();
        }
        catch (WriterException e)
        {
            MessageDialog.Show(Owner, title, "Nothing was written", e.Message);
            return;
        }

        string source = a.Disk.Path;
        int cut = source.IndexOf("::", StringComparison.Ordinal);
        // A path with "::" names an image held inside another file. The part before it is the file
        // on disk: the folder to save beside and the original never to overwrite.
        string file = cut > 0 ? source[..cut] : source;
        // Written back in place only when the image is a file of its own and was itself written by
        // this view earlier in the session. An image inside another is always saved under a new
        // name.
        bool steps = cut < 0 && workingCopies.Contains(Path.GetFullPath(file));
        // An empty target means the save dialog was cancelled or turned away, so nothing is
        // written.
        string target = steps ? Path.GetFullPath(file) : ChooseNewImage(a, title, source, file) ?? "";
        if (target.Length == 0) return;

        try
        {
            if (steps)
            {
                // Written beside it and then renamed over it, so a program looking on is shown the new disk
                // only once it is there, never half-made.
                string staging = target + ".writing";
                File.WriteAllBytes(staging, disk);
                // Move with overwrite replaces the working copy in one step. If writing the
                // staging file fails, the working copy is left as it was.
                File.Move(staging, target, true);
            }
            else File.WriteAllBytes(target, disk);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MessageDialog.Show(Owner, title, "The image could not be written", e.Message);
            return;
        }
        // Every path added here is a full path, and the set ignores case as Windows paths do, so
        // the next change to this file is taken as a step on it.
        workingCopies.Add(target);

        // done() is called only after change() has run, because copy counts it reports are filled
        // in by the writer.
        string said = (steps ? "Changed " : "Wrote ") + target + ": " + done();
        ImageWritten?.Invoke(target);
        // If the new image cannot be read back, the panes keep showing the disk as it was before
        // the change.
        if (ReadImage != null && await ReadImage(target) is { } fresh)
        {
            // The pane the change was made in and every pane showing the image that was written, from the new
            // file: each at its own directory where one is recorded.
            foreach (FilePane p in new[] { Left, Right }
                     .Where(p => p == pane || (p.IsDisk && p.Analysis is { } o
                                 && string.Equals(o.Disk.Path, target, StringComparison.OrdinalIgnoreCase))))
                p.ShowDisk(fresh, p.DiskDirectory?.Path);
        }
        // Said only after the panes show the new image.
        Status?.Invoke(said);
    }

    // The file save dialog for a changed disk taken to a name of its own: the image's own kind as the filter,
    // the original's folder, its name with " (changed)" added. Null when its cancelled, and when the name it
    // comes back with is that of the original, which this never writes: turned away, with what to do.
    string ChooseNewImage(DiskAnalysis a, string title, string source, string sourceFile)
    {
        // " › " joins the names of an image inside another. Made into a space, the name can serve
        // as a file name.
        string name = FilePane.ImageName(source).Replace(" › ", " ");   // An image inside another is named by both
        (string filter, string extension) = a.Volume is FatVolume fat
            ? (fat.IsAtari ? ("Atari ST disk image (*.st)|*.st", ".st") : ("PC disk image (*.img)|*.img", ".img"))
            : ("ADF disk image (*.adf)|*.adf", ".adf");
        SaveFileDialog save = new()
        {
            Title = title,
            Filter = filter,
            InitialDirectory = Path.GetDirectoryName(sourceFile),
            FileName = Path.GetFileNameWithoutExtension(name) + " (changed)" + extension,
            OverwritePrompt = true
        };
        if (save.ShowDialog(Owner) != true) return null;

        string target = Path.GetFullPath(save.FileName);
        // Compared as full paths and ignoring case, so the original is caught under any spelling
        // of the same path.
        if (string.Equals(target, Path.GetFullPath(sourceFile), StringComparison.OrdinalIgnoreCase))
        {
            MessageDialog.Show(Owner, title, "That is the original",
                "The original is never written. Choose another name.");
            return null;
        }
        return target;
    }

    // Working on the page's own directory needs something on show; what is missing is said on the status line.
    bool Ready(FilePane pane, string what)
    {
        if (pane.HasFiles) return true;
        if (Status != null)
        {
            Status(pane.IsDisk
                ? pane.Analysis?.Volume is CbmVolume cbm
                    ? "The disk in the " + what + " pane has no files to show: " + cbm.FileSystemName
                    : "Open a DOS disk in the " + what + " pane first"
                : "Choose a Windows folder in the " + what + " pane first");
        }
        return false;
    }

    // The disks this can change, the PC and Amiga ones: a disk of another system is only read, said here as
    // well as where the change is told.
    bool OnlyRead(FilePane pane)
    {
        // Only Commodore volumes are refused. Windows folders and the other disk kinds pass.
        if (!pane.IsDisk || pane.Analysis?.Volume is not CbmVolume) return false;
        Status?.Invoke("A Commodore disk is only read: its files can be viewed, compared and copied out to a Windows folder");
        return true;
    }

    IReadOnlyList<PaneRow> Chosen(string what)
    {
        if (!Ready(active, "active")) return null;
        IReadOnlyList<PaneRow> chosen = active.ChosenRows();
        if (chosen.Count > 0) return chosen;
        Status?.Invoke("Choose " + what + " in the active pane first");
        return null;
    }

    // F2: edit in place where the list is. The pane carries it out when the edit is accepted.
    void OnRename(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<PaneRow> chosen = Chosen("a file or directory");
        if (chosen == null) return;
        if (chosen.Count != 1) { Status?.Invoke("Choose one file or directory to rename"); return; }
        if (OnlyRead(active)) return;
        if (chosen[0].IsDeleted)
        {
            Status?.Invoke("A deleted file is only read: View and Copy take it as it is found");
            return;
        }
        active.BeginRename(chosen[0]);
    }

    void OnMakeDir(object sender, RoutedEventArgs e)
    {
        if (Ready(active, "active") && !OnlyRead(active)) active.BeginNewFolder();
    }

    async void OnNameEdited(FilePane pane, PaneRow row, string name)
    {
        // An empty name, or an unchanged one on an existing row, does nothing. A row made for a
        // new folder is dropped by the reload.
        if (string.IsNullOrEmpty(name) || (!row.IsNew && name == row.BareName))
        {
            if (row.IsNew) pane.Reload();                // A made folder keeps its place until it gets a name
            return;
        }
        if (pane.IsDisk && pane.Analysis is { } a && pane.DiskDirectory is { } dir)
        {
            // The reload puts back the name as the disk has it.
            if (OnlyRead(pane)) { pane.Reload(); return; }
            if (row.IsNew)
            {
                // A new directory, with nothing in it yet.
                await SaveNewImage(pane, "Save the changed disk as a new image",
                    () => AddFiles(a, dir, new[] { new AddItem { Name = name, Date = DateTime.Now, Children = new List<AddItem>() } }),
                    () => $"made {name} in {Place(a, dir)}");
            }
            else
            {
                DiskEntry entry = row.Entry;
                // A row with no entry saves nothing, but the list is still reloaded.
                if (entry != null)
                await SaveNewImage(pane, "Save the changed disk as a new image",
                    () => Rename(a, entry, name), () => $"{entry.Path} renamed {name}");
            }
            // Reloaded whether the save was done or cancelled, so the edited row never keeps a
            // name the disk does not have.
            pane.Reload();
            return;
        }
        try
        {
            if (row.IsNew)
            {
                // Thrown as IOException so the same catch reports it as any other failure to make
                // the folder.
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new IOException($"\"{name}\" has a character Windows does not allow in a name.");
                string path = Path.Combine(pane.Folder, name);
                // A file of that name blocks the folder as much as a folder does.
                if (Directory.Exists(path) || File.Exists(path))
                    throw new IOException($"{name} is already there.");
                Directory.CreateDirectory(path);
            }
            else if (row.FullPath is { } source)
            {
                WindowsFiles.Rename(source, name);
            }
            pane.Reload();
            // The reload re-sorts the list, so the row is found again by its name.
            pane.Choose(new[] { name });                // Keep the same file under the pointer after the sort
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            pane.Reload();
            MessageDialog.Show(Owner,
                row.IsNew ? "Make dir" : "Rename",
                row.IsNew ? "The folder was not made" : "The name was not changed", error.Message);
        }
    }

    void OnView(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<PaneRow> chosen = Chosen("a file");
        if (chosen == null) return;
        List<PaneRow> files = chosen.Where(r => !r.IsFolder
            && (r.Entry == null || r.Entry.Type == DiskAnalyzer.Volumes.EntryType.File)).ToList();
        if (files.Count != 1) { Status?.Invoke("Choose one file to view"); return; }

        if (active.IsDisk)
        {
            ViewDiskFile(active, files[0]);
            return;
        }
        string path = files[0].FullPath;
        if (path == null) return;
        // A file gone since the list was made has no length; reading it below then says so.
        long size = new FileInfo(path) is { Exists: true } info ? info.Length : 0;
        // View reads the whole file into memory, so anything over 64 MiB is refused before
        // reading.
        if (size > 64 * 1024 * 1024)
        {
            Status?.Invoke(Path.GetFileName(path) + " is larger than " + FilePane.SizeText(64 * 1024 * 1024) + ": View reads a file whole");
            return;
        }
        try
        {
            FileViewerWindow.Open(Owner, path, File.ReadAllBytes(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Status?.Invoke($"{path} could not be read: {error.Message}");
        }
    }

    void ViewDiskFile(FilePane pane, PaneRow row)
    {
        if (pane.Analysis is not { } a || row.Entry is not { Type: DiskAnalyzer.Volumes.EntryType.File } f) return;
        string shown = f.Deleted ? a.Volume is CbmVolume ? f.Path + " (scratched, read as far as its sectors are free)" : f.Path + " (deleted, read as if unfragmented)" : f.Path;
        // Other files named in the one shown are looked up on the same disk.
        FileViewerWindow.DiskFiles disk = a.Volume.FileByName;
        FileViewerWindow.Open(Owner, shown, a.Volume.ReadFile(f), disk, f.Cbm,
            f.ScreenName is { } name ? f.Deleted ? name + " (scratched, read as far as its sectors are free)" : name : null);
    }

    void OnInfo(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<PaneRow> chosen = Chosen("a file or directory");
        if (chosen == null) return;
        // With several chosen, Info shows only the first.
        PaneRow row = chosen[0];
        StringBuilder text = new();

        if (row.Entry is { Cbm: true } c64 && active.Analysis?.Volume is CbmVolume cbm && cbm.FileOf(c64) is { } file)
        {
            text.AppendLine("Type: " + c64.ProtectionText + (c64.Deleted ? ", scratched" : "")
                + (file.Closed ? "" : " (never closed)") + (file.Locked ? " (locked)" : ""));
            text.AppendLine($"Type byte: {file.TypeByte:X2}");
            if (file.NameTail.Length > 0) text.AppendLine($"After the name: {(file.GeosInfoBlock != null ? Petscii.FromAscii(file.NameTail) : Petscii.ToScreen(file.NameTail, false))}");
            text.AppendLine($"Name bytes: {Convert.ToHexString(file.NameBytes)}");
            text.AppendLine($"Blocks: {file.DirectoryBlocks} in the directory, {file.ChainBlocks} in its chains");
            text.AppendLine($"Size: {c64.Size:N0} bytes");
            text.AppendLine($"Directory entry: {cbm.Ts(c64.HeaderBlock)}, byte {c64.HeaderOffset}");
            text.AppendLine($"First sector: {file.FirstTrack}/{file.FirstSector}");
            if (file.Type == 4 && file.GeosInfoBlock == null)
            {
                text.AppendLine($"Record length: {file.RecordLength}");
                if (file.SuperSideSector is { } super)
                    text.AppendLine($"Super side sector: {cbm.Ts(super)}");
                text.AppendLine($"Side sectors: {(file.SideSectors.Count > 0 ? string.Join(", ", file.SideSectors.Select(cbm.Ts)) : $"{file.SideTrack}/{file.SideSector}")}");
            }
            if (cbm.SubdirectoryOf(c64) is { } sub)
            {
                text.AppendLine($"Sub-directory: tracks {sub.FirstTrack}–{sub.LastTrack}, {sub.BlocksFree} blocks free");
            }
            else if (file.IsPartition)
            {
                text.AppendLine($"Partition: {file.DirectoryBlocks} sectors from {file.FirstTrack}/{file.FirstSector}");
            }
            if (file.GeosInfoBlock is { } geosBlock)
            {
                text.AppendLine($"GEOS: {CbmFile.GeosTypeName(file.GeosType)}, {(file.IsVlir ? $"VLIR, {file.Records.Count} records" : "sequential")}");
                text.AppendLine($"GEOS info block: {cbm.Ts(geosBlock)}");
                text.AppendLine($"Date: {c64.Date?.ToString("yyyy-MM-dd HH:mm") ?? "not a real date"}");
            }
            if (c64.DataBlocks.Count > 0)
                text.AppendLine($"Sectors: {string.Join(", ", c64.DataBlocks.Take(24).Select(cbm.Ts))}{(c64.DataBlocks.Count > 24 ? " …" : "")}");
            if (c64.Deleted) text.AppendLine("Read from its first sector along its links, while the sectors are free in the BAM and no file claims them");
            foreach (string problem in c64.Problems)
                text.AppendLine($"Problem: {problem}");
            MessageDialog.Show(Owner, "Info", $"\"{c64.Shown}\"", text.ToString().TrimEnd());
            return;
        }
        if (row.Entry is { Fat: true } fat)
        {
            text.AppendLine($"Type: {fat.Type}{(fat.Deleted ? ", deleted" : "")}");
            text.AppendLine($"Short name: {fat.ShortName}");
            if (fat.Type == EntryType.File) text.AppendLine($"Size: {fat.Size:N0} bytes in {fat.DataBlocks.Count} sectors");
            text.AppendLine($"Directory entry: sector {fat.HeaderBlock}, byte {fat.HeaderOffset}");
            text.AppendLine($"Attributes: {fat.ProtectionText} ({FatVolume.AttributeWords(fat.Protection)})");
            text.AppendLine($"Written: {fat.Date:yyyy-MM-dd HH:mm:ss}");
            if (fat.Created is { } made) text.AppendLine($"Made: {made:yyyy-MM-dd HH:mm:ss}");
            if (fat.Accessed is { } read) text.AppendLine($"Last read: {read:yyyy-MM-dd}");
            text.AppendLine($"First cluster: {fat.FirstCluster}");
            if (fat.DataBlocks.Count > 0)
                text.AppendLine($"Sectors: {string.Join(", ", fat.DataBlocks.Take(24))}{(fat.DataBlocks.Count > 24 ? " …" : "")}");
            if (fat.Deleted) text.AppendLine($"Read as if unfragmented: from cluster {fat.FirstCluster} for its size, while the clusters are free");
            foreach (string problem in fat.Problems)
                text.AppendLine($"Problem: {problem}");
            MessageDialog.Show(Owner, "Info", fat.Path, text.ToString().TrimEnd());
            return;
        }
        if (row.Entry is { } entry)
        {
            text.AppendLine($"Type: {entry.Type}");
            if (entry.Type == EntryType.File)
                text.AppendLine($"Size: {entry.Size:N0} bytes in {entry.DataBlocks.Count} data blocks, {entry.ExtensionBlocks.Count} extension blocks");
            text.AppendLine($"Header block: {entry.HeaderBlock} ({(entry.HeaderChecksumOk ? "checksum right" : "checksum WRONG")})");
            text.AppendLine($"Protection: {entry.ProtectionText}");
            text.AppendLine($"Date: {entry.Date:yyyy-MM-dd HH:mm:ss}");
            if (entry.Comment.Length > 0) text.AppendLine($"Comment: {entry.Comment}");
            if (entry.LinkTarget != null) text.AppendLine($"Links to: {entry.LinkTarget}");
            if (active.Analysis is { } analysis && analysis.Files.TryGetValue(entry, out FileVerdict verdict)
                && verdict.Unpacked is { } unpacked)
            {
                foreach (string line in PackedLines(unpacked)) text.AppendLine(line);
            }
            if (entry.DataBlocks.Count > 0)
                text.AppendLine($"Blocks: {string.Join(", ", entry.DataBlocks.Take(24))}{(entry.DataBlocks.Count > 24 ? " …" : "")}");
            foreach (string problem in entry.Problems)
                text.AppendLine($"Problem: {problem}");
            MessageDialog.Show(Owner, "Info", entry.Path, text.ToString().TrimEnd());
            return;
        }
        if (row.FullPath is not { } path) return;
        try
        {
            FileSystemInfo item = row.IsFolder ? new DirectoryInfo(path) : new FileInfo(path);
            text.AppendLine($"Type: {(row.IsFolder ? "Folder" : "File")}");
            if (row.Bytes is { } size) text.AppendLine($"Size: {size:N0} bytes");
            text.AppendLine($"Created: {item.CreationTime:yyyy-MM-dd HH:mm:ss}");
            text.AppendLine($"Modified: {item.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
            text.AppendLine($"Attributes: {item.Attributes}");
            MessageDialog.Show(Owner, "Info", path, text.ToString().TrimEnd());
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Status?.Invoke($"{path} could not be read: {error.Message}");
        }
    }

    // F5: copy to the other pane, onto whichever kind of source it is: between Windows folders, out of a disk
    // to a folder, into a disk from a folder or from another disk. A Commodore disk is only read.
    async void OnCopy(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<PaneRow> chosen = Chosen("files or directories");
        // The target is checked as well, so copying needs something open on both sides.
        if (chosen == null || !Ready(Other, "other")) return;
        FilePane target = Other;
        if (OnlyRead(target)) return;

        if (active.IsDisk && active.Analysis is { } from)
        {
            List<DiskEntry> picked = chosen.Select(r => r.Entry).ToList();
            if (!target.IsDisk)
            {
                // Copying out to a Windows folder is open to every disk kind, Commodore too.
                Status?.Invoke(FileExport.CopyOut(Owner, from.Volume, picked, target.Folder));
                target.Reload();            // A sub-directory expanded in the target shows what went in
                return;
            }
            if (from.Volume is CbmVolume)
            {
                // A one-way path, said here as well as where the change is told.
                Status?.Invoke("A Commodore disk's files are copied out to a Windows folder");
                return;
            }
            // Entries that are neither file nor directory, chosen or beneath a chosen directory,
            // are counted only so the message can say they were left out.
            int links = picked.SelectMany(x => x.Descendants().Prepend(x)).Count(x => x.Type is not (EntryType.File or EntryType.Directory));
            // OfType drops the entries AddItem.Entry gives back as null.
            List<AddItem> items = picked.Select(x => AddItem.Entry(from.Volume, x)).OfType<AddItem>().ToList();
            await CopyOntoDisk(target, items, links);
            return;
        }

        List<string> paths = chosen.Select(r => r.FullPath).ToList();
        if (target.IsDisk)
        {
            List<AddItem> items;
            try
            {
                items = paths.Select(p => Directory.Exists(p) ? AddItem.Folder(p) : AddItem.File(p)).ToList();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                MessageDialog.Show(Owner, "Copy", "The files could not be read", error.Message);
                return;
            }
            await CopyOntoDisk(target, items, 0);
            return;
        }

        Status?.Invoke(WindowsFiles.CopyOrMove(Owner, paths, target.Folder, false));
        target.Reload();
    }

    // The files and folders put onto the page's own directory, the disk image written whole before it is
    // shown at all; the result said on the status line.
    async Task CopyOntoDisk(FilePane to, List<AddItem> items, int links)
    {
        DiskAnalysis a = to.Analysis!;
        DiskEntry dir = to.DiskDirectory;
        List<string> notes = new();
        int skipped = 0;
        // Resolve removes skipped and clashing items from the lists and marks replacements. On
        // Cancel, items may be half-resolved, but nothing is written.
        if (!Resolve(a, dir, items, notes, ref skipped)) { Status?.Invoke("Copy cancelled: nothing was written"); return; }
        if (!Writes(items))
        {
            // Everything was skipped or clashed, so no image is written.
            Status?.Invoke("Nothing was copied" + Details());
            return;
        }

        // Replaced files are counted among FileCount. For example, 5 files with 2 replacing
        // existing ones are said as 3 added and 2 replaced.
        int replaced = AddItem.Replacing(items), added = items.Sum(i => i.FileCount) - replaced;
        string unit = a.Volume is FatVolume ? "sector" : "block";
        // Filled by the writer while the change runs and read afterwards by the message.
        ReplaceCounts counts = new();
        await SaveNewImage(to, "Save the changed disk as a new image",
            () => AddFiles(a, dir, items, counts),
            () => $"{added:N0} file{(added == 1 ? "" : "s")} added to {Place(a, dir)}"
                  + (replaced > 0
                      ? $"; {replaced:N0} replaced, {counts.InPlace:N0} {unit}{(counts.InPlace == 1 ? "" : "s")} written in place"
                        + (counts.Taken > 0 ? $", {counts.Taken:N0} taken from the free ones" : "")
                        + (counts.Freed > 0 ? $", {counts.Freed:N0} left over and freed" : "")
                      : "")
                  + Details());

        // What was left out, after what was done.
        string Details()
            => (skipped > 0 ? $"; {skipped:N0} skipped" : "")
               + string.Concat(notes.Select(n => "; " + n))
               + (links > 0 ? $"; {links} link{(links == 1 ? " was" : "s were")} not copied" : "");
    }

    // Something to add: a file, a folder not there yet, or one with something to add beneath it.
    static bool Writes(IEnumerable<AddItem> items)
        => items.Any(i => !i.IsFolder || i.Into == null || Writes(i.Children));

    // A folder coming onto a directory of its name goes into it; a file onto a file of its name is asked
    // about, to be replaced, skipped or the copy cancelled; whatever else has the name is left out and said
    // after.
    bool Resolve(DiskAnalysis a, DiskEntry dir, List<AddItem> items, List<string> notes, ref int skipped)
    {
        for (int i = 0; i < items.Count; i++)
        {
            AddItem item = items[i];
            // Deleted entries never clash. A name matches the entry's name, or on FAT its short
            // name, ignoring case.
            DiskEntry entry = dir.Children.FirstOrDefault(c => !c.Deleted
                && (c.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)
                    || (c.Fat && c.ShortName.Equals(item.Name, StringComparison.OrdinalIgnoreCase))));
            if (entry == null) continue;
            // A folder onto a directory of the same name merges into it, checked recursively, and
            // Cancel at any depth stops the whole copy.
            if (item.IsFolder && entry.Type == EntryType.Directory)
            {
                item.Into = entry;
                if (!Resolve(a, entry, item.Children, notes, ref skipped)) return false;
            }
            else if (!item.IsFolder && entry.Type == EntryType.File)
            {
                Answer ask = MessageDialog.Ask(Owner, "Copy", entry.Name + " is already there",
                    PlaceOf(a, entry), "Replace", "Skip", "Cancel", false);
                if (ask == Answer.Cancel) return false;
                // RemoveAt(i--) keeps the loop on the item that moved into this index.
                if (ask == Answer.Alternative) { items.RemoveAt(i--); skipped++; }
                else item.Replaces = entry;
            }
            else
            {
                string kind = entry.Type == EntryType.Directory ? "a directory" : entry.Type == EntryType.File ? "a file" : "a link";
                notes.Add($"{PlaceOf(a, entry)} is {kind}, so {item.Name} was not copied");
                // A clash of kinds, such as a file onto a directory or anything onto a link, is
                // never asked about. The item is dropped and noted.
                items.RemoveAt(i--);
            }
        }
        return true;
    }

    // F6: move to the other pane, between two Windows folders only.
    void OnMove(object sender, RoutedEventArgs e)
    {
        // The check keeps a button press in step with the F6 key when one side is a disk.
        if (!MoveButton.IsEnabled
            || Chosen("files or folders") is not { } chosen || !Ready(Other, "other")) return;
        Status?.Invoke(WindowsFiles.CopyOrMove(Owner, chosen.Select(r => r.FullPath).ToList(), Other.Folder, true));
        active.Reload();
        Other.Reload();
    }

    // F8 deletes. On a disk this changes it: the entries are deleted and the image written whole, as a new
    // one. A Windows folder's go to the Recycle Bin.
    async void OnDelete(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<PaneRow> chosen = Chosen("files or directories");
        if (chosen == null) return;
        if (OnlyRead(active)) return;

        if (active.IsDisk && active.Analysis is { } a)
        {
            // Deleted entries cannot be deleted again, so the choice is refused whole, not
            // filtered.
            if (chosen.Any(r => r.IsDeleted))
            {
                Status?.Invoke("A deleted file is already deleted: choose only the files that are there");
                return;
            }
            List<DiskEntry> entries = chosen.Select(r => r.Entry).ToList();
            await SaveNewImage(active, "Save the changed disk as a new image",
                () => Delete(a, entries),
                () => $"{entries.Count:N0} entr{(entries.Count == 1 ? "y" : "ies")} deleted from {Place(a, active.DiskDirectory)}");
            return;
        }

        List<string> names = chosen.Select(r => r.Name).ToList();
        // At most 12 names are listed in the question, and the rest are counted.
        string shown = string.Join("\n", names.Take(12)) + (names.Count > 12 ? $"\n… and {names.Count - 12} more" : "");
        if (MessageDialog.Ask(Owner, "Delete", $"Delete {names.Count:N0} item{(names.Count == 1 ? "" : "s")}?",
                shown + "\n\nThey go to the Recycle Bin.", "Delete", null, "Cancel", true) != Answer.Confirm) return;
        Status?.Invoke(WindowsFiles.Recycle(chosen.Select(r => r.FullPath).ToList()));
        active.Reload();
    }

    // The Info lines for a file xfd unpacked: each part with its chain of steps and what it unpacks to, and
    // whatever the chain refused there.
    static IEnumerable<string> PackedLines(XfdExpansion expansion)
    {
        static string Chain(IReadOnlyList<XfdStep> steps) => steps.Count != 0 ? ", " + XfdPart.Within(steps) : "";

        // Only a part that unpacks says how: one that cannot is on a line of its own below, with why.
        foreach (XfdPart part in expansion.Parts)
        {
            IReadOnlyList<XfdStep> steps = part.Steps;
            // The last step names the part, and the steps before it form the chain shown.
            XfdStep last = steps[steps.Count - 1];
            string chain = Chain(steps.Take(steps.Count - 1).ToList());
            // Part 0 is a packed file unpacked whole. Any other number is a part taken out of a
            // linked file.
            yield return last.Part == 0
                ? $"Packed: {last.Name}{chain}, unpacks to {part.Data.Length:N0} bytes"
                : $"Linked: {last.Name}{chain}, part {last.Part}, {part.Data.Length:N0} bytes";
        }
        foreach (XfdFailure failure in expansion.Failures)
        {
            // A failure with no name is said as not unpacked. One with a name is said as a packer
            // or linker that refused.
            yield return failure.Name.Length == 0
                ? "Not unpacked" + Chain(failure.Steps) + ": " + failure.Reason
                : failure.Linker
                    ? $"Linked: {failure.Name}{Chain(failure.Steps)}, does not unlink: {failure.Reason}"
                    : $"Packed: {failure.Name}{Chain(failure.Steps)}, does not unpack: {failure.Reason}";
        }
    }

    // F9: what the virus checkers say about the chosen files. On a disk the analysis already holds each one's
    // answer; Windows files are checked here.
    void OnCheck(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<PaneRow> chosen = Chosen("files or directories");
        if (chosen == null) return;

        if (active.IsDisk && active.Analysis is { } a)
        {
            // A folder chosen is the files in it.
            List<DiskEntry> files = chosen.Select(r => r.Entry).SelectMany(x => x.IsDirectory ? x.Descendants() : new[] { x }).Where(x => x.Type == EntryType.File).ToList();
            if (files.Count == 0) { Status?.Invoke("No files among the chosen"); return; }
            StringBuilder text = new();
            // Only the first 40 files are listed, and the rest are counted on one line.
            foreach (DiskEntry entry in files.Take(40))
            {
                text.Append(entry.Path).Append(": ");
                if (!a.Files.TryGetValue(entry, out FileVerdict verdict) || verdict.Sources.Count == 0)
                {
                    text.AppendLine("not checked");
                    continue;
                }
                text.AppendLine(string.Join(" · ", verdict.Sources.Select(s => s.Source + " " + (s.IsVirus ? "VIRUS " : "") + s.Shown)));
            }
            if (files.Count > 40) text.AppendLine($"… and {files.Count - 40} more");
            foreach (string left in a.Unchecked)
                text.AppendLine(left.StartsWith("not checked", StringComparison.Ordinal) ? "Not" + left[3..] : "Not checked by " + left);
            MessageDialog.Show(Owner, "Check", $"{files.Count} file{(files.Count == 1 ? "" : "s")}", text.ToString().TrimEnd());
        }
        else
        {
            CheckWindowsFiles(chosen);
        }
    }

    void CheckWindowsFiles(IReadOnlyList<PaneRow> rows)
    {
        // With no window to own the progress dialog, nothing is checked.
        if (Owner is not { } owner) return;
        string folder = active.Folder;
        VirusChecker viruses = App.Viruses;
        List<string> lines = new();
        int checkedCount = 0, infected = 0;

        ProgressDialog gather = ProgressDialog.Determinate(owner, "Checking files", (report, token) => Task.Run(() =>
        {
            // Each file is read whole; a folder chosen is the files of it and of every sub-directory in it.
            EnumerationOptions options = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
            List<string> paths = rows.SelectMany(r => r.IsFolder
                ? Directory.EnumerateFiles(r.FullPath, "*", options) : new[] { r.FullPath }).ToList();
            XvsLibrary xvs = viruses.Xvs;
            AdfWorkshopDatabase workshop = viruses.AdfWorkshop;
            for (int i = 0; i < paths.Count; i++)
            {
                // Cancel is seen between files. Whatever was checked before it is still shown,
                // with " before Cancel" in the heading.
                token.ThrowIfCancellationRequested();
                string path = paths[i], relative = Path.GetRelativePath(folder, path);
                // Percent done counts files finished. For example, the 4th of 12 files is reported
                // at 100 × 3 / 12 = 25.
                report.Report(new ProgressReport("Checking " + relative, 100.0 * i / paths.Count));
                try
                {
                    // Anything over 16 MiB is listed as not checked rather than read whole.
                    if (new FileInfo(path).Length > 16 * 1024 * 1024)
                    {
                        lines.Add($"{relative}: not checked, larger than {FilePane.SizeText(16 * 1024 * 1024)}");
                        continue;
                    }
                    byte[] image = File.ReadAllBytes(path);
                    List<string> got = new();
                    bool sick = false;
                    if (xvs != null)
                    {
                        XvsFileResult hit = xvs.CheckFile(image);
                        sick |= hit.IsVirus;
                        got.Add("xvs " + (hit.IsVirus ? "VIRUS " : "") + hit.Name);
                    }
                    if (workshop != null && workshop.Files.Count > 0)
                        foreach (AdfWorkshopDatabase.FileEntry hit in workshop.MatchFile(image))
                        {
                            sick |= hit.IsVirus;
                            got.Add("ADF-Workshop " + (hit.IsVirus ? "VIRUS " : "") + hit.Name);
                        }
                    // A file is counted as checked once read, even when no source answered for it.
                    checkedCount++;
                    if (sick) infected++;
                    lines.Add($"{relative}: {(got.Count > 0 ? string.Join(" · ", got) : "no source answered")}");
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    lines.Add($"{relative}: could not be read: {e.Message}");
                }
            }
            if (xvs == null) lines.Add("Not checked by xvs.library: " + viruses.XvsStatus);
            if (workshop == null) lines.Add("Not checked by ADF-Workshop: " + viruses.AdfWorkshopStatus);
        }, token));
        gather.ShowDialog();
        if (gather.Error is { } failed)
        {
            MessageDialog.Show(owner, "Check", "The files were not checked", failed.Message);
            return;
        }
        List<string> shown = lines.Take(40).ToList();
        if (lines.Count > 40) shown.Add($"… and {lines.Count - 40} more");
        MessageDialog.Show(owner, "Check",
            $"{checkedCount:N0} file{(checkedCount == 1 ? "" : "s")} checked{(infected > 0 ? $", {infected} with a virus" : "")}{(gather.WasCancelled ? " before Cancel" : "")}",
            string.Join("\n", shown));
    }

    // F10, Find / Compare: the disk image in one pane against the other pane, a Windows folder or another
    // image. Whichever pane holds the image is the old, the active one first; the other side is the new.
    void OnCompare(object sender, RoutedEventArgs e)
    {
        // The active pane's disk is taken first, so with two images the active one is the old.
        FilePane diskSide = active.IsDisk ? active : Other.IsDisk ? Other : null;
        DiskAnalysis disk = diskSide?.Analysis;
        if (disk == null)
        {
            Status?.Invoke("Open a disk image in a pane first");
            return;
        }

        FilePane other = diskSide == active ? Other : active;
        // The other side is either another image's path or the Windows folder.
        string folder = other.IsDisk ? other.Analysis?.Disk.Path : other.Folder;
        if (string.IsNullOrEmpty(folder))
        {
            Status?.Invoke("Open a disk image or a Windows folder in the other pane first");
            return;
        }

        CompareAsked?.Invoke(disk, folder);
    }

    // Select by a name pattern, folders too when asked.
    void OnSelect(object sender, RoutedEventArgs e)
    {
        if (!Ready(active, "active")) return;
        FilePane pane = active;
        if (SelectDialog.Ask(Owner, pane.Place) is not { } pick) return;
        (string pattern, bool includeFolders) = pick;
        pane.SelectMatching(new NamePattern(pattern), includeFolders);
        pane.FocusList();
    }

    // The files under the pane's place searched by name and by what is in them: on a disk from the directory
    // shown, otherwise from the Windows folder.
    void OnSearch(object sender, RoutedEventArgs e)
    {
        if (!Ready(active, "active")) return;
        FilePane pane = active;

        if (pane.IsDisk && pane.Analysis is { } a && pane.DiskDirectory is { } start)
        {
            SearchWindow.Open(Owner, "Search in " + pane.Place,
                (names, needle, found, at, cancel) => FileSearch.Disk(a.Volume, start, names, needle, found, at, cancel),
                hit =>
                {
                    // The pane may have moved to another disk since the search began. The analysis
                    // is compared by reference.
                    if (!pane.IsDisk || pane.Analysis != a)
                    {
                        Status?.Invoke("That pane no longer shows the disk searched");
                        return;
                    }
                    pane.ShowEntry((DiskEntry)hit.Target);
                    Activate(pane);
                });
            return;
        }

        string folder = pane.Folder;
        SearchWindow.Open(Owner, "Search in " + folder,
            (names, needle, found, at, cancel) => FileSearch.Windows(folder, names, needle, found, at, cancel),
            hit =>
            {
                // Only a pane still on Windows can show a path found there.
                if (pane.IsDisk)
                {
                    Status?.Invoke("That pane no longer shows a Windows folder");
                    return;
                }
                pane.ShowPath((string)hit.Target);
                Activate(pane);
            });
    }

    // The total size of the folders chosen, or of every folder when none is, as a Windows folder or as a
    // directory on a disk: every folder's number is written beside its name.
    async void OnSizes(object sender, RoutedEventArgs e)
    {
        if (!Ready(active, "active")) return;
        FilePane pane = active;
        List<PaneRow> chosen = pane.ChosenRows().Where(r => r.IsFolder).ToList();
        // With no folder chosen, every folder in the list is added up.
        List<PaneRow> folders = chosen.Count > 0 ? chosen : pane.Rows.Where(r => r.IsFolder).ToList();
        if (folders.Count == 0)
        {
            Status?.Invoke("No folders here");
            return;
        }

        Status?.Invoke($"Adding up {folders.Count:N0} folder{(folders.Count == 1 ? "" : "s")}");
        foreach (PaneRow row in folders)
        {
            // Disk directories are added up from their entries. Windows folders are added up off
            // the UI thread, one after another.
            long total = row.Entry is { } dir
                ? FilePane.DiskBytes(dir)
                : await Task.Run(() => FolderBytes(row.FullPath));
            row.Bytes = total;
            row.SizeText = total.ToString("N0");
        }
        pane.UpdateCount();
        Status?.Invoke($"Sizes of {folders.Count:N0} folder{(folders.Count == 1 ? "" : "s")}");
    }

    static long FolderBytes(string folder)
    {
        // Hidden and system files are counted as well. Folders that cannot be read, or are gone, add nothing.
        EnumerationOptions options = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
        try { return new DirectoryInfo(folder).EnumerateFiles("*", options).Sum(f => f.Length); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    // Whether the chosen would fit into the other pane: a Windows folder's free space, or a disk's free
    // blocks as the files would take them.
    void OnFits(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<PaneRow> chosen = Chosen("files or directories");
        if (chosen == null || !Ready(Other, "other")) return;
        FilePane target = Other;

        // Each file and directory, whether it is a directory and its bytes.
        List<(bool Folder, long Bytes)> items = new();
        try
        {
            foreach (PaneRow row in chosen)
            {
                if (row.Entry is { } entry)
                {
                    // Links and other kinds are left out, since only files and directories are
                    // counted.
                    foreach (DiskEntry x in entry.Descendants().Prepend(entry).Where(x => x.Type is EntryType.Directory or EntryType.File))
                        items.Add((x.Type == EntryType.Directory, x.Type == EntryType.File ? x.Size : 0));
                }
                else if (row.IsFolder)
                {
                    // Hidden and system items are counted as well.
                    EnumerationOptions options = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
                    DirectoryInfo d = new(row.FullPath);
                    // The chosen folder itself is a directory to make, as well as every one
                    // beneath it.
                    items.Add((true, 0));
                    // The cast makes the tuple match the list's element type. 0L keeps the bytes a
                    // long.
                    items.AddRange(d.EnumerateDirectories("*", options).Select(_ => ((bool, long)) (true, 0L)));
                    items.AddRange(d.EnumerateFiles("*", options).Select(f => ((bool, long)) (false, f.Length)));
                }
                else
                {
                    // A Windows file whose size is not known counts as 0 bytes.
                    items.Add((false, row.Bytes ?? 0));
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Status?.Invoke("The chosen could not be added up: " + error.Message);
            return;
        }
        long total = items.Sum(i => i.Bytes);

        // On a Commodore disk only files take blocks, 254 bytes of data each; the free blocks are those of the
        // directory shown.
        if (target.IsDisk && target.Analysis?.Volume is CbmVolume cbm)
        {
            List<(bool Folder, long Bytes)> files = items.Where(i => !i.Folder).ToList();
            // Rounded up to whole 254-byte blocks, with at least one even for an empty file. For
            // example, 600 bytes need (600 + 253) / 254 = 3 blocks.
            long need = files.Sum(i => Math.Max(1, (i.Bytes + 254 - 1) / 254));
            // With no directory recorded, the root's free blocks are used.
            DiskEntry dirEntry = target.DiskDirectory ?? cbm.Root;
            int free = cbm.BlocksFreeIn(dirEntry);
            MessageDialog.Show(Owner, "Fits", need <= free ? "It fits" : "It does not fit",
                $"{total:N0} bytes in {files.Count:N0} files need {need:N0} blocks of {254} bytes; {(cbm.SubdirectoryOf(dirEntry) is null ? "the disk" : "\"" + dirEntry.Shown + "\"")} has {free:N0} blocks free."
                + (files.Count < items.Count
                    ? $" {items.Count - files.Count:N0} directories are left out: "
                      + (cbm.Drive == CommodoreDrive.C1581
                          ? "a 1581 sub-directory is a partition, made at its size beforehand."
                          : "a " + CbmDrives.Machine(cbm.Drive)[10..] + " disk has none.")
                    : ""));
            return;
        }

        if (target.IsDisk && target.Analysis?.Volume is FatVolume fat)
        {
            // A directory takes a cluster, a file its data rounded up to whole clusters.
            long need = items.Sum(i => i.Folder ? 1 : (i.Bytes + fat.ClusterBytes - 1) / fat.ClusterBytes);
            MessageDialog.Show(Owner, "Fits", need <= fat.FreeClusters ? "It fits" : "It does not fit",
                $"{total:N0} bytes in {items.Count:N0} files and directories need {need:N0} clusters of {fat.ClusterBytes:N0} bytes; the disk has {fat.FreeClusters:N0} free.");
            return;
        }

        if (target.IsDisk && target.Analysis is { } amigaAnalysis)
        {
            // An FFS data block holds 512 bytes of data, any other Amiga one 488. For example,
            // 1,000 bytes take 2 blocks on FFS and 3 otherwise.
            int perBlock = amigaAnalysis.Amiga.IsFfs ? 512 : 488;
            // A header block per file and directory, a file's data blocks, and an extension block for every
            // 72 data blocks past the first 72.
            long need = items.Sum(i =>
            {
                if (i.Folder) return 1L;
                long blocks = (i.Bytes + perBlock - 1) / perBlock;
                // Past the first 72 data blocks, one extension block for every 72 more, rounded
                // up. The expression is (blocks - 1) / 72, and Math.Max keeps an empty file at 0.
                // For example, 200 data blocks give (200 - 1) / 72 = 2 extension blocks, so 1 +
                // 200 + 2 = 203 blocks in all. A file of 72 blocks or fewer needs none.
                return 1 + blocks + Math.Max(0, (blocks - 72 + 71) / 72);
            });
            int free = amigaAnalysis.Volume.FreeBlocks;
            MessageDialog.Show(Owner, "Fits", need <= free ? "It fits" : "It does not fit",
                $"{total:N0} bytes in {items.Count:N0} files and directories need {need:N0} blocks; the disk has {free:N0} free.");
            return;
        }

        // Null when the free space of the target folder cannot be read.
        if (target.FreeBytes() is not { } room)
        {
            Status?.Invoke("The free space there could not be read");
            return;
        }
        MessageDialog.Show(Owner, "Fits", total <= room ? "It fits" : "It does not fit",
            $"{total:N0} bytes; {FilePane.SizeText(room)} free in {target.Folder}.");
    }
}
