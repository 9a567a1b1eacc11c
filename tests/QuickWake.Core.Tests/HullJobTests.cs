/*
 * Tests of the hull jobs on the Wigley model, driven in the order the plug-in uses: create from a
 * mesh, float to a mass, set the form, finalise with a CG, then solve. Sweeps, heel tables, GZ
 * curves, the DSYHS form, propeller design and the VPP polar are each run end to end and checked
 * against known geometry or against each other. Parallel test runs are disabled for the assembly;
 * the sweep and table jobs run several speeds at once within a test.
 */
using System.Collections.Concurrent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickWake.Core.Tests;

/// <summary>The core's jobs on the Wigley hull, called as the plug-in calls them.</summary>
public class HullJobTests
{
    /// <summary>
    /// Every job here runs to completion; no test cancels.
    /// </summary>
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public void A_hull_floats_to_its_mass_or_sits_at_a_set_waterline()
    {
        var (xyz, tri) = Wigley.Mesh();
        using var hull = Hull.Create(xyz, tri, Wigley.Water);
        // The draft that floats 20 kg is returned; it must lie below the design draft because the
        // design waterline holds about 22.2 kg.
        double z = hull.FloatToMass(20);
        var rest = hull.GetHydrostatics();
        hull.SetForm(HullForm.Automatic);
        // The LCG is put on the LCB found while floating, so the hull is finalised without trim,
        // with the VCG at 0.05 m.
        hull.Finalise(rest.LcbX, 0.05);
        var h = hull.GetHydrostatics();

        // 20 kg of the 22.2 kg the hull holds to its design draft: displacement is mass over density.
        Assert.Equal(20 / 999.1, h.Displacement, 1e-6);
        Assert.InRange(z, 0.6 * Wigley.T, Wigley.T);
        Assert.Equal(z, h.Draft, 1e-3);
        Assert.True(h.LengthWl is > 1.8 and <= Wigley.L && h.BeamWl is > 0.15 and <= Wigley.B);
        Assert.Equal(0, h.LcbX, 0.01);                 // fore and aft symmetric
        // The CG given to Finalise comes back unchanged in the hydrostatics.
        Assert.Equal((rest.LcbX, 0.05), (h.LcgX, h.VcgZ));

        // At the design waterline: the Wigley's 4/9 L B T.
        hull.SetWaterline(Wigley.T);
        // 4/9 × 2 × 0.2 × 0.125 ≈ 0.02222 m³, the volume of both sides, though only the starboard
        // half is meshed.
        Assert.Equal(4.0 / 9 * Wigley.L * Wigley.B * Wigley.T, hull.GetHydrostatics().Displacement, 4e-4);
    }

    [Fact]
    public async Task A_speed_sweep_reports_each_speed_and_keeps_a_rejected_speed_as_a_failure()
    {
        using var hull = Wigley.Prepared();
        // Concurrent bags, since the callbacks may come from several sweep tasks at once.
        var points = new ConcurrentBag<SpeedPoint>();
        var failures = new ConcurrentBag<SweepFailure>();
        // The −1.0 speed is there to be refused; three speeds may run at once.
        await SpeedSweep.RunAsync(hull, [0.6, 1.2, 1.8, 2.4, -1.0], 3, points.Add, failures.Add, None);

        // Arrival order is not fixed, so rows are sorted before checking.
        var rows = points.OrderBy(p => p.Speed).ToList();
        Assert.Equal([0.6, 1.2, 1.8, 2.4], rows.Select(p => p.Speed));
        var failure = Assert.Single(failures);
        Assert.Equal(-1.0, failure.Speed);
        Assert.NotEmpty(failure.Message);
        for (int i = 1; i < rows.Count; i++)
            Assert.True(rows[i].Resistance.Total > rows[i - 1].Resistance.Total);
        Assert.All(rows, p => Assert.InRange(p.Resistance.Friction, 1e-6, p.Resistance.Total));
    }

    [Fact]
    public async Task A_heel_table_adds_each_heel_to_the_upright_run_and_keeps_failures_as_rows()
    {
        using var hull = Wigley.Prepared();
        var h = hull.GetHydrostatics();
        var sections = Wigley.Sections();
        double volume = Stability.UprightBelow(sections, h.WaterlineZ).Item1;
        var rows = await HeelTable.RunAsync(hull, sections, sections, volume, (h.LcgX, 0.0, h.VcgZ), Wigley.Water,
            HullForm.Displacement, [0, 10, 20], [1.0, 1.5, -1.0], 2, None);

        // 3 heels × 3 speeds = 9 rows, failures included.
        Assert.Equal(9, rows.Count);
        // Each negative speed gives a row with no point and a failure message, one per heel.
        Assert.All(rows.Where(r => r.Speed < 0), r => Assert.True(r.Point is null && r.Failure is { Length: > 0 }));
        foreach (var r in rows.Where(r => r.Speed > 0))
        {
            var p = r.Point!;
            // The upright row carries no heel data; heeled rows carry the heel and the upright
            // total at the same speed.
            if (r.HeelDeg == 0) { Assert.Null(p.Heel); continue; }
            Assert.Equal(r.HeelDeg, p.Heel!.HeelDeg);
            Assert.Equal(hull.Solve(r.Speed).Resistance.Total, p.Heel.UprightTotalN, 1e-9);
            Assert.True(p.Resistance.Total > 0);
        }
        // The sailing VPP reads it as a surface over speed and heel, the failures listed.
        var surface = new ResistanceSurface(rows);
        Assert.Equal([0.0, 10, 20], surface.HeelsDeg);
        // The 3 failed rows, one per heel at −1.0 m/s.
        Assert.Equal(3, surface.Failures.Count);
    }

