using System.Runtime.InteropServices;

namespace QuickWake.Core;

/// <summary>
/// A triangle surface mesh (metres, SI, global Z up) prepared for prediction.
/// Disposable; owns a native handle.
/// </summary>
public sealed class Hull : IDisposable
{
    private readonly HullHandle _h;
    /// <summary>
    /// The constructor is private, so every Hull comes from Create with a native handle already
    /// made.
    /// </summary>
    private Hull(HullHandle h) => _h = h;

    internal HullHandle Handle => _h;

    /// <summary>Copy <c>xyz</c> (flat 3n, metres) and <c>triangles</c> (flat 3m, 0-based) in.</summary>
    public static Hull Create(double[] xyz, int[] triangles, Water water)
    {
        if (xyz is null || triangles is null || water is null)
            throw new ArgumentNullException();
        Native.CheckAbi();                // fail fast on a stale library
        Licensing.EnsureInstalled();      // the entry point every caller crosses
        // StructSize is filled from the managed layout, so the native side receives the size this
        // struct was marshalled with.
        var env = new McEnv
        {
            StructSize = (uint)Marshal.SizeOf<McEnv>(),
            Density = water.Density,
            Viscosity = water.Viscosity,
            Gravity = water.Gravity,
            Depth = water.Depth,
        };
        // The counts are integer divisions, so a trailing partial vertex or triangle in the arrays
        // is not passed on.
        Native.Check(NativeMethods.mc_hull_create(xyz, xyz.Length / 3, triangles,
            triangles.Length / 3, ref env, out var h));
        // The raw pointer is wrapped at once, so disposing the Hull releases it.
        return new Hull(new HullHandle(h));
    }

    /// <summary>Vertical offset giving <paramref name="massKg"/> floating at rest.</summary>
    public double FloatToMass(double massKg)
    {
        Native.Check(NativeMethods.mc_hull_float_to_mass(_h, massKg, out var z));
        return z;
    }

    /// <summary>Fix the waterline at <paramref name="z"/> metres.</summary>
    public void SetWaterline(double z) =>
        Native.Check(NativeMethods.mc_hull_set_waterline(_h, z));

    /// <summary>Set the longitudinal/vertical centres of gravity.</summary>
    public void Finalise(double lcgX, double vcgZ) =>
        Native.Check(NativeMethods.mc_hull_finalise(_h, lcgX, vcgZ));

    /// <summary>Declare the hull-form class.</summary>
    public void SetForm(HullForm form) =>
        Native.Check(NativeMethods.mc_hull_set_form(_h, (int)form));

    /// <summary>Set the hull axis separation [m] for a catamaran.</summary>
    public void SetCatamaran(double separationM) =>
        Native.Check(NativeMethods.mc_hull_set_catamaran(_h, separationM));

    /// <summary>Global hydrostatics of the finalised hull.</summary>
    public Hydrostatics GetHydrostatics()
    {
        var s = new McHydro { StructSize = (uint)Marshal.SizeOf<McHydro>() };
        Native.Check(NativeMethods.mc_hull_hydrostatics(_h, ref s));
        return new Hydrostatics(
            s.PlaningForm != 0,
            s.WaterlineZ, s.Displacement, s.Mass,
            s.LengthWl, s.BeamWl, s.Draft,
            s.WettedArea, s.WaterplaneArea, s.Cb,
            s.LcbX, s.VcbZ, s.LcgX, s.VcgZ,
            s.DeadriseDeg,
            s.HasTransom != 0, s.BeamTransom);
    }

    /// <summary>
    /// Solve the dynamic trim/heave of equilibrium and resistance at a speed [m/s].
    /// <paramref name="iterations"/> =0 keeps the native default.
    /// </summary>
    public SpeedPoint Solve(double speed, int iterations = 0) =>
        Solve(speed, iterations, null);

    /// <summary>
    /// Evaluate the resistance ledger at a prescribed attitude instead of solving for one.
    /// </summary>
    public SpeedPoint SolveFixed(double speed, double heaveM, double trimDeg) =>
        Solve(speed, 0, (heaveM, trimDeg));

    /// <summary>
    /// Without a fixed attitude, the native solver searches for equilibrium using the given
    /// iteration count. SolveFixed always passes 0 iterations.
    /// </summary>
    private SpeedPoint Solve(double speed, int iterations, (double Heave, double Trim)? fixedAttitude)
    {
        McOpts opts = new()
        {
            StructSize = (uint)Marshal.SizeOf<McOpts>(),
            Iterations = iterations,
        };
        if (fixedAttitude is { } fa)
        {
            // Heave and trim are filled only under this flag. Otherwise they keep their default
            // values.
            opts.FixedAttitude = 1;
            opts.HeaveM = fa.Heave;
            opts.TrimDeg = fa.Trim;
        }
        var p = new McPoint { StructSize = (uint)Marshal.SizeOf<McPoint>() };
        Native.Check(NativeMethods.mc_solve_point(_h, speed, ref opts, ref p));
        var ledger = new ResistanceLedger(
            p.RFriction, p.RWave, p.RViscousPressure, p.RSectionalPressure,
            p.RSpray, p.RResiduaryExcess, p.RNssEnvelope, p.RAir, p.ROther,
            p.RTotal);
        // An unrecognised native status becomes Unknown, never an undefined enum value.
        var status = Enum.IsDefined(typeof(HeaveBalance), p.HeaveStatus)
            ? (HeaveBalance)p.HeaveStatus : HeaveBalance.Unknown;
        return new SpeedPoint(
            p.Speed, p.FnLength, p.FnVolume, ledger, p.HeaveM, p.TrimDeg,
            p.PlaningWeight, status, p.HeaveResidN, p.HeaveResidFrac,
            p.HeaveInnerIters, p.TrimAtWindowEdge != 0, p.Retried != 0)
        {
            Support = new VerticalSupport(
                p.LiftWeightN, p.LiftBuoyancyN, p.LiftDynamicN, p.LiftDynamicDxM),
        };
    }

