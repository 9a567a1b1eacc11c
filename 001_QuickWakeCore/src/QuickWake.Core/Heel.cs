using static QuickWake.Core.Stability;

namespace QuickWake.Core;

// The equivalent hull at a fixed heel. The hull is floated at the heel (`Stability.FloatAt`), and
// every station is turned into the heeled frame with the waterline at zero. Each heeled section is
// then replaced by a symmetric one that has the section's chord width at every level. The
// sections' immersed areas check the flotation. The wetted girths of the heeled sections and of the
// symmetric ones give the wetted area and the equivalent wetted area.
public static class Heel
{
  // The heeled sections must displace the volume within 1%. Their centre of buoyancy must lie within
  // 1% of the station range of the CG.
  public const double MaxVolumeError = 0.01;
  public const double MaxLcbError = 0.01;

  /// <summary>
  /// Builds the heeled hull and its equivalent for `heelDeg`. It throws when flotation does not
  /// converge, or when the heeled sections miss the volume or the CG position by more than the
  /// limits above. `levels` sets the rows in each equivalent profile.
  /// </summary>
  public static HeeledHull Equivalent(IReadOnlyList<Section> integration, IReadOnlyList<Section> stations,
                                      double volume, (double, double, double) g, double heelDeg,
                                      double startTrimDeg = 0, int levels = 64)
  {
    if (stations.Count < 3) throw new ArgumentException("need at least three stations", nameof(stations));
    // With at least eight levels, `below` and `levels - below` are both at least 2, and Level
    // divides by each of them.
    if (levels < 8) throw new ArgumentOutOfRangeException(nameof(levels));
    // With 64 levels, 48 rows run from the bottom to just under the waterline and 16 run from
    // there to the top.
    var below = 3 * levels / 4;

    var c = FloatAt(integration, volume, g, heelDeg, startTrimDeg);
    if (!c.Converged)
      throw new ArgumentException($"the hull does not float at {heelDeg:0.#} deg heel (flotation not converged)");
    var n = UpNormal(heelDeg, c.TrimDeg);
    var wc = c.WaterplaneC;

    // The heeled frame: `tr` runs along the hull in the waterplane, `v` runs across it, and `n` points up.
    var tr = Norm((1 - n.Item1 * n.Item1, -n.Item1 * n.Item2, -n.Item1 * n.Item3));
    // `n × tr` completes the frame so that `tr × v = n`.
    var v = Cross(n, tr);

    int count = stations.Count;
    var xs = new double[count];
    var half = new double[count, levels + 1];
    var zs = new double[count, levels + 1];
    var girth = new double[count];
    var levelGirth = new double[count];
    var polys = new (double, double)[count][];               // each section turned into the heeled frame
    var sectionArea = new double[count];
    var bwl = new double[count];
    var keel = new double[count];
    var split = 0;

    for (int k = 0; k < count; k++)
    {
      var st = stations[k];
      var ns = st.YZ.Length / 2;
      var yz = new (double, double)[ns];
      for (int j = 0; j < ns; j++)
      {
        var pt = (st.X, st.YZ[2 * j], st.YZ[2 * j + 1]);
        // Heights are measured from the waterplane, which puts the waterline at zero.
        yz[j] = (Dot(v, pt), Dot(n, pt) - wc);
      }
      polys[k] = yz;
      // Stations are placed along `tr` through the CG's y and z, so they share an origin with
      // `Dot(tr, g)` below.
      xs[k] = Dot(tr, (st.X, g.Item2, g.Item3));
      double lo = yz.Min(q => q.Item2), hi = yz.Max(q => q.Item2);
      // Keep each cut clear of the section's lowest and highest point. A level that runs exactly on
      // one of them can fail to cut both sides.
      var guard = 1e-9 * Math.Max(1e-9, hi - lo);
      bool deep = false;
      for (int j = 0; j <= levels; j++)
      {
        var z = Level(lo, hi, j, levels, below);
        zs[k, j] = z;
        var (chord, pieces) = ChordPieces(yz, Math.Clamp(z, lo + guard, hi - guard));
        half[k, j] = 0.5 * chord;
        if (pieces > 1 && z <= 0) deep = true;
      }
      // A station counts as split when a level at or below the waterline cuts it into more than one chord.
      if (deep) split++;
      girth[k] = WettedGirth(yz);
      sectionArea[k] = ImmersedArea(yz);
      // Only a section that crosses the waterline has a waterline breadth.
      bwl[k] = lo < 0 && hi > 0 ? ChordPieces(yz, 0).Width : 0;
      keel[k] = Math.Max(0, -lo);

      // The equivalent section's girth: its bottom first, then both sides walked up the levels to
      // the waterline.
      var w = lo < 0 ? 2 * half[k, 0] : 0;
      for (int j = 0; j < levels; j++)
      {
        var (zo, zn) = (zs[k, j], zs[k, j + 1]);
        // Rows at or above the waterline add nothing.
        if (zo >= 0) break;
        var (yo, yn) = (half[k, j], half[k, j + 1]);
        // The row that crosses the waterline is cut at zero by linear interpolation.
        if (zn > 0)
        {
          var t = -zo / (zn - zo);
          (yn, zn) = (yo + t * (yn - yo), 0);
        }
        w += 2 * Math.Sqrt((yn - yo) * (yn - yo) + (zn - zo) * (zn - zo));
      }
      levelGirth[k] = w;
    }

    // Stations may arrive in any order, so the integrations and the mesh walk them by position.
    var order = Enumerable.Range(0, count).OrderBy(k => xs[k]).ToArray();

    // The wetted and equivalent areas along x, and the centre of buoyancy along x from the section areas.
    double wetted = 0, equivalent = 0, buoyancy = 0, lcb = 0;
    for (int p = 0; p < count; p++)
    {
      var k = order[p];
      // Each station weighs half the gap between its neighbours, and an end station weighs half
      // the gap to its one neighbour. Stations at 0, 1 and 3 m weigh 0.5, 1.5 and 1.0 m, which sum
      // to the 3 m range.
      var dx = 0.5 * ((p + 1 < count ? xs[order[p + 1]] : xs[k]) - (p > 0 ? xs[order[p - 1]] : xs[k]));
      wetted += girth[k] * dx;
      equivalent += levelGirth[k] * dx;
    }
    for (int p = 0; p < count; p++)
    {
      var k = order[p];
      var dx = 0.5 * ((p + 1 < count ? xs[order[p + 1]] : xs[k]) - (p > 0 ? xs[order[p - 1]] : xs[k]));
      buoyancy += sectionArea[k] * dx;
      lcb += sectionArea[k] * xs[k] * dx;
    }
    var volumeError = buoyancy / volume - 1;
    // This is NaN with no buoyancy. The negated comparisons below then throw, as they also do for
    // a NaN volume error.
    var lcbError = buoyancy > 0 ? lcb / buoyancy - Dot(tr, g) : double.NaN;
    var range = xs.Max() - xs.Min();
    // With stations spread over 10 m, the centre of buoyancy may lie up to 0.1 m from the CG.
    if (!(Math.Abs(volumeError) <= MaxVolumeError) || !(Math.Abs(lcbError) <= MaxLcbError * range))
      throw new ArgumentException(FormattableString.Invariant(
        $"at {heelDeg:0.#} deg heel the hull trims {c.TrimDeg:0.0} deg, and the equivalent hull would displace {100 * volumeError:+0.0;-0.0} % with its buoyancy {lcbError:+0.000;-0.000} m from the CG; the method needs a small static trim"));

    // Particulars off the heeled waterline. The length is the span of the stations that cross it,
    // the breadth is that of the widest of them, and the draught is the deepest keel. The last value
    // is the largest section area over breadth times draught.
    var crossing = Enumerable.Range(0, count).Where(k => bwl[k] > 0).Select(k => xs[k]).ToList();
    // NaN unless at least two stations cross the waterline.
    var lpp = crossing.Count > 1 ? crossing.Max() - crossing.Min() : double.NaN;
    var bwlMax = bwl.Max();
    var draught = keel.Max();
    var areaMax = sectionArea.Max();
    var particulars = new DsyhsHeel.Particulars(lpp, bwlMax, draught,
      bwlMax > 0 && draught > 0 ? areaMax / (bwlMax * draught) : double.NaN);

    // The equivalent hull as a mesh. Each station, in x order, is a column: from the centre line at
    // the bottom, up its half breadths level by level, and back to the centre line at the top.
    // Triangles join neighbouring columns, and degenerate ones are left out.
    var width = levels + 3;
    var hull = new double[3 * count * width];
    for (int p = 0; p < count; p++)
    {
      var k = order[p];
      for (int j = 0; j < width; j++)
      {
        // The two centre-line points take the heights of the lowest and highest levels.
        int l = Math.Clamp(j - 1, 0, levels);
        var halfBreadth = (j == 0 || j == width - 1) ? 0 : half[k, l];
        var o = 3 * (p * width + j);
        // `x` comes from the station; `y` and `z` come from the level.
        hull[o + 0] = xs[k];
        hull[o + 1] = halfBreadth;
        hull[o + 2] = zs[k, l];
      }
    }
    var tri = new List<int>(6 * (count - 1) * (width - 1));
    var scale = xs.Max() - xs.Min();
    // Area2 gives (2·area)² in length⁴, so this cut scales with the hull. A triangle smaller than
    // about 5e-11·scale² in area is dropped.
    var tiny = 1e-20 * scale * scale * scale * scale;
    for (int p = 0; p < count - 1; p++)
      for (int j = 0; j < width - 1; j++)
      {
        var a = p * width + j;
        var b = (p + 1) * width + j;
        var cc = b + 1;
        var d = a + 1;
        // Each quad between two columns is split along its a–cc diagonal.
        if (Area2(hull, a, b, cc) > tiny) tri.AddRange([a, b, cc]);
        if (Area2(hull, a, cc, d) > tiny) tri.AddRange([a, cc, d]);
      }

    return new HeeledHull(heelDeg, c.TrimDeg, c.Converged, hull, tri.ToArray(),
      LcgX: Dot(tr, g), VcgZ: Dot(n, g) - wc, volume, wetted, equivalent)
    {
      WaterplaneC = wc, Particulars = particulars, SplitStations = split,
      VolumeError = volumeError, LcbErrorM = lcbError,
      StationX = order.Select(k => xs[k]).ToArray(),
      Sections = order.Select(k => polys[k]).ToArray(),
      Profiles = order.Select(k => Enumerable.Range(0, levels + 1)
        .Select(j => (zs[k, j], half[k, j])).ToArray()).ToArray()
    };
  }

