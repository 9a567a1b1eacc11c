using System;
using System.Collections.Generic;
using System.Linq;

namespace QuickWake.Core;

/// <summary>
/// A station of the hull at <see cref="X"/>, standing for a length <see cref="Dx"/> along it.
/// YZ holds the outline of the section as alternating y and z values.
/// </summary>
public sealed record Section(double X, double Dx, double[] YZ);

/// <summary>
/// Hydrostatics and righting-lever (GZ) curves of a hull, given either as stations or as a
/// closed triangle mesh. At each heel the hull is floated to its displacement, trimmed until
/// the centre of buoyancy sits over the centre of gravity fore and aft, and the righting lever
/// is measured about the centre of gravity.
/// </summary>
public static class Stability
{
    /// <summary>Volume of a triangle mesh below the plane n·p = c, and the centre of that volume.
    /// The mesh is given as alternating x,y,z vertices and triangle indices in threes; each face
    /// is clipped to the plane and its part of the volume taken by the divergence theorem.</summary>
    public static (double Volume, double X, double Y, double Z) Submerged(
        double[] xyz, int[] tri, (double X, double Y, double Z) n, double c)
    {
        // With n of unit length, the field (n·p − c)n has divergence 1 and vanishes on the plane
        // itself, so only the wetted faces contribute and the cut never needs closing. Faces must
        // be wound so that the cross product points outward; Up always returns a unit n.
        double V = 0, mx = 0, my = 0, mz = 0;
        var kept = new List<(double X, double Y, double Z)>(4);
        for (var t = 0; t < tri.Length; t += 3)
        {
            var a = P(xyz, tri[t]);
            var b = P(xyz, tri[t + 1]);
            var d = P(xyz, tri[t + 2]);
            var normal = Cross(Sub(b, a), Sub(d, a));
            var len = Math.Sqrt(Dot(normal, normal));
            if (len < 1e-300) continue;                    // a degenerate face
            // Underwater bottom faces have a negative cosine and a negative depth, so their
            // product adds positive volume.
            var cosine = Dot(n, normal) / len;
            kept.Clear();
            var corners = new[] { a, b, d };
            for (var q = 0; q < 3; q++)
            {
                var r = corners[q];
                var s = corners[(q + 1) % 3];
                var dr = Dot(n, r) - c;
                var ds = Dot(n, s) - c;
                // A corner lying exactly on the plane counts as wet. When an edge is cut, dr and
                // ds differ in sign, so dr − ds is never zero and the fraction lies in (0, 1].
                if (dr <= 0) kept.Add(r);
                if ((dr <= 0) != (ds <= 0)) kept.Add(Lerp(r, s, dr / (dr - ds)));
            }
            // the wet part as a fan, each triangle sampled at its edge midpoints
            for (var k = 1; k + 1 < kept.Count; k++)
            {
                var p0 = kept[0];
                var p1 = kept[k];
                var p2 = kept[k + 1];
                var area = 0.5 * Math.Sqrt(Dot(Cross(Sub(p1, p0), Sub(p2, p0)), Cross(Sub(p1, p0), Sub(p2, p0))));
                if (area <= 0) continue;
                // The edge-midpoint rule is exact for quadratics over a triangle. Depth is linear
                // and every integrand here is at most quadratic, so each sum is exact.
                foreach (var m in new[] { Mid(p0, p1), Mid(p1, p2), Mid(p2, p0) })
                {
                    var depth = Dot(n, m) - c;
                    var w = area / 3 * cosine;
                    V += depth * w;
                    // The field (x·depth − n.X·depth²/2)n has divergence x and vanishes on the
                    // plane, which gives the first moment the same way the volume is found.
                    mx += (m.X * depth - n.X * depth * depth / 2) * w;
                    my += (m.Y * depth - n.Y * depth * depth / 2) * w;
                    mz += (m.Z * depth - n.Z * depth * depth / 2) * w;
                }
            }
        }
        // The negated test also catches NaN. A dry or empty hull returns zero volume with a NaN
        // centre.
        if (!(V > 0)) return (0, double.NaN, double.NaN, double.NaN);
        return (V, mx / V, my / V, mz / V);
    }

