/*
 * A WinForms desktop client that shows matches, forecasts, tests, history and alert settings from
 * a feed loaded through LiveDataClient. Program.Main creates a per-user data folder and then takes
 * one of three paths: it runs the alerts worker, or it queues a notification click, or it holds a
 * named mutex so that only one window runs. DeskWindow keeps the last feed snapshot and a view
 * builder for each section. Render calls that builder on a new StudioCard and swaps the card into
 * the scroll body. A 15-second timer refetches the feed and rebuilds only feed-based views, and a
 * 1-second timer turns queued clicks into the broadcast page. StudioCard paints an outlined
 * surface, and ResultsChart draws stacked daily bars with an optional ease-out animation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace LiveScoreDesktop
{
    /// <summary>
    /// A flow panel whose background is the path from DeskPaint.Shape, filled with the surface
    /// color and outlined with the edge color, painted over the parent's color.
    /// </summary>
    internal sealed class StudioCard : FlowLayoutPanel
    {
        /// <summary>
        /// The theme read by OnPaintBackground. It is set in the constructor before any paint and
        /// replaced by ApplyTheme.
        /// </summary>
        private DeskTheme colors;

        public StudioCard(DeskTheme theme)
        {
            DoubleBuffered = true;
            // Runs before the first paint, so colors is already assigned when OnPaintBackground
            // reads it.
            ApplyTheme(theme);
        }

        public void ApplyTheme(DeskTheme theme)
        {
            colors = theme;
            BackColor = theme.Surface;
            // Invalidate makes the next paint use the new surface and edge colors.
            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Below 25 px in either dimension the custom shape is not drawn, and the default
            // background is painted instead.
            if (Width < 25 || Height < 25) { base.OnPaintBackground(e); return; }
            Graphics g = e.Graphics;
            // Clearing to the parent's color first makes the area outside the path match what lies
            // behind the card. With no parent, the surface color is used.
            g.Clear(Parent == null ? colors.Surface : Parent.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Shrinking the size by 2 keeps the outline stroke inside the control.
            using (GraphicsPath path = DeskPaint.Shape(new Rectangle(0, 0, Width - 2, Height - 2), 11))
            using (SolidBrush fill = new SolidBrush(colors.Surface))
            using (Pen outline = new Pen(colors.Edge))
            { g.FillPath(fill, path); g.DrawPath(outline, path); }
        }
    }

    /// <summary>
    /// A stacked bar chart with one bar per day and three series: values[i][0] in the accent color,
    /// [1] in Retry and [2] in Lost. Each bar is scaled against the largest daily total.
    /// </summary>
    internal sealed class ResultsChart : Control
    {
        private readonly ToolTip tooltip = new ToolTip();
        private readonly DeskTheme theme;
        private readonly DateTime[] days;
        /// <summary>
        /// Indexed in parallel with days. OnPaint and Description read indexes 0 to 2 of each row,
        /// so every row needs at least three entries.
        /// </summary>
        private readonly int[][] values;
        private readonly Font font;
        private readonly int maximum;
        /// <summary>
        /// Drives the grow animation at about 60 frames a second.
        /// </summary>
        private readonly System.Windows.Forms.Timer motion = new System.Windows.Forms.Timer { Interval = 16 };
        /// <summary>
        /// elapsed counts the milliseconds played of the 240 ms animation. hovered is the day under
        /// the cursor, or -1 when there is none.
        /// </summary>
        private int elapsed, hovered = -1;
        /// <summary>
        /// Fill colors for the second and third series.
        /// </summary>
        internal static readonly Color Retry = Color.FromArgb(102, 167, 248);
        internal static readonly Color Lost = Color.FromArgb(237, 128, 137);
        public ResultsChart(DeskTheme colors, DateTime[] dates, int[][] points, Font labels, bool animate)
        {
            theme = colors; days = dates; values = points; font = labels;
            // The floor of 1 keeps the bar scale nonzero when every day's counts sum to zero.
            maximum = Math.Max(1, values.Max(row => row.Sum()));
            // Starting at 240 draws full bars at once, and the timer is then never started.
            elapsed = animate && SystemInformation.IsMenuAnimationEnabled ? 0 : 240;
            // Each tick adds 16 ms, clamped to 240. After 15 ticks elapsed reaches 240, the timer
            // stops, and the last repaint draws bars at full height.
            motion.Tick += delegate { elapsed = Math.Min(240, elapsed + motion.Interval); if (elapsed == 240) motion.Stop(); Invalidate(); };
            if (elapsed < 240) motion.Start();
            // The height is fixed here. The width is set from outside, by DeskWindow.Fit
            // stretching each item of the card.
            Height = 211;
            DoubleBuffered = true;
            Margin = new Padding(0, 7, 0, 12);
            AccessibleName = "Диаграмма результатов по дням";
            // The screen-reader description lists every day on its own line, using the same text
            // as the hover tooltip.
            AccessibleDescription = string.Join(Environment.NewLine, days.Select((date, index) => Description(index)));
        }
        /// <summary>
        /// One day's text: the date as dd.MM, followed by the counts of the three series in order.
        /// </summary>
        private string Description(int i) { return days[i].ToString("dd.MM", CultureInfo.InvariantCulture) + " · Сразу " + values[i][0] + " · С догона " + values[i][1] + " · Проиграно " + values[i][2]; }
        /// <summary>
        /// Maps the cursor to a day inside the 10 px side margins, clamped to a valid index. With
        /// Width 220, five days and x = 90: 80 * 5 / 200 = 2. The tooltip and repaint are skipped
        /// while the cursor stays on the same day.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { int next = Math.Min(days.Length - 1, Math.Max(0, (e.X - 10) * days.Length / Math.Max(1, Width - 20))); if (next == hovered) return; hovered = next; tooltip.SetToolTip(this, Description(next)); Invalidate(); }
        /// <summary>
        /// Resetting hovered to -1 removes the hover outline on the next paint.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered = -1; Invalidate(); }
        /// <summary>
        /// Lays the chart out as bars between the top grid line at y 12 and chartBottom, with a 28
        /// px strip below for the date labels.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(theme.Surface);
            // Below 35 px only the cleared background is drawn.
            if (Width < 35) return;
            int chartBottom = Height - 28;
            // Integer width per day. With Width 520 and 10 days, slot is 50. Any leftover pixels
            // stay empty at the right.
            int slot = (Width - 20) / days.Length;
            // Quadratic ease-out over 240 ms: at elapsed 120, progress is 1 - 0.5² = 0.75.
            double progress = 1 - Math.Pow(1 - elapsed / 240.0, 2);
            using (Pen grid = new Pen(theme.Edge))
            using (SolidBrush first = new SolidBrush(theme.Accent)) using (SolidBrush second = new SolidBrush(Retry)) using (SolidBrush third = new SolidBrush(Lost))
            {
                // Four evenly spaced grid lines. With Height 211, chartBottom is 183, so the lines
                // fall at y 12, 69, 126 and 183.
                for (int row = 0; row < 4; row++) g.DrawLine(grid, 8, 12 + (chartBottom - 12) * row / 3, Width - 9, 12 + (chartBottom - 12) * row / 3);
                SolidBrush[] brushes = { first, second, third };
                for (int i = 0; i < days.Length; i++)
                {
                    // The bar is half its slot, kept between 3 and 42 px, and centered. For slot
                    // 50, width is 25 and left is 10 + 50·i + 12. offset accumulates the stack
                    // height.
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
                    // The hovered day gets a white outline around its whole stack. offset is the
                    // total stacked height, so a day with all zero counts gets no outline.
                    if (hovered == i && offset > 0) g.DrawRectangle(Pens.White, left, chartBottom - offset, width - 1, offset);
                    // Slots narrower than 39 px show only the day number.
                    DeskPaint.Text(g, days[i].ToString(slot < 39 ? "dd" : "dd.MM", CultureInfo.InvariantCulture), font, new Rectangle(10 + slot * i, chartBottom + 2, slot, 23), Color.FromArgb(184, 202, 222), TextFormatFlags.HorizontalCenter);
                }
            }
        }
        /// <summary>
        /// The tooltip and the animation timer belong to this control and are released with it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { tooltip.Dispose(); motion.Dispose(); } base.Dispose(disposing); }
    }

    /// <summary>
    /// Chooses between three modes from the arguments: the windowless alerts worker, queuing a
    /// notification click, or opening the window.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // The per-user local application data folder, shared by the worker, the event queue,
            // the client cache and the alert settings.
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveScoreDesktop");
            Directory.CreateDirectory(dataDir);
            // Worker mode returns before the mutex, so it runs alongside the window and never
            // opens one.
            if (args.Length == 1 && args[0] == "--alerts-worker") { ForecastAlertWorker.Run(dataDir); return; }
            // A card click is queued first; the window that already runs takes it within a second.
            if (args.Length == 2 && args[0] == "--notification") WindowsEvents.Queue(dataDir, args[1]);
            bool owner;
            // A named mutex in the Local namespace allows one window per session. The using block
            // holds it until Application.Run returns.
            using (Mutex single = new Mutex(true, "Local\\LiveScoreDesktop.Window", out owner))
            {
                // A second launch exits here. Any click it queued above is picked up by the
                // running window's one-second poll.
                if (!owner) return;
                WindowsEvents.Initialize();
                ForecastAlertWorker.EnsureStarted();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Blocks until the window closes. If this process queued a click itself, its own
                // poll takes that click after the window is shown.
                Application.Run(new DeskWindow(dataDir));
            }
        }
    }

    /// <summary>
    /// The main window: the section buttons, the search and the status line on top, below them one
    /// StudioCard rebuilt for each view, or the broadcast page.
    /// </summary>
    internal sealed class DeskWindow : Form
    {
        // The engine pages its history by 20 rows.
        private const int HistoryPage = 20;
        /// <summary>
        /// Used to format odds, percentages and dates.
        /// </summary>
        private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");
        private readonly string dataDir;
        private readonly DeskTheme theme = new DeskTheme();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly DesktopAlerts alerts;
        private readonly LiveDataClient client;
        private readonly FlowLayoutPanel top = new FlowLayoutPanel();
        private readonly StudioSearch search;
        private readonly Label status = new Label();
        private readonly StudioScroll scroll;
        private readonly Panel broadcast = new Panel();
        private readonly List<StudioButton> sections = new List<StudioButton>();
        /// <summary>
        /// Shared by every row, button and caption the views create. They are disposed only in
        /// Dispose.
        /// </summary>
        private readonly Font main = new Font("Segoe UI", 10.5f, FontStyle.Bold), sub = new Font("Segoe UI", 9f), large = new Font("Segoe UI", 14f, FontStyle.Bold);
        /// <summary>
        /// refresh refetches the feed every 15 seconds. clicks polls the notification queue every
        /// second.
        /// </summary>
        private readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 15000 }, clicks = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Cancelled when the form closes, so pending requests stop and their errors no longer
        /// reach the status line.
        /// </summary>
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        /// <summary>
        /// The last snapshot. It is null until the cache or a fetch supplies one, so the builders
        /// check for null.
        /// </summary>
        private FeedSnapshot feed;
        /// <summary>
        /// The current card builder. Render calls it again for every rebuild.
        /// </summary>
        private Action<StudioCard> view;
        // live: the view is built from the feed, so each fetch rebuilds it. fresh: the first build of a view, which animates.
        private bool live, fresh, fetching;
        /// <summary>
        /// The date chosen in the archive picker, kept across rebuilds and reloads.
        /// </summary>
        private DateTime archiveDay = DateTime.Today;

        public DeskWindow(string directory)
        {
            dataDir = directory;
            Text = "TT Live";
            BackColor = Color.FromArgb(15, 20, 29);
            ForeColor = Color.FromArgb(224, 235, 253);
            Size = new Size(1080, 760);
            MinimumSize = new Size(720, 480);
            StartPosition = FormStartPosition.CenterScreen;
            tray.Icon = SystemIcons.Application;
            tray.Text = "TT Live";
            tray.Visible = true;
            // Double-clicking the tray icon brings the window forward.
            tray.DoubleClick += delegate { Activate(); };
            alerts = new DesktopAlerts(dataDir, tray);
            client = new LiveDataClient(dataDir);
            // Controls receive the Palette method rather than a theme value, so they read the
            // theme through it.
            search = new StudioSearch(Palette) { ForeColor = ForeColor };
            search.Input.ForeColor = ForeColor;
            scroll = new StudioScroll(Palette) { Dock = DockStyle.Fill };
            broadcast.Dock = DockStyle.Fill;
            broadcast.Visible = false;
            top.Dock = DockStyle.Top;
            top.AutoSize = true;
            top.Padding = new Padding(16, 14, 16, 4);
            // names and opens are parallel arrays: button i opens opens[i]. The fifth button is
            // 150 px wide and the others 118.
            string[] names = { "Матчи", "Прогнозы", "Тесты", "История", "Уведомления" };
            Action[] opens = { ShowMatches, ShowForecasts, ShowTests, ShowHistory, ShowAlerts };
            for (int i = 0; i < names.Length; i++)
            {
                // A for loop shares one variable across iterations, so each delegate needs its own
                // copy. Capturing i would give every button the value 5.
                int index = i;
                StudioButton button = Button(names[i], delegate { Select(index); opens[index](); }, i == 4 ? 150 : 118);
                sections.Add(button);
                top.Controls.Add(button);
            }
            top.Controls.Add(search);
            // The flow break places the status label on its own line under the buttons and search.
            top.SetFlowBreak(search, true);
            status.AutoSize = true;
            // A height of 0 leaves the height free, so long status text wraps at 1000 px.
            status.MaximumSize = new Size(1000, 0);
            status.Margin = new Padding(2, 4, 0, 6);
            status.ForeColor = Color.FromArgb(167, 185, 207);
            top.Controls.Add(status);
            // The fill controls come first, so the top row is docked before them.
            Controls.Add(scroll);
            Controls.Add(broadcast);
            Controls.Add(top);
            // Resizing refits the card items to the new width.
            scroll.SizeChanged += delegate { Fit(); };
            // Every keystroke rebuilds the current view. Row drops the rows that don't match.
            search.Input.TextChanged += delegate { Render(); };
            refresh.Tick += delegate { Fetch(); };
            // Each target taken from the queue opens the broadcast page.
            clicks.Tick += delegate { foreach (EventTarget target in WindowsEvents.Take(dataDir)) OpenBroadcast(target); };
            // Cancellation comes first, so pending loads see closing before the client and the
            // timers are disposed.
            FormClosed += delegate
            {
                closing.Cancel();
                refresh.Dispose(); clicks.Dispose();
                tray.Visible = false; tray.Dispose();
                alerts.Dispose(); client.Dispose();
            };
            // A cached snapshot lets the matches view show data before the first fetch completes.
            feed = client.LoadCached();
            if (feed != null) status.Text = feed.SourceWarning;
            // Highlights the first section, Матчи, to match the view opened next.
            Select(0);
            ShowMatches();
            // The first fetch and both timers start only once the window is shown.
            Shown += delegate { Fetch(); refresh.Start(); clicks.Start(); };
        }

        private DeskTheme Palette() { return theme; }

        /// <summary>
        /// Runs one load; its error's message goes to the status line and the view stays as it was.
        /// </summary>
        private async void Run(Func<Task> work)
        {
            try { await work(); }
            catch (Exception error) { if (!closing.IsCancellationRequested) status.Text = error.Message; }
        }

        private void Fetch()
        {
            // A timer tick that arrives while a fetch is still pending is skipped.
            if (fetching) return;
            fetching = true;
            Run(async delegate
            {
                // The finally clears the flag even when the fetch throws. Without it, no later
                // tick could fetch again.
                try
                {
                    // The feed is replaced only on success. On failure, Run shows the message and
                    // the previous snapshot stays.
                    feed = await client.FetchAsync(closing.Token);
                    status.Text = feed.SourceWarning;
                    // Only feed-built views rebuild. History, archive and match-detail views keep
                    // what they loaded.
                    if (live) Render();
                }
                finally { fetching = false; }
            });
        }

        /// <summary>
        /// Marks only the button at index as selected and clears the others.
        /// </summary>
        private void Select(int index)
        {
            for (int i = 0; i < sections.Count; i++) sections[i].Selected = i == index;
        }

        /// <summary>
        /// Installs a builder and switches from the broadcast page back to the scroll view,
        /// scrolled to the top.
        /// </summary>
        private void Show(Action<StudioCard> builder, bool fromFeed)
        {
            view = builder;
            live = fromFeed;
            fresh = true;
            // Disposing the broadcast controls releases any WebView2 page that was open.
            Clear(broadcast);
            broadcast.Visible = false;
            scroll.Visible = true;
            scroll.ScrollTo(0);
            Render();
        }

        private static void Clear(Control parent)
        {
            // Copied to an array first, because disposing a child removes it from Controls and
            // would change the collection while it is being read.
            foreach (Control old in parent.Controls.Cast<Control>().ToArray()) old.Dispose();
        }

        /// <summary>
        /// Every rebuild creates a new card instead of updating the old one, so controls never
        /// carry state between renders.
        /// </summary>
        private void Render()
        {
            if (view == null) return;
            StudioCard card = new StudioCard(theme)
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16, 14, 16, 14), ForeColor = ForeColor
            };
            // fresh is true only for the first build after Show. Boards and charts animate once;
            // rebuilds from search or fetch draw at full size.
            view(card);
            fresh = false;
            // The old card is disposed only after the new one is built, so a builder can still
            // read state from the screen.
            Clear(scroll.Body);
            scroll.Body.Controls.Add(card);
            Fit();
        }

        /// <summary>
        /// Stretches each item of the card to the scroll's width, then measures the scroll again.
        /// </summary>
        private void Fit()
        {
            if (scroll.Body.Controls.Count == 0) return;
            Control card = scroll.Body.Controls[0];
            // At least 300 px. With a scroll width of 800 and card padding of 16 + 16, width is
            // 753, and an item with no horizontal margin gets 753 px.
            int width = Math.Max(300, scroll.Width - 15 - card.Padding.Horizontal);
            // Only the card's direct children are resized. Controls nested in bars keep their own
            // widths.
            foreach (Control item in card.Controls) item.Width = width - item.Margin.Horizontal;
            card.PerformLayout();
            scroll.Reflow();
        }

        /// <summary>
        /// Section, tab, pager and filter buttons all share this font and forward Click to the
        /// given action.
        /// </summary>
        private StudioButton Button(string text, Action click, int width)
        {
            StudioButton button = new StudioButton(Palette, text, main, width) { ForeColor = ForeColor, TextAlign = ContentAlignment.MiddleCenter };
            button.Click += delegate { click(); };
            return button;
        }

        private static void Bar(StudioCard card, params Control[] items)
        {
            // WrapContents is false, so the items stay on one 46 px line even when they don't fit.
            FlowLayoutPanel bar = new FlowLayoutPanel { Height = 46, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
            bar.Controls.AddRange(items);
            card.Controls.Add(bar);
        }

        private void Caption(StudioCard card, string text, Font font = null)
        {
            font = font ?? sub;
            // Large captions get 10 px above them to separate sections. UseMnemonic false shows &
            // literally.
            card.Controls.Add(new Label { Text = text, Font = font, Height = font.Height + 8, AutoEllipsis = true, UseMnemonic = false, Margin = new Padding(2, font == large ? 10 : 2, 0, 2) });
        }

        /// <summary>
        /// Adds a row unless the search text is in neither its title nor its caption.
        /// </summary>
        private void Row(StudioCard card, string title, string caption, string badge, Action click)
        {
            // Only rows are filtered; captions, bars and charts always show. An empty or blank
            // filter keeps every row.
            string filter = search.Input.Text.Trim();
            // The match is case-insensitive under the current culture. For example, the filter
            // "лига" matches the caption "Лига Про".
            if (filter.Length > 0 && (title + " " + caption).IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) < 0) return;
            DeskRow row = new DeskRow(theme, title, caption, badge, main, sub) { Margin = new Padding(0, 0, 0, 6) };
            // Rows given no action don't respond to clicks.
            if (click != null) row.Click += delegate { click(); };
            card.Controls.Add(row);
        }

        /// <summary>
        /// Empty and null parts are skipped. Join("A", "", "3:1") gives "A · 3:1".
        /// </summary>
        private static string Join(params string[] parts) { return string.Join(" · ", parts.Where(part => !string.IsNullOrEmpty(part))); }

        /// <summary>
        /// Formats with a comma decimal separator: 1.85 gives "1,85" and 1.875 gives "1,875". Null
        /// gives "", which Join then drops.
        /// </summary>
        private static string Odds(double? odds) { return odds.HasValue ? odds.Value.ToString("0.00#", Russian) : ""; }

        private void MatchLine(StudioCard card, MatchRow match)
        {
            // The feed's status codes map to short Russian badges. Any other status shows a dash.
            string badge = match.Status == "live" ? "в игре" : match.Status == "upcoming" ? "скоро" : match.Status == "done" ? "итог" : "—";
            Row(card, match.Title, Join(match.League, match.Score, match.Periods), badge, delegate { OpenMatch(match); });
        }

        /// <summary>
        /// Produces one row per leg, not per forecast. Each row's badge comes from the whole
        /// forecast.
        /// </summary>
        private void ForecastLines(StudioCard card, IEnumerable<ForecastRow> forecasts)
        {
            foreach (ForecastRow forecast in forecasts)
                for (int i = 0; i < forecast.Legs.Count; i++)
                {
                    ForecastLeg leg = forecast.Legs[i];
                    // When From returns null, the row has no click action. Otherwise the target
                    // carries the forecast's display id.
                    EventTarget target = EventTarget.From(forecast, i);
                    if (target != null) target.ForecastId = forecast.DisplayId;
                    Row(card, Join(forecast.Strategy, leg.Match), Join(leg.Label, Odds(leg.Odds), leg.State),
                        forecast.Waiting || string.IsNullOrEmpty(forecast.Outcome) ? "ждёт" : forecast.Outcome,
                        target == null ? (Action)null : delegate { OpenBroadcast(target); });
                }
        }

        private void StrategyCounts(StudioCard card, IEnumerable<StrategyRow> strategies)
        {
            foreach (StrategyRow strategy in strategies)
                Caption(card, strategy.Name + ": выиграно " + strategy.TodayWins + " · проиграно " + strategy.TodayLosses + " · ждут " + strategy.TodayWaiting + " · пропущено " + strategy.TodaySkipped + " · всего " + strategy.TodayTotal);
        }

        private void ShowMatches()
        {
            Show(delegate (StudioCard card)
            {
                // The board shows the first live match, or an empty board when there is none.
                MatchRow current = feed == null ? null : feed.Matches.FirstOrDefault(match => match.Status == "live");
                ArenaBoard board = new ArenaBoard(theme, null, current, fresh) { Margin = new Padding(0, 0, 0, 10) };
                // The board opens match details only when a live match is shown.
                if (current != null) board.Click += delegate { OpenMatch(current); };
                card.Controls.Add(board);
                Caption(card, "Матчи", large);
                if (feed == null || feed.Matches.Count == 0) Caption(card, "Матчей пока нет.");
                else foreach (MatchRow match in feed.Matches) MatchLine(card, match);
            }, true);
        }

        private void ShowForecasts()
        {
            Show(delegate (StudioCard card)
            {
                ForecastDay day = feed == null ? null : feed.ForecastDay;
                // A null ForecastDay gives the "no forecasts" heading, and its rows and counts are
                // skipped.
                Caption(card, day == null ? "Прогнозов на сегодня нет" : "Прогнозы на " + day.Day, large);
                if (day != null)
                {
                    ForecastLines(card, day.Published);
                    StrategyCounts(card, day.Strategies);
                }
                Caption(card, "Матчи с трансляциями", large);
                // The broadcast list stays empty while there is no feed.
                if (feed != null) foreach (MatchRow match in feed.ForecastBroadcasts) MatchLine(card, match);
            }, true);
        }

        private void ShowTests()
        {
            Show(delegate (StudioCard card)
            {
                // Without a feed the tests view shows only the notice.
                if (feed == null) { Caption(card, "Данных тестов пока нет.", large); return; }
                Caption(card, Join("Тесты", feed.Day), large);
                // DateTimeOffset.MinValue means no update time, shown as a dash. Otherwise the
                // local time is shown as dd.MM.yyyy HH:mm.
                Caption(card, "Обновлено: " + (feed.TestsUpdated == DateTimeOffset.MinValue ? "—" : feed.TestsUpdated.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Russian)));
                Caption(card, "Активные тесты и последние результаты", main);
                ForecastLines(card, feed.Forecasts);
                Caption(card, "Стратегии", large);
                foreach (StrategyRow strategy in feed.Strategies)
                {
                    Caption(card, Join(strategy.Name, strategy.Range), main);
                    card.Controls.Add(new StrategyBar(theme, strategy.Wins, strategy.Losses));
                    Caption(card, "выиграно " + strategy.Wins + " · проиграно " + strategy.Losses + " · пропущено " + strategy.Skipped
                        + " · сразу " + strategy.First + " · догон " + strategy.Retry1 + "/" + strategy.Retry2 + " · прогресс " + strategy.Progress);
                    // A negative RecentRate means there is no rate and shows a dash. A rate of 0.6
                    // shows as 60%.
                    Caption(card, "сегодня: выиграно " + strategy.TodayWins + " · проиграно " + strategy.TodayLosses + " · ждут " + strategy.TodayWaiting
                        + " · недавно " + (strategy.RecentRate < 0 ? "—" : strategy.RecentRate.ToString("0%", Russian))
                        + (strategy.Open ? " · открыта" : "") + (strategy.Qualified ? " · квалифицирована" : ""));
                }
                // Keys in yyyy-MM-dd form sort chronologically as ordinal text. Keys that fail to
                // parse are dropped.
                var days = feed.ChartHistory.OrderBy(item => item.Key, StringComparer.Ordinal).Select(item =>
                {
                    DateTime date;
                    return DateTime.TryParseExact(item.Key, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? Tuple.Create(date, item.Value) : null;
                }).Where(item => item != null).ToArray();
                // The chart is added only with at least one parsed day, because ResultsChart
                // divides by the day count and takes a maximum over its rows.
                if (days.Length > 0)
                {
                    Caption(card, "Результаты по дням", large);
                    card.Controls.Add(new ResultsChart(theme, days.Select(item => item.Item1).ToArray(), days.Select(item => item.Item2).ToArray(), sub, fresh));
                }
                Caption(card, "Пробный день", large);
                ForecastLines(card, feed.TrialForecasts);
                foreach (StrategyRow strategy in feed.TrialStrategies)
                    Caption(card, strategy.Name + ": выиграно " + strategy.TodayWins + " · проиграно " + strategy.TodayLosses + " · ждут " + strategy.TodayWaiting
                        + " · всего " + strategy.TodayTotal + " · отбор " + strategy.RecentWins + "/" + strategy.RecentPlayed + (strategy.Qualified ? " · квалифицирована" : ""));
            }, true);
        }

        /// <summary>
        /// History opens on the first page of matches.
        /// </summary>
        private void ShowHistory() { OpenMatchHistory(1); }

        private void HistoryTabs(StudioCard card, int selected)
        {
            // The tab indexes 0, 1 and 2 passed to this method select Матчи, Прогнозы and Архив
            // дня.
            StudioButton[] tabs = { Button("Матчи", delegate { OpenMatchHistory(1); }, 118), Button("Прогнозы", delegate { OpenForecastHistory(1, null); }, 118), Button("Архив дня", ShowArchive, 130) };
            tabs[selected].Selected = true;
            Bar(card, tabs);
        }

        private void Pager(StudioCard card, int page, int total, Action<int> open)
        {
            Caption(card, "Страница " + page + " · всего " + total);
            StudioButton previous = Button("Назад", delegate { open(page - 1); }, 110), next = Button("Далее", delegate { open(page + 1); }, 110);
            previous.Enabled = page > 1;
            // With 45 rows in total, page 2 enables Далее (40 < 45) and page 3 disables it (60 ≥
            // 45).
            next.Enabled = page * HistoryPage < total;
            Bar(card, previous, next);
        }

        private void OpenMatchHistory(int page)
        {
            // The page loads before Show, so on failure the current view stays and only the status
            // line changes.
            Run(async delegate
            {
                MatchHistory history = await client.ReadMatchHistoryAsync(page, closing.Token);
                Show(delegate (StudioCard card)
                {
                    HistoryTabs(card, 0);
                    foreach (MatchRow match in history.Rows) MatchLine(card, match);
                    Pager(card, page, history.Total, OpenMatchHistory);
                }, false);
            });
        }

        private void OpenForecastHistory(int page, string strategy)
        {
            Run(async delegate
            {
                ForecastHistory history = await client.ReadHistoryAsync(page, strategy, closing.Token);
                Show(delegate (StudioCard card)
                {
                    HistoryTabs(card, 1);
                    // Все is selected when there is no strategy filter. Strategy buttons come from
                    // the current feed, so without a feed only Все appears.
                    List<StudioButton> filters = new List<StudioButton> { Button("Все", delegate { OpenForecastHistory(1, null); }, 90) };
                    filters[0].Selected = strategy == null;
                    if (feed != null) foreach (StrategyRow row in feed.Strategies)
                    {
                        string name = row.Name;
                        StudioButton filter = Button(name, delegate { OpenForecastHistory(1, name); }, 130);
                        filter.Selected = name == strategy;
                        filters.Add(filter);
                    }
                    Bar(card, filters.ToArray());
                    ForecastLines(card, history.Rows);
                    // Paging keeps the chosen strategy.
                    Pager(card, page, history.Total, next => OpenForecastHistory(next, strategy));
                }, false);
            });
        }

        /// <summary>
        /// The picker alone is shown. Nothing loads until Показать is pressed.
        /// </summary>
        private void ShowArchive() { Show(ArchivePicker, false); }

        private void ArchivePicker(StudioCard card)
        {
            HistoryTabs(card, 2);
            DateTimePicker picker = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = archiveDay, Width = 150, Margin = new Padding(0, 6, 10, 0) };
            // The date is saved before loading, so the picker in the result view shows the same
            // day.
            Bar(card, picker, Button("Показать", delegate { archiveDay = picker.Value.Date; OpenArchive(); }, 130));
        }

        private void OpenArchive()
        {
            Run(async delegate
            {
                ForecastDay day = await client.ReadForecastDayAsync(archiveDay, closing.Token);
                Show(delegate (StudioCard card)
                {
                    // The result view repeats the picker, so another day can be chosen from it.
                    ArchivePicker(card);
                    Caption(card, "Прогнозы за " + day.Day, large);
                    ForecastLines(card, day.Published);
                    Caption(card, "Тесты за день", main);
                    ForecastLines(card, day.TestHistory);
                    StrategyCounts(card, day.Strategies);
                }, false);
            });
        }

        private void ShowAlerts()
        {
            Show(delegate (StudioCard card)
            {
                Caption(card, "Уведомления", large);
                // Each toggle starts at the setting's value at build time and writes the new value
                // back on every change.
                Toggle(card, "Уведомления", alerts.Enabled, value => alerts.Enabled = value);
                Toggle(card, "Тесты", alerts.Tests, value => alerts.Tests = value);
                Toggle(card, "Анализ", alerts.Analysis, value => alerts.Analysis = value);
                Toggle(card, "Новые прогнозы", alerts.NewForecasts, value => alerts.NewForecasts = value);
                Toggle(card, "Результаты", alerts.Results, value => alerts.Results = value);
                Toggle(card, "Звук", alerts.Sound, value => alerts.Sound = value);
                // The Проверить button calls alerts.Test.
                Bar(card, Button("Проверить", alerts.Test, 140));
            }, false);
        }

        private void Toggle(StudioCard card, string text, bool value, Action<bool> set)
        {
            StudioToggle toggle = new StudioToggle(Palette, value) { Text = text, Font = main, ForeColor = ForeColor };
            toggle.CheckedChanged += delegate { set(toggle.Checked); };
            card.Controls.Add(toggle);
        }

        private void OpenMatch(MatchRow match)
        {
            // The current builder and its live flag are kept, so Назад restores the same view and
            // its refresh behavior.
            Action<StudioCard> previous = view;
            bool wasLive = live;
            Run(async delegate
            {
                MatchDetails details = await client.ReadMatchDetailsAsync(match.Id, closing.Token);
                Show(delegate (StudioCard card)
                {
                    Bar(card, Button("Назад", delegate { Show(previous, wasLive); }, 110),
                        Button("Открыть трансляцию", delegate { OpenBroadcast(new EventTarget { MatchId = match.Id, Match = match.Title, League = match.League }); }, 210));
                    Caption(card, match.Title, large);
                    Caption(card, match.League, main);
                    // A null result is shown as a notice instead of the score and markets.
                    if (details == null) Caption(card, "Нет данных матча.");
                    else
                    {
                        Caption(card, "Счёт: " + Join(details.Score, details.Done ? "завершён" : ""), main);
                        Caption(card, Join("Партии: " + details.Periods, details.Phase));
                        foreach (string line in details.Statistics) Caption(card, line);
                        foreach (MatchMarket market in details.Markets)
                        {
                            Caption(card, market.Name, main);
                            foreach (string option in market.Options) Caption(card, option);
                        }
                    }
                    string link;
                    // The saved link is looked up in the feed by match id. Without a feed or an
                    // entry it shows "не сохранена".
                    Caption(card, "Трансляция: " + (feed != null && feed.Streams.TryGetValue(match.Id, out link) ? link : "не сохранена"), main);
                    TextBox input = new TextBox { Width = 420, Margin = new Padding(0, 8, 10, 0), BackColor = theme.Raised, ForeColor = ForeColor };
                    // After saving, the whole feed is refetched and this builder reruns. The
                    // details stay as first loaded, but the link caption comes from the new feed.
                    Bar(card, input, Button("Сохранить трансляцию", delegate
                    {
                        Run(async delegate
                        {
                            await client.SaveStreamAsync(match.Id, input.Text.Trim(), closing.Token);
                            feed = await client.FetchAsync(closing.Token);
                            status.Text = feed.SourceWarning;
                            Render();
                        });
                    }, 230));
                }, false);
            });
        }

        /// <summary>
        /// Shows the engine's broadcast page for the target; the engine's token goes with each of its requests.
        /// </summary>
        private void OpenBroadcast(EventTarget target)
        {
            Action<StudioCard> previous = view;
            bool wasLive = live;
            Run(async delegate
            {
                Uri address = await client.LocalAddressAsync(closing.Token);
                Clear(broadcast);
                // The header describes only the first leg of the snapshot.
                ForecastRow row = target.Snapshot();
                ForecastLeg leg = row.Legs[0];
                Panel header = new Panel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(16, 4, 16, 4) };
                StudioButton back = Button("Назад", delegate { Show(previous, wasLive); }, 110);
                back.Dock = DockStyle.Left;
                DeskRow title = new DeskRow(theme, Join(row.Strategy, leg.Match), Join(leg.League, leg.Label, Odds(leg.Odds)), row.Outcome ?? "", main, sub) { Dock = DockStyle.Fill };
                // The title is added before the Назад button, so the button docks left first and
                // the title fills the rest.
                header.Controls.Add(title);
                header.Controls.Add(back);
                WebView2 page = new WebView2 { Dock = DockStyle.Fill };
                // The same docking order applies here: the page fills whatever the 64 px header
                // leaves.
                broadcast.Controls.Add(page);
                broadcast.Controls.Add(header);
                // The panel is shown before WebView2 finishes starting, so the header appears
                // while the page loads.
                scroll.Visible = false;
                broadcast.Visible = true;
                // CoreWebView2 is null until this call completes, so the filter and handler can
                // only be attached after it.
                await page.EnsureCoreWebView2Async();
                // The filter matches every address under the engine root, so only those requests
                // raise WebResourceRequested.
                page.CoreWebView2.AddWebResourceRequestedFilter(address.AbsoluteUri + "*", CoreWebView2WebResourceContext.All);
                page.CoreWebView2.WebResourceRequested += delegate (object sender, CoreWebView2WebResourceRequestedEventArgs e)
                { e.Request.Headers.SetHeader("Authorization", "Bearer " + client.LocalToken); };
                // The target's page path is resolved against the engine address.
                page.CoreWebView2.Navigate(new Uri(address, target.Page()).AbsoluteUri);
            });
        }

        protected override void Dispose(bool disposing)
        {
            // Fonts and the cancellation source are released here. The timers, tray icon, alerts
            // and client are released in FormClosed.
            if (disposing) { main.Dispose(); sub.Dispose(); large.Dispose(); closing.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
