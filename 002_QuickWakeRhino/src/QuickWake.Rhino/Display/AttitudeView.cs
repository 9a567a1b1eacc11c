using System;
using System.Globalization;
using Rhino.Display;
using Rhino.Geometry;
using QuickWake.Core;
using QuickWake.Rhino.Geometry;
using RhGeo = Rhino.Geometry;

namespace QuickWake.Rhino.Display;

/// <summary>
/// The hull posed on the solver's answer for a speed point, with its
/// waterline, CG and centre of buoyancy. In heeled convention the model
/// stays upright and the Earth-fixed frame leans instead; the label then
/// gives the heel as well as the trim.
/// </summary>
public sealed class AttitudeView
{
    public Mesh Hull { get; private init; } = new();
    public Polyline Waterline { get; private init; } = new();
    public Point3d Cg { get; private init; }
    public Point3d? Cb { get; private set; }
    public (double dx, double dz)? CbShift { get; private set; }
    public bool IsHeeled => _heeled;
    public string Label { get; private init; } = "";
    public BoundingBox Bounds { get; private set; } = BoundingBox.Empty;
    public System.Collections.Generic.IReadOnlyList<Line> LiftArrows { get; private init; } = System.Array.Empty<Line>();
    public string LiftLabel { get; private set; } = "";
    public System.Collections.Generic.IReadOnlyList<Polyline> PlaningOutlines { get; private set; } = System.Array.Empty<Polyline>();
    public System.Collections.Generic.IReadOnlyList<Line> PlaningStrokes { get; private set; } = System.Array.Empty<Line>();
    /// <summary>
    /// Three values per vertex (x, y, z) in solver axes, in the vertex order of CopyHalfMesh.
    /// Heeled views keep this empty.
    /// </summary>
    private double[] _posedXyz = [];
    private HullSetup _setup = null!;
    private double _wl;
    private SpeedPoint _point = null!;
    private const double PlaningDepthPerMeanLoad = 0.08;
    private bool _heeled;

    /// <summary>The posed half hull at the displayed speed.</summary>
    public Mesh PosedHalf()
    {
        // Relies on CopyHalfMesh giving the same vertex count and order that PosedVertices
        // produced. This only applies to upright views, because a heeled view holds no posed
        // coordinates.
        var half = _setup.CopyHalfMesh();
        // Double precision keeps the posed solver coordinates from being rounded to float.
        half.Vertices.UseDoublePrecisionVertices = true;
        for (var i = 0; i < half.Vertices.Count; i++)
            half.Vertices.SetVertex(i, _posedXyz[3 * i], _posedXyz[3 * i + 1], _posedXyz[3 * i + 2]);
        return half;
    }

    /// <summary>
    /// Centre of buoyancy of the posed half hull in model coordinates, and
    /// its shift from the Hydrostatics values in solver axes. Nothing in
    /// heeled convention. Safe to run off the UI thread.
    /// </summary>
    public (RhGeo.Point3d? point, (double dx, double dz)? shift) ComputeCb()
    {
        if (_heeled) return (null, null);
        var point = SubmergedCentroid(PosedHalf(), _wl);
        if (point is not { } c) return (null, null);
        // The section centroid has Y = 0 because it works on |y|. This places it midway between
        // twin hulls, or on the centreline when the offset is 0.
        var p = new Point3d(c.X, 0.5 * _setup.TwinOffsetY, c.Z);
        p.Transform(_setup.Frame.FromSolver);
        var h = _setup.Hydrostatics;
        // The shift stays in solver axes and is measured before the transform to the model.
        return (p, (c.X - h.LcbX, c.Z - h.VcbZ));
    }

    public void ApplyCb((RhGeo.Point3d? point, (double dx, double dz)? shift) r)
    {
        Cb = r.point;
        CbShift = r.shift;
    }

    /// <summary>
    /// The planing load at the displayed speed, drawn below the hull bottom:
    /// an outline per hull and a vertical stroke at every station that
    /// carries load. Nothing in heeled convention or without a weight.
    /// </summary>
    public bool PlaningLoadDone { get; private set; }

