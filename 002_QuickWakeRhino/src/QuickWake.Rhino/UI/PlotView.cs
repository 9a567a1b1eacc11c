using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using QuickWake.Core;

namespace QuickWake.Rhino.UI;

/// <summary>
/// Interactive line plot: axes, gridlines, legend, a hover readout, an optional vertical
/// mark, an optional measured overlay and reference curve, and point selection by click
/// or keyboard. For a hovered measured point the plot reports its difference from the
/// prediction.
/// </summary>
internal sealed class PlotView : Drawable
{
    /// <summary>
    /// Ticks and readouts use invariant formatting, so the decimal point does not change with the
    /// user's locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public sealed record Pt(double X, double Y, bool Flagged);

    public string Title { get; set; } = "";
    public string XLabel { get; set; } = "";
    public bool IncludeZero { get; set; }

    /// <summary>
    /// Draws the primary series (line, markers and legend pip) in grey instead of the
    /// accent colour.
    /// </summary>
    public bool PrimaryGrey { get; set; }

    public IReadOnlyList<Pt> Points { get; private set; } = Array.Empty<Pt>();
    public IReadOnlyList<Pt> Measured { get; private set; } = Array.Empty<Pt>();
    public IReadOnlyList<Pt> Reference { get; private set; } = Array.Empty<Pt>();
    public string PrimaryLabel { get; set; } = "QuickWake";
    public string ReferenceLabel { get; set; } = "";
    public string MeasuredLabel { get; set; } = "measured";

    /// <summary>
    /// When set, the hover readout for a measured point gives the prediction's difference
    /// as a percentage of the measured value; otherwise it gives the difference in the
    /// axis units, followed by <see cref="DifferenceUnit"/>.
    /// </summary>
    public bool RelativeDifference { get; set; } = true;

    /// <summary>
    /// The unit appended to an absolute difference in the hover readout; empty for none.
    /// </summary>
    public string DifferenceUnit { get; set; } = "";

    /// <summary>
    /// Draws a marker on every primary point; flagged points are marked either way.
    /// </summary>
    public bool ShowMarkers { get; set; } = true;

    /// <summary>
    /// An optional vertical line at an x position, drawn dashed with its label.
    /// </summary>
    public (double x, string label)? Mark { get; set; }

    /// <summary>
    /// Pick state is owned by the caller: the plot raises <see cref="PointClicked"/> with the
    /// clicked point's X and keeps rendering whatever <see cref="SelectedX"/> says.
    /// </summary>
    public double? SelectedX
    {
        get => _selectedX;
        set { _selectedX = value; Invalidate(); }
    }
    double? _selectedX;
    public event Action<double>? PointClicked;

    /// <summary>
    /// Fires when the cursor rests on a primary point, or leaves it (null). Keyboard moves
    /// are announced the same way.
    /// </summary>
    public event Action<double?>? HoverChanged;

    int _hover = -1;
    bool _hoverMeasured;

    // the layout of the last paint, read by the hit test
    RectangleF _plot;
    double _x0, _x1, _y0, _y1;

    public PlotView()
    {
        Size = new Size(200, 170);
        CanFocus = true;
        Paint += (s, e) => Draw(e.Graphics, new RectangleF(PointF.Empty, ClientSize));
        MouseMove += (s, e) => SetHover(Nearest(e.Location));
        MouseLeave += (s, e) => SetHover((-1, false));
        MouseDown += (s, e) =>
        {
            Focus();
            var (i, measured) = Nearest(e.Location);
            // The index addresses Measured or Points according to the flag Nearest returned.
            if (i >= 0) PointClicked?.Invoke((measured ? Measured : Points)[i].X);
        };
        KeyDown += (s, e) => OnKey(e);
        // Repainting on focus changes shows or hides the focus frame drawn near the end of Draw.
        GotFocus += (s, e) => Invalidate();
        LostFocus += (s, e) => Invalidate();
    }

