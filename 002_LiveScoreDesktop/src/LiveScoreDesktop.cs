using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace LiveScoreDesktop
{
    internal sealed class StudioCard : FlowLayoutPanel
    {
        private DeskTheme colors;

        public StudioCard(DeskTheme theme)
        {
            DoubleBuffered = true;
            ApplyTheme(theme);
        }

        public void ApplyTheme(DeskTheme theme)
        {
            colors = theme;
            BackColor = theme.Surface;
            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (Width < 25 || Height < 25) { base.OnPaintBackground(e); return; }
            Graphics g = e.Graphics;
            g.Clear(Color.FromArgb(15, 20, 29));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Shrinking the size by 2 keeps the outline stroke inside the control.
            using (GraphicsPath path = DeskPaint.Shape(new Rectangle(0, 0, Width - 2, Height - 2), 11))
            using (SolidBrush fill = new SolidBrush(colors.Surface))
            using (Pen outline = new Pen(colors.Edge))
            { g.FillPath(fill, path); g.DrawPath(outline, path); }
        }
    }

    internal sealed class ResultsChart : Control
    {
        private readonly ToolTip tooltip = new ToolTip();
        private readonly DeskTheme theme;
        private readonly DateTime[] days;
        private readonly int[][] values;
        private readonly Font font;
        private readonly int maximum;
        private readonly System.Windows.Forms.Timer motion = new System.Windows.Forms.Timer { Interval = 16 };
        private int elapsed, hovered = -1;
        internal static readonly Color Retry = Color.FromArgb(102, 167, 248);
        internal static readonly Color Lost = Color.FromArgb(237, 128, 137);
        public ResultsChart(DeskTheme colors, DateTime[] dates, int[][] points, Font labels, bool animate)
        {
            theme = colors; days = dates; values = points; font = labels;
            // The floor of 1 keeps the bar scale nonzero when every day's counts sum to zero.
            maximum = Math.Max(1, values.Max(row => row.Sum()));
            // Starting at 240 draws full bars at once, and the timer is then never started.
            elapsed = animate && SystemInformation.IsMenuAnimationEnabled ? 0 : 240;
            motion.Tick += delegate { elapsed = Math.Min(240, elapsed + motion.Interval); if (elapsed == 240) motion.Stop(); Invalidate(); };
            if (elapsed < 240) motion.Start();
            Height = 211;
            DoubleBuffered = true;
            Margin = new Padding(0, 7, 0, 12);
            AccessibleName = "Диаграмма результатов по дням";
            AccessibleDescription = string.Join(Environment.NewLine, days.Select((date, index) => Description(index)));
        }
        private string Description(int i) { return days[i].ToString("dd.MM", CultureInfo.InvariantCulture) + " · Сразу " + values[i][0] + " · С догона " + values[i][1] + " · Проиграно " + values[i][2]; }
        /// <summary>
        /// Maps the cursor to a day inside the 10 px side margins, clamped to a valid index. With
        /// Width 220, five days and x = 90: 80 * 5 / 200 = 2. The tooltip and repaint are skipped
        /// while the cursor stays on the same day.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { int next = Math.Min(days.Length - 1, Math.Max(0, (e.X - 10) * days.Length / Math.Max(1, Width - 20))); if (next == hovered) return; hovered = next; tooltip.SetToolTip(this, Description(next)); Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered = -1; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(theme.Surface);
            if (Width < 35) return;
            int chartBottom = Height - 28;
            int slot = (Width - 20) / days.Length;
            // Quadratic ease-out over 240 ms: at elapsed 120, progress is 1 - 0.5² = 0.75.
            double progress = 1 - Math.Pow(1 - elapsed / 240.0, 2);
            using (Pen grid = new Pen(theme.Edge))
            using (SolidBrush first = new SolidBrush(theme.Accent)) using (SolidBrush second = new SolidBrush(Retry)) using (SolidBrush third = new SolidBrush(Lost))
            {
                for (int row = 0; row < 4; row++) g.DrawLine(grid, 8, 12 + (chartBottom - 12) * row / 3, Width - 9, 12 + (chartBottom - 12) * row / 3);
                SolidBrush[] brushes = { first, second, third };
                for (int i = 0; i < days.Length; i++)
                {
                    int width = Math.Max(3, Math.Min(42, slot / 2)); int left = 10 + slot * i + (slot - width) / 2; int offset = 0;
                    for (int series = 0; series < 3; series++)
                    {
                        // A full stack spans chartBottom - 17, which leaves 5 px under the top
                        // grid line at 12. With Height 211, maximum 10 and a value of 4, the
                        // segment is 4 * 166 / 10 ≈ 66 px.
                        int height = (int)Math.Round(values[i][series] * (chartBottom - 17.0) * progress / maximum);
                        // Each series is drawn above the running total of the earlier ones.
                        offset += height; if (height > 0) g.FillRectangle(brushes[series], left, chartBottom - offset, width, height);
                    }
                    if (hovered == i && offset > 0) g.DrawRectangle(Pens.White, left, chartBottom - offset, width - 1, offset);
                    // Slots narrower than 39 px show only the day number.
                    DeskPaint.Text(g, days[i].ToString(slot < 39 ? "dd" : "dd.MM", CultureInfo.InvariantCulture), font, new Rectangle(10 + slot * i, chartBottom + 2, slot, 23), Color.FromArgb(184, 202, 222), TextFormatFlags.HorizontalCenter);
                }
            }
        }
        protected override void Dispose(bool disposing) { if (disposing) { tooltip.Dispose(); motion.Dispose(); } base.Dispose(disposing); }
    }
}
