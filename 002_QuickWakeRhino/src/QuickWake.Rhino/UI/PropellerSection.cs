/*
 * Builds and runs the propeller sub-tab. Eto input controls cover the propeller problem, the wake
 * and thrust factors, an optional virtual actuator disk and the power margins, and output areas
 * hold the design table, the recommendation and the sweep-check text. The host passes in the hull
 * setup, the sweep points and the selected speed through NewSweep, SweepPointsChanged and Select.
 * Every input edit goes through Changed, which clears earlier answers with Drop and raises
 * SettingsChanged. Design and CheckSweep take a snapshot of the inputs on the UI thread, call
 * Propulsion on a background task and return to the UI with AsyncInvoke; a generation counter
 * shared with Drop discards answers to a question that has since changed. A _quiet flag lets code
 * set many controls without each change counting as a user edit, and Serialise, Deserialise and
 * Configure write and restore the same inputs.
 */
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;
using QuickWake.Core;
using QuickWake.Rhino.Geometry;

namespace QuickWake.Rhino.UI;

/// <summary>The Propeller sub-tab: pick a propeller problem, design a B-series propeller for one
/// speed, and check the given or recommended one at every solved speed.</summary>
public sealed class PropellerSection
{
    /// <summary>
    /// The item order has to match PropellerProblem's values, because Problem casts the selected
    /// index straight to that enum and Configure casts the enum back to an index.
    /// </summary>
    private readonly DropDown _problem;
    private readonly NumericStepper _rpm;
    private readonly Label _dMaxLabel;
    private readonly NumericStepper _dMax;
    private readonly NumericStepper _gZ;
    private readonly NumericStepper _gD;
    private readonly NumericStepper _gPd;
    private readonly NumericStepper _gEar;
    private readonly NumericStepper _props;
    private readonly NumericStepper _zMin;
    private readonly NumericStepper _zMax;
    private readonly NumericStepper _hub;
    private readonly NumericStepper _keller;
    /// <summary>
    /// Index 0 means estimated factors, 1 means typed factors and 2 means estimated with t from the
    /// virtual disk. EstimateFactors, VirtualDisk, Configure and Serialise all rely on these three
    /// indices.
    /// </summary>
    private readonly DropDown _factors;
    private readonly NumericStepper _w;
    private readonly NumericStepper _t;
    private readonly NumericStepper _etaR;
    private readonly CheckBox _openStern;
    private readonly CheckBox _diskAuto;
    private readonly NumericStepper _diskX;
    private readonly NumericStepper _diskZ;
    private readonly NumericStepper _diskY;
    private readonly NumericStepper _shaft;
    private readonly Label _diskYLabel;
    private readonly Label _diskNote;
    private readonly NumericStepper _added;
    private readonly NumericStepper _etaS;
    private readonly NumericStepper _margin;
    private readonly Button _design;
    private readonly Button _check;
    private readonly Label _status;
    private readonly Panel _tableHost;
    private readonly Panel _recHost;
    private readonly Label _notes;
    private readonly Label _checkSummary;
    private readonly Label _checkAt;
    private readonly Panel _problemHost;
    private readonly Panel _factorHost;
    /// <summary>
    /// These subforms are built once in the constructor and swapped in and out of _problemHost and
    /// _factorHost by UpdateVisibility, so their controls keep their values while hidden.
    /// </summary>
    private readonly Control _designForm;
    private readonly Control _givenForm;
    private readonly Control _factorForm;
    private readonly Control _diskForm;
    /// <summary>
    /// Wraps the input layout. Its summary text comes from InputsSummary, and Changed calls its
    /// Refresh even during quiet updates.
    /// </summary>
    private readonly QuickWakePanel.Section _inputs;
    /// <summary>
    /// The current hull. It is null until NewSweep and again after Clear, which disables both
    /// buttons and makes CurrentDisk fall back to the typed placement.
    /// </summary>
    private HullSetup? _setup;
    /// <summary>
    /// The speed picked on the plot. Its Speed is the key into _checkBySpeed and is compared with
    /// _designSpeed, so both lookups need the exact same double.
    /// </summary>
    private SpeedPoint? _selected;
    private string _selectedText = "";
    /// <summary>
    /// The last sweep points reported by the plot. CheckSweep runs over a copy sorted by speed.
    /// </summary>
    private IReadOnlyList<SpeedPoint> _sweep = Array.Empty<SpeedPoint>();
    /// <summary>
    /// Default speed formatter until NewSweep installs the host's one; for example, 5 formats as
    /// "5.00 m/s".
    /// </summary>
    private System.Func<double, string> _speedText = v => v.ToString("F2", CultureInfo.InvariantCulture) + " m/s";
    /// <summary>
    /// Generation counter. Drop and each new run increment it, and a background run keeps the value
    /// it started with and throws its answer away if the counter has moved. For example, a design
    /// started at 7 ends with nothing shown if an edit calls Drop and makes the counter 8
    /// meanwhile.
    /// </summary>
    private int _gen;
    /// <summary>
    /// True while code rather than the user sets controls. Changed then only refreshes the summary
    /// and returns, so defaults, loads and Configure neither drop results once per control nor mark
    /// the values as the user's.
    /// </summary>
    private bool _quiet;
    /// <summary>
    /// True from the start of a design or check until Finished. While it is set, UpdateVisibility
    /// keeps both buttons disabled, and the async wrappers use it to tell whether a run actually
    /// started.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The rows of the last design table. Drop empties it, and ExportLines and Designs expose it.
    /// </summary>
    private IReadOnlyList<PropellerPoint> _designs = Array.Empty<PropellerPoint>();
    /// <summary>
    /// True once the inputs belong to the current hull: set by a user edit, a load or Configure.
    /// NewSweep skips Defaults for a new hull while it is set, then clears it, so the hull after
    /// that gets defaults again.
    /// </summary>
    private bool _loadedForHull;
    /// <summary>
    /// Whether the plot's sweep has finished. The check button stays disabled over a partial sweep.
    /// </summary>
    private bool _sweepComplete;
    /// <summary>
    /// Completion source behind DesignAsync and CheckAsync. Finished resolves it, and since it
    /// stays assigned, a later Finished only calls TrySetResult on an already completed task.
    /// </summary>
    private TaskCompletionSource<bool>? _done;