    // Right/Down and Left/Up hop to the neighbouring primary point; Enter or Space picks the
    // hovered point exactly as a click would. When a measured dot is hovered, or nothing is,
    // the hop starts from the selected point.
    void OnKey(Eto.Forms.KeyEventArgs e)
    {
        // Hops visit only points with a finite value, in X order, because SetPoints sorts them.
        var indices = Enumerable.Range(0, Points.Count).Where(i => double.IsFinite(Points[i].Y)).ToList();
        if (indices.Count == 0) return;
        int pos;
        if (_hoverMeasured || !indices.Contains(_hover))
        {
            var at = _selectedX ?? double.NaN;
            // Selection is matched to a point by X within 1e-9, the same tolerance the selection
            // ring uses.
            pos = _selectedX is not null ? indices.FindIndex(i => Math.Abs(Points[i].X - at) < 1e-9) : -1;
        }
        else pos = indices.IndexOf(_hover);
        int step = e.Key is Eto.Forms.Keys.Right or Eto.Forms.Keys.Down ? 1
            : e.Key is Eto.Forms.Keys.Left or Eto.Forms.Keys.Up ? -1 : 0;
        if (step != 0)
        {
            // With no start position, Right/Down lands on the first point and Left/Up on the last.
            // Otherwise the hop clamps at either end rather than wrapping.
            pos = pos < 0 ? step > 0 ? 0 : indices.Count - 1 : Math.Clamp(pos + step, 0, indices.Count - 1);
            SetHover((indices[pos], false));
            e.Handled = true;
        }
        else if (e.Key is Eto.Forms.Keys.Enter or Eto.Forms.Keys.Space && _hover >= 0)
        {
            PointClicked?.Invoke((_hoverMeasured ? Measured : Points)[_hover].X);
            e.Handled = true;
        }
    }

    void SetHover((int i, bool measured) h)
    {
        // An unchanged hover returns early, so mouse moves within one point neither repaint nor
        // re-raise HoverChanged.
        if (h.i == _hover && h.measured == _hoverMeasured)
            return;
        (_hover, _hoverMeasured) = h;
        Invalidate();
        // A measured hover reports null, since HoverChanged speaks only of primary points.
        HoverChanged?.Invoke(_hover < 0 || _hoverMeasured || _hover >= Points.Count ? null : Points[_hover].X);
    }

    // The primary point nearest the cursor's x, unless a measured dot lies within ten pixels
    // of the cursor (or there is no primary point to pick): then that dot wins.
    (int i, bool measured) Nearest(PointF at)
    {
        double Distance(Pt p) => Math.Sqrt(
            Math.Pow(_plot.X + (p.X - _x0) / (_x1 - _x0) * _plot.Width - at.X, 2)
            + Math.Pow(_plot.Bottom - (p.Y - _y0) / (_y1 - _y0) * _plot.Height - at.Y, 2));

        // The cursor counts up to 6 px above or below the plot and 12 px either side. An empty
        // _plot, from before the first paint or after a no-data paint, matches nothing.
        if (Points.Count == 0 && Measured.Count == 0 || _plot.Width <= 0
            || at.Y < _plot.Top - 6 || at.Y > _plot.Bottom + 6 || at.X < _plot.Left - 12 || at.X > _plot.Right + 12)
            return (-1, false);

        // This inverts ToScreen with the last paint's layout, turning the cursor's pixel x into an
        // axis x.
        double x = _x0 + (at.X - _plot.X) / _plot.Width * (_x1 - _x0);
        int best = -1;
        for (int i = 0; i < Points.Count; i++)
            if (double.IsFinite(Points[i].Y) && (best < 0 || Math.Abs(Points[i].X - x) < Math.Abs(Points[best].X - x)))
                best = i;
        int dot = -1;
        for (int i = 0; i < Measured.Count; i++)
            if (dot < 0 || Distance(Measured[i]) < Distance(Measured[dot]))
                dot = i;
        // A measured dot takes the hover only within 10 px of the cursor. Otherwise the primary
        // point nearest in x wins, whatever its distance.
        return dot >= 0 && (best < 0 || Distance(Measured[dot]) <= 10) ? (dot, true) : (best, false);
    }

    /// <summary>
    /// Give the plot a second, reference geometry: drawn underneath in grey with no
    /// markers, so the two compare on the one axes.
    /// </summary>
    public void SetReference(IEnumerable<Pt> pts)
    {
        // Unlike SetPoints, a null reference is accepted here and treated as empty.
        Reference = (pts ?? []).OrderBy(p => p.X).ToArray();
        Invalidate();
    }

