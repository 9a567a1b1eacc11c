using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using QuickWake.Core;
using QuickWake.Rhino.Display;
using QuickWake.Rhino.Geometry;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace QuickWake.Rhino.UI;

public partial class QuickWakePanel : Panel
{
    /// <summary>The Hull section: the notes on the hull, the hydrostatics report, a one-line summary and the tooltip for the notes.</summary>
    (List<string> Notes, string Report, string Summary, string Tip) HullReport(HullSetup setup)
    {
        // Every hull note gets the warning prefix and a closing full stop, so each reads as its
        // own sentence in the list.
        ExtractedHull h = setup.Extracted;
        List<string> notes = new();
        notes.AddRange(h.Notes.Select(n => $"⚠ Hull: {n}."));
        // The caveat goes on the last hull note only, so it reads once after the list. The guard
        // is needed because ^1 throws on an empty list.
        if (h.Notes.Count > 0) notes[^1] += " Check the mesh before relying on the results.";
        // Asymmetry is judged only when a full hull was given. The threshold is 0.5 % of area; a
        // fraction of 0.0123 prints as "1.23 %".
        if (h.WasFullHull && h.AsymmetryFraction > 0.005)
            notes.Add($"⚠ Hull: port and starboard differ by {F(h.AsymmetryFraction * 100, "F2")} % in area; QuickWake solves a symmetric hull.");
        // always listed: the limits of the validated range
        notes.AddRange(ValidationDomain.HullFlags(setup.Hydrostatics).Select(f => $"⚠ {f.Text}"));
        // A positive spacing is what marks a catamaran here; a monohull has zero.
        if (setup.CatamaranSpacing > 0)
            notes.Add($"⚠ Catamaran, {F(setup.CatamaranSpacing, "F3")} m apart: indicative only (hover for the tank comparison).");

        HeelCase? heel = setup.Heel;
        if (heel is not null)
        {
            notes.Add($"⚠ Heel {F(heel.Geometry.HeelDeg, "F1")} deg: bare canoe body in calm water at zero leeway; the thickness part only (no side force, induced drag or camber waves). Not yet validated against heeled tank data.");
            if (setup.Hydrostatics.PlaningForm)
                notes.Add("⚠ Heel on a planing hull: outside the method's range (asymmetric planing lift is not modelled).");
            if (heel.Geometry.SplitStations > 0)
                notes.Add($"⚠ Heel: {heel.Geometry.SplitStations} stations are cut into pieces by the water (a chine or the deck edge immersed); the thickness reading is weakest there.");
        }

        string report = "Hydrostatics in the solver frame (metres, +x forward, +z up):" + Environment.NewLine
            + string.Join(Environment.NewLine, setup.Describe());
        Hydrostatics hydro = setup.Hydrostatics;
        string summary = $"Lwl {F(hydro.LengthWl, "G4")} m, {(hydro.PlaningForm ? "planing" : "displacement")} form";
        // The tooltip is null for a monohull. ShowSetupReport assigns it unconditionally, so this
        // clears a tooltip left by an earlier catamaran check.
        return (notes, report, summary, setup.CatamaranSpacing > 0 ? CatamaranNote(setup.CatamaranSpacing) : null);
    }

    void ShowSetupReport(IReadOnlyList<string> notes, string report, string summary, string tip)
    {
        // True only when the notes go from none to some. The section then opens once, and a person
        // who closed it is not overridden on every recheck.
        bool newNote = notes.Count > 0 && _setupNoteCount == 0;
        _setupNotes.Text = string.Join(Environment.NewLine, notes);
        _setupNotes.TextColor = WarningInk;
        _setupNotes.Visible = notes.Count > 0;
        _setupNotes.ToolTip = tip;
        // The stored count is what the next call tests for the none-to-some change.
        _setupNoteCount = notes.Count;
        _hullReport.Text = report;
        _hullReportSummary = summary;
        if (newNote) _reportSection.Open = true;      // visible in the shrunk page, not tucked inside a closed section
        _reportSection.Refresh();
    }

