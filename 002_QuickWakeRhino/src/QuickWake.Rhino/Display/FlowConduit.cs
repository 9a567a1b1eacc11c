using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace QuickWake.Rhino.Display;

/// <summary>
/// The flow picture: not a baked object — an enabled conduit whose Enabled
/// bit is the whole visibility story. BoundingBox + PreDrawObject's "Mine"
/// settle the viewport's size per draw.
///
/// The hull, once drawn at all, is ONE object with one display material,
/// chrome passes drawn over it. The baked hull is hidden while the conduit
/// draws its own.
/// </summary>
internal sealed class FlowConduit : DisplayConduit
{
    /// <summary>
    /// Display flags read on every draw. Changing them takes effect at the next redraw.
    /// </summary>
    public PreviewOptions Options { get; } = new();

    private static readonly Color PropRingColour = Color.FromArgb(150, 60, 170);
    private static readonly Color LeverColour = Color.FromArgb(20, 135, 85);
    private static readonly Color WaterlineColour = Color.FromArgb(40, 110, 175);
    private static readonly Color Ink = Color.FromArgb(30, 30, 30);
    private const int ScaleWidth = 192;
    internal static readonly Color StreamlineInk = Color.FromArgb(45, 45, 50);
    private static readonly Color CgColour = Color.FromArgb(200, 30, 30);
    private static readonly Color CbColour = Color.FromArgb(30, 90, 200);
    private static readonly Color LiftColour = Color.FromArgb(20, 135, 85);
    private static readonly Color PlaningColour = Color.FromArgb(150, 200, 175);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Each view is null when it is not shown. The heeled view, when set, overrides all the others.
    /// </summary>
    private AttitudeView? _attitude;    // running attitude: posed hull + CL
    private FlowScene? _scene;          // the flow scene
    private Point3d? _staticCg, _staticCb; // static display: no attitude yet
    private Curve[]? _propRings;        // the propeller discs — ring per marked propeller
    private PropellerDiskView? _propView; // the clicked one's suction etc. (null: unclicked)
    private string[]? _propLabel;       // the clicked pair's lines
    private Point3d _propLabelAt;

    private HeeledView? _heeled;        // the heeled-hull view, when shown
    /// <summary>
    /// The serial of the one document this conduit draws for.
    /// </summary>
    private readonly uint _docSerial;

    // The suppressed hull's id per view: heeled and level each hide exactly
    // their own hull.
    private Guid _heeledHide = Guid.Empty;
    /// <summary>
    /// Id of the baked hull hidden by the level views. Guid.Empty hides nothing.
    /// </summary>
    private Guid _hide = Guid.Empty;

    // ONE object: the material of the shaded hull.
    private readonly DisplayMaterial _hullMaterial = new(Color.FromArgb(205, 205, 210));

    public FlowConduit(uint documentSerialNumber) => _docSerial = documentSerialNumber;

    public bool Hidden { get; set; }

    // Every handler makes this test first.
    private bool Mine(DrawEventArgs e) =>
        !Hidden && e.RhinoDoc is not null
        && e.RhinoDoc.RuntimeSerialNumber == _docSerial;

    /// <summary>
    /// Showing an attitude drops any scene. Showing a flow keeps the attitude.
    /// </summary>
    public void ShowAttitude(AttitudeView attitude, Guid hullObject)
    { _attitude = attitude; _scene = null; _hide = hullObject; Enabled = true; }

    public void ShowFlow(FlowScene scene, Guid hullObject)
    { _scene = scene; _hide = hullObject; Enabled = true; }

    /// <summary>Static-display marks: no attitude exists yet, so they cannot
    /// ride a running pose. Cleared by <see cref="Clear"/>.</summary>
    public void ShowStaticMarks(Point3d? cg, Point3d? cb)
    { _staticCg = cg; _staticCb = cb; Enabled = _attitude is not null || _scene is not null || cg is { } || cb is { } || _heeled is not null || _propRings is not null; }

    /// <summary>Drop the flow scene, keep the attitude (control turned off).</summary>
    public void ClearFlow() => _scene = null;

