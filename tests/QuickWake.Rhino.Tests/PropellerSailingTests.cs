/*
 * Exercises the panel's Propeller and Sailing pages after a sweep by setting their named controls,
 * clicking their buttons and reading back labels, table cells, plot points and exported CSV lines.
 * Swept loads the default hull at 20 kg, optionally with a specified CG height, and sweeps 0.6,
 * 1.0 and 1.4 m/s. Click asserts that a button is enabled, presses it and waits until neither page
 * is busy. Cells flattens a table into a cell list that After and N index into. The sailing tests
 * share one lazily built Session whose polar is computed once, with every status change recorded
 * while it runs.
 */
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;
using QuickWake.Core;
using QuickWake.Rhino.UI;
using Xunit;

namespace QuickWake.Rhino.Tests;

/// <summary>The panel's Propeller and Sailing pages, fed by a sweep begun behind the licence check.</summary>
public class PropellerSailingTests
{
    // The Wigley hull at 20 kg swept at three speeds; a low CG (m above the keel) makes it stiff enough to sail.
    private static Session Swept(Session s, double cgZ = double.NaN)
    {
        s.UseHull();
        Priv.Get<NumericStepper>(s.Panel, "_mass").Value = 20;
        // The default NaN means "leave the CG mode alone". Only a finite height switches to a
        // specified CG.
        if (double.IsFinite(cgZ))
        {
            // CG mode index 1 is the specified CG, without which the typed height would not be
            // used.
            Priv.Get<RadioButtonList>(s.Panel, "_cgMode").SelectedIndex = 1;
            Priv.Get<NumericStepper>(s.Panel, "_cgZ").Value = cgZ;
        }
        s.Settle();
        s.Sweep(0.6, 1.0, 1.4);
        return s;
    }

    /// <summary>
    /// Reads a control of the given type by its member name on a page, such as "_rpm" on the
    /// propeller page.
    /// </summary>
    private static T Box<T>(object section, string name) where T : Control => Priv.Get<T>(section, name);

    private static void Click(Session s, Control page, string button)
    {
        // Passing the button text as the message makes a failure name the disabled button.
        Assert.True(Ui.Find<Button>(page, b => b.Text == button).Enabled, button);
        Ui.Click(page, button);
        // Both pages are polled, so one helper serves design, check and polar clicks alike. The
        // second argument caps the wait.
        s.PumpUntil(() => !s.Panel.Propeller.IsBusy && !s.Panel.Sailing.IsRunning, 600);
    }

    /// <summary>
    /// Each line of the host's texts is one cell, so a 7-column table reads as 7 headers followed
    /// by rows of 7.
    /// </summary>
    private static string[] Cells(Control host) => Ui.Texts(host).Split('\n');

    /// <summary>
    /// Only the leading token is parsed, so "0.082 m" gives 0.082 and units or trailing words are
    /// ignored.
    /// </summary>
    private static double N(string text) => double.Parse(text.Split(' ')[0], CultureInfo.InvariantCulture);

    // The number in a table's cell after the key's, for the first wind speed.
    private static double After(string[] cells, string key) => N(cells[Array.IndexOf(cells, key) + 1]);

    // The results plot's points (X speed in the unit shown, Y the quantity, Flagged).
    private static List<(double X, double Y, bool Flagged)> Plotted(Session s) =>
        Priv.Get<System.Collections.IEnumerable>(Priv.Get<object>(s.Panel, "_plot"), "Points").Cast<object>()
            .Select(p => (Priv.Get<double>(p, "X"), Priv.Get<double>(p, "Y"), Priv.Get<bool>(p, "Flagged"))).ToList();

