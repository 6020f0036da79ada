using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DiskAnalyzer.Views;

/// <summary>
/// A hexadecimal and text viewer for one block or sector, with the byte offsets
/// down its left edge. The cursor and the differing bytes are coloured. The rows
/// are drawn on a canvas and scrolled by a scrollbar beside it.
/// </summary>
public sealed class HexView : Grid
{
    /// <summary>
    /// The canvas is built here rather than in its field initializer because it needs this view as
    /// its owner.
    /// </summary>
    private readonly HexCanvas canvas;
    private readonly ScrollBar bar = new() { Orientation = Orientation.Vertical, Minimum = 0 };
    private bool petscii;

    public HexView()
    {
        canvas = new HexCanvas(this);
        Focusable = true;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Children.Add(canvas);
        bar.ValueChanged += OnBarValueChanged;
        Children.Add(bar);
        SetColumn(bar, 1);
    }

    /// <summary>The bytes being viewed.</summary>
    public byte[] Data { get; private set; } = [];

    /// <summary>The byte offsets that differ, highlighted.</summary>
    public HashSet<int> Changed { get; private set; } = [];

    /// <summary>The cursor, as an index into the bytes.</summary>
    public int CursorIndex { get; private set; }

    /// <summary>The absolute offset of the first byte, for the offsets down the
    /// left edge.</summary>
    public long BaseOffset { get; private set; }

    /// <summary>
    /// The text cell is 8 wide in PETSCII and 7.3 otherwise, so a change needs a new measure as
    /// well as a redraw.
    /// </summary>
    public bool Petscii
    {
        get => petscii;
        set
        {
            if (petscii == value) return;
            petscii = value;
            canvas.InvalidateMeasure();
            canvas.InvalidateVisual();
        }
    }

    /// <summary>The cursor moved, to the byte it is at.</summary>
    public event Action<int>? CursorMoved;

    /// <summary>The rows were scrolled.</summary>
    public event Action? Scrolled;

    /// <summary>The first row shown.</summary>
    public int TopRow
    {
        get => FirstRow;
        // The value is in rows and is clamped, so asking for a row past the end shows the last
        // page.
        set => bar.Value = Math.Clamp(value, 0, bar.Maximum);
    }

    /// <summary>Views <paramref name="data"/>, with the bytes whose offsets are in
    /// <paramref name="changed"/> highlighted and <paramref name="baseOffset"/> at
    /// the top of the offsets down the left edge. Nothing is changed.</summary>
    public void Show(byte[] data, long baseOffset = 0, HashSet<int>? changed = null)
    {
        Data = data;
        BaseOffset = baseOffset;
        Changed = changed ?? new HashSet<int>();
        // The cursor stays where it was unless the new data is shorter. Example: cursor 300 with
        // 256 new bytes gives 255. Empty data gives 0.
        CursorIndex = Math.Min(CursorIndex, Math.Max(0, data.Length - 1));
        UpdateBar();
        canvas.InvalidateMeasure();
        canvas.InvalidateVisual();
        // This is raised even when the cursor did not move, so listeners refresh for the new data.
        CursorMoved?.Invoke(CursorIndex);
    }

    /// <summary>
    /// This rounds up to whole rows: 256 bytes give 16 rows, 257 give 17, and 0 give 0.
    /// </summary>
    internal int Rows => (Data.Length + 15) / 16;
    internal int FirstRow => (int)bar.Value;

