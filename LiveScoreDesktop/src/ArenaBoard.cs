/*
 * Owner-drawn WinForms controls: a large card showing one live match or an empty state, a
 * clickable list row with a hover fade, and a thin win/loss bar. Each class paints itself in
 * OnPaint using the shared DeskPaint helpers and a DeskTheme passed in at construction. The card
 * and the row each run a short animation from a 16 ms Timer, which moves a counter toward its end
 * value and invalidates until it gets there. When Windows menu animation is turned off, that
 * counter jumps straight to its end value.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LiveScoreDesktop {
/// <summary>
/// Headline card for one match. With a null match it shows an empty-state message, keeps the
/// default cursor and is left out of tab order.
/// </summary>
internal sealed class ArenaBoard : Button {
	readonly DeskTheme colors;
	readonly Image image;
	readonly MatchRow match;
	readonly Timer motion = new Timer { Interval = 16 };
	readonly Font large = new Font("Bahnschrift", 49, FontStyle.Bold);
	readonly Font small = new Font("Segoe UI", 10, FontStyle.Bold);
	readonly Font player = new Font("Segoe UI", 17, FontStyle.Bold);
	/// <summary>
	/// Milliseconds into the score entrance; 320 or more means the score is drawn in its final
	/// place and color.
	/// </summary>
	int elapsed;
	public ArenaBoard(DeskTheme theme, Image arena, MatchRow game, bool animate) {
		colors = theme;
		image = arena;
		match = game;
		Height = 258;
		FlatStyle = FlatStyle.Flat;
		FlatAppearance.BorderSize = 0;
		Cursor = game == null ? Cursors.Default : Cursors.Hand;
		AccessibleName = game == null ? "Текущих матчей нет" : game.Title + " · " + game.Score;
		TabStop = game != null;
		DoubleBuffered = true;
		// Starting at 320 skips the entrance, so the card appears finished when animation is not
		// requested or is disabled system-wide.
		elapsed = animate && SystemInformation.IsMenuAnimationEnabled ? 0 : 320;
		motion.Tick += delegate {
			elapsed += motion.Interval;
			// The tick that reaches 320 stops the timer but still invalidates, so the final frame
			// is painted; at 16 ms per tick that takes 20 ticks.
			if (elapsed >= 320) motion.Stop();
			Invalidate();
		};
		VisibleChanged += delegate {
			// Starting the timer only when visible keeps the entrance from running while the card
			// is hidden.
			if (Visible && elapsed < 320) motion.Start(); else motion.Stop();
		};
	}
	protected override void OnPaint(PaintEventArgs e) {
		Graphics graphics = e.Graphics;
		// Filling with the parent's color first makes the corners outside the rounded outline
		// blend with the container.
		graphics.Clear(Parent == null ? colors.Surface : Parent.BackColor);
		if (Width < 80 || Height < 70) return;
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		using (GraphicsPath shape = DeskPaint.Shape(new Rectangle(1, 1, Width - 3, Height - 3), 14)) {
			// Save and Restore bracket the clip, so the image and shade stay inside the rounded
			// outline while the border drawn afterward is not clipped.
			GraphicsState state = graphics.Save();
			graphics.SetClip(shape);
			graphics.Clear(colors.Surface);
			if (image != null) {
				// The larger ratio covers the whole card and crops the overflow. For example, a
				// 1000×500 image on a 400×258 card gives scale max(0.4, 0.516) = 0.516, is drawn
				// at 516×258, and starts at x = -58.
				float scale = Math.Max(Width / (float)image.Width, Height / (float)image.Height);
				float scaledWidth = image.Width * scale;
				float scaledHeight = image.Height * scale;
				// Vertical overflow is shifted up by 38%, so 38% is cropped at the top and 62% at
				// the bottom.
				graphics.DrawImage(image, (Width - scaledWidth) / 2, (Height - scaledHeight) * 0.38f, scaledWidth, scaledHeight);
			}
			// Angle 0 runs the gradient left to right, from nearly opaque to about a third alpha,
			// so the text side stays readable while the image shows on the right.
			using (LinearGradientBrush shade = new LinearGradientBrush(ClientRectangle, Color.FromArgb(253, colors.Surface), Color.FromArgb(82, colors.Surface), 0f))
				graphics.FillRectangle(shade, ClientRectangle);
			graphics.Restore(state);
			using (Pen line = new Pen(Focused ? colors.Accent : colors.Edge))
				graphics.DrawPath(line, shape);
		}
		using (SolidBrush pulse = new SolidBrush(colors.Accent)) graphics.FillEllipse(pulse, 22, 24, 8, 8);
		int width = Width - 42;
		DeskPaint.Text(graphics, match == null ? "НАСТОЛЬНЫЙ ТЕННИС" : "В ИГРЕ   /   " + match.League, small, new Rectangle(39, 16, width - 20, 24), colors.Accent);
		if (match == null) {
			DeskPaint.Text(graphics, "Сейчас нет матчей в игре", player, new Rectangle(22, 90, width, 45), Color.White);
			return;
		}
		// The title is split on the first " — " only. A title without it fills just the first
		// line, and a null title gives an empty first line.
		string[] sides = (match.Title ?? "").Split(new[] { " — " }, 2, StringSplitOptions.None);
		DeskPaint.Text(graphics, sides[0], player, new Rectangle(22, 54, width, 35), Color.White);
		if (sides.Length > 1) DeskPaint.Text(graphics, sides[1], player, new Rectangle(22, 86, width, 36), Color.White);
		double progress = Math.Min(1, elapsed / 320.0);
		// Quadratic ease-out: the score starts 12 px low and settles. At 160 ms, progress 0.5
		// gives 12 × 0.25 = 3 px.
		int rise = (int)(12 * Math.Pow(1 - progress, 2));
		// Each channel moves linearly from white at progress 0 to Accent at progress 1.
		Color color = Color.FromArgb(
			(int)(255 + (colors.Accent.R - 255) * progress),
			(int)(255 + (colors.Accent.G - 255) * progress),
			(int)(255 + (colors.Accent.B - 255) * progress));
		DeskPaint.Text(graphics, match.Score, large, new Rectangle(20, 117 + rise, width, 80), color);
		DeskPaint.Text(graphics, match.Periods, small, new Rectangle(23, 200, width, 22), Color.FromArgb(224, 235, 253));
		DeskPaint.Text(graphics, "Открыть карточку матча  ›", small, new Rectangle(23, 226, width, 22), colors.Accent);
	}
	protected override void Dispose(bool disposing) {
		if (disposing) {
			// The image and theme came from the caller and are not disposed here.
			motion.Dispose(); large.Dispose(); small.Dispose(); player.Dispose();
		}
		base.Dispose(disposing);
	}
}
/// <summary>
/// List row with a title, a caption and a right-aligned badge; its background fades in over eight
/// hover steps.
/// </summary>
internal sealed class DeskRow : Button {
	readonly DeskTheme colors;
	readonly string detail;
	readonly string badge;
	readonly Timer animation = new Timer { Interval = 16 };
	readonly Font secondary;
	/// <summary>
	/// Hover level from 0 to 8. Each step adds 18 to the background alpha, from 104 idle to 248
	/// fully hovered; Selected forces 255.
	/// </summary>
	int brightness;
	bool hovered;
	public bool Selected { get; set; }
	public DeskRow(DeskTheme theme, string title, string caption, string badge, Font main, Font sub) {
		colors = theme; Text = title; detail = caption; this.badge = badge; Font = main; secondary = sub;
		AccessibleName = title + " · " + caption;
		FlatStyle = FlatStyle.Flat; Height = 57; Cursor = Cursors.Hand; DoubleBuffered = true;
		animation.Tick += delegate {
			// The level is clamped to 0..8 and moves one step toward the hover state per tick, so
			// leaving mid-fade reverses from the current level.
			brightness = Math.Max(0, Math.Min(8, brightness + (hovered ? 1 : -1)));
			if (brightness == 0 || brightness == 8) animation.Stop();
			Invalidate();
		};
	}
	protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); SetHover(true); }
	protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); SetHover(false); }
	void SetHover(bool value) {
		hovered = value;
		// Without menu animation the level jumps to its end and repaints once.
		if (SystemInformation.IsMenuAnimationEnabled) animation.Start(); else { brightness = value ? 8 : 0; Invalidate(); }
	}
	protected override void OnPaint(PaintEventArgs e) {
		Graphics graphics = e.Graphics;
		graphics.Clear(Parent == null ? colors.Surface : Parent.BackColor);
		if (Width < 28 || Height < 24) return;
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		using (GraphicsPath shape = DeskPaint.Shape(new Rectangle(0, 1, Width - 1, Height - 3), 8))
		using (SolidBrush fill = new SolidBrush(Color.FromArgb(Selected ? 255 : 104 + 18 * brightness, colors.Raised)))
			graphics.FillPath(fill, shape);
		// 68 px is reserved on the right for a badge, or 18 px when the badge is null or empty;
		// the chevron is drawn only for a null badge.
		int right = string.IsNullOrEmpty(badge) ? 18 : 68;
		DeskPaint.Text(graphics, Text, Font, new Rectangle(11, 8, Width - 14 - right, 20), Color.FromArgb(239, 245, 253));
		DeskPaint.Text(graphics, detail, secondary, new Rectangle(11, 30, Width - 14 - right, 17), Color.FromArgb(167, 185, 207));
		// Right-aligned in the reserved strip; the 🚫 badge is tinted red and any other badge uses
		// Accent.
		DeskPaint.Text(graphics, badge ?? "›", secondary, new Rectangle(Width - right - 4, 0, right - 6, Height),
			badge == "🚫" ? Color.FromArgb(255, 145, 148) : colors.Accent, TextFormatFlags.Right);
		if (Focused || Selected) using (GraphicsPath focus = DeskPaint.Shape(new Rectangle(0, 1, Width - 2, Height - 3), 8))
		using (Pen line = new Pen(colors.Accent)) graphics.DrawPath(line, focus);
	}
	protected override void Dispose(bool disposing) { if (disposing) animation.Dispose(); base.Dispose(disposing); }
}
/// <summary>
/// Thin bar split in proportion between wins (Accent) and losses (ResultsChart.Lost) over a Raised
/// track.
/// </summary>
internal sealed class StrategyBar : Control {
	readonly DeskTheme theme;
	readonly int wins;
	readonly int losses;
	public StrategyBar(DeskTheme colors, int successes, int misses) {
		theme = colors; wins = successes; losses = misses;
		Height = 9; TabStop = false; Margin = new Padding(0, 4, 0, 7); DoubleBuffered = true;
	}
	protected override void OnPaint(PaintEventArgs e) {
		if (Width < 9 || Height < 7) return;
		Graphics graphics = e.Graphics;
		graphics.Clear(theme.Surface);
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		using (GraphicsPath track = DeskPaint.Shape(new Rectangle(0, 2, Width - 1, 5), 2))
		using (SolidBrush back = new SolidBrush(theme.Raised))
		using (SolidBrush green = new SolidBrush(theme.Accent))
		using (SolidBrush red = new SolidBrush(ResultsChart.Lost)) {
			graphics.FillPath(back, track);
			int total = wins + losses;
			// With no results only the empty track is shown, which also avoids dividing by zero.
			if (total == 0) return;
			// For example, width 201 with 3 wins and 1 loss gives split = round(200 × 3 / 4) =
			// 150: green covers 150 px and red the remaining 50.
			int split = (int)Math.Round((Width - 1.0) * wins / total);
			// Clipping to the rounded track gives the two plain rectangles rounded ends.
			graphics.SetClip(track);
			graphics.FillRectangle(green, 0, 2, split, 5);
			graphics.FillRectangle(red, split, 2, Width - 1 - split, 5);
			graphics.ResetClip();
		}
	}
}
}