    /// <summary>
    /// Creates every control with the same starting values ResetAll restores, lays them out,
    /// attaches tooltips and handlers, and ends with UpdateVisibility so the right subforms show
    /// before any hull arrives.
    /// </summary>
    public PropellerSection()
    {
        _problem = new DropDown();
        _problem.Items.Add("Fixed rpm: find the diameter");
        _problem.Items.Add("Diameter limit: find the rpm");
        _problem.Items.Add("Given propeller: check it");
        _problem.SelectedIndex = 0;
        _rpm = new NumericStepper { MinValue = 1, MaxValue = 100000, DecimalPlaces = 0, Increment = 10, Value = 1000 };
        // A value of 0 means no limit for the fixed-rpm problem. Design refuses the diameter-limit
        // problem unless this is positive.
        _dMax = new NumericStepper { MinValue = 0, MaxValue = 100, DecimalPlaces = 3, Increment = 0.01 };
        _dMaxLabel = QuickWakePanel.L("Largest diameter (m)");
        // The blade limits come from Propulsion, so the given blade count cannot leave the series.
        _gZ = new NumericStepper { MinValue = Propulsion.MinBlades, MaxValue = Propulsion.MaxBlades, DecimalPlaces = 0, Value = 4 };
        _gD = new NumericStepper { MinValue = 0.01, MaxValue = 100, DecimalPlaces = 3, Increment = 0.01, Value = 0.5 };
        _gPd = new NumericStepper { MinValue = Propulsion.PitchRatioMin, MaxValue = Propulsion.PitchRatioMax, DecimalPlaces = 3, Increment = 0.01, Value = 1.0 };
        // This range is wider than the series allows for some blade counts; CheckSweep enforces
        // the per-blade-count range before running.
        _gEar = new NumericStepper { MinValue = 0.30, MaxValue = 1.05, DecimalPlaces = 3, Increment = 0.01, Value = 0.55 };
        _props = new NumericStepper { MinValue = 1, MaxValue = 16, DecimalPlaces = 0, Value = 1 };
        _zMin = new NumericStepper { MinValue = Propulsion.MinBlades, MaxValue = Propulsion.MaxBlades, DecimalPlaces = 0, Value = 3 };
        _zMax = new NumericStepper { MinValue = Propulsion.MinBlades, MaxValue = Propulsion.MaxBlades, DecimalPlaces = 0, Value = 5 };
        _hub = new NumericStepper { MinValue = 0, MaxValue = 1000, DecimalPlaces = 3, Increment = 0.01, Value = 1.0 };
        _keller = new NumericStepper { MinValue = 0, MaxValue = 1, DecimalPlaces = 2, Increment = 0.05, Value = 0.2 };
        _factors = new DropDown();
        _factors.Items.Add("Estimate (Holtrop; Blount & Fox if planing)");
        _factors.Items.Add("Given");
        _factors.Items.Add("Estimate, t from a virtual disk");
        _factors.SelectedIndex = 0;
        _w = new NumericStepper { MinValue = -0.4, MaxValue = 0.8, DecimalPlaces = 3, Increment = 0.01 };
        _t = new NumericStepper { MinValue = 0, MaxValue = 0.8, DecimalPlaces = 3, Increment = 0.01 };
        _etaR = new NumericStepper { MinValue = 0.6, MaxValue = 1.4, DecimalPlaces = 3, Increment = 0.01, Value = 1.0 };
        _openStern = new CheckBox { Text = "Open stern (shaft and brackets)" };
        // The generic placement starts ticked, so the typed disk numbers are ignored until the
        // user unticks it.
        _diskAuto = new CheckBox { Text = "Generic position for the hull form", Checked = true };
        _diskX = new NumericStepper { MinValue = -1000, MaxValue = 1000, DecimalPlaces = 3, Increment = 0.01 };
        _diskZ = new NumericStepper { MinValue = -1000, MaxValue = 1000, DecimalPlaces = 3, Increment = 0.01 };
        _diskY = new NumericStepper { MinValue = 0, MaxValue = 1000, DecimalPlaces = 3, Increment = 0.01 };
        _shaft = new NumericStepper { MinValue = 0, MaxValue = 25, DecimalPlaces = 1, Increment = 0.5 };
        _diskYLabel = QuickWakePanel.L("Offset of each (m)");
        _diskNote = QuickWakePanel.Small("");
        _added = new NumericStepper { MinValue = 0, MaxValue = 200, DecimalPlaces = 1, Increment = 1 };
        _etaS = new NumericStepper { MinValue = 0.600, MaxValue = 1.000, DecimalPlaces = 3, Increment = 0.005, Value = 0.97 };
        _margin = new NumericStepper { MinValue = 0, MaxValue = 100, DecimalPlaces = 1, Increment = 1, Value = 15 };
        // Both buttons start disabled; UpdateVisibility enables them once a hull, a selection or a
        // complete sweep exists.
        _design = new Button { Text = "Design for the selected speed", Enabled = false };
        _check = new Button { Text = "Check over the sweep", Enabled = false };
        _status = QuickWakePanel.Small("");
        _tableHost = new Panel();
        _recHost = new Panel();
        _notes = new Label { Wrap = WrapMode.Word };
        _checkSummary = QuickWakePanel.Small("");
        _checkAt = new Label { Wrap = WrapMode.Word };
        _problemHost = new Panel();
        _factorHost = new Panel();

        // Each Sub call returns a finished layout that stays alive for the life of the section and
        // is only reparented by UpdateVisibility.
        _designForm = Sub(f =>
        {
            QuickWakePanel.Form(f,
                (QuickWakePanel.L("Propeller rpm"), _rpm),
                (_dMaxLabel, _dMax),
                (QuickWakePanel.L("Blades, from / to"), TableLayout.Horizontal(4, new TableCell(_zMin, true), new TableCell(_zMax, true))));
        });
        _givenForm = Sub(f =>
        {
            QuickWakePanel.Form(f,
                (QuickWakePanel.L("Blades"), _gZ),
                (QuickWakePanel.L("Diameter D (m)"), _gD),
                (QuickWakePanel.L("Pitch ratio P/D"), _gPd),
                (QuickWakePanel.L("Blade-area ratio A_E/A_0"), _gEar));
        });
        _factorForm = Sub(f =>
        {
            QuickWakePanel.Form(f,
                (QuickWakePanel.L("w / t / η_R"), TableLayout.Horizontal(4,
                    new TableCell(_w, true), new TableCell(_t, true), new TableCell(_etaR, true))));
        });
        _diskForm = Sub(f =>
        {
            f.AddRow(_diskAuto);
            QuickWakePanel.Form(f,
                (QuickWakePanel.L("Aft of the hull (m)"), _diskX),
                (QuickWakePanel.L("Below the hull (m)"), _diskZ),
                (_diskYLabel, _diskY),
                (QuickWakePanel.L("Shaft angle (°)"), _shaft));
            f.AddRow(_diskNote);
        });

        var layout = QuickWakePanel.NewLayout();
        layout.Padding = new Padding(0);
        QuickWakePanel.Form(layout, (QuickWakePanel.L("Problem"), _problem));
        layout.AddSeparateRow(_problemHost);
        QuickWakePanel.Form(layout,
            (QuickWakePanel.L("Propellers"), _props),
            (QuickWakePanel.L("Shaft depth (m)"), _hub),
            (QuickWakePanel.L("Keller's K"), _keller),
            (QuickWakePanel.L("w, t, η_R"), _factors));
        layout.AddSeparateRow(_factorHost);
        layout.AddSeparateRow(_openStern);
        QuickWakePanel.Form(layout,
            (QuickWakePanel.L("Added resistance (%)"), _added),
            (QuickWakePanel.L("Shaft efficiency η_S"), _etaS),
            (QuickWakePanel.L("Power margin (%)"), _margin));
        // The section is created only after the layout is complete, because it takes the layout as
        // its body and InputsSummary for its header text.
        _inputs = new QuickWakePanel.Section("Inputs", layout, true, InputsSummary);

        var page = QuickWakePanel.NewLayout();
        page.Padding = new Padding(0);
        page.AddSeparateRow(_inputs.Header, null);
        page.AddSeparateRow(_inputs.Body);
        page.AddSeparateRow(QuickWakePanel.Spaced(8, _design, _check));
        page.AddSeparateRow(_status);
        page.AddSeparateRow(_tableHost);
        page.AddSeparateRow(_recHost);
        page.AddSeparateRow(_notes);
        page.AddSeparateRow(_checkSummary);
        page.AddSeparateRow(_checkAt);
        page.AddSeparateRow(new Control[] {
            new Label
            {
                Text = "B-series first pass: confirm with a propeller maker.", Wrap = WrapMode.Word,
                Font = SystemFonts.Default(8f), ToolTip = "Wageningen B-series, open-water polynomials with the Reynolds correction; no cavitation breakdown, Burrill check or blade strength. A first design pass: confirm with a propeller maker.",
            },
        });
        Content = page;

        _problem.ToolTip = "Fixed rpm: the engine and gearbox are chosen; the diameter (up to the limit, if any) and pitch of least power are found. Diameter limit: the aperture sets the largest diameter; the rpm, pitch and diameter of least power are found. Given: an existing propeller, run at every solved speed.";
        _rpm.ToolTip = "Propeller shaft rpm (after the gearbox).";
        _dMax.ToolTip = "The largest diameter the aperture takes, with tip clearance. For a fixed rpm, 0 means no limit.";
        _props.ToolTip = "Propellers on the boat; a catamaran needs the same number on each hull.";
        _hub.ToolTip = "Shaft centreline below the free surface, running. It sets the static pressure in Keller's blade-area criterion and the cavitation number.";
        _keller.ToolTip = "Keller's constant K: 0.2 for a single screw, 0.1 for twin screws, 0 for fast twin-screw craft. A larger K asks for more blade area.";
        _factors.ToolTip = "Wake fraction w, thrust deduction t and relative rotative efficiency η_R. Estimate: Holtrop (1984) for a single screw, Holtrop & Mennen (1982) for twin screws or an open stern, from the hull at rest; for a planing hull the mean twin-screw data of Blount & Fox (1976) against Fr∇ (their t includes the inclined-shaft effects). Statistical estimates: use measured values when you have them. Virtual disk: w and η_R estimated as above; t from a linear actuator disk acting on the hull at the solved attitude (the unreflected potential part only: no viscous part, so a lower bound on a displacement hull), plus the thrust lost to the shaft angle.";
        _diskAuto.ToolTip = "D is the given diameter or the diameter limit. Planing hull: 0.5 D aft of the transom, centre 0.6 D below the keel, a 12° shaft. Displacement hull: centre 0.55 D above the keel, 0.2 D aft of the stern at that height, shaft level. Twin screws 0.3 B off the centreplane. t depends strongly on how close the disk is to the hull: untick to place it as designed.";
        _diskX.ToolTip = "Disk centre aft of the hull's aftmost point at the centre's height (the stern where the shaft is), with the hull at rest (negative: forward of it). The disk moves with the hull's trim and heave.";
        _diskZ.ToolTip = "Disk centre below the hull's lowest point (the keel), with the hull at rest (negative: above it).";
        _diskY.ToolTip = "Two propellers per hull: each one's distance from the centreplane.";
        _shaft.ToolTip = "Shaft angle to the baseline, propeller end down. The running trim adds to it; the thrust's horizontal part is T cos(angle), so t gains 1 - cos(angle).";
        _openStern.ToolTip = "A displacement hull with one propeller per hull on an open shaft with brackets (no skeg): Holtrop & Mennen's open-stern factors.";
        _added.ToolTip = "Resistance the bare-hull model leaves out, as a percentage of R_T: appendages (shafts, brackets, rudders), roughness, air. Blount & Fox's t was measured against the appendaged resistance.";
        _etaS.ToolTip = "Shaft line and gearbox efficiency: brake power P_B = P_D / η_S.";
        _margin.ToolTip = "Sea, fouling and engine margin on the brake power, for the installed power.";
        _gEar.ToolTip = "Expanded blade-area ratio A_E/A_0, within the series' range for the blade count.";
        _check.ToolTip = "Runs the given propeller, or the recommended one, at every solved speed: rpm, power and efficiency (choose Plot at the top of the Results tab to plot them).";

        // All inputs route to Changed, so any edit invalidates the shown designs and check.
        _problem.SelectedIndexChanged += (s, e) => Changed();
        _factors.SelectedIndexChanged += (s, e) => Changed();
        _openStern.CheckedChanged += (s, e) => Changed();
        foreach (var n in new[] { _rpm, _dMax, _gZ, _gD, _gPd, _gEar, _zMin, _zMax, _hub, _keller, _w, _t, _etaR, _added, _etaS, _margin, _diskX, _diskZ, _diskY, _shaft })
            n.ValueChanged += (s, e) => Changed();
        _diskAuto.CheckedChanged += (s, e) => Changed();
        // Keller's K is only reset outside quiet updates and with a hull known, because
        // PropsPerHull needs the hull count; for example, 2 propellers on a catamaran count as 1
        // per hull.
        _props.ValueChanged += (s, e) =>
        {
            // Keller's K follows the propellers per hull.
            if (!_quiet && _setup != null)
            {
                // _quiet is raised around the assignment so Keller's own ValueChanged stops after
                // refreshing the summary; the single Changed below then handles both edits.
                _quiet = true;
                _keller.Value = PropulsionSettings.DefaultKellerK(PropsPerHull);
                _quiet = false;
            }
            Changed();
        };
        _design.Click += (s, e) => Design();
        _check.Click += (s, e) => CheckSweep();
        // The constructor runs without a hull, so this mainly picks the subforms for the default
        // problem and factor choice.
        UpdateVisibility();
    }

