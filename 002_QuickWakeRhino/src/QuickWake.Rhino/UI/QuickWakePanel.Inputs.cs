/*
 * Connects the panel's controls to their handlers and keeps the input section consistent as values
 * change. It shows only the inputs that apply to the chosen loading, CG mode and configuration,
 * validates the speed range, and marks results stale after an edit. Every numeric and choice input
 * feeds InputsChanged, which refreshes the sections, schedules a hull check and redraws the CG and
 * CB marks. The _quiet flag lets Configure and ConvertSpeedUnit set several inputs without each
 * assignment counting as a user edit. The file also converts speed and power units, builds the
 * results grid, and exposes Configure, StartSweep, SelectSpeed and ShowFlow to the Rhino commands.
 */
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.Geometry;
using QuickWake.Core;
using QuickWake.Rhino.Display;
using QuickWake.Rhino.Geometry;

namespace QuickWake.Rhino.UI;

public partial class QuickWakePanel : Panel
{
    /// <summary>
    /// Every call adds each handler again, so a second call would make every event do its work
    /// twice.
    /// </summary>
    void WireEvents()
    {
        _useSelection.Click += (s, e) => UseSelection();
        _highlight.Click += (s, e) => Highlight();
        _run.Click += (s, e) => Run();
        // Cancel only requests a stop, and _cts is null before any sweep. The button is disabled
        // so the request is not repeated while speeds already under way finish.
        _cancel.Click += (s, e) => { _cts?.Cancel(); _cancel.Enabled = false; UpdateSweepStatus("Cancelling: running speeds will finish first"); };
        _export.Click += (s, e) => Export();
        _gzRun.Click += (s, e) => ComputeGz(true);
        _gzPlot.HoverChanged += ShowHeeledAt;
        _floodPick.Click += (s, e) => RhinoApp.RunScript("_-QuickWakeDownflooding", false);
        _floodClear.Click += (s, e) => SetDownflooding(System.Array.Empty<Point3d>());
        // Item 0 is the automatic choice, so item i maps to CriteriaChoices[i - 1]. For example,
        // index 3 selects CriteriaChoices[2].
        _criteria.Items.Add("Automatic (by hull type)");
        foreach (QuickWake.Core.CriteriaSet set in CriteriaChoices)
            _criteria.Items.Add(QuickWake.Core.StabilityCriteria.Title(set));
        _criteria.SelectedIndex = 0;
        _criteria.SelectedIndexChanged += (s, e) =>
        {
            RefreshSections();
            // RefreshSections still runs for quiet changes, but the stored choice changes only on
            // a user pick.
            if (_quiet) return;
            int i = _criteria.SelectedIndex;
            // An index of -1 (no selection) is also treated as automatic, which is stored as null.
            _criteriaChoice = i <= 0 ? null : CriteriaChoices[i - 1];
            _criteriaEdit.Visible = _criteriaChoice == QuickWake.Core.CriteriaSet.Custom;
            StoreCriteria();
            // Picking Custom when no custom criteria exist opens the editor at once, so the set
            // does not start empty.
            if (_criteriaChoice == QuickWake.Core.CriteriaSet.Custom && _customCriteria.Count == 0)
                CustomCriteriaDialog();
            RefreshGzSummary();
        };
        _criteriaEdit.Click += (s, e) => CustomCriteriaDialog();
        _bake.Click += (s, e) => BakeWithDialog();
        _previewOn.CheckedChanged += (s, e) => PreviewChanged();
        _checkTimer.Elapsed += (s, e) => CheckHull();
        _headerNotes.Click += (s, e) => { _tabs.SelectedIndex = 0; _reportSection.Open = true; };
        _licenceLink.Click += (s, e) => LicenceDialog();
        _guideLink.Click += (s, e) => Application.Instance.Open("https://guide-site.example/guide/");
        _feedbackLink.Click += (s, e) => QuickWake.Rhino.Commands.QuickWakeFeedbackCommand.OpenMail();
        _licenceBanner.Click += (s, e) => LicenceDialog();
        // ShowFlow stores an exaggeration factor times 10, so 10 here corresponds to a factor of
        // 1.
        _resetScale.Click += (s, e) => _exaggeration.Value = 10;
        _exaggeration.ValueChanged += (s, e) => ApplySurface();
        _colours.SelectedIndexChanged += (s, e) => ApplySurface();
        // The plot's x value is in the last sweep's unit. It is converted because SelectSpeed
        // compares speeds in metres per second.
        _plot.PointClicked += x => SelectSpeed(QuickWake.Core.Speeds.ToMetresPerSecond(x, _lastUnit));
        _plotQuantity.SelectedIndexChanged += (s, e) => UpdatePlot();
        _measuredButton.Click += (s, e) => MeasuredDialog();
        // Checked is a nullable bool, so a null state counts as unchecked.
        _allColumns.CheckedChanged += (s, e) => { foreach (var c in _detailColumns) c.Visible = _allColumns.Checked == true; };
        _showHull.CheckedChanged += (s, e) => PreviewChanged();
        _showCg.CheckedChanged += (s, e) => PreviewChanged();
        _showCb.CheckedChanged += (s, e) => PreviewChanged();
        _showLift.CheckedChanged += (s, e) => PreviewChanged();
        _showSurface.CheckedChanged += (s, e) => PreviewChanged();
        _showStreamlines.CheckedChanged += (s, e) => PreviewChanged();
        _showPressure.CheckedChanged += (s, e) => PreviewChanged();
        foreach (int n in StreamDensities) _streamDensity.Items.Add($"{n} per side" + (n == FlowScene.DefaultStreamlines ? " (default)" : ""));
        // If the default density is not in StreamDensities, IndexOf returns -1 and nothing is
        // selected.
        _streamDensity.SelectedIndex = System.Array.IndexOf(StreamDensities, FlowScene.DefaultStreamlines);
        _streamDensity.SelectedIndexChanged += (s, e) =>
        {
            // Flow is recomputed only when streamlines are shown and a solved row is selected. It
            // also needs a computation already in progress or a density that differs from the
            // scene's, so re-picking the density already drawn does nothing.
            if (_showStreamlines.Checked == true && _grid.SelectedItem is Row row && row.Point != null
                && (IsComputingFlow || _scene?.StreamlinesPerSide != StreamlinesPerSide)) UpdateFlow();
        };
        _showDisc.CheckedChanged += (s, e) => PreviewChanged();
        // The self-propelled quantities are there only while the propeller check is on.
        _prop.CheckChanged += () =>
        {
            // Turning the check on moves a non-propeller plot to index 8, and turning it off moves
            // a propeller plot back to 0. Those index changes redraw through the
            // SelectedIndexChanged handler, so UpdatePlot is called directly only when the index
            // stays where it is.
            if (_prop.HasCheck && _plotQuantity.SelectedIndex < PropPlotBase) _plotQuantity.SelectedIndex = 8;
            else if (!_prop.HasCheck && _plotQuantity.SelectedIndex >= PropPlotBase) _plotQuantity.SelectedIndex = 0;
            else UpdatePlot();
        };
        _prop.DiskShown += ShowPropellerRings;
        // Each edit saves the pending settings with the hull they belong to and restarts the
        // shared timer, so FlushPropeller runs once after edits pause. The propeller and sail keep
        // separate pending values.
        _prop.SettingsChanged += () => { _propPending = (_hullId, _prop.Serialise()); _propStore.Stop(); _propStore.Start(); };
        _sail.SettingsChanged += () => { _sailPending = (_hullId, _sail.Serialise()); _propStore.Stop(); _propStore.Start(); };
        _propStore.Elapsed += (s, e) => FlushPropeller();
        _unit.SelectedIndexChanged += (s, e) => ConvertSpeedUnit();
        _powerUnit.SelectedIndexChanged += (s, e) => PowerUnitChanged();
        foreach (Control c in new Control[] { _forward, _form, _attitude, _config, _loading, _cgMode })
        {
            // Only DropDown and RadioButtonList controls in this list get a handler; any other
            // control type is skipped.
            if (c is DropDown d) d.SelectedIndexChanged += (s, e) => InputsChanged();
            else if (c is RadioButtonList r) r.SelectedIndexChanged += (s, e) => InputsChanged();
        }
        foreach (var n in new[] { _mass, _waterline, _cgX, _cgY, _cgZ, _density, _viscosity, _vFrom, _vTo, _vStep, _threads, _spacing, _heel })
            n.ValueChanged += (s, e) => InputsChanged();
    }

