using System.Collections.Concurrent;
using static System.FormattableString;

namespace QuickWake.Core;

/// <summary>The velocity-prediction model: for a true wind it finds the speeds at which the sails' drive meets the
/// hull's and the appendages' drag, with the heel set by the balance of heeling and righting moments, and picks the
/// best sail combination, reef and flat.</summary>
public sealed class Vpp
{
    private readonly ResistanceSurface _hull;
    private readonly GzCurve _gz;
    private readonly double _weight;
    private readonly double _crewMoment;
    private readonly Water _water;

    /// <summary>How far the downward scan steps between brackets.</summary>
    private const double StepDown = 0.97;

    /// <summary>The tolerance of the reef and flat search.</summary>
    private const double SearchTol = 0.002;

    public SailModel Sails { get; }
    public Appendages Fins { get; }
    public Crew Crew { get; }

    /// <summary>The largest heel the model covers - the least of the resistance table's top heel, the GZ curve's
    /// stability limit and the last heel of the GZ curve. Always above zero, or the solver cannot run.</summary>
    public double MaxHeelDeg { get; }

    /// <param name="massKg">Displacement, kg.</param>
    public Vpp(ResistanceSurface hull, GzCurve gz, double massKg, SailModel sails, Appendages fins,
               Crew crew, Water water)
    {
        _hull = hull;
        _gz = gz;
        _water = water;
        Sails = sails;
        Fins = fins;
        Crew = crew;
        _weight = massKg * water.Gravity;
        // A negative crew mass or lever counts as zero, so the crew never adds heel.
        _crewMoment = Math.Max(0.0, crew.MassKg) * water.Gravity * Math.Max(0.0, crew.LeverM);
        // An empty GZ curve gives zero here, which makes the constructor throw below.
        var gzHeel = gz.Points.Count > 0 ? gz.Points[^1].HeelDeg : 0.0;
        MaxHeelDeg = Math.Min(Math.Min(hull.MaxHeelDeg, gz.GzMaxHeelDeg), gzHeel);
        // The negated test also rejects NaN.
        if (!(MaxHeelDeg > 0.0))
            throw new ArgumentException("The GZ curve and the resistance table need heels above zero.");
    }

    /// <summary>The righting moment at a heel, N m - the weight on the hull's righting arm plus the crew's moment,
    /// falling with the cosine of the heel.</summary>
    public double RightingMoment(double heelDeg)
        => _weight * _gz.GzAt(heelDeg) + _crewMoment * Math.Cos(heelDeg * Math.PI / 180.0);

    /// <summary>The heeling moment, N m - the sails' moment about the water plus their heeling force acting at the
    /// fins' lateral centre depth.</summary>
    private double HeelingMoment(in AeroForce a) => a.MomentAboutWater + a.Heeling * Fins.LateralCentreDepth;

    private readonly record struct State(double V, double Heel, AeroForce Aero, bool OverPressed, bool CrewIn);

    /// <summary>The heel at which heeling and righting moments balance at a speed, found by Brent's method; where the
    /// righting curve cannot carry the sails even at the top heel, that heel with <c>OverPressed</c>, never NaN.</summary>
    private State HeelAt(SailSet set, double tws, double twa, double v, double flat, double reef)
    {
        var aero = Sails.Forces(set, tws, twa, v, 0.0, flat, reef);
        // These forces are taken upright. If the crew's lever alone outweighs them, she sails at
        // zero heel and the GZ curve is never consulted.
        if (HeelingMoment(in aero) <= _crewMoment)
            return new State(v, 0.0, aero, false, true);        // the crew's lever alone carries her
        var deg = MaxHeelDeg;
        double f(double d)
        {
            var a = Sails.Forces(set, tws, twa, v, d * Math.PI / 180.0, flat, reef);
            return HeelingMoment(in a) - RightingMoment(d);
        }
        var atMost = f(deg);
        // Even the top heel the model covers cannot right her, so there is no balance to find. The
        // state is flagged so callers treat it as infeasible rather than as a speed.
        if (atMost > 0.0)
            return new State(v, deg, Sails.Forces(set, tws, twa, v, deg * Math.PI / 180.0, flat, reef),
                             OverPressed: true, CrewIn: false);
        var atLeast = HeelingMoment(in aero) - RightingMoment(0.0);
        // By here the heeling moment already exceeds the crew's moment, so this only triggers when
        // weight times GZ at zero heel still holds her upright. The negated test also sends a NaN
        // here rather than into Brent.
        if (!(atLeast > 0.0))
            return new State(v, 0.0, aero, false, false);
        // Brent needs opposite signs at the ends. Here atLeast > 0 at zero heel and atMost <= 0 at
        // the top heel, and f(0) equals atLeast because both use the same forces at zero heel.
        var heel = Roots.Brent(f, 0.0, deg, atLeast, atMost, 0.0001, 100);
        return new State(v, heel, Sails.Forces(set, tws, twa, v, heel * Math.PI / 180.0, flat, reef), false, false);
    }

