/*
 * Drives a Session through choosing a hull, loading it, sweeping behind the licence check and
 * selecting a speed or computing its flow. It then redraws the views and asserts on the item list
 * of the last display pipeline. Items are told apart by Kind, colour and text, so the static
 * helpers filter that list, read a mark by its colour and pull numbers out of panel labels. Each
 * test waits with PumpUntil before it redraws, and toggling panel boxes then redrawing checks that
 * each part can be hidden on its own.
 */
using System.Drawing;
using Eto.Forms;
using QuickWake.Rhino.Display;
using QuickWake.Rhino.Geometry;
using Rhino.Display;
using Rhino.Geometry;
using Xunit;

namespace QuickWake.Rhino.Tests;

/// <summary>The viewport previews of a solved speed, as the display conduit draws them, and the flow added to the document.</summary>
public class PreviewTests
{
    static readonly Color Cg = Color.FromArgb(200, 30, 30), Cb = Color.FromArgb(30, 90, 200), Planing = Color.FromArgb(150, 200, 175),
        Lift = Color.FromArgb(20, 135, 85), StreamInk = Color.FromArgb(45, 45, 50), Ring = Color.FromArgb(150, 60, 170);

    /// <summary>
    /// Redraws first so LastDrawn holds the items of the current panel state rather than those from
    /// before the last change.
    /// </summary>
    static List<DisplayPipeline.Item> Drawn(Session s)
    {
        s.Doc.Views.Redraw();
        return s.Doc.Views.LastDrawn!.Drawn;
    }