    void InputsChanged()
    {
        // Loading index 0 is the free float by mass, and any other index uses a fixed waterline.
        bool mass = _loading.SelectedIndex == 0;
        // The loading picks what is fixed: mass for a free float, a waterline for a fixed one.
        _massLabel.Visible = _mass.Visible = mass;
        _waterlineLabel.Visible = _waterline.Visible = !mass;
        // The CG inputs are shown only when a CG is given.
        bool cgVisible = !CgAssumed;
        _cgLabel.Visible = _cgX.Visible = _cgY.Visible = _cgZ.Visible = cgVisible;
        // Config index 1 is the twin hull, which shows the spacing input and turns off the heel
        // input.
        bool twin = _config.SelectedIndex == 1;
        _spacingLabel.Visible = _spacing.Visible = twin;
        _heel.Enabled = !twin;

        RefreshSections();
        ScheduleHullCheck();
        UpdateSpeedCount();
        UpdateCgNote();

        // Only a user edit made outside a sweep, with results or failures on show, marks them
        // stale.
        if (!_quiet && !_running && (_results.Count > 0 || _failures.Count > 0))
        {
            SetStale(true);
            // The warning is put in front of both the summary and the full text. _gzRun is
            // disabled right after, so later edits do not add the note again.
            if (_gz != null && _gzRun.Enabled)
            {
                const string note = "⚠ Inputs changed since this curve: run the sweep again, then compute it again.";
                _gzSummary.Text = note + Environment.NewLine + _gzSummary.Text;
                _gzFullText = note + Environment.NewLine + _gzFullText;
            }
            _gzRun.Enabled = false;
        }
        // This runs on every change, so the marks follow the stale state that was just set.
        UpdateStaticMarks();
    }

