/*
 * Themed WinForms building blocks: a push button with a hover fade and a selected state, an
 * animated on/off toggle, a search field framed around a borderless TextBox, and a scroll
 * container with its own thin rail and eased scrolling. Each control takes a Func<DeskTheme> and
 * calls it at paint time, so a theme change shows on the next repaint. Hover and toggle motion
 * step an integer between 0 and 8 on a 16 ms timer, or jump there when system menu animation is
 * off. StudioScroll moves an inner Body panel inside a viewport by setting its Top, and handles
 * input through an application-wide message filter that it removes on dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LiveScoreDesktop {
internal sealed class StudioButton : Button {
	readonly Func<DeskTheme> palette;
	readonly Timer timer = new Timer { Interval = 16 };
	/// <summary>
	/// amount is the current hover level and target the level it is heading to; each tick moves
	/// amount one step, so a full fade takes eight ticks.
	/// </summary>
	int amount;
	int target;
	bool selected;
	/// <summary>
	/// The setter repaints right away, because selection changes the fill, the border and the text
	/// color.
	/// </summary>
	public bool Selected { get { return selected; } set { selected = value; Invalidate(); } }
	public StudioButton(Func<DeskTheme> colors, string text, Font font, int width) {
		palette = colors; Text = text; Font = font; Width = width; Height = 38;
		Cursor = Cursors.Hand; FlatStyle = FlatStyle.Flat; DoubleBuffered = true;
		Margin = new Padding(0, 0, 7, 6);
		timer.Tick += delegate { amount += Math.Sign(target - amount); Invalidate(); if (amount == target) timer.Stop(); };
	}
	void Hover(int value) {
		target = value;
		// Already at the level, so no idle timer is started.
		if (amount == target) return;
		if (SystemInformation.IsMenuAnimationEnabled) timer.Start();
		else { amount = target; Invalidate(); }
	}
	protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Hover(8); }
	protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Hover(0); }
	protected override void OnPaint(PaintEventArgs e) {
		if (Width < 20 || Height < 20) return;
		DeskTheme current = palette();
		Graphics graphics = e.Graphics;
		graphics.Clear(Parent == null ? current.Surface : Parent.BackColor);
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		using (GraphicsPath shape = DeskPaint.Shape(new Rectangle(1, 1, Width - 3, Height - 3), 9))
		using (SolidBrush fill = new SolidBrush(Color.FromArgb(Selected ? 255 : 80 + amount * 17, current.Raised)))
		using (Pen line = new Pen(Focused || Selected ? current.Accent : current.Edge)) {
			graphics.FillPath(fill, shape);
			graphics.DrawPath(line, shape);
		}
		// Text is inset 11 px on each side and centered only when TextAlign is MiddleCenter.
		DeskPaint.Text(graphics, Text, Font, new Rectangle(11, 0, Width - 22, Height), Selected ? current.Accent : ForeColor,
			TextAlign == ContentAlignment.MiddleCenter ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Default);
	}
	protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
}
internal sealed class StudioToggle : CheckBox {
	readonly Func<DeskTheme> palette;
	readonly Timer timer = new Timer { Interval = 16 };
	/// <summary>
	/// Knob position from 0 (off) to 8 (on).
	/// </summary>
	int position;
	public StudioToggle(Func<DeskTheme> colors, bool initial) {
		// Checked is assigned before the CheckedChanged handler is attached, so the starting state
		// is drawn without animation.
		palette = colors; position = initial ? 8 : 0; Checked = initial;
		Cursor = Cursors.Hand; DoubleBuffered = true; Height = 44; Margin = new Padding(0, 1, 0, 5);
		timer.Tick += delegate {
			// Checked is read on every tick, so toggling mid-motion reverses from the current
			// position.
			int next = Checked ? 8 : 0;
			position += Math.Sign(next - position);
			Invalidate();
			if (position == next) timer.Stop();
		};
		CheckedChanged += delegate {
			if (SystemInformation.IsMenuAnimationEnabled) timer.Start(); else { position = Checked ? 8 : 0; Invalidate(); }
		};
	}
	protected override void OnPaint(PaintEventArgs e) {
		if (Width < 75) return;
		DeskTheme current = palette();
		Graphics graphics = e.Graphics;
		graphics.Clear(Parent == null ? current.Surface : Parent.BackColor);
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		using (GraphicsPath shape = DeskPaint.Shape(new Rectangle(0, 1, Width - 2, Height - 3), 8))
		using (SolidBrush fill = new SolidBrush(current.Raised))
		using (Pen line = new Pen(Focused ? current.Accent : current.Edge)) {
			graphics.FillPath(fill, shape); graphics.DrawPath(line, shape);
		}
		int left = Width - 59;
		using (GraphicsPath track = DeskPaint.Shape(new Rectangle(left, 11, 44, 22), 11))
		using (SolidBrush active = new SolidBrush(Checked ? current.Accent : current.Edge))
		using (SolidBrush knob = new SolidBrush(Checked ? current.Surface : ForeColor)) {
			graphics.FillPath(active, track);
			// The knob travels 18 px across the 44 px track, from left + 4 at position 0 to left +
			// 22 at position 8.
			graphics.FillEllipse(knob, left + 4 + (int)(18 * position / 8.0), 14, 16, 16);
		}
		// A width of Width - 84 keeps the label clear of the switch on the right.
		DeskPaint.Text(graphics, Text, Font, new Rectangle(13, 0, Width - 84, Height), ForeColor);
	}
	protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
}
internal sealed class StudioSearch : Panel {
	readonly Func<DeskTheme> palette;
	/// <summary>
	/// Public so callers can read the text and handle its events directly.
	/// </summary>
	public readonly TextBox Input = new TextBox { BorderStyle = BorderStyle.None, AccessibleName = "Поиск" };
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr parameter, string value);
	public StudioSearch(Func<DeskTheme> colors) {
		palette = colors; Width = 232; Height = 38; Margin = new Padding(0, 0, 10, 0); DoubleBuffered = true;
		Input.GotFocus += delegate { Invalidate(); };
		Input.LostFocus += delegate { Invalidate(); };
		// Sent each time Input's handle is created, because a message sent to one window handle
		// does not carry over to a recreated handle.
		Input.HandleCreated += delegate { SendMessage(Input.Handle, 5377, IntPtr.Zero, "Поиск"); };
		// Clicks on the frame or icon pass focus to the text box.
		Controls.Add(Input); Click += delegate { Input.Focus(); };
	}
	protected override void OnLayout(LayoutEventArgs e) {
		base.OnLayout(e);
		// The box starts 33 px from the left, past the drawn glass icon, and is vertically
		// centered at its preferred height.
		Input.SetBounds(33, (Height - Input.PreferredHeight) / 2, Math.Max(0, Width - 46), Input.PreferredHeight);
	}
	protected override void OnPaint(PaintEventArgs e) {
		if (Width < 30 || Height < 20) return;
		DeskTheme current = palette();
		// The box background is set here, so it follows the current theme whenever the frame
		// repaints.
		Input.BackColor = current.Surface;
		Graphics graphics = e.Graphics;
		graphics.SmoothingMode = SmoothingMode.AntiAlias;
		using (GraphicsPath shape = DeskPaint.Shape(new Rectangle(1, 1, Width - 3, Height - 3), 9))
		using (SolidBrush fill = new SolidBrush(current.Surface))
		using (Pen line = new Pen(Input.Focused ? current.Accent : current.Edge))
		using (Pen glass = new Pen(ForeColor, 1.7f)) {
			graphics.FillPath(fill, shape); graphics.DrawPath(line, shape);
			// The circle and handle are placed relative to the vertical center, so the icon stays
			// centered at any height.
			graphics.DrawEllipse(glass, 12, Height / 2 - 6, 9, 9);
			graphics.DrawLine(glass, 19, Height / 2 + 2, 23, Height / 2 + 6);
		}
	}
}
/// <summary>
/// Scroll container: callers put content in Body, and Reflow measures it and sizes the viewport and
/// rail.
/// </summary>
internal sealed class StudioScroll : Panel, IMessageFilter {
	sealed class ScrollRail : Control {
		readonly StudioScroll owner;
		int anchor;
		public ScrollRail(StudioScroll scroll) { owner = scroll; DoubleBuffered = true; Cursor = Cursors.Hand; }
		Rectangle Thumb {
			get {
				// For example, with Height 200 and limit 600, content is 800 and the thumb is
				// max(24, 40000 / 800) = 50 tall. At offset 300, top is 150 × 300 / 600 = 75.
				int content = owner.limit + Height;
				int height = content > 0 ? Math.Max(24, Height * Height / content) : Height;
				int free = Math.Max(0, Height - height);
				int top = owner.limit > 0 ? free * owner.offset / owner.limit : 0;
				return new Rectangle(3, top, 6, height);
			}
		}
		protected override void OnPaint(PaintEventArgs e) {
			// Nothing is painted when there is nothing to scroll.
			if (owner.limit == 0 || Height < 25) return;
			DeskTheme current = owner.palette();
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			using (GraphicsPath track = DeskPaint.Shape(new Rectangle(3, 0, 6, Height - 1), 3))
			using (GraphicsPath thumb = DeskPaint.Shape(Thumb, 3))
			using (SolidBrush back = new SolidBrush(current.Surface))
			using (SolidBrush active = new SolidBrush(Capture || ClientRectangle.Contains(PointToClient(Cursor.Position)) ? current.Accent : current.Edge)) {
				e.Graphics.FillPath(back, track); e.Graphics.FillPath(active, thumb);
			}
		}
		protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Invalidate(); }
		protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Invalidate(); }
		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			if (e.Button != MouseButtons.Left || owner.limit == 0) return;
			// anchor keeps the grab point. Pressing on the thumb keeps the pointer at the same
			// spot inside it; pressing on the track centers the thumb under the pointer and jumps
			// there.
			anchor = Thumb.Contains(e.Location) ? e.Y - Thumb.Top : Thumb.Height / 2;
			Capture = true; MoveThumb(e.Y);
		}
		protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (Capture) MoveThumb(e.Y); }
		protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Capture = false; Invalidate(); }
		/// <summary>
		/// Inverse of Thumb: maps the thumb top (y - anchor) over the free space to 0..limit, and
		/// ScrollTo clamps any value outside that range.
		/// </summary>
		void MoveThumb(int y) { owner.ScrollTo(owner.limit * (y - anchor) / Math.Max(1, Height - Thumb.Height)); }
	}
	readonly Func<DeskTheme> palette;
	readonly Panel viewport = new Panel();
	readonly ScrollRail rail;
	readonly Timer motion = new Timer { Interval = 16 };
	int offset;
	int limit;
	/// <summary>
	/// Destination of eased motion; equals offset whenever no animation is pending.
	/// </summary>
	int target;
	public readonly Panel Body = new Panel();
	public StudioScroll(Func<DeskTheme> colors) {
		palette = colors; DoubleBuffered = true;
		Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; Margin = Padding.Empty;
		rail = new ScrollRail(this); Controls.Add(viewport); Controls.Add(rail); viewport.Controls.Add(Body);
		motion.Tick += delegate {
			int remaining = target - offset;
			if (remaining == 0) { motion.Stop(); return; }
			// Each tick covers 28% of the remaining distance, rounded up and at least 1 px, so
			// motion eases out and always arrives. For example, 100 px left moves 28, then 72 left
			// moves 21.
			SetOffset(offset + Math.Sign(remaining) * Math.Max(1, (int)Math.Ceiling(Math.Abs(remaining) * 0.28)));
		};
		Application.AddMessageFilter(this);
	}
	public int Offset { get { return offset; } }
	/// <summary>
	/// Setting target to the clamped offset stops a later tick from resuming an old animation.
	/// </summary>
	public void ScrollTo(int position) { motion.Stop(); SetOffset(position); target = offset; }
	void SetOffset(int position) { offset = Math.Max(0, Math.Min(position, limit)); Body.Top = -offset; rail.Invalidate(); }
	public void BringIntoView(Control item) {
		// Screen-coordinate conversion needs both handles, so the call does nothing until they
		// exist.
		if (!item.IsHandleCreated || !Body.IsHandleCreated) return;
		int y = Body.PointToClient(item.PointToScreen(Point.Empty)).Y;
		if (y < offset) ScrollTo(y);
		else if (y + item.Height > offset + viewport.Height) ScrollTo(y + item.Height - viewport.Height);
	}
	public void Reflow() {
		// 15 px on the right is reserved for the 12 px rail, which is placed 3 px after the
		// viewport.
		int width = Math.Max(1, Width - 15);
		viewport.SetBounds(0, 0, width, Math.Max(0, Height));
		rail.SetBounds(width + 3, 0, 12, Height);
		Body.Width = width; Body.PerformLayout();
		// Only the first child's Bottom counts as the content height.
		int height = Body.Controls.Count == 0 ? 0 : Body.Controls[0].Bottom;
		// Body is at least as tall as the viewport, so short content still fills it.
		Body.Height = Math.Max(height, viewport.Height);
		// ScrollTo(offset) re-clamps the current position against the new limit.
		limit = Math.Max(0, height - viewport.Height); ScrollTo(offset);
	}
	protected override void OnResize(EventArgs e) { base.OnResize(e); Reflow(); }
	public bool PreFilterMessage(ref Message message) {
		// Messages other than 0x20a pass through untouched, as do all messages while there is
		// nothing to scroll or the control is hidden or has no handle.
		if (message.Msg != 0x20a || limit == 0 || !Visible || !IsHandleCreated) return false;
		Point point = PointToClient(Cursor.Position);
		// The test uses the cursor position rather than the message target, so the pointer must be
		// over this panel.
		if (!ClientRectangle.Contains(point)) return false;
		Control touched = FromChildHandle(message.HWnd);
		if (touched == null || touched.FindForm() != FindForm()) return false;
		// Signed high word of WParam; the short cast keeps negative values.
		int delta = (short)((message.WParam.ToInt64() >> 16) & 0xffff);
		// Each 120 units move 102 px, opposite in sign to delta. During animation the step adds to
		// the pending target, so repeated input accumulates. For example, delta 240 from 500 gives
		// 296.
		int next = Math.Max(0, Math.Min(limit, (motion.Enabled ? target : offset) - delta * 102 / 120));
		if (SystemInformation.IsMenuAnimationEnabled) { target = next; motion.Start(); }
		else ScrollTo(next);
		// Returning true consumes the message so it is not dispatched further.
		return true;
	}
	protected override void Dispose(bool disposing) {
		if (disposing) { Application.RemoveMessageFilter(this); motion.Dispose(); }
		base.Dispose(disposing);
	}
}
}