    public Control Content { get; }

    /// <summary>Raised when an input changes.</summary>
    public event System.Action? SettingsChanged;

    /// <summary>Raised when the B-series check changes (its speeds are marked on the plots).</summary>
    public event System.Action? CheckChanged;

    /// <summary>Raised when a shown design's disk should be drawn near the hull (null:
    /// hide it).</summary>
    public event System.Action<PropellerPoint?>? DiskShown;

    /// <summary>
    /// Returns a zero-padded layout filled by the caller, so nested forms line up with the outer
    /// form's edge.
    /// </summary>
    private static Control Sub(System.Action<DynamicLayout> fill)
    {
        var l = QuickWakePanel.NewLayout();
        l.Padding = new Padding(0);
        fill(l);
        return l;
    }

    /// <summary>
    /// Converts watts to a kW string. Below 100 kW it shows three significant digits; from 100 kW
    /// up it shows whole numbers with spaces as thousands separators. For example, 45 600 W gives
    /// "45.6", and 1 234 567 W gives "1,235", which becomes "1 235". The magnitude decides the
    /// format, so negative values follow the same rule.
    /// </summary>
    private static string Kw(double watts) => (watts / 1000).ToString(Math.Abs(watts / 1000) >= 100 ? "#,0" : "G3", CultureInfo.InvariantCulture).Replace(",", " ");

    /// <summary>
    /// A selected index of -1 (nothing chosen) is read as 0, the fixed-rpm problem.
    /// </summary>
    private PropellerProblem Problem => (PropellerProblem)Math.Max(0, _problem.SelectedIndex);

    /// <summary>
    /// Builds the header's one-line summary, for example "1000 rpm · 2 propellers · w, t estimated"
    /// or "given B4, D 0.5 m · 1 propeller · t from a virtual disk".
    /// </summary>
    private string InputsSummary()
    {
        var which = Problem switch
        {
            PropellerProblem.FixedRpm => QuickWakePanel.F(_rpm.Value, "F0") + " rpm",
            PropellerProblem.DiameterLimit => "D ≤ " + QuickWakePanel.F(_dMax.Value, "G4") + " m",
            _ => $"given B{(int)_gZ.Value}, D {QuickWakePanel.F(_gD.Value, "G4")} m",
        };
        var props = (int)_props.Value;
        return $"{which} · {props} propeller{(props == 1 ? "" : "s")} · "
            + (VirtualDisk ? "t from a virtual disk" : "w, t " + (EstimateFactors ? "estimated" : "given"));
    }

    /// <summary>
    /// Indices 0 and 2 both estimate w and η_R; only index 1 uses the typed w, t and η_R.
    /// </summary>
    private bool EstimateFactors => _factors.SelectedIndex != 1;
    private bool VirtualDisk => _factors.SelectedIndex == 2;

    /// <summary>The diameter the generic disk is based on: the given diameter or the diameter
    /// limit, falling back to a nominal fraction of the beam.</summary>
    private double DiskReferenceDiameter()
    {
        // For example, with no diameter limit, a design problem and a 4 m waterline beam, the
        // reference diameter is 1.0 m. With no hull, the beam falls back to 1.0 m, giving 0.25 m.
        var given = Problem == PropellerProblem.Given;
        return given ? _gD.Value : _dMax.Value > 0 ? _dMax.Value : 0.25 * (_setup?.Hydrostatics.BeamWl ?? 1.0);
    }

    /// <summary>The disk placement shown: the generic formula, or the user's numbers.</summary>
    private DiskPlacement? CurrentDisk()
    {
        // A null (indeterminate) tick counts as ticked. The generic formula needs the hull's beam
        // and form, so without a hull the typed numbers are returned even while ticked, with the
        // offset forced to zero unless there are two or more propellers per hull.
        if (_diskAuto.Checked != false && _setup != null)
            return PropulsionSettings.DefaultDisk(DiskReferenceDiameter(), _setup.Hydrostatics.BeamWl, PropsPerHull, _setup.Hydrostatics.PlaningForm);
        return new DiskPlacement(_diskX.Value, _diskZ.Value,
            PropsPerHull >= 2 ? _diskY.Value : 0.0, _shaft.Value);
    }

    /// <summary>Fills the placement boxes with the generic formula's for the current
    /// hull, diameter and placement style.</summary>
    private void FillGenericDisk()
    {
        // This only writes the boxes; while the tick is on, CurrentDisk still computes the
        // placement from the formula, so the boxes are a display of it. The caller's _quiet is
        // restored rather than set to false, so a caller already in a quiet update stays quiet.
        // Rounding to three decimals matches the steppers' DecimalPlaces.
        if (_setup == null || _diskAuto.Checked == false)
            return;
        var p = CurrentDisk()!;
        var quiet = _quiet;
        _quiet = true;
        _diskX.Value = Math.Round(p.XAftM, 3);
        _diskZ.Value = Math.Round(p.ZBelowBaseM, 3);
        _diskY.Value = Math.Round(p.YM, 3);
        _shaft.Value = p.ShaftAngleDeg;
        _quiet = quiet;
    }

    /// <summary>1 for a single hull, 2 for a catamaran.</summary>
    private int Hulls => _setup is { CatamaranSpacing: > 0 } ? 2 : 1;

    /// <summary>Propellers on each hull (the boat's count split over its hulls).</summary>
    private int PropsPerHull => Math.Max(1, (int)_props.Value / Hulls);

    /// <summary>
    /// Derives every visible, enabled, label and note state from the inputs and the run state. It
    /// can be called repeatedly, because contents are swapped only when they differ, though with
    /// the generic disk ticked it also rewrites the placement boxes.
    /// </summary>
    private void UpdateVisibility()
    {
        var given = Problem == PropellerProblem.Given;
        var inner = given ? _givenForm : _designForm;
        // The subform is replaced only when it differs, to avoid re-laying out the same control on
        // every call.
        if (_problemHost.Content != inner)
            _problemHost.Content = inner;
        _dMaxLabel.Text = Problem == PropellerProblem.DiameterLimit ? "Largest diameter (m)" : "Largest diameter (m, 0 = none)";
        // Typed factors show the w/t/η_R form, the virtual disk shows the disk form, and a plain
        // estimate shows nothing.
        Control? factorInner = EstimateFactors ? (VirtualDisk ? _diskForm : null) : _factorForm;
        if (_factorHost.Content != factorInner)
            _factorHost.Content = factorInner;
        bool auto = _diskAuto.Checked != false;
        _diskX.Enabled = _diskZ.Enabled = _diskY.Enabled = _shaft.Enabled = !auto;
        // The offset only matters with two propellers per hull; one propeller per hull sits on the
        // centreplane.
        _diskYLabel.Visible = _diskY.Visible = PropsPerHull == 2;
        // With the generic tick on, the boxes are refilled on each call, so they follow the
        // current diameter, hull and propeller count.
        if (VirtualDisk)
            FillGenericDisk();
        _diskNote.Text = !VirtualDisk ? ""
            : PropsPerHull > 2 ? "⚠ The virtual disk takes one or two propellers per hull."
            : "The shaft depth comes from the disk centre. In a design the centre stays put while the diameter varies; a propeller that does not fit there is ruled out.";
        _diskNote.TextColor = PropsPerHull > 2 && VirtualDisk ? QuickWakePanel.WarningInk : SystemColors.DisabledText;
        // With a virtual disk the depth comes from the disk centre, so the typed shaft depth is
        // disabled and its tooltip swapped for one that says so.
        _hub.Enabled = !VirtualDisk;
        _hub.ToolTip = VirtualDisk
            ? "The virtual disk sets the depth: its centre below the free surface at the solved attitude."
            : "Shaft centreline below the free surface, running. It sets the static pressure in Keller's blade-area criterion and the cavitation number.";
        var planing = _setup is { Hydrostatics: { PlaningForm: true } };
        // The open-stern choice applies only to estimated factors on a non-planing hull with one
        // propeller per hull. Settings ignores the tick while it is hidden.
        _openStern.Visible = EstimateFactors && !planing && PropsPerHull == 1;
        _design.Visible = !given;
        // Design needs a hull and a selected speed. The check also needs a complete, non-empty
        // sweep and either the given problem or a recommended design to run.
        _design.Enabled = !_busy && _setup != null && _selected != null;
        _check.Enabled = !_busy && _setup != null && _sweepComplete && _sweep.Count > 0 && (given || _recommended != null);
        _check.ToolTip = given
            ? "Runs the given propeller at every solved speed: rpm, power and efficiency (choose Plot at the top of the Results tab to plot them)."
            : "Runs the recommended propeller at every solved speed: rpm, power and efficiency (choose Plot at the top of the Results tab to plot them).";
        // The EAR tooltip quotes the series range for the blade count currently typed, so it
        // changes with the blade stepper.
        var (earMin, earMax) = Propulsion.EarRange((int)_gZ.Value);
        _gEar.ToolTip = $"Expanded blade-area ratio A_E/A_0: {QuickWakePanel.F(earMin, "F2")}-{QuickWakePanel.F(earMax, "F2")} for {(int)_gZ.Value} blades (the series as tested).";
    }