    /// <summary>
    /// Volume of the stations below the plane n·p = c, and the centre of that volume. Each
    /// station's outline is cut by the plane and the part below it measured by Green's theorem.
    /// </summary>
    public static (double Volume, double X, double Y, double Z)
        Submerged(IReadOnlyList<Section> sections, (double X, double Y, double Z) n, double c)
    {
        double V = 0, mx = 0, my = 0, mz = 0;
        var kept = new List<(double y, double z)>(64);
        foreach (var s in sections)
        {
            // the plane's offset on this station
            var k = c - n.X * s.X;
            var YZ = s.YZ;
            var n2 = YZ.Length / 2;
            kept.Clear();
            // The outline closes from its last point back to the first, and an odd trailing value
            // is ignored. It must run counterclockwise with y to the right and z up for its area
            // to come out positive.
            for (var i = 0; i < n2; i++)
            {
                var ya = YZ[2 * i]; var za = YZ[2 * i + 1];
                var ib = (i + 1) % n2;
                var yb = YZ[2 * ib]; var zb = YZ[2 * ib + 1];
                var da = n.Y * ya + n.Z * za - k;
                var db = n.Y * yb + n.Z * zb - k;
                if (da <= 0) kept.Add((ya, za));                               // below: keep it whole
                if ((da <= 0) != (db <= 0))                                    // the water-line crosses the outline here
                {
                    var t = da / (da - db);
                    kept.Add((ya + t * (yb - ya), za + t * (zb - za)));
                }
            }
            // its area and centroid by Green's theorem along it
            double sa = 0, sy = 0, sz = 0;
            for (var i = 0; i < kept.Count; i++)
            {
                var (p, q) = kept[i];
                var (r, w) = kept[(i + 1) % kept.Count];
                // cr is twice the signed area of the triangle formed with the origin. Summing (p +
                // r)·cr / 6 gives the first moment in y.
                var cr = p * w - r * q;
                sa += cr; sy += (p + r) * cr; sz += (q + w) * cr;
            }
            sa *= 0.5;
            // A clockwise outline also gives a negative area and is skipped the same way.
            if (!(sa > 0)) continue;                       // the station is clear of the water
            var area = sa * s.Dx;
            V += area;                                     // displacement volume
            // The whole slab is placed at the station's X. Any tilt of the plane across Dx is not
            // modelled.
            mx += area * s.X;                              // its moments, for the centre of buoyancy
            my += sy / 6 * s.Dx; mz += sz / 6 * s.Dx;
        }
        if (!(V > 0)) return (0, double.NaN, double.NaN, double.NaN);
        return (V, mx / V, my / V, mz / V);
    }

    public static (double Volume, double X, double Y, double Z) UprightBelow(
        IReadOnlyList<Section> sections, double wl) => Submerged(sections, (0, 0, 1), wl);

    /// <summary>The GZ curve of the stations at the given heels, continued in 5° steps while the
    /// lever stays positive, with trim balanced at each heel.</summary>
    public static GzCurve GzCurveFor(IReadOnlyList<Section> sections, double volume,
        (double X, double Y, double Z) g, IReadOnlyList<double> heelsDeg, double startTrimDeg = 0,
        IReadOnlyList<(double X, double Y, double Z)>? downflooding = null)
    {
        // These points only bound the hull's extent for Solve; the volumes come from the stations.
        var vertices = new List<double>();
        foreach (var sec in sections)
            for (var i = 0; i < sec.YZ.Length; i += 2) { vertices.Add(sec.X); vertices.Add(sec.YZ[i]); vertices.Add(sec.YZ[i + 1]); }
        return Solve(
            (n, c) => Submerged(sections, n, c),
            vertices.ToArray(),
            volume,
            g, heelsDeg, startTrimDeg, downflooding);
    }

