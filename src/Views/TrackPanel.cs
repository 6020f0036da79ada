using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Dialogs;
using DiskAnalyzer.Disks;
using DiskAnalyzer.Disks.Cbm;
using DiskAnalyzer.Disks.Tracks;

namespace DiskAnalyzer.Views;

/// <summary>One track, on the Analytics window's right (spec/SPEC.md §5 “track detail panel”).
/// Reads like the windows' sector views — the sector's fields, a Read chooser, the hex editor —
/// but with no pager: a floppy track holds up to 21 sectors, so the row of chips shows them all.
/// The <b>Pop out</b> button raises <see cref="PopOut"/> so a host can wrap the panel in a window
/// of its own.</summary>
public partial class TrackPanel : UserControl
{
  DiskAnalysis analysis;
  TrackFormat? layoutShown;
  int sector = -1;
  readonly List<Border> chips = [];
  /// <summary>
  /// This matches the fields column's starting width.
  /// </summary>
  double fieldsWanted = 260;

  /// <summary>
  /// The panel starts cleared, with the Read chooser hidden and the hex view empty.
  /// </summary>
  public TrackPanel() { InitializeComponent(); Show(null, 0, 0); }

  /// <summary>Whether the &quot;Pop out&quot; button shows — the tab lays the panel out unadorned,
  /// the window around it has a title bar.</summary>
  public bool PopOutVisible { get => PopOutButton.Visibility == Visibility.Visible; set => PopOutButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

  /// <summary>Clicking <b>Pop out</b> raises this; the host moves the panel into a window of
  /// its own and puts it back when that window closes.</summary>
  public event Action? PopOut;
  void OnPopOut(object sender, RoutedEventArgs e) => PopOut?.Invoke();

  /// <summary>Which track is shown: Commodore cylinders count from 0, floppy tracks sides from 0.</summary>
  public (int Cylinder, int Head) Track { get; private set; }

  /// <summary>The track's title and read facts, the files on its blocks, any problems, and
  /// its sectors. A null <paramref name="a"/> clears the panel (nothing analysed yet);
  /// <paramref name="chosen"/> picks the sector whose fields and hex are shown — else the first
  /// one that is not good, else the first.</summary>
  public void Show(DiskAnalysis? a, int cylinder, int head, int? chosen = null)
  {
    // The chips list must hold exactly this track's chips in sector order, because ShowSector
    // picks the highlighted chip by its index. Resetting layoutShown keeps ShowSector from slicing
    // the previous track's layout.
    analysis = a; Track = (cylinder, head); chips.Clear(); Chips.Children.Clear(); layoutShown = null;
    if (a == null) { TitleText.Text = ""; FactsText.Text = ""; LayoutLine.Visibility = AlsoText.Visibility = ProblemsText.Visibility = FilesText.Visibility = Visibility.Collapsed; ShowSector(-1); return; }
    var g = a.Disk.Geometry; var cbm = a.Disk.IsCommodore;
    // Commodore track names count from 1, hence cylinder + 1; head 1 is shown as the half track
    // (.5).
    TitleText.Text = cbm ? $"{CbmDrives.TrackName(a.Disk.Commodore, cylinder + 1)}{(head == 1 ? ".5" : "")} · {a.Marks[cylinder, head].Meaning}"
                         : $"Cylinder {cylinder}, {(head == 1 ? "upper" : "lower")} side · {a.Marks[cylinder, head].Meaning}";
    var t = a.Disk.Track(cylinder, head);
    // Write start is averaged only over the reads that carry one. The deviation is looked up by
    // cylinder·2 + head, so cylinder 3, head 1 is entry 7.
    FactsText.Text = cbm ? (t == null ? "" : CbmFacts(t)) :
      t?.Revolutions is { Count: > 0 } revs ? $"{revs.Count} reads · {revs.Average(r => r.Rpm):F2} rpm · {revs.Average(r => r.BitCells):N0} cells"
        + (revs.Select(r => r.WriteStart).OfType<double>().ToList() is [] ? "" : $" · write start {revs.Select(r => r.WriteStart).OfType<double>().Average() / 1000:F2} ms")
        + (a.Writes?.Deviation(cylinder * 2 + head) is { } dv ? $" ({dv:+0.00;-0.00} from its side)" : "") : "";

    // These are the distinct claimants of the track's blocks; a claim with no screen name and an
    // empty path is the root. A track the geometry does not hold lists none.
    var titles = g.Holds(cylinder, head) ? Enumerable.Range(0, g.Sectors(cylinder, head)).SelectMany(s => a.Volume.Blocks[g.Block(cylinder, head, s)].Claims)
      .Select(e => e.ScreenName is { } name ? $"\"{name}\"" : e.Path.Length > 0 ? e.Path : "the root").Distinct().ToList() : [];
    C64Text.Show(FilesText, titles.Count == 0 ? "" : $"Files: {string.Join(", ", titles)}"); FilesText.Visibility = titles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    var layout = cbm ? null : a.Layout(cylinder, head);
    LayoutText.Text = layout == null ? "" : LayoutLineText(layout); LayoutLine.Visibility = layout == null ? Visibility.Collapsed : Visibility.Visible;
    // Every format after the first that agrees with the layout on completeness and on its share of
    // valid sectors. The shares are compared by cross-multiplying, with Max(1, …) so a zero sector
    // count still gives a product: 9 of 10 against 18 of 20 gives 9·20 = 18·10 = 180, which counts
    // as a match.
    var formats = layout == null ? new List<string>() : (t?.Formats.Skip(1).Where(f => f.Complete == layout.Complete
      && f.ValidSectors * Math.Max(1, layout.Sectors) == layout.ValidSectors * Math.Max(1, f.Sectors)).Select(f => TrackTypes.Description(f.Id)).Distinct().ToList() ?? []);
    AlsoText.Text = cbm ? (t == null ? "" : CbmOrder(t)) : (formats.Count == 0 ? "" : "Also reads as: " + string.Join(", ", formats)); AlsoText.Visibility = AlsoText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    var problems = t == null ? new List<string>() : t.Problems.Concat(layout?.Warnings ?? []).ToList();
    ProblemsText.Text = string.Join("\n", problems); ProblemsText.Visibility = ProblemsText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    // A non-DOS track with a layout gets chips from that layout rather than from the disk
    // geometry, and it returns before the geometry chips are added.
    if (a.Marks[cylinder, head].State == TrackState.NonDos && layout != null) { ShowLayout(layout, chosen); return; } // non-DOS: the track's own format
    int first = -1;
    if (g.Holds(cylinder, head))
      for (int s = 0; s < g.Sectors(cylinder, head); s++) { int block = g.Block(cylinder, head, s); var chipState = StateOf(a, block); if (first < 0 && chipState != TrackState.Good) first = s; Chips.Children.Add(Chip(a, s, block, chipState)); }
    ShowSector(chosen ?? (first >= 0 ? first : chips.Count > 0 ? 0 : -1));
  }

  /// <summary>The CBM track's own reporting — what its GCR read found — in place of the per-track mark stats.</summary>
  static string CbmFacts(TrackRead t)
  {
    var bits = new List<string>();
    if (t.Zone is { } zone) bits.Add($"zone {zone} · {Cbm1541.CellSeconds(zone) * 1e6:F2} µs a cell");
    // Only revolutions that caught flux are counted as reads.
    var read = t.Revolutions.Where(r => r.FluxCount > 0).ToList();
    if (read.Count > 0) bits.Add($"{read.Count} reads: " + string.Join(", ", read.Select(r => $"{r.Rpm:F2} rpm {r.BitCells:N0} cells")));
    bits.AddRange(t.Notes);
    return string.Join(" · ", bits);
  }

  /// <summary>The GCR sectors in the order the first revolution that found any met them.</summary>
  static string CbmOrder(TrackRead t) => t.Revolutions.FirstOrDefault(r => r.Sectors.Count > 0) is { } r
    ? "Sector order: " + string.Join(" ", r.Sectors) : "";

  /// <summary>The line naming the shown track layout and its coverage — its sector count, its
  /// bytes, and where the data begins.</summary>
  static string LayoutLineText(TrackFormat f) { double ms = f.DataBitOff * (double)TrackFormats.ById[f.Id].CellNs / 1e6; return "Layout: " + f.Name + (f.Sectors > 0 ? $" · {f.ValidSectors} of {f.Sectors} sectors" : "") + (f.Data.Length > 0 ? $" · {f.Data.Length:N0} bytes" : "") + $" · data at {ms:F2} ms"; }

  /// <summary>The shown track layout's sectors as <c>(offset, length, whole)</c> — its own
  /// placement when it reported one, else the whole decoding.</summary>
  static List<(int Offset, int Length, bool Ok)> LayoutSectors(TrackFormat f)
  {
    var spans = f.SectorSpans.ToList();
    // With no spans reported, the whole decoding is one sector, and empty data gives no sectors at
    // all.
    if (spans.Count == 0) return f.Data.Length == 0 ? [] : [(0, f.Data.Length, f.Complete)];
    // Where SectorValid has fewer entries than there are spans, the remaining sectors take the
    // format's Complete flag.
    return [.. spans.Select((s, i) => (s.Offset, s.Length, i < f.SectorValid.Count ? f.SectorValid[i] : f.Complete))];
  }

  /// <summary>A track shown in its own layout — the sector chips in its order, the offset-and-
  /// length fields naming each one's place, the hex dump each sector's slice of the data.</summary>
  void ShowLayout(TrackFormat f, int? chosen)
  {
    layoutShown = f; var sectors = LayoutSectors(f);
    var bad = -1;
    for (int s = 0; s < sectors.Count; s++)
    { if (bad < 0 && !sectors[s].Ok) bad = s; Chips.Children.Add(LayoutChip(s, sectors[s].Length, sectors[s].Ok)); }
    // A chosen index is kept only when it is below the layout's sector count; otherwise the first
    // failing sector is shown, else sector 0, else none.
    ShowSector(chosen is { } c && c < sectors.Count ? c : bad >= 0 ? bad : sectors.Count > 0 ? 0 : -1);
  }

  /// <summary>One of a track layout's sectors as a chip — its number, its length, its state; tapping shows it.</summary>
  Border LayoutChip(int i, int length, bool ok)
  {
    var state = ok ? TrackState.Good : TrackState.Error;
    var symbol = new TextBlock { Text = i.ToString(), FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas"), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center };
    symbol.SetResourceReference(TextBlock.ForegroundProperty, XCopyGrid.SymbolKey(state));
    var chip = new Border { Child = symbol, MinWidth = 40, Padding = new Thickness(4, 1, 4, 1), Margin = new Thickness(0, 0, 3, 3), BorderThickness = new Thickness(2), Cursor = Cursors.Hand
      , ToolTip = $"Sector {i} · {length:N0} bytes · {(ok ? "passed its checks" : "failed its checks")}", Tag = i };
    // A state with no fill of its own falls back to the plain cell brush.
    chip.SetResourceReference(Border.BackgroundProperty, XCopyGrid.FillKey(state) ?? "GridCellBrush");
    chip.BorderBrush = Brushes.Transparent;
    chip.MouseLeftButtonDown += (_, _) => ShowSector(i);
    chips.Add(chip);
    return chip;
  }

  /// <summary>A sector's tile state — the worst thing its read has to say.</summary>
  static TrackState StateOf(DiskAnalysis a, int block) => a.Disk.Sectors[block].State switch
  {
    SectorState.Good or SectorState.Unchecked => a.SectorViruses.ContainsKey(block) ? TrackState.Virus
      : a.Volume.Blocks[block].ChecksumOk == false ? TrackState.BlockChecksum : TrackState.Good,
    SectorState.Unstable => TrackState.Unstable,
    _ => TrackState.Error
  };

  /// <summary>One sector of the track as a tile: its number, and beneath it how its reads went
  /// (<c>3/4</c>), or why it has none (<c>none</c> — not found, <c>hdr ✗</c> — its header read
  /// back wrongly, <c>no data</c> — its data never came). Tapping one shows it.</summary>
  Border Chip(DiskAnalysis a, int s, int block, TrackState state)
  {
    // With no read results there is no second line under the sector number.
    var note = !a.Disk.HasReadResults ? "" : a.Disk.Sectors[block].State switch
    {
      SectorState.Missing or SectorState.NoSync => "none",
      SectorState.HeaderChecksum => "hdr ✗",
      SectorState.DataMissing => "no data",
      var s2 => $"{a.Disk.Sectors[block].GoodReads}/{a.Disk.Sectors[block].Reads.Count}",
    };
    var symbol = new TextBlock { Text = s.ToString(), FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas"), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center };
    symbol.SetResourceReference(TextBlock.ForegroundProperty, XCopyGrid.SymbolKey(state));
    StackPanel content = new() { Children = { symbol } };
    if (note.Length > 0)
    {
      var under = new TextBlock { Text = note, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center };
      under.SetResourceReference(TextBlock.ForegroundProperty, XCopyGrid.SymbolKey(state)); content.Children.Add(under);
    }
    var chip = new Border { Child = content, MinWidth = 40, Padding = new Thickness(4, 1, 4, 1), Margin = new Thickness(0, 0, 3, 3), BorderThickness = new Thickness(2), Cursor = Cursors.Hand
      , ToolTip = C64Text.Content($"Sector {s} · block {block} · {BlockDescriptions.Short(a, block)}"), Tag = s };
    chip.SetResourceReference(Border.BackgroundProperty, XCopyGrid.FillKey(state) ?? "GridCellBrush");
    chip.BorderBrush = Brushes.Transparent;
    // The first click of a double click has already shown the sector; the second opens the editor.
    chip.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) SectorEditorWindow.Open(Window.GetWindow(this), a, block); else ShowSector(s); };   // double click → the sector editor
    chips.Add(chip);
    return chip;
  }

  /// <summary>Shows one sector: its fields, its reads — the &quot;Read&quot; chooser lists them
  /// when there are any — in the hex editor. There is no pager to move — the row
  /// holds every sector the track has.</summary>
  void ShowSector(int s)
  {
    sector = s;
    // Unselected chips keep their 2-wide border in a transparent brush, so selecting one does not
    // shift the row.
    for (int i = 0; i < chips.Count; i++) if (i == s) chips[i].SetResourceReference(Border.BorderBrushProperty, "SelectionBrush"); else chips[i].BorderBrush = Brushes.Transparent;
    // Clearing ItemsSource drops the selection to -1, so choosing index 0 below always raises
    // SelectionChanged, even when the last sector also showed its first read.
    FieldsGrid.Children.Clear(); FieldsGrid.RowDefinitions.Clear(); ReadChoice.ItemsSource = null;
    if (analysis is not { } a || s < 0) { ReadChoice.Visibility = Visibility.Collapsed; BlockText.Text = ""; Hex.Show([], 0); return; }
    if (layoutShown is { } shown)
    {
      // LayoutSectors is recomputed from the same format that built the chips, so s indexes the
      // same list.
      var (offset, length, ok) = LayoutSectors(shown)[s];
      AddField(FieldsGrid, "Sector", s.ToString()); AddField(FieldsGrid, "Offset", $"{offset:N0}"); AddField(FieldsGrid, "Length", $"{length:N0} bytes");
      AddField(FieldsGrid, "Checks", ok ? "passed" : "failed", ok);
      ReadChoice.Visibility = Visibility.Collapsed;
      BlockText.Text = $"Sector {s} · {TrackTypes.Description(shown.Id)}";
      Hex.Petscii = a.Disk.IsCommodore;
      // The offset is passed along so the hex addresses count from the start of the track's data,
      // not the slice.
      Hex.Show(shown.Data[offset..(offset + length)], offset);
      return;
    }
    var g = a.Disk.Geometry; int block = g.Block(Track.Cylinder, Track.Head, s);
    foreach (var (name, value, ok) in BlockDescriptions.Fields(a, block)) AddField(FieldsGrid, name, value, ok);
    var sec = a.Disk.Sectors[block]; var labels = sec.ReadLabels;
    ReadChoice.ItemsSource = labels.Select((l, i) => $"Read {i + 1} of {labels.Count} · {l}").ToList();
    ReadChoice.Visibility = labels.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    BlockText.Text = a.Disk.IsCommodore ? $"Track {Track.Cylinder + 1} · Sector {s} · block {block}" : $"Sector {s} · block {block}";
    // This does not show the bytes itself; SelectionChanged runs OnReadChosen, which calls
    // ShowRead.
    if (labels.Count > 0) ReadChoice.SelectedIndex = 0;                                // ShowRead then, by SelectionChanged
    else if (sec.State is SectorState.Missing or SectorState.HeaderChecksum or SectorState.DataMissing) Hex.Show([], 0);
    else ShowRead(Hex, sec.Data, sec.Reads, a.Disk.IsCommodore);
  }

  /// <summary>One row of the fields grid — a caption and its value, with a tick or a cross where
  /// the field has a checksum to tell one.</summary>
  internal static void AddField(Grid fields, string label, string value, bool? ok = null)
  {
    int r = fields.RowDefinitions.Count;
    fields.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
    var name = new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(0, 0, 10, 1) }; name.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
    var val = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 1) }; C64Text.Show(val, ok is { } g ? (g ? "✓ " : "✗ ") + value : value); val.SetResourceReference(TextBlock.ForegroundProperty, ok == null ? "TextPrimaryBrush" : ok.Value ? "TrackGoodBrush" : "TrackErrorBrush");
    Grid.SetRow(name, r); Grid.SetRow(val, r); Grid.SetColumn(val, 1); fields.Children.Add(name); fields.Children.Add(val);
  }

  /// <summary>Another of the sector's reads, in the hex editor, with the bytes that differ
  /// between reads marked.</summary>
  void OnReadChosen(object sender, SelectionChangedEventArgs e)
  {
    // SelectionChanged also fires when the items are cleared, with index -1; that must not redraw
    // the hex view.
    if (analysis is not { } a || sector < 0 || ReadChoice.SelectedIndex < 0) return;
    var reads = a.Disk.Sectors[a.Disk.Geometry.Block(Track.Cylinder, Track.Head, sector)].Reads;
    // The labels and the reads are separate lists, so an index valid in the chooser is still
    // checked against the reads.
    if (ReadChoice.SelectedIndex < reads.Count) ShowRead(Hex, reads[ReadChoice.SelectedIndex], reads, a.Disk.IsCommodore);
  }

  /// <summary>A sector's bytes in the hex editor — bytes that differ in any of its other reads
  /// marked (the intra-sector variability the sector table remarks on).</summary>
  internal static void ShowRead(HexView hex, byte[] bytes, List<byte[]> reads, bool petscii)
  {
    HashSet<int> diff = [];
    // A byte is marked when any read differs from it at that place. Reads too short to reach it
    // are passed over, and a lone read marks nothing. Example: reads 01 02 and 01 03, showing the
    // first, mark offset 1.
    if (reads.Count > 1)
      for (int i = 0; i < bytes.Length; i++) if (reads.Any(r => i < r.Length && r[i] != bytes[i])) diff.Add(i);
    // This is set before Show so the dump is drawn with it.
    hex.Petscii = petscii;      // a CBM sector's data block is PETSCII
    hex.Show(bytes, 0, diff);
  }

  /// <summary>The split resized: the fields column keeps its wanted width as far as the hex editor leaves room.</summary>
  void OnSplitSized(object sender, SizeChangedEventArgs e) => FitFields();

  /// <summary>The splitter dragged: the width it left is the fields column's new wanted width.</summary>
  void OnSplitDragged(object sender, DragCompletedEventArgs e)
  {
    fieldsWanted = FieldsColumn.ActualWidth;
    // The splitter may leave the hex column a fixed width after a drag; putting it back to a star
    // lets it take whatever the fields column leaves.
    Split.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
    FitFields();
  }

  /// <summary>Sizes the fields column to its wanted width, but never so wide that the hex editor
  /// is cut off, nor below its least width.</summary>
  void FitFields()
  {
    // The 4 is the hex column's left margin. Example: a 900-wide split, the 5-wide splitter and a
    // 600-wide hex editor leave 291, so a wanted 260 fits; at 700 wide the room is 91 and the
    // column's 160 minimum wins, so the hex editor is then cut off.
    double room = Split.ActualWidth - Split.ColumnDefinitions[1].ActualWidth - 4 - Hex.Width;
    FieldsColumn.Width = new GridLength(Math.Max(FieldsColumn.MinWidth, Math.Min(fieldsWanted, room)));
  }
}