    void SetStale(bool stale, string why = "Inputs changed since this sweep")
    {
        _stale = stale;
        // Clearing the stale state empties the banner text and tooltip and hides the banner.
        _staleBanner.Text = stale ? $"⚠ Results stale: {why}. Run the sweep again." : "";
        _staleBanner.ToolTip = stale ? "The results shown, and the header above, are for the inputs of the last sweep, not the inputs as they are now." : null;
        _staleBanner.Visible = stale;
    }

    void UpdateSpeedCount()
    {
        try
        {
            // Speeds.Range reports a bad range with ArgumentException. The catch below shows that
            // message in red and disables Run.
            var vs = QuickWake.Core.Speeds.Range(_vFrom.Value, _vTo.Value, _vStep.Value);
            string unit = UnitShort(SelectedUnit);
            _speedCount.Text = $"{vs.Count} speeds, {vs[0].ToString("F2", Inv)} to {vs[^1].ToString("F2", Inv)} {unit}"
                               + (vs.Count > 60 ? ". That is a long sweep; a coarser step may do." : ".");
            _speedCount.TextColor = SystemColors.ControlText;
            // Run stays off while a sweep is running, even for a valid range.
            _run.Enabled = !_running;
        }
        catch (ArgumentException ex)
        {
            _speedCount.Text = ex.Message;
            _speedCount.TextColor = Colors.Red;
            _run.Enabled = false;
        }
    }

