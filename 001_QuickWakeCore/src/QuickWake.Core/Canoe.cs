namespace QuickWake.Core;

/// <summary>A fin (keel or rudder): span, root and tip chord, and thickness ratio.</summary>
public sealed record Fin(double Span, double RootChord, double TipChord, double ThicknessRatio)
{
    /// <summary>The mean of root and tip chord.</summary>
    public double MeanChord => 0.5 * (RootChord + TipChord);
    /// <summary>Planform area.</summary>
    public double Area => Span * MeanChord;
    /// <summary>Wetted area, both sides.</summary>
    public double WettedArea => 2 * Area;
    /// <summary>Taper ratio tip/root.</summary>
    public double TaperRatio => RootChord > 0 ? TipChord / RootChord : 0;
    /// <summary>Form factor on friction: <c>1 + 2·(t/c) + 60·(t/c)⁴</c>.</summary>
    public double FormFactor => 1 + 2 * ThicknessRatio + 60 * Math.Pow(ThicknessRatio, 4);

    /// <summary>True if the fin has positive span and root chord, the tip no longer than the root, and t/c within 0-0.4.</summary>
    public bool IsUsable => Span > 0 && RootChord > 0 && TipChord >= 0 && TipChord <= RootChord
                            && ThicknessRatio >= 0 && ThicknessRatio <= 0.4;
}

/// <summary>Canoe-body particulars: waterline length and beam, canoe-body draft, wetted area and displaced volume.</summary>
public sealed record CanoeBody(double Lwl, double Bwl, double Tc, double WettedArea, double Volume);

/// <summary>
/// Appendage geometry and the regressions that use it: the heel-dependent effective draft, the viscous
/// and induced drags, and the leeway. Out of range the regressions are still evaluated, and
/// OutsideDsyhsRange lists the ratios that leave the DSYHS range.
/// </summary>
public sealed class Appendages
{
    /// <summary>The keel.</summary>
    public Fin Keel { get; }
    /// <summary>The rudder.</summary>
    public Fin Rudder { get; }
    /// <summary>The canoe body.</summary>
    public CanoeBody Body { get; }

    /// <summary>Total draft: canoe-body draft plus keel span.</summary>
    public double Draft => Body.Tc + Keel.Span;
    /// <summary>Depth of the lateral centre, taken at 43% of the draft.</summary>
    public double LateralCentreDepth => 0.43 * Draft;

    /// <summary>Validates the fins and the body's particulars.</summary>
    public Appendages(Fin keel, Fin rudder, CanoeBody body)
    {
        if (!keel.IsUsable)
            throw new ArgumentException("The keel needs a positive span and root chord, a tip chord no longer than the root, and t/c within 0-0.4.");
        if (!rudder.IsUsable)
            throw new ArgumentException("The rudder needs a positive span and root chord, a tip chord no longer than the root, and t/c within 0-0.4.");
        // The checks are written as negations, so a NaN particular fails them too.
        if (!(body.Lwl > 0) || !(body.Bwl > 0) || !(body.Tc > 0) || !(body.WettedArea > 0) || !(body.Volume > 0))
            throw new ArgumentException("The canoe body's particulars must be positive.");
        Keel = keel;
        Rudder = rudder;
        Body = body;
    }

    /// <summary>
    /// Each entry names one row of A and B, so the entries must ascend and match the rows in count.
    /// </summary>
    private static readonly double[] Heels = { 0, 10, 20, 30 };
    // Effective-draft coefficients, one row per heel: Tc/T, (Tc/T)^2, Bwl/Tc, taper ratio, constant, Fn.
    private static readonly double[,] A =
    {
        {  3.7455, -3.6246,  0.0589, -0.0296,  1.2306, -0.7256 },
        {  4.4892, -4.8454,  0.0294, -0.0176,  1.4231, -1.2971 },
        {  3.9592, -3.9804,  0.0283, -0.0075,  1.5450, -1.5622 },
        {  3.4891, -2.9577,  0.0250, -0.0272,  1.4744, -1.3499 },
    };
    // Leeway coefficients, one row per heel: T^2/S, (T^2/S)^2, Tc/T, Tc·T/S.
    private static readonly double[,] B =
    {
        {  2.025, 9.551,  0.631, -6.575 },
        {  1.989, 6.729,  0.494, -4.745 },
        {  1.980, 0.633,  0.194, -0.792 },
        {  1.762, -4.957, -0.087,  2.766 },
    };

    // Linear in heel between the tabulated rows; beyond 0-30 degrees the end row holds.
    private static double Row(double[,] t, int col, double heelDeg)
    {
        // The sign of the heel is dropped, so port and starboard heel read the same row. Beyond
        // 0-30 degrees the end row holds. For example, -45 reads as 30.
        double h = Math.Clamp(Math.Abs(heelDeg), Heels[0], Heels[^1]);
        int i = 0;
        // The loop stops at i = Heels.Length - 2, so i + 1 never runs past the last row. At a heel
        // of 25 it ends with i = 2 and w = (25-20)/10 = 0.5, halfway between the 20 and 30 rows.
        // At exactly 10 it ends with i = 0 and w = 1, which is the 10 row itself.
        while (i + 2 < Heels.Length && h > Heels[i + 1])
            i++;
        double w = (h - Heels[i]) / (Heels[i + 1] - Heels[i]);
        return t[i, col] + w * (t[i + 1, col] - t[i, col]);
    }

