namespace QuickWake.Core;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Knots <-> m/s.</summary>
public static class Speeds
{
    public const double Knot = 0.5144444444444445;
    public static double ToMetresPerSecond(double v, SpeedUnit u) => u == SpeedUnit.Knots ? v * Knot : v;
    public static double FromMetresPerSecond(double v, SpeedUnit u) => u == SpeedUnit.Knots ? v / Knot : v;

    /// <summary>Inclusive from -> to at step; a small tolerance keeps the last speed despite rounding.</summary>
    public static IReadOnlyList<double> Range(double from, double to, double step)
    {
        // The negated comparisons also reject NaN.
        if (!(from > 0) || !(to >= from) || !(step > 0)) throw new System.ArgumentException("need 0 < from <= to and step > 0");
        // The 1e-9 tolerance keeps the last speed. For 0.1 to 0.3 at 0.1, the quotient is
        // 1.9999999999999998, so without it n would be 2 instead of 3.
        int n = (int)System.Math.Floor((to - from) / step + 1e-9) + 1;
        if (n > 500) throw new System.ArgumentException("more than 500 speeds");
        return System.Linq.Enumerable.Range(0, n).Select(i => from + i * step).ToArray();
    }
}

/// <summary>Watts to kW or hp, with the unit's symbol.</summary>
public static class Powers
{
    public const double Horsepower = 745.6998715822702;
    public static double FromWatts(double w, PowerUnit u) => u == PowerUnit.Horsepower ? w / Horsepower : w / 1000d;
    public static string Symbol(PowerUnit u) => u == PowerUnit.Horsepower ? "hp" : "kW";
}

/// <summary>A speed that refused to converge is a finding, not a crash -- the sweep finishes the rest.</summary>
public sealed record SweepFailure(double Speed, string Message);

/// <summary>Solves the speeds in parallel; each point is reported the instant it converges.</summary>
public static class SpeedSweep
{
    public static int DefaultThreads => System.Math.Max(1, System.Environment.ProcessorCount - 1);

    public static Task RunAsync(Hull hull, IReadOnlyList<double> speeds, int threads, System.Action<SpeedPoint> onPoint, System.Action<SweepFailure> onFailure, CancellationToken cancel, int iterations = 0, bool fixedAtRest = false) =>
        hull is null ? throw new System.ArgumentNullException(nameof(hull))
        : RunAsync(v => fixedAtRest ? hull.SolveFixed(v, 0d, 0d) : hull.Solve(v, iterations), speeds, threads, onPoint, onFailure, cancel);

    public static Task RunAsync(System.Func<double, SpeedPoint> solve, IReadOnlyList<double> speeds, int threads, System.Action<SpeedPoint> onPoint, System.Action<SweepFailure> onFailure, CancellationToken cancel)
    {
        if (solve is null) throw new System.ArgumentNullException(nameof(solve));
        // Zero or negative thread counts run on one thread.
        var opts = new ParallelOptions { MaxDegreeOfParallelism = System.Math.Max(1, threads), CancellationToken = cancel };
        return Task.Run(() =>
        {
            // Callbacks run concurrently on worker threads in completion order, not speed order,
            // so they must be thread-safe. Only QuickWakeException becomes a failure; any other
            // exception faults the task.
            try { Parallel.ForEach(speeds, opts, v => { if (cancel.IsCancellationRequested) return; try { onPoint(solve(v)); } catch (QuickWakeException e) { onFailure(new SweepFailure(v, e.Message)); } }); }
            catch (System.OperationCanceledException) { }
        });
    }
}