    /// <summary>
    /// The curve of the <i>running</i> condition: only <paramref name="buoyantFraction"/> of the
    /// weight is carried by buoyancy - the rest is borne by lift - so the hull floats at
    /// <i>volume × fraction</i>, at the given trim, and its levers are scaled by that fraction.
    /// </summary>
    public static GzCurve RunningGzFor(IReadOnlyList<Section> sections, double volume,
        double buoyantFraction, (double X, double Y, double Z) g, IReadOnlyList<double> heelsDeg,
        double trimDeg,
        IReadOnlyList<(double X, double Y, double Z)>? downflooding = null)
    {
        // The small slack above 1 absorbs rounding. A NaN fraction fails this test too.
        if (!(buoyantFraction > 0 && buoyantFraction <= 1.000000001))
            throw new ArgumentOutOfRangeException(nameof(buoyantFraction), "the buoyancy must carry part of the weight");
        // the station outlines as points, for the extent of the hull
        var vertices = new List<double>();
        foreach (var sec in sections)
            for (var i = 0; i < sec.YZ.Length; i += 2) { vertices.Add(sec.X); vertices.Add(sec.YZ[i]); vertices.Add(sec.YZ[i + 1]); }
        return Solve(
            (n, c) => Submerged(sections, n, c),
            vertices.ToArray(),
            volume * buoyantFraction,
            g, heelsDeg, trimDeg, downflooding,
            fixedTrimDeg: trimDeg, leverScale: buoyantFraction);
    }

    /// <summary>
    /// The running curve over a triangle mesh.
    /// </summary>
    public static GzCurve RunningGzFor(double[] xyz, int[] tri, double volume, double buoyantFraction,
        (double X, double Y, double Z) g, IReadOnlyList<double> heelsDeg, double trimDeg,
        IReadOnlyList<(double X, double Y, double Z)>? downflooding = null) =>
        Solve(
            (n, c) => Submerged(xyz, tri, n, c),
            xyz,
            volume * buoyantFraction,
            g, heelsDeg, trimDeg, downflooding,
            fixedTrimDeg: trimDeg, leverScale: buoyantFraction);

    /// <summary>The float of the stations at a single heel, with trim balanced; no curve values are derived.</summary>
    public static GzPoint FloatAt(IReadOnlyList<Section> sections, double volume,
        (double X, double Y, double Z) g, double heelDeg, double startTrimDeg = 0)
    {
        var vertices = new List<double>();
        foreach (var sec in sections)
            for (var i = 0; i < sec.YZ.Length; i += 2) { vertices.Add(sec.X); vertices.Add(sec.YZ[i]); vertices.Add(sec.YZ[i + 1]); }
        return Solve(
            (n, c) => Submerged(sections, n, c),
            vertices.ToArray(),
            volume,
            g, [heelDeg], startTrimDeg,
            null, curve: false).Points[0];
    }

    /// <summary>The upward normal of the waterplane at a heel and a trim, both in degrees.</summary>
    public static (double X, double Y, double Z) UpNormal(double heelDeg, double trimDeg) =>
        Up(heelDeg * Math.PI / 180, trimDeg * Math.PI / 180);

    /// <summary>
    /// The result is always unit length. Heel 0 with trim 0 gives (0, 0, 1). A positive heel leans
    /// the normal toward +y, which immerses the −y side.
    /// </summary>
    private static (double X, double Y, double Z) Up(double heel, double trim)
    {
        var ch = Math.Cos(heel); var sh = Math.Sin(heel); var ct = Math.Cos(trim);
        return (Math.Sin(trim), sh * ct, ch * ct);
    }

    /// <summary>Volume and centre below a level waterline for a mesh: alternating x,y,z
    /// vertices in one array, triangle indices in another.</summary>
    public static (double Volume, double X, double Y, double Z) UprightBelow(
        double[] xyz, int[] tri, double wl) => Submerged(xyz, tri, (0, 0, 1), wl);

    private static ((double X, double Y, double Z) RightingAxis, (double X, double Y, double Z) ForeAxis) Axes(
        double heel, double trim)
    {
        var up = Up(heel, trim);
        // The fore axis is x with its part along the normal removed, so it lies in the waterplane.
        // It has no direction when trim is ±90°; the trim search clamps trim to ±1.2 rad to stay
        // clear of that.
        var b = Norm(Sub((1, 0, 0), Scale(up, up.X)));
        // The righting axis is (0, −1, 0) when upright and (0, 0, 1) at 90° heel, so a positive
        // lever always means righting.
        return (Scale(Cross(up, b), -1), b);
    }

    /// <summary>The GZ curve of a triangle mesh at the given heels, continued in 5° steps while
    /// the lever stays positive, with trim balanced at each heel.</summary>
    public static GzCurve GzCurveFor(double[] xyz, int[] tri, double volume,
        (double X, double Y, double Z) g, IReadOnlyList<double> heelsDeg, double startTrimDeg = 0,
        IReadOnlyList<(double X, double Y, double Z)>? downflooding = null) =>
        Solve(
            (n, c) => Submerged(xyz, tri, n, c),
            xyz,
            volume,
            g, heelsDeg, startTrimDeg, downflooding);

