// Stand-in for RhinoCommon's geometry (Rhino is the host CAD program): plain code holding the members
// the plug-in calls, not the real library. 4x4 transforms and planes.
namespace Rhino.Geometry;

/// <summary>A 4x4 matrix acting on column vectors: a * b applies b first, then a.</summary>
public struct Transform
{
    internal double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

    internal static Transform Identity => new() { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

    internal double this[int r, int c]
    {
        readonly get => (r * 4 + c) switch
        {
            0 => M00, 1 => M01, 2 => M02, 3 => M03, 4 => M10, 5 => M11, 6 => M12, 7 => M13,
            8 => M20, 9 => M21, 10 => M22, 11 => M23, 12 => M30, 13 => M31, 14 => M32, _ => M33,
        };
        set
        {
            switch (r * 4 + c)
            {
                case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break;
            }
        }
    }

    public static Transform Translation(double dx, double dy, double dz)
    {
        var t = Identity; t.M03 = dx; t.M13 = dy; t.M23 = dz; return t;
    }

    /// <summary>Uniform scale about a fixed point.</summary>
    public static Transform Scale(Point3d anchor, double scaleFactor)
    {
        var t = Identity;
        t.M00 = t.M11 = t.M22 = scaleFactor;
        t.M03 = anchor.X * (1 - scaleFactor); t.M13 = anchor.Y * (1 - scaleFactor); t.M23 = anchor.Z * (1 - scaleFactor);
        return t;
    }

    /// <summary>Reflection through a plane: x - 2 n (n . (x - origin)).</summary>
    public static Transform Mirror(Plane mirrorPlane)
    {
        var n = mirrorPlane.ZAxis;
        var o = mirrorPlane.Origin;
        double d = n.X * o.X + n.Y * o.Y + n.Z * o.Z;
        double[] v = [n.X, n.Y, n.Z];
        var t = Identity;
        for (int r = 0; r < 3; r++)
        {
            for (int c = 0; c < 3; c++) t[r, c] = (r == c ? 1 : 0) - 2 * v[r] * v[c];
            t[r, 3] = 2 * d * v[r];
        }
        return t;
    }

    /// <summary>The rotation about a centre point that turns direction <paramref name="startDirection"/> onto
    /// <paramref name="endDirection"/>, about the axis normal to both (a half turn about some normal axis when
    /// they are opposite; none when they agree or one is zero).</summary>
    public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
    {
        var a = startDirection; var b = endDirection;
        if (!a.Unitize() || !b.Unitize()) return Identity;
        var axis = Vector3d.CrossProduct(a, b);
        double sin = axis.Length, cos = a * b;
        if (sin <= 1e-15)
        {
            if (cos > 0) return Identity;
            axis = Vector3d.CrossProduct(a, Math.Abs(a.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis);
        }
        return Rotation(Math.Atan2(sin, cos), axis, rotationCenter);
    }

    /// <summary>Right-handed rotation by an angle (radians) about an axis through a centre point.</summary>
    internal static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
    {
        var a = rotationAxis;
        if (!a.Unitize()) return Identity;
        double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), k = 1 - c;
        var t = Identity;
        t.M00 = c + a.X * a.X * k; t.M01 = a.X * a.Y * k - a.Z * s; t.M02 = a.X * a.Z * k + a.Y * s;
        t.M10 = a.Y * a.X * k + a.Z * s; t.M11 = c + a.Y * a.Y * k; t.M12 = a.Y * a.Z * k - a.X * s;
        t.M20 = a.Z * a.X * k - a.Y * s; t.M21 = a.Z * a.Y * k + a.X * s; t.M22 = c + a.Z * a.Z * k;
        var p = rotationCenter;
        var q = t.ApplyLinear(new Vector3d(p.X, p.Y, p.Z));
        t.M03 = p.X - q.X; t.M13 = p.Y - q.Y; t.M23 = p.Z - q.Z;
        return t;
    }

    /// <summary>Maps plane0's origin and axes onto plane1's.</summary>
    public static Transform PlaneToPlane(Plane plane0, Plane plane1)
    {
        Vector3d[] a = [plane0.XAxis, plane0.YAxis, plane0.ZAxis];
        Vector3d[] b = [plane1.XAxis, plane1.YAxis, plane1.ZAxis];
        var t = Identity;
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
            {
                double s = 0;
                for (int k = 0; k < 3; k++) s += Comp(b[k], r) * Comp(a[k], c);
                t[r, c] = s;
            }
        var o0 = plane0.Origin;
        var m = t.ApplyLinear(new Vector3d(o0.X, o0.Y, o0.Z));
        t.M03 = plane1.Origin.X - m.X; t.M13 = plane1.Origin.Y - m.Y; t.M23 = plane1.Origin.Z - m.Z;
        return t;
    }

    static double Comp(Vector3d v, int i) => i == 0 ? v.X : i == 1 ? v.Y : v.Z;

    public static Transform operator *(Transform a, Transform b)
    {
        var t = new Transform();
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
            {
                double s = 0;
                for (int k = 0; k < 4; k++) s += a[r, k] * b[k, c];
                t[r, c] = s;
            }
        return t;
    }

    /// <summary>The inverse by Gauss-Jordan elimination with partial pivoting; false when singular.</summary>
    public readonly bool TryGetInverse(out Transform inverseTransform)
    {
        var m = new double[4, 8];
        for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) m[r, c] = this[r, c]; m[r, 4 + r] = 1; }
        double scale = 0;
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) scale = Math.Max(scale, Math.Abs(m[r, c]));
        inverseTransform = Identity;
        if (!(scale > 0)) return false;
        for (int col = 0; col < 4; col++)
        {
            int piv = col;
            for (int r = col + 1; r < 4; r++) if (Math.Abs(m[r, col]) > Math.Abs(m[piv, col])) piv = r;
            if (Math.Abs(m[piv, col]) <= 1e-14 * scale) return false;
            if (piv != col) for (int c = 0; c < 8; c++) (m[piv, c], m[col, c]) = (m[col, c], m[piv, c]);
            double d = m[col, col];
            for (int c = 0; c < 8; c++) m[col, c] /= d;
            for (int r = 0; r < 4; r++)
            {
                if (r == col || m[r, col] == 0) continue;
                double f = m[r, col];
                for (int c = 0; c < 8; c++) m[r, c] -= f * m[col, c];
            }
        }
        var inv = new Transform();
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) inv[r, c] = m[r, 4 + c];
        inverseTransform = inv;
        return true;
    }

    internal readonly Point3d Apply(Point3d p)
    {
        double x = M00 * p.X + M01 * p.Y + M02 * p.Z + M03;
        double y = M10 * p.X + M11 * p.Y + M12 * p.Z + M13;
        double z = M20 * p.X + M21 * p.Y + M22 * p.Z + M23;
        double w = M30 * p.X + M31 * p.Y + M32 * p.Z + M33;
        if (w != 1 && w != 0) { x /= w; y /= w; z /= w; }
        return new Point3d(x, y, z);
    }

    internal readonly Vector3d ApplyLinear(Vector3d v) => new(
        M00 * v.X + M01 * v.Y + M02 * v.Z,
        M10 * v.X + M11 * v.Y + M12 * v.Z,
        M20 * v.X + M21 * v.Y + M22 * v.Z);

    /// <summary>The cofactor matrix of the linear part applied to a normal: it maps the cross product of two
    /// edges to the cross product of the transformed edges, so a normal keeps following its face's winding.</summary>
    internal readonly Vector3d ApplyCofactor(Vector3d n)
    {
        var c0 = Vector3d.CrossProduct(new Vector3d(M00, M10, M20), new Vector3d(M01, M11, M21)); // images of x, y
        var c1 = Vector3d.CrossProduct(new Vector3d(M01, M11, M21), new Vector3d(M02, M12, M22));
        var c2 = Vector3d.CrossProduct(new Vector3d(M02, M12, M22), new Vector3d(M00, M10, M20));
        return c1 * n.X + c2 * n.Y + c0 * n.Z;
    }
}