    void PowerUnitChanged()
    {
        Remember(SettingPowerUnit, _powerUnit.SelectedIndex);
        if (_peColumn != null) _peColumn.HeaderText = "P__E (" + Powers.Symbol(Power) + ")";
        foreach (var r in _rows)
            if (r.Point is { } point)
                r.Pe = F(Powers.FromWatts(point.Resistance.Total * point.Speed, Power), "G4");
        int sel = _grid.SelectedRow;
        // Resetting DataStore makes the grid read the new Pe text. The selected index is taken
        // before the reset and restored after, if it is still in range.
        _grid.DataStore = null;
        _grid.DataStore = _rows;
        if (sel >= 0 && sel < _rows.Count) _grid.SelectRow(sel);
        int quantity = _plotQuantity.SelectedIndex;
        // Item 1 is replaced so its text names the new power unit. The selected index is saved
        // first and put back after.
        _plotQuantity.Items.RemoveAt(1);
        _plotQuantity.Items.Insert(1, new ListItem { Text = PowerPlotItem });
        _plotQuantity.SelectedIndex = quantity;
        UpdatePlot();
        ShowSelected(_grid.SelectedItem as Row);
    }

    void ConvertSpeedUnit()
    {
        var unit = SelectedUnit;
        if (unit != _shownUnit)
        {
            // Quiet mode keeps each of the three assignments from marking results stale; a single
            // InputsChanged runs at the end.
            _quiet = true;
            foreach (var n in new[] { _vFrom, _vTo, _vStep })
                n.Value = Math.Round(QuickWake.Core.Speeds.FromMetresPerSecond(
                    QuickWake.Core.Speeds.ToMetresPerSecond(n.Value, _shownUnit), unit), 2);
            _quiet = false;
            _shownUnit = unit;
        }
        InputsChanged();
    }

    /// <summary>
    /// When no document is found, the labels say "model units".
    /// </summary>
    string ModelUnits() => Doc?.GetUnitSystemName(true, false, false, true) ?? "model units";

    void UpdateUnitsText()
    {
        string units = ModelUnits();
        _waterlineLabel.Text = "Waterline elevation, world Z (" + units + ")";
        _cgLabel.Text = "CG, world X / Y / Z (" + units + ")";
        _spacingLabel.Text = "Hull spacing (" + units + ", 0 = model)";
    }

    void UpdateCgNote()
    {
        string assumed = "";
        // The note needs the assumed CG mode, a finished setup and a last sweep that was given no
        // CG.
        if (CgAssumed && _setup != null && _lastInput?.CentreOfGravity is null)
        {
            // The value the last sweep used, in document units. When a design CG was given, the transform of the assumed point would say nothing about it.
            var h = _setup.Hydrostatics;
            // The point is in solver coordinates, with Y at half the twin offset, and is moved to
            // world coordinates below.
            var p = new Point3d(h.LcgX, 0.5 * _setup.TwinOffsetY, h.VcgZ);
            p.Transform(_setup.Frame.FromSolver);
            assumed = $" In the last sweep: world ({p.X.ToString("F4", Inv)}, {p.Y.ToString("F4", Inv)}, {p.Z.ToString("F4", Inv)}) {ModelUnits()}.";
        }
        _cgNote.Text = CgAssumed
            ? "The CG is placed above the centre of buoyancy, at the waterline, when the sweep starts." + assumed
            : "";
        _cgNote.Visible = _cgNote.Text.Length > 0;
        _cgLabel.ToolTip = _cgX.ToolTip = _cgY.ToolTip = _cgZ.ToolTip =
            "World coordinates in the document's units. QuickWake uses the longitudinal and vertical position; the transverse one is ignored (a heel is imposed, not found).";
    }

    void UpdateStaticMarks()
    {
        Point3d? cg = null, cb = null;
        // A fresh setup gives the solved CG and CB. When results are stale or there is no setup,
        // only a typed CG for a bound hull is drawn. Otherwise no marks are drawn.
        if (_setup != null && !_stale)
        {
            var h = _setup.Hydrostatics;
            var frame = _setup.Frame;
            var cgPoint = new Point3d(h.LcgX, 0.5 * _setup.TwinOffsetY, h.VcgZ);
            var cbPoint = new Point3d(h.LcbX, 0.5 * _setup.TwinOffsetY, h.VcbZ);
            cgPoint.Transform(frame.FromSolver);
            cbPoint.Transform(frame.FromSolver);
            cg = cgPoint;
            cb = cbPoint;
        }
        else if (!CgAssumed && _hullId != Guid.Empty)
        {
            cg = new Point3d(_cgX.Value, _cgY.Value, _cgZ.Value);
        }
        _conduit.ShowStaticMarks(cg, cb);
        Doc?.Views.Redraw();
    }

