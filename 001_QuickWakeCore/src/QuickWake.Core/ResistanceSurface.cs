namespace QuickWake.Core;

/// <summary>A monotone cubic through points, inside its own range. Fritsch-Carlson: no overshoot.</summary>
public sealed class Pchip
{
    readonly double[] _x, _y, _d;

    public Pchip(IReadOnlyList<double> x, IReadOnlyList<double> y)
    {
        int n = x.Count;
        if (n < 1 || y.Count != n) throw new ArgumentException("Pchip needs matching, non-empty x and y.");
        // The negated comparison also rejects NaN, because NaN compares false.
        for (int i = 1; i < n; i++) if (!(x[i] > x[i - 1])) throw new ArgumentException("Pchip needs strictly increasing x.");
        _x = x.ToArray(); _y = y.ToArray(); _d = new double[n];
        if (n == 1) return;

        var h = new double[n - 1];
        var s = new double[n - 1];
        for (int i = 0; i < n - 1; i++)
        {
            h[i] = _x[i + 1] - _x[i];
            s[i] = (_y[i + 1] - _y[i]) / h[i];
        }
        // With two points the curve is the straight line between them.
        if (n == 2) { _d[0] = _d[1] = s[0]; return; }
        for (int i = 1; i < n - 1; i++)
            if (s[i - 1] * s[i] <= 0) _d[i] = 0; // local extremum or flat: no overshoot
            else
            {
                // A weighted harmonic mean of the two neighbouring secant slopes. It always lies
                // between them, so the curve cannot overshoot. With equal h and slopes 1 and 3: w1
                // = w2 = 3h, d = 6h / (3h + h) = 1.5.
                double w1 = 2 * h[i] + h[i - 1], w2 = h[i] + 2 * h[i - 1];
                _d[i] = (w1 + w2) / (w1 / s[i - 1] + w2 / s[i]);
            }
        _d[0] = End(h[0], h[1], s[0], s[1]);
        // The last end reuses End with the two final intervals in reverse order. n is at least 3
        // here, so h[n - 3] exists.
        _d[n - 1] = End(h[n - 2], h[n - 3], s[n - 2], s[n - 3]);
    }

    /// <summary>
    /// A three-point one-sided end slope, limited: none if it opposes the end interval's slope,
    /// three times that slope if the two slopes differ in sign and it would exceed that.
    /// </summary>
    static double End(double h0, double h1, double s0, double s1)
    {
        double d = ((2 * h0 + h1) * s0 - h0 * s1) / (h0 + h1);
        if (Math.Sign(d) != Math.Sign(s0)) return 0;
        if (Math.Sign(s0) != Math.Sign(s1) && Math.Abs(d) > Math.Abs(3 * s0)) return 3 * s0;
        return d;
    }

    public double MinX => _x[0];
    public double MaxX => _x[^1];

    /// <summary>Inside the range. Outside it the end value, not an extrapolation.</summary>
    public double At(double x)
    {
        int n = _x.Length;
        if (n == 1 || x <= _x[0]) return _y[0];
        if (x >= _x[n - 1]) return _y[n - 1];
        // BinarySearch returns the complement of the next larger index. The range checks above
        // keep ~i - 1 between 0 and n - 2.
        int i = Array.BinarySearch(_x, x);
        if (i >= 0) return _y[i];
        i = ~i - 1;
        double h = _x[i + 1] - _x[i], t = (x - _x[i]) / h, t2 = t * t, t3 = t2 * t;
        // Cubic Hermite basis on [0, 1], scaled by h so the slopes stay in x units.
        return (2 * t3 - 3 * t2 + 1) * _y[i] + (t3 - 2 * t2 + t) * h * _d[i] + (-2 * t3 + 3 * t2) * _y[i + 1] + (t3 - t2) * h * _d[i + 1];
    }
}

/// <summary>
/// Resistance over speed and heel, from heeled runs. Within each heel and across heels: monotone
/// cubics ( <see cref="Pchip"/>), so no bump between solved speeds and none between solved
/// heels. Speeds above MaxSpeed are clamped and flagged, heels above MaxHeelDeg likewise;
/// below MinSpeed <see cref="At"/> tapers to zero. The sign of the heel is ignored.
/// </summary>
public sealed class ResistanceSurface
{
    readonly double[] _heels; // upright first, ascending
    readonly Pchip[] _rows;   // one per heel, over speed

    /// <summary>The range covered at every solved heel: the only speeds <see cref="At"/> answers for exactly.</summary>
    public double MaxSpeed { get; }
    /// <summary>Lowest speed solved at every usable heel.</summary>
    public double MinSpeed { get; }
    public double MaxHeelDeg => _heels[^1];
    public IReadOnlyList<double> HeelsDeg => _heels;
    public IReadOnlyList<string> Failures { get; }

    public ResistanceSurface(IEnumerable<HeelTableEntry> cells)
        : this(cells.Select(c => (c.HeelDeg, c.Speed, c.Point?.Resistance.Total, c.Failure))) { }

    public ResistanceSurface(IEnumerable<(double heelDeg, double speed, double resistance)> cells)
        : this(cells.Select(c => (c.heelDeg, c.speed, (double?)c.resistance, (string?)null))) { }

