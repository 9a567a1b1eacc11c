using System.Globalization;
using Eto.Drawing;
using Eto.Forms;
using QuickWake.Core;
using QuickWake.Rhino.Geometry;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace QuickWake.Rhino.Tests;

/// <summary>The panel's stability part: the GZ curves, the criteria, the downflooding points and the heeled view.</summary>
public class StabilityTests
{
    // The first object set up through the panel's public Configure (CG given) and swept behind the licence check.
    private static Session Swept(HullInput input, double[] speeds, params (string Name, string Obj)[] objects)
    {
        var s = new Session(objects);
        // This uses the first named object, or the session's own "hull" when none is given. Speeds
        // are in m/s, so they match the "at 5.00 m/s" texts.
        s.Panel.Configure(s.Object(objects.Length > 0 ? objects[0].Name : "hull").Id, input, 1, 2, 0.5, SpeedUnit.MetresPerSecond);
        s.Settle();
        s.Sweep(speeds);
        return s;
    }

    // The Wigley hull, 20 kg; with the planing form and the CG aft, the lift carries 81 % of it at 5 m/s.
    private static Session Wigley(bool planing = false, params (string Name, string Obj)[] objects) =>
        Swept(new HullInput
        {
            MassKg = 20, Form = planing ? HullForm.Planing : HullForm.Automatic, CentreOfGravity = new Point3d(planing ? -0.2 : 0, 0, 0.06),
        }, planing ? [1.0, 5.0] : [1.0], objects);

    private static Button GzRun(Session s) => Priv.Get<Button>(s.Panel, "_gzRun");
    private static string Summary(Session s) => Priv.Get<Label>(s.Panel, "_gzSummary").Text;

    // Clicks "Compute GZ curve" (or does what starts it) and returns the summary's texts once the curve is in.
    private static string Gz(Session s, Action? start = null)
    {
        (start ?? (() => Ui.Click(s.Panel, "Compute GZ curve")))();
        s.PumpUntil(() => GzRun(s).Enabled && !Summary(s).StartsWith("Computing"));
        return Ui.Texts(Priv.Get<Panel>(s.Panel, "_gzHost"));
    }

    private static Drawable Plot(Session s) => Priv.Get<Drawable>(s.Panel, "_gzPlot");

    // A plot series as (heel, GZ) pairs.
    private static List<(double X, double Y)> Series(Session s, string name = "Points") =>
        Priv.Get<System.Collections.IEnumerable>(Plot(s), name).Cast<object>()
            .Select(p => (Priv.Get<double>(p, "X"), Priv.Get<double>(p, "Y"))).ToList();

    // The number in a summary row, by the row's name; the first column (at rest) when there are two.
    private static double Value(string texts, string name) =>
        double.Parse(texts.Split('\n').SkipWhile(l => l != name).Skip(1).First().Split(' ')[0], CultureInfo.InvariantCulture);

    [Fact]
    public void No_GZ_curve_before_a_sweep_and_no_sweep_without_a_licence()
    {
        var s = new Session();
        s.UseHull();
        Ui.Click(s.Panel, "Run sweep");                                      // the licence dialog opens and is cancelled
        Assert.Equal("A licence key is needed to run a sweep.", Priv.Get<Label>(s.Panel, "_sweepStatus").Text);
        Assert.False(GzRun(s).Enabled);
        Assert.False(Plot(s).Visible);
    }