    public void ShowPropellerRings(Curve[]? rings, string[]? label = null, Point3d labelAt = default)
    {
        // The label is dropped together with the rings. Null rings also drop the clicked propeller
        // view but leave Enabled as it is.
        _propRings = rings;
        _propLabel = rings is null ? null : label;
        _propLabelAt = labelAt;
        if (rings is null) _propView = null;
        if (rings is not null) Enabled = true;
    }

    /// <summary>The clicked propeller's suction-on-hull and disc rendering,
    /// or null for none.</summary>
    public void ShowPropellerView(PropellerDiskView? view)
    {
        // The view's label replaces the shown one only while rings are present.
        _propView = view;
        // The label follows the chosen propeller while rings are shown.
        if (view is not null && _propRings is not null) _propLabel = view.Label;
    }

    // The suction hull shows while the disc layer is on, a suction hull is
    // present, and only at a running attitude or scene.
    private bool SuctionShown =>
        Options.PropellerDisc && _propView?.SuctionHull is not null
        && (_attitude is not null || _scene is not null);

    /// <summary>Controls-off: the displays are state the toolbar holds, and
    /// toggling the control removes them; static marks stay.</summary>
    public void ClearSelection()
    { _attitude = null; _scene = null; _propRings = null; _propView = null; _propLabel = null; Enabled = _staticCg is not null || _staticCb is not null || _heeled is not null; }

    /// <summary>The heeled-hull view; the given hull object is hidden while it shows.</summary>
    public void ShowHeeled(HeeledView view, Guid hullObject)
    { _heeled = view; _heeledHide = hullObject; Enabled = true; }

    /// <summary>
    /// Resets every view and disables the conduit. _heeledHide stays set but is ignored while
    /// _heeled is null.
    /// </summary>
    public void Clear() { _heeled = null; _attitude = null; _scene = null; _staticCg = null; _staticCb = null; _propRings = null; _propView = null; _propLabel = null; _hide = Guid.Empty; Enabled = false; }

    // The displaced hull paints Cp only while Pressure is on AND the scene
    // holds a pressure hull.
    private bool PressureShown => Options.Pressure && _scene is { PressureHull.Vertices.Count: > 0 };

    // The running hull: shown when the flag is on at an attitude or scene,
    // and whenever the pressure on it or a propeller's suction is in play.
    // ONE predicate for all sites below.
    private bool PosedHullShown =>
        (Options.RunningHull && (_attitude is not null || _scene is not null))
        || PressureShown || SuctionShown;