    public (PlaningLoad? load, RhGeo.Polyline[] outlines, RhGeo.Line[] strokes) ComputePlaningLoad()
    {
        var none = (null as PlaningLoad, System.Array.Empty<RhGeo.Polyline>(), System.Array.Empty<RhGeo.Line>());
        SpeedPoint? point;
        // Heeled is tested first, so _point, which a heeled view never sets, is not read there.
        if (_heeled || (point = _point)?.Support is not { WeightN: > 0 })
            return none;
        var load = _setup.Hull.PlaningLoadAt(point, bins: 80);
        if (load is null) return none;
        var half = PosedHalf();
        var bb = half.GetBoundingBox(true);
        var hydrostatics = _setup.Hydrostatics;
        // The number of hulls sharing the weight.
        var counts = _setup.TwinOffsetY != 0 ? 2 : 1;
        // Depth per unit of load: a fixed fraction of the waterline length
        // squared over the weight each hull carries.
        var l = hydrostatics.LengthWl;
        // Example: with LengthWl 10 m, WeightN 2000 N and twin hulls (1000 N each), depthScale =
        // 0.08 * 100 / 1000 = 0.008, so a load of 125 draws 1 m deep.
        var depthScale = PlaningDepthPerMeanLoad * l * l / (point.Support.WeightN / counts);
        var surface = new System.Collections.Generic.List<(Point3d p, double load)>();
        // Bottom height at each station from the lowest point of the mesh
        // section there.
        for (var i = 0; i < load.Load.Length; i++)
        {
            // The centre of bin i, measured from LCG by the bin's lever.
            var xs = hydrostatics.LcgX + load.Lever0M + (i + 0.5) * load.WidthM;
            // Stations on or outside the hull's length get no point, so the outline can be shorter
            // than the bins.
            if (xs <= bb.Min.X || xs >= bb.Max.X) continue;
            var plane = new RhGeo.Plane(new Point3d(xs, 0, 0), Vector3d.XAxis);
            var crossing = RhGeo.Intersect.Intersection.MeshPlane(half, plane);
            var zBottom = double.PositiveInfinity;
            if (crossing is not null)
                foreach (var line in crossing)
                    foreach (var v in line)
                        zBottom = Math.Min(zBottom, v.Z);
            if (!double.IsFinite(zBottom)) continue;
            // Negative load is drawn at zero depth.
            surface.Add((new Point3d(xs, 0, zBottom), Math.Max(0.0, load.Load[i]) * depthScale));
        }
        // An outline needs at least two stations.
        if (surface.Count < 2) return none;
        var toFrame = _setup.Frame.FromSolver;
        var outlines = new System.Collections.Generic.List<RhGeo.Polyline>();
        var strokes = new System.Collections.Generic.List<RhGeo.Line>();
        var side = _setup.TwinOffsetY != 0
            ? new[] { 0.0, _setup.TwinOffsetY }
            : new[] { 0.0 };
        foreach (var y in side)
        {
            // The outline starts and ends on the hull bottom so that it closes against the keel
            // line.
            var outline = new RhGeo.Polyline
            {
                new Point3d(surface[0].p.X, y, surface[0].p.Z)
            };
            foreach (var (surfacePoint, depth) in surface)
            {
                var up = new Point3d(surfacePoint.X, y, surfacePoint.Z);
                var under = new Point3d(surfacePoint.X, y, surfacePoint.Z - depth);
                outline.Add(under);
                // Stations with no load add an outline point but no stroke.
                if (depth > 0) strokes.Add(new RhGeo.Line(up, under));
            }
            outline.Add(new Point3d(surface[^1].p.X, y, surface[^1].p.Z));
            outline.Transform(toFrame);
            outlines.Add(outline);
        }
        // Line is a struct, so each transformed copy must be written back.
        for (var i = 0; i < strokes.Count; i++)
        {
            var s = strokes[i];
            s.Transform(toFrame);
            strokes[i] = s;
        }
        return (load, outlines.ToArray(), strokes.ToArray());
    }

