using System.Globalization;
using QuickWake.Core;
using QuickWake.Rhino.Geometry;
using Rhino.Geometry;

namespace QuickWake.Rhino.Display;

/// <summary>
/// The hull heeled to one point of a GZ curve, in MODEL coordinates: the hull floating at the
/// point's heel and trim on the calm waterline, with G, B, the vertical through B and the lever
/// GZ from G to it. The water stays level and the hull leans.
/// </summary>
public sealed class HeeledView
{
    public Mesh Hull { get; private init; } = new();
    public Polyline Waterline { get; private init; } = new();
    public Point3d G { get; private init; }
    public Point3d B { get; private init; }
    public Line BVertical { get; private init; }
    public Line Lever { get; private init; }
    public string Label { get; private init; } = "";
    public BoundingBox Bounds { get; private init; } = BoundingBox.Empty;

    /// <summary>The whole hull at rest in the solver frame (metres): the half hull and its
    /// mirror, and the twin demihull of a catamaran. A new mesh each call: safe off the UI thread.</summary>
    public static Mesh RestMesh(HullSetup setup)
    {
        var whole = FlowScene.Mirror(setup.CopyHalfMesh());
        if (setup.TwinOffsetY != 0)
        {
            var twin = whole.DuplicateMesh();
            twin.Transform(Transform.Translation(0, setup.TwinOffsetY, 0));
            whole.Append(twin);
        }
        return whole;
    }

    /// <summary>
    /// Hull frame to the earth-fixed frame at a heel and trim: a rotation about the CG that turns
    /// the waterplane's upward normal to +Z, then the vertical shift that puts the waterplane
    /// (normal · p = <see cref="GzPoint.WaterplaneC"/>) at <paramref name="waterlineZ"/>.
    /// </summary>
    public static Transform EarthFromHull(GzPoint waterAt0, double waterlineZ, Point3d cg)
    {
        var (nx, ny, nz) = Stability.UpNormal(waterAt0.HeelDeg, waterAt0.TrimDeg);
        var up = new Vector3d(nx, ny, nz);
        var rotate = Transform.Rotation(up, Vector3d.ZAxis, cg);
        // a point of the waterplane lands at cg.Z + (C - n·cg) after the rotation
        double level = cg.Z + waterAt0.WaterplaneC - (nx * cg.X + ny * cg.Y + nz * cg.Z);
        return Transform.Translation(0, 0, waterlineZ - level) * rotate;
    }

    /// <summary>The view at a GZ point, from the rest mesh of <see cref="RestMesh"/> (not changed).</summary>
    public static HeeledView Build(HullSetup setup, Mesh rest, GzPoint p)
    {
        var hyd = setup.Hydrostatics;
        var cg = new Point3d(hyd.LcgX, 0.5 * setup.TwinOffsetY, hyd.VcgZ);
        var toEarth = EarthFromHull(p, hyd.WaterlineZ, cg);
        var hull = rest.DuplicateMesh();
        hull.Transform(toEarth);
        var g = cg;
        g.Transform(toEarth);
        var b = new Point3d(p.B.X, p.B.Y, p.B.Z);
        b.Transform(toEarth);

        // Waterline panel around the heeled hull, as the attitude view draws it.
        var box = hull.GetBoundingBox(true);
        var xOff = 0.15 * box.Diagonal.X;
        var yOff = System.Math.Max(0.6 * box.Diagonal.Y, 0.1 * box.Diagonal.X);
        var z0 = hyd.WaterlineZ;
        var waterline = new Polyline(new[]
        {
            new Point3d(box.Min.X - xOff, box.Min.Y - yOff, z0),
            new Point3d(box.Max.X + xOff, box.Min.Y - yOff, z0),
            new Point3d(box.Max.X + xOff, box.Max.Y + yOff, z0),
            new Point3d(box.Min.X - xOff, box.Max.Y + yOff, z0),
            new Point3d(box.Min.X - xOff, box.Min.Y - yOff, z0),
        });
        var height = box.Diagonal.Z;
        var bVertical = new Line(new Point3d(b.X, b.Y, b.Z - 0.25 * height), new Point3d(b.X, b.Y, System.Math.Max(g.Z, b.Z) + 0.25 * height));
        // GZ is measured square to the hull's fore-and-aft axis (in the waterplane): a held trim leaves B
        // off G along it, which is no part of the lever.
        var (nx, ny, nz) = Stability.UpNormal(p.HeelDeg, p.TrimDeg);
        var fore = new Vector3d(1 - nx * nx, -nx * ny, -nx * nz);
        fore.Transform(toEarth);
        fore.Unitize();
        var across = new Vector3d(b.X - g.X, b.Y - g.Y, 0);
        var lever = new Line(g, g + (across - (across * fore) * fore));

        var toModel = setup.Frame.FromSolver;
        hull.Transform(toModel);
        waterline.Transform(toModel);
        g.Transform(toModel);
        b.Transform(toModel);
        bVertical.Transform(toModel);
        lever.Transform(toModel);
        var bounds = hull.GetBoundingBox(false);
        bounds.Union(waterline.BoundingBox);

        var inv = CultureInfo.InvariantCulture;
        return new HeeledView
        {
            Hull = hull,
            Waterline = waterline,
            G = g,
            B = b,
            BVertical = bVertical,
            Lever = lever,
            Label = $"heel {p.HeelDeg.ToString("F1", inv)} deg    GZ {p.GzM.ToString("F3", inv)} m"
                + $"    trim {System.Math.Abs(p.TrimDeg).ToString("F2", inv)} deg bow " + (p.TrimDeg < 0 ? "down" : "up"),
            Bounds = bounds,
        };
    }
}
