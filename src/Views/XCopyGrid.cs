using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DiskAnalyzer.Analysis;
using DiskAnalyzer.Disks;

namespace DiskAnalyzer.Views;

/// <summary>
/// The tracks of a disk, ten to a row, in one grid per side or per kind of track. Each track shows
/// its state by colour and letter; a track can be hovered and clicked.
/// </summary>
public sealed class XCopyGrid : DrawnControl {
    /// <summary>
    /// Label is both the width of the row-number column and the height of the column-number row;
    /// Between separates the two grids.
    /// </summary>
    const double Gap = 2, Label = 16, Title = 20, Between = 18;
    TrackMark[,]? marks;
    (int cylinder, int head)? selected, hovered;
    HashSet<(int cylinder, int head)> marked = [];
    CommodoreDrive drive;
    public CommodoreDrive Drive {
        get => drive;
        set {
            // An unchanged drive costs no new layout.
            if (drive == value) return;
            drive = value;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }
    public double Cell { get; set; } = 18;

    public event Action<int, int>? TrackClicked;
    public event Action<int, int>? TrackHovered;

    public XCopyGrid() { Cursor = Cursors.Hand; Focusable = true; }

    public void Show(TrackMark[,]? value) { marks = value; InvalidateVisual(); }

    /// <summary>Selects a track from outside the grid, as a click does.</summary>
    public void Select(int cylinder, int head) { selected = (cylinder, head); InvalidateVisual(); }

    /// <summary>The tracks to mark with a dashed outline.</summary>
    public void Mark(IEnumerable<(int cylinder, int head)> tracks) {
        // The tracks are copied, so later changes to the caller's collection show nothing.
        marked = [.. tracks];
        InvalidateVisual();
    }

    /// <summary>
    /// Enough rows for the highest cell number: the 1541 reaches 42, so five rows; the 1571 reaches
    /// 35, so four; the 1581 reaches 80 and no drive reaches 82, so nine.
    /// </summary>
    int Rows => drive switch { CommodoreDrive.C1541 => 5, CommodoreDrive.C1571 => 4, _ => 9 };
    int Grids => drive == CommodoreDrive.C1581 ? 1 : 2;
    double GridWidth => Label + 10 * (Cell + Gap);
    double GridHeight => Title + 16 + Rows * (Cell + Gap);

    /// <summary>
    /// With Cell 18 a 1541 is 2 × (16 + 10 × 20) + 18 = 450 wide and 20 + 16 + 5 × 20 = 136 high.
    /// </summary>
    protected override Size MeasureOverride(Size available) =>
        new(Grids * GridWidth + (Grids - 1) * Between, GridHeight);

    /// <summary>
    /// There are only ever two grids, so the second sits one grid and a gap to the right.
    /// </summary>
    double GridLeft(int grid) => grid == 0 ? 0 : GridWidth + Between;

    /// <summary>
    /// The grid a track is drawn in and its number there, or null where the drive has no such track.
    /// </summary>
    (int grid, int cylinder)? Place(int cylinder, int head) => drive switch {
        // No drive: head 1 on the upper side, head 0 on the lower.
        CommodoreDrive.None => (head == 0 ? 1 : 0, cylinder),
        // 1541: head 1 holds the half tracks, 42 of each.
        CommodoreDrive.C1541 => cylinder < 42 ? (head, cylinder + 1) : null,
        // 1571: the first 35 tracks on side 0, the next 35 on side 1.
        CommodoreDrive.C1571 => head == 0 && cylinder < 70 ? (cylinder < 35 ? (0, cylinder + 1) : (1, cylinder + 1 - 35)) : null,
        // 1581: 80 tracks on head 0.
        _ => head == 0 && cylinder < 80 ? (0, cylinder + 1) : null,
    };

    /// <summary>Whether the grid draws this track for the drive it shows.</summary>
    public bool Draws(int cylinder, int head) => Place(cylinder, head) is not null;

    string GridTitle(int grid) => drive switch {
        CommodoreDrive.None => grid == 0 ? "Upper side" : "Lower side",
        CommodoreDrive.C1541 => grid == 0 ? "Tracks" : "Half tracks",
        CommodoreDrive.C1571 => grid == 0 ? "Side 0" : "Side 1",
        _ => "Tracks",
    };

    /// <summary>
    /// The cell number gives column and row: track 23 goes in column 3 of row 2. Tracks of a drive
    /// are numbered from 1, so cell 0 stays blank there.
    /// </summary>
    Rect CellRect((int grid, int cylinder) at) => new(
        GridLeft(at.grid) + Label + at.cylinder % 10 * (Cell + Gap),
        Title + 16 + at.cylinder / 10 * (Cell + Gap),
        Cell, Cell);

    protected override void OnRender(DrawingContext dc) {
        var ink = Res("TextPrimaryBrush");
        var muted = Res("MutedTextBrush");
        var stroke = Res("GridLineStrongBrush");
        var empty = Res("GridCellBrush");
        var pen = new Pen(stroke, 1);
        var focus = new Pen(Res("SelectionBrush"), 2.5);
        // The marked tracks: dashed.
        var also = new Pen(Res("SelectionBrush"), 1.5) { DashStyle = DashStyles.Dash };
        var hover = new Pen(Res("SelectionBrush"), 1);
        // The letter in a cell, in proportion to it.
        var letterSize = Math.Round(Cell * 0.62);

        // Filled all over, so that the whole control takes the mouse.
        dc.DrawRectangle(Brushes.Transparent, null!, new Rect(RenderSize));

        for (var grid = 0; grid < Grids; grid++) {
            var gridLeft = GridLeft(grid);
            var title = Text(GridTitle(grid), 12, ink, bold: true);
            dc.DrawText(title, new(gridLeft + Label + (10 * (Cell + Gap) - title.Width) / 2, 0));
            for (var c = 0; c < 10; c++)
                Centre(dc, Text(c.ToString(), 11, muted, false, true),
                    new(gridLeft + Label + c * (Cell + Gap), Title, Cell, Label));
            for (var r = 0; r < Rows; r++)
                Centre(dc, Text(r.ToString(), 11, muted, false, true),
                    new(gridLeft, Title + 16 + r * (Cell + Gap), 14, Cell));
        }
        // All 83 cylinders of both heads are tried, so marks must reach every cylinder and head
        // that Place accepts for the drive.
        for (var head = 0; head < 2; head++)
            for (var cylinder = 0; cylinder < 83; cylinder++) {
                var at = Place(cylinder, head);
                if (at == null) continue;
                var rect = CellRect(at.Value);
                var mark = marks?[cylinder, head];
                var fill = mark == null ? null : FillKey(mark.Value.State);
                dc.DrawRectangle(fill == null ? empty : Res(fill), pen, rect);
                if (mark != null)
                    Centre(dc, Text(mark.Value.Symbol.ToString(), letterSize, Res(SymbolKey(mark.Value.State)), true, true), rect);
                // Only one outline per cell: the selection wins over a dashed mark, which wins
                // over the hover.
                if (selected?.cylinder == cylinder && selected?.head == head)
                    dc.DrawRectangle(null!, focus, rect);
                else if (marked.Contains((cylinder, head)))
                    dc.DrawRectangle(null!, also, rect);
                else if (hovered?.cylinder == cylinder && hovered?.head == head)
                    dc.DrawRectangle(null!, hover, rect);
            }
    }

    /// <summary>The resource key of the brush a track's letter is drawn with.</summary>
    public static string SymbolKey(TrackState s) => s switch {
        TrackState.Good => "TrackGoodBrush", TrackState.Error => "TrackErrorBrush",
        TrackState.BlockChecksum or TrackState.Unstable => "TrackUnstableBrush",
        TrackState.Virus => "TrackVirusBrush", TrackState.NonDos => "TrackNonDosBrush",
        _ => "TrackAbsentBrush",
    };

    /// <summary>The resource key of a track's fill, or null for the plain cell.</summary>
    public static string? FillKey(TrackState s) => s switch {
        TrackState.Good => "TrackGoodFill", TrackState.Error => "TrackErrorFill",
        TrackState.BlockChecksum or TrackState.Unstable => "TrackWarnFill",
        TrackState.Virus => "TrackVirusFill", TrackState.NonDos => "TrackNonDosFill", _ => null,
    };

    (int cylinder, int head)? Hit(Point p) {
        // Cells never overlap, so the first cell that holds the point is the only one.
        for (var head = 0; head < 2; head++)
            for (var cylinder = 0; cylinder < 83; cylinder++) {
                if (Place(cylinder, head) is not { } at) continue;
                if (CellRect(at).Contains(p)) return (cylinder, head);
            }
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        var at = Hit(e.GetPosition(this));
        // Fires only when the cell changes, and not at all when the mouse moves into a gap.
        if (at != hovered) {
            hovered = at;
            InvalidateVisual();
            if (at is { } t) TrackHovered?.Invoke(t.cylinder, t.head);
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e) {
        // Leaving clears the hover without raising TrackHovered.
        hovered = null;
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
        // Focus is taken on any click, even one between cells.
        Focus();
        if (Hit(e.GetPosition(this)) is not { } at) return;
        Select(at.cylinder, at.head);
        TrackClicked?.Invoke(at.cylinder, at.head);
    }
}