    /// <summary>
    /// Propeller-plane wake field at a solved point. The grid spans the disc centred at
    /// <paramref name="centreRef"/> (metres, global frame); <paramref name="hubDiameter"/>
    /// and <paramref name="diameter"/> are in metres; <paramref name="includeLocal"/> folds
    /// in the local hull contribution.
    /// </summary>
    public WakeField PropellerWake(
        SpeedPoint p, double[] centreRef, double hubDiameter, double diameter,
        int nRadial = 14, int nTheta = 48, bool includeLocal = false)
    {
        if (centreRef is null || centreRef.Length != 3 || !centreRef.All(double.IsFinite))
            throw new ArgumentException("the disc centre must be three finite coordinates", nameof(centreRef));
        // The product is taken in long so that large grids cannot overflow int before the limit
        // check. This also keeps n below in int range.
        if (nRadial < 2 || nTheta < 3 || (long)nRadial * nTheta > 100_000)
            throw new ArgumentOutOfRangeException(nameof(nRadial),
                "need 2+ radii, 3+ angles and at most 100 000 nodes");
        var n = nRadial * nTheta;
        var axial = new double[n];
        var radial = new double[n];
        var tangential = new double[n];
        var s = new McWake { StructSize = (uint)Marshal.SizeOf<McWake>() };
        Native.Check(NativeMethods.mc_propeller_wake(
            _h, p.Speed, p.HeaveM, p.TrimDeg, centreRef, hubDiameter, diameter,
            nRadial, nTheta, includeLocal ? 1 : 0,
            axial, radial, tangential, ref s));
        // The radii are half the given diameters. Two bits of Flags fill the flags, and
        // includeLocal is echoed from the request rather than read back.
        return new WakeField(nRadial, nTheta, 0.5 * hubDiameter, 0.5 * diameter,
            axial, radial, tangential,
            s.MeanAxial, s.AxialMin, s.AxialMax, s.NonUniformity,
            s.CentreX, s.CentreY, s.CentreZ, s.WaterlineZ,
            (s.Flags & 1) != 0, includeLocal, (s.Flags & 2) != 0);
    }

    /// <summary>
    /// The solved hull's vertices posed at a solved point, flat 3n global xyz
    /// (metres) plus the posed waterline.
    /// </summary>
    public (double[] Xyz, double WaterlineZ) PosedVertices(SpeedPoint p)
    {
        // The buffer is sized from the native vertex count, three doubles per vertex.
        var n = NativeMethods.mc_hull_vertex_count(_h);
        var xyz = new double[3 * n];
        Native.Check(NativeMethods.mc_hull_posed_vertices(
            _h, p.HeaveM, p.TrimDeg, xyz, out var z));
        return (xyz, z);
    }

    /// <summary>
    /// The posed vertices and the flow velocity at each of them at a solved point,
    /// plus the posed waterline.
    /// </summary>
    public HullFlow FlowAtVertices(SpeedPoint p)
    {
        var n = NativeMethods.mc_hull_vertex_count(_h);
        var xyz = new double[3 * n];
        var vel = new double[3 * n];
        Native.Check(NativeMethods.mc_hull_flow_at_vertices(
            _h, p.Speed, p.HeaveM, p.TrimDeg, xyz, vel, out var z));
        return new HullFlow(xyz, vel, z);
    }

    /// <summary>
    /// The flow velocity at arbitrary global-frame points at a solved point:
    /// row-major flat 3n input, flat 3n velocity out.
    /// </summary>
    public double[] FlowAtPoints(SpeedPoint p, double[] xyz)
    {
        // The output matches the input length, and the point count is xyz.Length / 3.
        var vel = new double[xyz.Length];
        Native.Check(NativeMethods.mc_flow_at_points(
            _h, p.Speed, p.HeaveM, p.TrimDeg, xyz, xyz.Length / 3, vel, out _));
        return vel;
    }

    /// <summary>
    /// Wave elevation z_w(x, y) [m] at the solved point on an xs × ys global-frame
    /// grid, plus the waterline.
    /// </summary>
    public (double[] Z, double WaterlineZ) WaveElevation(
        SpeedPoint p, double[] xs, double[] ys)
    {
        // One elevation is returned per grid node, nx · ny in all.
        var z = new double[xs.Length * ys.Length];
        Native.Check(NativeMethods.mc_wave_elevation(
            _h, p.Speed, p.HeaveM, p.TrimDeg, xs, xs.Length, ys, ys.Length,
            z, out var wz));
        return (z, wz);
    }

    /// <summary>
    /// The planing load profile at a solved point over <paramref name="bins"/> bins,
    /// or null when the native side wrote a different count than requested.
    /// </summary>
    public PlaningLoad? PlaningLoadAt(SpeedPoint p, int bins = 80)
    {
        // The scratch array holds five scalars followed by one value per bin.
        var scratch = new double[5 + bins];
        Native.Check(NativeMethods.mc_planing_load(
            _h, p.Speed, p.HeaveM, p.TrimDeg, bins, scratch, out var written));
        // Any short or different write is reported as null, not as a partly filled profile.
        if (written != scratch.Length) return null;
        return new PlaningLoad(scratch[0], scratch[1], scratch[2], scratch[3],
            scratch[4], scratch.Skip(5).ToArray());
    }

    /// <summary>Release the native handle.</summary>
    public void Dispose() => _h.Dispose();
}
