/*
 * Shows one solved speed's results, takes the hull from the Rhino selection and runs speed sweeps.
 * UseSelection records the hull's id and reloads the state stored in its user strings. Run reads
 * the inputs, prepares a HullSetup from the hull geometry and starts SpeedSweep.RunAsync, which
 * solves the speeds in parallel. Points and failures come back to the UI thread through
 * AsyncInvoke, and a final continuation unlocks the controls. ShowSelected builds the detail table
 * for a row and starts background centre-of-buoyancy work, which a continuation drops if the
 * selected view has changed meanwhile.
 */
using Eto.Drawing;
using Eto.Forms;
using QuickWake.Core;
using QuickWake.Rhino.Display;
using QuickWake.Rhino.Geometry;

namespace QuickWake.Rhino.UI;

/// <summary>
/// The QuickWake panel: input, hull selection, and speed sweeps over QuickWake's C ABI.
/// </summary>
public partial class QuickWakePanel : Eto.Forms.Panel
{
    /// <summary>
    /// A null row, or a row without a solved point, clears the view and says why. Otherwise it
    /// writes the attitude title, the resistance table and the notes, then brings the plot marker,
    /// propeller panel, attitude view, flow display and GZ into line with this speed.
    /// </summary>
    void ShowSelected(Row? r)
    {
        if (r is null || r.Point is null)
        {
            ClearView();
            // With no row, the title depends on whether any rows exist or a sweep is running. A
            // row whose point failed shows its speed with "failed", and its failure text goes into
            // the details.
            _selectedTitle.Text = r is null
                ? (_rows.Count == 0 && !_running
                    ? "No results yet: choose the hull under Setup, then Run sweep."
                    : "No speed selected: click a row in the table or a point on the plot.")
                : $"{r.V} {UnitShort(_lastUnit)}: failed";
            _detailHost.Content = null;
            // Nulling _cbValue means a centre-of-buoyancy computation still in flight finds no
            // label to write into.
            _cbValue = null;
            _details.Text = r?.Failure ?? "";
            _details.Visible = r is not null;
            _plot.SelectedX = null;
            _prop.Select(null, "");
            return;
        }
        var unit = UnitShort(_lastUnit);
        var p = r.Point!;
        var led = p.Resistance!;
        var trim = p.TrimDeg;
        // Trim is shown as a magnitude with a direction, so -1.234 deg reads "trim 1.23 deg bow
        // down". Heave is converted from metres to signed millimetres, so 0.0123 m reads "+12.3
        // mm".
        _selectedTitle.Text = $"{r.V} {unit}:  "
            + (p.Heel is { } h ? $"heel {F(h.HeelDeg, "F0")} deg,  " : "")
            + $"trim {Math.Abs(trim).ToString("F2", Inv)} deg bow {(trim < 0 ? "down" : "up")},  "
            + $"heave {Signed(p.HeaveM * 1000.0, 1)} mm";
        _selectedTitle.ToolTip = "Trim: positive bow up. Heave: the rise of the CG from the static "
            + "flotation, positive up.";
        // Only components of the "other" term that are not negligible are kept: a component must
        // exceed 1e-9 times the larger of 1 and |R_T|. With R_T = 500 N, anything under 5e-7 N is
        // dropped, and the tooltip says "none" when nothing is left.
        var parts = new[]
        {
            ("viscous pressure", led.ViscousPressure),
            ("sectional pressure", led.SectionalPressure),
            ("spray", led.Spray),
            ("residuary excess", led.ResiduaryExcess),
            ("NSS envelope", led.NssEnvelope),
            ("air", led.Air),
            ("other", led.Other),
        }.Where(t => Math.Abs(t.Item2) > 1e-9 * Math.Max(1.0, Math.Abs(led.Total))).ToArray();
        // "Other" is the remainder of the total, not the sum of the listed parts, so friction,
        // wave and other add up to R_T by construction.
        var other = led.Total - led.Friction - led.Wave;
        // P_E multiplies R_T in newtons by the point's speed in metres per second, so 500 N at 3
        // m/s gives 1500 W before PowerText formats it.
        var rows = new List<TableRow>
        {
            KeyValue("Fn", F(p.FnLength, "F3") + "   (Fn_vol " + F(p.FnVolume, "F3") + ")",
                "Length and volume Froude numbers."),
            KeyValue("R_T", F(led.Total, "G4") + " N", "Total resistance = friction + wave + other."),
            KeyValue("   friction", F(led.Friction, "G4") + " N", null),
            KeyValue("   wave", F(led.Wave, "G4") + " N", null),
            KeyValue("   other", F(other, "G4") + " N",
                "Other: " + (parts.Any()
                    ? string.Join(", ", parts.Select(t => t.Item1 + " " + F(t.Item2, "G3") + " N"))
                    : "none") + "."),
            KeyValue("P_E", PowerText(led.Total * p.Speed),
                "Effective (towing) power R_T V, not shaft or brake power. The unit is set under "
                + "Setup > Speeds."),
        };
        if (p.Heel is { } heel)
        {
            // The heel effect is the heeled total minus the upright total: 520 N heeled against
            // 500 N upright shows "+20.00 N (+4.0 % of 500 N upright)".
            var delta = led.Total - heel.UprightTotalN;
            rows.Add(KeyValue("Heel",
                $"{F(heel.HeelDeg, "F1")} deg to starboard; at rest it trims "
                + $"{Signed(heel.HeelTrimDeg, 2)} deg, CG {Signed(1000 * heel.HeelRiseM, 1)} mm",
                "Imposed. Heeling at rest changes the trim and the CG's height above the water by these; "
                + "the trim and heave above are totals (at rest plus running), measured from the hull "
                + "upright and level at its waterline."));
            rows.Add(KeyValue("Heel effect",
                $"{Signed(delta, 2)} N ({Signed(100.0 * delta / heel.UprightTotalN, 1)} % of "
                    + $"{F(heel.UprightTotalN, "G4")} N upright)",
                "Friction " + Signed(heel.FrictionDeltaN, 2) + " N (the heeled wetted area), the rest "
                + Signed(heel.ThinShipResiduaryDeltaN(p), 2) + " N (the thickness part's waves and "
                + "form drag). Side force and induced drag are not included."));
            // The regression row is filled only when both values are present. Otherwise it shows
            // the reason from DsyhsUnavailable, or "no value".
            rows.Add(KeyValue("DSYHS check", heel.DsyhsResiduaryDeltaN is { } d
                    && heel.DsyhsConventionResiduaryDeltaN is { } dc
                ? $"residuary {Signed(d, 2)} N (thin-ship {Signed(dc, 2)} N, the same split)"
                : "not shown: " + (heel.DsyhsUnavailable ?? "no value"),
                "The Delft Systematic Yacht Hull Series regression for the change in residuary "
                + "resistance with heel (Keuning & Katgert 2010, fitted at 20 deg), shown only for "
                + "canoe bodies inside the series' range (Kleijweg 2016, Table 2.2). Both numbers "
                + "split off friction as DSYHS does: ITTC-57 (Rn on 0.7 Lwl) on the change in wetted "
                + "area at rest. The order of its difference terms (heeled minus upright, as "
                + "Kleijweg prints it) is still to be checked against the series' data."));
        }
        var notes = new List<string>();
        // The lift row needs a finite dynamic force and a positive weight; the weight is the
        // divisor behind the shown fraction.
        if (p.Support is { } sup && double.IsFinite(sup.DynamicN) && sup.WeightN > 0)
        {
            // The lever text is left out when the lever is not finite or the dynamic fraction is
            // below 5 % in magnitude. A lever of 0.1234 m reads ", 0.123 m ahead of the CG". A
            // lever shorter than half a millimetre, such as -0.0003 m, reads ", at the CG".
            var lift = double.IsFinite(sup.DynamicLeverM) && !(Math.Abs(sup.DynamicFraction) < 0.05)
                ? (Math.Abs(sup.DynamicLeverM) >= 0.0005
                    ? ", " + F(Math.Abs(sup.DynamicLeverM), "F3") + " m "
                        + (sup.DynamicLeverM > 0 ? "ahead of" : "behind") + " the CG"
                    : ", at the CG")
                : "";
            rows.Add(KeyValue("Lift",
                F(100.0 * sup.DynamicFraction, "F0") + " % of the weight" + lift,
                $"Weight {F(sup.WeightN, "G4")} N = buoyancy {F(sup.BuoyancyN, "G4")} N + dynamic "
                + $"lift {F(sup.DynamicN, "G4")} N. The position is the dynamic lift's line of action "
                + "from the CG; below 5 % of the weight it means little and is not shown."));
            // A captive point is held at its rest attitude, so its force residual is reported
            // instead of a balance.
            if (p.AttitudeFixed)
                notes.Add("⚠ Captive (fixed at rest): trim and sinkage not solved, so not balanced "
                    + "(residual " + F(sup.Residual, "G3") + " N).");
        }
        else if (p.AttitudeFixed)
            notes.Add("⚠ Captive (fixed at rest): trim and sinkage not solved.");
        // The label starts with a placeholder that ComputeCb overwrites. It joins the table only
        // for upright points.
        _cbValue = new Label { Text = "…", Wrap = WrapMode.Word };
        if (p.Heel is null)
            rows.Add(KeyValue("CB shift", _cbValue,
                "The centre of buoyancy at this attitude (hull volume below the calm "
                + "waterline) against the CB at rest. Buoyancy only: the dynamic lift that "
                + "also carries the hull at speed is not in it."));
        _detailHost.Content = new TableLayout(rows) { Spacing = new Size(10, 1) };
        // The heave-balance note applies only to free-running points. A residual fraction of
        // 0.0123 reads "1.23 % of the weight".
        if (!p.AttitudeFixed && p.HeaveBalance != HeaveBalance.Met)
            notes.Add($"⚠ Heave balance not met ({p.HeaveBalance}): residual "
                + F(p.HeaveResidualFraction * 100, "F2") + " % of the weight.");
        if (p.TrimAtWindowEdge)
            notes.Add("⚠ Trim at the edge of its search window: may not be an equilibrium.");
        if (p.Retried)
            notes.Add("Solved on the retry from a bow-up seed.");
        // The row's own flags come after the solver notes, and the details box is hidden when no
        // notes exist.
        notes.AddRange(r.Flags.Select(f => "⚠ " + f.Text));
        _details.Text = string.Join(Environment.NewLine, notes);
        _details.Visible = notes.Count > 0;
        // The plot marker is placed in the unit of the last sweep, not the unit now chosen in
        // Setup.
        _plot.SelectedX = Speeds.FromMetresPerSecond(p.Speed, _lastUnit);
        _prop.Select(p, r.V + " " + unit);
        // Centre-of-buoyancy work starts only when ShowAttitude returns a view for this row.
        if (ShowAttitude(r) is { } view)
            ComputeCb(view);
        if (FlowWanted)
            UpdateFlow();
        // GZ is recomputed only when its panel exists and can run. It is skipped when the speed
        // text recorded in _gzRunning already matches this row, and a null _gzRunning counts as a
        // mismatch.
        if (_gz is not null && _gzRun.Enabled && _gzRunning?.SpeedText != r.V + " " + unit)
            ComputeGz(false);
    }

