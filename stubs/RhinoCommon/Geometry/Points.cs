// Stand-in for RhinoCommon's geometry (Rhino is the host CAD program): plain code holding the members
// the plug-in calls, not the real library. Points, vectors and bounding boxes.
namespace Rhino.Geometry;

public struct Point3d
{
    public double X { readonly get; set; }
    public double Y { readonly get; set; }
    public double Z { readonly get; set; }

    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static Point3d Origin => new(0, 0, 0);

    public readonly double DistanceToSquared(Point3d other)
    {
        double dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
        return dx * dx + dy * dy + dz * dz;
    }
    public readonly double DistanceTo(Point3d other) => Math.Sqrt(DistanceToSquared(other));

    /// <summary>Applies the full 4x4 transform, dividing by the homogeneous weight when it is not 1.</summary>
    public void Transform(Transform xform) => this = xform.Apply(this);

    public static Point3d operator +(Point3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator -(Point3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public override readonly string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Vector3d
{
    public double X { readonly get; set; }
    public double Y { readonly get; set; }
    public double Z { readonly get; set; }

    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static Vector3d Zero => new(0, 0, 0);
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);

    public readonly double SquareLength => X * X + Y * Y + Z * Z;
    public readonly double Length => Math.Sqrt(SquareLength);

    /// <summary>Scales to unit length; false (and unchanged) for a zero or non-finite vector.</summary>
    public bool Unitize()
    {
        double l = Length;
        if (!(l > 0) || !double.IsFinite(l)) return false;
        X /= l; Y /= l; Z /= l;
        return true;
    }

    /// <summary>Applies the linear part of the transform (a direction is not translated).</summary>
    public bool Transform(Transform transformation)
    {
        this = transformation.ApplyLinear(this);
        return true;
    }

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(double t, Vector3d a) => new(t * a.X, t * a.Y, t * a.Z);
    public static Vector3d operator *(Vector3d a, double t) => new(t * a.X, t * a.Y, t * a.Z);
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static implicit operator Vector3d(Vector3f v) => new(v.X, v.Y, v.Z);

    public override readonly string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

/// <summary>Single-precision vector, as mesh normals are stored.</summary>
public struct Vector3f
{
    internal float X, Y, Z;
    internal Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    internal Vector3f(Vector3d v) { X = (float)v.X; Y = (float)v.Y; Z = (float)v.Z; }
}

public struct Point2d
{
    public double X { readonly get; set; }
    public double Y { readonly get; set; }
    public Point2d(double x, double y) { X = x; Y = y; }
}

public struct BoundingBox
{
    public Point3d Min { readonly get; set; }
    public Point3d Max { readonly get; set; }

    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }

    /// <summary>A box that holds nothing: its minimum lies above its maximum.</summary>
    public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

    internal readonly bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

    public readonly Vector3d Diagonal => Max - Min;

    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        if (!IsValid) { this = other; return; }
        Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
        Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }

    public void Union(Point3d point) => Union(new BoundingBox(point, point));

    /// <summary>The box of a set of points; Empty when there are none.</summary>
    internal static BoundingBox Of(IEnumerable<Point3d> points)
    {
        var b = Empty;
        foreach (var p in points) b.Union(p);
        return b;
    }
}
