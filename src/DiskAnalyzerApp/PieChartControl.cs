/*
 * Draws a pie chart of named sizes with a legend beside it, raises an event with the name of a
 * clicked slice, and shows a tooltip for the slice under the mouse. SetData fills the segment
 * list, and OnPaint, OnMouseClick and GetSegmentAtPoint each rebuild the same geometry from
 * ClientSize. Each of them walks the segments in list order, adding up sweep angles, so hit
 * testing lines up with what is drawn. Mouse moves only store the position; a 100 ms timer does
 * the hit test and updates the tooltip. Sizes are treated as megabytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DiskAnalyzerApp
{
    public class PieChartControl : Control
    {
        private readonly ToolTip _tooltip;
        /// <summary>
        /// Text of the tooltip now shown, or null when none is shown; the timer compares against it
        /// so an unchanged tooltip is not re-shown on every tick.
        /// </summary>
        private string _currentTooltipText;
        /// <summary>
        /// Insertion order sets both the order of slices around the pie and the order in which hit
        /// tests try them.
        /// </summary>
        private List<(string name, double size, Color color)> _segments = new List<(string, double, Color)>();
        private readonly Timer _tooltipTimer;
        /// <summary>
        /// Point.Empty acts as the "mouse is not over the control" marker; the timer does nothing
        /// while it holds.
        /// </summary>
        private Point _lastMousePosition = Point.Empty;

        public event EventHandler<string> SegmentClicked;

        public PieChartControl()
        {
            this.DoubleBuffered = true;
            // Layout is derived from ClientSize, so a resize must trigger a full repaint.
            this.ResizeRedraw = true;
            
            // With OwnerDraw set, the Draw handler below paints the tooltip, so BackColor only
            // shows through DrawBackground.
            _tooltip = new ToolTip
            {
                IsBalloon = false,
                ShowAlways = false,
                AutoPopDelay = 5000,
                InitialDelay = 200,
                ReshowDelay = 250,
                BackColor = Color.LightYellow,
                OwnerDraw = true
            };

            _tooltip.Draw += (s, e) =>
            {
                e.DrawBackground();
                using (Font f = new Font("Segoe UI", 9))
                {
                    e.Graphics.DrawString(e.ToolTipText, f, Brushes.Black, new PointF(2, 2));
                }
            };

            // Polls for the whole life of the control and is stopped only in Dispose.
            _tooltipTimer = new Timer { Interval = 100 };
            _tooltipTimer.Tick += TooltipTimer_Tick;
            _tooltipTimer.Start();

            this.MouseMove += PieChart_MouseMove;
            // Clearing the text and position makes the next tick return early instead of reopening
            // the tooltip.
            this.MouseLeave += (s, e) =>
            {
                _currentTooltipText = null;
                _tooltip.Hide(this);
                _lastMousePosition = Point.Empty;
            };
        }

        /// <summary>
        /// Replaces any earlier data. Colors repeat every ten items: the eleventh item gets index
        /// 10 % 10 = 0, the same color as the first.
        /// </summary>
        public void SetData(IEnumerable<(string name, double size)> data)
        {
            _segments.Clear();
            var colors = GetDistinctColors(10);
            int colorIndex = 0;

            foreach (var item in data)
            {
                _segments.Add((item.name, item.size, colors[colorIndex % colors.Count]));
                colorIndex++;
            }
            
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            double totalSize = _segments.Sum(s => s.size);
            // Empty or all-zero data draws nothing, which also avoids dividing by a zero total
            // below.
            if (totalSize <= 0) return;

            // Reserves 220 px on the right for the legend and a 10 px margin. For a 600x400
            // client, diameter = min(380, 380) = 380 and y = 10.
            var diameter = Math.Min(this.ClientSize.Width - 220, this.ClientSize.Height - 20);
            var x = 10;
            var y = (this.ClientSize.Height - diameter) / 2;

            var rect = new Rectangle(x, y, diameter, diameter);
            float startAngle = 0;

            foreach (var segment in _segments)
            {
                // GDI+ angles start at 3 o'clock and run clockwise. For sizes 30 and 10, the
                // sweeps are 270 and 90 degrees.
                float sweepAngle = (float)(segment.size / totalSize * 360);
                using (var brush = new SolidBrush(segment.color))
                {
                    e.Graphics.FillPie(brush, rect, startAngle, sweepAngle);
                    e.Graphics.DrawPie(Pens.White, rect, startAngle, sweepAngle);
                }
                startAngle += sweepAngle;
            }

            // Legend starts 20 px right of the pie and is 220 px wide.
            var legendRect = new Rectangle(rect.Right + 20, rect.Top, 220, rect.Height);
            using (var boldFont = new Font("Segoe UI", 9, FontStyle.Bold))
            using (var regularFont = new Font("Segoe UI", 8.5f))
            {
                e.Graphics.DrawString("Dettagli Spazio Disco", boldFont, Brushes.Black, legendRect.Left, legendRect.Top);
                int legendY = legendRect.Top + 25;

                // Legend is ordered by size, largest first, unlike the pie, which keeps list
                // order. Each entry takes 45 px: a 20 px name row, then a 20 px size row.
                foreach (var segment in _segments.OrderByDescending(s => s.size))
                {
                    var colorRect = new Rectangle(legendRect.Left, legendY + 2, 16, 16);
                    using (var brush = new SolidBrush(segment.color))
                    using (var pen = new Pen(Color.FromArgb(64, 64, 64)))
                    {
                        e.Graphics.FillRectangle(brush, colorRect);
                        e.Graphics.DrawRectangle(pen, colorRect);
                    }

                    double percentage = (segment.size / totalSize * 100);
                    // Converts megabytes to bytes for FormatFileSize. For example, 1536 MB becomes
                    // 1,610,612,736 bytes and prints as "1.50 GB".
                    var sizeStr = FormatFileSize(segment.size * 1024.0 * 1024.0);
                    var textRect = new Rectangle(colorRect.Right + 8, legendY, legendRect.Width - colorRect.Width - 8, 20);

                    using (var textBrush = new SolidBrush(Color.Black))
                    {
                        using (var nameFont = new Font(regularFont, FontStyle.Bold))
                        {
                            e.Graphics.DrawString(segment.name, nameFont, textBrush, textRect);
                        }
                        var sizeRect = new Rectangle(textRect.Left, textRect.Bottom, textRect.Width, 20);
                        e.Graphics.DrawString($"{sizeStr} ({percentage:F1}%)", regularFont, Brushes.DimGray, sizeRect);
                    }

                    legendY += 45;
                }
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);

            var diameter = Math.Min(ClientSize.Width - 220, ClientSize.Height - 20);
            // Same centre as OnPaint, because y + d/2 = (h - d)/2 + d/2 = h/2, apart from integer
            // rounding of y.
            var center = new PointF(10 + diameter / 2f, ClientSize.Height / 2f);
            var clickPosition = new PointF(e.X - center.X, e.Y - center.Y);
            var radius = Math.Sqrt(clickPosition.X * clickPosition.X + clickPosition.Y * clickPosition.Y);
            var pieRadius = diameter / 2f;

            if (radius <= pieRadius)
            {
                // With screen y pointing down, Atan2 gives a clockwise angle from 3 o'clock,
                // matching FillPie. A point straight above the centre gives -90, which is shifted
                // to 270.
                var angle = Math.Atan2(clickPosition.Y, clickPosition.X) * 180.0 / Math.PI;
                if (angle < 0) angle += 360;

                double total = _segments.Sum(s => s.size);
                double currentAngle = 0;

                for (int i = 0; i < _segments.Count; i++)
                {
                    double segmentAngle = (_segments[i].size / total) * 360;
                    // The upper bound is inclusive, so a click exactly on a boundary goes to the
                    // earlier slice, and break stops at that first match.
                    if (angle >= currentAngle && angle <= currentAngle + segmentAngle)
                    {
                        SegmentClicked?.Invoke(this, _segments[i].name);
                        break;
                    }
                    currentAngle += segmentAngle;
                }
            }
        }

        /// <summary>
        /// Only records the position; the timer does the hit test.
        /// </summary>
        private void PieChart_MouseMove(object sender, MouseEventArgs e)
        {
            _lastMousePosition = e.Location;
        }

        private void TooltipTimer_Tick(object sender, EventArgs e)
        {
            if (_lastMousePosition == Point.Empty)
                return;

            var segmentInfo = GetSegmentAtPoint(_lastMousePosition);
            if (segmentInfo != null)
            {
                string tooltipText = FormatTooltipText(segmentInfo.Value);
                // Re-showing only on a text change avoids flicker. As a result, the tooltip stays
                // where it opened while the mouse moves within one slice.
                if (tooltipText != _currentTooltipText)
                {
                    _currentTooltipText = tooltipText;
                    _tooltip.Hide(this);
                    // Offset 15 px to the right so the tooltip does not sit under the cursor.
                    _tooltip.Show(tooltipText, this, _lastMousePosition.X + 15, _lastMousePosition.Y);
                }
            }
            else if (_currentTooltipText != null)
            {
                _currentTooltipText = null;
                _tooltip.Hide(this);
            }
        }

        private (string name, double size)? GetSegmentAtPoint(Point location)
        {
            var centerPoint = new PointF(10 + Math.Min(ClientSize.Width - 220, ClientSize.Height - 20) / 2f, ClientSize.Height / 2f);
            var radius = Math.Min(ClientSize.Width - 220, ClientSize.Height - 20) / 2f;

            var point = new PointF(location.X - centerPoint.X, location.Y - centerPoint.Y);
            var distance = Math.Sqrt(point.X * point.X + point.Y * point.Y);

            if (distance <= radius)
            {
                // Adding 360 and taking the remainder maps the angle into [0, 360); for example,
                // -90 becomes 270.
                var angle = (Math.Atan2(point.Y, point.X) * 180.0 / Math.PI + 360) % 360;
                var totalSize = _segments.Sum(s => s.size);
                var currentAngle = 0.0;

                foreach (var segment in _segments)
                {
                    var sweepAngle = segment.size / totalSize * 360;
                    // The upper bound here is exclusive, unlike the inclusive check in
                    // OnMouseClick.
                    if (angle >= currentAngle && angle < currentAngle + sweepAngle)
                    {
                        return (segment.name, segment.size);
                    }
                    currentAngle += sweepAngle;
                }
            }
            return null;
        }

        private string FormatTooltipText((string name, double size) segment)
        {
            double totalSize = _segments.Sum(s => s.size);
            double percentage = (segment.size / totalSize * 100);
            // The size is printed directly as megabytes with two decimals, while the legend
            // rescales to the best unit.
            return $"{segment.name}\nDimensione: {segment.size:N2} MB\nPercentuale: {percentage:F2}%";
        }

        /// <summary>
        /// Returns a fixed list of ten colors; SetData cycles through them by modulo.
        /// </summary>
        private List<Color> GetDistinctColors(int count)
        {
            return new List<Color>
            {
                Color.FromArgb(255, 99, 132),   // Pink
                Color.FromArgb(54, 162, 235),   // Blue
                Color.FromArgb(255, 206, 86),   // Yellow
                Color.FromArgb(75, 192, 192),   // Teal
                Color.FromArgb(153, 102, 255),  // Purple
                Color.FromArgb(255, 159, 64),   // Orange
                Color.FromArgb(0, 150, 136),    // Green
                Color.FromArgb(233, 30, 99),    // Crimson
                Color.FromArgb(156, 39, 176),   // Violet
                Color.FromArgb(3, 169, 244)     // Light Blue
            };
        }

        private string FormatFileSize(double bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            // Divides by 1024 until the value is below 1024 or TB is reached. For example,
            // 5,000,000 bytes becomes 4882.8 KB, then 4.77 MB.
            while (bytes >= 1024 && order < sizes.Length - 1)
            {
                order++;
                bytes /= 1024;
            }
            return $"{bytes:N2} {sizes[order]}";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stopping the timer first keeps Tick from running against a control that is being
                // torn down.
                _tooltipTimer.Stop();
                _tooltipTimer.Dispose();
                _tooltip.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