    /// <summary>
    /// Non-negative values get an explicit plus sign, so Signed(3.14159, 2) gives "+3.14" and
    /// Signed(0, 1) gives "+0.0".
    /// </summary>
    internal static string Signed(double v, int dp)
    {
        return (v >= 0 ? "+" : "") + v.ToString("F" + dp, Inv);
    }

    /// <summary>
    /// Wraps plain text in a word-wrapping label and passes it to the label overload.
    /// </summary>
    internal static TableRow KeyValue(string key, string value, string? tip = null)
        => KeyValue(key, new Label { Text = value, Wrap = WrapMode.Word }, tip);

    /// <summary>
    /// The key is greyed with the disabled-text colour, and both cells carry the same tooltip. The
    /// value cell is set to scale so it takes the row's remaining width.
    /// </summary>
    internal static TableRow KeyValue(string key, Label value, string? tip = null)
    {
        var k = new Label { Text = key, TextColor = SystemColors.DisabledText, ToolTip = tip };
        value.ToolTip = tip;
        return new TableRow(new TableCell(k), new TableCell(value, true));
    }

    /// <summary>
    /// Starts two background tasks for the given view: the CB shift and the planing load. Each
    /// continuation runs on the UI thread and does nothing if _view has changed since. A failed CB
    /// computation shows "not available", while a failed planing load is simply ignored.
    /// </summary>
    void ComputeCb(AttitudeView view)
    {
        Task.Run(view.ComputeCb).ContinueWith(t => Eto.Forms.Application.Instance.AsyncInvoke(() =>
        {
            if (_view != view)
                return;
            if (t.Exception is not null)
            {
                if (_cbValue is not null)
                    _cbValue.Text = "not available";
                return;
            }
            view.ApplyCb(t.Result);
            if (_cbValue is not null)
            {
                // The shift is converted from metres to millimetres with directions: (-0.0042,
                // 0.0015) reads "4.2 mm aft, 1.5 mm up from rest".
                _cbValue.Text = view.CbShift is (var sx, var sz)
                    ? $"{F(Math.Abs(sx) * 1000.0, "F1")} mm {(sx < 0 ? "aft" : "forward")}, "
                        + $"{F(Math.Abs(sz) * 1000.0, "F1")} mm {(sz < 0 ? "down" : "up")} from rest"
                    : "not available";
            }
            // The redraw lets the viewport show the CB just applied to the view.
            Doc?.Views.Redraw();
        }));
        Task.Run(view.ComputePlaningLoad).ContinueWith(t => Eto.Forms.Application.Instance.AsyncInvoke(() =>
        {
            if (_view != view || t.Exception is not null)
                return;
            view.ApplyPlaningLoad(t.Result);
            Doc?.Views.Redraw();
        }));
    }
    /// <summary>
    /// Only Brep, Extrusion, SubD and Mesh objects count as hull candidates, so curves or points in
    /// the selection do not affect the count of one.
    /// </summary>
    static bool IsHullGeometry(global::Rhino.DocObjects.RhinoObject o)
        => o.Geometry is global::Rhino.Geometry.Brep or global::Rhino.Geometry.Extrusion or global::Rhino.Geometry.SubD or global::Rhino.Geometry.Mesh;