    /// <summary>The settings that shape the results.</summary>
    public PropulsionSettings Settings => new()
    {
        Propellers = (int)_props.Value,
        HubDepthM = _hub.Value,
        KellerK = _keller.Value,
        EstimateFactors = EstimateFactors,
        VirtualDisk = VirtualDisk,
        Disk = VirtualDisk ? CurrentDisk() : null,
        OpenStern = _openStern.Checked == true && _openStern.Visible,
        W = _w.Value,
        T = _t.Value,
        EtaR = _etaR.Value,
        AddedResistance = _added.Value / 100,
        ShaftEfficiency = _etaS.Value,
        PowerMargin = _margin.Value / 100,
        BladesMin = (int)Math.Min(_zMin.Value, _zMax.Value),
        BladesMax = (int)Math.Max(_zMin.Value, _zMax.Value),
    };

    /// <summary>
    /// Read fresh from the given-propeller boxes each time, so CheckSweep uses the values typed at
    /// the moment it starts.
    /// </summary>
    private PropellerGeometry GivenGeometry => new((int)_gZ.Value, _gD.Value, _gPd.Value, _gEar.Value);

    // ---- from the Plot tab ----

    /// <summary>A new sweep yields a new hull. Defaults are drafted once per hull, unless
    /// the user's or a loaded file's values belong to it.</summary>
    public void NewSweep(HullSetup setup, bool newHull, System.Func<double, string> speedText)
    {
        // _sweepComplete stays false until SweepPointsChanged reports a finished sweep. Defaults
        // run before Drop and UpdateVisibility so the visibility reflects the defaulted propeller
        // count.
        _setup = setup;
        _speedText = speedText;
        _sweepComplete = false;
        // A new hull gets defaults unless the current inputs were typed, loaded or configured for
        // it. Either way, the flag is cleared for the next hull.
        if (newHull && !_loadedForHull)
            Defaults(setup);
        _loadedForHull = false;
        Drop();
        UpdateVisibility();
    }

    /// <summary>Sensible defaults for the hull: propellers, Keller's K, shaft depth, a diameter
    /// limit and an rpm by length.</summary>
    private void Defaults(HullSetup setup)
    {
        // Hull-based starting values. A catamaran or planing hull gets two propellers, others one,
        // and Keller's K follows the propellers per hull (one on each demihull of a catamaran).
        // For example, a displacement hull with a 2 m draft gets a 1.2 m shaft depth, a 1.4 m
        // diameter limit and a 1.4 m given diameter.
        var hs = setup.Hydrostatics;
        bool planing = hs.PlaningForm;
        bool catamaran = setup.CatamaranSpacing > 0;

        // Set quietly, so the propeller handler skips its own Keller update and nothing marks
        // these values as the user's.
        _quiet = true;
        _props.Value = catamaran ? 2 : planing ? 2 : 1;
        _keller.Value = PropulsionSettings.DefaultKellerK(catamaran ? 1 : (int)_props.Value);
        // The depth is at least 0.01 m, so a hull with zero draft still gets a positive static
        // pressure for Keller.
        _hub.Value = Math.Round(Math.Max(0.01, planing ? hs.Draft : 0.6 * hs.Draft), 3);
        _dMax.Value = Math.Round(planing ? 0.25 * hs.BeamWl : 0.7 * hs.Draft, 3);
        // Length bands: a 12 m waterline gets 2000 rpm, 30 m gets 1000, 80 m gets 300 and 150 m
        // gets 120.
        _rpm.Value = hs.LengthWl < 15 ? 2000 : hs.LengthWl < 40 ? 1000 : hs.LengthWl < 100 ? 300 : 120;
        // The given diameter follows the limit, raised to the stepper's minimum when the limit is
        // zero.
        _gD.Value = Math.Max(_gD.MinValue, _dMax.Value);
        _quiet = false;
    }

    /// <summary>The plot's sweep points; the check runs only over a complete sweep.</summary>
    public void SweepPointsChanged(IReadOnlyList<SpeedPoint> points, bool complete)
    {
        // The list is kept as given; the existing check is not dropped here, so a partial update
        // only changes whether the check button is enabled.
        _sweep = points;
        _sweepComplete = complete;
        UpdateVisibility();
    }

    /// <summary>The plot selected a speed (null clears it).</summary>
    public void Select(SpeedPoint? p, string text)
    {
        // The text is kept for the check line and the design status. ShowCheckAt runs first so the
        // disk and verdict follow the new selection before the buttons are updated.
        _selected = p;
        _selectedText = text;
        ShowCheckAt();
        UpdateVisibility();
    }

    /// <summary>The B-series check's verdict at the selected speed.</summary>
    private void ShowCheckAt()
    {
        // This runs even when there is no check, so that clearing or moving the selection also
        // updates or hides the drawn disk.
        RaiseDisk();      // the disk follows the selected speed's solved attitude
        // The lookup uses the selected point's exact speed, so it finds only a speed the last
        // check ran.
        if (_selected == null || !_checkBySpeed.TryGetValue(_selected.Speed, out var p))
        {
            _checkAt.Text = "";
            return;
        }
        // Outside-data factor flags are left out of this line's warnings; the recommendation notes
        // and Describe still list them.
        var flags = Propulsion.Describe(p.Flags, p.FactorFlags & ~FactorFlags.OutsideData);
        // With a disk, t is shown split into its disk and shaft-angle parts, for example "t 0.085
        // = disk 0.070 + shaft 0.015".
        _checkAt.Text = (p.Ok
            ? $"At {_selectedText}: {QuickWakePanel.F(p.Rpm, "F0")} rpm, J {QuickWakePanel.F(p.J, "F3")}, η_0 {QuickWakePanel.F(p.Eta0, "F3")}, P_B {Kw(p.BrakePowerW)} kW "
              + $"(w {QuickWakePanel.F(p.W, "F3")}, t {QuickWakePanel.F(p.T, "F3")}" + (p.Disk is { } d ? " = disk " + QuickWakePanel.F(d.TX, "F3") + " + shaft " + QuickWakePanel.F(d.TIncl, "F3") : "")
              + $", η_R {QuickWakePanel.F(p.EtaR, "F3")}, σ_0.7R {QuickWakePanel.F(p.Sigma07, "F2")})"
            : $"At {_selectedText}: no operating point.")
            + string.Concat(flags.Select(n => Environment.NewLine + "⚠ " + char.ToUpper(n[0], CultureInfo.InvariantCulture) + n[1..] + "."));
        // Any flag turns the whole line to warning ink. Each flag description gets a capitalised
        // first letter on its own warning line, which assumes no description is empty.
        _checkAt.TextColor = flags.Count > 0 ? QuickWakePanel.WarningInk : SystemColors.ControlText;
    }

    /// <summary>No solved sweep (nothing ran, or the run failed).</summary>
    public void Clear(string why = "")
    {
        // With the hull cleared, UpdateVisibility disables both buttons and CurrentDisk falls back
        // to the typed placement. The reason goes to the status line through Drop.
        _setup = null;
        _sweep = Array.Empty<SpeedPoint>();
        _selected = null;
        Drop(why);
        UpdateVisibility();
    }

    private void Changed()
    {
        // The summary is refreshed before the quiet check, so the header also follows values set
        // by code.
        _inputs.Refresh();
        if (_quiet)
            return;
        _loadedForHull = true;   // the user's values now belong to this hull
        UpdateVisibility();
        // The status message appears only when something was lost: a run in progress, a design
        // table or a check.
        var had = _busy || _designs.Count > 0 || _checkBySpeed.Count > 0;
        Drop(had ? "Settings changed: design or check again." : "");
        SettingsChanged?.Invoke();
    }

    /// <summary>Which design's disk is worth drawing near the hull: the selected speed's
    /// check disk, or the recommended design at its own speed; otherwise none.</summary>
    private void RaiseDisk()
    {
        // The check's point at the selected speed wins. Otherwise the recommended design's disk is
        // shown only at its own design speed, compared exactly, and since _designSpeed is NaN
        // before any design, nothing matches until one has run.
        PropellerPoint? p = null;
        if (_selected is { } sel && _checkBySpeed.TryGetValue(sel.Speed, out var c) && c.Disk != null)
            p = c;
        else if (_selected is { } s2 && _recommended?.Disk != null && s2.Speed == _designSpeed)
            p = _recommended;
        DiskShown?.Invoke(p);
    }

    // ---- design ----

    private PropellerPoint? _recommended;
    /// <summary>
    /// NaN until the first design; ShowDesigns sets it to the speed designed for.
    /// </summary>
    private double _designSpeed = double.NaN;

    // ---- the check ----