    [Fact]
    public void GZ_curve_at_rest_and_at_the_selected_speed_for_a_planing_monohull()
    {
        var s = Wigley(planing: true);
        var rest = Gz(s);
        var curve = Series(s);
        double gm = Value(rest, "GM"), max = curve.Max(p => p.Y);
        Assert.InRange(gm, 0.01, 0.2);
        // At zero heel G and B lie on one vertical, so the first lever is zero.
        Assert.Equal(0, curve[0].Y, 6);
        Assert.True(max > curve[3].Y && max > curve[^1].Y);                 // it rises, then falls
        Assert.Contains("IMO HSC Code 2000, monohull (annex 8), for a planing hull, at rest (reference only)", rest);
        Assert.Contains("GZ max at 15 deg or more", rest);

        var running = Gz(s, () => s.Panel.SelectSpeed(5.0));
        // Once at speed, the curve at rest moves to the Reference series unchanged.
        Assert.Equal(curve, Series(s, "Reference"));
        Assert.Contains("at 5.00 m/s", running);
        Assert.Matches(@"trim \+\d\.\d\d deg held, buoyancy \d\d?\.\d % of the weight", running);
        // a fifth of the weight on the buoyancy: a far smaller righting lever
        var speed = running.Split('\n').SkipWhile(l => l != "GM").ElementAt(2);
        Assert.InRange(double.Parse(speed.Split(' ')[0], CultureInfo.InvariantCulture), 0, 0.5 * gm);
        Assert.True(Series(s).Max(p => p.Y) < 0.5 * max);
    }

    [Fact]
    public void GZ_curve_of_a_catamaran_is_checked_against_the_multihull_criteria()
    {
        var s = Swept(new HullInput { MassKg = 40, Catamaran = true, CentreOfGravity = new Point3d(0, 0, 0.06) }, [1.0],
            ("port", Models.Wigley(0.4)), ("stbd", Models.Wigley(-0.4)));
        var texts = Gz(s);
        // two demihulls 0.8 m apart: a GM of metres, against centimetres for one of them alone
        Assert.InRange(Value(texts, "GM"), 1, 20);
        Assert.Contains("IMO HSC Code 2000, multihull (annex 7), for a catamaran, at rest (reference only)", texts);
        Assert.Contains("GZ max at 10 deg or more", texts);
        // 40 kg displaces about 0.04 m³, and the pattern asks for 0.04 or more.
        Assert.Matches(@"0\.04\d+ m³  \([+-]0\.\d\d % vs the solver\)", texts);   // both hulls' displacement
        Assert.Contains("mass 40 kg", Priv.Get<string>(s.Panel, "_gzFullText"));
    }

    [Fact]
    public void A_speed_where_the_lift_carries_the_boat_has_no_running_curve()
    {
        var s = Swept(new HullInput { MassKg = 30, Form = HullForm.Planing, CentreOfGravity = new Point3d(-0.2, 0, 0.08) },
            [1.0, 15.0], ("hull", Models.Planing()));
        Gz(s);
        var rest = Series(s);
        Gz(s, () => s.Panel.SelectSpeed(15.0));
        // The rest curve stays on the plot, and with no curve at speed the Reference series is
        // empty.
        Assert.Matches(@"^At 15\.00 m/s the buoyancy carries almost none of the weight \(\d\.\d %\): no curve at speed there, only the curve at rest\.", Summary(s));
        Assert.Equal(rest, Series(s));
        Assert.Empty(Series(s, "Reference"));
    }

    [Fact]
    public void Criteria_are_chosen_in_the_drop_down_or_written_in_the_custom_dialog_and_kept_on_the_hull()
    {
        var s = Wigley(false, ("hull", Models.Wigley()), ("other", Models.Wigley(0.5)));
        Gz(s);
        var criteria = Ui.Find<DropDown>(s.Panel, d => d.Items.Any(i => i.Text == "Automatic (by hull type)"));
        // Found by text, not by position, so a reordered list changes nothing here.
        criteria.SelectedIndex = criteria.Items.ToList().FindIndex(i => i.Text == "IMO HSC Code 2000, monohull (annex 8)");
        Assert.Contains("IMO HSC Code 2000, monohull (annex 8), at rest (reference only)", Ui.Texts(s.Panel));

        string? said = null;
        // This is registered before the choice below, because choosing Custom opens the dialog.
        Session.OnDialog(d =>
        {
            var area = Ui.Find<TextArea>(d, _ => true);
            // "gz" takes two numbers, so one is refused and the dialog stays open for the second
            // try.
            area.Text = "gz 30\ngm 0.01";
            Ui.Click(d, "Save");                                             // a bad line: said, and the dialog stays
            said = Ui.Texts(d);
            area.Text = "gm 0.01\narea 0 30 0.5";
            Ui.Click(d, "Save");
        });
        criteria.SelectedIndex = criteria.Items.ToList().FindIndex(i => i.Text == "Custom criteria");
        Assert.Contains("line 1: 'gz' takes 2 numbers", said);
        var texts = Ui.Texts(s.Panel);
        Assert.Contains("Custom criteria, at rest (reference only)\nGM ≥ 0.01 m\nmet", texts);
        Assert.Contains("Area 0-30 ≥ 0.5 m rad\nnot met", texts);
        // Stored as the set's name on the first line, then the custom lines as entered.
        Assert.Equal("set=Custom\ngm 0.01\narea 0 30 0.5", s.Object("hull").Attributes.GetUserString("QuickWake.Criteria"));

        // Another hull has its own (none: automatic); back on this one, its choice is read back.
        s.UseHull("other");
        Assert.Equal(0, criteria.SelectedIndex);
        s.UseHull("hull");
        Assert.Equal("Custom criteria", criteria.Items[criteria.SelectedIndex].Text);
        Assert.True(Ui.Find<Button>(s.Panel, b => b.Text == "Edit custom criteria...").Visible);

        // The public call: automatic again, the custom lines kept for later.
        Assert.Empty(s.Panel.SetCriteria(null));
        Assert.Equal(0, criteria.SelectedIndex);
        Assert.Equal("set=auto\ngm 0.01\narea 0 30 0.5", s.Object("hull").Attributes.GetUserString("QuickWake.Criteria"));
    }

