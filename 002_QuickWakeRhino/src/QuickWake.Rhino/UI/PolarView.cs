/*
 * Draws a sailing polar as an Eto control, placing each row's best boat speed by true wind angle
 * on a half circle whose origin sits at the left edge. Frame sizes the plot from the fastest
 * point, At turns a speed and angle into pixels, and OnPaint draws the grid, the curves, the
 * markers and the legend while rebuilding the hit list. Mouse movement looks through that hit list
 * for the nearest point within 10 pixels and shows it as a tooltip. Passing null to SetPolar hides
 * the control.
 */
using Eto.Drawing;
using Eto.Forms;
using QuickWake.Core;

namespace QuickWake.Rhino.UI;

/// <summary>
/// The boat's polar diagram: speed in every direction the boat can sail, one curve per true
/// wind speed, the optimal upwind and downwind angles marked on each. Boat speeds are shown
/// in knots. Hovering names the sail and the loads.
/// </summary>
internal sealed class PolarView : Drawable
{
	/// <summary>
	/// Polar speeds are divided by this factor, metres per second per knot, to give the knots drawn
	/// and printed.
	/// </summary>
	private const double Kn = 0.514444;
	private VppPolar _polar;
	private (VppPoint Point, PointF At)? _hover;
	/// <summary>
	/// Holds screen positions from the last paint only, so hover tests match what is on screen.
	/// </summary>
	private readonly List<(VppPoint Point, PointF At)> _hits = new();

	public PolarView()
	{
		Height = 360;
		MouseMove += (s, e) => Hover(e.Location);
		MouseLeave += (s, e) => { _hover = null; ToolTip = null; Invalidate(); };
	}

	/// <summary>
	/// Hover is cleared because the old point belongs to the previous polar.
	/// </summary>
	public void SetPolar(VppPolar polar) { _polar = polar; _hover = null; Visible = polar is not null; Invalidate(); }

	/// <summary>One hue per true wind speed, from blue through red: the colour says the speed,
	/// the position round the circle says the angle.</summary>
	internal static Color WindColour(int i, int n)
	{
		var stops = new[] { 205f, 175f, 130f, 85f, 45f, 20f, 350f, 300f };
		// With at most eight rows, the indices are spread over all the stops: for n=3, i=1 gives
		// round(3.5)=4, so 45°. Beyond eight rows the stops repeat. Math.Max guards n=1.
		var hue = stops[n <= stops.Length ? (int)Math.Round(i * (stops.Length - 1.0) / Math.Max(1, n - 1)) : i % stops.Length];
		var bg = SystemColors.ControlBackground;
		// Curves are darker on light backgrounds and lighter on dark ones, judged by the weighted
		// luminance of the background.
		var light = 0.2126 * bg.R + 0.7152 * bg.G + 0.0722 * bg.B > 0.5;
		return new ColorHSL(hue, 0.75f, light ? 0.40f : 0.65f, 1f).ToColor();
	}

	internal static string Describe(VppPoint p) =>
		$"TWS {QuickWakePanel.F(p.Tws / Kn, "F0")} kn, TWA {QuickWakePanel.F(p.TwaDeg, "F1")} deg: {QuickWakePanel.F(p.Speed / Kn, "F2")} kn, VMG {QuickWakePanel.F(p.Vmg / Kn, "F2")} kn\n" +
		$"{SetName(p.Set)}; heel {QuickWakePanel.F(p.HeelDeg, "F1")} deg, leeway {(double.IsNaN(p.LeewayDeg) ? "n/a" : QuickWakePanel.F(p.LeewayDeg, "F1") + " deg")}\n" +
		$"flat {QuickWakePanel.F(p.Flat, "F2")}, reef {QuickWakePanel.F(p.Reef, "F2")}; AWA {QuickWakePanel.F(p.AwaDeg, "F1")} deg, AWS {QuickWakePanel.F(p.Aws / Kn, "F1")} kn";

	internal static string SetName(SailSet s) => s switch { SailSet.Jib => "main and jib", SailSet.Spinnaker => "main and spinnaker", _ => "main and gennaker" };

	private (PointF Origin, float Scale, double MaxKn) Frame()
	{
		var max = 1.0;
		if (_polar is not null)
			foreach (var row in _polar.Rows)
				foreach (var c in row.Cells)
					if (c.Best is not null) max = Math.Max(max, c.Best.Speed / Kn);
		// Rounding up to an even knot makes the 2-knot rings end at the rim: 7.3 becomes 8, and an
		// empty polar gives 2.
		max = Math.Ceiling(max / 2) * 2;
		var h = Height - 42;
		var w = Width - 150;
		// The half circle spans 2·max vertically but only max horizontally. The margins leave room
		// for labels and the legend on the right.
		var scale = (float)Math.Min(h / (2 * max), w / max);
		return (new PointF(24, 24 + (float)(max * scale)), scale, max);
	}

