namespace QuickWake.Rhino.Geometry
{
 /// <summary>
 /// Value equality covers all three doubles, and double.Equals treats NaN as equal.
 /// </summary>
 public sealed record ResistanceComparison(double Fn, double ThinShipN, double DsyhsN);
}
