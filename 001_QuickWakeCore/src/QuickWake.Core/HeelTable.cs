/*
 * Builds the heel table on a background task in two stages. A shared pass solves the given hull
 * and a zero-heel equivalent hull at every speed in parallel. Then, for each non-zero heel in
 * turn, one heeled native hull is built and every speed is composed against that shared pass.
 * Solver failures become rows carrying a message, and each native hull made here is disposed once
 * its stage ends.
 */
namespace QuickWake.Core;

using System.Linq;
using System.Threading.Tasks;

/// <summary>One row of a heel table.</summary>
public sealed record HeelTableEntry(double HeelDeg, double Speed, SpeedPoint? Point, string? Failure);

/// <summary>
/// The heel table: for every non-zero heel and every speed, the heel composition
/// against one shared upright pass (its own rows too when the heels include zero),
/// with failures kept as rows.
/// </summary>
public static class HeelTable
{
    // Speed-parallel: the distinct poses — the bounded geometric presets
    // are usually fewer than the workers, which left them idle.
    public static System.Threading.Tasks.Task<System.Collections.Generic.List<HeelTableEntry>> RunAsync(
        Hull hull, System.Collections.Generic.IReadOnlyList<Section> integration,
        System.Collections.Generic.IReadOnlyList<Section> stations, double volume,
        (double x, double y, double z) g, Water water, HullForm form,
        System.Collections.Generic.IReadOnlyList<double> heelsDeg, System.Collections.Generic.IReadOnlyList<double> speeds,
        int threads, System.Threading.CancellationToken cancel, bool fixedAtRest = false, System.Action<int, int>? progress = null,
        System.Collections.Generic.IReadOnlyList<string>? dsyhsOutside = null) =>
        System.Threading.Tasks.Task.Run(() =>
        {
            // Zero heels are dropped and signs removed, without de-duplication, so heels of -10
            // and 10 each give a full set of rows at heel 10.
            double[] hs = heelsDeg.Where(h => h != 0).Select(System.Math.Abs).ToArray();
            // Progress counts solves: two per speed for the shared pass and one per speed per
            // heel; e.g. heels {0, 10, 20} over 5 speeds give (2+2)·5 = 20.
            int total = (2 + hs.Length) * speeds.Count;
            // A thread count below 1 becomes 1, and it is capped at the speed count; an empty
            // speed list still yields 1.
            int done = 0; int n = System.Math.Clamp(threads < 1 ? 1 : threads, 1, System.Math.Max(1, speeds.Count));
            // One upright and one upright-equivalent solve per speed, shared by every heel.
            SpeedPoint RunFixed(Hull x, double v) => fixedAtRest ? x.SolveFixed(v, 0, 0) : x.Solve(v, 0);
            // An entry stays null where its solve threw; fail keeps that message under the same
            // index.
            SpeedPoint[] up = new SpeedPoint[speeds.Count], p0 = new SpeedPoint[speeds.Count];
            string?[] fail = new string?[speeds.Count];
            HeeledHull upGeo = Heel.Equivalent(integration, stations, volume, g, 0);
            Hull h0 = HeelCase.Native(upGeo, water, form);
            try
            {
                Parallel.For(0, speeds.Count, new ParallelOptions { MaxDegreeOfParallelism = n, CancellationToken = cancel }, i =>
                {
                    // Only QuickWakeException is turned into a row failure; any other exception or
                    // a cancellation leaves Parallel.For and ends the task.
                    try { up[i] = RunFixed(hull, speeds[i]); p0[i] = RunFixed(h0, speeds[i]); }
                    catch (QuickWake.Core.QuickWakeException ex) { fail[i] = ex.Message; }
                    // Advances by 2 even on failure, so the count still reaches total.
                    progress?.Invoke(System.Threading.Interlocked.Add(ref done, 2), total);
                });
            }
            finally { h0.Dispose(); }
            System.Collections.Generic.List<HeelTableEntry> rows = [];
            // The shared upright pass is the zero-heel row, when one is asked for.
            if (heelsDeg.Contains(0)) rows.AddRange(speeds.Select((v, i) => new HeelTableEntry(0, v, up[i], up[i] is null ? fail[i] : null)));
            foreach (double heel in hs)
            {
                HeeledHull geo;
                Hull hh;
                try
                {
                    geo = Heel.Equivalent(integration, stations, volume, g, heel);
                    hh = HeelCase.Native(geo, water, form);
                }
                catch (System.Exception e)
                {
                    // A heel whose geometry or native hull cannot be built yields one failure row
                    // per speed. Progress jumps by the whole speed count to stay consistent.
                    rows.AddRange(speeds.Select(v => new HeelTableEntry(heel, v, null, e.Message)));
                    progress?.Invoke(System.Threading.Interlocked.Add(ref done, speeds.Count), total);
                    continue;
                }
                try
                {
                    HeelTableEntry[] row = new HeelTableEntry[speeds.Count];
                    Parallel.For(0, speeds.Count, new ParallelOptions { MaxDegreeOfParallelism = n, CancellationToken = cancel }, i =>
                    {
                        // Speeds whose shared pass failed copy that failure instead of solving the
                        // heeled hull.
                        if (up[i] is not { } u || p0[i] is not { } u0)
                        {
                            row[i] = new(heel, speeds[i], null, fail[i]);
                            progress?.Invoke(System.Threading.Interlocked.Increment(ref done), total);
                            return;
                        }
                        try { row[i] = new(heel, speeds[i], HeelCase.Compose(u, RunFixed(hh, speeds[i]), u0, geo, upGeo, water, dsyhsOutside), null); }
                        catch (QuickWake.Core.QuickWakeException ex) { row[i] = new(heel, speeds[i], null, ex.Message); }
                        progress?.Invoke(System.Threading.Interlocked.Increment(ref done), total);
                    });
                    // Rows are indexed by speed, so they keep the input speed order whatever order
                    // the workers finish in.
                    rows.AddRange(row.Where(e => e != null));
                }
                finally { hh.Dispose(); }
            }
            return rows;
        });
}