    /// <summary>The drag at a speed and heel: the hull's resistance from the table, the appendages' viscous drag,
    /// and the induced drag of their side force, the last capped at 1e12.</summary>
    private double Drag(double v, double heelDeg, double heelingForce)
        => _hull.At(v, heelDeg).Resistance + Fins.ViscousDrag(v, _water) + Math.Min(1e12, Fins.InducedDrag(heelingForce, v, heelDeg, _water));

    private double Residual(SailSet set, double tws, double twa, double v, double flat, double reef)
    {
        var state = HeelAt(set, tws, twa, v, flat, reef);
        return state.Aero.Drive - Drag(v, state.Heel, state.Aero.Heeling);
    }

    /// <summary>The floor of the downward scan - three per cent of the lesser of the hull's top speed and the wind
    /// speed, and never below 0.0001.</summary>
    private double ScanFloor(double tws) => Math.Max(0.0001, 0.03 * Math.Min(_hull.MaxSpeed, tws));

    /// <summary>Every speed at which drive and drag agree, fastest first: the hull's top speed where the sails still
    /// drive past the drag there, then, scanning downward in steps to the floor, each root between a speed where the
    /// drag wins and a slower one where the drive does, refined by Brent's method.</summary>
    private IEnumerable<(double V, bool AtTop)> SpeedRoots(SailSet set, double tws, double twa, double flat, double reef)
    {
        double f(double x) => Residual(set, tws, twa, x, flat, reef);

        var vTop = _hull.MaxSpeed;
        // The floor is 3% of the lesser of top speed and wind. For example, a top speed of 5 m/s
        // in 8 m/s of wind gives 0.15 m/s.
        var vFloor = ScanFloor(tws);
        var prev = vTop;
        var prevF = f(vTop);
        // The table has no speeds above its top, so a surplus of drive there is reported as the
        // top speed and flagged.
        if (prevF >= 0.0)
            yield return (vTop, true);

        var v = vTop * StepDown;
        // Each step is three per cent slower. When the wind is at least the hull's top speed, the
        // floor is 3% of the top speed, and 0.97^n = 0.03 gives about 115 residual evaluations,
        // each of which also solves a heel.
        while (v > vFloor)
        {
            var fv = f(v);
            // A root is taken only where the faster speed lost (drag wins) and the next slower one
            // gained (drive wins), so the bracket passed to Brent is (v, prev) with f(v) > 0 >
            // f(prev). Because the scan is lazy, callers that stop at the first usable root never
            // evaluate the slower ones.
            if (prevF < 0.0 && fv > 0.0)
                yield return (Roots.Brent(f, v, prev, fv, prevF, 1e-5, 100), false);
            prev = v;
            prevF = fv;
            v *= StepDown;
        }
    }

    private VppPoint? At(SailSet set, double tws, double twa, double v, bool atTop, double flat, double reef)
    {
        var state = HeelAt(set, tws, twa, v, flat, reef);
        // Overpressed or non-flying states are null, and both searches treat null as infeasible.
        if (state.OverPressed || !state.Aero.Flies)
            return null;
        var flags = atTop ? VppFlags.AtTableSpeed : VppFlags.None;
        // The flag appears only if there is a crew moment to make it true.
        if (state.CrewIn && _crewMoment > 0.0)
            flags |= VppFlags.CrewInboard;
        var heelingForce = state.Aero.Heeling;
        var lee = Fins.LeewayDeg(heelingForce, v, state.Heel, _water);
        if (double.IsNaN(lee))
            flags |= VppFlags.NoLeeway;
        var hull = _hull.At(v, state.Heel).Resistance;
        return new VppPoint(tws, twa * 180.0 / Math.PI,
            set, v, state.Heel, lee, flat, reef, state.Aero.AwaDeg, state.Aero.AwsMs,
            state.Aero.Drive, hull, Fins.ViscousDrag(v, _water),
            Fins.InducedDrag(heelingForce, v, state.Heel, _water), heelingForce, flags);
    }

