using System.Globalization;
using System.Runtime.InteropServices;

namespace QuickWake.Core;

/// <summary>
/// Propeller placed on the hull: B-series thrust identity, delivered power and the blade-area
/// (Keller) check. The computation is native; this class prepares its inputs and reads its outputs.
/// </summary>
public static class Propulsion
{
    /// <summary>Blade counts the B-series covers.</summary>
    public const int MinBlades = 2, MaxBlades = 7;
    public const double PitchRatioMin = 0.5, PitchRatioMax = 1.4;

    /// <summary>Cavitation number at 0.7 R below which the non-cavitating series data are optimistic.</summary>
    public const double LowSigma = 0.25;
    /// <summary>Limitations that make a design a loose suggestion rather than usable.</summary>
    public const PropellerFlags Compromised = PropellerFlags.KellerExceeded | PropellerFlags.AtPitchBound
        | PropellerFlags.AtEarBound | PropellerFlags.LowSigma;

    /// <summary>Smallest and largest blade-area ratio of the series for each blade count.</summary>
    public static (double Min, double Max) EarRange(int blades) => blades switch
    {
        2 => (0.30, 0.38),
        3 => (0.35, 0.80),
        4 => (0.40, 1.00),
        5 => (0.45, 1.05),
        6 => (0.50, 0.80),
        7 => (0.55, 0.85),
        _ => throw new ArgumentOutOfRangeException(nameof(blades), "the B-series has 2-7 blades"),
    };

    /// <summary>Operating point of a given B-series propeller at the speed point.</summary>
    public static PropellerPoint Operate(Hull hull, SpeedPoint p, PropulsionSettings s, PropellerGeometry g)
    {
        var c = Case(p, s);
        var o = Fresh();
        Native.Check(NativeMethods.mc_prop_operate(hull.Handle, ref c, g.Blades, g.DiameterM, g.PitchRatio, g.Ear, ref o));
        // The resistance passed on is the case's, which already includes the added resistance, not
        // the speed point's bare total.
        return ToPoint(p.Speed, c.ResistanceN, s, o);
    }

    /// <summary>Design at the given rpm for this blade count, at diameter &lt;= dMax.</summary>
    public static PropellerPoint DesignRpm(Hull hull, SpeedPoint p, PropulsionSettings s, int blades, double rpm, double dMaxM)
    {
        var c = Case(p, s);
        var o = Fresh();
        Native.Check(NativeMethods.mc_prop_design_rpm(hull.Handle, ref c, blades, rpm, dMaxM, ref o));
        return ToPoint(p.Speed, c.ResistanceN, s, o);
    }

    /// <summary>Chosen diameter = dMax.</summary>
    public static PropellerPoint DesignDiameter(Hull hull, SpeedPoint p, PropulsionSettings s, int blades, double dMaxM)
    {
        var c = Case(p, s);
        var o = Fresh();
        Native.Check(NativeMethods.mc_prop_design_diameter(hull.Handle, ref c, blades, dMaxM, ref o));
        return ToPoint(p.Speed, c.ResistanceN, s, o);
    }

    // ---- Virtual disk ----
    //
    // Both methods need the virtual disk and a disk position in the settings.

    /// <summary>
    /// The virtual disk's pressure at the points xyz (three coordinates each), one value per point,
    /// and the disk's centre at rest from the same computation.
    /// </summary>
    public static (double[] KpT, double[] CentreAtRest) DiskPressure(Hull hull, SpeedPoint p, PropulsionSettings s,
        double diameterM, double[] xyz)
    {
        if (!s.VirtualDisk) throw new ArgumentException("needs the virtual disk", nameof(s));
        var c = Case(p, s);
        // Only whole triples count. Seven values give two points and the last value is ignored. An
        // empty array gives no pressures, but the centre is still returned.
        int n = xyz.Length / 3;
        var kp = new double[n];
        var centre = new double[3];
        Native.Check(NativeMethods.mc_prop_disk_pressure(hull.Handle, ref c, diameterM, xyz, n, kp, centre));
        return (kp, centre);
    }

