// Stand-in for RhinoCommon's geometry (Rhino is the host CAD program): plain code holding the members
// the plug-in calls, not the real library. Volume and area of meshes.
namespace Rhino.Geometry;

public class VolumeMassProperties
{
    public double Volume { get; private init; }
    public Point3d Centroid { get; private init; }

    /// <summary>Volume and centroid of a closed mesh by the divergence theorem: the signed tetrahedra from a
    /// reference point to each triangle. Inward-facing meshes give the same (positive) volume. Null for no faces.</summary>
    public static VolumeMassProperties? Compute(Mesh mesh)
    {
        if (mesh == null || mesh.F.Count == 0) return null;
        var bb = mesh.GetBoundingBox(true);
        var r = bb.Min + 0.5 * bb.Diagonal;
        double vol = 0, mx = 0, my = 0, mz = 0;
        foreach (var (ia, ib, ic, _, _) in mesh.Triangles())
        {
            if (!mesh.ValidFace(new MeshFace(ia, ib, ic))) continue;
            Vector3d a = mesh.V[ia] - r, b = mesh.V[ib] - r, c = mesh.V[ic] - r;
            double v = a * Vector3d.CrossProduct(b, c) / 6;
            vol += v;
            mx += v * (a.X + b.X + c.X) / 4; my += v * (a.Y + b.Y + c.Y) / 4; mz += v * (a.Z + b.Z + c.Z) / 4;
        }
        var centroid = vol != 0 ? new Point3d(r.X + mx / vol, r.Y + my / vol, r.Z + mz / vol) : r;
        return new VolumeMassProperties { Volume = Math.Abs(vol), Centroid = centroid };
    }

    /// <summary>NURBS mass properties are kernel work: no result.</summary>
    public static VolumeMassProperties? Compute(Brep brep) => null;
}

public class AreaMassProperties
{
    public double Area { get; private init; }

    /// <summary>The mesh's surface area (a quad as two triangles). Null for no faces.</summary>
    public static AreaMassProperties? Compute(Mesh mesh)
    {
        if (mesh == null || mesh.F.Count == 0) return null;
        double area = 0;
        foreach (var (a, b, c, _, _) in mesh.Triangles())
        {
            if (!mesh.ValidFace(new MeshFace(a, b, c))) continue;
            area += 0.5 * Vector3d.CrossProduct(mesh.V[b] - mesh.V[a], mesh.V[c] - mesh.V[a]).Length;
        }
        return new AreaMassProperties { Area = area };
    }
}