    /// <summary>Must run on the UI thread: updates Bounds and the lift
    /// label.</summary>
    public void ApplyPlaningLoad((PlaningLoad? load, RhGeo.Polyline[] outlines, RhGeo.Line[] strokes) r)
    {
        // This is set even when there is no load, so the result counts as computed.
        PlaningLoadDone = true;
        if (r.load is null) return;
        PlaningOutlines = r.outlines;
        PlaningStrokes = r.strokes;
        var bb = Bounds;
        foreach (var o in r.outlines) bb.Union(o.BoundingBox);
        Bounds = bb;
        var inv = CultureInfo.InvariantCulture;
        // The planing text is only appended when the lift label already holds text.
        if (LiftLabel.Length > 0) LiftLabel += $"; planing pressure (Morabito, weight {r.load.Weight.ToString("F2", inv)}) "
            + $"{r.load.LiftN.ToString("F1", inv)} N, drawn below the keel";
    }

    /// <summary>The view for one speed point; heeled setups and points
    /// go to the heeled build.</summary>
    public static AttitudeView Build(HullSetup setup, SpeedPoint p, string speedText)
    {
        // Both must be heeled. A heeled setup with an upright point uses the upright build.
        if (setup.Heel is not null && p.Heel != null)
            return BuildHeeled(setup, p, speedText);
        // wl is in solver coordinates, like posedXyz.
        var (posedXyz, wl) = setup.Hull.PosedVertices(p);
        var local = setup.CopyHalfMesh();
        local.Vertices.UseDoublePrecisionVertices = true;
        for (var i = 0; i < local.Vertices.Count; i++)
            local.Vertices.SetVertex(i, posedXyz[3 * i], posedXyz[3 * i + 1], posedXyz[3 * i + 2]);
        // The twin is translated in solver axes before both hulls go to the model frame.
        var hull = FlowScene.Mirror(local);
        if (setup.TwinOffsetY != 0)
        {
            var other = hull.DuplicateMesh();
            other.Translate(0, setup.TwinOffsetY, 0);
            hull.Append(other);
        }
        var hullBox = hull.GetBoundingBox(true);
        // Example: a hull box 10 x 2 gives xOff = 1.5 and wlY = max(1.2, 1.0) = 1.2, so a narrow
        // hull still gets a panel at least 10% of its length wide on each side.
        const double xFrac = 0.15, yFrac = 0.6, yFloor = 0.1;
        var xOff = xFrac * hullBox.Diagonal.X;
        var wlY = Math.Max(yFrac * hullBox.Diagonal.Y, yFloor * hullBox.Diagonal.X);
        var pts = new[]
        {
            new Point3d(hullBox.Min.X - xOff, hullBox.Min.Y - wlY, wl),
            new Point3d(hullBox.Max.X + xOff, hullBox.Min.Y - wlY, wl),
            new Point3d(hullBox.Max.X + xOff, hullBox.Max.Y + wlY, wl),
            new Point3d(hullBox.Min.X - xOff, hullBox.Max.Y + wlY, wl),
            new Point3d(hullBox.Min.X - xOff, hullBox.Min.Y - wlY, wl),
        };
        var waterline = new Polyline(pts);
        var toModel = setup.Frame.FromSolver;
        hull.Transform(toModel);
        waterline.Transform(toModel);
        var hyd = setup.Hydrostatics;
        var lateralOffset = 0.5 * setup.TwinOffsetY;
        // CG in solver axes, raised by heave, midway between twin hulls.
        var cgModel = new Point3d(hyd.LcgX, lateralOffset, hyd.VcgZ + p.HeaveM);
        cgModel.Transform(toModel);
        var box = hull.GetBoundingBox(false);
        box.Union(waterline.BoundingBox);
        var inv = CultureInfo.InvariantCulture;
        var (lifts, liftText) = LiftArrowsFor(setup, p, local, wl, toModel, inv);
        // Bounds include the arrows so that long arrows are not clipped.
        foreach (var a in lifts)
        {
            box.Union(a.From);
            box.Union(a.To);
        }
        return new AttitudeView
        {
            Hull = hull,
            Waterline = waterline,
            Label = $"V = {speedText}"
                + $"    trim {Math.Abs(p.TrimDeg).ToString("F2", inv)} deg bow {(p.TrimDeg < 0 ? "down" : "up")}"
                + $"    " + $"CG {(p.HeaveM < 0 ? "sinks" : "rises")} {Math.Abs(p.HeaveM * 1000).ToString("F1", inv)} mm",
            Bounds = box,
            Cg = cgModel,
            LiftArrows = lifts,
            LiftLabel = liftText,
            _setup = setup,
            _point = p,
            _posedXyz = posedXyz,
            _wl = wl,
        };
    }