    /// <summary>The disk's centre at rest of <see cref="DiskPressure"/>, with a single point at the origin.</summary>
    public static double[] DiskCentreAtRest(Hull hull, SpeedPoint p, PropulsionSettings s, double diameterM)
        => DiskPressure(hull, p, s, diameterM, new double[3]).CentreAtRest;

    /// <summary>
    /// Every blade count the series has and the settings allow, sized by that blade count's own design rule.
    /// One design per blade count, computed in parallel.
    /// </summary>
    public static IReadOnlyList<PropellerPoint> DesignAll(Hull hull, SpeedPoint p, PropulsionSettings s,
        PropellerProblem problem, double rpm, double dMaxM)
    {
        if (problem == PropellerProblem.Given) throw new ArgumentException("a given propeller has no design", nameof(problem));
        // The series' blade counts are intersected with the allowed ones. BladesMin 3 and
        // BladesMax 9 give 3 to 7, which is five rows.
        int lo = Math.Max(MinBlades, s.BladesMin), hi = Math.Min(MaxBlades, s.BladesMax);
        // If the ranges don't overlap, the array is empty and Parallel.For runs no iterations.
        var rows = new PropellerPoint[Math.Max(0, hi - lo + 1)];
        // Each iteration writes only its own slot z - lo, so the rows need no lock and stay in
        // blade-count order.
        Parallel.For(lo, hi + 1, z =>
            rows[z - lo] = problem == PropellerProblem.FixedRpm
                ? DesignRpm(hull, p, s, z, rpm, dMaxM) : DesignDiameter(hull, p, s, z, dMaxM));
        return rows;
    }

    /// <summary>
    /// The design to use among <see cref="DesignAll"/>'s: the one needing the least delivered power,
    /// unless it is compromised and the least-power uncompromised one needs at most 2 % more.
    /// </summary>
    public static PropellerPoint? Recommend(IEnumerable<PropellerPoint> designs)
    {
        // Infeasible designs never compete. OrderBy is stable, so designs with equal power keep
        // their input order.
        var ok = designs.Where(d => d.Ok).OrderBy(d => d.DeliveredPowerW).ToList();
        if (ok.Count == 0) return null;
        var best = ok[0];
        if ((best.Flags & Compromised) == 0) return best;

        const double Margin = 1.02; // at most 2 % more power than the best
        // The list is sorted by power, so the first uncompromised design is the least-power one.
        var usable = ok.FirstOrDefault(d => (d.Flags & Compromised) == 0);
        // With the best at 100 kW and compromised, an uncompromised design at 101.5 kW is chosen.
        // One at 103 kW is not, and the compromised best is returned.
        return usable is not null && usable.DeliveredPowerW <= Margin * best.DeliveredPowerW ? usable : best;
    }

