namespace QuickWake.Core;

using System.Linq;

/// <summary>
/// One heel case: three solves per speed. Owns the two native hulls it prepared.
/// </summary>
public sealed class HeelCase : System.IDisposable
{
    readonly Hull _hull;
    readonly Water _water;
    readonly System.Collections.Generic.IReadOnlyList<string> _dsyhsOutside;

    /// <summary>The pose the case was prepared from.</summary>
    public HeeledHull Geometry { get; }

    /// <summary>The upright counterpart of the same hull.</summary>
    public HeeledHull Upright { get; }

    /// <summary>The natively solved heeled hull.</summary>
    public Hull Heeled { get; }

    /// <summary>The natively solved upright equivalent.</summary>
    public Hull UprightEquivalent { get; }

    /// <summary>The heeled hull's native integration record, for the report.</summary>
    public Hydrostatics Hydrostatics { get; }

    /// <summary>
    /// Hydrostatics is read once here, so it reflects the heeled hull as prepared.
    /// </summary>
    HeelCase(HeeledHull g, HeeledHull g0, Hull h, Hull h0, Hull hull, Water water,
        System.Collections.Generic.IReadOnlyList<string> dsyhsOutside)
    {
        Geometry = g; Upright = g0; Heeled = h; UprightEquivalent = h0; _hull = hull; _water = water;
        _dsyhsOutside = dsyhsOutside;
        Hydrostatics = h.GetHydrostatics();
    }

    /// <summary>
    /// Builds the native heeled hull and its upright equivalent; if either fails,
    /// both are disposed.
    /// </summary>
    /// <param name="upright">The upright geometry of the same hull.</param>
    public static HeelCase Prepare(HeeledHull heeled, HeeledHull upright, Hull hull,
        Water water, HullForm form, System.Collections.Generic.IReadOnlyList<string>? dsyhsOutside = null)
    {
        // Both are declared outside the try so the catch can dispose whichever was built; if the
        // second build throws, the first is released.
        Hull? h = null, h0 = null;
        try
        {
            h = Native(heeled, water, form);
            h0 = Native(upright, water, form);
            return new HeelCase(heeled, upright, h, h0, hull, water, dsyhsOutside);
        }
        catch { h?.Dispose(); h0?.Dispose(); throw; }
    }

    internal static Hull Native(HeeledHull g, Water water, HullForm form)
    {
        // If any setup step after creation throws, this hull is disposed before rethrowing, so the
        // caller never holds a half-built hull.
        Hull h = Hull.Create(g.Xyz, g.Tri, water);
        try
        {
            h.SetWaterline(0.0);
            // Automatic skips SetForm and leaves the form as created.
            if (form != HullForm.Automatic) h.SetForm(form);
            h.Finalise(g.LcgX, g.VcgZ);
            return h;
        }
        catch { h.Dispose(); throw; }
    }

    /// <summary>
    /// Solves one speed: at zero heel the upright hull's point, otherwise the heel
    /// composition. With <paramref name="fixedAtRest"/> every hull is solved at rest attitude.
    /// </summary>
    public SpeedPoint Solve(double speed, bool fixedAtRest = false, int iterations = 0)
    {
        // In fixed mode the iteration count is not passed on.
        SpeedPoint S(Hull x)
        { if (!fixedAtRest) return x.Solve(speed, iterations); return x.SolveFixed(speed, 0, 0); }
        // The upright point comes from the caller's hull, which this case does not dispose.
        SpeedPoint up = S(_hull);
        // Only an exact zero heel skips the composition.
        if (Geometry.HeelDeg == 0) return up;
        return Compose(up, S(Heeled), S(UprightEquivalent), Geometry, Upright, _water, _dsyhsOutside);
    }