    /// <summary>
    /// The heeled pose of the rest mesh at a point's attitude and the
    /// transform that produced it: the model stays upright and the
    /// Earth-fixed frame leans (HeeledView.EarthFromHull), so the heel and
    /// the trim are visible together.
    /// </summary>
    internal static (Transform toView, Mesh posed) HeeledPose(HullSetup setup, SpeedPoint p)
    {
        var hyd = setup.Hydrostatics;
        var heel = setup.Heel!.Geometry;
        var cg = new Point3d(hyd.LcgX, 0, hyd.VcgZ);
        var trim = p.TrimDeg;
        // The plane is skewed, so its level is taken along its normal.
        var normal = Stability.UpNormal(heel.HeelDeg, trim);
        // The plane n·x = C lies at a normal distance of (VcgZ - WaterlineZ + heave) from the CG,
        // so heave moves it without changing its tilt.
        var waterplaneC = normal.Item1 * cg.X + normal.Item2 * cg.Y + normal.Item3 * cg.Z
            - (cg.Z - hyd.WaterlineZ + p.HeaveM);
        var waterAt0 = new GzPoint(heel.HeelDeg, double.NaN, trim, true)
        {
            WaterplaneC = waterplaneC,
        };
        var toView = HeeledView.EarthFromHull(waterAt0, hyd.WaterlineZ, cg);
        var rest = HeeledView.RestMesh(setup);
        rest.Transform(toView);
        return (toView, rest);
    }

    /// <summary>
    /// The hull at a heeled point: the model stays upright and the
    /// Earth-fixed frame leans (HeeledView.EarthFromHull), so the heel
    /// and the trim are visible together.
    /// </summary>
    private static AttitudeView BuildHeeled(HullSetup setup, SpeedPoint p, string speedText)
    {
        var hyd = setup.Hydrostatics;
        var heel = setup.Heel!.Geometry;
        var cg = new Point3d(hyd.LcgX, 0, hyd.VcgZ);
        var trim = p.TrimDeg;
        var (toView, hull) = HeeledPose(setup, p);
        // Waterline panel, same proportions as the upright view.
        var box = hull.GetBoundingBox(true);
        const double xFrac = 0.15, yFrac = 0.6, yFloor = 0.1;
        var xOff = xFrac * box.Diagonal.X;
        var panelY = Math.Max(yFrac * box.Diagonal.Y, yFloor * box.Diagonal.X);
        // The Earth frame has already leaned, so the water stays level at the rest waterline
        // height.
        var z0 = hyd.WaterlineZ;
        var pts = new[]
        {
            new Point3d(box.Min.X - xOff, box.Min.Y - panelY, z0),
            new Point3d(box.Max.X + xOff, box.Min.Y - panelY, z0),
            new Point3d(box.Max.X + xOff, box.Max.Y + panelY, z0),
            new Point3d(box.Min.X - xOff, box.Max.Y + panelY, z0),
            new Point3d(box.Min.X - xOff, box.Min.Y - panelY, z0),
        };
        var waterline = new Polyline(pts);
        // The CG takes the same two transforms as the hull, view first and then model, so it stays
        // on the posed hull.
        var cgModel = cg;
        cgModel.Transform(toView);
        var toModel = setup.Frame.FromSolver;
        hull.Transform(toModel);
        waterline.Transform(toModel);
        cgModel.Transform(toModel);
        var box2 = hull.GetBoundingBox(false);
        box2.Union(waterline.BoundingBox);
        var inv = CultureInfo.InvariantCulture;
        return new AttitudeView
        {
            Hull = hull,
            Waterline = waterline,
            Label = $"V = {speedText}    heel {heel.HeelDeg.ToString("F1", inv)} deg"
                + $"    trim {Math.Abs(trim).ToString("F2", inv)} deg bow " + (trim < 0 ? "down" : "up")
                + $"    CG {(p.HeaveM < 0 ? "sinks" : "rises")} {Math.Abs(p.HeaveM * 1000).ToString("F1", inv)} mm",
            Bounds = box2,
            Cg = cgModel,
            _setup = setup,
            _posedXyz = [],
            _wl = z0,
            _heeled = true,
        };
    }

