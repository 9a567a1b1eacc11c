namespace QuickWake.Core;

/// <summary>
/// A NaN Reynolds number also gives NaN, since the comparison fails.
/// </summary>
public static class Ittc
{
    /// <summary>ITTC-1957 friction line. NaN where Rn is not above 10.</summary>
    public static double Cf57(double rn) =>
        rn > 10 ? 0.075 / System.Math.Pow(System.Math.Log10(rn) - 2, 2) : double.NaN;
}
