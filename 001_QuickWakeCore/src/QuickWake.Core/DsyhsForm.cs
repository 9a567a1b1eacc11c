namespace QuickWake.Core;

/// <summary>
/// The bare-hull inputs the DS-YHS resistance regression is stated in: waterline length
/// and breadth, maximum section depth, underwater volume, waterline-plane area, prismatic
/// and midship coefficients, the LCB and LCF measured from the forward perpendicular, and
/// the bare-hull wetted area.
/// </summary>
public sealed record DsyhsForm(
    double Lwl, double Bwl, double Tc, double Volume, double Aw, double Cp, double Cm,
    double LcbFromFp, double LcfFromFp, double WettedArea)
{
    /// <summary>
    /// Derives the DS-YHS form inputs from an offset table at one waterline: the waterplane
    /// area, displaced volume, prismatic and midship coefficients, the LCB and LCF measured
    /// from the forward perpendicular, and the maximum section depth.
    /// <paramref name="wettedArea"/> is not recovered from the offsets and is supplied by
    /// the caller.
    /// </summary>
    public static DsyhsForm FromSections(
        IReadOnlyList<Section> sections, double wl, double wettedArea)
    {
        var xs = new List<double>();
        var areas = new List<double>();
        var beams = new List<double>();
        var tc = 0.0;
        // Stations in order of X, each offset shifted so that the waterline lies at z = 0.
        foreach (var s in sections.OrderBy(s => s.X))
        {
            // YZ holds interleaved (y, z) pairs, and a trailing odd value is ignored.
            var n = s.YZ.Length / 2;
            var off = new (double y, double z)[n];
            for (var i = 0; i < n; i++) { off[i] = (s.YZ[2 * i], s.YZ[2 * i + 1] - wl); }
            var zMin = off.Min(q => q.z);
            var zMax = off.Max(q => q.z);
            xs.Add(s.X);
            areas.Add(zMin < 0 ? Heel.ImmersedArea(off) : 0);
            // A station has a waterline beam only if its offsets reach both below and above z = 0.
            beams.Add(zMin < 0 && zMax > 0 ? Heel.ChordPieces(off, 0).Width : 0);
            // Depth is the deepest offset below the waterline over all stations. Stations lying
            // wholly above give a negative value, so tc stays at least 0.
            tc = Math.Max(tc, -zMin);
        }

        // The stations the waterline actually crosses -- stations that sit above the
        // waterline immerse nothing and must not stretch the length.
        var wet = Enumerable.Range(0, xs.Count).Where(i => beams[i] > 0).ToList();
        // Fewer than three crossing stations would leave the length, area and centroids
        // degenerate.
        if (wet.Count < 3)
        {
            throw new ArgumentException("The sections do not cross the waterline.");
        }
        double Ss(IList<double> f, Func<int, double>? w = null)
        {
            var t = 0.0;
            // Trapezoid rule over all stations, dry ones included. Their zero area or beam adds
            // nothing: areas 0, 2, 0 at x = 0, 1, 2 integrate to 2.
            for (var i = 0; i + 1 < xs.Count; i++)
            {
                // A null weight counts as 1 at both ends of each interval.
                t += 0.5 * (xs[i + 1] - xs[i]) *
                    (f[i] * (w?.Invoke(i) ?? 1.0) + f[i + 1] * (w?.Invoke(i + 1) ?? 1.0));
            }
            return t;
        }

        // xs is sorted ascending, so the last wet station is the bow, the largest X. Positions
        // from the FP are xBow minus X.
        var xBow = xs[wet[^1]];
        var xStern = xs[wet[0]];
        var vol = Ss(areas);                                    // section area integrated forward
        var aw = Ss(beams);                                     // beam integrated forward
        var xb = Ss(areas, i => xs[i]) / vol;                   // centroid of the section areas: the LCB
        var xf = Ss(beams, i => xs[i]) / aw;                    // centroid of the waterline beams: the LCF
        var lwl = xBow - xStern;
        var bwl = beams.Max();
        var m = areas.Max();
        // Cm is the largest section area over beam times depth: 0.5 / (2 × 0.4) = 0.625.
        return new DsyhsForm(
            Lwl: lwl,
            Bwl: bwl,
            Tc: tc,
            Volume: vol,
            Aw: aw,
            Cp: vol / (m * lwl),
            Cm: m / (bwl * tc),
            LcbFromFp: xBow - xb,
            LcfFromFp: xBow - xf,
            WettedArea: wettedArea);
    }
}

