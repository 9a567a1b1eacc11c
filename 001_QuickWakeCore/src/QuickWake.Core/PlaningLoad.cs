namespace QuickWake.Core;


/// <param name="LiftN">N.</param>
/// <param name="CentroidLeverM">m.</param>
/// <param name="Lever0M">m.</param>
/// <param name="WidthM">m.</param>
public sealed record PlaningLoad(double Weight, double LiftN, double CentroidLeverM, double Lever0M, double WidthM, double[] Load);