    /// <summary>
    /// The heel composition: running friction scaled on the heeled and upright-equivalent
    /// runs, the upright point plus their difference block by block, and the DSYHS
    /// comparison where the hull was checked and found inside its range.
    /// </summary>
    internal static SpeedPoint Compose(SpeedPoint up, SpeedPoint heeledRaw, SpeedPoint uprightRaw,
        HeeledHull heeled, HeeledHull upright,
        Water water, System.Collections.Generic.IReadOnlyList<string>? dsyhsOutside)
    {
        // Friction is scaled before combining, so the heeled difference uses scaled friction while
        // the upright point keeps its own.
        SpeedPoint hH = Friction(heeledRaw, heeled.RunningFrictionScale(heeledRaw.HeaveM, heeledRaw.TrimDeg));
        SpeedPoint u0 = Friction(uprightRaw, upright.RunningFrictionScale(uprightRaw.HeaveM, uprightRaw.TrimDeg));
        double dTrim = heeled.StaticTrimDeg - upright.StaticTrimDeg;
        double dZ = heeled.VcgZ - upright.VcgZ;
        // Only an empty, non-null list runs the regression; null means the range was never
        // checked.
        double? dsyhsN = dsyhsOutside is []
            ? DsyhsHeel.DeltaResiduary(up.FnLength, upright.Particulars, heeled.Particulars,
                heeled.Volume, water.Density, water.Gravity)
            : null;
        // The first matching reason wins; null only when a DSYHS value exists.
        string? dsyhsWhy = dsyhsOutside is null ? "the hull's DSYHS range was not checked"
            : dsyhsOutside.Count > 0 ? "the hull is outside the DSYHS range: " + string.Join(", ", dsyhsOutside)
            : dsyhsN is null ? "Fn outside 0.15-0.45, the regression's range" : null;
        SpeedPoint comb = Combine(up, hH, u0, dTrim, dZ);
        double v = up.Speed;
        double lwlU = upright.Particulars.Lwl;
        // Reynolds number on 0.7·LWL. Example: v 3 m/s, LWL 10 m, ν 1.19e-6 gives Rn ≈ 1.76e7 and
        // Cf ≈ 0.00273. Non-finite LWL or zero speed yields NaN, which leaves the convention delta
        // null.
        double cfRef = double.IsFinite(lwlU) && v > 0
            ? QuickWake.Core.Ittc.Cf57(v * 0.7 * lwlU / water.Viscosity) : double.NaN;
        double dsyhsFriction = 0.5 * water.Density * v * v * cfRef
            * (heeled.WettedArea - upright.WettedArea);
        HeelInfo heel = new(heeled.HeelDeg, dTrim, dZ,
            up.Resistance.Total,
            hH.Resistance.Friction - u0.Resistance.Friction,
            dsyhsN)
        {
            DsyhsConventionResiduaryDeltaN = double.IsFinite(dsyhsFriction)
                ? comb.Resistance.Total - up.Resistance.Total - dsyhsFriction : null,
            DsyhsUnavailable = dsyhsWhy,
            EquivalentHeaveM = heeledRaw.HeaveM,
            EquivalentTrimDeg = heeledRaw.TrimDeg
        };
        return comb with { Heel = heel };
    }

    /// <summary>One hull's point with its friction block scaled.</summary>
    public static SpeedPoint Friction(SpeedPoint p, double scale)
    {
        // A non-finite scale leaves the point unchanged rather than spreading NaN into the ledger.
        if (!double.IsFinite(scale)) return p;
        ResistanceLedger r = p.Resistance;
        double f = r.Friction * scale;
        // Total moves only by the change in friction, so the other blocks still sum as before.
        return p with { Resistance = r with { Friction = f, Total = r.Total + (f - r.Friction) } };
    }

    // heeled-minus-UPRIGHT-EQUIVALENT, block by block
    public static SpeedPoint Combine(SpeedPoint up, SpeedPoint heeled,
        SpeedPoint up0, double heelTrimDeg = 0, double heelRiseM = 0)
    {
        // Upright plus heeled minus upright-equivalent. Example: 100 + (130 − 120) = 110.
        static double D(double a, double b, double c) => a + (b - c);
        ResistanceLedger r = up.Resistance, rh = heeled.Resistance, r0 = up0.Resistance;
        ResistanceLedger d = new(
            D(r.Friction, rh.Friction, r0.Friction), D(r.Wave, rh.Wave, r0.Wave),
            D(r.ViscousPressure, rh.ViscousPressure, r0.ViscousPressure),
            D(r.SectionalPressure, rh.SectionalPressure, r0.SectionalPressure),
            D(r.Spray, rh.Spray, r0.Spray),
            D(r.ResiduaryExcess, rh.ResiduaryExcess, r0.ResiduaryExcess),
            D(r.NssEnvelope, rh.NssEnvelope, r0.NssEnvelope),
            D(r.Air, rh.Air, r0.Air), D(r.Other, rh.Other, r0.Other),
            D(r.Total, rh.Total, r0.Total));
        // The strongest vertical balance defect, not arbitrarily the upright run's.
        SpeedPoint worst = new[] { up, heeled, up0 }
            .OrderByDescending(q => BalanceRank(q.HeaveBalance))
            .ThenByDescending(q => System.Math.Abs(q.HeaveResidualFraction)).First();
        // Heave and trim also take the static rise and trim offsets of the heeled pose.
        return up with
        {
            HeaveResidualN = worst.HeaveResidualN,
            HeaveResidualFraction = worst.HeaveResidualFraction,
            HeaveInnerIterations = worst.HeaveInnerIterations,
            Resistance = d, HeaveM = D(up.HeaveM, heeled.HeaveM, up0.HeaveM) + heelRiseM,
            TrimDeg = D(up.TrimDeg, heeled.TrimDeg, up0.TrimDeg) + heelTrimDeg,
            HeaveBalance = worst.HeaveBalance,
            TrimAtWindowEdge = up.TrimAtWindowEdge || heeled.TrimAtWindowEdge || up0.TrimAtWindowEdge,
            Retried = up.Retried || heeled.Retried || up0.Retried,
            Support = QuickWake.Core.VerticalSupport.None
        };
    }

    /// <summary>
    /// Only the two hulls built by Prepare are disposed; the shared hull belongs to the caller.
    /// </summary>
    public void Dispose() { Heeled.Dispose(); UprightEquivalent.Dispose(); }

    /// <summary>
    /// A higher rank is a worse balance; Met and Fixed tie, and any other value ranks worst.
    /// </summary>
    internal static int BalanceRank(HeaveBalance b) => b switch
    {
        HeaveBalance.Met or HeaveBalance.Fixed => 0, HeaveBalance.BudgetExhausted => 1,
        HeaveBalance.BoundLimited => 2, _ => 3
    };
}