    /// <summary>Everything the hull check depends on, so the same inputs are not checked twice.</summary>
    string InputKey() => string.Join("|",
        _hullId, _forward.SelectedIndex, _form.SelectedIndex, _config.SelectedIndex,
        _spacing.Value.ToString("R", Inv), _loading.SelectedIndex, _mass.Value.ToString("R", Inv),
        _waterline.Value.ToString("R", Inv), _cgMode.SelectedIndex, _cgX.Value.ToString("R", Inv),
        _cgY.Value.ToString("R", Inv), _cgZ.Value.ToString("R", Inv), _density.Value.ToString("R", Inv),
        _viscosity.Value.ToString("R", Inv), _heel.Value.ToString("R", Inv), Doc?.ModelUnitSystem);

    /// <summary>Check the chosen hull once the fields settle. The check itself runs off the UI thread, past a settling pause, since it builds the stations and both body plans.</summary>
    void ScheduleHullCheck()
    {
        // No check during programmatic updates, while a sweep runs, or before a hull has been
        // chosen.
        if (_quiet || _running || _hullId == Guid.Empty) return;
        _checkTimer.Stop();              // restart: checks once the fields have been quiet a moment
        _checkTimer.Start();
    }

    void CheckHull()
    {
        _checkTimer.Stop();
        var doc = Doc;
        // The hull may have been deleted since it was chosen, and the timer can fire after a sweep
        // has started.
        var obj = _hullId == Guid.Empty ? null : doc?.Objects.FindId(_hullId);
        if (doc is null || obj is null || _running) return;

        string key = InputKey();
        // UseSelection clears _checkedKey to force a fresh check. ShowHullReport sets it after a
        // sweep, so the swept inputs are not analysed again.
        if (key == _checkedKey) return;                 // the settled inputs already have an analysis
        // Each check takes a new generation, and the number travels with the result. Run also
        // bumps _checkGen, so a check in flight when a sweep starts is outrun by it.
        int gen = ++_checkGen;
        // The geometry copy and the inputs are taken here on the UI thread, so the worker touches
        // neither the document object nor the controls.
        GeometryBase geom = obj.Geometry.Duplicate();
        HullInput input = ReadInput();

        _checking = true;                               // heading shows "checking..." until it lands
        _reportSection.Refresh();
        Task.Run(() =>
        {
            using HullSetup setup = HullSetup.Prepare(doc, geom, input);
            return HullReport(setup);
        }).ContinueWith(t => OnSetupReport(gen, key, t));
    }

    /// <summary>Live-updating plot from a background solve: the point goes in, sorted by speed, and every part redraws.</summary>
    void AddPoint(SpeedPoint p)
    {
        _results.Add(p);
        ResistanceLedger l = p.Resistance;
        IReadOnlyList<DomainFlag> flags = ValidationDomain.PointFlags(_setup.Hydrostatics, p);
        bool doubtful = p.IsDoubtful;
        // One extra note for a doubtful point. For example, two domain flags on a doubtful point
        // show 3.
        int notes = flags.Count + (doubtful ? 1 : 0);
        // R_T splits into friction, wave and the rest; for example 1000 − 600 − 300 leaves 100 N.
        // P_E is R_T × V, so 1200 N at 3 m/s is 3600 W before conversion to the chosen unit.
        InsertRow(new Row
        {
            Point = p,
            Flags = flags,
            Speed = p.Speed,
            V = F(Speeds.FromMetresPerSecond(p.Speed, _lastUnit), "F2"),
            Rt = F(l.Total, "G5"),
            Trim = F(p.TrimDeg, "F2"),
            Heave = F(p.HeaveM * 1000, "F1"),
            Notes = notes,
            Pe = F(Powers.FromWatts(l.Total * p.Speed, Power), "G4"),  // towing power at this speed
            Fn = F(p.FnLength, "F3"),
            Fnv = F(p.FnVolume, "F3"),
            Rf = F(l.Friction, "G4"),                                  // the breakdown: friction
            Rw = F(l.Wave, "G4"),                                      // wave making
            Rrest = F(l.Total - l.Friction - l.Wave, "G4"),            // the rest
        });
        // complete: false while the sweep is still running; Run's continuation sends the final
        // call with true.
        _prop.SweepPointsChanged(_results, complete: false);
    }