/// <summary>
/// The DS-YHS regression for the upright residuary resistance, the wetted-area change with
/// heel, the regression's hull-form validity ranges, and a resistance table over Froude
/// number and heel.
/// </summary>
public static class DsyhsResistance
{
    private static readonly double[] FnA = { 0.15, 0.2, 0.25, 0.3, 0.35, 0.4, 0.45, 0.5, 0.55, 0.6, 0.65, 0.7, 0.75 };

    // A[fn, a0..a7] -- the residuary coefficients, one row per tabulated Froude number.
    private static readonly double[,] A =
    {
        { -0.0005, 0.0023, -0.0086,  -0.0015,  0.0061,  0.001,   0.0001,  0.0052 },
        { -0.0003, 0.0059, -0.0064,  0.007,    0.0014,  0.0013,  0.0005,  -0.002 },
        { -0.0002, -0.0156, 0.0031,  -0.0021,  -0.007,  0.0148,  0.001,   -0.0043 },
        { -0.0009, 0.0016, 0.0337,   -0.0285,  -0.0367, 0.0218,  0.0015,  -0.0172 },
        { -0.0026, -0.0567, 0.0446,  -0.1091,  -0.0707, 0.0914,  0.0021,  -0.0078 },
        { -0.0064, -0.4034, -0.125,  0.0273,   -0.1341, 0.3578,  0.0045,  0.1115 },
        { -0.0218, -0.5261, -0.2945, 0.2485,   -0.2428, 0.6293,  0.0081,  0.2086 },
        { -0.0388, -0.5986, -0.3038, 0.6033,   -0.043,  0.8332,  0.0106,  0.1336 },
        { -0.0347, -0.4764, -0.2361, 0.8726,   0.4219,  0.899,   0.0096,  -0.2272 },
        { -0.0361, 0.0037,  -0.296,  0.9661,   0.6123,  0.7534,  0.01,    -0.3352 },
        { 0.0008,  0.3728,  -0.3667, 1.3957,   1.0343,  0.323,   0.0072,  -0.4632 },
        { 0.0108,  -0.1238, -0.2026, 1.1282,   1.1836,  0.4973,  0.0038,  -0.4477 },
        { 0.1023,  0.7726,  0.504,   1.7867,   2.1934,  -1.5479, -0.0115, -0.0977 },
    };

    public static IReadOnlyList<double> TabulatedFroude => FnA;

    /// <summary>
    /// The upright residuary resistance (N) at tabulated speed index
    /// <paramref name="fnIndex"/>: the dimensionless coefficient times ρ g ∇.
    /// </summary>
    public static double UprightResiduary(DsyhsForm f, int fnIndex, double rho, double g)
    {
        // fnIndex selects the row of A, so it must lie within FnA's range.
        double A0(int j) => A[fnIndex, j];
        var lwl = f.Lwl;
        var vol = f.Volume;
        var vOverL = Math.Cbrt(vol) / lwl;
        var rRr =
            A0(1) * f.LcbFromFp / lwl                       // LCB from the FP over Lwl
            + A0(2) * f.Cp                                  // prismatic coefficient
            + A0(3) * Math.Pow(vol, 2.0 / 3.0) / f.Aw       // volume^(2/3) over waterplane area
            + A0(4) * f.Bwl / lwl                           // beam over length
            + A0(5) * f.LcbFromFp / f.LcfFromFp             // LCB over LCF
            + A0(6) * f.Bwl / f.Tc                          // beam over depth
            + A0(7) * f.Cm;                                 // midship coefficient
        // A negative regression value is clamped to zero resistance.
        return Math.Max(0, (A0(0) + vOverL * rRr) * rho * g * vol);
    }

    // Wetted-area change with heel, in percent: a0 + a1(B/T) + a2(B/T)^2 + a3*Cm at the
    // tabulated heel angles.
    private static readonly double[] HeelS = { 5, 10, 15, 20, 25, 30, 35 };

    private static readonly double[,] S =
    {
        { -4.112, 0.054, -0.027, 6.329 }, { -4.522, -0.132, -0.077, 8.738 }, { -3.291, -0.389, -0.118, 8.949 },
        { 1.85, -1.2, -0.109, 5.364 },    { 6.51, -2.305, -0.066, 3.443 },   { 12.334, -3.911, 0.024, 1.767 },
        { 14.648, -5.182, 0.102, 3.497 },
    };