    // The viewport's size, said once.
    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        // Each handler returns unless the draw is for this conduit's document and the conduit is
        // not hidden.
        if (!Mine(e)) return;
        // The heeled view alone sets the box, matching the draw handlers that return after drawing
        // it.
        if (_heeled is { } hv) { e.IncludeBoundingBox(hv.Bounds); return; }
        // The scene's box counts only while one of its layers is actually drawn.
        if (_scene is not null)
            // FreeSurface, Streamlines or Pressure: the scene's own box.
            if (Options.FreeSurface || Options.Streamlines || PressureShown)
                e.IncludeBoundingBox(_scene.Bounds);
        if (_attitude is not null) e.IncludeBoundingBox(_attitude.Bounds);
        // The static marks: a point's own box.
        if (_staticCg is Point3d cg) e.IncludeBoundingBox(new BoundingBox(cg, cg));
        if (_staticCb is Point3d cb) e.IncludeBoundingBox(new BoundingBox(cb, cb));
        // The ring boxes count only while the disc layer is on.
        if (_propRings is { } prs && Options.PropellerDisc)
            foreach (var ring in prs)
                e.IncludeBoundingBox(ring.GetBoundingBox(false));
    }

    // The view draws ITS OWN hull — suppress the baked one's draw, per id,
    // for whichever view runs. Mine() first: a second document's conduit
    // may still hold an id from this one.
    protected override void PreDrawObject(DrawObjectEventArgs e)
    {
        // Mine() comes first, so an id held from another document never hides an object here.
        if (!Mine(e) || e.RhinoObject is null) return;
        // The heeled view hides its own hull. The level hull is hidden only while the posed hull
        // replaces it, so the baked one reappears otherwise.
        bool suppress = _heeled is not null
            ? e.RhinoObject.Id == _heeledHide
            : PosedHullShown && e.RhinoObject.Id == _hide;
        if (suppress) e.DrawObject = false;
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        if (!Mine(e)) return;

        // The heeled view is drawn alone, and nothing else in this pass follows it.
        if (_heeled is { } heeled)
        {
            // ONE object, the shaded hull, and above it the waterline.
            e.Display.DrawMeshShaded(heeled.Hull, _hullMaterial);
            e.Display.DrawPolyline(heeled.Waterline, WaterlineColour, 2);
            return;
        }

        FlowScene? scene = _scene;
        // Every way into this branch needs an attitude or a scene, so the fallback to scene.Hull
        // below always finds one. Suction wins over pressure, which wins over the plain hull.
        if (PosedHullShown)
        {
            // Suction before pressure before the plain shaded hull. A displayed
            // suction hull implies a scene or a running attitude.
            if (SuctionShown)
                e.Display.DrawMeshFalseColors(_propView!.SuctionHull);
            else if (PressureShown)
                e.Display.DrawMeshFalseColors(scene!.PressureHull);
            else
                // ONE object with the hull material; chrome passes still go over it.
                e.Display.DrawMeshShaded(_attitude?.Hull ?? scene!.Hull, _hullMaterial);
            // the design waterline stands while no free surface covers it
            if (_attitude is not null && (scene is null || !Options.FreeSurface))
                e.Display.DrawPolyline(_attitude.Waterline, WaterlineColour, 2);
        }

        // The scene goes over the hull, so the free surface and streamlines cover it.
        DrawScene(e, scene);

        // The inflow map, over the Cp/suction disc and under the rings,
        // depth testing off.
        Mesh? inflow = _propView?.InflowDisc;
        // The inflow map is drawn after the scene and before the rings, with depth testing off so
        // the hull does not hide it.
        if (inflow is not null && _propRings is not null && Options.PropellerDisc)
        {
            e.Display.PushDepthTesting(false);
            e.Display.DrawMeshFalseColors(inflow);
            e.Display.PopDepthTesting();
        }

        // The propeller discs, on top, depth testing off. One pass, every
        // marked propeller.
        if (_propRings is { } propRings && Options.PropellerDisc)
        {
            // The rings are drawn last, with depth testing off, so they stay visible through the
            // hull.
            e.Display.PushDepthTesting(false);
            foreach (var ring in propRings)
                e.Display.DrawCurve(ring, PropRingColour, 2);
            e.Display.PopDepthTesting();
        }
    }

    private void DrawScene(DrawEventArgs e, FlowScene? s)
    {
        if (s is null) return;
        if (Options.FreeSurface) e.Display.DrawMeshFalseColors(s.FreeSurface);
        if (!Options.Streamlines) return;

        var vp = e.Viewport;
        bool perspective = vp.IsPerspectiveProjection;
        Point3d cam = vp.CameraLocation;
        Vector3d lookAway = -vp.CameraDirection;
        // Line width falls as density rises: 16 or fewer per side gives 3 px, up to 32 gives 2 px,
        // more gives 1 px.
        int width = s.StreamlinesPerSide <= 16 ? 3 : s.StreamlinesPerSide <= 32 ? 2 : 1;
        // Over the pressure surface: ONE ink, never the speed ramp.
        bool overCp = PressureShown;

        // Depth testing is off for the streamlines, so the normal test below is what hides their
        // far side.
        e.Display.PushDepthTesting(false);
        foreach (var sl in s.Streamlines)
            for (int i = 0; i + 1 < sl.Line.Count; i++)
            {
                // Segments beyond the normals array are drawn without culling.
                Point3d a = sl.Line[i];
                // Hemisphere culling: drop any segment whose normal faces AWAY
                // from the viewer (normal · toCamera ≤ 0). Perspective uses the
                // direction to the camera; orthographic the reversed camera
                // direction.
                if (i < sl.Normals.Length &&
                    sl.Normals[i] * (perspective ? cam - a : lookAway) <= 0)
                    continue;
                // A colour array shorter than the line repeats its last colour.
                e.Display.DrawLine(a, sl.Line[i + 1],
                    overCp ? StreamlineInk : sl.Colours[Math.Min(i, sl.Colours.Length - 1)],
                    width);
            }
        e.Display.PopDepthTesting();
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        // The screen-space layer follows the same heeled-first rule as the world pass.
        if (!Mine(e)) return;

        if (_heeled is { } heeled)
        {
            // Screen space, ON TOP: the lever and the vertical through B,
            // then the marks and the label.
            e.Display.PushDepthTesting(false);
            // The lever and the vertical through B are drawn with depth testing off so the hull
            // does not cover them.
            e.Display.DrawLine(heeled.BVertical, CbColour, 1);
            e.Display.DrawLine(heeled.Lever, LeverColour, 4);
            e.Display.PopDepthTesting();

            DrawMark(e, heeled.G, CgColour, "G", above: true);
            DrawMark(e, heeled.B, CbColour, "B", above: false);
            InkText(e, heeled.Label, new Point2d(16, 28), 14);
            // In the heeled view no attitude label, legend or propeller label is drawn.
            return;
        }

        AttitudeView? view = _attitude;
        if (view is not null)
            InkText(e, view.Label, new Point2d(16, 28), 14);

        // CG/CB: the attitude's poses when the running display has one, else the
        // static mark; the lift block is running-only.
        bool hasAtt = _attitude is not null;
        // With an attitude present, its CG is used even when null. The static mark is then not
        // shown.
        if (Options.Cg && (hasAtt ? _attitude!.Cg : _staticCg) is Point3d cgAt)
            DrawMark(e, cgAt, CgColour, "CG", above: true);
        if (Options.Cb && (hasAtt ? _attitude!.Cb : _staticCb) is Point3d cbAt)
            DrawMark(e, cbAt, CbColour, "CB", above: false);

        if (Options.Lift && _attitude is { } drawn)
        {
            // Screen-space, over the world: the hydrostatic lift made visible.
            e.Display.PushDepthTesting(false);
            // Planing strokes first, then the outlines in the arrow colour,
            // then the arrows with their heads.
            foreach (var s in drawn.PlaningStrokes) e.Display.DrawLine(s, PlaningColour, 1);
            foreach (var o in drawn.PlaningOutlines) e.Display.DrawPolyline(o, LiftColour, 2);
            foreach (var a in drawn.LiftArrows)
            {
                e.Display.DrawLine(a, LiftColour, 3);
                e.Display.DrawArrowHead(a.To, a.Direction, LiftColour, 18, 0);
            }
            e.Display.PopDepthTesting();

            // One label, placed at the first arrow, stands for all the arrows.
            if (drawn.LiftArrows.Count > 0)
            {
                Line first = drawn.LiftArrows[0]; // the legend summary — one tag
                Point2d from = e.Viewport.WorldToClient(first.From);
                InkText(e, drawn.LiftLabel, new Point2d(from.X + 8, from.Y + 4), 12);
                // A clear mark on the first arrow's start.
                DrawMark(e, first.From, LiftColour, "CL", above: true);
            }
        }

        // The colour scales, stacking bottom-up. Items are (caption, t→Color,
        // lo, mid, hi) so every legend shares DrawScale.
        var scales = new List<(string Caption, Func<double, Color> Colour, string Lo, string Mid, string Hi)>();
        FlowScene? scene = _scene;
        if (scene is not null)
        {
            // Cp only while the pressure surface is what's painted.
            if (PressureShown && !SuctionShown)
            {
                // The Cp legend is left out while suction is shown, because both use the same
                // CpColour ramp.
                string f = scene.CpRange.ToString("F2", Inv);
                string extremes = $"{scene.CpExtremes.Min.ToString("+0.00;-0.00", Inv)} to {scene.CpExtremes.Max.ToString("+0.00;-0.00", Inv)}";
                scales.Add(("pressure coefficient Cp, linear model (provisional); hull " + extremes,
                    FlowScene.CpColour, "≤ -" + f, "0", "≥ +" + f));
            }
            // The free surface's legend uses the scene's own colour range.
            if (Options.FreeSurface)
            {
                // The colour range is in metres and the legend in millimetres. One decimal is used
                // below 10 mm: 0.0045 m shows 4.5, 0.025 m shows 25.
                string f = 1000 * scene.ColourRange is { } mm
                    ? mm.ToString(scene.ColourRange < 0.01 ? "F1" : "F0", Inv) : "";
                string caption = scene.IsEquivalentField
                    ? "equivalent symmetric hull's wave elevation"
                    : scene.IsCatamaran ? "wave elevation, both demihulls" : "wave elevation";
                scales.Add((caption + ", true scale (waves drawn x" + scene.Exaggeration.ToString("F1", Inv) + ")",
                    t => FlowScene.WaveColour(t, scene.Colours), "-" + f + " mm", "0", "+" + f + " mm"));
            }
            // Hull flow speed over ship speed, centred on 1.0 at t = 0 — over
            // the streamlines, unless the pressure surface is shown.
            if (Options.Streamlines && !PressureShown)
            {
                // t from −1 to 1 maps to speed ratios 1 − Span to 1 + Span.
                const double Span = FlowScene.SpeedColourSpan;
                scales.Add(("hull flow speed / ship speed (streamlines)",
                    t => FlowScene.SpeedColour(1 + Span * t),
                    (1 - Span).ToString("F2", Inv), "1", (1 + Span).ToString("F2", Inv)));
            }
        }

        // The per-propeller lines where the click was, screen-space like the
        // other marks. Their own guard: they are the disc mark's, not the scene's.
        if (_propLabel is { } propLabel && _propRings is not null && Options.PropellerDisc)
        {
            // The lines stack 18 px apart, starting 40 px above the click point, with the first
            // line in 13 px text.
            Point2d atc = e.Viewport.WorldToClient(_propLabelAt);
            for (int i = 0; i < propLabel.Length; i++)
                InkText(e, propLabel[i], new Point2d(atc.X + 12, atc.Y - 40 + 18 * i),
                    i == 0 ? 13 : 12);
        }

        // The suction legend appears with the suction hull, with the range
        // actually painted.
        if (SuctionShown && _propView is { } pv)
        {
            string band = pv.RangeKpa.ToString("G3", Inv);
            // A non-finite minimum leaves out the hull extremes and shows only the band.
            string actual = double.IsFinite(pv.MinKpa)
                ? $", hull {pv.MinKpa.ToString("+0.0;-0.0", Inv)} to {pv.MaxKpa.ToString("+0.0;-0.0", Inv)}" : "";
            scales.Add(("propeller suction p' (kPa)" + actual,
                FlowScene.CpColour, "≤ -" + band, "0", "≥ +" + band));
        }
        // EXPERIMENTAL inflow scale: shown only while the inflow map is up.
        if (_propView?.InflowDisc is not null && _propRings is not null && Options.PropellerDisc)
        {
            // The inflow ramp spans 0.91 to 1.09.
            const double Span = 0.09;
            scales.Add(("EXPERIMENTAL inflow V_A/V at the disc (blue slower)",
                t => WakeDisc.Colour(1 + Span * t),
                (1 - Span).ToString("F2", Inv), "1", (1 + Span).ToString("F2", Inv)));
        }

        // Tight box = text width, floored: the widest caption sets the column.
        int boxW = ScaleWidth;
        // Every box shares one width: at least ScaleWidth, widened to the widest caption plus 12
        // px.
        foreach (var s in scales)
            boxW = Math.Max(boxW, e.Display.Measure2dText(s.Caption, new Point2d(0, 0), false, 0, 12, "Arial").Width + 12);

        // Scales stack upward in the order added. The first sits 46 px above the bottom, each next
        // one 56 px higher.
        int y0 = e.Viewport.Bounds.Height - 46;
        foreach (var s in scales)
        {
            DrawScale(e, y0, boxW, s.Caption, s.Colour, s.Lo, s.Mid, s.Hi);
            y0 -= 56;
        }
    }

    // A translucent light backing behind screen text.
    private static void Backing(DrawEventArgs e, Rectangle r) =>
        e.Display.Draw2dRectangle(r, Color.Transparent, 0, Color.FromArgb(215, 250, 250, 250));

    private static void InkText(DrawEventArgs e, string text, Point2d at, int height)
    {
        Rectangle m = e.Display.Measure2dText(text, at, false, 0, height, "Arial");
        // Min and max are taken in case the measured rectangle comes back flipped.
        int l = Math.Min(m.Left, m.Right), r = Math.Max(m.Left, m.Right);
        int t = Math.Min(m.Top, m.Bottom), bt = Math.Max(m.Top, m.Bottom);
        // Degenerate measurement: floor to the em heuristic.
        if (r - l < 2 || bt - t < 2) { l = (int)at.X; r = l + (int)(0.6 * height * text.Length); t = (int)at.Y; bt = t + height + 2; }
        // When the measurement is degenerate, width falls back to 0.6·height per character: 10
        // characters at 12 px give 72 px.
        Backing(e, new Rectangle(l - 3, t - 2, r - l + 6, bt - t + 4));
        e.Display.Draw2dText(text, Ink, at, false, height);
    }

    private static void DrawScale(DrawEventArgs e, int y0, int boxW, string caption,
        Func<double, Color> colour, string lo, string mid, string hi)
    {
        const int barW = 180;
        // Right-aligned 140 px plus the box width from the right edge, but never closer than 10 px
        // to the left edge.
        int x = Math.Max(10, e.Viewport.Bounds.Width - 140 - boxW);
        Backing(e, new Rectangle(x - 6, y0 - 20, boxW, 50));

        // 36 swatches, 6 px wide and placed every 5 px, so neighbours overlap and leave no gaps.
        for (int i = 0; i < 36; i++)
        {
            // Each swatch samples t at its centre, from −0.972 to +0.972.
            Color c = colour(-1 + 2 * (i + 0.5) / 36);
            e.Display.Draw2dRectangle(new Rectangle(x + i * barW / 36, y0, 6, 10),
                c, 0, c);
        }
        // The outline goes over the swatches so their edges stay tidy.
        e.Display.Draw2dRectangle(new Rectangle(x, y0, barW, 10),
            Ink, 1, Color.Transparent);
        e.Display.Draw2dText(caption, Ink, new Point2d(x, y0 - 16), false, 12);
        e.Display.Draw2dText(lo, Ink, new Point2d(x, y0 + 10 + 4), false, 11);
        int midW = e.Display.Measure2dText(mid, new Point2d(0, 0), false, 0, 11, "Arial").Width;
        int hiW = e.Display.Measure2dText(hi, new Point2d(0, 0), false, 0, 11, "Arial").Width;
        e.Display.Draw2dText(mid, Ink, new Point2d(x + barW / 2 - midW / 2, y0 + 10 + 4), false, 11);
        e.Display.Draw2dText(hi, Ink, new Point2d(x + barW - hiW, y0 + 10 + 4), false, 11);
    }

    private static void DrawMark(DrawEventArgs e, Point3d at, Color c, string label, bool above)
    {
        // The point is drawn without depth testing so it shows through the hull.
        e.Display.PushDepthTesting(false);
        e.Display.DrawPoint(at, PointStyle.X, 7, c);
        e.Display.PopDepthTesting();
        Point2d p = e.Viewport.WorldToClient(at);
        float x = (float)p.X, y = (float)p.Y;
        // A 24 px crosshair in screen space, the same size at any zoom.
        e.Display.Draw2dLine(new PointF(x - 12, y), new PointF(x + 12, y), c, 1);
        e.Display.Draw2dLine(new PointF(x, y - 12), new PointF(x, y + 12), c, 1);
        InkText(e, label, new Point2d(x + 12 + 3, above ? y - 12 - 6 : y + 4), 12);
    }
}
