/*
 * Builds the summary panel for an analysed disk image as a column of titled sections, each holding
 * label/value rows. Show clears the panel and walks the analysis in a fixed order: disk facts,
 * filesystem contents, viruses and bootblock behaviour, problems, hashes, then known-dump matches.
 * Heading creates a section and stores it in a shared field, and Row appends to whichever section
 * was started last, so every Row call has to follow a Heading. Rows given a block number raise
 * BlockChosen when clicked.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Amiga.FileSystem;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Fat;
using DiskAnalyzer.KnownDumps;
using DiskAnalyzer.Viruses.Bootblocks;
using DiskAnalyzer.Volumes;

namespace DiskAnalyzer.Views;

public partial class SummaryView : UserControl
{
    private DiskAnalysis? analysis;

    /// <summary>
    /// The panel that Row appends to. Heading replaces it each time it is called. It stays unset
    /// until the first Heading, which the constructor's Show(null) call provides.
    /// </summary>
    private StackPanel section = null!;

    /// <summary>
    /// Raised with the block number of a clickable row; rows built without a block never raise it.
    /// </summary>
    public event Action<int>? BlockChosen;

    /// <summary>
    /// Calling Show(null) here shows the "No disk open" heading at once and makes section non-null
    /// before any later Row call.
    /// </summary>
    public SummaryView() { InitializeComponent(); Show(null); }

    void Heading(string text)
    {
        // Sections are fixed at 460 wide with right and bottom margins, so the Sections container
        // can lay them out side by side.
        section = new() { Width = 460, Margin = new(0, 0, 24, 14) };
        Sections.Children.Add(section);
        var title = new TextBlock { Text = text };
        title.SetResourceReference(StyleProperty, "PanelTitle");
        section.Children.Add(title);
    }

    /// <summary>
    /// Draws the label in a fixed 110-wide first column and the value in the remaining column.
    /// brush is a resource key, not a brush, and defaults to TextPrimaryBrush. copyable swaps the
    /// value for a read-only borderless Consolas TextBox so the text can be selected. hint puts a
    /// HintMark beside the label.
    /// </summary>
    void Row(string label, string value, string? brush = null, bool copyable = false, int? block = null, string? hint = null)
    {
        var row = new Grid { Margin = new(0, 0, 0, 1) };
        row.ColumnDefinitions.Add(new() { Width = new(110) });
        row.ColumnDefinitions.Add(new());
        var name = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap };
        name.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        if (hint is null)
            row.Children.Add(name);
        else
        {
            // With a hint, the label and its mark share one horizontal panel, so the row still has
            // exactly one child in column 0.
            var was = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            was.Children.Add(name);
            was.Children.Add(new HintMark { Text = hint, Margin = new(4, 0, 0, 0) });
            row.Children.Add(was);
        }
        if (copyable)
        {
            var box = new TextBox
            {
                Text = value, IsReadOnly = true, BorderThickness = new(0),
                Background = Brushes.Transparent, FontFamily = new("Consolas"),
                TextWrapping = TextWrapping.Wrap, Padding = new(0)
            };
            box.SetResourceReference(Control.ForegroundProperty, brush ?? "TextPrimaryBrush");
            row.Children.Add(box);
        }
        else
        {
            TextBlock what = new() { TextWrapping = TextWrapping.Wrap };
            // Non-copyable values are filled by C64Text.Show rather than by setting Text directly.
            C64Text.Show(what, value);
            what.SetResourceReference(TextBlock.ForegroundProperty, brush ?? "TextPrimaryBrush");
            row.Children.Add(what);
        }
        // Index 1 is always the value element, because exactly one label element was added first.
        Grid.SetColumn((FrameworkElement)row.Children[1], 1);

        if (block is int b)
        {
            // The transparent background makes the whole row hit-testable, including the gaps
            // between text, so a click anywhere on it reaches the handler.
            row.Background = Brushes.Transparent;
            row.Cursor = Cursors.Hand;
            // The block number is captured per row, so each row reports its own block.
            row.MouseLeftButtonUp += (_, _) => BlockChosen?.Invoke(b);
        }
        section.Children.Add(row);
    }

    /// <summary>
    /// A missing date shows as an en dash, the same placeholder the rows use for other empty
    /// values.
    /// </summary>
    static string Date(DateTime? d) => d is null ? "–" : d.Value.ToString("yyyy-MM-dd HH:mm:ss");

    public void Show(DiskAnalysis? analysis)
    {
        this.analysis = analysis;
        Sections.Children.Clear();
        // With no analysis, the view shows only this heading, and the fields below are never
        // touched.
        if (analysis is null) { Heading("No disk open"); return; }
        DiskImage d = analysis.Disk;
        DiskVolume volume = analysis.Volume;
        DiskGeometry g = d.Geometry;
        // FAT volumes count in sectors and every other volume in blocks; Place and the labels use
        // this word.
        string unit = volume is FatVolume ? "Sector" : "Block";

        // Commodore locations are shown as a track reference from drive.Ts, and others as, for
        // example, "Sector 12" or "Block 12".
        string Place(int block) => volume is CbmVolume drive ? "Track " + drive.Ts(block) : unit + " " + block;

        Heading("Disk");
        Row("File", d.Path);
        Row("Format", d.Format + ", " + d.FileSize.ToString("N0") + " bytes");
        if (d.IsCommodore)
        {
            Row("Machine", CbmDrives.Machine(d.Commodore));
            Row("Geometry", Cbm1541.GeometryText(g, d.Commodore));
            string errs = Cbm1541.ErrorsText(d.Sectors);
            // ErrorsText reports a clean disk as "none", which keeps the default brush; any other
            // text is shown in ErrorBrush.
            Row("Sector errors", errs, errs == "none" ? null : "ErrorBrush");
        }
        else
            Row("Geometry", g.Cylinders + " cylinders, " + g.Heads + " sides, " + g.SectorsPerTrack + " sectors a track (" + g.Density + ")");
        Row("Reads", !d.HasReadResults ? "–" : d.ReadsPerTrack + " per track");
        // Only tracks that were actually read are counted. errors counts tracks with position
        // errors, and noData counts tracks whose hardware status is set and non-zero. For example,
        // 80 track files with 2 position errors and no status give "80 track files · bytes lost on
        // 2 tracks · every track read to the end" in ErrorBrush.
        if (d.Tracks.Any(t => t is not null))
        {
            var reads = d.Tracks.Where(t => t is not null).Select(t => t!).ToList();
            int errors = reads.Count(t => t.PositionErrors > 0);
            int noData = reads.Count(t => t.HardwareStatus is not (null or 0u));

            Row("Dump", reads.Count + " track files · "
                + (errors == 0 ? "no bytes lost" : "bytes lost on " + errors + " track" + (errors == 1 ? "" : "s"))
                + " · " + (noData == 0 ? "every track read to the end" : noData + " track" + (noData == 1 ? "" : "s") + " with a device error"),
                errors + noData > 0 ? "ErrorBrush" : null);
        }
        // On Commodore disks the raw "Disk ID" fact is replaced by its screen form; other facts
        // pass through unchanged.
        foreach ((string u, string v) in d.Facts)
            Row(u, u == "Disk ID" && d.IsCommodore ? Cbm1541.ScreenDiskId(d) : v);
        // Notes have an empty label, so they read as continuation lines under the disk section.
        foreach (string n in d.Notes) Row("", n, "WarningBrush");

        Heading("Contents");
        // The volume type picks the branch. The Amiga branch checks analysis.Amiga instead of the
        // volume, and any disk that matches no branch is reported as not a DOS disk.
        if (volume is FatVolume fat)
        {
            Row("Volume", fat.Name.Length > 0 ? fat.Name : "–");
            Row("Filesystem", fat.FileSystemName);
            if (fat.HasFileSystem)
            {
                var bs = fat.Boot;
                Row("Made for", fat.MadeFor);
                Row("OEM name", bs.OemName.Length > 0 ? bs.OemName : "–");
                Row("Serial", fat.SerialText ?? "–");
                Row("Label written", Date(fat.LabelDate));
                Row("Newest file", Date(fat.NewestEntry));
                Row("Files", fat.FileCount.ToString("N0") + " files in " + fat.DirectoryCount.ToString("N0") + " directories");
                Row("Sectors", fat.UsedBlocks.ToString("N0") + " used, " + fat.FreeBlocks.ToString("N0") + " free");
                Row("Clusters", fat.Clusters.ToString("N0") + " of " + fat.ClusterBytes.ToString("N0") + " bytes · "
                    + fat.FreeClusters.ToString("N0") + " free · " + fat.BadClusters.ToString("N0") + " bad");
                Row("Root directory", bs.RootEntries + " entries");
                // Copies are shown in WarningBrush as soon as any FAT entry differs between them.
                Row("FAT copies", fat.FatDifferences.Count > 0
                    ? fat.Fats.Count + ", differ in " + fat.FatDifferences.Count + " entries"
                    : fat.Fats.Count + ", the same",
                    fat.FatDifferences.Count > 0 ? "WarningBrush" : null);
                if (fat.DeletedFiles.Count > 0)
                    Row("Deleted", fat.DeletedFiles.Count + " file" + (fat.DeletedFiles.Count == 1 ? "" : "s"), "WarningBrush");
            }
        }
        else if (volume is CbmVolume cbm)
        {
            // Name, ID, DOS type and free blocks come from the header, so they are shown only when
            // it could be read, while the file count depends on HasFileSystem alone.
            if (cbm.HeaderReadable)
                Row("Disk name", cbm.ScreenName.Length > 0 ? cbm.ScreenName : "–");
            Row("Filesystem", cbm.FileSystemName);
            if (cbm.HeaderReadable)
            {
                // A 1581 keeps its ID in the header, while the other drives keep it in the BAM, so
                // the label names where the ID came from.
                Row(cbm.Drive == CommodoreDrive.C1581 ? "ID in the header" : "ID in the BAM", cbm.ScreenIdText);
                // The DOS version is shown as two hex digits.
                Row("DOS type", cbm.DosType + " · version " + cbm.DosVersion.ToString("X2"));
                // The tracks 36–40 count is added only when it is above zero.
                Row("Blocks free", cbm.BlocksFree.ToString() + (cbm.ExtendedBlocksFree > 0 ? " · " + cbm.ExtendedBlocksFree + " on tracks 36–40" : ""));
            }
            if (cbm.HasFileSystem)
            {
                Row("Files", cbm.FileCount.ToString("N0"));
                if (cbm.IsGeos) Row("Newest file", Date(cbm.NewestEntry));
                if (cbm.DeletedFiles.Count > 0)
                    Row("Deleted", cbm.DeletedFiles.Count + " scratched file" + (cbm.DeletedFiles.Count == 1 ? "" : "s"), "WarningBrush");
            }
        }
        else if (analysis.Amiga is AmigaVolume av && av.IsDos)
        {
            Row("Volume", av.Name.Length > 0 ? av.Name : "–");
            Row("Filesystem", av.DosTypeName);
            Row("Formatted", Date(av.Created));
            Row("Last changed", Date(av.Altered));
            Row("Root changed", Date(av.RootAltered));
            Row("Newest file", Date(av.NewestEntry));
            Row("Files", av.FileCount.ToString("N0") + " files in " + av.DirectoryCount.ToString("N0") + " directories");
            Row("Blocks", av.UsedBlocks.ToString("N0") + " used, " + av.FreeBlocks.ToString("N0") + " free");
            Row("Bitmap", av.BitmapValidFlag ? "valid" : "not valid", av.BitmapValidFlag ? null : "WarningBrush");
            if (av.DeletedFiles.Count > 0)
                Row("Deleted", av.DeletedFiles.Count + " file" + (av.DeletedFiles.Count == 1 ? "" : "s"), "WarningBrush");
        }
        else
            Row("Filesystem", "Not a DOS disk");

        Heading("Viruses");
        // Without bootblock verdicts a placeholder is shown, except on Commodore disks, which get
        // no bootblock row.
        if (analysis.Bootblock.Count == 0 && !d.IsCommodore)
            Row(volume is FatVolume ? "Boot sector" : "Bootblock", "–");
        // Only the row from the "xvs" source carries the label. Rows reporting a virus are drawn
        // in TrackVirusBrush and link to block 0.
        foreach (SourceVerdict s in analysis.Bootblock)
            Row(s.Source == "xvs" ? "Bootblock" : "", s.Source + ": " + s.Name,
                s.IsVirus ? "TrackVirusBrush" : null, false, s.IsVirus ? 0 : null);
        BootBehaviour? amiga = analysis.Behaviour;
        if (amiga is not null)
        {
            // The plain summary appears only when nothing suspicious was seen, and it is muted
            // when the code was not run.
            if (!amiga.Suspicious)
                Row("Behaviour", amiga.Summary, amiga.NotRun is null ? null : "MutedTextBrush",
                    hint: "The bootblock is run in a sealed 68000 sandbox the way Kickstart starts it, with a copy of the disk in the drive; the image itself is never written. Then a clean disk is put in, the machine is reset the way Kickstart 1.3's exec resets it, and a clean disk is put in again. What the code was seen to do is listed, with where in the bootblock it did it. This never says whether it is a virus.");
            bool first = true;
            // UsesHardware findings are left out here because the Hardware row lists the hardware.
            // Findings are sorted by kind, and only the first carries the label and hint. Each one
            // links to block 0.
            foreach (BootFinding f in amiga.Findings
                .Where(f => f.Kind != BootBehaviourKind.UsesHardware)
                .OrderBy(f => f.Kind))
            {
                Row(first ? "Behaviour" : "", BootBehaviour.KindName(f.Kind) + ": " + f.Text, "WarningBrush", false, 0,
                    first ? "The bootblock is run in a sealed 68000 sandbox the way Kickstart starts it, with a copy of the disk in the drive; the image itself is never written. Then a clean disk is put in, the machine is reset the way Kickstart 1.3's exec resets it, and a clean disk is put in again. What the code was seen to do is listed, with where in the bootblock it did it. This never says whether it is a virus." : null);
                first = false;
            }
            // The end state is shown only after a run, and only when it is suspicious or differs
            // from "Starts DOS".
            if (amiga.NotRun is null && (amiga.Suspicious || amiga.Ended != "Starts DOS"))
                Row("Boot ends", amiga.Ended);
            if (amiga.Hardware.Any()) Row("Hardware", string.Join(", ", amiga.Hardware));
        }
        // Infected files list each source that flagged them, and clicking the row opens the file's
        // header block.
        foreach (FileVerdict f in analysis.Files.Values.Where(f => f.IsVirus))
            Row("File", f.Entry.Path + ": " + string.Join(", ",
                f.Sources.Where(s => s.IsVirus).Select(s => s.Source + " " + s.Shown)),
                "TrackVirusBrush", false, f.Entry.HeaderBlock);
        foreach ((int b, string v) in analysis.SectorViruses) Row("Block " + b, v, "TrackVirusBrush", false, b);
        // The "not checked: " prefix is dropped because the row label already says it.
        foreach (string u in analysis.Unchecked)
            Row("Not checked", u.StartsWith("not checked: ", StringComparison.Ordinal) ? u["not checked: ".Length..] : u, "MutedTextBrush");

        Heading("Problems");
        // Counts every problem row across the four sources, so "none found" appears only when all
        // of them were empty.
        int problems = 0;
        foreach (TrackRead? t in d.Tracks.Where(t => t is not null))
            foreach (string p in t!.Problems)
            {
                // Other disks are labelled by cylinder and side ("Cyl 3 upper" for head 1).
                // Commodore tracks are numbered from 1, and head 1 becomes a half track, so
                // cylinder 3 head 1 reads "Track 4.5". The row links to sector 0 of the track only
                // when the geometry holds that cylinder and head.
                Row(!d.IsCommodore ? "Cyl " + t.Cylinder + " " + (t.Head == 1 ? "upper" : "lower") : "Track " + (t.Cylinder + 1) + (t.Head == 1 ? ".5" : ""), p, "ErrorBrush",
                    block: d.Geometry.Holds(t.Cylinder, t.Head) ? d.Geometry.Block(t.Cylinder, t.Head, 0) : null);
                problems++;
            }
        foreach (VolumeProblem p in analysis.Volume.Problems)
        {
            Row(p.Block is int pb ? Place(pb) : "", p.Shown, "ErrorBrush", block: p.Block);
            problems++;
        }
        foreach (int b in analysis.Volume.CrossLinkedBlocks)
        {
            // Commodore claims are shown as quoted names, and other claims as paths, with an empty
            // path shown as "the root".
            Row(Place(b), "claimed by " + string.Join(" and ", analysis.Volume.Blocks[b].Claims.Select(c => c.Cbm ? "\"" + c.Shown + "\"" : c.Path.Length == 0 ? "the root" : c.Path)),
                "ErrorBrush", false, b);
            problems++;
        }
        // Without an Amiga volume the loop runs over an empty collection.
        foreach (int b in analysis.Amiga?.UsedButMarkedFree ?? [])
        {
            Row("Block " + b, "in use (" + BlockDescriptions.Short(analysis, b) + ") but marked free", "ErrorBrush", false, b);
            problems++;
        }
        if (problems == 0) Row("", "none found", "SuccessBrush");

        Heading("Hashes");
        foreach ((string label, string value) in Report.Hashes(d))
            Row(label, value, copyable: true);
        Row("Analysed", analysis.AnalysedAt.ToString("yyyy-MM-dd HH:mm:ss"));

        Heading("Known dumps");
        // Each of these early returns ends Show, which is safe because this is the last section. A
        // load problem is shown first, then a missing DAT set, then a no-match line.
        if (analysis.KnownDumpsProblem is not null)
        {
            Row("", analysis.KnownDumpsProblem, "ErrorBrush");
            return;
        }
        if (analysis.KnownDumps is not { } dumps)
        {
            Row("", "no DAT files loaded", "MutedTextBrush");
            return;
        }
        if (dumps.Matches.Count == 0)
        {
            Row("", "no match in " + dumps.DatCount.ToString("N0") + " DAT file" + (dumps.DatCount == 1 ? "" : "s"), "MutedTextBrush");
            return;
        }
        // Each match takes three rows: the game in SuccessBrush, then the ROM with its status if
        // any, then the DAT name with its version if one is set.
        foreach (KnownDump m in dumps.Matches)
        {
            Row(m.Of, m.Game, "SuccessBrush");
            Row("", m.Status is null ? m.Rom : m.Rom + " · " + m.Status);
            Row("", m.Dat.Version.Length > 0 ? m.Dat.Name + " (" + m.Dat.Version + ")" : m.Dat.Name, "MutedTextBrush");
        }
    }
}