    [Fact]
    public void A_gz_curve_rises_then_falls_and_is_checked_against_criteria()
    {
        using var hull = Wigley.Prepared();
        var h = hull.GetHydrostatics();
        var sections = Wigley.Sections();
        double volume = Stability.UprightBelow(sections, h.WaterlineZ).Item1;
        // Heels from 0° to 60° in 5° steps, 13 in all.
        var c = Stability.GzCurveFor(sections, volume, (h.LcgX, 0.0, h.VcgZ), Enumerable.Range(0, 13).Select(i => 5.0 * i).ToList());

        Assert.Equal(0, c.Points[0].GzM, 1e-4);
        Assert.True(c.Gm0M > 0);
        // The peak must lie at 10° or more and at least one step short of 60°, so a falling part
        // is measured.
        Assert.InRange(c.GzMaxHeelDeg, 10, c.Points[^1].HeelDeg - 5);
        var falling = c.Points.Where(p => p.HeelDeg >= c.GzMaxHeelDeg).Select(p => p.GzM).ToList();
        Assert.Equal(falling.OrderDescending(), falling);
        Assert.True(c.Area40 > c.Area30 && c.Area30 > 0);

        var imo = StabilityCriteria.Evaluate(CriteriaSet.ImoGeneral, c);
        Assert.Equal(6, imo.Count);
        Assert.False(imo.Single(r => r.Name.StartsWith("GM")).Met);    // a 2 m model is far from 0.15 m of GM

        var (ok, bad) = StabilityCriteria.ParseCustom("gm 0,001  # a comma reads as a point\narea 0 30 0.0001\nheel 5\ngz 30");
        Assert.Equal(["line 3: unknown criterion 'heel'", "line 4: 'gz' takes 2 numbers"], bad);
        // Formatting the parsed criteria and parsing them again gives the same criteria.
        Assert.Equal(ok, StabilityCriteria.ParseCustom(StabilityCriteria.FormatCustom(ok)).Ok);
        var custom = StabilityCriteria.Evaluate(CriteriaSet.Custom, c, ok);
        Assert.Equal(2, custom.Count);
        Assert.All(custom, r => Assert.True(r.Met));
    }

    [Fact]
    public void The_dsyhs_form_is_measured_from_the_stations_and_its_resistance_rises_with_speed()
    {
        using var hull = Wigley.Prepared();
        var h = hull.GetHydrostatics();
        var f = DsyhsForm.FromSections(Wigley.Sections(), h.WaterlineZ, h.WettedArea);

        // The volume from the stations must agree with the mesh hydrostatics within 2 %.
        Assert.Equal(h.Displacement, f.Volume, 0.02 * f.Volume);
        Assert.InRange(f.Lwl, 1.9, Wigley.L);
        Assert.Equal(h.Draft, f.Tc, 0.01);
        Assert.InRange(f.Cp, 0.6, 0.72);                 // a Wigley's prismatic is 2/3
        // A fore-and-aft symmetric hull has its LCB at half the waterline length from the forward
        // perpendicular.
        Assert.Equal(0.5 * f.Lwl, f.LcbFromFp, 0.01);
        // Long and narrow for the series: its Lwl/Bwl is out of range, and said so.
        Assert.Contains(DsyhsResistance.OutsideRange(f), o => o.StartsWith("Lwl/Bwl"));

        var table = DsyhsResistance.Table(f, new DsyhsHeel.Particulars(f.Lwl, f.Bwl, f.Tc, f.Cm), [0, 20], 0.6, Wigley.Water);
        foreach (var heel in new[] { 0.0, 20 })
        {
            var r = table.Where(t => t.HeelDeg == heel).OrderBy(t => t.Speed).Select(t => t.R).ToList();
            // Each heel gives 10 speeds, and resistance must not fall as speed rises.
            Assert.Equal(10, r.Count);
            Assert.Equal(r.Order(), r);
        }
    }

