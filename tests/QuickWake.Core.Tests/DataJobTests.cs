/*
 * Tests of the core's work before and after a sweep, each calling the core directly with small
 * hand-made inputs and checking exact or closely bounded numbers. Measured tank data is parsed,
 * saved and compared; the results CSV is written under a comma-decimal culture; validation flags,
 * the licence messages and the refusals of bad speed ranges and impossible masses are checked. The
 * licence test installs a key and must leave an empty one behind so that later tests see no
 * licence.
 */
using System.Globalization;
using Xunit;

namespace QuickWake.Core.Tests;

/// <summary>The core's jobs around a sweep: measured data, the results file, the validation flags, the licence
/// state, and the refusals the jobs rest on.</summary>
public class DataJobTests
{
    [Fact]
    public void Measured_data_is_read_in_its_units_saved_and_compared_by_speed()
    {
        var problems = new List<string>();
        var points = MeasuredData.Parse("V, R_T\n4;2,5;1,5\n2, 1.0\n3, abc\n5\n", SpeedUnit.Knots, 9.80665, problems);

        Assert.Equal(["line 4: 'abc' is not a number", "line 5: only a speed, nothing measured"], problems);
        // The points come back ordered by speed (2 kn before 4 kn), not in file order.
        Assert.Equal([2 * Speeds.Knot, 4 * Speeds.Knot], points.Select(p => p.SpeedMps));
        Assert.Equal([9.80665, 2.5 * 9.80665], points.Select(p => p.ResistanceN!.Value));   // kgf held in newtons
        Assert.Equal(1.5, points[1].TrimDeg);
        var (name, saved) = MeasuredData.Deserialise(MeasuredData.Serialise("tank run 1", points));
        Assert.Equal("tank run 1", name);
        Assert.Equal(points, saved);

        // Matched by speed on the predicted curve; a speed beyond it is left out, not guessed.
        var (n, mean, meanAbs) = MeasuredData.Compare([(1.0, 10), (2.0, 20), (3.0, 30)], [(1.5, 14), (2.5, 26), (4.0, 50)], true);
        // Predicted resistance at 1.5 is 15 and at 2.5 is 25 by straight-line interpolation; 4.0
        // lies past the curve's last speed of 3.0, so only 2 pairs count.
        Assert.Equal(2, n);
        // Each pair's error is (predicted − measured) / measured: (15 − 14)/14 = +1/14 and (25 −
        // 26)/26 = −1/26, so they partly cancel in the mean.
        Assert.Equal((1.0 / 14 - 1.0 / 26) / 2, mean, 1e-12);
        Assert.Equal((1.0 / 14 + 1.0 / 26) / 2, meanAbs, 1e-12);
    }

    [Fact]
    public void The_results_csv_has_its_metadata_header_and_a_row_per_speed_in_order_whatever_the_culture()
    {
        using var hull = Wigley.Prepared();
        var points = new[] { hull.Solve(1.5), hull.Solve(0.8) };
        var w = new StringWriter();
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // German formatting uses a decimal comma, so a culture-dependent writer would split a
            // number into two cells and break the column count checked below.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            ResultsCsv.Write(w, [new("hull", "Wigley")], points);
        }
        finally { CultureInfo.CurrentCulture = culture; }