    /// <summary>Flags as sentences, once each.</summary>
    public static IReadOnlyList<string> Describe(PropellerFlags f, FactorFlags ff = FactorFlags.None)
    {
        var o = new List<string>();
        if ((f & PropellerFlags.KellerAboveSeries) != 0)
            o.Add("too heavily loaded for this blade count: Keller asks for more blade area than the series has (cavitation)");
        if ((f & PropellerFlags.NoPitch) != 0)
            o.Add("no pitch ratio in 0.5-1.4 gives the thrust at this rpm and diameter");
        // The general infeasibility sentence is added only if no more specific reason was given
        // above it.
        if ((f & PropellerFlags.Infeasible) != 0 && o.Count == 0)
            o.Add("no operating point inside the series range");
        if ((f & PropellerFlags.KellerExceeded) != 0)
            o.Add("blade area below Keller's minimum: cavitation likely");
        if ((f & PropellerFlags.LowSigma) != 0)
            o.Add("cavitation number at 0.7 R below " + LowSigma.ToString(CultureInfo.InvariantCulture) + ": cavitation is likely to cut the thrust, so the non-cavitating series data are optimistic (a cavitating or surface-piercing propeller may suit better)");
        if ((f & PropellerFlags.AtEarBound) != 0)
            o.Add("blade area at the series' largest for this blade count: cavitation (Keller), not efficiency, sets the diameter");
        if ((f & PropellerFlags.AtPitchBound) != 0)
            o.Add("pitch ratio at the series limit (0.5 or 1.4): the true optimum lies outside the series");
        if ((f & PropellerFlags.AtSearchBound) != 0)
            o.Add("at the edge of the range searched (J 0.05-1.8): check the rpm or the diameter limit");
        if ((f & PropellerFlags.LowReynolds) != 0)
            o.Add("blade Reynolds number below 2·10⁶: model-scale open-water data, uncorrected");
        if ((f & PropellerFlags.NotConverged) != 0)
            o.Add("the estimated w, t and η_R did not settle");
        if ((ff & FactorFlags.OutsideData) != 0)
            o.Add("speed outside Blount & Fox's Fr∇ 1-4: their end values are used");
        // Only the first matching condition in the order below is named. If DiskMisfit comes
        // alone, without any factor flag, the generic advice is used.
        if ((f & PropellerFlags.DiskMisfit) != 0 || (ff & (FactorFlags.DiskIntersects | FactorFlags.DiskEmerged
            | FactorFlags.DiskClearance)) != 0)
            o.Add("the propeller does not fit at the disk position: " +
                ((ff & FactorFlags.DiskInAperture) != 0 ? "its centre is inside the hull (an aperture is not modelled)" :
                (ff & FactorFlags.DiskIntersects) != 0 ? "it cuts the hull" :
                (ff & FactorFlags.DiskEmerged) != 0 ? "it reaches the water surface" :
                (ff & FactorFlags.DiskClearance) != 0 ? "it is within 0.05 R of the hull" :
                    "at no diameter tried does it clear the hull and stay under water: move the disk"));
        if ((ff & FactorFlags.FsTransition) != 0)
            o.Add("virtual disk: V/√(g h) between 0.5 and 2, so neither free-surface limit holds (see both values of t)");
        if ((ff & FactorFlags.Clamped) != 0)
            o.Add("an estimate of w, t or η_R was implausible and was clamped");
        return o;
    }

    /// <summary>
    /// An undefined method value gives an empty string.
    /// </summary>
    public static string Describe(FactorMethod m) => m switch
    {
        FactorMethod.HoltropSingle => "Holtrop (1984), single screw",
        FactorMethod.HoltropTwin => "Holtrop & Mennen (1982), twin screw",
        FactorMethod.HoltropOpenStern => "Holtrop & Mennen (1982), open stern",
        FactorMethod.BlountFox => "Blount & Fox (1976), planing craft (twin-screw data)",
        FactorMethod.Given => "given",
        FactorMethod.VirtualDisk => "virtual disk t (the unreflected potential part, a linear actuator disk on the bare hull); w and η_R from Holtrop, or Blount & Fox if planing",
        _ => "",
    };