    ResistanceSurface(IEnumerable<(double heelDeg, double speed, double? resistance, string? failure)> cells)
    {
        // Heels are grouped by absolute value, so +5 and -5 deg merge into one row.
        var groups = cells.GroupBy(c => Math.Abs(c.heelDeg)).OrderBy(g => g.Key).ToList();
        var failures = new List<string>();
        var heels = new List<double>();
        var rows = new List<Pchip>();
        double minS = double.NegativeInfinity, maxS = double.PositiveInfinity;
        foreach (var g in groups)
        {
            // Only finite, positive resistances are used. A repeated speed keeps its first usable
            // cell in input order.
            var pts = g.Where(c => c.resistance is double r && double.IsFinite(r) && r > 0).OrderBy(c => c.speed).GroupBy(c => c.speed)
                .Select(s => s.First()).OrderBy(c => c.speed).ToList();
            failures.AddRange(g.Where(c => !(c.resistance is double r && double.IsFinite(r) && r > 0))
                .Select(c => FormattableString.Invariant($"{c.heelDeg:0.#} deg, {c.speed:0.###} m/s: {c.failure ?? $"resistance {c.resistance} N not usable"}")));
            // A heel with fewer than two usable speeds gets no row, but its unusable cells are
            // still listed in Failures.
            if (pts.Count < 2) continue;
            heels.Add(g.Key);
            rows.Add(new Pchip(pts.Select(c => c.speed).ToList(), pts.Select(c => c.resistance!.Value).ToList()));
            // The shared range is the overlap of every row. If one heel is solved over 1–8 m/s and
            // another over 2–6 m/s, the range is 2–6 m/s.
            minS = Math.Max(minS, pts[0].speed);
            maxS = Math.Min(maxS, pts[^1].speed);
        }
        // The grid starts at heel 0, so the upright row must survive.
        if (heels.Count == 0 || heels[0] != 0) throw new ArgumentException("The resistance table needs the upright hull solved at two speeds or more.");
        if (!(maxS > minS)) throw new ArgumentException("The resistance table's heels share no range of solved speeds.");
        (_heels, _rows) = (heels.ToArray(), rows.ToArray());
        (MinSpeed, MaxSpeed) = (minS, maxS);
        Failures = failures;
        Grid();
    }

    /// <summary>
    /// Resistance on a grid of heels <see cref="DHeel"/> apart (the last step up to MaxHeelDeg may be shorter) and Nv + 1 speeds evenly spaced from
    /// MinSpeed to MaxSpeed, built by the constructor; <see cref="At"/> interpolates it linearly.
    /// </summary>
    double[,]? _grid;

    const int Nv = 400; // speed steps between MinSpeed and MaxSpeed
    const double DHeel = 0.25; // heel step, degrees

    double[,] Grid()
    {
        if (_grid != null) return _grid;
        // The 1e-9 stops an exact multiple from gaining a row through rounding. MaxHeelDeg 10
        // gives 41 rows; 10.1 gives 42, and the last one is clamped to 10.1.
        int nh = (int)Math.Ceiling(MaxHeelDeg / DHeel - 1e-9) + 1; // heels 0, DHeel, ..., MaxHeelDeg
        var g = new double[nh, Nv + 1];
        var col = new double[_heels.Length];
        for (int i = 0; i <= Nv; i++)
        {
            double v = MinSpeed + (MaxSpeed - MinSpeed) * i / Nv;
            for (int k = 0; k < _heels.Length; k++) col[k] = _rows[k].At(v);
            var cross = _heels.Length > 1 ? new Pchip(_heels, col) : null; // across heels, monotone too
            for (int j = 0; j < nh; j++) g[j, i] = cross?.At(Math.Min(j * DHeel, MaxHeelDeg)) ?? col[0];
        }
        return _grid = g;
    }

    /// <summary>
    /// Resistance at a speed and heel, and whether either lies beyond the table's largest.
    /// Above MaxSpeed the value at MaxSpeed; below MinSpeed the value at MinSpeed scaled by the
    /// square of speed over MinSpeed.
    /// </summary>
    public (double Resistance, bool Extrapolated) At(double speed, double heelDeg)
    {
        double absHeel = Math.Abs(heelDeg);
        // The small tolerances stop a value sitting exactly on an edge from being flagged because
        // of rounding.
        bool outside = speed > MaxSpeed * (1 + 1e-9) || absHeel > MaxHeelDeg + 1e-9;

        double s = Math.Clamp(speed, 0, MaxSpeed);
        // below MinSpeed: a quadratic taper to zero at zero speed
        double below = 1;
        // Negative speeds are clamped to 0 and give zero. With MinSpeed 2 and speed 1, the result
        // is a quarter of the value at 2.
        if (s < MinSpeed) { below = (s / MinSpeed) * (s / MinSpeed); s = MinSpeed; }

        var grid = Grid();
        int nh = grid.GetLength(0);
        double hIdx = Math.Min(absHeel, MaxHeelDeg) / DHeel;
        double sIdx = (s - MinSpeed) / (MaxSpeed - MinSpeed) * Nv;
        // The caps keep h + 1 and i + 1 inside the grid. At MaxSpeed, gt comes out as 1.
        int h = Math.Min((int)hIdx, nh - 2 < 0 ? 0 : nh - 2), i = Math.Min((int)sIdx, Nv - 1);
        // The divisor is the real width of the step, which is shorter for the last one. With
        // MaxHeelDeg 10.1 and heel 10.05, ft = 0.05 / 0.1 = 0.5.
        double ft = nh > 1 ? (hIdx - h) * DHeel / (Math.Min((h + 1) * DHeel, MaxHeelDeg) - h * DHeel) : 0, gt = sIdx - i;
        double lo = grid[h, i] + gt * (grid[h, i + 1] - grid[h, i]);
        double hi = lo; // the single-heel surface's only row
        if (nh > 1) { double hi2 = grid[h + 1, i] + gt * (grid[h + 1, i + 1] - grid[h + 1, i]); hi = lo + ft * (hi2 - lo); }
        return (hi * below, outside);
    }
}