  // The girth of an equivalent profile below a waterline at `zw`: its bottom, then both sides up
  // the rows to the waterline.
  internal static double ProfileGirth((double, double)[] p, double zw)
  {
    // An empty profile, or one whose bottom is at or above `zw`, has no wetted girth.
    if (p.Length == 0 || p[0].Item1 >= zw) return 0;
    // The bottom row counts its full width once.
    var girth = 2 * p[0].Item2;
    for (int i = 0; i + 1 < p.Length; i++)
    {
      var (z0, y0) = p[i];
      var (z1, y1) = p[i + 1];
      if (z0 >= zw) break;
      if (z1 > zw)
      {
        // The row that crosses `zw` is cut there by linear interpolation.
        var t = (zw - z0) / (z1 - z0);
        y1 = y0 + t * (y1 - y0);
        z1 = zw;
      }
      girth += 2 * Math.Sqrt((y1 - y0) * (y1 - y0) + (z1 - z0) * (z1 - z0));
    }
    return girth;
  }

  // The `j`th level from the section's bottom to its top. The first `below` levels are spaced
  // evenly from the bottom to just under the waterline; the rest are spaced evenly from there to
  // the top.
  static double Level(double zmin, double zmax, int j, int levels, int below)
  {
    // The split sits 1e-6 of the section height under the waterline and is held inside the
    // section. For a section wholly above water it is the bottom, and for one wholly below it is
    // the top. With a bottom at −1 and a top at 2 it is −3e-6, and with 64 levels level 48 is
    // −3e-6 and level 64 is 2.
    var deepz = Math.Clamp(-1e-06 * (zmax - zmin), zmin, zmax);
    if (j > below) return deepz + (zmax - deepz) * (j - below) / (levels - below);
    return zmin + (deepz - zmin) * j / below;
  }