    [Fact]
    public void Design_tables_every_blade_count_recommends_the_least_power_and_goes_stale_on_a_change()
    {
        var s = Swept(new Session());
        var prop = s.Panel.Propeller;
        // The defaults drafted from the hull: one screw, Keller's K 0.2, the shaft 0.6 of the draft deep.
        Assert.Equal(0.2, Box<NumericStepper>(prop, "_keller").Value);
        Assert.InRange(Box<NumericStepper>(prop, "_hub").Value, 0.05, 0.08);
        Assert.StartsWith("▾ Inputs · 2000 rpm · 1 propeller · w, t estimated", Ui.Texts(prop.Content));

        s.Panel.SelectSpeed(1.0);
        Click(s, prop.Content, "Design for the selected speed");
        // At 1.0 m/s, 1.0 × 1.94384 gives 1.94 kn in the table heading.
        Assert.Contains("B-series designs for 1.94 kn, at 2000 rpm, D ≤ 0.082 m:", Ui.Texts(prop.Content));
        var cells = Cells(Box<Panel>(prop, "_tableHost"));
        Assert.Equal(["Z", "D (m)", "P/D", "A_E/A_0", "rpm", "η_0", "P_D (kW)"], cells[..7]);
        // Skipping the 7 headers and chunking by 7 gives one array per blade count.
        var rows = cells[7..].Chunk(7).ToList();
        Assert.Equal(["3", "4", "5"], rows.Select(r => r[0]));
        foreach (var r in rows)
        {
            Assert.InRange(N(r[1]), 0.01, 0.082);                // within the diameter limit
            Assert.Equal("2000", r[4]);
            Assert.InRange(N(r[5]), 0.3, 0.8);
        }
        // More blades, more blade area: the least power is the three-bladed one, and it is recommended.
        Assert.True(N(rows[0][6]) < N(rows[2][6]));
        Assert.StartsWith("B3-35: D ", Ui.Find<Label>(prop.Content, l => l.Text.StartsWith("B3-")).Text);
        Assert.Contains("⚠ Blade Reynolds number below 2·10⁶", Box<Label>(prop, "_notes").Text);

        // Any input change clears the table and the recommendation, so stale results are never
        // shown.
        Box<NumericStepper>(prop, "_rpm").Value = 1500;
        Assert.Equal("Settings changed: design or check again.", Box<Label>(prop, "_status").Text);
        Assert.Null(Box<Panel>(prop, "_tableHost").Content);
        Assert.Null(prop.Recommended);
    }

    [Fact]
    public void A_given_propeller_checked_over_the_sweep_is_plotted_and_exported()
    {
        var s = Swept(new Session());
        var prop = s.Panel.Propeller;
        Box<DropDown>(prop, "_problem").SelectedIndex = 2;     // "Given propeller: check it"
        Box<NumericStepper>(prop, "_gD").Value = 0.07;
        Box<NumericStepper>(prop, "_gPd").Value = 0.8;
        Click(s, prop.Content, "Check over the sweep");

        // All three swept speeds produced a valid operating point for the given B4-55.
        Assert.StartsWith("B4-55, D 0.070 m, P/D 0.800: 3 of 3 speeds,", Box<Label>(prop, "_checkSummary").Text);
        // The plot switches to the brake power, which rises with speed; the rpm does too.
        Assert.Equal(8, s.Panel.PlotQuantity);
        var power = Plotted(s);
        Assert.Equal(3, power.Count);
        // Power is positive and rises strictly from 0.6 to 1.0 to 1.4 m/s.
        Assert.True(power[0].Y > 0 && power[0].Y < power[1].Y && power[1].Y < power[2].Y);
        Assert.DoesNotContain(power, p => p.Flagged);
        s.Panel.PlotQuantity = 7;
        var rpm = Plotted(s);
        Assert.True(rpm[0].Y < rpm[1].Y && rpm[1].Y < rpm[2].Y);
        s.Panel.SelectSpeed(1.4);
        // At 1.4 m/s, 1.4 × 1.94384 gives 2.72 kn. The rpm shown must equal the third plotted rpm
        // rounded to a whole number.
        Assert.StartsWith("At 2.72 kn: " + rpm[2].Y.ToString("F0", CultureInfo.InvariantCulture) + " rpm", Box<Label>(prop, "_checkAt").Text);

        // A unique temporary name stops runs from reading each other's files.
        string path = Path.Combine(Path.GetTempPath(), "qw-" + Guid.NewGuid().ToString("N") + ".csv");
        // Every file dialog is answered with this path, so the export writes there without user
        // input.
        FileDialog.Answer = _ => path;
        Priv.Get<Button>(s.Panel, "_export").PerformClick();
        var lines = File.ReadAllLines(path);
        Assert.Contains(lines, l => l.StartsWith("# propeller settings: Wageningen B-series; 1 propellers"));
        // There is one check line per swept speed, three in all, each repeating the given
        // geometry.
        Assert.Equal(3, lines.Count(l => l.StartsWith("# propeller check: V ") && l.Contains("Z 4, D 0.07 m, P/D 0.8, EAR 0.55, rpm ")));
    }

