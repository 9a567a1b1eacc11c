namespace QuickWake.Core;

using System.Collections.Generic;

/// <summary>One point of the GZ curve at a heel angle; the extra values default to NaN.</summary>
public sealed record GzPoint(double HeelDeg, double GzM, double TrimDeg, bool Converged)
{
    /// <summary>
    /// NaN marks a value that was not computed for this point.
    /// </summary>
    public double WaterplaneC { get; init; } = double.NaN;
    public (double X, double Y, double Z) B { get; init; } = (double.NaN, double.NaN, double.NaN);
    public double FloodMarginM { get; init; } = double.NaN;
}

/// <summary>A GZ curve with its summary values.</summary>
public sealed record GzCurve(IReadOnlyList<GzPoint> Points, double Gm0M, double GzMaxM, double GzMaxHeelDeg, double? VanishingDeg, double Area30, double Area40, double Area30To40,
    double VolumeM3, double? FloodingDeg = null, double DownfloodingHeightM = double.NaN)
{
    /// <summary>Linear between neighbouring points; NaN beyond the last point.</summary>
    public double GzAt(double heelDeg)
    {
        // Points must be in ascending heel order. A heel at or below the first point is
        // extrapolated along the first segment. Fewer than two points always give NaN.
        for (int i = 1; i < Points.Count; i++)
            if (heelDeg <= Points[i].HeelDeg)
                return Points[i - 1].GzM + (Points[i].GzM - Points[i - 1].GzM) * (heelDeg - Points[i - 1].HeelDeg) / (Points[i].HeelDeg - Points[i - 1].HeelDeg);
        // Beyond the last heel there is no value, so the result is NaN rather than an
        // extrapolation.
        return double.NaN;
    }
}