    public static double HeeledWettedArea(DsyhsForm f, double heelDeg)
    {
        double P(int i) => S[i, 0] + S[i, 1] * f.Bwl / f.Tc + S[i, 2] * Math.Pow(f.Bwl / f.Tc, 2) + S[i, 3] * f.Cm;
        var h = Math.Abs(heelDeg);
        if (h <= 0)
        {
            return f.WettedArea;
        }
        double pct;
        if (h <= HeelS[0])
        {
            // Below the first tabulated angle, the change grows linearly from 0% upright: at 2.5°
            // it is half of P(0).
            pct = P(0) * h / HeelS[0];
        }
        else if (h >= HeelS[^1])
        {
            // Beyond 35° the percentage is held at its last tabulated value.
            pct = P(HeelS.Length - 1);
        }
        else
        {
            var i = 0;
            // Finds i with HeelS[i] < h <= HeelS[i + 1].
            while (h > HeelS[i + 1])
            {
                i++;
            }
            var t = (h - HeelS[i]) / (HeelS[i + 1] - HeelS[i]);
            pct = P(i) + t * (P(i + 1) - P(i));
        }
        return f.WettedArea * (1 + pct / 100);
    }

    /// <summary>The regression's stated hull-form ranges and which of them the form is outside of.</summary>
    public static IReadOnlyList<string> OutsideRange(DsyhsForm f)
    {
        var o = new List<string>();
        void Check(string name, double v, double lo, double hi)
        {
            // Written as negated comparisons so that a NaN ratio, e.g. from a zero Tc, fails both
            // tests and is reported.
            if (!(v >= lo) || !(v <= hi))
            {
                // Invariant culture keeps '.' as the decimal separator.
                o.Add(FormattableString.Invariant($"{name} {v:0.###} (DSYHS {lo}-{hi})"));
            }
        }
        Check("Lwl/Bwl", f.Lwl / f.Bwl, 2.73, 5.88);
        Check("Bwl/Tc", f.Bwl / f.Tc, 2.46, 19.38);
        Check("Lwl/V^(1/3)", f.Lwl / Math.Cbrt(f.Volume), 3.77, 12.7);
        Check("Aw/V^(2/3)", f.Aw / Math.Pow(f.Volume, 2.0 / 3.0), 4.35, 8.33);
        Check("Cm", f.Cm, 0.646, 0.79);
        Check("Cp", f.Cp, 0.519, 0.599);
        Check("LCB/Lwl from the FP", f.LcbFromFp / f.Lwl, 0.5, 0.582);
        Check("LCB/LCF from the FP", f.LcbFromFp / f.LcfFromFp, 0.92, 1.002);
        return o;
    }

    /// <summary>
    /// The resistance table at each tabulated Froude number up to <paramref name="fnMax"/>
    /// and each heel: the upright residuary resistance, the ITTC-57 frictional resistance
    /// on the heeled wetted area, and the heel increment scaled with the heel angle.
    /// Each row holds the heel, the boat speed and the total resistance.
    /// </summary>
    public static List<(double HeelDeg, double Speed, double R)> Table(
        DsyhsForm f, DsyhsHeel.Particulars heeled20, IReadOnlyList<double> heelsDeg, double fnMax, Water water)
    {
        var upright = new DsyhsHeel.Particulars(f.Lwl, f.Bwl, f.Tc, f.Cm);
        var grid = new List<(double, double, double)>();
        // FnA is ascending, so the loop stops at the first speed above fnMax. The 1e-9 tolerance
        // keeps a fnMax equal to a tabulated value from dropping that row to rounding.
        for (var i = 0; i < FnA.Length && FnA[i] <= fnMax + 1e-9; i++)
        {
            var fn = FnA[i];
            var v = fn * Math.Sqrt(water.Gravity * f.Lwl);
            var rr = UprightResiduary(f, i, water.Density, water.Gravity);
            // Reynolds number based on 0.7 Lwl.
            var cf = Ittc.Cf57(v * 0.7 * f.Lwl / water.Viscosity);
            var q = 0.5 * water.Density * v * v;
            var delta20 = DsyhsHeel.DeltaResiduary(
                Math.Min(fn, 0.45), upright, heeled20, f.Volume, water.Density, water.Gravity) ?? 0.0;
            foreach (var phi in heelsDeg)
            {
                var ph = Math.Abs(phi) * Math.PI / 180;
                // The factor 6·φ^1.7 (φ in radians) is close to 1 at 20° (0.349^1.7 ≈ 0.167, times
                // 6 ≈ 1.0), so the 20° increment is reproduced there and scaled by heel elsewhere.
                var dThetaN = phi == 0 ? 0 : delta20 * 6.0 * Math.Pow(ph, 1.7);
                var r = rr + q * cf * HeeledWettedArea(f, phi) + dThetaN;
                // The floor keeps every tabulated resistance strictly positive.
                grid.Add((phi, v, Math.Max(r, 1e-9)));
            }
        }
        return grid;
    }
}