    public void SetPoints(IEnumerable<Pt> pts, IEnumerable<Pt>? measured = null)
    {
        // Sorting by X is what the line segments, the keyboard hops and the interpolation rely on.
        // LINQ's OrderBy throws if pts is null.
        Points = pts.OrderBy(p => p.X).ToArray();
        // measured points without a value are dropped
        Measured = (measured ?? [])
            .Where(p => double.IsFinite(p.Y))
            .OrderBy(p => p.X)
            .ToArray();
        // Hover indices point into the old arrays, so they are cleared here.
        SetHover((-1, false));
        Invalidate();
    }

    // A grey part-way between the background and the text colour, so it reads on both
    // light and dark themes.
    static Color Grey
    {
        get
        {
            // Moves 45% of the way from background to text: on white with black text each channel
            // is 0.55.
            static float Mix(float c, float f) => c + 0.45f * (f - c);
            var fg = SystemColors.ControlText;
            var bg = SystemColors.ControlBackground;
            return new Color(Mix(bg.R, fg.R), Mix(bg.G, fg.G), Mix(bg.B, fg.B));
        }
    }

    Color Ink => PrimaryGrey ? Grey : Line;

    // The accent colour of the primary series: a lighter blue on dark backgrounds,
    // a deeper one on light backgrounds.
    static Color Line
    {
        get
        {
            var bg = SystemColors.ControlBackground;
            // These are Rec. 709 luminance weights on 0–1 components. A background at or below 0.5
            // counts as dark.
            bool dark = !(0.2126 * bg.R + 0.7152 * bg.G + 0.0722 * bg.B > 0.5);
            return dark ? Color.FromArgb(100, 170, 240, 255) : Color.FromArgb(30, 120, 200, 255);
        }
    }

    /// <summary>
    /// This overload fills with the accent colour, not Ink, so it ignores PrimaryGrey.
    /// </summary>
    static void Marker(Graphics g, PointF c, bool flagged, Color surface) =>
        Marker(g, c, flagged, surface, Line);

    static void Marker(Graphics g, PointF c, bool flagged, Color surface, Color fill)
    {
        // The surface-coloured disc cuts the line away behind the dot.
        g.FillEllipse(surface, new RectangleF(c.X - 6, c.Y - 6, 12, 12));
        var dot = new RectangleF(c.X - 4, c.Y - 4, 8, 8);
        if (flagged)
            g.DrawEllipse(new Pen(Colors.OrangeRed, 1.6f), dot);
        else
            g.FillEllipse(fill, dot);
    }

    // A hollow square, knocked out against the surface so it keeps its edge over lines.
    static void Square(Graphics g, PointF c, Color ink, Color surface)
    {
        g.DrawRectangle(new Pen(surface, 2f), new RectangleF(c.X - 5.5f, c.Y - 5.5f, 11, 11));
        g.DrawRectangle(new Pen(ink, 1.5f), new RectangleF(c.X - 4, c.Y - 4, 8, 8));
    }

    static (double lo, double hi, double step) Nice(double lo, double hi)
    {
        // An empty or inverted span is widened by a tenth of |lo| each way, or by 1 around zero: 5
        // to 5 becomes 4.5 to 5.5. This keeps raw above zero so Log10 stays finite.
        if (!(hi > lo))
        {
            double pad = Math.Abs(lo) > 0 ? 0.1 * Math.Abs(lo) : 1;
            lo -= pad;
            hi += pad;
        }
        double raw = (hi - lo) / 4.0;
        double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        // The step is the first of 1, 2, 2.5, 5 or 10 times the power of ten below a quarter of
        // the span, and the ends snap outward to it. Example: 0 to 7.3 gives a raw step of 1.825,
        // a magnitude of 1, a step of 2 and an axis of 0 to 8.
        double step = new[] { 1, 2, 2.5, 5, 10 }.Select(m => m * mag).First(m => m >= raw);
        return (Math.Floor(lo / step) * step, Math.Ceiling(hi / step) * step, step);
    }

    static string Tick(double v, double step)
    {
        int dp = 0;
        while (dp < 6 && Math.Abs(step * Math.Pow(10, dp) - Math.Round(step * Math.Pow(10, dp))) > 1e-9 * Math.Pow(10, dp)) dp++;
        // Tick values build up by repeated addition, so a value that should be zero can land a
        // hair off it. Snapping it avoids a "-0.0" label.
        if (Math.Abs(v) < 0.5 * step * 1e-6) v = 0;
        if (Math.Abs(v) >= 100000) return v.ToString("0.###E+0", Inv);
        return v.ToString("N" + dp, Inv);
    }