    private static GzCurve Solve(
        Func<(double X, double Y, double Z), double, (double Volume, double X, double Y, double Z)> submerged,
        double[] xyz, double volume, (double X, double Y, double Z) g, IReadOnlyList<double> heelsDeg,
        double startTrimDeg, IReadOnlyList<(double X, double Y, double Z)>? downflooding,
        bool curve = true, double? fixedTrimDeg = null, double leverScale = 1)
    {
        // each opening is taken on the same side of the centre of gravity
        var openings = (downflooding ?? Array.Empty<(double X, double Y, double Z)>())
            .Select(o => (X: o.X, Y: g.Y - Math.Abs(o.Y - g.Y), Z: o.Z))
            .ToArray();

        // the length of the hull, for the tolerances
        double xMin = double.PositiveInfinity, xMax = double.NegativeInfinity;
        for (var i = 0; i < xyz.Length; i += 3)
        {
            xMin = Math.Min(xMin, xyz[i]);
            xMax = Math.Max(xMax, xyz[i]);
        }
        // An empty xyz makes lx −∞, and the tolerances then fall back to 1.
        var lx = xMax - xMin;
        var points = new List<GzPoint>();
        var trimSeed = startTrimDeg * Math.PI / 180;

        // Heels are solved in the given order, each seeded with the previous trim. The extension
        // below continues from the last one, so the heels should ascend.
        foreach (var heelDeg in heelsDeg)
            points.Add(PointAt(heelDeg));
        if (!curve)
            return new GzCurve(points, double.NaN, double.NaN, double.NaN, null, double.NaN, double.NaN, double.NaN, volume, null, double.NaN);

        // carry on until the lever vanishes
        while (points.Count > 0 && points[^1].GzM > 0 && points[^1].HeelDeg < 180)
            points.Add(PointAt(Math.Min(180, points[^1].HeelDeg + 5)));

        // The seed is reset to the first point's trim so the 0.25° probe does not start from a
        // far-heeled trim.
        trimSeed = points.Count > 0 ? points[0].TrimDeg * Math.PI / 180 : trimSeed;
        // This uses GZ ≈ GM·sin φ at small heel. For example, GZ 0.00873 m at 0.25° divided by
        // 0.004363 gives GM ≈ 2.0 m.
        var gm = PointAt(0.25).GzM / Math.Sin(0.25 * Math.PI / 180);
        // The maximum is taken only at sampled points, with no interpolation between them.
        var max = points.OrderByDescending(p => p.GzM).FirstOrDefault();

        double? vanishing = null;
        for (var i = 1; i < points.Count; i++)
        {
            // Linear interpolation between the two points: 60° at 0.1 m and 65° at −0.05 m give
            // 63.33°. Requiring the earlier heel above 0 skips the upright point.
            if (points[i - 1].HeelDeg > 0 && points[i - 1].GzM > 0 && points[i].GzM <= 0)
            {
                var a = points[i - 1];
                var b = points[i];
                vanishing = a.HeelDeg + (b.HeelDeg - a.HeelDeg) * a.GzM / (a.GzM - b.GzM);
                break;
            }
        }

        double? flooding = null;
        for (var i = 1; i < points.Count && openings.Length != 0; i++)
        {
            if (points[i - 1].FloodMarginM > 0 && points[i].FloodMarginM <= 0)
            {
                var a = points[i - 1];
                var b = points[i];
                flooding = a.HeelDeg + (b.HeelDeg - a.HeelDeg) * a.FloodMarginM / (a.FloodMarginM - b.FloodMarginM);
                break;
            }
        }
        // If an opening is already under water in the first condition, flooding is taken at 0°.
        if (openings.Length != 0 && points.Count > 0 && points[0].FloodMarginM <= 0)
            flooding = 0;

        // Areas from 30° onward stop at the flooding angle. If flooding comes before 30°, the
        // 30–40° band is NaN.
        var limit = flooding ?? double.PositiveInfinity;
        var to30 = AreaTo(30);
        var to40 = AreaTo(Math.Min(40, limit));
        var from30To40 = limit < 30 ? double.NaN : to40 - to30;
        return new GzCurve(points, gm, max?.GzM ?? double.NaN, max?.HeelDeg ?? double.NaN, vanishing, to30, to40, from30To40, volume, flooding,
            points.Count > 0 ? points[0].FloodMarginM : double.NaN);

        // the waterplane offset that floats the hull at its volume, by a guarded secant search
        (double C, (double Volume, double X, double Y, double Z) Sub, bool Floated) FloatPlane(
            double heel, double trim)
        {
            var up = Up(heel, trim);
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            for (var j = 0; j < xyz.Length; j += 3)
            {
                var h = up.X * xyz[j] + up.Y * xyz[j + 1] + up.Z * xyz[j + 2];
                lo = Math.Min(lo, h);
                hi = Math.Max(hi, h);
            }
            // A plane through the lowest vertex wets nothing, so the volume error there is
            // −volume.
            var fLo = -volume;
            var fHi = submerged(up, hi).Volume - volume;
            // Here the plane returned is the top of the hull, and the point is marked as not
            // floated.
            if (fHi < 0)                                   // too little volume even fully immersed
                return (hi, submerged(up, hi), false);
            var c = lo + (hi - lo) * 0.5;
            (double Volume, double X, double Y, double Z) sub = default;
            var floated = false;
            for (var it = 0; it < 80; it++)
            {
                var secant = lo - fLo * (hi - lo) / (fHi - fLo);
                // A secant step landing within 1% of either bracket end falls back to bisection,
                // so one end cannot stall.
                c = secant > lo + 0.01 * (hi - lo) && secant < hi - 0.01 * (hi - lo) ? secant : 0.5 * (lo + hi);
                sub = submerged(up, c);
                var err = sub.Volume - volume;
                // The loop stops on a tight volume match or on a collapsed bracket. Only a match
                // within 1e-6 of the volume counts as floated.
                if (Math.Abs(err) <= 1e-10 * volume || hi - lo < 1e-12 * Math.Max(1, lx))
                {
                    floated = Math.Abs(err) <= 1e-6 * volume;
                    break;
                }
                // lo always stays below the answer and hi always above it.
                if (err < 0) { lo = c; fLo = err; }
                else { hi = c; fHi = err; }
            }
            return (c, sub, floated);
        }

        // the fore-and-aft lever between the centres of buoyancy and gravity
        double TrimMoment(double heel, double trim,
            out (double Volume, double X, double Y, double Z) sub, out double c, out bool floated)
        {
            (c, sub, floated) = FloatPlane(heel, trim);
            // The fore axis lies in the waterplane, so a zero lever places B and G on one vertical
            // line fore and aft.
            var fore = Axes(heel, trim).ForeAxis;
            var (_, bx, by, bz) = sub;
            return (bx - g.X) * fore.X + (by - g.Y) * fore.Y + (bz - g.Z) * fore.Z;
        }

        GzPoint PointAt(double heelDeg)
        {
            var heel = heelDeg * Math.PI / 180;
            // At fixed trim there is no balancing, so the flag reports only whether the hull
            // floated.
            if (fixedTrimDeg is double trimFixedDeg)
            {
                var t = trimFixedDeg * Math.PI / 180;
                TrimMoment(heel, t, out var sub, out var cf, out var fl);
                var axis = Axes(heel, t).RightingAxis;
                var (_, bx, by, bz) = sub;
                // Only the buoyant fraction of the weight acts through B, so the lever is scaled
                // by it.
                var gz = leverScale * ((bx - g.X) * axis.X + (by - g.Y) * axis.Y + (bz - g.Z) * axis.Z);
                var nf = Up(heel, t);
                // The margin is the height of the lowest opening above the waterplane along the
                // normal. Openings are mirrored to smaller y, the side that immerses under
                // positive heel; an opening at y = 1.5 with g.Y = 0 is taken at −1.5.
                var margin = openings.Length == 0
                    ? double.NaN
                    : openings.Min(o => nf.X * o.X + nf.Y * o.Y + nf.Z * o.Z - cf);
                return new GzPoint(heelDeg, gz, trimFixedDeg, fl) { WaterplaneC = cf, B = (bx, by, bz), FloodMarginM = margin };
            }

            // balance the trim by a secant search, starting from the last balanced trim
            var t0 = trimSeed;
            // The second seed is 0.01 rad (about 0.57°) away from the first.
            var t1 = trimSeed + 0.01;
            var m0 = TrimMoment(heel, t0, out _, out _, out _);
            var m1 = TrimMoment(heel, t1, out var sub1, out var c1, out var fl1);
            var balanced = false;
            for (var it = 0; it < 40; it++)
            {
                // The tolerance is in metres, scaled by hull length.
                if (Math.Abs(m1) <= 1e-7 * Math.Max(1, lx))
                {
                    balanced = true;
                    break;
                }
                var dm = m1 - m0;
                // Each step is limited to ±0.2 rad and trim to ±1.2 rad. A flat moment nudges the
                // trim by 0.01 instead.
                var next = Math.Clamp(
                    Math.Clamp(Math.Abs(dm) > 1e-15 ? t1 - m1 * (t1 - t0) / dm : t1 + 0.01, t1 - 0.2, t1 + 0.2),
                    -1.2, 1.2);
                t0 = t1;
                m0 = m1;
                t1 = next;
                m1 = TrimMoment(heel, t1, out sub1, out c1, out fl1);
            }
            var righting = Axes(heel, t1).RightingAxis;
            var (_, x1, y1, z1) = sub1;
            var gzM = leverScale * ((x1 - g.X) * righting.X + (y1 - g.Y) * righting.Y + (z1 - g.Z) * righting.Z);
            // The next heel starts from this balanced trim.
            trimSeed = t1;
            var n = Up(heel, t1);
            var flood = openings.Length == 0
                ? double.NaN
                : openings.Min(o => n.X * o.X + n.Y * o.Y + n.Z * o.Z - c1);
            // The point counts as converged only if the trim balanced and the hull floated.
            return new GzPoint(heelDeg, gzM, t1 * 180 / Math.PI, balanced && fl1) { WaterplaneC = c1, B = (x1, y1, z1), FloodMarginM = flood };
        }

        // the area under the curve up to a heel, in metre-radians
        double AreaTo(double to)
        {
            double area = 0;
            // This uses the trapezoid rule in metre-radians and starts at the first point, not at
            // 0°. For example, GZ 0 at 0° and 0.2 at 10° give 0.5 · 0.2 · 10 · π/180 ≈ 0.01745.
            for (var i = 1; i < points.Count && points[i - 1].HeelDeg < to; i++)
            {
                var a = points[i - 1];
                var b = points[i];
                var end = Math.Min(b.HeelDeg, to);
                // A segment that straddles `to` is cut there, with GZ interpolated linearly.
                var gzEnd = b.HeelDeg <= to ? b.GzM : a.GzM + (b.GzM - a.GzM) * (to - a.HeelDeg) / (b.HeelDeg - a.HeelDeg);
                area += 0.5 * (a.GzM + gzEnd) * (end - a.HeelDeg) * Math.PI / 180;
            }
            return area;
        }
    }