    /// <summary>Checks the settings and packs them with the speed point for the native side.</summary>
    static McPropCase Case(SpeedPoint p, PropulsionSettings s)
    {
        // Added resistance is a fraction of the total, so 0.15 turns 100 kN into 115 kN. The
        // IsFinite test is what rejects NaN, because NaN fails both comparisons.
        if (s.AddedResistance < 0 || s.AddedResistance > 2 || !double.IsFinite(s.AddedResistance))
            throw new ArgumentOutOfRangeException(nameof(s), "added resistance must be 0-200 %");
        // Written as !(x > 0.5) so that NaN is rejected. Accepted values run from just above 0.5
        // up to 1, and 0.5 itself is refused.
        if (!(s.ShaftEfficiency > 0.5) || s.ShaftEfficiency > 1)
            throw new ArgumentOutOfRangeException(nameof(s), "shaft efficiency must be 0.5-1");
        if (s.PowerMargin < 0 || s.PowerMargin > 1 || !double.IsFinite(s.PowerMargin))
            throw new ArgumentOutOfRangeException(nameof(s), "power margin must be 0-100 %");
        // The disk position is read below only through ?. so that non-disk cases can omit it. A
        // virtual-disk case must have one.
        if (s.VirtualDisk && (s.Disk is null || !s.EstimateFactors))
            throw new ArgumentException("the virtual disk needs estimated factors and a disk position", nameof(s));

        // Each struct sent across carries its own marshalled size in StructSize.
        return new McPropCase
        {
            StructSize = (uint)Marshal.SizeOf<McPropCase>(),
            NProps = s.Propellers,
            Speed = p.Speed,
            ResistanceN = p.Resistance.Total * (1 + s.AddedResistance),
            HubDepthM = s.HubDepthM,
            KellerK = s.KellerK,
            EstimateFactors = s.EstimateFactors ? 1 : 0,
            OpenStern = s.OpenStern ? 1 : 0,
            W = s.W,
            T = s.T,
            EtaR = s.EtaR,
            TModel = s.VirtualDisk ? 1 : 0,
            HeaveM = p.HeaveM,
            TrimDeg = p.TrimDeg,
            DiskXAftM = s.Disk?.XAftM ?? 0,
            DiskZBelowBaseM = s.Disk?.ZBelowBaseM ?? 0,
            DiskYM = s.Disk?.YM ?? 0,
            ShaftAngleDeg = s.Disk?.ShaftAngleDeg ?? 0,
        };
    }

    /// <summary>
    /// The output struct goes out with StructSize already set, so every native call gets a sized
    /// result to fill.
    /// </summary>
    static McPropPoint Fresh() => new McPropPoint { StructSize = (uint)Marshal.SizeOf<McPropPoint>() };

    /// <summary>The native result as a point; a feasible point with low cavitation number is flagged.</summary>
    static PropellerPoint ToPoint(double speed, double resistance, PropulsionSettings s, McPropPoint r)
    {
        var flags = (PropellerFlags)r.Flags;
        // Low sigma is flagged only on feasible points, so an infeasible result is never also
        // reported as cavitating.
        if ((flags & PropellerFlags.Infeasible) == 0 && r.Sigma07 < LowSigma) flags |= PropellerFlags.LowSigma;
        // A method number the enum doesn't define becomes the default value rather than an
        // undefined enum value.
        var method = Enum.IsDefined(typeof(FactorMethod), r.FactorsMethod) ? (FactorMethod)r.FactorsMethod : default;
        // The disk breakdown is present only when t came from the virtual disk. For every other
        // method it is null.
        var disk = method == FactorMethod.VirtualDisk
            ? new DiskBreakdown(r.TX, r.TRigid, r.TZero, r.TIncl, r.FnH, r.DfzPerT, r.DmyPerT, r.TransomExcludedM2,
                r.DiskDFitM, r.HubDepthUsedM, r.DiskCentreX, r.DiskCentreY, r.DiskCentreZ,
                r.DiskAxisX, r.DiskAxisY, r.DiskAxisZ)
            : null;
        return new PropellerPoint(speed, flags, method, (FactorFlags)r.FactorsFlags,
            r.Blades, r.DiameterM, r.PitchRatio, r.Ear, r.Rpm, r.J, r.Kt, r.Kq, r.Eta0, r.W, r.T, r.EtaR,
            resistance, r.ThrustN, r.VAdvance, r.TorqueNm, r.PowerW, r.KellerEar, r.Sigma07, r.Rn075,
            s.ShaftEfficiency, s.PowerMargin, disk);
    }
}