    private PropellerGeometry? _checkedGeometry;
    /// <summary>
    /// Sorted by speed, so Checked and ExportLines list the check's points in speed order whatever
    /// order they were stored in.
    /// </summary>
    private readonly SortedDictionary<double, PropellerPoint> _checkBySpeed = new(); // speed → the point run there
    private readonly SortedDictionary<double, double> _wnBySpeed = new();             // speed → the experimental inflow's wn

    /// <summary>Anything in the propeller tab (designs or a check) is no longer the current
    /// question: clear it, so Results never plots answers from another question.</summary>
    private void Drop(string why = "")
    {
        // Incrementing _gen orphans any run in flight, whose completion will then only call
        // Finished. _busy is left alone, so the buttons stay disabled until that run actually
        // ends.
        _gen++;
        _designs = Array.Empty<PropellerPoint>();
        _recommended = null;
        _tableHost.Content = null;
        _recHost.Content = null;
        _notes.Text = "";
        _status.Text = why;
        bool hadCheck = _checkBySpeed.Count > 0;
        _checkBySpeed.Clear();
        _wnBySpeed.Clear();
        _checkedGeometry = null;
        _checkSummary.Text = "";
        _checkAt.Text = "";
        // CheckChanged is raised only when a check existed, so the plots redraw only when their
        // marks actually disappear. The disk is always hidden.
        if (hadCheck)
            CheckChanged?.Invoke();
        DiskShown?.Invoke(null);
    }

    /// <summary>Design the selected speed's propeller (diameter, rpm and pitch by problem) in
    /// the background.</summary>
    private void Design()
    {
        // Everything the background task needs is captured here on the UI thread, so later edits
        // to the controls cannot reach a run in progress.
        var setup = _setup;
        var p = _selected;
        if (setup == null || p == null || Problem == PropellerProblem.Given)
            return;
        var settings = Settings;
        var problem = Problem;
        double rpm = _rpm.Value, dMax = _dMax.Value;
        // The negated comparison rejects both zero and NaN.
        if (problem == PropellerProblem.DiameterLimit && !(dMax > 0))
        {
            _status.Text = "Enter the largest diameter the aperture takes.";
            return;
        }
        // For example, 3 propellers on a catamaran are rejected, since PropsPerHull would drop the
        // odd one.
        if (settings.Propellers % Hulls != 0)
        {
            _status.Text = "A catamaran needs the same number of propellers on each hull.";
            return;
        }
        if (settings.VirtualDisk && PropsPerHull > 2)
        {
            _status.Text = "The virtual disk takes one or two propellers per hull.";
            return;
        }
        // The run takes a fresh generation; any earlier run still in flight becomes stale.
        int gen = ++_gen;
        var at = _selectedText;
        _busy = true;
        UpdateVisibility();
        _status.Text = "Designing for " + at + "...";
        // The continuation runs off the UI thread, so AsyncInvoke posts the result handling back
        // to the UI thread before any control is touched.
        Task.Run(() => Propulsion.DesignAll(setup.Hull, p, settings, problem, rpm, dMax))
            .ContinueWith(t => Application.Instance.AsyncInvoke(() =>
            {
                // A stale run only clears the busy state; its designs belong to inputs that have
                // changed.
                if (gen != _gen)
                {
                    Finished();
                    return;
                }
                // The exception is checked before Result, which would rethrow on a faulted task.
                if (t.Exception != null) _status.Text = "Design failed: " + t.Exception.GetBaseException().Message;
                else ShowDesigns(t.Result, p, at, problem, rpm, dMax);
                Finished();
            }));
    }

    /// <summary>Design for the selected speed and complete when the design is done (the quick check's step).</summary>
    public Task DesignAsync()
    {
        // If Design returns early (no hull, no selection, the given problem or invalid inputs) it
        // never sets _busy, so the task completes at once. Otherwise Finished completes it,
        // including after a stale or failed run.
        _done = new TaskCompletionSource<bool>();
        Design();
        if (!_busy)
            _done.TrySetResult(true);
        return _done.Task;
    }

    /// <summary>
    /// Called once per run, whether it succeeded, failed or went stale. It re-enables the buttons
    /// and completes any pending async wrapper.
    /// </summary>
    private void Finished()
    {
        _busy = false;
        UpdateVisibility();
        _done?.TrySetResult(true);
    }

    private void ShowDesigns(IReadOnlyList<PropellerPoint> designs, SpeedPoint p, string at, PropellerProblem problem, double rpm, double dMax)
    {
        // Designs, recommendation and design speed are stored together so that RaiseDisk, Designs,
        // Recommended and ExportLines all describe the same run.
        _designs = designs;
        // The least delivered power wins: across blade counts at a fixed rpm this is usually the
        // efficiency winner anyway; a diameter limit or a given rpm can make another count better.
        _recommended = Propulsion.Recommend(designs);
        // Recorded so that RaiseDisk shows the recommended disk only while this speed is selected.
        _designSpeed = p.Speed;
        string aim = problem == PropellerProblem.FixedRpm
            ? $"at {QuickWakePanel.F(rpm, "F0")} rpm" + (dMax > 0 ? $", D ≤ {QuickWakePanel.F(dMax, "F3")} m" : "")
            : $"D ≤ {QuickWakePanel.F(dMax, "F3")} m";
        _status.Text = $"B-series designs for {at}, {aim}:";

        // Seven columns. A failed design's row repeats the blade count and fills the other six
        // with dashes to keep the columns aligned.
        var headers = new[] { "Z", "D (m)", "P/D", "A_E/A_0", "rpm", "η_0", "P_D (kW)" };
        var notes = new List<string>();
        var rows = new List<TableRow> { new(headers.Select(h => (TableCell)new Label { Text = h, TextColor = SystemColors.DisabledText, TextAlignment = TextAlignment.Right })) };
        foreach (var q in designs)
        {
            // The recommended row is found by reference and drawn in bold.
            bool rec = ReferenceEquals(q, _recommended);
            Label Val(string text)
            {
                var l = new Label { Text = text, TextAlignment = TextAlignment.Right };
                l.Font = rec ? SystemFonts.Bold() : SystemFonts.Default();
                return l;
            }
            var flags = Propulsion.Describe(q.Flags, q.FactorFlags & ~FactorFlags.OutsideData);
            var why = flags.Count > 0 ? string.Join("; ", flags) + "." : "";
            TableRow row;
            if (!q.Ok)
            {
                var cells = new[] { Val(q.Blades.ToString(CultureInfo.InvariantCulture)) }
                    .Concat(Enumerable.Range(0, 6).Select(_ => Val("–"))).ToArray();
                foreach (var c in cells)
                {
                    c.TextColor = QuickWakePanel.WarningInk;
                    c.ToolTip = why;
                }
                row = new TableRow(cells.Select(c => (TableCell)c));
                // For example "Z3: no design, too heavily loaded (Keller)."
                notes.Add($"Z{q.Blades}: no design, {ShortReason(q.Flags)}.");
            }
            else
            {
                var cells = new[]
                {
                    Val(q.Blades.ToString(CultureInfo.InvariantCulture)),
                    Val(QuickWakePanel.F(q.DiameterM, "F3")),
                    Val(QuickWakePanel.F(q.PitchRatio, "F3")),
                    Val(QuickWakePanel.F(q.Ear, "F2")),
                    Val(QuickWakePanel.F(q.Rpm, "F0")),
                    Val(QuickWakePanel.F(q.Eta0, "F3")),
                    Val(Kw(q.DeliveredPowerW)),
                };
                // A design that ran but carries flags keeps its numbers, drawn in warning ink with
                // the reasons as the tooltip.
                if (flags.Count > 0)
                    foreach (var c in cells)
                    {
                        c.TextColor = QuickWakePanel.WarningInk;
                        c.ToolTip = why;
                    }
                row = new TableRow(cells.Select(c => (TableCell)c));
            }
            rows.Add(row);
        }
        // An empty expanding column after the last cell keeps the digits under their headers.
        foreach (var row in rows)
            row.Cells.Add(new TableCell(null, true));
        var table = new TableLayout(rows) { Spacing = new Size(8, 1) };
        // The table is wrapped with a notes label only when at least one blade count gave no
        // design.
        _tableHost.Content = notes.Count == 0 ? table : new StackLayout
        {
            Spacing = 2,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                table,
                new Label { Text = string.Join(" ", notes), TextColor = QuickWakePanel.WarningInk, Wrap = WrapMode.Word, Font = SystemFonts.Default(8f) },
            },
        };