    [Fact]
    public void A_virtual_disk_is_placed_for_the_hull_its_t_is_broken_down_and_its_inflow_wake_plotted()
    {
        var s = Swept(new Session());
        var prop = s.Panel.Propeller;
        Box<DropDown>(prop, "_problem").SelectedIndex = 1;     // "Diameter limit: find the rpm", D ≤ 0.082 m
        Box<DropDown>(prop, "_factors").SelectedIndex = 2;     // t from a virtual disk
        // The generic place of a displacement hull: 0.2 D aft of the stern, 0.55 D above the keel.
        Assert.Equal(0.016, Box<NumericStepper>(prop, "_diskX").Value, 3);
        Assert.Equal(-0.045, Box<NumericStepper>(prop, "_diskZ").Value, 3);
        s.Panel.SelectSpeed(1.0);
        Click(s, prop.Content, "Design for the selected speed");
        // The Wigley's stern is a knife edge: no 82 mm propeller clears it there.
        Assert.Contains("Z3: no design, does not fit at the disk position.", Ui.Texts(prop.Content));
        Assert.StartsWith("⚠ No B-series propeller in the range fits.", Box<Label>(prop, "_notes").Text);

        // Automatic placement is turned off first, or the typed X and Z would be replaced by the
        // generic place.
        Box<CheckBox>(prop, "_diskAuto").Checked = false;
        Box<NumericStepper>(prop, "_diskX").Value = 0.1;
        Box<NumericStepper>(prop, "_diskZ").Value = -0.06;
        Click(s, prop.Content, "Design for the selected speed");
        var rec = prop.Recommended!;
        // The recommended diameter sits exactly at the 0.082 m limit, which the notes confirm.
        Assert.Equal(0.082, rec.DiameterM, 6);
        Assert.Contains("At the diameter limit", Box<Label>(prop, "_notes").Text);
        string tip = Ui.Find<Label>(prop.Content, l => l.Text == "w / t / η_R").ToolTip!;
        var d = rec.Disk!;
        // The tooltip splits t into its disk part, printed to 4 decimals, and a zero shaft-angle
        // part.
        Assert.Contains($"t = {d.TX.ToString("F4", CultureInfo.InvariantCulture)} (disk) + 0.0000 (shaft angle: 1 - cos).", tip);
        Assert.Contains("Disk centre 0.057 m deep", tip);
        Assert.InRange(d.TX, 0.001, 0.2);                      // a few per cent, less than the Holtrop t

        Click(s, prop.Content, "Check over the sweep");
        s.Panel.PlotQuantity = 5;                              // the nominal potential wake w_n at the disk
        Assert.All(Plotted(s), p => Assert.InRange(p.Y, 0.001, 0.2));
    }