    void UseSelection()
    {
        var doc = Doc;
        if (doc is null)
            return;
        var sel = doc.Objects.GetSelectedObjects(false, false).Where(IsHullGeometry).ToList();
        // When zero or several candidates are selected, the current hull is kept and a red message
        // explains what to select.
        if (sel.Count != 1)
        {
            _hullLabel.Text = sel.Count == 0
                ? "Select the hull (a polysurface, surface, SubD or mesh) in the viewport, then click "
                    + "'Use selected object'."
                : $"{sel.Count} objects are selected. Select only the hull.";
            _hullLabel.TextColor = Colors.Red;
            return;
        }
        var o = sel[0];
        var changed = o.Id != _hullId;
        // A different hull invalidates the sweep shown: clear it and offer a fresh one.
        if (changed && (_results.Count > 0 || _failures.Count > 0))
        {
            SetStale(true, "A different hull was chosen since this sweep");
            _grid.UnselectAll();
            ClearView();
            ClearGz();
            _prop.Clear("A different hull was chosen: run the sweep for a propeller.");
            _sail.Clear("A different hull was chosen: run the sweep for the sail polar.");
        }
        // True only when the first hull is chosen after measured data has already been entered.
        var newHull = _hullId == Guid.Empty && _measured.Count > 0;
        // Re-choosing the same hull leaves the propeller and sail panels as they are.
        // FlushPropeller runs before they are overwritten with the new hull's stored state.
        if (o.Id != _hullId)
        {
            FlushPropeller();
            _prop.Deserialise(o.Attributes.GetUserString(PropKey));
            _sail.Deserialise(o.Attributes.GetUserString(SailKey));
        }
        _hullId = o.Id;
        // Flooding and criteria are reread from the object on every call, even for the same hull.
        _flood = ParseFlood(o.Attributes.GetUserString(FloodKey));
        LoadCriteria(o.Attributes.GetUserString(CriteriaKey));
        UpdateFloodLabel();
        var carried = MeasuredData.Deserialise(o.Attributes.GetUserString(MeasuredKey));
        // Measured data stored on the object replaces the current data, unless this is that first
        // hull and nothing is stored on it. In that case the data already entered is written onto
        // the object instead of being lost.
        if (carried.points.Count > 0 || !newHull)
            (_measuredName, _measured) = carried;
        if (newHull && carried.points.Count == 0)
            StoreMeasured(_measuredName, _measured);
        else
            UpdatePlot();
        var name = string.IsNullOrEmpty(o.Attributes.Name) ? "(unnamed)" : o.Attributes.Name;
        // The label shows "(unnamed)", while _hullName, which is copied into the sweep results,
        // falls back to "unnamed" plus the object's description.
        _hullName = string.IsNullOrEmpty(o.Attributes.Name) ? "unnamed " + o.ShortDescription(false) : name;
        _hullLabel.Text = $"{name}: {o.ShortDescription(false)}, " +
                          $"layer {doc.Layers[o.Attributes.LayerIndex].Name}, units {doc.ModelUnitSystem}";
        _hullLabel.TextColor = SystemColors.ControlText;
        _highlight.Enabled = true;
        UpdateUnitsText();
        UpdateStaticMarks();
        UpdateHeader();
        // Clearing the key means the last hull check no longer matches any input key, which
        // ShowHullReport sets from InputKey.
        _checkedKey = "";
        // _quiet, which ApplyConfiguration also raises, suppresses the hull check.
        if (!_quiet)
            CheckHull();
    }