    internal void UpdateBar()
    {
        int visible = Math.Max(1, canvas.VisibleRows);
        // The maximum lets the last page just fill the view. Example: 40 rows with 16 visible
        // gives 24.
        bar.Maximum = Math.Max(0, Rows - visible);
        bar.ViewportSize = visible;
        bar.Visibility = Rows > visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Moves the cursor to the byte at <paramref name="index"/>, clamped
    /// to the view, and scrolls so that it is visible.</summary>
    public void MoveCursor(int index)
    {
        // With no data the cursor is left alone and no event is raised.
        if (Data.Length == 0) return;
        CursorIndex = Math.Clamp(index, 0, Data.Length - 1);

        // The view scrolls only as far as needed. A row above the top becomes the top, and a row
        // below becomes the last visible row.
        int row = CursorIndex / 16;
        if (row < FirstRow) bar.Value = row;
        else if (row >= FirstRow + canvas.VisibleRows) bar.Value = row - canvas.VisibleRows + 1;

        canvas.InvalidateVisual();
        CursorMoved?.Invoke(CursorIndex);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Each notch moves three rows whatever the size of the delta. A positive delta scrolls up.
        bar.Value = Math.Clamp(bar.Value - Math.Sign(e.Delta) * 3, 0, bar.Maximum);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // A page key moves one row less than a page, so one row stays in view, and always at least
        // one row.
        int step = e.Key switch
        {
            Key.Left => -1,
            Key.Right => 1,
            Key.Up => -16,
            Key.Down => 16,
            Key.PageUp => -16 * Math.Max(1, canvas.VisibleRows - 1),
            Key.PageDown => 16 * Math.Max(1, canvas.VisibleRows - 1),
            _ => 0
        };
        // Arrows and page keys with Ctrl are left unhandled for other handlers.
        if (step != 0 && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            MoveCursor(CursorIndex + step);
            e.Handled = true;
        }
        else if (e.Key == Key.Home && Keyboard.Modifiers == ModifierKeys.None)
        {
            MoveCursor(CursorIndex / 16 * 16);
            e.Handled = true;
        }
        else if (e.Key == Key.End && Keyboard.Modifiers == ModifierKeys.None)
        {
            // On a short last row this goes past the end, and MoveCursor clamps it to the last
            // byte. Example: with 250 bytes, from 245 this asks for 255 and lands on 249.
            MoveCursor(CursorIndex / 16 * 16 + 15);
            e.Handled = true;
        }
    }

    private void OnBarValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // This runs for every change of the bar value, including those from TopRow and MoveCursor.
        canvas.InvalidateVisual();
        Scrolled?.Invoke();
    }

    /// <summary>Draws the offsets, the hexadecimal and the text, and takes the
    /// mouse clicks: it draws itself because the three kinds of text are
    /// measured columns of one row, and the rows are scrolled by the bar beside
    /// the canvas under the owning view.</summary>
    private sealed class HexCanvas : DrawnControl
    {
        private readonly HexView owner;

        public HexCanvas(HexView owner) => this.owner = owner;

        // Sized from the fonts, one byte of each kind a fixed number of them wide:
        // the hexadecimal one space apart with a larger gap between the eighth and
        // ninth, and the text one a character wide, so that the cursor and the
        // differing bytes can be boxed and a click found.
        private const double FontSize = 13, RowHeight = 18, CharWidth = 7.3;
        private const double C64Size = 8;