    /// <summary>The fastest equilibrium speed at which the sails can stand, or null.</summary>
    private VppPoint? Equilibrium(SailSet set, double tws, double twa, double flat, double reef)
    {
        foreach (var (v, atTop) in SpeedRoots(set, tws, twa, flat, reef))
        {
            var point = At(set, tws, twa, v, atTop, flat, reef);
            if (point is not null)
                return point;
        }
        return null;
    }

    /// <summary>Whether an equilibrium slower than this speed, at which the sails can stand, also exists.</summary>
    private bool HasSlowerEquilibrium(SailSet set, double tws, double twa, double v, double flat, double reef)
        => SpeedRoots(set, tws, twa, flat, reef).Any(r =>
            r.V < v * (1.0 - 1e-6) && At(set, tws, twa, r.V, r.AtTop, flat, reef) is not null);

    /// <summary>The fastest point over one setting between <paramref name="lo"/> and 1: the feasible interval is
    /// located by probing its ends (or ten steps across it) and bisecting to its boundaries, then searched by
    /// golden section; the fastest point ever probed is returned.</summary>
    public static VppPoint? Best(Func<double, VppPoint?> f, double lo)
    {
        VppPoint? best = null;
        VppPoint? Probe(double x)
        {
            var p = f(x);
            if (p is not null && (best is null || p.Speed > best.Speed))
                best = p;
            return p;
        }
        // Bisect between a feasible and an infeasible setting until the boundary is located.
        double Boundary(double feasible, double infeasible)
        {
            // This keeps the feasible end, so the returned boundary is always a setting that
            // solved. Halving a width of 1 down to 0.002 takes 9 probes.
            while (Math.Abs(feasible - infeasible) > SearchTol)
            {
                var m = 0.5 * (feasible + infeasible);
                if (Probe(m) is not null) feasible = m;
                else infeasible = m;
            }
            return feasible;
        }

        double hi, lo2;
        var atHi = Probe(1.0) is not null;
        var atLo = Probe(lo) is not null;
        if (atHi && atLo)
        {
            hi = 1.0; lo2 = lo;
        }
        else if (atHi)
        {
            hi = 1.0; lo2 = Boundary(feasible: 1.0, infeasible: lo);
        }
        else if (atLo)
        {
            hi = Boundary(feasible: lo, infeasible: 1.0); lo2 = lo;
        }
        else
        {
            int first = -1, last = -1;
            for (int i = 1; i < 10; i++)       // 0.1 .. 0.9 of the way from lo to 1
            {
                if (Probe(lo + (1.0 - lo) * i / 10.0) is not null)
                {
                    if (first < 0) first = i;
                    last = i;
                }
            }
            if (first < 0) return null;        // found no feasible speed
            // The lower edge lies between the first feasible tenth and the one before it, and the
            // upper edge between the last feasible tenth and the one after it. Only the span from
            // first to last is searched.
            lo2 = Boundary(lo + (1.0 - lo) * first / 10.0, lo + (1.0 - lo) * (first - 1) / 10.0);
            hi = Boundary(lo + (1.0 - lo) * last / 10.0, lo + (1.0 - lo) * (last + 1) / 10.0);
        }
        if (hi - lo2 > SearchTol)
        {
            // An infeasible setting scores negative infinity, so the golden search moves away from
            // it. Every probe, including those made while bisecting, updates best, so the result
            // can come from outside the final bracket.
            double Speed(double x) => Probe(x)?.Speed ?? double.NegativeInfinity;
            var a = lo2; var b = hi;
            // 0.618... is 1/phi. Each pass keeps that fraction of the bracket, so a full width of
            // 1 shrinks below SearchTol (0.002) in about 13 passes.
            var x1 = b - 0.6180339887498949 * (b - a);
            var x2 = a + 0.6180339887498949 * (b - a);
            var f1 = Speed(x1);
            var f2 = Speed(x2);
            while (b - a > SearchTol)
            {
                if (f1 >= f2) { b = x2; x2 = x1; f2 = f1; x1 = b - 0.6180339887498949 * (b - a); f1 = Speed(x1); }
                else { a = x1; x1 = x2; f1 = f2; x2 = a + 0.6180339887498949 * (b - a); f2 = Speed(x2); }
            }
        }
        return best;
    }