/// <summary>An origin and three orthonormal axes; ZAxis is the normal.</summary>
public struct Plane
{
    internal Point3d Origin;
    internal Vector3d XAxis, YAxis, ZAxis;

    public Plane(Point3d origin, Vector3d normal)
    {
        Origin = origin;
        var z = normal;
        z.Unitize();
        // the world axis least aligned with the normal gives the in-plane x direction
        double ax = Math.Abs(z.X), ay = Math.Abs(z.Y), az = Math.Abs(z.Z);
        var seed = ax <= ay && ax <= az ? Vector3d.XAxis : ay <= az ? Vector3d.YAxis : Vector3d.ZAxis;
        var y = Vector3d.CrossProduct(z, seed);
        y.Unitize();
        var x = Vector3d.CrossProduct(y, z);
        x.Unitize();
        XAxis = x; YAxis = y; ZAxis = z;
    }

    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        Origin = origin;
        var x = xDirection; x.Unitize();
        var z = Vector3d.CrossProduct(x, yDirection); z.Unitize();
        var y = Vector3d.CrossProduct(z, x); y.Unitize();
        XAxis = x; YAxis = y; ZAxis = z;
    }

    public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

    /// <summary>Signed distance of a point above the plane, along its normal.</summary>
    internal readonly double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
}