    [Fact]
    public void Configured_settings_are_stored_on_the_hull_and_read_back_when_it_is_chosen_again()
    {
        // A second hull lets the test show that settings stay with the hull they were made on.
        var s = new Session(("hull", Models.Wigley()), ("other", Models.Wigley(1.0)));
        s.UseHull();
        var prop = s.Panel.Propeller;
        prop.Configure(PropellerProblem.Given,
            new PropulsionSettings { Propellers = 1, EstimateFactors = false, W = 0.12, T = 0.09, EtaR = 1.0, AddedResistance = 0.1 },
            given: new PropellerGeometry(5, 0.065, 0.9, 0.6));
        string header = "▾ Inputs · given B5, D 0.065 m · 1 propeller · w, t given";
        Assert.StartsWith(header, Ui.Texts(prop.Content));
        // The settings are written to the hull's user string asynchronously, so the test waits
        // until "problem=2" appears.
        s.PumpUntil(() => s.Object("hull").Attributes.GetUserString("QuickWake.Propeller")?.Contains("problem=2") == true, 5);

        // The other hull has no stored settings, so its page shows the defaults.
        s.UseHull("other");
        Assert.StartsWith("▾ Inputs · 1000 rpm · 1 propeller · w, t estimated", Ui.Texts(prop.Content));
        s.UseHull("hull");
        Assert.StartsWith(header, Ui.Texts(prop.Content));

        Swept(s);
        s.Panel.SelectSpeed(1.0);
        Click(s, prop.Content, "Check over the sweep");
        // The check uses the given w, t and η_R rather than estimated ones.
        Assert.Contains("(w 0.120, t 0.090, η_R 1.000,", Box<Label>(prop, "_checkAt").Text);
    }

    [Fact]
    public void Propeller_inputs_that_cannot_work_are_refused_or_flagged()
    {
        var s = Swept(new Session());
        var prop = s.Panel.Propeller;
        s.Panel.SelectSpeed(1.0);
        Box<DropDown>(prop, "_problem").SelectedIndex = 1;
        // A zero diameter limit is refused with a status message before any design runs.
        Box<NumericStepper>(prop, "_dMax").Value = 0;
        Click(s, prop.Content, "Design for the selected speed");
        Assert.Equal("Enter the largest diameter the aperture takes.", Box<Label>(prop, "_status").Text);

        Box<DropDown>(prop, "_problem").SelectedIndex = 2;
        Box<NumericStepper>(prop, "_gEar").Value = 0.35;       // below the 4-bladed series
        Click(s, prop.Content, "Check over the sweep");
        // A blade area ratio of 0.35 is rejected because 4 blades accept only 0.40 to 1.00.
        Assert.Equal("A_E/A_0 must be 0.40-1.00 for 4 blades.", Box<Label>(prop, "_checkSummary").Text);

        // A tiny propeller: Keller asks for more blade area at the top speed only.
        Box<NumericStepper>(prop, "_gEar").Value = 0.4;
        Box<NumericStepper>(prop, "_gD").Value = 0.02;
        Box<NumericStepper>(prop, "_gPd").Value = 0.9;
        Click(s, prop.Content, "Check over the sweep");
        Assert.Contains("⚠ 1 below Keller's blade area", Box<Label>(prop, "_checkSummary").Text);
        // Only the 1.4 m/s point is flagged, since the tiny disc needs more blade area only at the
        // top speed.
        Assert.Equal([false, false, true], Plotted(s).Select(p => p.Flagged));
    }

    /// <summary>
    /// Holds each distinct sailing status in order, so the progress messages can be checked after
    /// the run.
    /// </summary>
    private static readonly List<string> s_sailStatus = [];
    /// <summary>
    /// Lazy builds the costly polar once, and both sailing tests read the same session.
    /// </summary>
    private static readonly Lazy<Session> s_sailed = new(() =>
    {
        var s = Swept(new Session(), cgZ: 0.02);
        var sail = s.Panel.Sailing;
        // The wind-speed box is found by its default text starting "6 8" and is set to a single 10
        // kn speed.
        Ui.Find<TextBox>(sail.Content, t => t.Text.StartsWith("6 8")).Text = "10";
        Ui.Click(sail.Content, "Compute polar");
        s.PumpUntil(() =>
        {
            // A status is added only when it differs from the last one, so repeated polls do not
            // duplicate entries.
            if (s_sailStatus.LastOrDefault() != sail.Status) s_sailStatus.Add(sail.Status);
            return !sail.IsRunning;
        }, 600);
        return s;
    });

