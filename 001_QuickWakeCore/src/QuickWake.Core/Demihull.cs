namespace QuickWake.Core;

/// <summary>
/// One station of a demihull: its lengthwise position X, the levels Z from the bottom up, and at each
/// level the beam of the section (Chord) and its moment.
/// </summary>
public sealed record DemihullStation(double X, double[] Z, double[] Chord, double[] Moment)
{
    /// <summary>Girth of the section, one value per level.</summary>
    public double[] Girth { get; init; } = Array.Empty<double>();
}

/// <summary>
/// Builds a surface mesh from demihull stations and integrates their section data: centroid, wetted
/// area, girth and chord at a level.
/// </summary>
public static class Demihull
{
    /// <summary>
    /// The stations, in X order, written as a surface: per station a centreline point at the lowest
    /// level, a side point at half the beam for each level and a centreline point at the top level, and
    /// two triangles per quadrilateral between neighbouring stations, leaving out the degenerate ones.
    /// Returns the flat xyz points and the triangle indices.
    /// </summary>
    public static (double[] Points, int[] Triangles) EquivalentMesh(IReadOnlyList<DemihullStation> stations)
    {
        if (stations.Count < 3)
            throw new ArgumentException("need at least three stations", nameof(stations));
        int levels = stations[0].Z.Length;
        // Only the Z and Chord lengths must agree across stations, because the mesh reads only
        // those two arrays.
        if (levels < 2 || stations.Any(s => s.Z.Length != levels || s.Chord.Length != levels))
            throw new ArgumentException("every station needs the same number of levels", nameof(stations));
        // Sorts indices rather than the list, so neighbouring mesh rows are neighbouring stations
        // without reordering the caller's data.
        int[] order = Enumerable.Range(0, stations.Count).OrderBy(k => stations[k].X).ToArray();
        // Each station gets two centreline points besides its levels. With 4 levels, m = 6: point
        // 0 on the centreline at Z[0], points 1..4 at the side, point 5 on the centreline at Z[3].
        int n = stations.Count, m = levels + 2;
        var pts = new double[3 * n * m];
        for (int i = 0; i < n; i++)
        {
            var s = stations[order[i]];
            for (int a = 0; a < m; a++)
            {
                // The clamp maps the first point onto level 0 and the last onto the top level, so
                // both centreline points share a level with a side point.
                int lv = Math.Clamp(a - 1, 0, levels - 1);
                // A negative chord is taken as zero, so a side point never crosses to the other
                // side of the centreline.
                double y = a == 0 || a == m - 1 ? 0.0 : 0.5 * Math.Max(0.0, s.Chord[lv]);
                int j = 3 * (i * m + a);
                pts[j] = s.X;
                pts[j + 1] = y;
                pts[j + 2] = s.Z[lv];
            }
        }
        // Triangles whose squared doubled area falls below a threshold scaled on the length to the fourth are dropped.
        double length = stations.Max(s => s.X) - stations.Min(s => s.X);
        // Area2 is in length^4, so the test scales with the hull. With a 10 m spread in X the
        // threshold is 1e-16 m^4, which drops triangles whose doubled area is below 1e-8 m². When
        // all stations share one X the threshold is 0, and only strictly positive areas are kept.
        double threshold = 1e-20 * length * length * length * length;
        var tri = new List<int>(6 * (n - 1) * (m - 1));
        for (int i = 0; i < n - 1; i++)
            for (int a = 0; a < m - 1; a++)
            {
                // p and s sit on station i and q and r on station i+1, one level apart. The split
                // into (p,q,r) and (p,r,s) gives both triangles the same winding.
                int p = i * m + a, q = (i + 1) * m + a, r = q + 1, s = p + 1;
                if (Area2(pts, p, q, r) > threshold) { tri.Add(p); tri.Add(q); tri.Add(r); }
                if (Area2(pts, p, r, s) > threshold) { tri.Add(p); tri.Add(r); tri.Add(s); }
            }
        return (pts, tri.ToArray());
    }

    /// <summary>
    /// The summed section moments below the waterline over the immersed volume, each station weighted by
    /// half the spacing to its neighbours. NaN where nothing is immersed.
    /// </summary>
    public static double CentroidY(IReadOnlyList<DemihullStation> stations, double waterlineZ)
    {
        // Sorts a copy, so the half-spacing weights come from true neighbours whatever the input
        // order.
        var s = stations.OrderBy(q => q.X).ToArray();
        double volume = 0, moment = 0;
        for (int i = 0; i < s.Length; i++)
        {
            // The end stations use their own X for the missing neighbour. For X = 0, 1, 3 the
            // weights are 0.5, 1.5 and 1.0, which sum to the full length of 3.
            double dx = 0.5 * ((i + 1 < s.Length ? s[i + 1].X : s[i].X) - (i > 0 ? s[i - 1].X : s[i].X));
            var (area, sectionMoment) = Below(s[i], waterlineZ);
            volume += dx * area;
            moment += dx * sectionMoment;
        }
        return volume > 0 ? moment / volume : double.NaN;
    }