    /// <summary>One sail combination's equilibrium at a true wind and a given flat and reef. Null where the sails
    /// cannot stand there - never a NaN.</summary>
    public VppPoint? SolveAt(SailSet set, double tws, double twaDeg, double flat, double reef)
    {
        // The negated test turns away a NaN wind as well as zero or a negative one.
        if (!Sails.Carries(set) || !(tws > 0.0))
            return null;
        return Equilibrium(set, tws, twaDeg * Math.PI / 180.0, flat, reef);
    }

    /// <summary>One sail combination's best speed at a true wind, searched over the reef and, within each reef, over
    /// the flat; flags mark a flat or reef at its minimum and a slower equilibrium. Null where the sails cannot stand
    /// there - never a NaN.</summary>
    public VppPoint? Solve(SailSet set, double tws, double twaDeg)
    {
        if (!Sails.Carries(set) || !(tws > 0.0))
            return null;
        var twa = twaDeg * Math.PI / 180.0;
        var flatMin = SailModel.MinFlat(set);
        var reefMin = SailModel.MinReef(set);
        // Every probe of the outer reef search runs a whole inner search over the flat, so a solve
        // costs the product of the two searches' probe counts.
        var best = Best(reef => Best(flat => Equilibrium(set, tws, twa, flat, reef), flatMin), reefMin);
        if (best is null)
            return null;
        var flags = best.Flags;
        // Within SearchTol of the minimum counts as at it, since the search cannot resolve finer.
        if (best.Flat <= flatMin + SearchTol)
            flags |= VppFlags.FlatAtMin;
        if (best.Reef <= reefMin + SearchTol)
            flags |= VppFlags.ReefAtMin;
        // This reruns the whole downward scan. The 1e-6 relative margin keeps the chosen root
        // itself from being counted as slower.
        if (HasSlowerEquilibrium(set, tws, twa, best.Speed, best.Flat, best.Reef))
            flags |= VppFlags.SlowerEquilibrium;
        return best with { Flags = flags };
    }

    /// <summary>Every carried combination at the point, and the fastest of them (the enum's order breaking a tie).</summary>
    public (VppPoint? Best, IReadOnlyList<VppPoint> All) SolveAll(double tws, double twaDeg)
    {
        var all = new List<VppPoint>();
        foreach (SailSet set in Enum.GetValues(typeof(SailSet)))
        {
            var point = Solve(set, tws, twaDeg);
            if (point is not null)
                all.Add(point);
        }
        return (all.OrderByDescending(p => p.Speed).FirstOrDefault(), all);
    }