    void PreviewChanged()
    {
        var o = _conduit.Options;
        // The conduit is hidden, not cleared, so its options are still updated while the preview
        // is off.
        _conduit.Hidden = !PreviewOn;
        o.RunningHull = _showHull.Checked == true;
        o.Cg = _showCg.Checked == true;
        o.Cb = _showCb.Checked == true;
        o.Lift = _showLift.Checked == true;
        o.FreeSurface = _showSurface.Checked == true;
        o.Streamlines = _showStreamlines.Checked == true;
        o.Pressure = _showPressure.Checked == true;
        o.PropellerDisc = _showDisc.Checked == true;
        bool live = _showSurface.Checked == true;
        // The surface scale and colour controls work only while the free surface is shown.
        _resetScale.Enabled = _colours.Enabled = _exaggeration.Enabled = live;
        _streamDensity.Enabled = _showStreamlines.Checked == true;
        // When flow display is wanted but no scene exists, one is computed for the selected solved
        // row, unless one is already being computed.
        if (FlowWanted && _scene == null && !IsComputingFlow && _grid.SelectedItem is Row row && row.Point != null) UpdateFlow();
        ShowFlowStatus();
        Doc?.Views.Redraw();
    }

    // Used by the registered Rhino command. Sets the inputs quietly, runs nothing.
    public void Configure(Guid hullId, HullInput input, double from, double to, double step, QuickWake.Core.SpeedUnit unit)
    {
        var doc = Doc;
        // A missing document gives a null object, so it fails here with the same exception as an
        // unknown id.
        var obj = doc?.Objects.FindId(hullId) ?? throw new ArgumentException("hull object not found", nameof(hullId));
        // Clearing the selection first leaves this hull as the only selected object when
        // UseSelection runs.
        doc.Objects.UnselectAll();
        obj.Select(true);
        UseSelection();   // binds the panel to the hull
        _quiet = true;
        _forward.SelectedIndex = (int)input.Forward;
        _form.SelectedIndex = (int)input.Form;
        // Catamaran is nullable; anything but true selects the single hull.
        _config.SelectedIndex = input.Catamaran == true ? 1 : 0;
        _spacing.Value = input.SpacingModel;
        _loading.SelectedIndex = input.FloatToMass ? 0 : 1;
        _mass.Value = input.MassKg;
        _waterline.Value = input.WaterlineModelZ;
        _cgMode.SelectedIndex = input.CentreOfGravity is null ? 0 : 1;
        if (input.CentreOfGravity is { } cg) { _cgX.Value = cg.X; _cgY.Value = cg.Y; _cgZ.Value = cg.Z; }
        _density.Value = input.Water.Density;
        // The input shows viscosity times a million, so 1.19e-6 is entered as 1.19.
        _viscosity.Value = input.Water.Viscosity * 1e6;
        _unit.SelectedIndex = unit == QuickWake.Core.SpeedUnit.MetresPerSecond ? 1 : 0;
        // Setting _shownUnit records which unit the speeds below are in, so later conversions
        // start from that unit.
        _shownUnit = unit;
        _vFrom.Value = from; _vTo.Value = to; _vStep.Value = step;
        _heel.Value = input.HeelDeg;
        _quiet = false;
        // One call at the end applies visibility, the speed count and the CG note for all the
        // quiet changes.
        InputsChanged();
    }

    public void StartSweep() => Run();
    public bool IsRunning => _running;
    /// <summary>
    /// A flow computation counts as busy while it runs and while one is queued.
    /// </summary>
    public bool IsComputingFlow => _flowBusy || _flowPending;