    [Fact]
    public void Custom_criteria_that_do_not_parse_are_refused_with_each_bad_line()
    {
        var s = new Session();
        s.UseHull();
        var errors = s.Panel.SetCriteria(CriteriaSet.Custom, "gm 0.15\nheel 30 0.2\narea 40 30 0.1\ngz 30 0,2 # a comma reads as a point");
        Assert.Equal(["line 2: unknown criterion 'heel'", "line 3: the area needs 0 <= A < B"], errors);
        // One bad line refuses the whole set: nothing is stored and the choice stays automatic.
        Assert.Null(s.Object("hull").Attributes.GetUserString("QuickWake.Criteria"));
        Assert.Equal(0, Ui.Find<DropDown>(s.Panel, d => d.Items.Any(i => i.Text == "Automatic (by hull type)")).SelectedIndex);
    }

    [Fact]
    public void Downflooding_points_picked_in_the_viewport_stop_the_curve_and_Clear_removes_them()
    {
        var s = Wigley();
        var dry = Gz(s);
        // One point, then an empty line that ends the picking.
        RhinoApp.CommandLineIn = new StringReader("0.5,0.1,0.16\n\n");
        var flooded = Gz(s, () => Ui.Click(s.Panel, "Pick downflooding points..."));
        Assert.Equal("0.5,0.1,0.16", s.Object("hull").Attributes.GetUserString("QuickWake.Downflooding"));
        Assert.StartsWith("1 opening", Priv.Get<Label>(s.Panel, "_floodLabel").Text);
        // the opening, 43 mm above the water, reaches it on the low side before 40 deg; the areas stop there
        double angle = Value(flooded, "Flooding");
        Assert.InRange(angle, 10, 40);
        Assert.Contains($"flooding {angle.ToString("F1", CultureInfo.InvariantCulture)} deg", Priv.Get<object>(Plot(s), "Mark").ToString());
        Assert.Contains("Downflooding: the lowest opening is 0.043 m above the water at rest", Priv.Get<string>(s.Panel, "_gzFullText"));
        // The areas stop at the flooding angle, so the area to 40 deg shrinks.
        Assert.True(Value(flooded, "Area 0-40") < Value(dry, "Area 0-40"));
        Plot(s).Width = 120;                                                  // narrower than the flooding mark's label
        Plot(s).Invalidate();

        var cleared = Gz(s, () => Ui.Click(s.Panel, "Clear"));
        Assert.Null(s.Object("hull").Attributes.GetUserString("QuickWake.Downflooding"));
        Assert.DoesNotContain("Flooding", cleared);
        // With the opening gone, the area is exactly the dry one again.
        Assert.Equal(Value(dry, "Area 0-40"), Value(cleared, "Area 0-40"));
    }

