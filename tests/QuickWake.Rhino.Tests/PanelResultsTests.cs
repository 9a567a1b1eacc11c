/*
 * Tests the panel through its own controls and private members in the example host. Swept builds
 * the common start: a fresh Session, 20 kg typed into the mass box, the hull bound with Use
 * selected object, and Session.Sweep solving the given speeds without a licence. Tests then read
 * labels, grid rows, plot series and the hull's user strings through Priv. Modal and file dialogs
 * are answered by handlers that are set before the click that opens them. Document edits reach the
 * panel only once the host pumps.
 */
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;
using QuickWake.Core;
using Rhino;
using Xunit;

namespace QuickWake.Rhino.Tests;

/// <summary>The panel's setup and results jobs, driven from its controls in the example host.</summary>
public class PanelResultsTests
{
    /// <summary>
    /// Priv.Get reads the named field or property, walking up base types, and throws
    /// MissingMemberException if it finds neither. These helpers read a numeric box or the text of
    /// a text control, and parse numbers with the invariant culture.
    /// </summary>
    private static NumericStepper Box(Session s, string field) => Priv.Get<NumericStepper>(s.Panel, field);
    private static string Text(Session s, string field) => Priv.Get<TextControl>(s.Panel, field).Text;
    private static double Num(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>The plot's points as (X, Y, Flagged); <paramref name="series"/> is "Points" or "Measured".</summary>
    private static List<(double X, double Y, bool Flagged)> Plot(Session s, string series = "Points") =>
        Priv.Get<System.Collections.IEnumerable>(Priv.Get<Drawable>(s.Panel, "_plot"), series).Cast<object>()
            .Select(p => (Priv.Get<double>(p, "X"), Priv.Get<double>(p, "Y"), Priv.Get<bool>(p, "Flagged"))).ToList();

    /// <summary>
    /// Finds the two-item radio list whose second item is 'Plot' and selects that item, which
    /// switches the results view to the plot.
    /// </summary>
    private static void ShowPlot(Session s) => Ui.Find<RadioButtonList>(s.Panel, r => r.Items.Count == 2 && r.Items[1].Text == "Plot").SelectedIndex = 1;

    /// <summary>
    /// The mass is set before UseHull so that the hull check it triggers can prepare the hull.
    /// Sweep then relies on the bound hull's name and id.
    /// </summary>
    private static Session Swept(params double[] speeds)
    {
        var s = new Session();
        Box(s, "_mass").Value = 20;
        s.UseHull();
        s.Sweep(speeds);
        return s;
    }

    [Fact]
    public void Use_selected_object_binds_the_hull_reads_back_its_stored_settings_and_Highlight_selects_it()
    {
        // The second hull has the same shape, moved 1 m along y, and is named 'other'.
        var s = new Session(("hull", Models.Wigley()), ("other", Models.Wigley(1.0)));
        // Nothing is selected yet, so the click only asks for a selection.
        Ui.Click(s.Panel, "Use selected object");
        Assert.StartsWith("Select the hull", Text(s, "_hullLabel"));

        s.UseHull("hull");
        Assert.StartsWith("hull: ", Text(s, "_hullLabel"));
        Assert.Equal("hull · no results yet", Text(s, "_headerHull"));
        s.Panel.SetMeasured("1, 2\n2, 6", SpeedUnit.MetresPerSecond, 1, "tank");
        s.Panel.SetDownflooding([new global::Rhino.Geometry.Point3d(0.5, 0.1, 0.18)]);
        s.Panel.SetCriteria(CriteriaSet.ImoGeneral);
        var rpm = Priv.Get<NumericStepper>(s.Panel.Propeller, "_rpm");
        rpm.Value = 2400;
        // The propeller setting reaches the hull on a later turn of the UI queue, so the test
        // pumps until the user string holds rpm=2400.
        s.PumpUntil(() => s.Object("hull").Attributes.GetUserString("QuickWake.Propeller")?.Contains("rpm=2400") == true);

        // The 'other' hull has no stored settings, so binding it shows no measured data, no
        // openings, the first criteria entry and 1000 rpm.
        s.UseHull("other");
        Assert.Equal(0, s.Panel.MeasuredCount);
        Assert.StartsWith("No openings", Text(s, "_floodLabel"));
        Assert.Equal(0, Priv.Get<DropDown>(s.Panel, "_criteria").SelectedIndex);
        Assert.Equal(1000, rpm.Value);

        // Binding 'hull' again reads its stored settings back from its user strings.
        s.UseHull("hull");
        Assert.Equal(2, s.Panel.MeasuredCount);
        Assert.StartsWith("1 opening", Text(s, "_floodLabel"));
        Assert.Equal(2400, rpm.Value);
        var criteria = Priv.Get<DropDown>(s.Panel, "_criteria");
        Assert.Equal(StabilityCriteria.Title(CriteriaSet.ImoGeneral), criteria.Items[criteria.SelectedIndex].Text);

        // With the selection cleared first, Highlight leaves exactly the bound hull selected.
        s.Doc.Objects.UnselectAll();
        Ui.Click(s.Panel, "Highlight");
        Assert.Equal("hull", Assert.Single(s.Doc.Objects.GetSelectedObjects(false, false)).Attributes.Name);
    }

    [Fact]
    public void Each_setup_change_checks_the_hull_again_and_no_mass_says_why()
    {
        var s = new Session();
        s.UseHull();
        // With no mass, the hull check reports why it cannot prepare the hull.
        Assert.Equal("Not prepared: set the full-hull mass, or give a waterline instead.", Text(s, "_hullReport"));

        Box(s, "_mass").Value = 20;
        // Each setup edit starts a new hull check; Settle waits for that check and for any edit
        // timers.
        s.Settle();
        Assert.Contains("displacement 0.020018 m3, mass 20.00 kg", Text(s, "_hullReport"));   // 20 kg / 999.1 kg/m3

        // At 1025 kg/m3 the same 20 kg displaces 20 / 1025 = 0.019512 m3.
        Box(s, "_density").Value = 1025;
        s.Settle();
        Assert.Contains("displacement 0.019512 m3, mass 20.00 kg", Text(s, "_hullReport"));
        Assert.StartsWith("▸ Hull report · Lwl", Ui.All(s.Panel).OfType<LinkButton>().First(l => l.Text.Contains("Hull report")).Text);
    }

    [Fact]
    public void Run_sweep_stops_at_the_licence_check_and_a_bad_speed_range_says_why()
    {
        var s = new Session();
        // Before a hull is bound, Run sweep only writes the reason into the status.
        Ui.Click(s.Panel, "Run sweep");
        Assert.Equal("Choose the hull first: select it, then 'Use selected object'.", Text(s, "_sweepStatus"));
        Box(s, "_mass").Value = 20;
        s.UseHull();
        var titles = new List<string>();
        Session.OnDialog(d => titles.Add(d.Title));
        Ui.Click(s.Panel, "Run sweep");
        // Exactly one dialog opened, the licence one, and no row was added.
        Assert.Equal(["QuickWake licence"], titles);
        Assert.Equal("A licence key is needed to run a sweep.", Text(s, "_sweepStatus"));
        Assert.Empty(Priv.Get<System.Collections.IList>(s.Panel, "_rows"));

        Priv.Get<DropDown>(s.Panel, "_unit").SelectedIndex = 1;        // knots to m/s: the boxes follow
        Assert.Equal((0.51, 4.12), (Box(s, "_vFrom").Value, Box(s, "_vTo").Value));
        // A 'to' of 0.5 is below the 'from' of 0.51, so the range is refused and Run is disabled.
        Box(s, "_vTo").Value = 0.5;
        Assert.Equal("need 0 < from <= to and step > 0", Text(s, "_speedCount"));
        Assert.False(Priv.Get<Button>(s.Panel, "_run").Enabled);
    }

    [Fact]
    public void A_sweep_fills_the_grid_by_speed_keeps_a_failure_as_a_row_and_reports_progress()
    {
        // The speeds come out of order, and -0.5 fails. The grid orders rows by speed, so the
        // failed row comes first.
        var s = Swept(2.0, -0.5, 1.0, 1.5);
        var rows = Priv.Get<System.Collections.IList>(s.Panel, "_rows").Cast<object>().ToList();
        Assert.Equal(4, rows.Count);
        Assert.Equal("failed", Priv.Get<string>(rows[0], "Rt"));
        var rt = rows.Skip(1).Select(r => Num(Priv.Get<string>(r, "Rt"))).ToList();
        Assert.True(rt[0] > 0 && rt[0] < rt[1] && rt[1] < rt[2]);   // resistance rises with speed
        // Progress counts failures as well as solved speeds, giving 4 of 4.
        Assert.Equal(4, Priv.Get<ProgressBar>(s.Panel, "_progress").Value);
        Assert.StartsWith("Done · 3 of 4 solved · 1 failed", Text(s, "_sweepStatus"));
        Assert.Equal("hull · monohull · 3 of 4 speeds", Text(s, "_headerHull"));

        // Selecting the failed row shows its failure in the title and the details.
        Priv.Get<GridView>(s.Panel, "_grid").SelectedRow = 0;
        Assert.EndsWith(": failed", Text(s, "_selectedTitle"));
        Assert.Contains("speed", Text(s, "_details"));
    }

    [Fact]
    public void Cancel_stops_the_sweep_in_flight()
    {
        // Sweep leaves no token source, so the test sets up what Run would: a source in _cts and
        // the Cancel button enabled.
        var s = Swept(1.0);
        var cts = new CancellationTokenSource();
        Priv.Set(s.Panel, "_cts", cts);                      // as Run starts a sweep
        Priv.Get<Button>(s.Panel, "_cancel").Enabled = true;
        Ui.Click(s.Panel, "Cancel");
        // The click requests cancellation and disables the button straight away, and the status
        // reads 'Cancelling'.
        Assert.True(cts.IsCancellationRequested);
        Assert.False(Priv.Get<Button>(s.Panel, "_cancel").Enabled);
        Assert.StartsWith("Cancelling", Text(s, "_sweepStatus"));
    }

    [Fact]
    public void A_heel_set_in_the_setup_solves_the_heeled_case()
    {
        var s = new Session();
        Box(s, "_mass").Value = 20;
        // The heel is set before UseHull so the prepared setup carries it; Sweep then solves
        // through setup.Heel.
        Box(s, "_heel").Value = 10;
        s.UseHull();
        s.Sweep(1.0, 1.5);
        // Row 1 is 1.5 m/s, the second speed in order.
        Priv.Get<GridView>(s.Panel, "_grid").SelectedRow = 1;
        Assert.Contains("heel 10 deg", Text(s, "_selectedTitle"));
        Assert.Contains("heel 10°", Text(s, "_headerHull"));
        Assert.Contains("10.0 deg to starboard", Ui.Texts(Priv.Get<Panel>(s.Panel, "_detailHost")));
    }

    [Fact]
    public void Results_show_their_columns_a_selected_speed_and_go_stale_when_an_input_changes()
    {
        var s = Swept(1.0, 1.5, 2.0);
        var columns = Priv.Get<GridView>(s.Panel, "_grid").Columns;
        // Four columns are visible by default and ten with 'All columns' checked.
        Assert.Equal(4, columns.Count(c => c.Visible));
        Ui.Find<CheckBox>(s.Panel, c => c.Text == "All columns").Checked = true;
        Assert.Equal(10, columns.Count(c => c.Visible));

        Priv.Get<GridView>(s.Panel, "_grid").SelectedRow = 1;
        // The title uses knots: 1.5 / 0.514444 is about 2.916, shown as 2.92.
        Assert.StartsWith("2.92 kn:", Text(s, "_selectedTitle"));     // 1.5 m/s
        var details = Ui.All(Priv.Get<Panel>(s.Panel, "_detailHost")).OfType<Label>().Select(l => l.Text).ToList();
        // N finds the label named by key, reads the label after it, and takes its leading number.
        // The indented keys are the parts of R_T.
        double N(string key) => Num(details[details.IndexOf(key) + 1].Split(' ')[0]);
        // The three parts add up to the total to two decimals.
        Assert.Equal(N("R_T"), N("   friction") + N("   wave") + N("   other"), 2);
        Assert.False(Priv.Get<Label>(s.Panel, "_staleBanner").Visible);

        // Changing the mass after a sweep shows the stale banner at once, without pumping.
        Box(s, "_mass").Value = 22;
        Assert.True(Priv.Get<Label>(s.Panel, "_staleBanner").Visible);
        Assert.Equal("⚠ Results stale: Inputs changed since this sweep. Run the sweep again.", Text(s, "_staleBanner"));
    }

    [Fact]
    public void The_power_unit_is_kept_in_the_settings_and_rewrites_the_power_column()
    {
        var s = Swept(1.0, 2.0);
        // The first item of PowerColumn is the header and the rest are the rows, so index 2 is the
        // second speed, 2.0 m/s.
        var kw = s.Panel.PowerColumn;
        Assert.Equal("P__E (kW)", kw[0]);
        Priv.Get<DropDown>(s.Panel, "_powerUnit").SelectedIndex = 1;
        var hp = s.Panel.PowerColumn;
        Assert.Equal("P__E (hp)", hp[0]);
        // The chosen power unit is stored in the plug-in settings as index 1.
        Assert.Equal(1, s.Host.PlugIn.Settings.GetInteger("PowerUnit", 0));
        // kW times 1000 gives watts, and dividing by Powers.Horsepower converts those watts to hp.
        Assert.Equal(Num(kw[2]) * 1000 / Powers.Horsepower, Num(hp[2]), 2);
        Assert.Equal("Effective power P_E (hp)", Priv.Get<DropDown>(s.Panel, "_plotQuantity").Items[1].Text);
        // A model opened in the same host opens its panel with the saved unit.
        s.Host.OpenModel(Models.File(("hull", Models.Wigley())));
        Assert.Equal(1, Priv.Get<DropDown>(s.Host.OpenPanel(), "_powerUnit").SelectedIndex);   // the next panel opens in hp
    }

    [Fact]
    public void The_plot_shows_the_chosen_quantity_and_a_click_selects_the_nearest_speed()
    {
        // The failed -0.5 m/s sorts first among the plot's points.
        var s = Swept(1.0, 1.5, -0.5, 2.0);
        var rt = Plot(s);
        Assert.Equal(4, rt.Count);
        Assert.True(double.IsNaN(rt[0].Y) && rt[0].Flagged);          // the failed speed: a gap
        Assert.True(rt[1].Y < rt[2].Y && rt[2].Y < rt[3].Y);
        // Quantity 2 plots trim. The solved points, ordered by speed, supply the Y values, and
        // IsDoubtful supplies the flags.
        s.Panel.PlotQuantity = 2;
        var results = Priv.Get<List<SpeedPoint>>(s.Panel, "_results").OrderBy(p => p.Speed).ToList();
        Assert.Equal(results.Select(p => p.TrimDeg), Plot(s).Skip(1).Select(p => p.Y));
        Assert.Equal(results.Select(p => p.IsDoubtful), Plot(s).Skip(1).Select(p => p.Flagged));

        // The click lands on the marker drawn for the second solved speed (1.5 m/s).
        var plot = Priv.Get<Drawable>(s.Panel, "_plot");
        PointF marker = default;
        // Only filled ellipses 12 px wide count as markers. The handler keeps the centre of the
        // second one during the repaint that Invalidate causes.
        plot.Paint += (_, e) => marker = e.Graphics.Drawn.Where(d => d.Kind == "FillEllipse" && d.Points[1].X - d.Points[0].X == 12)
            .Select(d => new PointF((d.Points[0].X + d.Points[1].X) / 2, (d.Points[0].Y + d.Points[1].Y) / 2)).ElementAt(1);
        plot.Invalidate();
        // Clicking there selects grid row 2: the failed row is 0, then 1.0 m/s, then 1.5 m/s.
        plot.RaiseMouseDown(new MouseEventArgs(marker));
        Assert.Equal(2, Priv.Get<GridView>(s.Panel, "_grid").SelectedRow);
        Assert.StartsWith("2.92 kn:", Text(s, "_selectedTitle"));
    }

    [Fact]
    public void Measured_data_from_the_dialog_is_stored_on_the_hull_overlaid_and_compared()
    {
        var s = Swept(1.0, 1.5, 2.0);
        ShowPlot(s);
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tank.csv");
        // The file has a header line and uses comma, semicolon and tab separators, with a decimal
        // comma in '2,5'. All three rows still parse.
        File.WriteAllText(file, "V, R_T\n1.0, 1.2\n1.5; 2,5\n2.0\t4");
        FileDialog.Answer = _ => file;
        Session.OnDialog(d =>
        {
            // Index 1 of the speed unit list is m/s, matching the speeds in the file.
            Ui.Find<DropDown>(d.Content, x => x.Items[1].Text == "m/s").SelectedIndex = 1;
            Ui.Click(d.Content, "Load file...");
            Ui.Click(d.Content, "Save");
        });
        Ui.Click(s.Panel, "Measured data...");

        Assert.Equal(3, s.Panel.MeasuredCount);
        // The data is stored on the hull as versioned text: a name line, then speed,resistance
        // rows.
        Assert.StartsWith("# QuickWake measured v1\n# name: tank\n1,1.2,", s.Object("hull").Attributes.GetUserString("QuickWake.Measured"));
        Assert.Equal([1.2, 2.5, 4.0], Plot(s, "Measured").Select(p => p.Y));
        Assert.StartsWith("Measured (tank), 3 of 3 speeds compared: QuickWake minus measured mean", s.Panel.MeasuredSummaryText);

        string shown = "";
        Session.OnDialog(d =>
        {
            // Switching the force list to kN rewrites the text. Resistance 1.2 becomes 0.0012, so
            // it is held in newtons, and 1 m/s shows as 1.94384.
            Ui.Find<DropDown>(d.Content, x => x.Items[1].Text == "kN").SelectedIndex = 1;
            shown = Ui.Find<TextArea>(d.Content, _ => true).Text;
        });
        Ui.Click(s.Panel, "Measured data...");
        Assert.EndsWith("\n1.94384, 0.0012\n2.91577, 0.0025\n3.88769, 0.004", shown.Replace("\r", ""));   // in the sweep's knots
    }

    [Fact]
    public void A_measured_line_that_does_not_parse_is_reported_and_nothing_is_stored()
    {
        var s = Swept(1.0, 2.0);
        ShowPlot(s);
        // SetMeasured returns the problems it finds, one per bad line, with lines numbered from 1.
        Assert.Equal(["line 2: 'abc' is not a number"], s.Panel.SetMeasured("1, 2\n2, abc", SpeedUnit.MetresPerSecond, 1, ""));

        string status = "";
        Session.OnDialog(d =>
        {
            Ui.Find<TextArea>(d.Content, _ => true).Text = "1, 2\n-1, 3";
            Ui.Click(d.Content, "Save");
            status = Ui.Texts(d.Content);
        });
        Ui.Click(s.Panel, "Measured data...");
        Assert.Contains("line 2: the speed must be above zero", status);
        Assert.Equal(0, s.Panel.MeasuredCount);
        Assert.Null(s.Object("hull").Attributes.GetUserString("QuickWake.Measured"));
    }

    [Fact]
    public void Export_CSV_writes_the_sweep_to_the_file_the_save_dialog_answers()
    {
        var s = Swept(1.0, 1.5, 2.0);
        // A fresh GUID in the file name keeps runs from clashing in the temp folder.
        string path = Path.Combine(Path.GetTempPath(), "quickwake-" + Guid.NewGuid().ToString("N") + ".csv");
        FileDialog.Answer = _ => path;
        Ui.Click(s.Panel, "Export CSV...");

        var lines = File.ReadAllLines(path);
        Assert.Contains("# hull: hull", lines);
        Assert.Contains("# loading: mass 20 kg", lines);
        var table = lines.SkipWhile(l => l.StartsWith('#')).ToList();
        // After the '#' header lines come the column header from ResultsCsv.Columns and one row
        // per speed, in speed order.
        Assert.Equal(string.Join(',', ResultsCsv.Columns), table[0]);
        Assert.Equal([1.0, 1.5, 2.0], table.Skip(1).Select(l => Num(l.Split(',')[0])));
        Assert.Equal("Exported 3 speeds to " + path + ".", Text(s, "_sweepStatus"));

        // This path treats the exported file as a folder, so it cannot be written and the status
        // reports the failure.
        FileDialog.Answer = _ => Path.Combine(path, "no such folder", "x.csv");
        Ui.Click(s.Panel, "Export CSV...");
        Assert.StartsWith("Export failed: ", Text(s, "_sweepStatus"));
    }

    [Fact]
    public void The_licence_dialog_shows_the_state_refuses_a_key_and_removes_it()
    {
        var s = new Session();
        Assert.Equal("⚠ No licence key: enter one to run sweeps.", Text(s, "_licenceBanner"));
        var seen = new List<string>();
        // The handler reads the state label, enters a key, saves, removes the key and closes the
        // dialog, recording the state and the settings after each step.
        Session.OnDialog(d =>
        {
            var state = Ui.Find<Label>(d.Content, l => l.Text.Contains("licence") || l.Text.Contains("key"));
            seen.Add(state.Text);
            Ui.Find<TextArea>(d.Content, _ => true).Text = "QW-1234-5678";
            Ui.Click(d.Content, "Save");
            seen.Add(state.Text);
            // The refused key is still saved in the settings.
            seen.Add(s.Host.PlugIn.Settings.GetString("LicenseKey", ""));
            Ui.Click(d.Content, "Remove key");
            seen.Add(state.Text);
            seen.Add(s.Host.PlugIn.Settings.GetString("LicenseKey", "x"));
            Ui.Click(d.Content, "Close");
        });
        Ui.Click(s.Panel, "Licence");
        Assert.Equal(["No licence key entered. Run QuickWakeLicense to enter one.",
            "This licence key is not recognised. Check it was copied in full.", "QW-1234-5678",
            "No licence key entered. Run QuickWakeLicense to enter one.", ""], seen);
        // The banner stays visible because no key remains.
        Assert.True(Priv.Get<LinkButton>(s.Panel, "_licenceBanner").Visible);
        Session.OnDialog(d => seen.Add(d.Title));
        // The banner is a link button, so clicking it by its own text opens the licence dialog.
        Ui.Click(s.Panel, Text(s, "_licenceBanner"));
        Assert.Equal("QuickWake licence", seen[^1]);

        Ui.Click(s.Panel, "Guide");
        Ui.Click(s.Panel, "Feedback");
        // OpenedUrls keeps the URLs in the order they were opened, so Guide's URL is second to
        // last and Feedback's is last.
        Assert.Equal("https://guide-site.example/guide/", Application.Instance.OpenedUrls[^2]);
        Assert.StartsWith("mailto:support@hullhelp.example", Application.Instance.OpenedUrls[^1]);
    }

    [Fact]
    public void Editing_the_hull_or_the_units_in_the_document_stales_the_results_and_closing_it_clears_them()
    {
        var s = Swept(1.0, 1.5);
        var hull = s.Object("hull");
        // Document events reach the panel only when the host pumps, so Banner pumps before it
        // reads.
        string Banner() { s.Host.Pump(); return Text(s, "_staleBanner"); }
        const string Changed = "⚠ Results stale: The hull was changed in the document since this sweep. Run the sweep again.";
        const string Units = "⚠ Results stale: The document's units changed since this sweep. Run the sweep again.";

        // Replacing the hull with its own geometry still counts as a change to the hull.
        s.Doc.Objects.Replace(hull.Id, hull.Geometry);
        Assert.Equal(Changed, Banner());
        s.Doc.ModelUnitSystem = UnitSystem.Millimeters;
        Assert.Equal(Units, Banner());
        // Deleting the hull counts as a hull change; Highlight then reports that the hull is gone.
        s.Doc.Objects.Delete(hull.Id, true);
        Assert.Equal(Changed, Banner());
        Ui.Click(s.Panel, "Highlight");
        Assert.Equal("The chosen hull is no longer in the document.", Text(s, "_hullLabel"));
        s.Doc.ModelUnitSystem = UnitSystem.Feet;
        Assert.Equal(Units, Banner());
        // Undelete brings the hull back, which is again a hull change. Across these steps the
        // banner follows the latest event.
        s.Doc.Objects.Undelete(hull.Id);
        Assert.Equal(Changed, Banner());
        s.Doc.ModelUnitSystem = UnitSystem.Millimeters;
        Assert.Equal(Units, Banner());

        // Selecting a row draws a preview in the views, seen as drawn items that are not objects.
        Priv.Get<GridView>(s.Panel, "_grid").SelectedRow = 0;
        s.Doc.Views.Redraw();
        Assert.Contains(s.Doc.Views.LastDrawn!.Drawn, d => d.Kind != "Object");
        // Disposing the document removes the preview and stops the panel watching it. A later
        // replace then leaves the units message in place.
        s.Doc.Dispose();
        s.Doc.Views.Redraw();
        Assert.All(s.Doc.Views.LastDrawn!.Drawn, d => Assert.Equal("Object", d.Kind));   // the preview is gone
        s.Doc.Objects.Replace(hull.Id, hull.Geometry);
        Assert.Equal(Units, Banner());                                  // and the closed document is no longer watched
    }
}