    [Fact]
    public void The_polar_is_built_with_progress_shown_and_tabled_plotted_and_noted()
    {
        var sail = s_sailed.Value.Panel.Sailing;
        Assert.Contains("Hull solves: 55 of 55...", s_sailStatus);
        // The final status gives both timings, with the hull table in whole seconds and the polar
        // to one decimal.
        Assert.Matches(@"^Hull table \d+ s; polar \d+\.\d s\.$", s_sailStatus[^1]);

        var cells = Cells(Box<Panel>(sail, "_tableHost"));
        double Row(string key) => After(cells, key);
        // The cell after the first header is the 10 kn column, the only wind speed asked for.
        Assert.Equal("10", cells[1]);
        Assert.InRange(Row("Beat angle"), 30, 60);
        Assert.InRange(Row("Gybe angle"), 120, 180);
        // A displacement boat sails slower than the wind, and faster across it than its VMG upwind.
        foreach (var key in new[] { "Beat VMG", "52 deg", "90 deg", "135 deg", "Run VMG" })
            Assert.InRange(Row(key), 0.5, 10);
        // The 90° speed must beat the upwind VMG.
        Assert.True(Row("90 deg") > Row("Beat VMG"));
        Assert.EndsWith(" s", cells[Array.IndexOf(cells, "135 deg") + 1]);   // under the spinnaker

        var view = Ui.All(sail.Content).OfType<Drawable>().Single();
        var drawn = new List<(string Kind, Color Color, PointF[] Points, string? Text)>();
        view.Paint += (_, e) => drawn = [.. e.Graphics.Drawn];
        // Giving the view a width and then invalidating it forces a paint, which fills the drawn
        // list.
        view.Width = 600;
        view.Invalidate();
        Assert.True(view.Visible);
        Assert.Contains(drawn, d => d.Text == "10 kn TWS");
        // The polar path has one point for each angle that has a best set at the first wind speed.
        Assert.Contains(drawn, d => d.Kind == "Path" && d.Points.Length == sail.Polar!.Rows[0].Cells.Count(c => c.Best is not null));
        Assert.Equal(2, drawn.Count(d => d.Kind == "Ellipse"));   // the best VMG up and down wind

        string notes = Box<Label>(sail, "_notes").Text;
        Assert.StartsWith("• Hull resistance: QuickWake's solver, heeled", notes);
        Assert.Contains("• Outside the DSYHS resistance range (Lwl/Bwl 10.0", notes);
        Assert.Contains("• Righting moment from the GZ curve (GM 0.08 m", notes);
    }

    [Fact]
    public void The_polar_is_exported_to_the_chosen_file_and_the_sail_settings_are_stored_on_the_hull()
    {
        var sail = s_sailed.Value.Panel.Sailing;
        string path = Path.Combine(Path.GetTempPath(), "qw-" + Guid.NewGuid().ToString("N") + ".csv");
        // Only a save dialog gets the path, and any other dialog gets null.
        FileDialog.Answer = d => d is SaveFileDialog ? path : null;
        Ui.Click(sail.Content, "Export CSV...");
        Assert.Equal("Exported " + path, sail.Status);
        var lines = File.ReadAllLines(path);
        Assert.Contains("# input tws=10", lines);
        int head = Array.IndexOf(lines, "tws_kn,twa_deg,kind,set,best,speed_kn,vmg_kn,heel_deg,leeway_deg,flat,reef,awa_deg,aws_kn,drive_N,hull_N,fins_N,induced_N,side_force_N,flags");
        // The rows after the header are split by comma: column 2 is the kind, 4 marks the best set
        // and 6 is vmg_kn.
        var rows = lines[(head + 1)..].Select(l => l.Split(',')).ToList();
        Assert.Equal(32, rows.Count(r => r[2] == "angle" && r[4] == "1"));   // one best set at every angle
        var beat = rows.Single(r => r[2] == "beat_vmg");
        // The CSV beat VMG matches the table's value to 2 decimals.
        Assert.Equal(After(Cells(Box<Panel>(sail, "_tableHost")), "Beat VMG"), N(beat[6]), 2);
        // Run VMG is negative.
        Assert.True(N(rows.Single(r => r[2] == "run_vmg")[6]) < 0);

        var s = new Session(("hull", Models.Wigley()), ("other", Models.Wigley(1.0)));
        s.UseHull();
        var fresh = s.Panel.Sailing;
        Ui.Find<TextBox>(fresh.Content, t => t.Text.StartsWith("6 8")).Text = "9 11";
        Box<DropDown>(fresh, "_source").SelectedIndex = 1;
        // The sailing settings reach the hull's user string asynchronously, so the test waits for
        // "tws=9 11" there.
        s.PumpUntil(() => s.Object("hull").Attributes.GetUserString("QuickWake.Sailing")?.Contains("tws=9 11") == true, 5);
        s.UseHull("other");
        // Changing the source while "other" is chosen must not affect what is stored on "hull".
        Box<DropDown>(fresh, "_source").SelectedIndex = 0;
        s.UseHull("hull");
        // Choosing "hull" again reads back its stored source index 1.
        Assert.Equal(1, Box<DropDown>(fresh, "_source").SelectedIndex);
        Assert.Contains("rsource=1", fresh.Serialise());
    }

