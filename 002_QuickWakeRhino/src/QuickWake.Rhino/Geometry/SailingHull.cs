using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuickWake.Core;
using Rhino.Geometry;

namespace QuickWake.Rhino.Geometry;

/// <summary>The hull handed to a sail VPP: the bare-hull resistance surface, the righting-arm curve, the canoe-body summary, the particulars and the declared water.</summary>
public sealed record SailingHull(
    ResistanceSurface Resistance,
    GzCurve Gz,
    CanoeBody Body,
    double MassKg,
    double Loa,
    double Beam,
    double Freeboard,
    Water Water,
    HullResistanceSource Source,
    DsyhsForm? Form,
    IReadOnlyList<string> OutsideDsyhs,
    IReadOnlyList<ResistanceComparison> Comparison)
{
    /// <summary>Heel angles, in degrees, the resistance surface is built at.</summary>
    public static readonly double[] Heels = { 0, 10, 20, 30 };

    /// <summary>The common Froude column, 0.10 to 0.60.</summary>
    public static readonly double[] Froude = Enumerable.Range(0, 11).Select(i => 0.10 + 0.05 * i).ToArray();

    /// <summary>The top Froude number of the DSYHS tables.</summary>
    public const double DsyhsFnMax = 0.7;

    /// <summary>The highest Froude the hull has: 0.7 for a DSYHS run, the common column's top otherwise.</summary>
    public double TopFroude => Source == HullResistanceSource.Dsyhs ? DsyhsFnMax : Froude[^1];

    /// <summary>Builds the hull for the VPP from the declared setup. Monohulls only, displacement hulls only. The resistance runs on a hull of its own, disposed afterwards.</summary>
    public static Task<SailingHull> BuildAsync(HullSetup setup, HullResistanceSource source, int threads, CancellationToken cancel, Action<int, int>? progress = null)
    {
        if (setup.CatamaranSpacing > 0)
            throw new HullGeometryException("the sail VPP is for monohulls");
        if (setup.Hydrostatics.PlaningForm)
            throw new HullGeometryException("the sail VPP needs a displacement hull (heel is not modelled for planing forms)");

        var hy = setup.Hydrostatics;
        var water = setup.Water;
        var x = setup.Extracted;
        var box = setup.HalfBox;

        // The work runs off the calling thread. A token cancelled before it starts leaves the task
        // cancelled.
        return Task.Run(async () =>
        {
            // Sections twice: the fine resolution integrates displacement and stability, the second set carries the form.
            var integration = HullSections.Build(setup, 160, 64);
            // Endmost stations cluster geometrically onto the stem and the transom.
            var form = HullSections.BuildAt(setup, HullSections.EndClustered(setup, HullExtractor.EquivalentStationCount, 0.001), 64);
            // The volume below the declared waterline.
            double volume = Stability.UprightBelow(integration, hy.WaterlineZ).Item1;
            var centers = (hy.LcgX, 0.0, hy.VcgZ);
            // Converts Froude number to speed. With Lwl 10 m, √(9.80665 · 10) ≈ 9.90 m/s, so Fn
            // 0.30 is about 2.97 m/s.
            double sqrtGl = Math.Sqrt(water.Gravity * hy.LengthWl);

            DsyhsForm? shape = null;
            // Starts as "unmeasured" so a form that cannot be measured counts as out of range, and
            // a DSYHS request then fails below.
            IReadOnlyList<string> outside = new[] { "the form could not be measured" };
            try
            {
                shape = DsyhsForm.FromSections(form, hy.WaterlineZ, hy.WettedArea);
                outside = DsyhsResistance.OutsideRange(shape);
            }
            catch (ArgumentException)
            {
                // degenerate form: it stays unmeasured
            }
            if (source == HullResistanceSource.Dsyhs && outside.Count > 0)
                throw new HullGeometryException(
                    $"the hull is outside the DSYHS range ({string.Join(", ", outside)}); use QuickWake's resistance");

            // Upright QuickWake resistance by Froude number, for the comparison.
            var thin = new Dictionary<double, double>();
            ResistanceSurface resistance;
            // A hull of its own, so the setup's hull is left as it is. The finally disposes it
            // even when the run is cancelled or fails.
            var resistanceHull = Hull.Create(x.Xyz, x.Triangles, water);
            try
            {
                resistanceHull.SetWaterline(hy.WaterlineZ);
                resistanceHull.SetForm(HullForm.Displacement);
                resistanceHull.Finalise(hy.LcgX, hy.VcgZ);
                var points = Froude.Select(fn => fn * sqrtGl).ToList();
                if (source == HullResistanceSource.ThinShip)
                {
                    var table = await HeelTable.RunAsync(
                        resistanceHull, integration, form, volume, centers, water, HullForm.Displacement,
                        Heels, points, threads, cancel, false, progress, outside).ConfigureAwait(false);
                    cancel.ThrowIfCancellationRequested();
                    resistance = new ResistanceSurface(table);
                    foreach (var entry in table.Where(e => e.HeelDeg == 0 && e.Point is not null))
                        thin[Math.Round(entry.Speed / sqrtGl, 4)] = entry.Point.Resistance.Total;
                }
                else
                {
                    // The DSYHS particulars come from the equivalent hull at 20 degrees of heel.
                    var pe = Heel.Equivalent(integration, form, volume, centers, 0, 0, HullExtractor.EquivalentLevels);
                    // The upright equivalent's static trim is passed to the 20-degree one.
                    var pe20 = Heel.Equivalent(integration, form, volume, centers, 20, pe.StaticTrimDeg, HullExtractor.EquivalentLevels);
                    resistance = new ResistanceSurface(
                        DsyhsResistance.Table(shape!, pe20.Particulars, Heels, DsyhsFnMax, water));

                    int done = 0;
                    var r = new double[points.Count];
                    // Runs the upright speeds in parallel. A cancelled token ends the loop with an
                    // OperationCanceledException.
                    Parallel.For(0, points.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads), CancellationToken = cancel }, i =>
                    {
                        try
                        {
                            r[i] = resistanceHull.Solve(points[i], 0).Resistance.Total;
                        }
                        catch (QuickWakeException)
                        {
                            r[i] = double.NaN; // an infeasible speed
                        }
                        // Interlocked because the iterations run on several threads. The reported
                        // count is how many have finished, not the index.
                        progress?.Invoke(Interlocked.Increment(ref done), points.Count);
                    });
                    for (int i = 0; i < points.Count; i++)
                        thin[Math.Round(Froude[i], 4)] = r[i];
                }
            }
            finally
            {
                resistanceHull.Dispose();
            }

            cancel.ThrowIfCancellationRequested();
            // Comparison at upright against the DSYHS table, when the form is in range.
            var comparison = new List<ResistanceComparison>();
            // Only a measured form inside the DSYHS range is compared, and only at upright.
            if (shape is not null && outside.Count == 0)
                foreach (var (_, speed, dsyhsN) in DsyhsResistance.Table(
                    shape,
                    new DsyhsHeel.Particulars(shape.Lwl, shape.Bwl, shape.Tc, shape.Cm),
                    new[] { 0.0 }, DsyhsFnMax, water))
                {
                    double fn = Math.Round(speed / Math.Sqrt(water.Gravity * shape.Lwl), 4);
                    // A speed with no QuickWake result is compared against NaN.
                    double rt = thin.TryGetValue(fn, out var v) ? v : double.NaN;
                    comparison.Add(new ResistanceComparison(fn, rt, dsyhsN));
                }

            // Righting arm from upright to sixty degrees, one degree apart.
            var gzCurve = Stability.GzCurveFor(integration, volume, centers, Enumerable.Range(0, 61).Select(i => (double)i).ToList());
            var body = new CanoeBody(hy.LengthWl, hy.BeamWl, hy.Draft, hy.WettedArea, hy.Displacement);

            return new SailingHull(
                resistance,
                gzCurve,
                body,
                hy.Mass,
                box.Max.X - box.Min.X,
                2.0 * box.Max.Y,
                Math.Max(0.0, box.Max.Z - hy.WaterlineZ),
                water,
                source,
                shape,
                outside,
                comparison);
        }, cancel);
    }
}