    // Selects the row nearest in speed and shows it: the same as clicking it. Speeds are in
    // metres per second, whatever unit the panel shows.
    public bool SelectSpeed(double speed)
    {
        // Rows whose point is null are failed speeds and are skipped.
        int best = -1; double bestDiff = double.MaxValue;
        for (int i = 0; i < _rows.Count; i++)
        {
            if (_rows[i].Point is null) continue;
            var diff = Math.Abs(_rows[i].Speed - speed);
            // The strict comparison keeps the first row on a tie. For example, with rows at 2 and
            // 3 and a target of 2.5, row 2 is chosen.
            if (diff < bestDiff) { bestDiff = diff; best = i; }
        }
        if (best < 0) return false;   // no speed point solved, or the sweep has not run
        _tabs.SelectedIndex = 1;
        // Setting the row raises SelectedRowsChanged, which shows the row through ShowSelected.
        _grid.SelectedRow = best;
        return true;
    }

    public void ShowFlow(double speed, double exaggeration)
    {
        // The factor is stored times 10 and clamped to the input's range, so 2.5 becomes 25.
        _exaggeration.Value = (int)Math.Round(Math.Clamp(10 * exaggeration, _exaggeration.MinValue, _exaggeration.MaxValue));
        _showSurface.Checked = true;
        // Streamlines are turned off for a heeled hull.
        _showStreamlines.Checked = !IsHeeled;
        if (!SelectSpeed(speed)) return;      // no solved speed to show
        UpdateFlow();
    }

    /// <summary>
    /// The document is looked up by serial number on every use and can be null, so callers use
    /// Doc?.
    /// </summary>
    RhinoDoc Doc => RhinoDoc.FromRuntimeSerialNumber(_docSerial);

    void BuildGrid()
    {
        _grid.DataStore = _rows;
        // The first four columns always show. Those from power onward are detail columns.
        _vColumn = AddColumn("V (kn)", r => r.V, 52, false, true);
        AddColumn("R__T (N)", r => r.Rt, 80, false, true);
        AddColumn("trim (deg)", r => r.Trim, 62, false, true);
        AddColumn("heave (mm)", r => r.Heave, 70, false, true).Expand = true;
        _peColumn = AddColumn("P__E (" + Powers.Symbol(Power) + ")", r => r.Pe, 64, true, true);
        AddColumn("Fn", r => r.Fn, 46, true, true);
        AddColumn("Fn__vol", r => r.Fnv, 52, true, true);
        AddColumn("friction (N)", r => r.Rf, 70, true, true);
        AddColumn("wave (N)", r => r.Rw, 62, true, true);
        AddColumn("other (N)", r => r.Rrest, 62, true, true);
        _grid.SelectedRowsChanged += (s, e) => ShowSelected(_grid.SelectedItem as Row);
        // Failed rows are coloured and the method returns, so a failure outranks notes; rows with
        // notes get the warning colour.
        _grid.CellFormatting += (s, e) =>
        {
            if (e.Item is not Row row) return;
            if (row.Point == null)
            {
                e.ForegroundColor = FailedInk;
                return;
            }
            if (row.Notes > 0) e.ForegroundColor = WarningInk;
        };
    }

    /// <summary>A text column of the results grid; a detail column shows only with "All columns".</summary>
    GridColumn AddColumn(string header, Func<Row, string> text, int width, bool detail, bool numeric)
    {
        // Visibility here follows the current All columns state; later toggles go through the
        // handler in WireEvents.
        var column = new GridColumn
        {
            HeaderText = header,
            DataCell = new TextBoxCell
            {
                Binding = Binding.Delegate(text),
                TextAlignment = numeric ? TextAlignment.Right : TextAlignment.Left,
            },
            Width = width,
            Visible = !detail || _allColumns.Checked == true,
        };
        _grid.Columns.Add(column);
        if (detail) _detailColumns.Add(column);
        return column;
    }
}