    static bool Text(List<DisplayPipeline.Item> d, string text) => d.Any(i => i.Kind == "2dText" && i.Text == text);
    /// <summary>
    /// Single throws unless exactly one point of that colour is drawn, so every use also asserts
    /// that the mark appears once.
    /// </summary>
    static Point3d Mark(List<DisplayPipeline.Item> d, Color c) => (Point3d)d.Single(i => i.Kind == "Point" && i.Color.ToArgb() == c.ToArgb()).Geometry!;
    /// <summary>
    /// Lines are matched by ARGB value, because Color equality would also compare how the colour
    /// was created, not just its channels.
    /// </summary>
    static List<Line> Lines(List<DisplayPipeline.Item> d, Color c) =>
        d.Where(i => i.Kind == "Line" && i.Color.ToArgb() == c.ToArgb()).Select(i => (Line)i.Geometry!).ToList();
    static IEnumerable<T> Of<T>(List<DisplayPipeline.Item> d, string kind) => d.Where(i => i.Kind == kind).Select(i => (T)i.Geometry!);
    static CheckBox Box(Session s, string text) => Ui.Find<CheckBox>(s.Panel, c => c.Text == text);
    /// <summary>
    /// Takes the token after the key up to the next space and strips a trailing comma or full stop.
    /// For example, Number("trim 2.3 deg, heave 35.0 mm", "heave ") reads "35.0" and returns 35.0.
    /// </summary>
    static double Number(string text, string after) => double.Parse(text.Split(after)[1].Split(' ')[0].TrimEnd(',', '.'), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The hull chosen and loaded by mass (and whatever else the user sets), then swept behind the licence check.</summary>
    static HullSetup Sweep(Session s, string hull, double massKg, Action? more, params double[] speeds)
    {
        // The order matters: hull, then mass, then the optional extra settings, then settling, and
        // only then the sweep, so the sweep sees every input.
        s.UseHull(hull);
        Priv.Get<NumericStepper>(s.Panel, "_mass").Value = massKg;
        // Runs after the mass is set so a caller can change more controls, such as the form,
        // configuration or heel, before the sweep.
        more?.Invoke();
        s.Settle(0.2);
        return s.Sweep(speeds);
    }

    static void ShowFlowOf(Session s, double speed, params string[] boxes)
    {
        foreach (var b in boxes) Box(s, b).Checked = true;
        s.Panel.SelectSpeed(speed);
        // Waits for a finished flow with nothing still computing, so a flow still being computed
        // for an earlier selection does not satisfy the wait.
        s.PumpUntil(() => s.Panel.HasFlow && !s.Panel.IsComputingFlow);
    }

    [Fact]
    public void A_selected_speed_shows_the_planing_hull_posed_with_its_CG_CB_lift_and_load_and_each_box_hides_its_part()
    {
        var s = new Session(("hull", Models.Planing()));
        // Form index 1 is the planing form, as the sailing refusal test also shows. The speeds 1.0
        // and 6.0 m/s are swept, and the higher one is shown.
        var setup = Sweep(s, "hull", 30, () => Priv.Get<DropDown>(s.Panel, "_form").SelectedIndex = 1, 1.0, 6.0);
        s.Panel.SelectSpeed(6.0);
        // Both the CB shift label and the planing load are filled asynchronously, so the
        // assertions wait until "…" has been replaced and the load is done.
        s.PumpUntil(() => Priv.Get<Label>(s.Panel, "_cbValue").Text != "…" && Priv.Get<AttitudeView>(s.Panel, "_view").PlaningLoadDone);
        string title = Priv.Get<Label>(s.Panel, "_selectedTitle").Text;
        // The title gives the heave in mm, so dividing by 1000 puts it in metres to match the
        // model coordinates.
        double trim = Number(title, "trim "), heave = Number(title, "heave ") / 1000;
        var d = Drawn(s);

        // The running hull replaces the hull object: risen by the heave, its length tilted by the trim (bow up).
        var hull = Of<Mesh>(d, "MeshShaded").Single().GetBoundingBox(false);
        Assert.DoesNotContain(d, i => i.Kind == "Object");
        Assert.True(trim > 0.5 && heave > 0.02, title);
        // The expected height is a 2 long by 0.25 high box pitched by the trim. For a 2° trim this
        // gives 0.25 × 0.9994 + 2 × 0.0349 ≈ 0.320, checked to 2 decimals.
        Assert.Equal(0.25 * Math.Cos(trim * Math.PI / 180) + 2 * Math.Sin(trim * Math.PI / 180), hull.Max.Z - hull.Min.Z, 2);
        // A speed of 6.0 m/s × 1.94384 gives 11.66 kn, and the label also repeats the heave in mm
        // to one decimal.
        Assert.Contains(d, i => i.Kind == "2dText" && i.Text!.StartsWith("V = 11.66 kn") && i.Text.Contains($"CG rises {heave * 1000:F1} mm"));
        // The CG mark must sit at the static VCG raised by the heave, within 0.1 mm.
        Assert.InRange(Mark(d, Cg).Z - setup.Hydrostatics.VcgZ - heave, -1e-4, 1e-4);

        // The CB of the part still in the water, aft of the rest CB as the bow lifts, as its shift says.
        var cb = Mark(d, Cb);
        string[] shift = Priv.Get<Label>(s.Panel, "_cbValue").Text.Split(' ');   // "x mm aft, z mm up from rest"
        Assert.Equal("aft,", shift[2]);
        // X decreases going aft. A shift label of "12.0 mm aft" therefore puts the CB at LcbX −
        // 0.012.
        Assert.InRange(cb.X - setup.Hydrostatics.LcbX + double.Parse(shift[0]) / 1000, -1e-4, 1e-4);
        Assert.True(cb.Z < Mark(d, Cg).Z && cb.Z > hull.Min.Z);

        // Most of the weight on dynamic lift: an arrow up, and the planing load drawn below the keel.
        Assert.True(Lines(d, Lift).Single() is var lift && lift.To.Z > lift.From.Z);
        var load = Lines(d, Planing);
        Assert.NotEmpty(load);
        Assert.All(load, l => Assert.True(l.To.Z < l.From.Z));
        var label = d.Single(i => i.Kind == "2dText" && i.Text!.StartsWith("dynamic lift")).Text!;
        // The value after "N (" in the lift label must lie between 50 and 100.
        Assert.InRange(Number(label, "N ("), 50, 100);
        Assert.Contains("planing pressure (Morabito", label);

        // With the running hull off, the document's hull object is drawn again in place of the
        // posed mesh.
        Box(s, "Running hull").Checked = false;
        Box(s, "CG").Checked = false;
        d = Drawn(s);
        Assert.Contains(d, i => i.Kind == "Object" && i.Text == "hull");
        Assert.DoesNotContain(d, i => i.Kind == "MeshShaded" || i.Text == "CG");
        Assert.True(Text(d, "CB") && Text(d, "CL"));
        Box(s, "CB").Checked = false;
        Box(s, "Dynamic lift").Checked = false;
        d = Drawn(s);
        // With CB and lift off as well, no line or arrowhead is left from any mark or force.
        Assert.DoesNotContain(d, i => i.Text is "CB" or "CL" || i.Kind is "ArrowHead" or "Line");
        Box(s, "Running hull").Checked = true;
        // The master switch removes everything the conduit adds, leaving only the document object.
        Box(s, "Show the preview in the viewport").Checked = false;
        Assert.Equal(["Object"], Drawn(s).Select(i => i.Kind));
    }

    [Fact]
    public void The_flow_of_the_newest_selection_shows_its_surface_streamlines_and_Cp_and_the_surface_controls_redraw_it()
    {
        var s = new Session();
        var setup = Sweep(s, "hull", 20, null, 1.0, 2.0);
        s.Panel.SelectSpeed(1.0);
        // Asserting later that the scene speed is 2.0 shows that the newest selection replaced the
        // one still computing.
        ShowFlowOf(s, 2.0, "Free surface", "Streamlines", "Pressure (Cp)");   // chosen while the 1.0 m/s flow is computing

        var scene = Priv.Get<FlowScene>(s.Panel, "_scene");
        Assert.Equal(2.0, scene.Speed);
        var density = Priv.Get<DropDown>(s.Panel, "_streamDensity");
        Assert.Equal("32 per side (default)", density.Items[density.SelectedIndex].Text);
        Assert.Equal(32, scene.StreamlinesPerSide);
        var d = Drawn(s);
        var meshes = Of<Mesh>(d, "MeshFalseColors").ToList();
        // The mesh order is fixed: the Cp-coloured hull comes first, then the free surface.
        Assert.Same(scene.PressureHull, meshes[0]);
        Assert.Same(scene.FreeSurface, meshes[1]);
        int lines = Lines(d, StreamInk).Count;                                // one ink over the Cp colours
        Assert.InRange(lines, 100, int.MaxValue);
        string status = Priv.Get<Label>(s.Panel, "_flowStatus").Text;
        Assert.InRange(Number(status, " to +"), 0.8, 1.0);                    // stagnation at the bow: Cp up to 1

        // The waves drawn twice as high, then back to true scale; the colours of another scheme.
        double wl = setup.Hydrostatics.WaterlineZ;
        // The crest is measured from the waterline of the sweep's hydrostatics, so it is the wave
        // height alone.
        double Crest() => scene.FreeSurface.GetBoundingBox(false).Max.Z - wl;
        double crest = Crest();
        Assert.InRange(crest, 0.001, 0.1);
        // A slider value of 20 reads x2.0, and the free-surface mesh is rebuilt at that scale
        // straight away.
        Priv.Get<Slider>(s.Panel, "_exaggeration").Value = 20;
        Assert.Equal("x2.0", Priv.Get<Label>(s.Panel, "_exaggerationValue").Text);
        // A doubled scale doubles the crest, checked to 3 decimals. The label still says the
        // elevation is at true scale.
        Assert.Equal(2 * crest, Crest(), 3);
        Assert.Contains(Drawn(s), i => i.Text == "wave elevation, true scale (waves drawn x2.0)");
        Ui.Click(s.Panel, "Reset x1");
        Assert.Equal(crest, Crest(), 6);
        // Collects the distinct fill colours of the legend rectangles, so a change of colour
        // scheme shows up as a different array.
        Color[] Legend() => Drawn(s).Where(i => i.Kind == "2dRectangle").Select(i => i.Color).Distinct().ToArray();
        var before = Legend();
        Priv.Get<DropDown>(s.Panel, "_colours").SelectedIndex = 2;
        Assert.NotEqual(before, Legend());

        // Denser streamlines: a new flow traced with more lines.
        density.SelectedIndex = 4;
        // Changing the density starts a new flow trace, so the test waits for it to finish before
        // reading the scene.
        s.PumpUntil(() => !s.Panel.IsComputingFlow && s.Panel.HasFlow);
        Assert.Equal(80, Priv.Get<FlowScene>(s.Panel, "_scene").StreamlinesPerSide);
        // Going from 32 to 80 per side is 2.5 times as many lines, so "more than double" allows
        // for traces that stop early.
        Assert.True(Lines(Drawn(s), StreamInk).Count > 2 * lines);
    }

    [Fact]
    public void A_catamarans_preview_has_both_demihulls_in_its_flow_and_lift_with_the_CG_between_them()
    {
        // Two Wigley demihulls offset to y = +0.4 and y = −0.4 form the catamaran.
        var s = new Session(("port", Models.Wigley(0.4)), ("stbd", Models.Wigley(-0.4)));
        // Configuration index 1 turns the chosen "port" hull and its partner into a catamaran
        // before the sweep.
        Sweep(s, "port", 40, () => Priv.Get<DropDown>(s.Panel, "_config").SelectedIndex = 1, 2.0);
        ShowFlowOf(s, 2.0, "Free surface", "Streamlines", "Pressure (Cp)");

        var d = Drawn(s);
        var cp = Of<Mesh>(d, "MeshFalseColors").First().GetBoundingBox(false);
        // The Cp mesh spans y −0.5 to 0.5, covering both demihulls and not just the chosen one.
        Assert.Equal(-0.5, cp.Min.Y, 2);
        Assert.Equal(0.5, cp.Max.Y, 2);
        // There is one lift arrow at each demihull's offset. Rounding and ordering make the check
        // independent of drawing order and of float noise.
        Assert.Equal([-0.4, 0.4], Lines(d, Lift).Select(l => Math.Round(l.From.Y, 6)).Order());
        Assert.Equal(0, Mark(d, Cg).Y, 6);
        Assert.Contains(d, i => i.Text == "wave elevation, both demihulls, true scale (waves drawn x1.0)");
        Assert.Contains("Catamaran: the two demihulls' linear fields added", Priv.Get<Label>(s.Panel, "_flowStatus").Text);
    }

    [Fact]
    public void A_heeled_hull_is_shown_leaning_without_CB_or_lift_and_with_the_equivalent_hulls_free_surface_only()
    {
        var s = new Session();
        // A heel of 10 degrees is set before the sweep so that the sweep solves the heeled case.
        Sweep(s, "hull", 20, () => Priv.Get<NumericStepper>(s.Panel, "_heel").Value = 10, 2.0);
        // Under heel, the streamline and Cp boxes are disabled, so only the free surface can be
        // asked for.
        Assert.False(Box(s, "Streamlines").Enabled || Box(s, "Pressure (Cp)").Enabled);
        ShowFlowOf(s, 2.0, "Free surface");

        var d = Drawn(s);
        var hull = Of<Mesh>(d, "MeshShaded").Single().GetBoundingBox(false);
        Assert.InRange(hull.Max.Y + hull.Min.Y, -0.1, -0.01);   // symmetric upright; heeled to starboard (-y) its deck edge swings out
        Assert.Contains(d, i => i.Kind == "2dText" && i.Text!.Contains("heel 10.0 deg"));
        Assert.False(Text(d, "CB") || Text(d, "CL") || d.Any(i => i.Kind is "Line" or "ArrowHead"));
        var surface = Priv.Get<FlowScene>(s.Panel, "_scene").FreeSurface;
        Assert.Same(surface, Of<Mesh>(d, "MeshFalseColors").Single());
        Point3d V(int i) => surface.Vertices.Point3dAt(i);                      // both sides' faces wound upward
        // For a quad, the cross product of the diagonals A to C and B to D points along the face
        // normal. For a triangle D equals C, and the product still points the same way.
        Assert.All(surface.Faces, f => Assert.True(Vector3d.CrossProduct(V(f.C) - V(f.A), V(f.D) - V(f.B)).Z > 0));
        Assert.Contains(d, i => i.Text == "equivalent symmetric hull's wave elevation, true scale (waves drawn x1.0)");
        Assert.StartsWith("At a heel the waves are those of the equivalent symmetric hull", Priv.Get<Label>(s.Panel, "_flowStatus").Text);
    }

    [Fact]
    public void Before_a_sweep_the_typed_CG_is_marked_after_it_the_sweeps_CG_and_CB_until_an_edit_makes_it_stale()
    {
        var s = new Session();
        // The static marks are checked with no sweep yet, so only the typed CG can be shown.
        s.UseHull();
        Priv.Get<NumericStepper>(s.Panel, "_mass").Value = 20;
        Priv.Get<RadioButtonList>(s.Panel, "_cgMode").SelectedIndex = 1;            // "Specified below"
        foreach (var (box, v) in new[] { ("_cgX", 0.05), ("_cgY", 0.02), ("_cgZ", 0.1) })
            Priv.Get<NumericStepper>(s.Panel, box).Value = v;
        // Before a sweep the mark is the typed CG, including its transverse offset, and no CB
        // exists to draw.
        var d = Drawn(s);
        Assert.Equal(new Point3d(0.05, 0.02, 0.1), Mark(d, Cg));
        Assert.False(Text(d, "CB"));

        var h = s.Sweep(1.0).Hydrostatics;
        s.Panel.SelectSpeed(1.0);
        Priv.Get<GridView>(s.Panel, "_grid").UnselectAll();                   // no speed shown: the static marks
        d = Drawn(s);
        Assert.Equal(new Point3d(0.05, 0, 0.1), Mark(d, Cg));                   // the transverse CG is not used
        var cb = Mark(d, Cb);
        Assert.Equal(h.LcbX, cb.X, 6);
        Assert.InRange(cb.Z, 0.5 * h.WaterlineZ, 0.75 * h.WaterlineZ);          // a fine hull's CB: some 0.6 of the draft up

        // Editing the CG makes the sweep stale. The mark goes back to the typed point, with y =
        // 0.02 again, and the CB mark is removed.
        Priv.Get<NumericStepper>(s.Panel, "_cgX").Value = 0.1;
        d = Drawn(s);
        Assert.Equal(new Point3d(0.1, 0.02, 0.1), Mark(d, Cg));
        Assert.DoesNotContain(d, i => i.Kind == "Point" && i.Color.ToArgb() == Cb.ToArgb());
    }

    [Fact]
    public void A_designed_propeller_on_a_virtual_disk_draws_its_rings_label_suction_hull_and_inflow_disc()
    {
        var s = new Session();
        Sweep(s, "hull", 20, null, 2.0);
        s.Panel.SelectSpeed(2.0);
        var prop = s.Panel.Propeller.Content;
        // The factors drop-down is found by its three items, and index 2 takes t from a virtual
        // disk.
        Ui.Find<DropDown>(prop, d => d.Items.Count == 3 && d.Items[2].Text == "Estimate, t from a virtual disk").SelectedIndex = 2;
        Ui.Find<CheckBox>(prop, c => c.Text == "Generic position for the hull form").Checked = false;
        Priv.Get<NumericStepper>(s.Panel.Propeller, "_diskX").Value = 0.1;   // 0.1 m aft of the stern
        Ui.Click(prop, "Design for the selected speed");
        // The design runs asynchronously, so the wait lasts until its experimental inflow label is
        // drawn.
        s.PumpUntil(() => Drawn(s).Any(i => i.Text?.StartsWith("EXPERIMENTAL inflow w_n") == true));

        var p = s.Panel.Propeller.Recommended!;
        var d = Drawn(s);
        var rings = d.Where(i => i.Kind == "Curve" && i.Color.ToArgb() == Ring.ToArgb()).Select(i => ((Curve)i.Geometry!).GetBoundingBox(false)).ToList();
        Assert.Equal(3, rings.Count);                                            // disk, hub, shaft
        // The first ring is the disk, and its extent across y equals the recommended diameter.
        Assert.Equal(p.DiameterM, rings[0].Max.Y - rings[0].Min.Y, 6);
        // A disk position of 0.1 m aft of the stern places the ring at x = −1.1.
        Assert.Equal(-1.1, rings[0].Min.X, 3);
        // The label is built from the blade count and 100 × Ear. For example, 3 blades with Ear
        // 0.35 read "B3-35".
        Assert.Contains(d, i => i.Text == $"B{p.Blades}-{100 * p.Ear:F0} propeller at 2.00 m/s");
        Assert.Contains(d, i => i.Text == $"w {p.W:F3} (Holtrop), t {p.T:F3}, eta_R {p.EtaR:F3}");
        Assert.InRange(Number(d.Single(i => i.Text?.StartsWith("EXPERIMENTAL inflow w_n") == true).Text!, "w_n "), 0, 0.5);
        var suction = Of<Mesh>(d, "MeshFalseColors").ToList();
        Assert.Equal(2, suction.Count);
        Assert.True(Number(d.Single(i => i.Text?.StartsWith("propeller suction") == true).Text!, "hull ") < 0);   // the hull ahead is sucked aft
        // The second false-colour mesh is the inflow disc, and its width matches the diameter to 3
        // decimals.
        var disc = suction[1].GetBoundingBox(false);
        Assert.Equal(p.DiameterM, disc.Max.Y - disc.Min.Y, 3);
        Assert.Contains(d, i => i.Text == "EXPERIMENTAL inflow V_A/V at the disc (blue slower)");

        Box(s, "Propeller disc").Checked = false;
        var plain = Drawn(s);
        Assert.DoesNotContain(plain, i => i.Kind is "Curve" or "MeshFalseColors" || i.Text?.StartsWith("B3") == true);
        // With the disc off, the shaded hull has the same extent as the suction mesh, so both are
        // drawn at the same pose.
        Assert.Equal(suction[0].GetBoundingBox(false).Max, Of<Mesh>(plain, "MeshShaded").Single().GetBoundingBox(false).Max);
    }

    [Fact]
    public void Add_flow_geometry_puts_the_posed_hull_true_scale_surface_and_streamlines_on_their_own_layer_in_one_group()
    {
        var s = new Session();
        var h = Sweep(s, "hull", 20, null, 2.0).Hydrostatics;
        ShowFlowOf(s, 2.0, "Free surface", "Streamlines");
        Priv.Get<Slider>(s.Panel, "_exaggeration").Value = 20;                // the waves drawn x2
        var scene = Priv.Get<FlowScene>(s.Panel, "_scene");
        int before = s.Doc.Objects.Count();
        // The dialog handler is registered before the click that opens the dialog. It checks that
        // the true-scale box is on and then presses Add.
        Session.OnDialog(d =>
        {
            Assert.True(Ui.Find<CheckBox>(d.Content!, c => c.Text == "Free surface at true scale (x1)").Checked);
            Ui.Click(d.Content!, "Add");
        });
        Ui.Click(s.Panel, "Add flow geometry to document...");

        // Only objects beyond the earlier count are taken, so the hull already in the document is
        // excluded.
        var added = s.Doc.Objects.Skip(before).ToList();
        // The expected count is the surface, the posed hull and one curve for each streamline in
        // the scene.
        Assert.Equal(2 + scene.Streamlines.Count, added.Count);
        // Streamlines are filtered out, leaving the surface and the hull in the order they were
        // added.
        Assert.Equal(["free surface (waves x1.0)", "hull at running attitude"], added.Select(o => o.Attributes.Name).Where(n => n != "hull streamline"));
        int layer = added[0].Attributes.LayerIndex;
        Assert.Equal(layer, s.Doc.Layers.FindByFullPath("QuickWake::Flow 2.00 m-s", -1));
        Assert.All(added, o => Assert.Equal(layer, o.Attributes.LayerIndex));
        // Every added object's groups reduce to one distinct index, which is what lets Undo remove
        // them together.
        Assert.Single(added.SelectMany(o => Priv.Get<List<int>>(o.Attributes, "_groups")).Distinct());
        // The surface at true scale: its crest half the height drawn at x2.
        double crest = added[0].Geometry.GetBoundingBox(false).Max.Z - h.WaterlineZ;
        // The preview was drawn at x2, so the baked true-scale crest is half of it. For example, a
        // 0.02 preview crest is baked as 0.01.
        Assert.Equal(0.5 * (scene.FreeSurface.GetBoundingBox(false).Max.Z - h.WaterlineZ), crest, 4);
        Assert.Equal($"Added {added.Count} objects to layer QuickWake::Flow 2.00 m-s (surface x1.0). Undo removes them in one step.",
            Priv.Get<Label>(s.Panel, "_bakeStatus").Text);
    }

    [Fact]
    public void Without_a_licence_no_sweep_runs_so_no_preview_is_drawn_and_no_flow_can_be_added()
    {
        var s = new Session();
        s.UseHull();
        Priv.Get<NumericStepper>(s.Panel, "_mass").Value = 20;
        Box(s, "Free surface").Checked = true;
        Session.OnDialog(d => { });                                             // the licence dialog: closed
        Ui.Click(s.Panel, "Run sweep");
        s.Settle(0.2);

        Assert.Equal("A licence key is needed to run a sweep.", Priv.Get<Label>(s.Panel, "_sweepStatus").Text);
        // SelectSpeed returns false because no sweep produced a solved speed.
        Assert.False(s.Panel.SelectSpeed(1.0));
        Assert.Equal(["Object"], Drawn(s).Select(i => i.Kind));
        Assert.False(Ui.Find<Button>(s.Panel, b => b.Text == "Add flow geometry to document...").Enabled);
        int before = s.Doc.Objects.Count();
        // The command reports why it refuses, and the object count shows that nothing was added.
        Assert.Contains("QuickWake: no flow is shown. Select a solved speed in the QuickWake panel first.", s.Command("-QuickWakeAddFlow"));
        Assert.Equal(before, s.Doc.Objects.Count());
    }
}