    [Fact]
    public void The_polar_is_refused_with_the_reason_for_a_planing_hull_a_catamaran_bad_inputs_or_a_hull_outside_DSYHS()
    {
        var planing = new Session(("hull", Models.Planing()));
        planing.UseHull();
        Priv.Get<DropDown>(planing.Panel, "_form").SelectedIndex = 1;   // "Planing"
        Priv.Get<NumericStepper>(planing.Panel, "_mass").Value = 30;
        planing.Settle();
        planing.Sweep(2.0, 3.0);
        // The refusal comes as soon as the sweep finishes, so the button is already disabled.
        Assert.Equal("The sail VPP needs a displacement hull; this one is planing.", planing.Panel.Sailing.Status);
        Assert.False(Ui.Find<Button>(planing.Panel.Sailing.Content, b => b.Text == "Compute polar").Enabled);

        var s = new Session();
        s.UseHull();
        // Configuration index 1 with a 0.8 spacing makes a catamaran, and Swept keeps that
        // configuration.
        Priv.Get<DropDown>(s.Panel, "_config").SelectedIndex = 1;
        Priv.Get<NumericStepper>(s.Panel, "_spacing").Value = 0.8;
        var sail = Swept(s).Panel.Sailing;
        Assert.Equal("The sail VPP is for monohulls.", sail.Status);

        // Going back to a monohull and sweeping again enables the polar for the input checks.
        Priv.Get<DropDown>(s.Panel, "_config").SelectedIndex = 0;
        Swept(s);
        // A speed of 70 kn is outside the accepted 0 to 60 kn range.
        Ui.Find<TextBox>(sail.Content, t => t.Text.StartsWith("6 8")).Text = "70";
        Click(s, sail.Content, "Compute polar");
        Assert.Equal("Check the inputs: give the wind speeds in knots (0-60), separated by spaces.", sail.Status);
        Ui.Find<TextBox>(sail.Content, t => t.Text == "70").Text = "10";
        // With source index 1 the polar fails the DSYHS range check, and the message points back
        // to QuickWake's resistance.
        Box<DropDown>(sail, "_source").SelectedIndex = 1;
        Click(s, sail.Content, "Compute polar");
        Assert.StartsWith("The polar failed: the hull is outside the DSYHS range (Lwl/Bwl", sail.Status);
        Assert.EndsWith("; use QuickWake's resistance", sail.Status);
    }

    [Fact]
    public void Without_a_licence_the_sweep_is_refused_and_neither_page_has_a_hull()
    {
        var s = new Session();
        s.UseHull();
        Priv.Get<NumericStepper>(s.Panel, "_mass").Value = 20;
        s.Settle();
        // Without a licence the sweep is refused, so neither page gets a swept hull and both stay
        // disabled.
        Ui.Click(s.Panel, "Run sweep");
        Assert.Equal("A licence key is needed to run a sweep.", Priv.Get<Label>(s.Panel, "_sweepStatus").Text);
        Assert.False(Ui.Find<Button>(s.Panel.Propeller.Content, b => b.Text == "Design for the selected speed").Enabled);
        Assert.False(Ui.Find<Button>(s.Panel.Sailing.Content, b => b.Text == "Compute polar").Enabled);
        Assert.Equal("Run a sweep first: the VPP uses the swept hull, its loading and its water.", s.Panel.Sailing.Status);
    }
}