  /// <summary>
  /// The squared length of the edges' cross product, which is four times the squared triangle area.
  /// </summary>
  static double Area2(double[] v, int a, int b, int c)
  {
    var e1 = (v[3 * b] - v[3 * a], v[3 * b + 1] - v[3 * a + 1], v[3 * b + 2] - v[3 * a + 2]);
    var e2 = (v[3 * c] - v[3 * a], v[3 * c + 1] - v[3 * a + 1], v[3 * c + 2] - v[3 * a + 2]);
    var (nx, ny, nz) = Cross(e1, e2);
    return nx * nx + ny * ny + nz * nz;
  }

  // The chords of a section at a waterline: their summed width and how many there are.
  internal static (double Width, int Chords) ChordPieces((double, double)[] p, double z)
  {
    var xs = new List<double>();
    for (int i = 0; i < p.Length; i++)
    {
      var (y0, z0) = p[i];
      var (y1, z1) = p[(i + 1) % p.Length];
      // The half-open test counts a vertex lying exactly on `z` once and skips horizontal edges.
      // It also keeps the division away from z1 = z0.
      if ((z0 <= z) != (z1 <= z))
        xs.Add(y0 + (y1 - y0) * (z - z0) / (z1 - z0));
    }

    // The sorted crossings pair up, first with second and so on, as entries into and exits from
    // the outline.
    xs.Sort();
    var width = 0.0;
    for (int i = 0; i + 1 < xs.Count; i += 2)
      width += xs[i + 1] - xs[i];
    return (width, xs.Count / 2);
  }