    /// <summary>
    /// The best velocity made good at a true wind speed, upwind (25 to 75 degrees) or downwind (100 to 180 degrees).
    /// Null where no speed is feasible in the band.
    /// </summary>
    public VppPoint? BestVmg(double tws, bool upwind)
    {
        var cache = new Dictionary<double, VppPoint?>();
        VppPoint? AtCached(double twa)
        {
            // Keys are exact angles, so only repeat calls at the same angle hit the cache. Those
            // repeats come from the golden search reusing the scan's grid.
            if (!cache.TryGetValue(twa, out var point))
                cache[twa] = point = SolveAll(tws, twa).Best;
            return point;
        }
        // Scan the band in five-degree steps, refine around the best step by golden section, and return the best
        // point of all those solved.
        double Vmg(double twa)
        {
            var point = AtCached(twa);
            // Negating downwind turns both bands into a maximisation.
            return point is null ? double.NegativeInfinity : upwind ? point.Vmg : -point.Vmg;
        }
        const double step = 5.0;
        double lo = upwind ? 25 : 100, hi = upwind ? 75 : 180;
        // Upwind covers 10 steps, 25 to 75 degrees at 11 angles. Downwind covers 16 steps, 100 to
        // 180 degrees at 17 angles.
        int n = (int)Math.Round((hi - lo) / step);
        double best = double.NegativeInfinity;
        int argMax = 0;
        for (int i = 0; i <= n; i++)
        {
            var m = Vmg(lo + step * i);
            if (m > best) { best = m; argMax = i; }
        }
        if (double.IsNegativeInfinity(best))
            return null;
        // The bracket spans the steps either side of the best one and is clamped at the band's
        // ends. It is 10 degrees wide inside the band, so about 10 golden passes bring it under
        // 0.1 degrees.
        double a = lo + step * Math.Max(0, argMax - 1), b = lo + step * Math.Min(n, argMax + 1);
        // Golden-section over the interval flanking the best step.
        var x1 = b - 0.6180339887498949 * (b - a);
        var x2 = a + 0.6180339887498949 * (b - a);
        var f1 = Vmg(x1);
        var f2 = Vmg(x2);
        while (b - a > 0.1)
        {
            if (f1 >= f2) { b = x2; x2 = x1; f2 = f1; x1 = b - 0.6180339887498949 * (b - a); f1 = Vmg(x1); }
            else { a = x1; x1 = x2; f1 = f2; x2 = a + 0.6180339887498949 * (b - a); f2 = Vmg(x2); }
        }
        // The answer is the best of every angle solved, grid points included, not only the final
        // bracket.
        return cache.Values
            .Where(p => p is not null)
            .OrderByDescending(p => upwind ? p!.Vmg : -p!.Vmg)
            .FirstOrDefault();
    }

    /// <summary>Every cell of the polar, solved in parallel, with each wind's best beat and run VMG; failures are
    /// collected as messages rather than thrown.</summary>
    public Task<VppPolar> PolarAsync(
        IReadOnlyList<double> tws, IReadOnlyList<double> twaDeg,
        int threads, CancellationToken cancel, Action<int, int>? progress = null)
        => Task.Run(() =>
        {
            // One job per cell, then one job per wind for the beat VMG (-1) and one for the run VMG (-2).
            var jobs = new List<(int W, int A)>();
            for (var w = 0; w < tws.Count; w++)
            {
                for (var a = 0; a < twaDeg.Count; a++)
                    jobs.Add((w, a));
                jobs.Add((w, -1));
                jobs.Add((w, -2));
            }
            var cells = new VppPolarCell[tws.Count, twaDeg.Count];
            var up = new VppPoint?[tws.Count];
            var down = new VppPoint?[tws.Count];
            var failures = new ConcurrentBag<string>();
            int done = 0;
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, threads),
                CancellationToken = cancel,
            };
            // Each job writes only its own array slot, so the arrays are filled without locking.
            Parallel.ForEach(jobs, options, j =>
            {
                try
                {
                    switch (j.A)
                    {
                        case -1: up[j.W] = BestVmg(tws[j.W], true); break;
                        case -2: down[j.W] = BestVmg(tws[j.W], false); break;
                        default:
                        {
                            var (best, all) = SolveAll(tws[j.W], twaDeg[j.A]);
                            cells[j.W, j.A] = new VppPolarCell(tws[j.W], twaDeg[j.A], best, all);
                            break;
                        }
                    }
                }
                catch (Exception e) when (e is ArgumentException or ArithmeticException or QuickWakeException)
                {
                    var what = j.A >= 0 ? Invariant($"TWA {twaDeg[j.A]:0.#} deg")
                             : j.A == -1 ? "the beat VMG"
                             : "the run VMG";
                    // TWS is in m/s; 0.514444 m/s is one knot.
                    failures.Add(Invariant($"TWS {tws[j.W] / 0.514444:0.#} kn, {what}: {e.Message}"));
                    if (j.A >= 0)
                        cells[j.W, j.A] = new VppPolarCell(tws[j.W], twaDeg[j.A], null, Array.Empty<VppPoint>());
                }
                // Increments are atomic, but callbacks come from worker threads and may arrive out
                // of order.
                progress?.Invoke(Interlocked.Increment(ref done), jobs.Count);
            });
            var rows = new List<VppPolarRow>();
            for (var w = 0; w < tws.Count; w++)
            {
                rows.Add(new VppPolarRow(tws[w], Enumerable.Range(0, twaDeg.Count).Select(a => cells[w, a]).ToList(), up[w], down[w]));
            }
            return new VppPolar(rows, failures.ToList());
        }, cancel);
}