    /// <summary>
    /// The solver's dynamic lift as one arrow per hull at its lever from the
    /// CG, pointing up or down with its sign, and a line of text with its
    /// size, its share of the weight and its position. Nothing when the
    /// support values are not finite or there is no weight.
    /// </summary>
    private static (Line[] arrows, string text) LiftArrowsFor(
        HullSetup setup, SpeedPoint p, Mesh posedHalf, double wl,
        Transform toModel, IFormatProvider inv)
    {
        var s = p.Support;
        // !(WeightN > 0) also rejects a NaN weight.
        if (!double.IsFinite(s.DynamicN) || !double.IsFinite(s.DynamicLeverM) || !(s.WeightN > 0))
            return ([], "");
        var hyd = setup.Hydrostatics;
        // Below 5% of the weight the lever is not used, and the arrow is drawn at the CG.
        var lever = Math.Abs(s.DynamicFraction) >= 0.05 ? s.DynamicLeverM : 0.0;
        var xLift = hyd.LcgX + lever;
        // On the hull bottom when the hull spans that station, otherwise at
        // the waterline.
        var bb = posedHalf.GetBoundingBox(true);
        var z = wl;
        // Strict bounds: a lift exactly at the hull ends is drawn at the waterline.
        var onHull = xLift > bb.Min.X && xLift < bb.Max.X;
        if (onHull)
        {
            var plane = new RhGeo.Plane(new Point3d(xLift, 0, 0), Vector3d.XAxis);
            var hit = RhGeo.Intersect.Intersection.MeshPlane(posedHalf, plane);
            var minZ = double.PositiveInfinity;
            if (hit is not null)
                foreach (var line in hit)
                    foreach (var q in line)
                        minZ = Math.Min(minZ, q.Z);
            if (double.IsFinite(minZ)) z = minZ;
        }
        var length = hyd.LengthWl;
        var frac = s.DynamicFraction;
        // Example: frac 0.3 with LengthWl 10 gives 1.5 m. Arrow lengths are clamped to 0.4..5 m so
        // that tiny or huge lifts stay visible.
        var arrowLen = Math.Clamp(Math.Abs(frac) * 0.5 * length, 0.04 * length, 0.5 * length);
        var up = s.DynamicN >= 0;
        var arrows = new System.Collections.Generic.List<Line>();
        foreach (var yAxis in setup.TwinOffsetY != 0 ? new[] { 0.0, setup.TwinOffsetY } : new[] { 0.0 })
        {
            var from = new Point3d(xLift, yAxis, z);
            var lineModel = new Line(from, new Point3d(xLift, yAxis,
                z + (up ? arrowLen : -arrowLen)));
            lineModel.Transform(toModel);
            arrows.Add(lineModel);
        }
        var hullsWord = arrows.Count > 1 ? "2 x " : "";
        // The total is split evenly per hull.
        var each = s.DynamicN / arrows.Count;
        var where = Math.Abs(frac) >= 0.05
            ? (Math.Abs(s.DynamicLeverM) < 0.0005 ? "at the CG"
                : Math.Abs(s.DynamicLeverM).ToString("F3", inv) + " m "
                  + (s.DynamicLeverM > 0 ? "ahead of" : "behind") + " the CG")
            : "too small to place (drawn at the CG)";
        return (arrows.ToArray(),
            $"dynamic lift {hullsWord}{each.ToString("F1", inv)} N "
            + $"({(100 * frac).ToString("F0", inv)} % of weight), {where}"
            + (onHull ? "" : " (off the hull)")
            + (p.AttitudeFixed ? "; captive: not balanced" : ""));
    }