    void AddFailure(SweepFailure f)
    {
        _failures.Add(f);
        // A failed speed has no Point, so selecting its row shows the failure message instead of
        // details.
        InsertRow(new Row
        {
            Speed = f.Speed,
            V = F(Speeds.FromMetresPerSecond(f.Speed, _lastUnit), "F2"),
            Rt = "failed",
            Failure = f.Message,
        });
    }

    /// <summary>One row of the results grid: a solved speed, or a failed one with its message.</summary>
    sealed class Row
    {
        public SpeedPoint? Point { get; init; }
        public IReadOnlyList<DomainFlag> Flags { get; init; } = Array.Empty<DomainFlag>();
        public double Speed { get; init; }
        public string V { get; init; } = "";
        public string Rt { get; init; } = "";
        public string Trim { get; init; } = "";
        public string Heave { get; init; } = "";
        public string Pe { get; set; } = "";
        public string Fn { get; init; } = "";
        public string Fnv { get; init; } = "";
        public string Rf { get; init; } = "";
        public string Rw { get; init; } = "";
        public string Rrest { get; init; } = "";
        public int Notes { get; init; }
        public string? Failure { get; init; }
    }

    /// <summary>Keep the grid sorted by speed, then refresh the status and redraw the plot around the new point.</summary>
    void InsertRow(Row row)
    {
        // Stops at the first row not slower. A new row goes before any existing row of equal
        // speed, and the grid stays in ascending speed order.
        int at = 0;
        while (at < _rows.Count && _rows[at].Speed < row.Speed) at++;
        _rows.Insert(at, row);
        // Solved and failed speeds both count, so the bar reaches its maximum (the number of
        // speeds) when every speed is done.
        _progress.Value = _results.Count + _failures.Count;
        UpdateSweepStatus();
        UpdatePlot();
        UpdateHeader();
    }

    void UpdatePlot()
    {
        // SelectedIndex is −1 with nothing chosen; the first quantity is used then.
        int q = Math.Max(0, _plotQuantity.SelectedIndex);
        // Weight = mass × g, doubled for a catamaran; 1000 kg on a monohull gives 9806.65 N. With
        // no setup the mass is NaN, so weight ratios drop out of the measured points.
        double weight = (_setup?.Hydrostatics.Mass ?? double.NaN) * (IsCatamaran ? 2 : 1) * (_lastInput?.Water.Gravity ?? 9.80665);
        _plot.Title = _plotQuantity.Items[q].Text;
        _plot.XLabel = "V (" + UnitShort(_lastUnit) + ")";
        List<PlotView.Pt> measured = MeasuredMismatch ? new() : _measured
            .Where(m => HasMeasuredValue(q, weight, m))                   // column ratios need a real weight
            .Select(m => MeasuredPt(q, weight, m)).ToList();
        _plot.MeasuredLabel = string.IsNullOrEmpty(_measuredName) ? "measured" : $"measured ({_measuredName})";
        // difference needs both axes in the same quantity: say what it is, rather than printing a ratio as though it were behaviour
        _plot.RelativeDifference = q is 0 or 1 or 4;
        // Trim (2) differs in degrees and heave (3) in millimetres. Quantities 0, 1 and 4 are
        // compared as fractions, so they carry no unit.
        _plot.DifferenceUnit = q switch { 2 => "deg", 3 => "mm", _ => "" };
        _plot.SetPoints(_results.Select(p => CurvePt(q, weight, p))
            .Concat(_failures.Select(FailurePt)), measured);
        _measuredSummary.Text = MeasuredComparison(q, measured);
    }

