// A hull floating at a fixed heel, together with the symmetric equivalent hull that has its heeled
// sections' widths. The record holds the equivalent hull's mesh (`Xyz` as x, y, z triples, `Tri`
// its triangles), the wetted area of the heeled hull, the wetted area of the equivalent one, and
// the flotation behind them.

using static QuickWake.Core.Stability;

namespace QuickWake.Core;

public sealed record HeeledHull(double HeelDeg, double StaticTrimDeg, bool Floated, double[] Xyz, int[] Tri,
                                double LcgX, double VcgZ, double Volume, double WettedArea,
                                double EquivalentWettedArea)
{
  // The wetted area over the equivalent one; NaN without an equivalent area.
  public double FrictionScale => EquivalentWettedArea > 0 ? WettedArea / EquivalentWettedArea : double.NaN;

  // The waterline's offset along the heeled upward normal, which the section heights are
  // measured from; NaN when not set.
  public double WaterplaneC { get; init; } = double.NaN;

  // The equivalent hull's particulars. The length is the span of the stations that cross the
  // heeled waterline, and the breadth is that of the widest of them. The draught is the deepest
  // keel, and the last value is the largest section area over breadth times draught. NaN when not set.
  public DsyhsHeel.Particulars Particulars { get; init; } =
    new(double.NaN, double.NaN, double.NaN, double.NaN);

  // How many stations a level at or below the waterline cuts into more than one chord.
  public int SplitStations { get; init; }

  // How closely the heeled sections carry the load. The first value is the relative error of
  // their volume against the displacement. The second is the shift of their centre of buoyancy
  // from the CG along the hull, in metres.
  public double VolumeError { get; init; }
  public double LcbErrorM { get; init; }

  // The station positions along the hull in order, and their sections in the heeled frame
  // (waterline at zero).
  internal double[] StationX { get; init; } = [];
  internal (double Y, double Z)[][] Sections { get; init; } = [];

  // Each station's equivalent profile as `(z, half breadth)` rows, level by level from the bottom up.
  internal (double Zeta, double HalfBreadth)[][] Profiles { get; init; } = [];

  // The wetted-area ratio at a running heave and trim. The heeled sections' wetted girth is
  // divided by the equivalent profiles' girth; both are cut at the running waterline and
  // integrated along the stations. It returns the static ratio when there are no stations or an
  // input is not finite, and NaN when there is no equivalent girth.
  public double RunningFrictionScale(double heaveM, double trimDeg)
  {
    // Fewer than two stations leave no gaps to weigh.
    if (StationX.Length < 2 || !double.IsFinite(heaveM) || !double.IsFinite(trimDeg))
      return FrictionScale;
    var slope = Math.Tan(trimDeg * Math.PI / 180);
    double num = 0, den = 0;
    var n = StationX.Length;
    for (int k = 0; k < n; k++)
    {
      // Half the gap between neighbouring stations, as in Heel.Equivalent. StationX is already in
      // order.
      var half = 0.5 * ((k + 1 < n ? StationX[k + 1] : StationX[k]) -
                        (k > 0 ? StationX[k - 1] : StationX[k]));
      // The running waterline's height at this station in the static heeled frame. Positive heave
      // lowers it, and trim tilts it about LcgX. With no heave and 1 deg trim, 5 m from LcgX it is
      // about −0.087 m.
      var zw = -heaveM - (StationX[k] - LcgX) * slope;
      // The heights are shifted so the running waterline is at zero, as WettedGirth expects.
      num += half * Heel.WettedGirth(Sections[k].Select(q => (q.Y, q.Z - zw)).ToArray());
      den += half * Heel.ProfileGirth(Profiles[k], zw);
    }

    return den > 0 ? num / den : double.NaN;
  }
}
