using Rhino;
using Rhino.Geometry;

namespace QuickWake.Rhino.Geometry;

/// <summary>
/// The mapping between the Rhino document's model units and the solver's metres.
/// </summary>
public sealed class HullFrame
{
    public Point3d Origin { get; }               // the model point the transverse centreplane is solved at
    public Vector3d Forward { get; }             // unit forward axis, model units
    public Vector3d Up { get; }                  // unit vector pointing above the water, model units
    public double MetresPerUnit { get; }         // model unit to solver metre
    public double CentreplaneShift { get; }      // Y the solved centreplane is put back to, metres after scaling
    public Transform ToSolver { get; }           // model -> solver, metres: shift * scale * PlaneToPlane(origin frame -> world)
    public Transform FromSolver { get; }         // the inverse, for reporting points in the user's units

    public HullFrame(Point3d origin, ForwardAxis forward, double metresPerUnit, double centreplaneShift = 0.0)
        : this(origin, AxisVector(forward), Vector3d.ZAxis, metresPerUnit, centreplaneShift) { }

    public HullFrame(Point3d origin, Vector3d forward, Vector3d up, double metresPerUnit, double centreplaneShift = 0.0)
    {
        // Written as a negated comparison so NaN is rejected too.
        if (!(metresPerUnit > 0.0)) throw new ArgumentOutOfRangeException(nameof(metresPerUnit));
        forward.Unitize();
        up.Unitize();
        // Checked after unitizing, so the dot product is the cosine of the angle between the axes.
        if (Math.Abs(forward * up) > 1e-9) throw new ArgumentException("forward and up axes must be perpendicular");

        Origin = origin;
        Forward = forward;
        Up = up;
        MetresPerUnit = metresPerUnit;
        CentreplaneShift = centreplaneShift;

        // y completes the right-handed frame: x forward, z up.
        var y = Vector3d.CrossProduct(up, forward);
        var hullFrame = new Plane(origin, forward, y);
        // Applied right to left: the hull frame maps to world XY first, so scaling about the world
        // origin keeps the hull origin at zero, and the shift is added last, in metres. For
        // example, in millimetres with origin (1000,0,0), forward +X and shift 0.5, the model
        // point (3000,0,0) becomes (2,0.5,0).
        ToSolver = Transform.Translation(0.0, centreplaneShift, 0.0)
                   * Transform.Scale(Point3d.Origin, metresPerUnit)
                   * Transform.PlaneToPlane(hullFrame, Plane.WorldXY);
        if (!ToSolver.TryGetInverse(out var inverse)) throw new InvalidOperationException("hull frame is singular");
        FromSolver = inverse;
    }

    /// <summary>The same frame with the solved centreplane put at another y, in metres.</summary>
    public HullFrame WithCentreplaneShift(double shiftMetres) => new(Origin, Forward, Up, MetresPerUnit, shiftMetres);

    /// <summary>Frame for the document's current model units at a named point and axis.</summary>
    public static HullFrame ForDocument(RhinoDoc doc, Point3d origin, ForwardAxis forward)
        => new(origin, forward, RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters));

    /// <summary>
    /// Only horizontal axes, so they stay perpendicular to the Z up axis used by the convenience
    /// constructor.
    /// </summary>
    public static Vector3d AxisVector(ForwardAxis a) => a switch
    {
        ForwardAxis.PosX => Vector3d.XAxis,
        ForwardAxis.NegX => -Vector3d.XAxis,
        ForwardAxis.PosY => Vector3d.YAxis,
        ForwardAxis.NegY => -Vector3d.YAxis,
        _ => throw new ArgumentOutOfRangeException(nameof(a)),
    };

    public Point3d PointToSolver(Point3d p) { p.Transform(ToSolver); return p; }
    public Point3d PointFromSolver(Point3d p) { p.Transform(FromSolver); return p; }

    /// <summary>A model z coordinate, taken at the frame origin's x and y, as a solver z in metres.</summary>
    public double HeightToSolver(double modelZ)
    {
        // The shift moves only y, so the returned z reflects just the frame mapping and the scale.
        var p = PointToSolver(new Point3d(Origin.X, Origin.Y, modelZ));
        return p.Z;
    }
}