    /// <summary>
    /// Selects only the hull in the viewport, or reports that the object has gone from the
    /// document.
    /// </summary>
    void Highlight()
    {
        var doc = Doc;
        var o = doc?.Objects.FindId(_hullId);
        if (doc is null || o is null)
        {
            _hullLabel.Text = "The chosen hull is no longer in the document.";
            return;
        }
        doc.Objects.UnselectAll();
        o.Select(true);
        doc.Views.Redraw();
    }

    /// <summary>
    /// Takes a snapshot of the Setup controls. A form index of -1 (nothing chosen) is clamped to 0,
    /// and the spacing is zero for a monohull. The viscosity box holds multiples of 1e-6, so 1.19
    /// becomes 1.19e-6, and gravity is the standard 9.80665. A null CG means the CG is assumed.
    /// </summary>
    HullInput ReadInput() => new()
    {
        Forward = (ForwardAxis)_forward.SelectedIndex,
        Form = (HullForm)Math.Max(0, _form.SelectedIndex),
        Catamaran = _config.SelectedIndex == 1,
        SpacingModel = _config.SelectedIndex == 1 ? _spacing.Value : 0,
        FloatToMass = _loading.SelectedIndex == 0,
        MassKg = _mass.Value,
        WaterlineModelZ = _waterline.Value,
        Water = new Water(_density.Value, _viscosity.Value * 1e-6, 9.80665, 0),
        CentreOfGravity = CgAssumed
            ? null
            : new global::Rhino.Geometry.Point3d(_cgX.Value, _cgY.Value, _cgZ.Value),
        // A catamaran is solved upright: the heel box is not read then, so zero stands.
        HeelDeg = _config.SelectedIndex == 1 ? 0 : _heel.Value,
    };