    /// <summary>The measured-against-predicted read under the chart: the mean and mean absolute difference over the speeds that can be compared.</summary>
    string MeasuredComparison(int q, IReadOnlyList<PlotView.Pt> measured)
    {
        _measuredSummary.ToolTip = null;
        // No measured data: an empty line under the chart.
        if (_measured.Count == 0) return "";
        string who = string.IsNullOrEmpty(_measuredName) ? "Measured" : $"Measured ({_measuredName})";
        string head = $"{who}: {_measured.Count} speeds";
        if (MeasuredMismatch) return head + " for the chosen hull; the results shown are another hull's. Run the sweep to compare.";
        if (measured.Count == 0)
            return head + $"; none for {_plotQuantity.Items[q].Text}" + (q == 4 && _setup == null ? " (needs a sweep for the weight)" : "") + ".";

        // flagged points and failures carry NaN, so the comparison interpolates between solved speeds only
        var solved = _plot.Points.Select(p => (p.X, p.Flagged ? double.NaN : p.Y)).ToList();
        bool relative = q is 0 or 1 or 4;
        // In relative mode mean and meanAbs are fractions, printed ×100 below.
        var (n, mean, meanAbs) = MeasuredData.Compare(solved, measured.Select(p => (p.X, p.Y)), relative);

        // If every solved value is non-finite, nothing usable has been solved yet, so the prompt
        // is to run a sweep.
        if (n == 0)
            return head + (solved.All(p => !double.IsFinite(p.Item2)) ? "; run a sweep to compare." : "; none along the solved line (outside the speed range, or next to failed or flagged speeds).");
        // Measured points that fell outside the solved line or next to a gap.
        int skipped = measured.Count - n;
        string unit = q switch { 2 => " deg", 3 => " mm", _ => "" };
        // The three-part format forces a sign and prints zero bare. A relative mean of 0.034 reads
        // "+3.4 %"; trim keeps three decimals, heave one.
        string D(double v) => relative ? F(v * 100, "+0.0;-0.0;0.0") + " %" : F(v, q == 3 ? "+0.0;-0.0;0.0" : "+0.000;-0.000;0.000") + unit;
        string A(double v) => relative ? F(v * 100, "0.0") + " %" : F(v, q == 3 ? "0.0" : "0.000") + unit;
        _measuredSummary.ToolTip = $"QuickWake minus measured, interpolated between solved speeds" + (skipped > 0 ? $"; {skipped} not compared (outside the solved range, or next to a failed or flagged speed)." : ".");
        return $"{who}, {n} of {_measured.Count} speeds compared: QuickWake minus measured mean {D(mean)}, mean absolute {A(meanAbs)}.";
    }

    /// <summary>The shown points belong to a different hull (the selection moved off the one that was swept): overlaying this hull's measured data on another hull's prediction compares nothing real, so the chart and the report say so instead of drawing a misleading difference.</summary>
    bool MeasuredMismatch => _measured.Count > 0 && (_results.Count > 0 || _failures.Count > 0) && _resultHullId != _hullId;

    void MeasuredDialog()
    {
        var dlg = new Dialog<bool> { Title = "Measured data", Padding = 12, Resizable = true };
        var name = new TextBox { Text = _measuredName, PlaceholderText = "e.g. towing tank 2024, model 1:10" };
        var vUnit = new DropDown(); vUnit.Items.Add("knots"); vUnit.Items.Add("m/s");
        // Defaults to the unit of the results shown, or to the one selected for the next sweep
        // when there are none, so pasted speeds match the chart axis.
        vUnit.SelectedIndex = (_results.Count > 0 || _failures.Count > 0 ? _lastUnit : SelectedUnit) == SpeedUnit.Knots ? 0 : 1;
        var rUnit = new DropDown(); rUnit.Items.Add("N"); rUnit.Items.Add("kN"); rUnit.SelectedIndex = 0;
        var area = new TextArea { Size = new Size(380, 220), Font = Eto.Drawing.Fonts.Monospace(9) }; area.AcceptsTab = true;
        var status = new Label { Wrap = WrapMode.Word };
        status.TextColor = Eto.Drawing.Colors.Red;
        var state = new MeasuredDialogState
        {
            VUnit = vUnit, RUnit = rUnit, Area = area, Owner = dlg, Name = name, Status = status, Panel = this,
            VWas = vUnit.SelectedIndex, RWas = rUnit.SelectedIndex,
        };
        state.Fill(_measured);
        var load = new Button { Text = "Load file..." };
        load.Click += state.OnBrowse;
        // unit changes re-render the columns in the new unit, so the text always reads in the units shown
        vUnit.SelectedIndexChanged += state.OnSpeedUnitChanged;
        rUnit.SelectedIndexChanged += state.OnResistanceUnitChanged;
        var save = new Button { Text = "Save" };
        save.Click += state.OnOk;
        var remove = new Button { Text = "Remove all" };
        remove.Click += state.OnClear;
        var cancel = new Button { Text = "Cancel" };
        cancel.Click += state.OnCancel;
        // Escape in the dialog acts as Cancel.
        dlg.AbortButton = cancel;

        var layout = new DynamicLayout { Spacing = new Size(6, 6) };
        layout.AddRow(new Label
        {
            Text = "One speed per line: V, R_T, trim (deg, bow up +), heave (mm, up +), w_n. Leave a column blank (or '-') where it was not measured. Paste from a spreadsheet (tabs, semicolons and decimal commas are fine) or load a CSV/TXT file. Lines starting with # are ignored.",
            Wrap = WrapMode.Word, Width = 380,
        });
        layout.AddSeparateRow(new Label { Text = "Name", VerticalAlignment = VerticalAlignment.Center }, name);
        layout.AddSeparateRow(new Label { Text = "Speed in", VerticalAlignment = VerticalAlignment.Center }, vUnit,
            new Label { Text = "R_T in", VerticalAlignment = VerticalAlignment.Center }, rUnit, null, load);
        layout.AddRow(area);
        layout.AddRow(status);
        layout.AddRow(new Label
        {
            Text = "The points are stored on the hull object and saved with the document. Compare like with like: the same scale, water and loading as the sweep.",
            Wrap = WrapMode.Word, Width = 380, Font = SystemFonts.Default(8),
        });
        layout.AddSeparateRow(remove, null, save, cancel);
        dlg.Content = layout;

        dlg.ShowModal(global::Rhino.UI.RhinoEtoApp.MainWindow);
    }