	private static PointF At(PointF o, float scale, double speedKn, double twaDeg)
	{
		var a = twaDeg * Math.PI / 180;
		// 0° points up, 90° right and 180° down. Screen Y grows downward, hence the minus.
		return new PointF(o.X + (float)(speedKn * scale * Math.Sin(a)), o.Y - (float)(speedKn * scale * Math.Cos(a)));
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var gr = e.Graphics;
		gr.AntiAlias = true;
		Color fg = SystemColors.ControlText, grid = SystemColors.DisabledText;
		var font = SystemFonts.Default(8);
		_hits.Clear();
		if (_polar is null) return;
		var (o, scale, max) = Frame();

		for (var s = 2.0; s <= max + 1e-9; s += 2)
		{
			var circle = new GraphicsPath();
			// 61 points at 3° steps trace 0° to 180°.
			var pts = Enumerable.Range(0, 61).Select(i => At(o, scale, s, 3.0 * i)).ToArray();
			circle.AddLines(pts);
			gr.DrawPath(new Pen(grid, .6f), circle);
			gr.DrawText(font, grid, At(o, scale, s, 0) + new PointF(-18, -6), QuickWakePanel.F(s, "F0"));
			// The unit label goes only above the outermost ring.
			if (s + 2 > max + 1e-9) gr.DrawText(font, grid, At(o, scale, s, 0) + new PointF(-18, -20), "kn");
		}
		for (var a = 30; a <= 180; a += 30)
		{
			gr.DrawLine(new Pen(grid, .6f), o, At(o, scale, max, a));
			if (a != 180)
			{
				// Angle labels sit 0.6 knots outside the rim.
				var pt = At(o, scale, max + .6, a);
				gr.DrawText(font, grid, pt + new PointF(-6, -6), a.ToString(QuickWakePanel.Inv));
			}
		}
		gr.DrawLine(new Pen(grid, .6f), o, At(o, scale, max, 0)); // dead ahead

		var n = _polar.Rows.Count;
		for (var i = 0; i < n; i++)
		{
			var row = _polar.Rows[i];
			var col = WindColour(i, n);
			var pts = row.Cells.Where(c => c.Best is not null)
				.Select(c => (Point: c.Best!, At: At(o, scale, c.Best!.Speed / Kn, c.TwaDeg))).ToList();
			// the speed curve as one polyline, broken wherever the polar has a hole
			var run = new List<PointF>();
			// Runs shorter than two points draw no line, so an isolated cell shows at most as a
			// dot.
			void Flush() { if (run.Count > 1) { var gp = new GraphicsPath(); gp.AddLines(run); gr.DrawPath(new Pen(col, 1.6f), gp); } run.Clear(); }
			foreach (var c in row.Cells)
			{
				// A missing cell ends the current run, which leaves a gap in the curve.
				if (c.Best is null) { Flush(); continue; }
				run.Add(At(o, scale, c.Best.Speed / Kn, c.TwaDeg));
			}
			Flush();
			foreach (var h in pts)
			{
				_hits.Add(h);
				// Only non-jib points get a dot, matching the legend entry.
				if (h.Point.Set != SailSet.Jib) gr.FillEllipse(col, h.At.X - 2, h.At.Y - 2, 4, 4);
			}
			foreach (var m in new[] { row.BeatVmg, row.RunVmg })
			{
				if (m is null) continue;
				var p = At(o, scale, m.Speed / Kn, m.TwaDeg);
				_hits.Add((m, p));
				gr.DrawEllipse(new Pen(col, 1.6f), p.X - 4, p.Y - 4, 8, 8);
			}
			// legend
			gr.FillRectangle(col, Width - 116, 14 + i * 14, 10, 3);
			gr.DrawText(font, fg, new PointF(Width - 102, 7 + i * 14), $"{QuickWakePanel.F(row.Tws / Kn, "F0")} kn TWS");
		}
		gr.DrawText(font, grid, new PointF(Width - 116, 14 + n * 14), "• spinnaker/gennaker");
		gr.DrawText(font, grid, new PointF(Width - 116, 28 + n * 14), "○ best VMG");

		if (_hover is { Point: not null } hover)
			gr.DrawEllipse(new Pen(fg, 1.2f), hover.At.X - 5, hover.At.Y - 5, 10, 10);
	}

	private void Hover(PointF at)
	{
		// If the list is empty, FirstOrDefault yields a tuple with a null Point, which the next
		// test treats as a miss. The limit of 100 is a squared distance, so 10 pixels.
		var hit = _hits.OrderBy(h => Math.Pow(h.At.X - at.X, 2) + Math.Pow(h.At.Y - at.Y, 2)).FirstOrDefault();
		if (hit.Point is null || Math.Pow(hit.At.X - at.X, 2) + Math.Pow(hit.At.Y - at.Y, 2) > 100)
		{
			if (_hover is not null) { _hover = null; ToolTip = null; Invalidate(); }
			return;
		}
		// An unchanged nearest point needs no tooltip update or repaint.
		if (_hover?.Point == hit.Point) return;
		_hover = hit;
		ToolTip = Describe(hit.Point);
		Invalidate();
	}
}