    // Formats with the invariant culture, so every table shows numbers the same way;
    // NaN shows as empty.
    internal static string F(double v, string fmt) => double.IsNaN(v) ? "" : v.ToString(fmt, Inv);

    /// <summary>
    /// Run works in this order: check the hull, the licence and the speeds, read the inputs, drop
    /// any pending hull check, clear the displays, and prepare a new setup. Only then are the
    /// results reset, the controls locked and the asynchronous sweep started.
    /// </summary>
    void Run()
    {
        var doc = Doc;
        if (doc is null)
            return;
        // Guid.Empty means no hull has been chosen; a hull deleted since it was chosen also ends
        // here.
        var obj = _hullId == Guid.Empty ? null : doc.Objects.FindId(_hullId);
        if (obj is null)
        {
            UpdateSweepStatus("Choose the hull first: select it, then 'Use selected object'.");
            _tabs.SelectedIndex = 0;
            return;
        }
        // The licence dialog opens only when the current licence check fails, and the sweep stops
        // if the dialog also fails.
        if (!UpdateLicence() && !LicenceDialog())
        {
            UpdateSweepStatus("A licence key is needed to run a sweep.");
            return;
        }
        var unit = SelectedUnit;
        IReadOnlyList<double> speeds;
        try
        {
            // Speeds are entered in the display unit and converted to metres per second. Range
            // throws ArgumentException for a bad range, and its message becomes the status text.
            speeds = Speeds.Range(_vFrom.Value, _vTo.Value, _vStep.Value)
                .Select(v => Speeds.ToMetresPerSecond(v, unit)).ToArray();
        }
        catch (ArgumentException e)
        {
            UpdateSweepStatus(e.Message);
            return;
        }
        var input = ReadInput();
        _checkTimer.Stop();   // a hull check still in flight
        _checkGen++;          // is discarded when it arrives,
        _checking = false;    // and its flag clears here
        ClearView();
        ClearGz();
        _prop.Clear("");
        _sail.Clear("");
        // The old setup is disposed before preparing the new one, so a failed Prepare leaves
        // _setup null with the displays already cleared.
        _setup?.Dispose();
        _setup = null;
        try
        {
            _setup = HullSetup.Prepare(doc, obj.Geometry, input);
        }
        catch (Exception e) when (e is HullGeometryException or QuickWakeException or DllNotFoundException)
        {
            UpdateSweepStatus(e is DllNotFoundException ? "michell_capi.dll was not found next to " +
                                                          "QuickWake.rhp." : e.Message);
            return;
        }

        // The generation counter advances only after Prepare succeeds.
        _sweepGen++;

        // Tells the propeller and sail panels whether these results belong to a different hull
        // from the previous sweep's.
        var newResultHull = obj.Id != _resultHullId;
        _resultHullId = obj.Id;
        _resultHullName = _hullName;
        // The speed formatter reads _lastUnit when it is called, so it uses the unit assigned just
        // below.
        _prop.NewSweep(_setup, newResultHull, v => F(Speeds.FromMetresPerSecond(v, _lastUnit), "F2")
            + " " + UnitShort(_lastUnit));
        _sail.NewSetup(_setup, newResultHull);
        ApplyConfiguration();
        _gzRun.Enabled = true;   // the model exists from here on, whatever
                                 // gets said about how it was built
        _lastInput = input;
        _lastUnit = unit;
        _vColumn.HeaderText = "V (" + UnitShort(unit) + ")";
        SetStale(false, "Inputs changed since this sweep");
        ShowHullReport();
        // The lists are emptied while _running is still false, so ShowSelected(null) shows the "No
        // results yet" title.
        _rows.Clear();
        _results.Clear();
        _failures.Clear();
        ShowSelected(null);
        UpdatePlot();
        _progress.MinValue = 0;
        _progress.MaxValue = speeds.Count;
        _progress.Value = 0;
        _sweepCount = speeds.Count;
        _sweepStarted = DateTime.Now;
        _running = true;
        _lastFixed = _attitude.SelectedIndex == 1;
        UpdateHeader();
        // Setup and hull selection stay disabled for the whole sweep, so the inputs cannot change
        // under it. Hull edits made meanwhile are kept in _editedDuringSweep and handled once the
        // sweep ends.
        _setupContent.Enabled = false;
        _useSelection.Enabled = false;
        _run.Enabled = false;
        _cancel.Enabled = true;
        _export.Enabled = false;
        _tabs.SelectedIndex = 1;
        UpdateSweepStatus();
        UpdateCgNote();
        UpdateStaticMarks();
        _cts = new CancellationTokenSource();
        _editedDuringSweep = null;
        _lastFixed = _attitude.SelectedIndex == 1;
        var fixedAtRest = _lastFixed;
        // The solver is chosen once: the heel solver for a heeled setup, otherwise the fixed or
        // free hull solver. fixedAtRest is a local copy, so changing the attitude box mid-sweep
        // does not affect the solves already queued.
        var heel = _setup!.Heel;
        var hull = _setup.Hull;
        // The task is not awaited. Each point or failure is posted to the UI thread through
        // AsyncInvoke, and _threads sets the parallelism.
        _ = SpeedSweep.RunAsync(
                heel is { } hh
                    ? (Func<double, SpeedPoint>)(v => hh.Solve(v, fixedAtRest, 0))
                    : v => fixedAtRest ? hull.SolveFixed(v, 0, 0) : hull.Solve(v),
                speeds, (int)_threads.Value,
                p => Eto.Forms.Application.Instance.AsyncInvoke(() => AddPoint(p)),
                f => Eto.Forms.Application.Instance.AsyncInvoke(() => AddFailure(f)),
                _cts.Token)
            .ContinueWith(_ => Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                // The continuation runs however the sweep ended. It unlocks the controls and
                // allows export only when at least one speed solved.
                _running = false;
                _setupContent.Enabled = true;
                _useSelection.Enabled = true;
                _cancel.Enabled = false;
                _export.Enabled = _results.Count > 0;
                UpdateSpeedCount();
                // "Cancelled" appears only when the token was actually cancelled; otherwise the
                // status reads "Done".
                UpdateSweepStatus(_cts?.IsCancellationRequested == true ? "Cancelled" : "Done");
                UpdateHeader();
                _prop.SweepPointsChanged(_results, true);
                // A hull edit recorded during the sweep is handled now, with its description
                // marked as made during the sweep.
                var changed = _editedDuringSweep;
                if (changed is not null)
                {
                    _editedDuringSweep = null;
                    HullEdited(changed + " (during the sweep)");
                }
            }));
    }

    /// <summary>
    /// Before any sweep (_sweepCount 0), a given state is shown as it is. While running with no
    /// state, the text reads like "Solving 7/20 · 6 solved · 1 failed · 12 s". Otherwise it reads
    /// like "Done · 19 of 20 solved · 1 failed · 40 s".
    /// </summary>
    void UpdateSweepStatus(string? state = null)
    {
        if (_sweepCount == 0 && state is not null)
        {
            _sweepStatus.Text = state;
            return;
        }
        var done = _results.Count + _failures.Count;
        var elapsed = (DateTime.Now - _sweepStarted).TotalSeconds.ToString("F0", Inv) + " s";
        var failed = _failures.Count > 0 ? $" · {_failures.Count} failed" : "";
        _sweepStatus.Text = state is null && _running
            ? $"Solving {done}/{_sweepCount} · {_results.Count} solved{failed} · {elapsed}"
            : $"{state ?? "Done"} · {_results.Count} of {_sweepCount} solved{failed} · {elapsed}";
    }

    /// <summary>
    /// False without a prepared setup; a catamaran is recognised by a positive spacing in that
    /// setup.
    /// </summary>
    bool IsCatamaran => _setup is { CatamaranSpacing: > 0 };

    bool IsHeeled => _setup?.Heel is not null;

    /// <summary>
    /// Brings the configuration box into line with the prepared setup and turns off the
    /// flow displays that are not available for it.
    /// </summary>
    void ApplyConfiguration()
    {
        var cat = IsCatamaran;
        var heel = IsHeeled;
        // The index is set with _quiet raised, the same flag that keeps UseSelection from running
        // a hull check.
        if (cat && _config.SelectedIndex != 1)
        {
            _quiet = true;
            _config.SelectedIndex = 1;
            _quiet = false;
            _spacingLabel.Visible = _spacing.Visible = true;
        }
        // Each pair is a checkbox and whether to force it off. A forced box is unchecked and
        // disabled. The free surface is never forced off, streamlines and pressure are forced off
        // for a heeled setup, and the disc for a catamaran or heeled setup.
        foreach (var (box, off) in new[]
        {
            (_showSurface, false), (_showStreamlines, heel), (_showPressure, heel), (_showDisc, cat || heel),
        })
        {
            if (off)
                box.Checked = false;
            box.Enabled = !off;
        }
        _flowStatus.Text = FlowIdleText;
    }

    /// <summary>
    /// The text is empty for an upright monohull, and the heeled text takes precedence over the
    /// catamaran one.
    /// </summary>
    string FlowIdleText =>
        !IsHeeled
            ? (IsCatamaran
                ? "Catamaran: the free surface, streamlines and Cp add the two demihulls' "
                    + "linear fields; the propeller inflow is not available."
                : "")
            : "Heeled: streamlines, Cp and propeller inflow are not available (the solver's "
                + "flow is the equivalent symmetric hull's); the free surface shows that "
                + "hull's waves around the heeled hull.";

    /// <summary>
    /// Null unless the prepared setup is a catamaran.
    /// </summary>
    string? CatamaranWarning => IsCatamaran ? CatamaranNote(_setup!.CatamaranSpacing) : null;

    /// <summary>
    /// Formats the centre-to-centre spacing in metres to three decimals in front of a fixed
    /// caution.
    /// </summary>
    static string CatamaranNote(double spacing) =>
        "Catamaran, " + F(spacing, "F3") + " m centre to centre: the solver's hull-interference "
        + "model is less validated than the monohull method (8 Oct 2026 tank comparisons: "
        + "Wigley catamarans 8 % low, NPL 4a 10-12 % low, Series 60 3-16 % high in resistance). "
        + "A free running attitude is one demihull's, with no lift interaction between the hulls. "
        + "Treat it as indicative.";

    /// <summary>
    /// Does nothing without a prepared setup. Otherwise it copies the report notes into
    /// _sweepNotes, shows the report, and records the current input key as the one this report
    /// matches.
    /// </summary>
    void ShowHullReport()
    {
        if (_setup is null)
            return;
        var (notes, report, summary, tip) = HullReport(_setup);
        _sweepNotes.Clear();
        _sweepNotes.AddRange(notes);
        ShowSetupReport(notes, report, summary, tip);
        _checkedKey = InputKey();
        UpdateHeader();
    }
}
