using QuickWake.Core;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace QuickWake.Rhino.Geometry;

/// <summary>
/// Transverse cuts through the extracted half hull, turned into sections: at each station
/// the half-beam at a set of heights, mirrored into a closed outline.
/// </summary>
public static class HullSections
{
    /// <summary>
    /// Stations along the whole length, each cut at the middle of its own pane, so they tile
    /// the hull from end to end.
    /// </summary>
    public static List<Section> Build(HullSetup setup, int stations = 160, int levels = 64)
    {
        var half = setup.CopyHalfMesh();
        var bb = half.GetBoundingBox(accurate: true);
        var dx = (bb.Max.X - bb.Min.X) / stations;
        var result = new List<Section>();
        if (!(dx > 0.0)) return result;

        var xs = Enumerable.Range(0, stations).Select(k => bb.Min.X + (k + 0.5) * dx).ToArray();
        var cutsByStation = CutAll(half, xs);
        for (var k = 0; k < stations; k++) Add(result, setup, cutsByStation[k], bb, xs[k], dx, levels);
        return result;
    }

    /// <summary>
    /// Stations at given x positions. Each station's pane reaches halfway to its neighbours.
    /// </summary>
    public static List<Section> BuildAt(HullSetup setup, IReadOnlyList<double> xs, int levels = 64)
    {
        var half = setup.CopyHalfMesh();
        var bb = half.GetBoundingBox(accurate: true);
        var result = new List<Section>();
        var cutsByStation = CutAll(half, xs);
        for (var k = 0; k < xs.Count; k++)
        {
            var lo = k > 0 ? 0.5 * (xs[k - 1] + xs[k]) : xs[k];
            var hi = k + 1 < xs.Count ? 0.5 * (xs[k] + xs[k + 1]) : xs[k];
            Add(result, setup, cutsByStation[k], bb, xs[k], hi - lo, levels);
        }
        return result;
    }

    public static double[] EndClustered(HullSetup setup, int count = HullExtractor.EquivalentStationCount, double inset = 0.001)
    {
        var bb = setup.HalfBox;
        var len = bb.Max.X - bb.Min.X;
        // Kept just inside the bow and transom themselves.
        var a = bb.Min.X + inset * len;
        var b = bb.Max.X - inset * len;
        var xs = new double[count];
        for (var k = 0; k < count; k++) xs[k] = a + (b - a) * 0.5 * (1.0 - Math.Cos(Math.PI * k / (count - 1)));
        return xs;
    }

    /// <summary>
    /// The cut at each station: the mesh crossed with the stations' transverse planes, each
    /// returned piece assigned to the station nearest its mean x.
    /// </summary>
    internal static List<Polyline>[] CutAll(Mesh half, IReadOnlyList<double> xs)
    {
        var result = Enumerable.Range(0, xs.Count)
            .Select(_ => new List<Polyline>())
            .ToArray();
        if (xs.Count == 0) return result;

        var planes = xs.Select(x => new Plane(new Point3d(x, 0.0, 0.0), Vector3d.XAxis)).ToList();
        var pieces = Intersection.MeshPlane(half, planes) ?? [];
        var order = xs.Select((x, i) => (x, i)).OrderBy(t => t.x).ToArray();
        foreach (var pl in pieces)
        {
            if (pl == null || pl.Count == 0) continue;
            var mid = pl.Average(p => p.X);
            var lo = 0;
            var hi = order.Length - 1;
            // binary search for the two stations bracketing the piece
            while (hi - lo > 1)
            {
                var m = (lo + hi) / 2;
                if (order[m].x <= mid) lo = m; else hi = m;
            }
            var best = Math.Abs(order[lo].x - mid) <= Math.Abs(order[hi].x - mid) ? order[lo].i : order[hi].i;
            result[best].Add(pl);
        }
        return result;
    }

    /// <summary>
    /// One station: the largest half-beam of its cut at evenly spaced heights, mirrored into a
    /// closed outline (repeated at the twin demihull's offset where there is one) and added to
    /// <paramref name="result"/>; nothing if the cut is empty or flat.
    /// </summary>
    private static void Add(List<Section> result, HullSetup setup, List<Polyline> cutList, BoundingBox bb,
                            double x, double dx, int levels)
    {
        var cuts = cutList.ToArray();
        if (cuts.Length == 0) return;
        var zmin = double.PositiveInfinity;
        var zmax = double.NegativeInfinity;
        foreach (var pl in cuts) foreach (var p in pl) { zmin = Math.Min(zmin, p.Z); zmax = Math.Max(zmax, p.Z); }
        if (!(zmax - zmin > 1e-6 * (bb.Max.X - bb.Min.X))) return;   // nothing of the hull at this station
        var rows = new List<(double, double)>();                  // half-beam, height
        var eps = 1e-9 * (zmax - zmin);
        for (var k = 0; k <= levels; k++)
        {
            var z = zmin + (zmax - zmin) * k / levels;
            var yMax = double.NegativeInfinity;
            foreach (var pl in cuts)
                for (var i = 0; i + 1 < pl.Count; i++)
                {
                    var a = pl[i];
                    var b = pl[i + 1];
                    var lo = Math.Min(a.Z, b.Z);
                    var hi = Math.Max(a.Z, b.Z);
                    if (z < lo - eps || z > hi + eps) continue;
                    yMax = Math.Max(yMax, hi - lo <= eps ? Math.Max(a.Y, b.Y) : a.Y + (b.Y - a.Y) * (z - a.Z) / (b.Z - a.Z));
                }
            if (double.IsFinite(yMax)) rows.Add((Math.Max(0.0, yMax), z));
        }
        if (rows.Count < 2) return;

        foreach (var yp in setup.TwinOffsetY != 0.0 ? new[] { 0.0, setup.TwinOffsetY } : new[] { 0.0 })
        {
            var poly = new double[4 * rows.Count];
            for (var i = 0; i < rows.Count; i++)
            {
                poly[2 * i] = yp + rows[i].Item1;
                poly[2 * i + 1] = rows[i].Item2;
            }
            for (var i = 0; i < rows.Count; i++)
            {
                var (y, z) = rows[rows.Count - 1 - i];
                poly[2 * (rows.Count + i)] = yp - y;
                poly[2 * (rows.Count + i) + 1] = z;
            }
            result.Add(new Section(x, dx, poly));
        }
    }
}