  // The wetted girth of a section below a waterline at zero in its own frame.
  internal static double WettedGirth((double, double)[] p)
  {
    var girth = 0.0;
    for (int i = 0; i < p.Length; i++)
    {
      var (y0, z0) = p[i];
      var (y1, z1) = p[(i + 1) % p.Length];
      // An edge wholly at or above the waterline is dry.
      if (z0 >= 0 && z1 >= 0) continue;
      // An edge that crosses the waterline is cut at zero, and its dry end is replaced. One end is
      // below zero and the other above, so z1 − z0 is never zero here.
      if (z0 > 0 || z1 > 0)
      {
        var t = -z0 / (z1 - z0);
        var zc = (y0 + t * (y1 - y0), 0.0);
        if (z0 > 0) (y0, z0) = zc; else (y1, z1) = zc;
      }
      girth += Math.Sqrt((y1 - y0) * (y1 - y0) + (z1 - z0) * (z1 - z0));
    }
    return girth;
  }

  // The area of a section under a waterline at zero in its own frame. The immersed part of the
  // outline is closed along the waterline, and its area comes from the closed-polygon sum
  // Σ(y_i·z_{i+1} − y_{i+1}·z_i) / 2.
  internal static double ImmersedArea((double, double)[] p)
  {
    var c = new List<(double, double)>();
    for (int i = 0; i < p.Length; i++)
    {
      var (y0, z0) = p[i];
      var (y1, z1) = p[(i + 1) % p.Length];
      // Vertices at or below the waterline are kept, and a point at zero is inserted wherever an
      // edge crosses it.
      if (z0 <= 0) c.Add((y0, z0));
      if ((z0 <= 0) != (z1 <= 0))
      {
        var t = -z0 / (z1 - z0);
        c.Add((y0 + t * (y1 - y0), 0.0));
      }
    }
    var sum = 0.0;
    for (int i = 0; i < c.Count; i++)
    {
      var (y0, z0) = c[i];
      var (y1, z1) = c[(i + 1) % c.Count];
      // Segments along z = 0 add nothing to this sum, so joining the immersed pieces along the
      // waterline leaves the area unchanged.
      sum += y0 * z1 - y1 * z0;
    }
    // The absolute value makes the result independent of the outline's direction.
    return Math.Abs(0.5 * sum);
  }

  static double Dot((double, double, double) a, (double, double, double) b) =>
    a.Item1 * b.Item1 + a.Item2 * b.Item2 + a.Item3 * b.Item3;

  static (double, double, double) Cross((double, double, double) a, (double, double, double) b) =>
    (a.Item2 * b.Item3 - a.Item3 * b.Item2, a.Item3 * b.Item1 - a.Item1 * b.Item3,
     a.Item1 * b.Item2 - a.Item2 * b.Item1);

  static (double, double, double) Norm((double, double, double) a)
  {
    var m = Math.Sqrt(Dot(a, a));
    return (a.Item1 / m, a.Item2 / m, a.Item3 / m);
  }
}
