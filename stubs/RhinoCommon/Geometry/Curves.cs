// Stand-in for RhinoCommon's geometry (Rhino is the host CAD program): plain code holding the members
// the plug-in calls, not the real library. Lines, polylines, circles and the curves made from them.
using Rhino.Collections;

namespace Rhino.Geometry;

public struct Line
{
    public Point3d From { readonly get; set; }
    public Point3d To { readonly get; set; }

    public Line(Point3d from, Point3d to) { From = from; To = to; }
    public Line(double x0, double y0, double z0, double x1, double y1, double z1)
        : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }

    public readonly Vector3d Direction => To - From;

    public bool Transform(Transform xform)
    {
        From = xform.Apply(From);
        To = xform.Apply(To);
        return true;
    }
}

/// <summary>An ordered list of points joined by straight segments; closed when the last point repeats the first.</summary>
public class Polyline : Point3dList
{
    public Polyline() { }
    public Polyline(IEnumerable<Point3d> collection) { Items.AddRange(collection); }

    public bool IsClosed => Count >= 3 && Items[0].DistanceToSquared(Items[^1]) == 0;

    public double Length
    {
        get
        {
            double l = 0;
            for (int i = 0; i + 1 < Count; i++) l += Items[i].DistanceTo(Items[i + 1]);
            return l;
        }
    }

    /// <summary>The point at parameter t: the integer part picks the segment, the fraction runs along it
    /// (t = 0 at the first point, t = Count - 1 at the last).</summary>
    public Point3d PointAt(double t)
    {
        if (Count == 0) return Point3d.Origin;
        if (Count == 1 || !(t > 0)) return Items[0];
        if (t >= Count - 1) return Items[^1];
        int i = (int)Math.Floor(t);
        double f = t - i;
        return Items[i] + (Items[i + 1] - Items[i]) * f;
    }

    public BoundingBox BoundingBox => BoundingBox.Of(Items);

    public void Transform(Transform xform)
    {
        for (int i = 0; i < Count; i++) Items[i] = xform.Apply(Items[i]);
    }
}

public struct Circle
{
    internal Plane Plane;
    internal double Radius;

    public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }

    /// <summary>The circle as a curve, held here as a fine closed polygon through it.</summary>
    public readonly NurbsCurve ToNurbsCurve()
    {
        const int n = 64;
        var pts = new List<Point3d>(n + 1);
        for (int i = 0; i <= n; i++)
        {
            double a = 2 * Math.PI * (i % n) / n;
            pts.Add(Plane.Origin + Plane.XAxis * (Radius * Math.Cos(a)) + Plane.YAxis * (Radius * Math.Sin(a)));
        }
        return new NurbsCurve(pts);
    }
}

/// <summary>A curve, held as the points of a polygon that follows it.</summary>
public abstract class Curve : GeometryBase
{
    internal List<Point3d> Points { get; } = [];

    private protected Curve() { }
    private protected Curve(IEnumerable<Point3d> points) { Points.AddRange(points); }

    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(Points);

    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < Points.Count; i++) Points[i] = xform.Apply(Points[i]);
        return true;
    }
}

public class LineCurve : Curve
{
    public LineCurve(Point3d from, Point3d to) : base([from, to]) { }
    public override GeometryBase Duplicate() => new LineCurve(Points[0], Points[1]);
}

public class NurbsCurve : Curve
{
    internal NurbsCurve(IEnumerable<Point3d> points) : base(points) { }
    public override GeometryBase Duplicate() => new NurbsCurve(Points);
}
