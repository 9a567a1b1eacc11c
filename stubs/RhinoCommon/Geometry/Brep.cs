// Stand-in for RhinoCommon's geometry (Rhino is the host CAD program): plain code holding the members
// the plug-in calls, not the real library. The geometry base class, and the NURBS kinds whose kernel
// work (meshing, booleans, mass properties) is not done here: those answers are empty.
namespace Rhino.Geometry;

public abstract class GeometryBase
{
    public abstract GeometryBase Duplicate();
    public abstract BoundingBox GetBoundingBox(bool accurate);
    public abstract bool Transform(Transform xform);
    public bool Translate(double x, double y, double z) => Transform(Geometry.Transform.Translation(x, y, z));
}

/// <summary>A boundary representation, held only as the corner points it spans and whether it is solid.</summary>
public class Brep : GeometryBase
{
    internal List<Point3d> Corners { get; } = [];
    internal bool Solid;

    public bool IsSolid => Solid;

    public override GeometryBase Duplicate()
    {
        var b = new Brep { Solid = Solid };
        b.Corners.AddRange(Corners);
        return b;
    }

    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(Corners);

    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < Corners.Count; i++) Corners[i] = xform.Apply(Corners[i]);
        return true;
    }

    /// <summary>NURBS booleans are kernel work: no result.</summary>
    public static Brep[]? CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance) => null;
}

public struct Box
{
    internal BoundingBox Bounds;

    public Box(BoundingBox bbox) { Bounds = bbox; }

    /// <summary>The closed box as a plain solid Brep.</summary>
    public readonly Brep ToBrep()
    {
        var b = new Brep { Solid = true };
        var (lo, hi) = (Bounds.Min, Bounds.Max);
        for (int i = 0; i < 8; i++)
            b.Corners.Add(new Point3d((i & 1) == 0 ? lo.X : hi.X, (i & 2) == 0 ? lo.Y : hi.Y, (i & 4) == 0 ? lo.Z : hi.Z));
        return b;
    }
}

/// <summary>An extruded profile; no profile is held, so it turns into an empty Brep.</summary>
public class Extrusion : GeometryBase
{
    public Brep ToBrep() => new();
    public override GeometryBase Duplicate() => new Extrusion();
    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
    public override bool Transform(Transform xform) => true;
}

/// <summary>A subdivision surface; no control net is held, so it turns into an empty Brep.</summary>
public class SubD : GeometryBase
{
    public Brep ToBrep(SubDToBrepOptions options) => new();
    public override GeometryBase Duplicate() => new SubD();
    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
    public override bool Transform(Transform xform) => true;
}

public class SubDToBrepOptions
{
    public static SubDToBrepOptions Default => new();
}