    /// <summary>Centroid of the part of a <see cref="HullSetup.CopyHalfMesh"/> below
    /// the waterline <paramref name="wl"/>, from the submerged areas of 240 sections
    /// cut across its length with <see cref="RhGeo.Intersect.Intersection.MeshPlane"/>.
    /// <paramref name="wl"/> must be in the mesh's coordinates. Null when nothing
    /// is submerged.</summary>
    private static RhGeo.Point3d? SubmergedCentroid(RhGeo.Mesh half, double wl)
    {
        var bb = half.GetBoundingBox(true);
        var steps = 240;
        var step = (bb.Max.X - bb.Min.X) / steps;
        // Also rejects a NaN width from an empty box.
        if (!(step > 0)) return null;
        double area = 0, xArea = 0, zArea = 0;
        for (var i = 0; i < steps; i++)
        {
            // Midpoint rule: each section stands for a slice one step long.
            var xs = bb.Min.X + (i + 0.5) * step;
            var plane = new RhGeo.Plane(new Point3d(xs, 0, 0), Vector3d.XAxis);
            var crossing = RhGeo.Intersect.Intersection.MeshPlane(half, plane);
            if (crossing is null) continue;
            foreach (var line in crossing)
            {
                var (sectionArea, sectionZ) = SubmergedArea(line, wl);
                // Slice volume, with first moments about x and z for the centroid.
                area += sectionArea * step;
                xArea += sectionArea * step * xs;
                zArea += sectionArea * step * sectionZ;
            }
        }
        // Below this the hull is treated as dry.
        if (!(area > 1e-15)) return null;
        return new Point3d(xArea / area, 0, zArea / area);
    }

    /// <summary>
    /// The submerged area of one MeshPlane outline and the height of its
    /// centroid, in plane coordinates (u = |y|, v = z), clipped at the
    /// horizontal wl. An open outline is closed through the centre plane.
    /// Both values are independent of the outline's orientation.
    /// </summary>
    private static (double area, double centroidZ) SubmergedArea(RhGeo.Polyline line, double wl)
    {
        var raw = new System.Collections.Generic.List<(double u, double v)>(line.Count + 2);
        // Folding y to |y| lets either side of the half mesh give the same positive area.
        foreach (var p in line) raw.Add((Math.Abs(p.Y), p.Z));
        if (line.IsClosed) raw.RemoveAt(raw.Count - 1);	// a closed polyline repeats its first point
        else { raw.Add((0, raw[^1].v)); raw.Add((0, raw[0].v)); }
        var points = new System.Collections.Generic.List<(double u, double v)>(raw.Count + 2);
        for (var i = 0; i < raw.Count; i++)
        {
            var a = raw[i];
            var b = raw[(i + 1) % raw.Count];
            // Points exactly on wl count as submerged.
            var aSub = a.v <= wl;
            var bSub = b.v <= wl;
            if (aSub) points.Add(a);
            // aSub != bSub means a.v and b.v sit on opposite sides of wl, so b.v - a.v is never
            // zero here.
            if (aSub != bSub)
            {
                var t = (wl - a.v) / (b.v - a.v);
                points.Add((a.u + t * (b.u - a.u), wl));
            }
        }
        // Shoelace sums. area2 is twice the signed area. The centroid height is sum((v_a + v_b) *
        // cross) / (6 * area) = moment / (3 * area2), and the sign of area2 cancels there.
        double area2 = 0, moment = 0;
        for (var i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            var cross = a.u * b.v - b.u * a.v;
            area2 += cross;
            moment += (a.v + b.v) * cross;
        }
        // A degenerate or fully dry section contributes nothing.
        if (Math.Abs(area2) < 1e-18) return (0, 0);
        return (Math.Abs(0.5 * area2), moment / (3 * area2));
    }
}