    /// <summary>
    /// The wetted surface below a waterline, as the quadrature of the girths interpolated at the
    /// waterline. NaN where a station's girths don't match its levels.
    /// </summary>
    public static double WettedArea(IReadOnlyList<DemihullStation> stations, double waterlineZ)
    {
        var s = stations.OrderBy(q => q.X).ToArray();
        // A station built without Girth keeps the empty default array, so it makes the whole
        // result NaN.
        if (s.Any(q => q.Girth.Length != q.Z.Length))
            return double.NaN;
        double area = 0;
        for (int i = 0; i < s.Length; i++)
        {
            double dx = 0.5 * ((i + 1 < s.Length ? s[i + 1].X : s[i].X) - (i > 0 ? s[i - 1].X : s[i].X));
            // Below a station's lowest level it contributes 0. Above its top level it contributes
            // its top girth.
            area += dx * Interpolate(s[i].Z, s[i].Girth, waterlineZ);
        }
        return area;
    }

    /// <summary>Arc length below z of one section's polyline segments.</summary>
    public static double GirthBelow(IReadOnlyList<((double, double), (double, double))> segments, double z)
    {
        double length = 0;
        foreach (var (start, end) in segments)
        {
            var a = start;
            var b = end;
            if (Math.Min(a.Item2, b.Item2) > z)
                continue;
            // Here one endpoint is above z and the other at or below it, so their heights differ
            // and the division cannot be by zero.
            if (a.Item2 > z || b.Item2 > z)
            {
                double w = (z - a.Item2) / (b.Item2 - a.Item2);
                var clipped = (a.Item1 + w * (b.Item1 - a.Item1), z);
                if (a.Item2 > z) a = clipped; else b = clipped;
            }
            length += Math.Sqrt((b.Item1 - a.Item1) * (b.Item1 - a.Item1)
                                + (b.Item2 - a.Item2) * (b.Item2 - a.Item2));
        }
        return length;
    }

    /// <summary>
    /// xs must be ascending for the binary search. At or below xs[0] the result is 0, not ys[0].
    /// </summary>
    private static double Interpolate(double[] xs, double[] ys, double x)
    {
        if (x <= xs[0])
            return 0.0;
        if (x >= xs[^1])
            return ys[^1];
        int i = Array.BinarySearch(xs, x);
        if (i >= 0)
            return ys[i];
        // After the early returns, ~i lies between 1 and Length-1, so both neighbours exist.
        i = ~i;
        double w = (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
        return ys[i - 1] + w * (ys[i] - ys[i - 1]);
    }

    /// <summary>
    /// Trapezoidal integration of chord and moment from the lowest level up to z. Levels must be
    /// ascending, because the loop stops at the first level at or above z.
    /// </summary>
    internal static (double Area, double Moment) Below(DemihullStation s, double z)
    {
        double area = 0, moment = 0;
        for (int i = 0; i + 1 < s.Z.Length; i++)
        {
            double z0 = s.Z[i], z1 = s.Z[i + 1];
            if (z0 >= z)
                break;
            double b0 = s.Chord[i], b1 = s.Chord[i + 1];
            double m0 = s.Moment[i], m1 = s.Moment[i + 1];
            if (z1 > z)
            {
                // Clip the element at z by linear interpolation, keeping the moment fraction.
                double w = (z - z0) / (z1 - z0);
                // The top values are scaled by the same fraction as the height. With z0 = 0, z1 =
                // 2 and z = 0.5, w = 0.25, and b1 becomes b0 + 0.25·(b1 − b0).
                b1 = b0 + w * (b1 - b0);
                m1 = m0 + w * (m1 - m0);
                z1 = z;
            }
            area += 0.5 * (b0 + b1) * (z1 - z0);
            moment += 0.5 * (m0 + m1) * (z1 - z0);
        }
        return (area, moment);
    }

    /// <summary>
    /// Where the segments cross level z, sorted and paired: the summed length of the pairs, their moment
    /// as the half-sum of the differences of squares, and the number of pairs.
    /// </summary>
    public static (double Length, double Moment, int Crossings) ChordAt(
        IReadOnlyList<((double, double) Start, (double, double) End)> segments, double z)
    {
        var ys = new List<double>();
        foreach (var (start, end) in segments)
            if (start.Item2 <= z != end.Item2 <= z)
                ys.Add(start.Item1 + (end.Item1 - start.Item1) * (z - start.Item2) / (end.Item2 - start.Item2));
        ys.Sort();
        double length = 0, moment = 0;
        // After sorting, the crossings pair up as (entry, exit). With an odd count the last
        // crossing is left unpaired and is not counted.
        for (int i = 0; i + 1 < ys.Count; i += 2)
        {
            length += ys[i + 1] - ys[i];
            // Integral of y dy from ys[i] to ys[i+1]. For the pair 1 and 3 this gives (9 − 1)/2 =
            // 4.
            moment += 0.5 * (ys[i + 1] * ys[i + 1] - ys[i] * ys[i]);
        }
        return (length, moment, ys.Count / 2);
    }

    /// <summary>
    /// Squared length of the cross product, which is (2·area)². This avoids a square root for a
    /// threshold test.
    /// </summary>
    private static double Area2(double[] v, int a, int b, int c)
    {
        double ux = v[3 * b] - v[3 * a], uy = v[3 * b + 1] - v[3 * a + 1], uz = v[3 * b + 2] - v[3 * a + 2];
        double vx = v[3 * c] - v[3 * a], vy = v[3 * c + 1] - v[3 * a + 1], vz = v[3 * c + 2] - v[3 * a + 2];
        double cx = uy * vz - uz * vy, cy = uz * vx - ux * vz, cz = ux * vy - uy * vx;
        return cx * cx + cy * cy + cz * cz;
    }
}