    /// <summary>Store on the hull object so the data travels with the document and the hull, and redraw.</summary>
    void StoreMeasured(string name, List<MeasuredPoint> points)
    {
        // The name is trimmed before it is stored and serialised.
        _measuredName = name.Trim();
        _measured = points;
        var doc = Doc;
        var obj = doc is null || _hullId == Guid.Empty ? null : doc.Objects.FindId(_hullId);
        if (obj is not null)
        {
            var attributes = obj.Attributes.Duplicate();
            // An empty list writes null, which removes the key from the object rather than storing
            // an empty record.
            attributes.SetUserString(MeasuredKey, points.Count == 0 ? null : MeasuredData.Serialise(_measuredName, points));
            doc.Objects.ModifyAttributes(obj, attributes, true);
        }
        UpdatePlot();
    }

    /// <summary>Testable entry for the measured data dialog: parses text given in the columns' own units, stores it on the selected hull, and returns any problems (unknown columns, unreadable numbers).</summary>
    public IReadOnlyList<string> SetMeasured(string text, SpeedUnit unit, double resistanceToN, string name)
    {
        var notes = new List<string>();
        List<MeasuredPoint> pts = MeasuredData.Parse(text, unit, resistanceToN, notes);
        // Nothing is stored when the parse reported any problem; the earlier data stays and the
        // problems are returned.
        if (notes.Count == 0) StoreMeasured(name, pts);
        return notes;
    }

    // read access for acceptance checks
    public int MeasuredCount => _measured.Count;
    public string MeasuredSummaryText => _measuredSummary.Text;
    public int PlotQuantity { get => _plotQuantity.SelectedIndex; set => _plotQuantity.SelectedIndex = value; }
    public PowerUnit PowerUnit { get => Power; set => _powerUnit.SelectedIndex = value == PowerUnit.Horsepower ? 1 : 0; }
    /// <summary>
    /// The header comes first, then one entry per grid row in speed order.
    /// </summary>
    public IReadOnlyList<string> PowerColumn => new[] { _peColumn?.HeaderText ?? "" }.Concat(_rows.Select(r => r.Pe)).ToList();
    /// <summary>Open a section by title prefix so scripted checks read what a person would see.</summary>
    public bool OpenSection(string title, bool open = true) { var s = _sections.FirstOrDefault(x => x.Title.StartsWith(title, StringComparison.Ordinal)); if (s is not null) s.Open = open; return s is not null; }
    /// <summary>The Propeller and Sailing tabs, for acceptance checks.</summary>
    public PropellerSection Propeller => _prop;
    public SailingSection Sailing => _sail;

