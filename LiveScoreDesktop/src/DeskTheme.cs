using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LiveScoreDesktop {
/// <summary>
/// The dark palette the controls paint with. Accent is the green of wins and of the chart's first series.
/// </summary>
internal sealed class DeskTheme {
	public readonly Color Surface = Color.FromArgb(22, 30, 43);
	public readonly Color Raised = Color.FromArgb(35, 47, 66);
	public readonly Color Edge = Color.FromArgb(52, 67, 89);
	public readonly Color Accent = Color.FromArgb(64, 201, 140);
}
internal static class DeskPaint {
	/// <summary>
	/// A rounded rectangle. The radius is clamped so the corners never overlap on a small rectangle.
	/// </summary>
	public static GraphicsPath Shape(Rectangle bounds, int radius) {
		int diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
		GraphicsPath path = new GraphicsPath();
		path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
		path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
		path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
		path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
		path.CloseFigure();
		return path;
	}
	/// <summary>
	/// One line, vertically centred, cut with an ellipsis; "&amp;" is drawn as is.
	/// </summary>
	public static void Text(Graphics graphics, string text, Font font, Rectangle bounds, Color color, TextFormatFlags flags = TextFormatFlags.Default) {
		TextRenderer.DrawText(graphics, text, font, bounds, color, flags | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
	}
}
}
