/*
 * Manages the stability and display side of the docked panel: downflooding openings, the GZ curves
 * at rest and at speed, the heeled preview, the flow status text, the attitude view and the
 * propeller rings. Picked openings are saved on the hull object as a user string, and any GZ curve
 * already shown is recomputed against them. ComputeGz runs in the background and hands its result
 * to ShowGz, and ShowHeeledAt reads the stored curve and mesh. Counters (_gzGen, _flowRequest,
 * _propDiskRequest) are bumped whenever state changes, so a background answer that returns late is
 * ignored.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using QuickWake.Core;
using QuickWake.Rhino.Geometry;
using RhinoPoint = Rhino.Geometry.Point3d;

namespace QuickWake.Rhino.UI;

/// <summary>The docked QuickWake panel: pick a hull, compute, read a speed table.</summary>
public partial class QuickWakePanel : Panel
{
    /// <summary>A running condition a GZ curve can be computed at: its speed text, trim and buoyant fraction.</summary>
    private sealed record RunningCondition(string SpeedText, double TrimDeg, double BuoyantFraction);

    /// <summary>
    /// True only while a hull id is set and that object still exists in the active document.
    /// </summary>
    public bool HasChosenHull => _hullId != Guid.Empty && Doc?.Objects.FindId(_hullId) is not null;

    public void SetDownflooding(System.Collections.Generic.IEnumerable<RhinoPoint> points)
    {
        // The points are copied into a list, so later changes to the caller's sequence do not
        // affect the stored openings.
        _flood = points.ToList();
        var doc = Doc;
        var rh = doc is null || _hullId == Guid.Empty ? null : doc.Objects.FindId(_hullId);
        if (rh is not null)
        {
            // The attributes are duplicated, edited and written back through ModifyAttributes, so
            // the stored points travel with the hull object itself.
            var a = rh.Attributes.Duplicate();
            // Points are joined by ';' and coordinates by ',', using round-trip "R" formatting in
            // the invariant culture, which is the format ParseFlood reads back. For example, (1.5,
            // 0, 2) becomes "1.5,0,2". An empty list writes null instead of a string.
            a.SetUserString(FloodKey, _flood.Count == 0 ? null : string.Join(";", _flood.Select(p =>
                $"{p.X.ToString("R", Inv)},{p.Y.ToString("R", Inv)},{p.Z.ToString("R", Inv)}")));
            doc!.Objects.ModifyAttributes(rh, a, true);
        }
        UpdateFloodLabel();
        // New openings change the flooding angle, so an existing curve is recomputed with its rest
        // curve as well; if no curve has been computed yet, nothing runs.
        if (_gz is not null && _setup is not null) ComputeGz(restToo: true);
    }

    private static List<RhinoPoint> ParseFlood(string? text)
    {
        var list = new List<RhinoPoint>();
        // Null or empty text gives an empty list, and empty chunks such as those from a trailing
        // ';' are skipped.
        foreach (var chunk in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var p = chunk.Split(',');
            // A chunk counts only if it has exactly three parts that all parse; any other chunk is
            // dropped without a message.
            if (p.Length == 3 && double.TryParse(p[0], NumberStyles.Float, Inv, out var x)
                && double.TryParse(p[1], NumberStyles.Float, Inv, out var y)
                && double.TryParse(p[2], NumberStyles.Float, Inv, out var z))
                list.Add(new RhinoPoint(x, y, z));
        }
        return list;
    }

    private void UpdateFloodLabel()
    {
        // The model unit name, lowercased, is used only in the tooltip; with no document it is
        // empty.
        var us = Doc?.ModelUnitSystem.ToString().ToLowerInvariant() ?? "";
        _floodLabel.Text = _flood.Count == 0
            ? "No openings picked: watertight to the sheer."
            : $"{_flood.Count} opening{(_flood.Count == 1 ? "" : "s")}, each taken on both sides (hover for the points).";
        _floodLabel.ToolTip = _flood.Count == 0
            ? "Pick the openings' lowest edges; one side is enough."
            : $"Downflooding points ({us}, world): " + string.Join(";  ", _flood.Select(p =>
                $"{F(p.X, "G4")}, {F(p.Y, "G4")}, {F(p.Z, "G4")}"));
        _floodClear.Enabled = _flood.Count > 0;
        RefreshSections();
    }

    private void ShowHeeledAt(double? heelDeg)
    {
        // The at-speed curve is preferred, so the heeled preview matches the curve in front.
        var heeled = _gzSpeed ?? _gz;
        var restMesh = _gzRest;
        var gzSetup = _gzSetup;
        // A null heel, missing data, or a curve computed for an older setup clears the heeled
        // drawing instead of showing a hull that no longer matches.
        if (heelDeg is not { } d || heeled is null || restMesh is null || gzSetup is null || gzSetup != _setup)
        {
            _conduit.ShowHeeled(null, Guid.Empty);
            Doc?.Views.Redraw();
            return;
        }
        // The heel must match a computed angle to within 1e-9. Any other angle returns without
        // changing or redrawing anything.
        var p = heeled.Points.FirstOrDefault(q => Math.Abs(q.HeelDeg - d) < 1e-9);
        if (p is null) return;
        // Views are cached by heel angle; every path that replaces the curve also clears this
        // cache.
        if (!_heeledCache.TryGetValue(p.HeelDeg, out var hv))
            _heeledCache[p.HeelDeg] = hv = Display.HeeledView.Build(gzSetup, restMesh, p);
        _conduit.ShowHeeled(hv, _resultHullId);
        Doc?.Views.Redraw();
    }

    /// <summary>The selected row, as a running condition it can have a GZ curve at - or why it cannot.</summary>
    private RunningCondition? SelectedRunning(out string? why)
    {
        why = null;
        if (_grid.SelectedItem is not Row row || row.Point is not { } p) return null;
        // Buoyancy carries essentially none of the weight: there is no running condition to stand at.
        var buoyant = p.Support.BuoyancyN / p.Support.WeightN;
        // Written as !(x > 0.02) so that NaN, as from 0/0, is rejected along with small fractions.
        // Infinities fail the finite check.
        if (!(buoyant > 0.02) || !double.IsFinite(buoyant))
        {
            why = $"At {row.V} {UnitShort(_lastUnit)} the buoyancy carries almost none of the weight ({F(100 * buoyant, "F1")} %): " +
                  "no curve at speed there, only the curve at rest.";
            return null;
        }
        // Fractions above 1 are capped at 1 before they reach the running solver.
        return new RunningCondition($"{row.V} {UnitShort(_lastUnit)}", p.TrimDeg, Math.Min(1, buoyant));
    }

    /// <summary>The GZ curve at rest (when the hull or its flooding changes) and/or at the selected speed's running condition
    /// (when that changes). An answer of an older generation is dropped.</summary>
    private void ComputeGz(bool restToo = true)
    {
        if (_setup is not { } setup0) return;
        // If there is no rest curve or mesh, or the setup has changed since the last one, the rest
        // curve must be recomputed, whatever the caller asked.
        if (_gz is null || _gzSetup != setup0 || _gzRest is null) restToo = true;
        var running = SelectedRunning(out var why);
        // Only the speed curve was wanted, but no valid condition exists. Bumping the generation
        // drops any answer still computing, and the rest curve is shown alone with the reason.
        if (!restToo && running is null)
        {
            _gzGen++; _gzRun.Enabled = true;
            _gzSpeed = null; _gzRunning = null; _gzNoSpeed = why; _heeledCache.Clear(); ShowGz();
            return;
        }
        // When only the speed changes, the existing rest curve and mesh are passed into the task
        // and reused instead of recomputed.
        var keepRest = restToo ? null : _gz;
        var keepRestMesh = restToo ? null : _gzRest;
        // This captured generation is compared when the answer returns; any later call, or
        // ClearGz, makes it stale.
        var gen = ++_gzGen;
        _gzRun.Enabled = false;
        _gzSummary.Text = "Computing the GZ curve"
                        + (restToo ? (running is null ? "..." : "s at rest and at " + running.SpeedText + "...")
                                   : " at " + running!.SpeedText + "...");
        if (restToo) { _gzFullText = ""; _gzHost.Content = null; }
        // The openings are converted to the solver frame on the UI thread, before the task starts,
        // so the task never reads _flood.
        var openings = _flood.Select(p => setup0.Frame.PointToSolver(p)).Select(q => (q.X, q.Y, q.Z)).ToList();
        Task.Run(() =>
        {
            var h = setup0.Hydrostatics;
            var sections = HullSections.Build(setup0, 160, 64);
            var up = Stability.UprightBelow(sections, h.WaterlineZ);
            // There are 46 heel angles from 0 to 90 degrees in steps of 2: 0, 2, ..., 90.
            var angles = Enumerable.Range(0, 46).Select(i => 2.0 * i).ToList();
            // The transverse coordinate of the centre of gravity is half of TwinOffsetY.
            var vcg = (h.LcgX, 0.5 * setup0.TwinOffsetY, h.VcgZ);
            var restGz = keepRest ?? Stability.GzCurveFor(sections, up.Item1, vcg, angles, 0, openings);
            var runningGz = running is null ? null
                : Stability.RunningGzFor(sections, up.Item1, running.BuoyantFraction, vcg, angles, running.TrimDeg, openings);
            // When CatamaranSpacing is positive, the displacement is doubled for the two hulls.
            var disp = h.Displacement * (setup0.CatamaranSpacing > 0 ? 2 : 1);
            return (rest: restGz, run: runningGz, sectionVolume: up.Item1, disp, mesh: keepRestMesh ?? Display.HeeledView.RestMesh(setup0));
        }).ContinueWith(t => Application.Instance.AsyncInvoke(() =>
        {
            // A newer request or a clear has happened since this one started, so this result is
            // discarded.
            if (gen != _gzGen) return;
            // The run button is enabled again only if the setup is still the one this curve was
            // computed for.
            _gzRun.Enabled = _setup == setup0;
            if (t.Exception is not null)
            {
                // The inner exception's message is shown when there is one, rather than the
                // AggregateException wrapper's.
                _gzSummary.Text = $"The GZ curve could not be computed: {(t.Exception.InnerException ?? t.Exception).Message}";
                return;
            }
            var (restGz, runGz, sectionVolume, disp, mesh) = t.Result;
            // Both curves, the condition, the reason and the geometry are stored together, so
            // ShowGz and ShowHeeledAt see one consistent generation.
            _gz = restGz; _gzSpeed = runGz; _gzRunning = runGz is null ? null : running; _gzNoSpeed = why;
            _heeledCache.Clear(); _gzRest = mesh; _gzSetup = setup0; _gzV = sectionVolume; _gzSolverV = disp;
            ShowGz();
        }));
    }

    private void ShowGz()
    {
        if (_gz is null || _gzSetup is null) return;
        // Points that did not converge are passed to the plot flagged as such.
        IEnumerable<PlotView.Pt> Pts(GzCurve g) => g.Points.Select(p => new PlotView.Pt(p.HeelDeg, p.GzM, !p.Converged));
        var rest = _gz!; var running = _gzSpeed; var cond = _gzRunning;
        // The speed curve, when present, becomes the primary plot, and the rest curve becomes the
        // reference drawn behind it.
        var shown = running ?? rest;
        _gzPlot.Title = running is null ? "GZ (m): at rest, free sinkage and trim"
            : "GZ (m): at rest and at " + cond!.SpeedText;
        _gzPlot.PrimaryLabel = running is null ? "at rest" : "at " + cond!.SpeedText + " (running trim, hydrostatic)";
        _gzPlot.PrimaryGrey = running is null;
        // The flooding mark comes from the curve being shown, so at speed it marks the at-speed
        // flooding angle.
        _gzPlot.Mark = shown.FloodingDeg is { } fd ? (fd, "flooding " + F(fd, "F1") + " deg" + (running is null ? "" : " at speed")) : null;
        _gzPlot.SetReference(running is null ? null : Pts(rest));
        _gzPlot.SetPoints(Pts(shown), null);
        _gzPlot.Visible = true;
        _gzSummary.Text = GzSummary(_gzSetup, rest, _gzV, _gzSolverV);
        // The reason no speed curve exists is shown first, above the summary.
        if (_gzNoSpeed is not null)
            _gzSummary.Text = _gzNoSpeed + (_gzSummary.Text.Length > 0 ? Environment.NewLine + _gzSummary.Text : "");
    }

    private void ClearGz()
    {
        // Bumping the generation drops any computation still running, so it cannot repopulate the
        // cleared state.
        _gzGen++; _gz = null; _gzSpeed = null; _gzNoSpeed = null; _gzRunning = null; _gzRest = null; _gzSetup = null; _heeledCache.Clear();
        _gzPlot.Mark = null;
        _gzPlot.SetReference(null);
        _conduit.ShowHeeled(null, Guid.Empty);
        _gzPlot.Visible = false; _gzSummary.Text = _gzFullText = ""; _gzHost.Content = null;
        _gzRun.Enabled = false;
    }

    private void ShowFlowStatus()
    {
        var s = _scene;
        // With no scene, or flow display not wanted, the status is blank.
        if (s is null || !FlowWanted) { _flowStatus.Text = ""; return; }
        string c;
        if (s.InvalidAtTrueScale)
        {
            var fieldClip = s.IsEquivalentField
                ? "the water rises over the low side's deck edge, or the linear surface enters the heeled hull, somewhere along the length"
                : "the linear free surface itself enters the hull or rises over its side at this speed, outside the thin-ship model's validity (typical of a hard-chine hull before planing)";
            c = s.IsEquivalentField
                ? $"⚠ At this heel {fieldClip}; the surface is clipped at the hull there."
                : $"⚠ {char.ToUpperInvariant(fieldClip[0]) + fieldClip[1..]}; it is clipped at the hull.";
        }
        else
            c = s.ClippedFaces > 0 && _showSurface.Checked == true
                ? $"⚠ At x{s.Exaggeration.ToString("F1", Inv)} the scaled crests reach the hull above the true contact line; the surface is clipped there. Reset to x1 to see the true contact."
                : "";
        if (s.FailedSamples > 0)
            c += (c.Length > 0 ? Environment.NewLine : "")
                 + $"⚠ The solver could not evaluate {s.FailedSamples} elevation points; the surface has gaps there.";
        if (_showStreamlines.Checked == true && s.Streamlines.Count == 0)
            c += (c.Length > 0 ? Environment.NewLine : "") + "No streamlines could be traced at this speed.";
        // Two different statements, deliberately distinct: the heeled waves are not asymmetric, the side force is not modelled.
        if (s.IsEquivalentField)
            c = "At a heel the waves are those of the equivalent symmetric hull that carries the heeled resistance, fitted to the heeled hull's waterline; the asymmetric waves of heel and leeway (side force) are not modelled." + (c.Length > 0 ? Environment.NewLine + c : "");
        if (s.IsCatamaran)
            c += (c.Length > 0 ? Environment.NewLine : "") + "Catamaran: the two demihulls' linear fields added; no reflection or blockage between the hulls, and the attitude is one demihull's. Treat the inner side as indicative.";
        if (_showPressure.Checked == true && s.PressureHull.Vertices.Count > 0)
        {
            // The "+0.00;-0.00" format always shows a sign: 0.4 becomes "+0.40" and -0.35 becomes
            // "-0.35".
            var pn = $"Cp on the hull {s.CpExtremes.Item1.ToString("+0.00;-0.00", Inv)} to {s.CpExtremes.Item2.ToString("+0.00;-0.00", Inv)}, "
                     + $"colours to ±{s.CpRange.ToString("F2", Inv)}" + (s.CpTransomLeftOut ? "; the transom face is left grey." : ".");
            if (s.CpUnevaluated > 0)
                pn += $" ⚠ The flow could not be evaluated at {s.CpUnevaluated} wetted hull points; they are left grey.";
            c += (c.Length > 0 ? Environment.NewLine : "") + pn;
        }
        _flowStatus.Text = c;
    }

    private Display.AttitudeView? ShowAttitude(Row row)
    {
        if (_setup is null || row.Point is null) return null;
        Display.AttitudeView? view = null;
        try
        {
            view = Display.AttitudeView.Build(_setup, row.Point, $"{row.V} {UnitShort(_lastUnit)}");
            _conduit.ShowAttitude(view, _resultHullId);
        }
        catch (Exception ex)
        {
            // A failure here must not leave a stale frame standing at the new speed: clear the drawing, say so, and
            // return no view.
            _conduit.ClearSelection();
            _flowStatus.Text = $"Attitude view failed: {ex.Message}";
        }
        // After a failure this stores null, so nothing else keeps using the previous speed's view.
        _view = view;
        _flowRequest++;                                    // invalidate any in-flight scene
        _scene = null;
        _bake.Enabled = false;
        Doc?.Views.Redraw();
        return view;
    }

    private void ClearView()
    {
        // Bumping the request number makes any scene still being computed be ignored when it
        // arrives.
        _flowRequest++;
        _flowPending = false;
        _scene = null;
        _view = null;
        _conduit.ClearSelection();
        _bake.Enabled = false;
        _flowStatus.Text = FlowIdleText;
        UpdateStaticMarks();
    }

    /// <summary>Model units per metre, for measuring the attitude wave hull's length in-document.</summary>
    private double ModelUnitsPerMetre()
    {
        // A unit vector in the solver frame is mapped into model space; the translation does not
        // move a vector, so its length is the scale.
        var v = new global::Rhino.Geometry.Vector3d(1, 0, 0);
        v.Transform(_setup!.Frame.FromSolver);
        return v.Length;
    }

    /// <summary>Draw the propeller disk, hub and shaft with their labels, then build the blade view in the background.</summary>
    private void ShowPropellerRings(PropellerPoint? p)
    {
        // This request number lets a blade view that finishes late be dropped if another call has
        // followed.
        var req = ++_propDiskRequest;
        var d = p?.Disk;
        // With a missing disk, no setup or a non-finite centre, the rings are cleared and the
        // method stops.
        if (d is null || _setup is null || !double.IsFinite(d.CentreX))
        { _conduit.ShowPropellerRings(null, null, default); Doc?.Views.Redraw(); return; }
        var curves = new List<global::Rhino.Geometry.Curve>();
        double r = 0.5 * p!.DiameterM;
        // A nonzero CentreY means the disk is mirrored in Y, giving two disks; otherwise one is
        // drawn.
        double[] sides = d.CentreY != 0 ? new[] { 1.0, -1 } : new[] { 1.0 };   // one propeller, or one per hull
        foreach (var sgn in sides)
        {
            var c  = new global::Rhino.Geometry.Point3d(d.CentreX, sgn * d.CentreY, d.CentreZ);
            var ax = new global::Rhino.Geometry.Vector3d(d.AxisX, sgn * d.AxisY, d.AxisZ);
            var plane = new global::Rhino.Geometry.Plane(c, ax);
            curves.Add(new global::Rhino.Geometry.Circle(plane, r).ToNurbsCurve());        // the disk
            curves.Add(new global::Rhino.Geometry.Circle(plane, 0.2 * r).ToNurbsCurve());  // the hub
            curves.Add(new global::Rhino.Geometry.LineCurve(c, c - 1.5 * r * ax));         // the shaft
        }
        var setup = _setup;
        // The curves are built in solver coordinates and then transformed into the model frame.
        foreach (var c in curves) c.Transform(setup.Frame.FromSolver);

        var s = _prop.Settings;
        // Integer division gives the propellers per hull, never below 1. For example, 2 propellers
        // on a catamaran gives 1, and 1 propeller also gives 1.
        var perHull = Math.Max(1, s.Propellers / (setup.CatamaranSpacing > 0 ? 2 : 1));
        // This label source is chosen from the planing form, the per-hull count and the open
        // stern, and is passed both to the label and to the blade view.
        var wSource = setup.Hydrostatics.PlaningForm ? "Blount & Fox"
                    : perHull >= 2 || s.OpenStern ? "Holtrop & Mennen" : "Holtrop";
        _conduit.ShowPropellerRings(curves.ToArray(), Display.PropellerDiskView.LabelLines(p, wSource, double.NaN),
                                    Display.PropellerDiskView.LabelAnchor(setup, p));
        Doc?.Views.Redraw();

        // The blade view, for the speed point this propeller point belongs to.
        var sp = _results.FirstOrDefault(q => q.Speed == p.Speed);
        if (sp is null) return;
        Task.Run(() => Display.PropellerDiskView.Build(setup, sp, p, s, wSource))
            .ContinueWith(t => Application.Instance.AsyncInvoke(() =>
            {
                // The blade view is shown only if no newer request has started and the setup is
                // unchanged; a failed build is ignored.
                if (req != _propDiskRequest || setup != _setup) return;
                if (t.Exception is null) { _conduit.ShowPropellerView(t.Result); Doc?.Views.Redraw(); }
            }));
    }
}