        var lines = w.ToString().TrimEnd().Split(Environment.NewLine);
        Assert.Equal(["# hull: Wigley", string.Join(',', ResultsCsv.Columns)], lines[..2]);
        var rows = lines[2..].Select(l => l.Split(',')).ToList();
        Assert.All(rows, r => Assert.Equal(ResultsCsv.Columns.Length, r.Length));
        double Cell(string[] r, string column) => double.Parse(r[Array.IndexOf(ResultsCsv.Columns, column)], CultureInfo.InvariantCulture);
        // Solved at 1.5 then 0.8, yet written in ascending speed order.
        Assert.Equal([0.8, 1.5], rows.Select(r => Cell(r, "speed_m_s")));
        Assert.All(rows, r =>
        {
            Assert.Equal(Cell(r, "speed_m_s") / Speeds.Knot, Cell(r, "speed_kn"), 1e-9);
            // Effective power is total resistance times speed, in watts.
            Assert.Equal(Cell(r, "r_total_n") * Cell(r, "speed_m_s"), Cell(r, "pe_w"), 1e-9);
        });
    }

    [Fact]
    public void The_validation_flags_name_each_way_a_case_leaves_the_validated_range()
    {
        using var hull = Wigley.Prepared();
        var h = hull.GetHydrostatics();
        var p = hull.Solve(1.0);
        Assert.Empty(ValidationDomain.HullFlags(h));
        Assert.Empty(ValidationDomain.PointFlags(h, p));

        string[] Codes(IEnumerable<DomainFlag> f) => f.Select(x => x.Code).ToArray();
        Assert.Equal(["Fn>1"], Codes(ValidationDomain.PointFlags(h, hull.Solve(5.0))));
        // A 12 m waterline length raises the full-scale flag, and 5° of deadrise on a planing form
        // the deadrise flag.
        Assert.Equal(["full-scale", "deadrise"], Codes(ValidationDomain.HullFlags(h with { LengthWl = 12, PlaningForm = true, DeadriseDeg = 5 })));
        Assert.Equal(["Fnv>8", "low trim", "heave", "trim limit"], Codes(ValidationDomain.PointFlags(h with { PlaningForm = true },
            p with { FnVolume = 9, PlaningWeight = 0.8, TrimDeg = 1, HeaveBalance = HeaveBalance.BudgetExhausted, TrimAtWindowEdge = true })));
        // With heave held fixed, no heave flag is raised even though the point is otherwise
        // unchanged.
        Assert.Empty(ValidationDomain.PointFlags(h, p with { HeaveBalance = HeaveBalance.Fixed }));
    }

    [Fact]
    public void The_licence_is_refused_with_no_key_and_with_a_key_not_recognised()
    {
        try
        {
            // An empty key reads as no licence at all, which has its own message distinct from a
            // key that is not recognised.
            Licensing.Install("");
            var none = Licensing.Query();
            Assert.False(none.IsValid);
            Assert.Equal("No licence key entered. Run QuickWakeLicense to enter one.", none.Describe());

            Licensing.Install("QW-1234-5678");
            Assert.Equal("This licence key is not recognised. Check it was copied in full.", Licensing.Query().Describe());
            Assert.False(Licensing.IsLicensed());
        }
        finally { Licensing.Install(""); }
    }

    [Fact]
    public void A_bad_speed_range_and_a_mass_the_hull_cannot_float_are_refused()
    {
        // Stepping 0.1 three times gives a little over 0.3 in floating point; the end speed must
        // still be included.
        var speeds = Speeds.Range(0.1, 0.3, 0.1);                   // the last speed is kept despite rounding
        Assert.Equal(3, speeds.Count);
        Assert.Equal(0.3, speeds[^1], 1e-12);
        // Refused: a zero start speed, an end below the start, a zero step, and a range of about a
        // thousand speeds.
        Assert.Throws<ArgumentException>(() => Speeds.Range(0, 1, 0.1));
        Assert.Throws<ArgumentException>(() => Speeds.Range(2, 1, 0.1));
        Assert.Throws<ArgumentException>(() => Speeds.Range(1, 2, 0));
        Assert.Throws<ArgumentException>(() => Speeds.Range(0.1, 100, 0.1));

        var (xyz, tri) = Wigley.Mesh();
        using var hull = Hull.Create(xyz, tri, Wigley.Water);
        var e = Assert.Throws<QuickWakeException>(() => hull.FloatToMass(50));   // 42 kg fills it to the deck
        Assert.NotEmpty(e.Message);
    }
}