    [Fact]
    public void Hovering_the_GZ_plot_shows_the_hull_heeled_at_speed_with_G_B_and_the_lever()
    {
        var s = Wigley(planing: true);
        s.Panel.SelectSpeed(5.0);
        var texts = Gz(s);
        var plot = Plot(s);
        var drawn = Hover(s, plot, 0.4f);
        var label = drawn.Single(d => d.Text?.StartsWith("heel") == true).Text!;
        double heel = double.Parse(label.Split(' ')[1], CultureInfo.InvariantCulture);
        // The hover snaps to a computed heel, so the label's heel equals one series point exactly.
        double gz = Series(s).Single(p => p.X == heel).Y;
        Assert.InRange(heel, 20, 90);
        Assert.StartsWith($"heel {heel:F1} deg    GZ {gz.ToString("F3", CultureInfo.InvariantCulture)} m    trim ", label);

        // The hull floats on its buoyant volume at speed below the drawn waterline, B at the centre of that volume.
        var hull = (Mesh)drawn.Single(d => d.Kind == "MeshShaded").Geometry!;
        double water = ((Polyline)drawn.Single(d => d.Kind == "Polyline").Geometry!)[0].Z;
        // The mesh is flattened for Stability.UprightBelow: coordinates as x, y, z triples and
        // faces as index triples, with a quad A B C D split into A B C and A C D.
        var xyz = Enumerable.Range(0, hull.Vertices.Count).SelectMany(i => { var q = hull.Vertices.Point3dAt(i); return new[] { q.X, q.Y, q.Z }; }).ToArray();
        var tri = hull.Faces.SelectMany(f => f.IsQuad ? new[] { f.A, f.B, f.C, f.A, f.C, f.D } : new[] { f.A, f.B, f.C }).ToArray();
        var (volume, bx, by, bz) = Stability.UprightBelow(xyz, tri, water);
        // The at-speed column of "Buoyant volume", two lines after its name.
        double buoyant = double.Parse(texts.Split('\n').SkipWhile(l => l != "Buoyant volume").ElementAt(2).Split(' ')[0], CultureInfo.InvariantCulture);
        Assert.Equal(buoyant, volume, 4);
        var points = drawn.Where(d => d.Kind == "Point").Select(d => (Point3d)d.Geometry!).ToList();   // G, then B
        Assert.True(points[1].DistanceTo(new Point3d(bx, by, bz)) < 0.001);
        // The lever: level and across the hull from G, as long as GZ over the share of the weight on the buoyancy.
        var lever = (Line)drawn.Where(d => d.Kind == "Line").ElementAt(1).Geometry!;
        Assert.Equal(points[0], lever.From);
        Assert.Equal(lever.From.Z, lever.To.Z, 9);
        // The first column is the full weight's volume at rest, so the lever is GZ scaled by
        // weight over buoyancy. With the buoyancy carrying a fifth, it is five times GZ.
        Assert.Equal(Math.Abs(gz) * Value(texts, "Buoyant volume") / buoyant, lever.From.DistanceTo(lever.To), 3);

        // Cached per heel: the same view again after another heel; none once the mouse leaves the plot.
        Hover(s, plot, 0.7f);
        // The same mesh instance, not an equal one, shows the view is cached per heel.
        Assert.Same(hull, Hover(s, plot, 0.4f).Single(d => d.Kind == "MeshShaded").Geometry);
        plot.RaiseMouseLeave(new MouseEventArgs(PointF.Empty));
        s.Doc.Views.Redraw();
        Assert.DoesNotContain(s.Doc.Views.LastDrawn!.Drawn, d => d.Text?.StartsWith("heel") == true);
    }

    // Moves the mouse over the plot at a fraction of its width and returns what the viewport then drew.
    private static List<global::Rhino.Display.DisplayPipeline.Item> Hover(Session s, Drawable plot, float fraction)
    {
        plot.Invalidate();
        plot.RaiseMouseMove(new MouseEventArgs(new PointF(plot.Width * fraction, plot.Height * 0.5f)));
        s.Doc.Views.Redraw();
        return s.Doc.Views.LastDrawn!.Drawn;
    }
}