        // The PETSCII font the text is drawn in for C64 disk images.
        private static readonly Typeface C64Face = new(C64Text.Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        private double TextCell => owner.Petscii ? C64Size : CharWidth;

        /// <summary>The rows that can be seen, at least one.</summary>
        internal int VisibleRows => Math.Max(1, (int)(ActualHeight / RowHeight));

        // Three hexadecimal digits for offsets up to FFF, six beyond.
        private int OffsetDigits => owner.BaseOffset + owner.Data.Length <= 0x1000 ? 3 : 6;
        /// <summary>
        /// With three offset digits this is 5 × 7.3 = 36.5.
        /// </summary>
        private double HexLeft => (OffsetDigits + 2) * CharWidth;

        // The text starts two characters after the sixteen hexadecimal bytes.
        private double TextLeft => HexLeft + 16 * CharWidth * 3 + 2 * CharWidth;

        /// <summary>
        /// Without a height limit the canvas asks for at most 32 rows.
        /// </summary>
        protected override Size MeasureOverride(Size available) => new(
            TextLeft + 16 * TextCell + CharWidth,
            double.IsInfinity(available.Height) ? Math.Min(owner.Rows, 32) * RowHeight : available.Height);

        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            base.OnRenderSizeChanged(info);
            // A new height changes how many rows are visible, so the bar range is computed again.
            owner.UpdateBar();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The transparent fill makes the whole canvas take clicks, including the empty space.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

            Brush colourPrint = Res("TextPrimaryBrush"), colourDim = Res("MutedTextBrush");
            Brush lightBrush = Res("HexChangedBrush"), strongBrush = Res("HexCursorBrush");

            byte[] data = owner.Data;
            int first = owner.FirstRow;
            // One extra row is drawn so that a partly visible row at the bottom is filled.
            for (int row = first; row < Math.Min(owner.Rows, first + VisibleRows + 1); row++)
            {
                double top = (row - first) * RowHeight;
                long offset = owner.BaseOffset + (long)row * 16;
                dc.DrawText(Text(offset.ToString(OffsetDigits == 6 ? "X6" : "X3"),
                    FontSize, colourDim, mono: true), new Point(0, top));

                for (int index = 0; index < 16; index++)
                {
                    int position = row * 16 + index;
                    if (position >= data.Length) break;
                    // Bytes from the ninth on are shifted half a character to widen the gap.
                    // Example: index 8 is at HexLeft + 175.2 + 3.65.
                    double hexAt = HexLeft + index * 3 * CharWidth + (index >= 8 ? CharWidth / 2 : 0);
                    double textAt = TextLeft + index * TextCell;
                    // The changed highlight is drawn before the cursor box so the cursor covers
                    // it. Both are drawn before the text so the text stays on top.
                    if (owner.Changed.Contains(position))
                    {
                        dc.DrawRectangle(lightBrush, null, new Rect(hexAt - 1, top, 2 * CharWidth + 2, RowHeight));
                        dc.DrawRectangle(lightBrush, null, new Rect(textAt, top, TextCell, RowHeight));
                    }
                    if (position == owner.CursorIndex)
                    {
                        dc.DrawRectangle(strongBrush, null, new Rect(hexAt - 1, top, 2 * CharWidth + 2, RowHeight));
                        dc.DrawRectangle(strongBrush, null, new Rect(textAt, top, TextCell, RowHeight));
                    }
                    byte value = data[position];
                    dc.DrawText(Text(value.ToString("X2"), FontSize, colourPrint, mono: true),
                        new Point(hexAt, top));
                    if (owner.Petscii)
                    {
                        if (DiskAnalyzer.Disks.Cbm.Petscii.CodePoint(value) is null)
                        {
                            dc.DrawText(Text(".", FontSize, colourDim, mono: true), new Point(textAt, top));
                        }
                        else
                        {
                            // The glyph for a byte sits at U+E000 plus the byte, in the private
                            // use area. It is drawn 5 lower for the smaller font.
                            dc.DrawText(new FormattedText(
                                ((char)(0xE000 + value)).ToString(),
                                System.Globalization.CultureInfo.InvariantCulture,
                                FlowDirection.LeftToRight, C64Face, C64Size, colourPrint,
                                VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(textAt, top + 5));
                        }
                    }
                    else
                    {
                        // Bytes 32 to 126 and 160 to 255 are shown as the character with that
                        // code. Other bytes show a dim dot, while a real '.' keeps the normal
                        // colour.
                        char character = value is >= 32 and < 127 or >= 160 ? (char)value : '.';
                        dc.DrawText(Text(character.ToString(), FontSize,
                            character == '.' && value != '.' ? colourDim : colourPrint,
                            mono: true), new Point(textAt, top));
                    }
                }
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Focus is taken so that the keys then reach OnKeyDown.
            owner.Focus();
            Point at = e.GetPosition(this);
            int row = owner.FirstRow + (int)(at.Y / RowHeight);
            int index;
            if (at.X >= TextLeft)
            {
                index = (int)((at.X - TextLeft) / TextCell);
            }
            else if (at.X >= HexLeft)
            {
                index = (int)((at.X - HexLeft) / (3 * CharWidth));
            }
            else
            {
                return;
            }
            // A click outside the sixteen columns is ignored. A position past the end is clamped
            // by MoveCursor to the last byte.
            if (index >= 0 && index < 16) owner.MoveCursor(row * 16 + index);
        }
    }
}