    /// <summary>Write the waiting editor values to the hull at once: the save timer also does it, but a value still waiting is lost when the page closes.</summary>
    void FlushPropeller() { _propStore.Stop(); Store(PropKey, _propPending); Store(SailKey, _sailPending); _propPending = default; _sailPending = default; }
    void Store(string key, (Guid Id, string Settings)? pending)
    {
        // Passes only a pending value whose Settings is not null.
        if (pending is not { Settings: { } settings }) return;
        var doc = Doc;
        var obj = doc is null || pending.Value.Id == Guid.Empty ? null : doc.Objects.FindId(pending.Value.Id);
        if (obj is null || obj.Attributes.GetUserString(key) == settings) return;   // already stored: record no undo step
        var attributes = obj.Attributes.Duplicate();
        attributes.SetUserString(key, settings);
        // Recording is restored in finally, so a failure in ModifyAttributes cannot leave undo
        // switched off.
        bool was = doc.UndoRecordingEnabled;
        doc.UndoRecordingEnabled = false;        // blade count and detail are display choices, not model edits
        try { doc.Objects.ModifyAttributes(obj, attributes, true); }
        finally { doc.UndoRecordingEnabled = was; }
    }

    /// <summary>The per-speed flow view tracks the selected row: the scene is built for the selected speed off the UI thread, and a selection made meanwhile waits for the running build to finish.</summary>
    void UpdateFlow()
    {
        var setup = _setup;
        Row? row = _grid.SelectedItem as Row;
        if (setup is null || row?.Point is null)
        {
            _flowStatus.Text = "Select a solved speed to see its flow.";
            return;
        }
        // Bumped before the busy test, so a build already running finishes with an older id and
        // its scene is dropped.
        _flowRequest++;
        _bake.Enabled = false;                          // a command for the scene as it was
        // Cut at the first "  (" so status suffixes never pile up. The whole title is kept when
        // none is present.
        _selectedTitle.Text = _selectedTitle.Text.Split("  (", StringSplitOptions.None)[0] + "  (computing the flow...)";
        _flowStatus.Text = "";                          // the talk from the last scene does not follow this one to the screen
        if (_flowBusy) { _flowPending = true; return; } // one worker; the others wait on the newest row
        StartFlow(setup, row.Point);
    }

    /// <summary>One background job at a time. Inputs are captured on the UI thread (the hull geometry and the settings are not thread-safe to reach from a worker), and the finished scene is installed only if it is still the newest selection and the sweep that produced it still stands.</summary>
    void StartFlow(HullSetup setup, SpeedPoint point)
    {
        int id = _flowRequest;
        int gen = _sweepGen;
        double exag = Exaggeration;
        SurfaceColours colours = Colours;
        int perSide = StreamlinesPerSide;
        _flowBusy = true;
        Task.Run(() => FlowScene.Build(setup, point, exag, colours, perSide)).ContinueWith(t =>
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                _flowBusy = false;
                if (_flowPending)                        // a selection or setting arrived meanwhile: show that one, not this result
                {
                    _flowPending = false;
                    UpdateFlow();
                    return;
                }
                if (id != _flowRequest || gen != _sweepGen) return;   // superseded in the meantime
                _selectedTitle.Text = _selectedTitle.Text.Split("  (", StringSplitOptions.None)[0];
                // Failures are reported only after the staleness test, so an outdated build's
                // error never shows.
                if (t.Exception is not null)
                {
                    _flowStatus.Text = "Flow view failed: " + t.Exception.GetBaseException().Message;
                    return;
                }
                _scene = t.Result;
                // Uses the current exaggeration and colours, not the captured ones, since the
                // slider may have moved during the build.
                _scene.SetSurface(Exaggeration, Colours);
                // The scene is drawn for the swept hull, which may differ from the one now
                // selected.
                _conduit.ShowFlow(_scene, _resultHullId);
                Doc?.Views.Redraw();
                _bake.Enabled = true;
                ShowFlowStatus();
            }));
    }

    /// <summary>A rendering choice, never a re-solve: the stored scene takes the new exaggeration and colours.</summary>
    void ApplySurface()
    {
        _exaggerationValue.Text = "x" + Exaggeration.ToString("F1", Inv);
        if (_scene is null || IsComputingFlow) return;  // the next flow built takes this setting, not this overlay
        _scene.SetSurface(Exaggeration, Colours);
        Doc?.Views.Redraw();
        ShowFlowStatus();
    }
}
