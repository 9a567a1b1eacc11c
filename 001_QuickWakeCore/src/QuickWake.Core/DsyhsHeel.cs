namespace QuickWake.Core;

using System.Linq;

/// <summary>
/// DSYHS heel correction to the residuary resistance, valid for Fn 0.15-0.45;
/// outside that range, or with a non-positive or non-finite particular, there is no value:
/// <code>
/// ΔRr/(ρ·g·∇) = b1 + b2·(B_H/T_H − B_U/T_U) + b3·(Cx_H − Cx_U) + b4·LWL_H/LWL_U
/// </code>
/// The coefficients are interpolated linearly in Fn between the tabulated rows,
/// which are stored ×1000.
/// </summary>
public static class DsyhsHeel
{
    public const int DifferenceSign = 1;

    public static double? DeltaResiduary(double fn,
        Particulars upright, Particulars heeled, double volume,
        double rho, double gravity)
    {
        // The negated form also rejects a NaN Fn, which would pass an "outside the range" test.
        if (!(fn >= Fn[0] && fn <= Fn[^1])) return null;
        if (!(new[] { upright.Lwl, upright.Bwl, upright.Tc, upright.Cx,
                     heeled.Lwl, heeled.Bwl, heeled.Tc, heeled.Cx }.All(v => double.IsFinite(v) && v > 0)))
            return null;

        // Picks the segment containing Fn, never past the last pair; a boundary value such as 0.20
        // takes the lower segment with t = 1. Example: Fn 0.27 gives i = 2 and t = 0.4.
        int i = 0;
        while (i + 2 < Fn.Length && fn > Fn[i + 1]) i++;
        double t = (fn - Fn[i]) / (Fn[i + 1] - Fn[i]);
        // Scales by 0.001 because the tabulated rows are stored ×1000.
        double C(int j) => 0.001 * (B[i, j] + t * (B[i + 1, j] - B[i, j]));

        return (C(0) + C(1) * DifferenceSign * (heeled.Bwl / heeled.Tc - upright.Bwl / upright.Tc)
                     + C(2) * DifferenceSign * (heeled.Cx - upright.Cx) + C(3) * heeled.Lwl / upright.Lwl)
               * rho * gravity * volume;
    }

    static readonly double[] Fn = [0.15, 0.20, 0.25, 0.30, 0.35, 0.40, 0.45];

    static readonly double[,] B =  // rows: Fn 0.15..0.45; columns b1..b4, ×1000
    {
        { -1.85, -0.032     ,1.037   , 1.781    },
        { -1.032, 0         ,0.731   , 0.996    },
        { 2.061, -0.024     ,0.451   , -2.046   },
        { 10.881, -0.163    ,-0.431  , -10.773  },
        { 26.984, -0.494    ,-2.208  , -26.78   },
        { 48.633, -1.062    ,-4.344  , -48.397  },
        { 73.015, -1.795    ,-6.432  , -72.799  }
    };

    /// <summary>One particulars set the regression evaluates — upright at heel 0, or the heeled hull.</summary>
    public sealed record Particulars(double Lwl, double Bwl, double Tc, double Cx);
}