        // The recommendation is shown, then the disk is raised and the buttons are updated, which
        // enables the check once a recommendation exists.
        ShowRecommendation(_recommended, p);
        RaiseDisk();
        UpdateVisibility();
    }

    /// <summary>
    /// The first matching flag decides the reason: disk misfit, then Keller, then pitch, and
    /// anything else reads as outside the series.
    /// </summary>
    private static string ShortReason(PropellerFlags f) =>
        (f & PropellerFlags.DiskMisfit) != 0 ? "does not fit at the disk position" :
        (f & PropellerFlags.KellerAboveSeries) != 0 ? "too heavily loaded (Keller)" :
        (f & PropellerFlags.NoPitch) != 0 ? "pitch outside 0.5-1.4" : "outside the series";

    /// <summary>
    /// Returns an empty string without a disk; otherwise each part starts with a line break, so the
    /// result can be appended to another tooltip.
    /// </summary>
    private static string DiskTip(PropellerPoint p)
    {
        var d = p.Disk;
        if (d == null)
            return "";
        return Environment.NewLine + $"t = {QuickWakePanel.F(d.TX, "F4")} (disk) + {QuickWakePanel.F(d.TIncl, "F4")} (shaft angle: 1 - cos)."
            + Environment.NewLine + $"Disk t with a rigid free surface {QuickWakePanel.F(d.TRigid, "F4")}, with zero pressure there {QuickWakePanel.F(d.TZero, "F4")} (V/√(g h) = {QuickWakePanel.F(d.FnH, "F2")}; "
            + "the rigid value is used on a displacement hull, the zero-pressure one on a planing hull)."
            + Environment.NewLine + $"Disk centre {QuickWakePanel.F(d.HubDepthM, "F3")} m deep (used for Keller and σ); the largest propeller that fits there is {QuickWakePanel.F(d.FitDiameterM, "F3")} m."
            + (d.TransomExcludedM2 > 0 ? Environment.NewLine + QuickWakePanel.F(d.TransomExcludedM2, "F2") + " m² of transom left out (ventilated, as in the resistance)." : "")
            + Environment.NewLine + "The unreflected potential part of t from a linear actuator disk on the bare hull, at the solved attitude.";
    }

    /// <summary>
    /// With no recommendation, the table area is emptied and a warning suggests other inputs.
    /// </summary>
    private void ShowRecommendation(PropellerPoint? r, SpeedPoint p)
    {
        if (r == null)
        {
            _recHost.Content = null;
            _notes.Text = "⚠ No B-series propeller in the range fits. Try more blades, more propellers, a larger diameter or another rpm.";
            _notes.TextColor = QuickWakePanel.WarningInk;
            return;
        }
        // The name combines the blade count and the EAR in percent; for example, 4 blades at 0.55
        // give "B4-55".
        var name = $"B{r.Blades}-{QuickWakePanel.F(100 * r.Ear, "F0")}";
        var rows = new List<TableRow>
        {
            QuickWakePanel.KeyValue("Recommended", $"{name}: D {QuickWakePanel.F(r.DiameterM, "F3")} m, P {QuickWakePanel.F(r.PitchM, "F3")} m (P/D {QuickWakePanel.F(r.PitchRatio, "F3")})",
                "The least delivered power among the blade counts tried; B<Z>-<A_E/A_0 in %>."),
            QuickWakePanel.KeyValue("rpm", QuickWakePanel.F(r.Rpm, "F0") + "   (tip speed " + QuickWakePanel.F(r.TipSpeed, "F1") + " m/s)", null),
            QuickWakePanel.KeyValue("J / η_0", QuickWakePanel.F(r.J, "F3") + " / " + QuickWakePanel.F(r.Eta0, "F3"), "Advance coefficient V_A/(nD) and open-water efficiency."),
            QuickWakePanel.KeyValue("w / t / η_R", $"{QuickWakePanel.F(r.W, "F3")} / {QuickWakePanel.F(r.T, "F3")} / {QuickWakePanel.F(r.EtaR, "F3")}" + (r.Disk != null ? "  (t: virtual disk)" : ""), Propulsion.Describe(r.FactorMethod) + "." + DiskTip(r)),
            QuickWakePanel.KeyValue("η_H / η_D", QuickWakePanel.F(r.EtaH, "F3") + " / " + QuickWakePanel.F(r.EtaD, "F3"),
                "Hull efficiency (1 - t)/(1 - w); quasi-propulsive efficiency P_E/P_D = η_0 η_H η_R."),
            QuickWakePanel.KeyValue("Thrust", Kw(r.ThrustN) + " kN per propeller", "T = R / ((1 - t) n), with the added resistance in R."),
            QuickWakePanel.KeyValue("P_E / P_D", Kw(r.EffectivePowerW) + " / " + Kw(r.DeliveredPowerW) + " kW", "Effective power R V; delivered power at the propellers, all of them."),
            QuickWakePanel.KeyValue("P_B", $"{Kw(r.BrakePowerW)} kW;  with {QuickWakePanel.F(100 * r.PowerMargin, "F0")} % margin {Kw(r.InstalledPowerW)} kW", "Brake power P_D / η_S (η_S " + QuickWakePanel.F(r.ShaftEfficiency, "F3") + "), all engines."),
            QuickWakePanel.KeyValue("Cavitation", $"A_E/A_0 {QuickWakePanel.F(r.Ear, "F2")} vs Keller {QuickWakePanel.F(r.KellerEar, "F2")};  σ_0.7R {QuickWakePanel.F(r.Sigma07, "F2")}",
                "Keller's minimum blade-area ratio at this thrust and shaft depth; the cavitation number at 0.7 R, at the shaft depth."),
        };
        _recHost.Content = new TableLayout(rows) { Spacing = new Size(10, 1) };

        // Unlike the table and the check line, these notes keep the outside-data factor flags.
        var notes = Propulsion.Describe(r.Flags, r.FactorFlags).Select(n => "⚠ " + char.ToUpper(n[0], CultureInfo.InvariantCulture) + n[1..] + ".").ToList();
        if (_setup is { CatamaranSpacing: > 0 } && r.FactorMethod != FactorMethod.VirtualDisk)
            notes.Add("⚠ Catamaran: w, t and η_R are those of one demihull as a hull of its own (no interference between the hulls).");
        if (p.IsDoubtful)
            notes.Add("⚠ This speed's attitude may not be an equilibrium (flagged in the table).");
        if (p.Heel != null && r.FactorMethod != FactorMethod.VirtualDisk)
            notes.Add("⚠ Heeled: w, t and η_R are estimated for the hull upright.");
        if (r.Disk != null && _setup is { Hydrostatics.PlaningForm: true })
            notes.Add("⚠ Planing hull: the disk's main effect is the lift it takes off the bottom, which a re-balanced attitude would turn into resistance; t here holds the attitude, so it is mostly the shaft-angle part.");
        // This note has no warning sign, so on its own it leaves the notes in normal ink.
        if ((r.Flags & PropellerFlags.AtDiameterLimit) != 0)
            notes.Add("At the diameter limit: a larger propeller would need less power.");
        _notes.Text = string.Join(Environment.NewLine, notes);
        _notes.TextColor = notes.Any(n => n.StartsWith("⚠")) ? QuickWakePanel.WarningInk : SystemColors.ControlText;
    }

    /// <summary>
    /// Runs the given propeller, or the recommended one, at every sweep point in the background.
    /// The same hull and count rules as Design apply, with messages written to the check summary
    /// instead of the status line.
    /// </summary>
    private void CheckSweep()
    {
        var setup = _setup;
        if (setup == null || _sweep.Count == 0)
            return;
        // With a design problem and no recommendation there is nothing to run.
        PropellerGeometry? geometry = Problem == PropellerProblem.Given ? GivenGeometry : _recommended?.Geometry;
        if (geometry == null)
            return;
        var (earMin, earMax) = Propulsion.EarRange(geometry.Blades);
        // The 1e-9 tolerance lets a value at the range's edge pass despite rounding in the
        // stepper.
        if (geometry.Ear < earMin - 1e-9 || geometry.Ear > earMax + 1e-9)
        {
            _checkSummary.Text = $"A_E/A_0 must be {QuickWakePanel.F(earMin, "F2")}-{QuickWakePanel.F(earMax, "F2")} for {geometry.Blades} blades.";
            return;
        }
        var settings = Settings;
        if (settings.Propellers % Hulls != 0)
        {
            _checkSummary.Text = "A catamaran needs the same number of propellers on each hull.";
            return;
        }
        if (settings.VirtualDisk && PropsPerHull > 2)
        {
            _checkSummary.Text = "The virtual disk takes one or two propellers per hull.";
            return;
        }

        // A sorted copy fixes the order of the points the background task walks through.
        var points = _sweep.OrderBy(q => q.Speed).ToList();
        int gen = ++_gen;
        // The old check is emptied before the run, so lookups during the run find nothing;
        // CheckChanged is raised when it ends.
        _checkBySpeed.Clear();
        _wnBySpeed.Clear();
        _busy = true;
        UpdateVisibility();
        _checkSummary.Text = $"Checking B{geometry.Blades}-{QuickWakePanel.F(100 * geometry.Ear, "F0")}, D {QuickWakePanel.F(geometry.DiameterM, "F3")} m over {points.Count} speeds...";
        // The experimental inflow at the disk, alongside each speed's operating point
        // (a single hull with a virtual disk only).
        bool inflow = settings.VirtualDisk && setup.CatamaranSpacing <= 0;
        // ToList inside Task.Run forces every Operate and wake call onto the background thread
        // instead of leaving a lazy query for the UI thread to enumerate.
        Task.Run(() => points.Select(q =>
            {
                var op = Propulsion.Operate(setup.Hull, q, settings, geometry);
                double wn = double.NaN;
                if (inflow)
                    try
                    {
                        // Only a QuickWakeException is caught here; any other exception faults the
                        // whole task and no point of the run is stored.
                        wn = setup.Hull.PropellerWake(q, Propulsion.DiskCentreAtRest(setup.Hull, q, settings, geometry.DiameterM),
                            0.2 * geometry.DiameterM, geometry.DiameterM, 14, 48, false).Wn;
                    }
                    catch (QuickWakeException)
                    {
                        // the wn stays blank
                    }
                return (op, wn);
            }).ToList())
            .ContinueWith(t => Application.Instance.AsyncInvoke(() =>
            {
                if (gen != _gen)
                {
                    Finished();
                    return;
                }
                if (t.Exception != null) _checkSummary.Text = "Check failed: " + t.Exception.GetBaseException().Message;
                else
                {
                    // Points are keyed by the speed each returned point carries, and a wn is kept
                    // only when finite.
                    foreach (var (q, wn) in t.Result)
                    {
                        _checkBySpeed[q.Speed] = q;
                        if (double.IsFinite(wn))
                            _wnBySpeed[q.Speed] = wn;
                    }
                    _checkedGeometry = geometry;
                    _checkSummary.Text = CheckText(geometry, t.Result.Select(x => x.op).ToList());
                    ShowCheckAt();
                }
                Finished();
                // CheckChanged is raised after a failed run too, since the earlier check was
                // cleared when the run started.
                CheckChanged?.Invoke();
            }));
    }

    /// <summary>
    /// Summarises a run. For example, 10 speeds with 8 operating between 850 and 1400 rpm give "8
    /// of 10 speeds, 850-1400 rpm, ..." and then "2 outside the series range". The flag counts
    /// cover operating points only. With no operating point, it returns early, before Min and Max
    /// are called.
    /// </summary>
    private string CheckText(PropellerGeometry g, List<PropellerPoint> pts)
    {
        var ok = pts.Where(q => q.Ok).ToList();
        var txt = $"B{g.Blades}-{QuickWakePanel.F(100 * g.Ear, "F0")}, D {QuickWakePanel.F(g.DiameterM, "F3")} m, P/D {QuickWakePanel.F(g.PitchRatio, "F3")}: ";
        if (ok.Count == 0)
            return txt + "no speed inside the series range.";
        txt += $"{ok.Count} of {pts.Count} speeds, {QuickWakePanel.F(ok.Min(q => q.Rpm), "F0")}-{QuickWakePanel.F(ok.Max(q => q.Rpm), "F0")} rpm, "
             + $"P_B up to {Kw(ok.Max(q => q.BrakePowerW))} kW. Plot rpm, P_B or η_0 above.";
        int keller = ok.Count(q => (q.Flags & PropellerFlags.KellerExceeded) != 0);
        int cavitating = ok.Count(q => (q.Flags & PropellerFlags.LowSigma) != 0);
        int factorFlags = ok.Count(q => (q.FactorFlags & ~FactorFlags.OutsideData) != 0);
        int outside = pts.Count - ok.Count;
        if (keller > 0) txt += $" ⚠ {keller} below Keller's blade area (cavitation likely).";
        if (cavitating > 0) txt += $" ⚠ {cavitating} at a cavitation number below {QuickWakePanel.F(Propulsion.LowSigma, "F2")} (thrust likely cut).";
        if (factorFlags > 0) txt += $" ⚠ {factorFlags} with w, t or η_R outside their data or clamped.";
        if (outside > 0) txt += $" ⚠ {outside} outside the series range (overloaded or too light).";
        return txt + " Select a speed for its details.";
    }

    /// <summary>Check over the sweep and complete when the check is done (the quick check's step).</summary>
    public Task CheckAsync()
    {
        // Mirrors DesignAsync: it completes at once when CheckSweep returns without starting a
        // run, otherwise when Finished runs.
        _done = new TaskCompletionSource<bool>();
        CheckSweep();
        if (!_busy)
            _done.TrySetResult(true);
        return _done.Task;
    }

    /// <summary>The check's value for a plot: 0 rpm, 1 brake power kW, 2 η_0, 3 thrust
    /// deduction; NaN where it isn't available.</summary>
    public double CheckValue(int k, double speed)
    {
        // Missing speeds and points with no operating point both give NaN, so the plot leaves a
        // gap there.
        if (!_checkBySpeed.TryGetValue(speed, out var p) || !p.Ok)
            return double.NaN;
        // Any k other than 0, 1 or 3 falls through to η_0.
        return k switch
        {
            0 => p.Rpm,
            1 => p.BrakePowerW / 1000,
            3 => p.T,
            _ => p.Eta0,
        };
    }

    /// <summary>Whether the check's verdict at this speed says the propeller won't work
    /// (a flag other than OutsideTestedRange or AtDiameterLimit, or none operating).</summary>
    public bool CheckFlagged(double speed)
    {
        // Low Reynolds number and being at the diameter limit are not counted as failures, and
        // neither is the outside-data factor flag; any other propeller or factor flag, or a point
        // with no operating point, is.
        return _checkBySpeed.TryGetValue(speed, out var p)
            && (!p.Ok || (p.Flags & ~(PropellerFlags.LowReynolds | PropellerFlags.AtDiameterLimit)) != 0 || (p.FactorFlags & ~FactorFlags.OutsideData) != 0);
    }

    /// <summary>
    /// True once a check has stored at least one point; Drop and the start of a new check both make
    /// it false.
    /// </summary>
    public bool HasCheck => _checkBySpeed.Count > 0;

    /// <summary>The experimental inflow's wn at a speed's check (NaN where there is none).</summary>
    public double CheckWn(double speed) => _wnBySpeed.TryGetValue(speed, out var w) ? w : double.NaN;

    /// <summary>The propeller the last check ran (null until one ran).</summary>
    public PropellerGeometry? CheckedGeometry => _checkedGeometry;

    /// <summary>The designs shown for the selected speed.</summary>
    public IReadOnlyList<PropellerPoint> Designs => _designs;

    /// <summary>The recommended design (null until one is found).</summary>
    public PropellerPoint? Recommended => _recommended;

    /// <summary>The points the last check ran, by speed.</summary>
    public IReadOnlyCollection<PropellerPoint> Checked => _checkBySpeed.Values;

    /// <summary>
    /// Lets the host wait or hold off while a design or check is in flight.
    /// </summary>
    public bool IsBusy => _busy;

    // ---- copy results (Hull setup tab) ----

    /// <summary>The propeller section's results and settings ((label, value) pairs for the
    /// clipboard's table).</summary>
    public IEnumerable<KeyValuePair<string, string>> ExportLines()
    {
        // An iterator: nothing runs until the caller enumerates it, so the settings line reflects
        // the controls at that moment, not when the designs were made.
        if (_designs.Count == 0 && _checkBySpeed.Count == 0)
            yield break;
        var s = Settings;
        // The round-trip format keeps every digit, so the pasted table can be read back exactly.
        yield return new("propeller settings",
            $"Wageningen B-series; {s.Propellers} propellers, shaft depth {QuickWakePanel.F(s.HubDepthM, "R")} m, Keller K {QuickWakePanel.F(s.KellerK, "R")}, "
            + (s.EstimateFactors
                ? "w/t/eta_R estimated" + (s.OpenStern ? " (open stern)" : "")
                : $"w {QuickWakePanel.F(s.W, "R")}, t {QuickWakePanel.F(s.T, "R")}, eta_R {QuickWakePanel.F(s.EtaR, "R")}")
            + (s.VirtualDisk && s.Disk is { } disk
                ? $", t from a virtual disk {QuickWakePanel.F(disk.XAftM, "G6")} m aft and {QuickWakePanel.F(disk.ZBelowBaseM, "G6")} m below the hull, "
                  + $"offset {QuickWakePanel.F(disk.YM, "G6")} m, shaft {QuickWakePanel.F(disk.ShaftAngleDeg, "G6")} deg"
                : "")
            + $", added resistance {QuickWakePanel.F(100 * s.AddedResistance, "R")} %, eta_S {QuickWakePanel.F(s.ShaftEfficiency, "R")}, power margin {QuickWakePanel.F(100 * s.PowerMargin, "R")} %");
        // Every design is listed, with the recommended one labelled.
        foreach (var d in _designs)
            yield return new(ReferenceEquals(d, _recommended) ? "propeller design (recommended)" : "propeller design", Describe(d));
        // The experimental wn is appended only at speeds where it was computed.
        foreach (var cpt in _checkBySpeed.Values)
            yield return new("propeller check", Describe(cpt)
                + (_wnBySpeed.TryGetValue(cpt.Speed, out var wn) ? "; EXPERIMENTAL inflow at the disk w_n " + QuickWakePanel.F(wn, "R") + " (potential, bare hull, not used)" : ""));
    }

    private static string Describe(PropellerPoint p)
    {
        // A point with no operating point stops after its geometry; otherwise the operating
        // numbers follow, then the disk's parts when there is a disk.
        var s = $"V {QuickWakePanel.F(p.Speed, "R")} m/s, Z {p.Blades}, D {QuickWakePanel.F(p.DiameterM, "R")} m, P/D {QuickWakePanel.F(p.PitchRatio, "R")}, EAR {QuickWakePanel.F(p.Ear, "R")}";
        if (!p.Ok)
            s += ", no operating point";
        else
        {
            s += $", rpm {QuickWakePanel.F(p.Rpm, "R")}, J {QuickWakePanel.F(p.J, "R")}, eta0 {QuickWakePanel.F(p.Eta0, "R")}, w {QuickWakePanel.F(p.W, "R")}, t {QuickWakePanel.F(p.T, "R")}, eta_R {QuickWakePanel.F(p.EtaR, "R")} ({Propulsion.Describe(p.FactorMethod)}), "
               + $"T {QuickWakePanel.F(p.ThrustN, "R")} N, P_E {QuickWakePanel.F(p.EffectivePowerW, "R")} W, P_D {QuickWakePanel.F(p.DeliveredPowerW, "R")} W, P_B {QuickWakePanel.F(p.BrakePowerW, "R")} W, "
               + $"Keller EAR {QuickWakePanel.F(p.KellerEar, "R")}, sigma0.7 {QuickWakePanel.F(p.Sigma07, "R")}, Rn0.75 {QuickWakePanel.F(p.Rn075, "G3")}";
            if (p.Disk is { } d)
                s += $", disk t_x {QuickWakePanel.F(d.TX, "R")} (rigid {QuickWakePanel.F(d.TRigid, "R")}, zero {QuickWakePanel.F(d.TZero, "R")}), t_shaft {QuickWakePanel.F(d.TIncl, "R")}, Fn_h {QuickWakePanel.F(d.FnH, "R")}, "
                    + $"depth {QuickWakePanel.F(d.HubDepthM, "R")} m, fit D {QuickWakePanel.F(d.FitDiameterM, "R")} m, indicative Fz/T {QuickWakePanel.F(d.DfzPerT, "R")}, My/T {QuickWakePanel.F(d.DmyPerT, "R")} m";
        }
        // Unlike the on-screen table, the export lists every flag, outside-data included.
        var flags = Propulsion.Describe(p.Flags, p.FactorFlags);
        return s + (flags is { Count: > 0 } ? "; " + string.Join("; ", flags) : "");
    }

    // ---- save / load (the control file) ----

    /// <summary>The settings, one "key=value" per line (doubles round-trip).</summary>
    public string Serialise()
    {
        // Drop-down indices and ticks are stored as numbers beside the stepper values, for example
        // "factors=2" and "vdauto=1". An indeterminate tick is written as 0 for the open stern and
        // 1 for the generic disk, matching how each is read elsewhere.
        var kv = new (string, double)[]
        {
            ("problem", _problem.SelectedIndex), ("rpm", _rpm.Value), ("dmax", _dMax.Value), ("z", _gZ.Value), ("d", _gD.Value),
            ("pd", _gPd.Value), ("ear", _gEar.Value), ("props", _props.Value), ("zmin", _zMin.Value), ("zmax", _zMax.Value),
            ("hub", _hub.Value), ("keller", _keller.Value), ("factors", _factors.SelectedIndex), ("w", _w.Value), ("t", _t.Value),
            ("etar", _etaR.Value), ("open", _openStern.Checked == true ? 1 : 0), ("added", _added.Value), ("etas", _etaS.Value), ("margin", _margin.Value),
            ("vdauto", _diskAuto.Checked != false ? 1 : 0), ("vdx", _diskX.Value), ("vdz", _diskZ.Value), ("vdy", _diskY.Value), ("vdang", _shaft.Value),
        };
        // The round-trip format with the invariant culture lets Deserialise read back the exact
        // doubles on any system locale.
        return string.Join("\n", kv.Select(kv => kv.Item1 + "=" + kv.Item2.ToString("R", CultureInfo.InvariantCulture)));
    }

    /// <summary>Applies settings read from a control file. Returns false (factory settings)
    /// when the text holds none; unknown keys are ignored, missing ones keep their value.</summary>
    public bool Deserialise(string text)
    {
        // Blank text restores factory settings and leaves the next hull free to get its defaults.
        if (string.IsNullOrWhiteSpace(text))
        {
            ResetAll();
            _loadedForHull = false;
            return false;
        }
        var map = new Dictionary<string, double>();
        // Line endings are normalised so files saved with either convention parse the same.
        foreach (var line in text.Replace("\r", "").Split('\n'))
        {
            int eq = line.IndexOf('=');
            // The key is whatever comes before the first '=', trimmed, and must be non-empty.
            // Values must parse as finite numbers, and a repeated key keeps its last value.
            if (eq > 0 && double.TryParse(line[(eq + 1)..], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v))
                map[line[..eq].Trim()] = v;
        }
        // Values are clamped into the stepper's range, so "rpm=0" loads as 1.
        void N(NumericStepper n, string key)
        {
            if (map.TryGetValue(key, out var v))
                n.Value = Math.Clamp(v, n.MinValue, n.MaxValue);
        }
        // Out-of-range indices are ignored, and a fractional index is truncated, so 1.7 selects
        // item 1.
        void D(DropDown c, string key)
        {
            if (map.TryGetValue(key, out var v) && v >= 0 && v < c.Items.Count)
                c.SelectedIndex = (int)v;
        }
        // Loaded quietly, so no Changed runs per control and the propeller count does not
        // overwrite the loaded Keller K.
        _quiet = true;
        D(_problem, "problem");
        N(_rpm, "rpm"); N(_dMax, "dmax"); N(_gZ, "z"); N(_gD, "d"); N(_gPd, "pd"); N(_gEar, "ear");
        N(_props, "props"); N(_zMin, "zmin"); N(_zMax, "zmax"); N(_hub, "hub"); N(_keller, "keller");
        D(_factors, "factors");
        N(_w, "w"); N(_t, "t"); N(_etaR, "etar");
        if (map.TryGetValue("open", out var o)) _openStern.Checked = o != 0;
        N(_added, "added"); N(_etaS, "etas"); N(_margin, "margin");
        if (map.TryGetValue("vdauto", out var va)) _diskAuto.Checked = va != 0;
        N(_diskX, "vdx"); N(_diskZ, "vdz"); N(_diskY, "vdy"); N(_shaft, "vdang");
        _quiet = false;
        // The loaded values are marked as this hull's, so the next NewSweep keeps them instead of
        // applying defaults.
        _loadedForHull = true;  // keep what was loaded when the next run arrives
        Drop();
        // With the generic disk loaded as ticked, this refills the disk boxes from the formula,
        // replacing the loaded vdx to vdang values.
        UpdateVisibility();
        return true;
    }

    /// <summary>Factory settings.</summary>
    private void ResetAll()
    {
        // The same values the constructor starts with; a diameter limit of 0 means no limit. Set
        // quietly, then Drop clears any answers to the old inputs.
        _quiet = true;
        _problem.SelectedIndex = 0;
        _factors.SelectedIndex = 0;
        _openStern.Checked = false;
        _rpm.Value = 1000;
        _dMax.Value = 0;
        _gZ.Value = 4;
        _gD.Value = 0.5;
        _gPd.Value = 1.0;
        _gEar.Value = 0.55;
        _props.Value = 1;
        _zMin.Value = 3;
        _zMax.Value = 5;
        _hub.Value = 1;
        _keller.Value = 0.2;
        _w.Value = 0;
        _t.Value = 0;
        _etaR.Value = 1;
        _added.Value = 0;
        _etaS.Value = 0.97;
        _margin.Value = 15;
        _diskAuto.Checked = true;
        _diskX.Value = 0;
        _diskZ.Value = 0;
        _diskY.Value = 0;
        _shaft.Value = 0;
        _quiet = false;
        Drop();
        UpdateVisibility();
    }

    /// <summary>Configures the propeller section (quick check) ahead of running a sweep, including
    /// the source's settings. The design numbers — a fixed rpm, a diameter aperture, a geometry
    /// (when given) — are set when given, else left as the section has them.</summary>
    public void Configure(PropellerProblem problem, PropulsionSettings s, double rpm = double.NaN, double dMax = double.NaN, PropellerGeometry? given = null)
    {
        // Every control is set quietly, so the whole configuration counts as one edit when Changed
        // runs at the end.
        _quiet = true;
        _problem.SelectedIndex = (int)problem;
        _props.Value = s.Propellers;
        _hub.Value = s.HubDepthM;
        _keller.Value = s.KellerK;
        // Maps the two flags back to the drop-down: typed factors give index 1, the virtual disk
        // gives 2, and a plain estimate gives 0.
        _factors.SelectedIndex = !s.EstimateFactors ? 1 : s.VirtualDisk ? 2 : 0;
        // No disk in the settings means the generic placement; a disk is copied into the boxes
        // with the tick off.
        _diskAuto.Checked = s.Disk == null;
        if (s.Disk is { } disk)
        {
            _diskX.Value = disk.XAftM;
            _diskZ.Value = disk.ZBelowBaseM;
            _diskY.Value = disk.YM;
            _shaft.Value = disk.ShaftAngleDeg;
        }
        _openStern.Checked = s.OpenStern;
        _w.Value = s.W;
        _t.Value = s.T;
        _etaR.Value = s.EtaR;
        // Fractions become the percentages the steppers show, so 0.15 gives 15.
        _added.Value = 100 * s.AddedResistance;
        _etaS.Value = s.ShaftEfficiency;
        _margin.Value = 100 * s.PowerMargin;
        _zMin.Value = s.BladesMin;
        _zMax.Value = s.BladesMax;
        // NaN, the default, leaves the rpm and limit as they are.
        if (double.IsFinite(rpm)) _rpm.Value = rpm;
        if (double.IsFinite(dMax)) _dMax.Value = dMax;
        if (given is not null)
        {
            _gZ.Value = given.Blades;
            _gD.Value = given.DiameterM;
            _gPd.Value = given.PitchRatio;
            _gEar.Value = given.Ear;
        }
        _quiet = false;
        // Changed marks the inputs as this hull's, drops old answers and raises SettingsChanged
        // once for the whole configuration.
        Changed();
    }

    /// <summary>The plottable propeller quantities of the last check: rpm, brake power,
    /// efficiency, thrust deduction.</summary>
    public static readonly string[] PlotQuantities = { "Propeller rpm (B-series check)", "Brake power P_B (kW, B-series check)", "Open-water efficiency η_0 (B-series check)", "Thrust deduction t (B-series check)" };
}