    /// <summary>
    /// Effective draft from the fit, with the coefficients interpolated at the heel and the Froude number
    /// held within 0-0.6.
    /// </summary>
    public double EffectiveDraft(double heelDeg, double fn)
    {
        double draft = Draft;
        double tcT = Body.Tc / draft;
        double fnBounded = Math.Min(Math.Max(fn, 0), 0.6);
        double term = Row(A, 0, heelDeg) * tcT
                      + Row(A, 1, heelDeg) * tcT * tcT
                      + Row(A, 2, heelDeg) * Body.Bwl / Body.Tc
                      + Row(A, 3, heelDeg) * Keel.TaperRatio;
        // The first four coefficients give a draft ratio. The last two scale it linearly in the
        // bounded Froude number.
        return draft * term * (Row(A, 4, heelDeg) + Row(A, 5, heelDeg) * fnBounded);
    }

    /// <summary>ITTC-1957 friction line at a Reynolds number.</summary>
    public static double Ittc57(double rn) => QuickWake.Core.Ittc.Cf57(rn);

    /// <summary>Frictional plus form drag of both fins, each at its own mean-chord Reynolds number.</summary>
    public double ViscousDrag(double speed, Water water)
    {
        if (!(speed > 0))
            return 0;
        double q = 0.5 * water.Density * speed * speed;
        // Each fin's Reynolds number uses its mean chord, so the keel and rudder sit at different
        // points on the friction line.
        double One(Fin f) => q * f.WettedArea
            * Ittc57(speed * f.MeanChord / water.Viscosity) * f.FormFactor;
        return One(Keel) + One(Rudder);
    }

    /// <summary>
    /// Induced drag: the side force squared over π·Te²·½ρV², with Te the effective draft at the running
    /// Froude number. Infinite where Te isn't positive.
    /// </summary>
    public double InducedDrag(double sideForce, double speed, double heelDeg, Water water)
    {
        if (!(speed > 0))
            return 0;
        // Froude number on waterline length: V / sqrt(g·Lwl).
        double fn = speed / Math.Sqrt(water.Gravity * Body.Lwl);
        double te = EffectiveDraft(heelDeg, fn);
        if (!(te > 0))
            return double.PositiveInfinity;
        return sideForce * sideForce / (Math.PI * te * te * 0.5 * water.Density * speed * speed);
    }

    /// <summary>
    /// Leeway in degrees from SF·cos(heel) over ½ρV² times a coefficient fitted on draft, wetted area and Tc.
    /// NaN at zero speed or where the coefficient isn't positive.
    /// </summary>
    public double LeewayDeg(double sideForce, double speed, double heelDeg, Water water)
    {
        if (!(speed > 0))
            return double.NaN;
        double draft = Draft;
        double s = Body.WettedArea;
        double tc = Body.Tc;
        // The bracket is dimensionless in T²/S and Tc/T. Multiplying by S gives an area that turns
        // ½ρV² into a force per radian.
        double cd = s * (Row(B, 0, heelDeg) * draft * draft / s
                         + Row(B, 1, heelDeg) * Math.Pow(draft * draft / s, 2)
                         + Row(B, 2, heelDeg) * tc / draft
                         + Row(B, 3, heelDeg) * tc * draft / s);
        if (!(cd > 0))
            return double.NaN;
        double q = 0.5 * water.Density * speed * speed;
        // The cosine takes the signed heel, which gives the same value as its magnitude. The final
        // factor converts radians to degrees.
        return sideForce * Math.Cos(heelDeg * Math.PI / 180.0) / (q * cd) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Ratios of the canoe body that lie outside the DSYHS range, one entry each.
    /// </summary>
    public IReadOnlyList<string> OutsideDsyhsRange()
    {
        var o = new List<string>();
        void Check(string name, double v, double lo, double hi)
        {
            // This is a negated range test, so a NaN ratio is also listed.
            if (!(v >= lo && v <= hi))
                o.Add(FormattableString.Invariant($"{name} {v:0.00} (DSYHS {lo}-{hi})"));
        }
        CanoeBody b = Body;
        // For example, Lwl 10 and Bwl 3 give 3.33, which is inside 2.73-5.00 and adds nothing.
        Check("Lwl/Bwl", b.Lwl / b.Bwl, 2.73, 5.00);
        Check("Bwl/Tc", b.Bwl / b.Tc, 2.46, 19.38);
        Check("Lwl/V^(1/3)", b.Lwl / Math.Cbrt(b.Volume), 4.34, 8.50);
        return o;
    }
}