    [Fact]
    public void Propellers_are_designed_for_each_blade_count_and_the_least_power_is_recommended()
    {
        using var hull = Wigley.Prepared();
        var p = hull.Solve(1.5);
        var s = new PropulsionSettings { HubDepthM = 0.1 };
        // A fixed-RPM design at 2000 for each of 3, 4 and 5 blades.
        var designs = Propulsion.DesignAll(hull, p, s, PropellerProblem.FixedRpm, 2000, 0);

        Assert.Equal([3, 4, 5], designs.Select(d => d.Blades));
        Assert.All(designs.Where(d => d.Ok), d =>
        {
            Assert.True(d.Eta0 is > 0.05 and < 0.9 && d.EtaD is > 0.05 and < 1 && d.ThrustN > d.ResistanceN);
            // Each sound design works against 15 % more than the hull's resistance at that speed.
            Assert.Equal(p.Resistance.Total * 1.15, d.ResistanceN, 1e-9);
        });
        var best = Propulsion.Recommend(designs);
        Assert.Contains(best, designs);
        double least = designs.Where(d => d.Ok).Min(d => d.DeliveredPowerW);
        Assert.InRange(best!.DeliveredPowerW, least, 1.02 * least);

        // A compromised least-power design gives way to a sound one within 2 % more power, not 5 %.
        var sound = best with { Flags = PropellerFlags.None };
        var worn = sound with { Flags = PropellerFlags.KellerExceeded, DeliveredPowerW = 100 };
        // Worn at 100 W against sound at 101 W: the sound one is 1 % dearer, within 2 %, so it
        // wins.
        Assert.Equal(101, Propulsion.Recommend([worn, sound with { DeliveredPowerW = 101 }])!.DeliveredPowerW);
        // Sound at 105 W is 5 % dearer, past the 2 % allowance, so the flagged design is kept.
        Assert.Same(worn, Propulsion.Recommend([worn, sound with { DeliveredPowerW = 105 }]));
        // An infeasible design alone gives no recommendation.
        Assert.Null(Propulsion.Recommend([sound with { Flags = PropellerFlags.Infeasible }]));

        var said = Propulsion.Describe(PropellerFlags.Infeasible | PropellerFlags.NoPitch | PropellerFlags.KellerExceeded);
        // Three flags give two lines of description.
        Assert.Equal(2, said.Count);
        Assert.StartsWith("no pitch ratio", said[0]);
        Assert.Contains("cavitation likely", said[1]);
    }

    [Fact]
    public async Task The_vpp_finds_a_polar_on_the_heeled_resistance_surface()
    {
        using var hull = Wigley.Prepared(vcgZ: 0.0);         // ballasted to the keel
        var h = hull.GetHydrostatics();
        var sections = Wigley.Sections();
        double volume = Stability.UprightBelow(sections, h.WaterlineZ).Item1;
        var g = (h.LcgX, 0.0, h.VcgZ);
        // Froude numbers 0.10, 0.15, 0.20 and 0.25 on the waterline length, turned into speeds by
        // √(g·Lwl).
        var speeds = Enumerable.Range(0, 4).Select(i => (0.1 + 0.05 * i) * Math.Sqrt(9.80665 * h.LengthWl)).ToList();
        var table = await HeelTable.RunAsync(hull, sections, Wigley.Sections(40), volume, g, Wigley.Water,
            HullForm.Displacement, [0, 15, 30], speeds, 2, None);
        var gz = Stability.GzCurveFor(sections, volume, g, Enumerable.Range(0, 13).Select(i => 5.0 * i).ToList());
        var rig = new Rig { I = 1.0, J = 0.3, P = 0.9, E = 0.35, Lpg = 0.3, Bas = 0.1, Hbi = 0.08, MastDiameter = 0.01 };
        var body = new CanoeBody(h.LengthWl, h.BeamWl, h.Draft, h.WettedArea, h.Displacement);
        var fins = new Appendages(new Fin(0.25, 0.12, 0.08, 0.1), new Fin(0.15, 0.08, 0.06, 0.1), body);
        var vpp = new Vpp(new ResistanceSurface(table), gz, h.Mass, new SailModel(rig, Wigley.L, Wigley.B, 0.075), fins,
            new Crew(0, 0), Wigley.Water);

        // One wind speed of 3.5 at 45°, 90° and 150°, two at a time.
        var polar = await vpp.PolarAsync([3.5], [45, 90, 150], 2, None);
        Assert.Empty(polar.Failures);
        var best = polar.Rows.Single().Cells.Select(c => c.Best!).ToList();
        foreach (var b in best)
        {
            // The best speed must stay inside the heel table's speed range, and the heel inside
            // the VPP's limit.
            Assert.InRange(b.Speed, 0.1, speeds[^1]);
            Assert.InRange(b.HeelDeg, 0, vpp.MaxHeelDeg);
            // At equilibrium the sails' drive meets the hull's and the fins' drag.
            if ((b.Flags & VppFlags.AtTableSpeed) == 0)
                Assert.Equal(b.DriveN, b.HullN + b.FinsN + b.InducedN, 0.01 * b.DriveN);
        }
        Assert.True(best[2].HeelDeg < best[0].HeelDeg);           // heels less running than on the wind
        var beat = polar.Rows[0].BeatVmg!;
        // The beat's best VMG can't be worse than the 45° cell's VMG, apart from a small
        // tolerance.
        Assert.True(beat.Vmg > 0 && beat.Vmg >= best[0].Vmg - 1e-3);
    }
}