    void Draw(Graphics g, RectangleF r)
    {
        var fg = SystemColors.ControlText;
        var bg = SystemColors.ControlBackground;
        // The text colour at alphas 36, 150 and 110 gives gridlines, axis label and hairlines that
        // follow the theme.
        Color grid = Color.FromArgb(fg.Rb, fg.Gb, fg.Bb, 36), labelInk = Color.FromArgb(fg.Rb, fg.Gb, fg.Bb, 150), hair = Color.FromArgb(fg.Rb, fg.Gb, fg.Bb, 110);
        var font = SystemFonts.Default(8);
        // the hover callouts and the prediction readout are set in bold
        var bold = SystemFonts.Bold(8);

        g.AntiAlias = true;
        g.FillRectangle(bg, r);
        g.DrawText(font, fg, 4, 2, Title);

        // Measured points need no filter here because SetPoints already kept only finite ones.
        var all = Points.Where(p => double.IsFinite(p.Y))
            .Concat(Measured).Concat(Reference.Where(p => double.IsFinite(p.Y))).ToArray();
        if (all.Length == 0)
        {
            // Clearing the layout makes Nearest return no hit until data returns.
            _plot = RectangleF.Empty;
            g.DrawText(font, labelInk, r.Width / 2 - 20, r.Height / 2, "no data");
            return;
        }

        // the x range includes points without a value too, so a missing value still
        // owns its gap in the line
        double x0 = Points.Concat(Measured).Concat(Reference).Min(p => p.X), x1 = Points.Concat(Measured).Concat(Reference).Max(p => p.X);

        // a mark outside the data stretches the axis rather than sitting off the end
        if (Mark is { } mk)
        {
            x0 = Math.Min(x0, mk.x);
            x1 = Math.Max(x1, mk.x);
        }
        var (ax0, ax1, xStep) = Nice(x0, x1);
        // The y range comes from finite values only.
        double y0 = all.Min(p => p.Y), y1 = all.Max(p => p.Y);
        if (IncludeZero) { y0 = Math.Min(y0, 0); y1 = Math.Max(y1, 0); }
        var (ay0, ay1, yStep) = Nice(y0, y1);
        var yTicks = new List<(double v, string text)>();
        // The 1e-9-step tolerance keeps the top tick when rounding in the sum lands it just past
        // ay1.
        for (double v = ay0; v <= ay1 + 1e-9 * yStep; v += yStep) yTicks.Add((v, Tick(v, yStep)));

        RectangleF plot;
        PointF ToScreen(double x, double y) => new PointF(
            plot.X + (float)((x - ax0) / (ax1 - ax0)) * plot.Width,
            plot.Bottom - (float)((y - ay0) / (ay1 - ay0)) * plot.Height);
        // A segment is drawn only when both ends are unflagged and finite, so one such point
        // breaks the line on both sides.
        static bool Joinable(Pt p) => !p.Flagged && double.IsFinite(p.Y);

        // the legend appears only when there is a second series to tell apart
        var showLegend = Measured.Count > 0 || Reference.Count > 0;
        // the top band is sized to the text it contains
        var legLh = g.MeasureString(font, "Ag").Height;
        // o is the left margin, fitted to the widest y tick label. s is the top band: the title
        // row, plus a legend row when one is shown.
        float o = 8 + yTicks.Max(t => g.MeasureString(font, t.text).Width), s = showLegend ? 18 + legLh + 4 + legLh / 2 + 2 : 18 + legLh / 2;
        if (showLegend)
        {
            // each pip is a line sample seated on the text's vertical centre
            var pipY = 18 + legLh / 2;
            var x = 6f;
            if (Reference.Count > 0)
            {
                g.DrawLine(new Pen(Grey, 2.0f), x, pipY, x + 18, pipY);
                g.DrawText(font, fg, x + 24, 18, ReferenceLabel);
                x += 24 + g.MeasureString(font, ReferenceLabel).Width + 14;
            }
            g.DrawLine(new Pen(Ink, 2.0f), x, pipY, x + 18, pipY);
            if (ShowMarkers) Marker(g, new(x + 9, pipY), false, bg, Ink);
            var pl = PrimaryLabel;
            if (Measured.Count == 0) // no measured entry follows, so the label may use the rest of the row
                while (pl.Length > 4 && g.MeasureString(font, pl).Width > r.Width - x - 30) pl = pl[..^2].TrimEnd() + "…";
            g.DrawText(font, fg, x + 24, 18, pl);
            x += 24 + g.MeasureString(font, pl).Width + 14;
            // the measured entry uses the same square as the overlay
            if (Measured.Count > 0) { Square(g, new(x + 5, pipY), fg, bg); var ml = MeasuredLabel; while (ml.Length > 4 && g.MeasureString(font, ml).Width > r.Width - x - 16) ml = ml[..^2].TrimEnd() + "…"; g.DrawText(font, fg, x + 14, 18, ml); }
        }
        // A plot of at least 10 px keeps ToScreen's spans positive. The 30 px below holds the x
        // ticks and XLabel.
        plot = new RectangleF(r.X + o, r.Y + s, Math.Max(10, r.Width - o - 12), Math.Max(10, r.Height - s - 30));

        // record the layout the hit test reads; no-data paints clear it, so a stale
        // rectangle can never answer for a gone plot
        _plot = plot;
        _x0 = ax0;
        _x1 = ax1;
        _y0 = ay0;
        _y1 = ay1;

        foreach (var (v, text) in yTicks)
        {
            var sz = g.MeasureString(font, text);
            var left = ToScreen(ax0, v);
            g.DrawLine(grid, left, ToScreen(ax1, v));
            g.DrawText(font, fg, plot.X - 4 - sz.Width, left.Y - sz.Height / 2, text);
        }
        float lastX = float.NegativeInfinity;
        for (double v = ax0; v <= ax1 + 1e-9 * xStep; v += xStep)
        {
            var foot = ToScreen(v, ay0);
            g.DrawLine(grid, foot, ToScreen(v, ay1));
            var text = Tick(v, xStep);
            var sz = g.MeasureString(font, text);
            // Labels are kept inside the control. A label is skipped when it would start within 4
            // px of the previous one's end.
            float x = Math.Clamp(foot.X - sz.Width / 2, r.Left + 1, Math.Max(r.Left + 1, r.Right - sz.Width - 1));
            if (x > lastX + 4) { g.DrawText(font, fg, x, plot.Bottom + 2, text); lastX = x + sz.Width; }
        }
        g.DrawRectangle(grid, plot);
        var xl = g.MeasureString(font, XLabel);
        g.DrawText(font, labelInk, plot.Right - xl.Width, plot.Bottom + 15, XLabel);

        // Only a mark with a non-null label is drawn, but any mark still stretches the x axis
        // above.
        if (Mark is { label: not null } m)
        {
            var foot = ToScreen(m.x, ay0);
            g.DrawLine(new Pen(Colors.OrangeRed, 1.5f) { DashStyle = DashStyles.Dash }, foot, ToScreen(m.x, ay1));
            var tag = m.label;
            var sz = g.MeasureString(font, tag);
            // a gutter either side keeps long labels off the axis rule
            float tx = Math.Clamp(foot.X - sz.Width - 4, plot.Left + 2, Math.Max(plot.Left + 2, plot.Right - sz.Width - 2));
            g.FillRectangle(bg, new RectangleF(tx - 2, plot.Top + 2, sz.Width + 4, sz.Height));
            g.DrawText(font, fg, tx, plot.Top + 2, tag);
        }

        // the reference geometry goes underneath in grey with no markers; the primary
        // line breaks at flagged points and points without a value
        var refPen = new Pen(Grey, 2f) { LineJoin = PenLineJoin.Round, LineCap = PenLineCap.Round };
        for (int n = 1; n < Reference.Count; n++)
            if (Joinable(Reference[n - 1]) && Joinable(Reference[n]))
                g.DrawLine(refPen, ToScreen(Reference[n - 1].X, Reference[n - 1].Y), ToScreen(Reference[n].X, Reference[n].Y));
        var pen = new Pen(Ink, 2f) { LineJoin = PenLineJoin.Round, LineCap = PenLineCap.Round };
        for (int n = 1; n < Points.Count; n++)
            if (Joinable(Points[n - 1]) && Joinable(Points[n]))
                g.DrawLine(pen, ToScreen(Points[n - 1].X, Points[n - 1].Y), ToScreen(Points[n].X, Points[n].Y));
        for (int n = 0; n < Points.Count; n++)
        {
            var p = Points[n];
            if (!double.IsFinite(p.Y)) continue;
            var c = ToScreen(p.X, p.Y);
            if (ShowMarkers || p.Flagged) Marker(g, c, p.Flagged, bg, Ink);
            // A null selection becomes NaN, which never compares within tolerance, so no ring is
            // drawn.
            if ((_selectedX ?? double.NaN) is var sx && Math.Abs(p.X - sx) < 1e-9)
                g.DrawEllipse(new Pen(fg, 1.5f), new RectangleF(c.X - 7, c.Y - 7, 14, 14));
        }
        // the measured overlay: a square per point
        foreach (var p in Measured)
            Square(g, ToScreen(p.X, p.Y), fg, bg);
        if (HasFocus)
            g.DrawRectangle(new Pen(hair, 1f), r.X + .5f, r.Y + .5f, r.Width - 1, r.Height - 1);
        var hit = _hoverMeasured ? Measured : Points;
        // This bounds check keeps the hover index from reading past the list it names.
        if (_hover >= 0 && _hover < hit.Count)
        {
            var p = hit[_hover];
            var c = ToScreen(p.X, p.Y);
            var cross = new Pen(hair, 1f) { DashStyle = DashStyles.Dash };
            g.DrawLine(cross, new PointF(c.X, plot.Top), new PointF(c.X, plot.Bottom));
            g.DrawLine(cross, new PointF(plot.Left, c.Y), new PointF(plot.Right, c.Y));
            g.DrawEllipse(new Pen(fg, 1.5f), new RectangleF(c.X - 6, c.Y - 6, 12, 12));
            // one callout per axis: the value beside the crosshair, the position below it
            label(p.Y.ToString("G5", Inv), plot.Left - 1, c.Y, false);
            label(p.X.ToString("G4", Inv) + (_hoverMeasured ? " (measured)" : p.Flagged ? " (flagged)" : ""), c.X, plot.Bottom + 8, true);
            if (_hoverMeasured)
            {
                // a boxed readout compares the measured point with the prediction
                // interpolated at the same x
                var verdict = PredictionAt(p.X) is { } q
                    ? "QuickWake " + q.ToString("G4", Inv) + ", " + (RelativeDifference
                        ? ((q - p.Y) / Math.Abs(p.Y) * 100).ToString("+0.0;-0.0;0.0", Inv) + " %"
                        : (q - p.Y).ToString(Math.Abs(q - p.Y) >= 10 ? "+0.0;-0.0;0" : "+0.00#;-0.00#;0", Inv)
                            + (DifferenceUnit.Length > 0 ? " " + DifferenceUnit : ""))
                      + " vs measured"
                    : "no prediction at this speed";
                var sz = g.MeasureString(bold, verdict);
                var box = new RectangleF(Math.Max(plot.Left + 2, plot.Right - sz.Width - 10), plot.Top + 4, sz.Width + 6, sz.Height + 2);
                g.FillRectangle(bg, box);
                g.DrawRectangle(hair, box);
                g.DrawText(bold, fg, box.X + 3, box.Y + 1, verdict);
            }
        }

        // a hover callout: bold text in a framed box on the background, kept inside the control
        void label(string text, float cx, float cy, bool centreX)
        {
            var sz = g.MeasureString(bold, text);
            float lx = centreX ? cx - sz.Width / 2 - 3 : cx - sz.Width - 6;
            // The callout is clamped to stay inside the control on both sides.
            lx = Math.Max(r.Left + 1, Math.Min(lx, r.Right - sz.Width - 7));
            var box = new RectangleF(lx, cy - sz.Height / 2 - 1, sz.Width + 6, sz.Height + 2);
            g.FillRectangle(bg, box);
            g.DrawRectangle(hair, box);
            g.DrawText(bold, fg, box.X + 3, box.Y + 1, text);
        }
    }

    // The primary curve interpolated at x; flagged points do not count as the line there.
    double? PredictionAt(double x) =>
        MeasuredData.Interpolate(Points.Select(p => (p.X, p.Flagged ? double.NaN : p.Y)).ToList(), x);
}
