/*
 * Finds the volume under a waterline and its centroid X for Rhino hull geometry. Submerged works
 * on a copy in the solver frame, clips it with a box topped at waterlineZ, and Sum merges the
 * pieces by volume-weighted X; null marks any failed step or unsupported geometry.
 */
using Rhino.Geometry;

namespace QuickWake.Rhino.Geometry
{
 public static class RhinoHydrostatics
 {
 public sealed record Result(double Volume, double LcbX, string Method);

 public static Result? Submerged(GeometryBase original, HullFrame frame, double waterlineZ,
                     double tolMetres)
 {
 var work = original.Duplicate();

 if (work is Extrusion extrusion) work = extrusion.ToBrep();
 if (work is SubD subD) work = subD.ToBrep(SubDToBrepOptions.Default);

 if (!work.Transform(frame.ToSolver)) return null;

 var bbox = work.GetBoundingBox(accurate: true);
 // Padding of at least one unit, or the bounding-box diagonal, makes the clip box extend past the
 // hull on every side except the top.
 double pad = System.Math.Max(1.0, bbox.Diagonal.Length);
 var below = new BoundingBox(
 bbox.Min.X - pad, bbox.Min.Y - pad, bbox.Min.Z - pad,
 bbox.Max.X + pad, bbox.Max.Y + pad, waterlineZ);

 // A waterline at or below the lowest point, or a NaN waterline, gives zero volume instead of
 // attempting an empty boolean.
 if (!(waterlineZ > bbox.Min.Z)) return new Result(0.0, double.NaN, "none");

 if (work is Brep { IsSolid: true } brep)
 {
 var box = new Box(below);
 var parts = Brep.CreateBooleanIntersection(brep, box.ToBrep(), tolMetres);
 return Sum(parts, "Brep boolean");
 }

 if (work is Mesh mesh && mesh.IsClosed)
 {
 var parts = Mesh.CreateBooleanIntersection(new[] { mesh },
 new[] { Mesh.CreateFromBox(below, 1, 1, 1) });
 return Sum(parts, "mesh boolean");
 }

 return null;
 }

 static Result? Sum(GeometryBase[]? parts, string method)
 {
 if (parts is null || parts.Length == 0) return null;
 double vol = 0, massX = 0;
 foreach (var part in parts)
 {
 VolumeMassProperties? p = part switch
 {
 Brep b => VolumeMassProperties.Compute(b),
 Mesh m => VolumeMassProperties.Compute(m),
 _ => null,
 };
 if (p is null) return null;
 vol += p.Volume;
 massX += p.Volume * p.Centroid.X;
 }
 return new Result(vol, vol > 0 ? massX / vol : double.NaN, method);
 }
 }
}