    private static (double X, double Y, double Z) P(double[] a, int i) => (a[3 * i], a[3 * i + 1], a[3 * i + 2]);
    private static (double X, double Y, double Z) Sub((double X, double Y, double Z) a, (double X, double Y, double Z) b) => (a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    private static (double X, double Y, double Z) Scale((double X, double Y, double Z) a, double s) => (a.X * s, a.Y * s, a.Z * s);
    private static (double X, double Y, double Z) Mid((double X, double Y, double Z) a, (double X, double Y, double Z) b) => (0.5 * (a.X + b.X), 0.5 * (a.Y + b.Y), 0.5 * (a.Z + b.Z));
    private static (double X, double Y, double Z) Lerp((double X, double Y, double Z) a, (double X, double Y, double Z) b, double t) => (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
    private static double Dot((double X, double Y, double Z) a, (double X, double Y, double Z) b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    private static (double X, double Y, double Z) Cross((double X, double Y, double Z) a, (double X, double Y, double Z) b) => (a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    /// <summary>
    /// A zero vector yields NaN components.
    /// </summary>
    private static (double X, double Y, double Z) Norm((double X, double Y, double Z) a) { var l = Math.Sqrt(Dot(a, a)); return (a.X / l, a.Y / l, a.Z / l); }
}
