/*
 * Builds the sail velocity-prediction panel: inputs for the rig, downwind sails, fins, crew and
 * wind speeds, a run button, a polar plot, a speed table and notes. A host supplies the swept hull
 * through NewSetup or removes it through Clear. Compute checks the inputs, then builds or reuses
 * the bare hull's resistance table on a worker task, runs the polar, and posts the result back to
 * the UI thread. The counter _gen ties each run's progress and completion callbacks to the state
 * they started from, so a drop or a new run turns older callbacks into no-ops. A hand edit cancels
 * any running polar and drops any shown result. Serialise and Deserialise keep the inputs as
 * key=value lines.
 */
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;
using QuickWake.Core;
using QuickWake.Rhino.Geometry;

namespace QuickWake.Rhino.UI;

/// <summary>
/// The sail VPP: the hull's resistance table upright and heeled (QuickWake's thin-ship solver, or the
/// Delft Systematic Yacht Hull Series regressions), the sails from ORC's coefficients against the righting
/// moment, and the polar of speed and VMG over the true wind's speed and angle.
///
/// <para>The VPP is an inner page fed by the swept hull (its loading and its water). The rig, the fins and
/// the wind inputs are its own; the resistance table is kept while the hull and the source stay the same.</para>
/// </summary>
public sealed class SailingSection
{
    /// <summary>
    /// Metres per second in one knot. Wind speeds typed in knots are multiplied by it for the
    /// solver, and solver speeds are divided by it for the table, notes and CSV.
    /// </summary>
    private const double Kn = 0.514444;

    // rig (m)
    private readonly NumericStepper _i, _j, _p, _e, _bas, _lpg, _hbi, _mast;
    private readonly NumericStepper _roach;
    private readonly DropDown _tune;
    // downwind sails
    private readonly CheckBox _spin;
    private readonly NumericStepper _sl, _sfl, _shw;
    private readonly NumericStepper _isp, _spl;
    private readonly CheckBox _genn;
    private readonly NumericStepper _glu, _gle, _gfl, _ghw;
    private readonly NumericStepper _tps;
    private readonly CheckBox _gPole;
    // keel and rudder (m)
    private readonly NumericStepper _kSpan, _kRoot, _kTip, _kTc;
    private readonly NumericStepper _rSpan, _rRoot, _rTip, _rTc;
    // crew
    private readonly NumericStepper _crew, _crewArm;
    // wind scan and presentation
    private readonly DropDown _source;
    private readonly TextBox _tws;
    private readonly Button _run, _export;
    private readonly ProgressBar _bar;
    private readonly Label _status;
    private readonly PolarView _plot;
    private readonly Panel _tableHost;
    private readonly Label _notes;

    /// <summary>
    /// The hull supplied by NewSetup, or null after Clear. Compute returns at once while it is
    /// null.
    /// </summary>
    private HullSetup? _setup;
    /// <summary>
    /// Non-null only while a polar runs. The run button reads it to choose between starting and
    /// cancelling, and both StopRun and the completion handler set it back to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Run generation: Drop and each Compute increment it. Callbacks capture their own value and do
    /// nothing once it has moved on, so a stale run cannot overwrite newer state.
    /// </summary>
    private int _gen;
    /// <summary>
    /// True while code sets controls in bulk (Defaults, Deserialise), so the change handlers they
    /// fire are not taken as hand edits.
    /// </summary>
    private bool _quiet;
    /// <summary>
    /// Set by a hand edit or a load. The next new hull then keeps those values instead of
    /// overwriting them with defaults, and NewSetup clears the flag again.
    /// </summary>
    private bool _loadedForHull;

    // The last result, for export.
    private (string Key, SailingHull Hull)? _table;
    private VppPolar? _polar;
    /// <summary>
    /// The resistance source of the shown polar, kept with it for the CSV header line.
    /// </summary>
    private HullResistanceSource _polarSource;
    /// <summary>
    /// The notes text of the shown polar, written as comment lines into the CSV.
    /// </summary>
    private string _polarNotes = "";

    public Control Content { get; }

    /// <summary>The rig, fins or heel conditions changed: the run's stale output goes.</summary>
    public event Action? SettingsChanged;

    /// <summary>
    /// A stepper from 0 to max with the given decimals and step. Most length inputs use the 200 m
    /// default ceiling.
    /// </summary>
    private static NumericStepper M(double max = 200, int dp = 3, double inc = 0.05) =>
        new() { MinValue = 0, MaxValue = max, DecimalPlaces = dp, Increment = inc, Width = 60 };

    /// <summary>
    /// Lays the controls side by side with 4 px spacing, each cell scaling, so two or three
    /// steppers share one form row.
    /// </summary>
    internal static Control Pair(params Control[] c) =>
        TableLayout.Horizontal(4, c.Select(x => new TableCell(x, true)).ToArray());

    /// <summary>
    /// Creates every control, sets the drop-down items and tooltips, stacks them into one layout,
    /// then wires each input's change event to Changed. The run button starts disabled until
    /// NewSetup accepts a hull.
    /// </summary>
    public SailingSection()
    {
        _i = M(); _j = M(); _p = M(); _e = M();
        _bas = M(); _lpg = M(); _hbi = M(50, 3, 0.05); _mast = M(5, 3, 0.01);
        // Roach may be negative down to -0.2, a sail smaller than the P E / 2 triangle.
        _roach = new NumericStepper { Width = 60, MinValue = -0.2, MaxValue = 1.0, DecimalPlaces = 2, Increment = 0.05, Value = 0.15 };
        _tune = new DropDown { Width = 60 };
        _spin = new CheckBox { Text = "Symmetric spinnaker", Checked = true };
        _sl = M(); _sfl = M(); _shw = M();
        _isp = M(); _spl = M();
        _genn = new CheckBox { Text = "Asymmetric spinnaker (gennaker)", Checked = false };
        _glu = M(); _gle = M(); _gfl = M(); _ghw = M();
        _tps = M();
        _gPole = new CheckBox { Text = "Tacked on the pole (not a bowsprit)" };
        _kSpan = M(50, 3, 0.05); _kRoot = M(50); _kTip = M(50);
        _kTc = new NumericStepper { Width = 60, MinValue = 0, MaxValue = 0.4, DecimalPlaces = 3, Increment = 0.01, Value = 0.12 };
        _rSpan = M(50); _rRoot = M(50); _rTip = M(50);
        _rTc = new NumericStepper { Width = 60, MinValue = 0, MaxValue = 0.4, DecimalPlaces = 3, Increment = 0.01, Value = 0.12 };
        // Crew mass in whole kilograms, with steps of 10.
        _crew = new NumericStepper { Width = 60, MinValue = 0, MaxValue = 100_000, DecimalPlaces = 0, Increment = 10 };
        _crewArm = M(50, 2);
        _source = new DropDown { Width = 60 };
        // The default wind speed list, in knots. WindSpeeds parses it when a run starts.
        _tws = new TextBox { Text = "6 8 10 12 14 16 20", Width = 60 };
        _run = new Button { Text = "Compute polar", Enabled = false };
        _export = new Button { Text = "Export CSV...", Enabled = false };
        _bar = new ProgressBar { Visible = false };
        _status = QuickWakePanel.Small("Run a sweep first: the VPP uses the swept hull, its loading and its water.");
        _plot = new PolarView { Visible = false };
        _tableHost = new Panel();
        _notes = new Label { Wrap = WrapMode.Word };

        _tune.Items.Add("Low: fixed forestay, single or no backstay");
        _tune.Items.Add("High: runners or several backstays");
        // Rig casts this index straight to RigTune, so reordering the items changes which
        // coefficient set is used.
        _tune.SelectedIndex = 0;

        _source.Items.Add("QuickWake (thin-ship, heeled)");
        _source.Items.Add("DSYHS regression (yachts in the series' range)");
        // The selected index is cast to HullResistanceSource, goes into the table key and is saved
        // as rsource, so the item order matters in all three places.
        _source.SelectedIndex = 0;
        _source.ToolTip = "The bare hull's resistance: QuickWake's solver with the phase-2 heel method (any displacement hull), " +
            "or the Delft Systematic Yacht Hull Series regressions (Keuning & Katgert 2008, 2010; only inside the series' range). " +
            "The notes compare the two upright.";
        _i.ToolTip = "I: the sheer at the mast to the forestay's attachment.";
        _j.ToolTip = "J: the mast's front face to the forestay at the deck.";
        _p.ToolTip = "P: the mainsail's luff along the mast.";
        _e.ToolTip = "E: the mainsail's foot along the boom.";
        _bas.ToolTip = "BAS: the boom's height above the sheer.";
        _lpg.ToolTip = "LPG: the headsail's luff perpendicular (overlap = LPG / J).";
        _roach.ToolTip = "The mainsail's area over P E / 2, less one: 0 for a triangle, ~0.15 conventional, 0.3-0.4 square top.";
        _hbi.ToolTip = "HBI: the sheer's height above the water at the mast. The default is the model's highest point above the water (a cabin top if the model has one): set it to the sheer.";
        _mast.ToolTip = "The mast section's mean diameter, for its windage (0 = none).";
        _tune.ToolTip = "ORC's low or high coefficient set: how far the sail shape can be changed (ORC 2011 Tables 2 and 4).";
        // Each tuple pairs a stepper with the word its tooltip names.
        foreach (var (d, f) in new[] { (_sl, "luff"), (_sfl, "foot"), (_shw, "half-height width") })
            d.ToolTip = $"The symmetric spinnaker's {f}; 0 = ORC's default (minimum) sail.";
        foreach (var (d, f) in new[] { (_glu, "luff (SLU)"), (_gle, "leech (SLE)"), (_gfl, "foot"), (_ghw, "half-height width") })
            d.ToolTip = $"The gennaker's {f}; 0 = ORC's default (minimum) sail.";
        _isp.ToolTip = "ISP: the spinnaker halyard's height above the sheer (0 = I).";
        _spl.ToolTip = "SPL: the spinnaker pole's length (0 = J).";
        _tps.ToolTip = "TPS: the gennaker's tack point ahead of the mast (0 = J).";
        _kSpan.ToolTip = "The keel's span below the canoe body (the total draft is the canoe body's plus this).";
        _rSpan.ToolTip = "The rudder's span.";
        foreach (var c in new[] { _kRoot, _kTip, _rRoot, _rTip })
            c.ToolTip = "Chord (m), root at the hull, tip at the bottom.";
        foreach (var t in new[] { _kTc, _rTc })
            t.ToolTip = "Thickness / chord, for the form factor 1 + 2 t/c + 60 (t/c)^4.";
        _crew.ToolTip = "The crew's mass, already in the boat's mass.";
        _crewArm.ToolTip = "The crew's centre of mass to windward of the centreline when sitting out (m).";
        _tws.ToolTip = "True wind speeds at 10 m height, knots, separated by spaces.";

        // A single column: the rig form, downwind sails, fins, crew and wind, then buttons,
        // progress, status, plot, table, notes and the model's scope.
        var rig = QuickWakePanel.NewLayout();
        rig.Padding = new Padding(0);
        rig.AddSeparateRow(QuickWakePanel.Heading("Rig (m)"));
        QuickWakePanel.Form(rig,
            (QuickWakePanel.L("I / J"), Pair(_i, _j)),
            (QuickWakePanel.L("P / E"), Pair(_p, _e)),
            (QuickWakePanel.L("BAS / LPG"), Pair(_bas, _lpg)),
            (QuickWakePanel.L("Roach"), _roach),
            (QuickWakePanel.L("HBI"), _hbi),
            (QuickWakePanel.L("Mast diameter"), _mast),
            (QuickWakePanel.L("Sail shape"), _tune));
        rig.AddSeparateRow(QuickWakePanel.Heading("Downwind sails (m)"));
        rig.AddSeparateRow(_spin);
        QuickWakePanel.Form(rig,
            (QuickWakePanel.L("SL / SFL / SHW"), Pair(_sl, _sfl, _shw)),
            (QuickWakePanel.L("ISP / SPL"), Pair(_isp, _spl)));
        rig.AddSeparateRow(_genn);
        QuickWakePanel.Form(rig,
            (QuickWakePanel.L("SLU / SLE"), Pair(_glu, _gle)),
            (QuickWakePanel.L("SFL / SHW"), Pair(_gfl, _ghw)),
            (QuickWakePanel.L("TPS"), _tps));
        rig.AddSeparateRow(_gPole);

        rig.AddSeparateRow(QuickWakePanel.Heading("Keel and rudder (m)"));
        QuickWakePanel.Form(rig,
            (QuickWakePanel.L("Keel span / t/c"), Pair(_kSpan, _kTc)),
            (QuickWakePanel.L("Keel chords"), Pair(_kRoot, _kTip)),
            (QuickWakePanel.L("Rudder span / t/c"), Pair(_rSpan, _rTc)),
            (QuickWakePanel.L("Rudder chords"), Pair(_rRoot, _rTip)));

        rig.AddSeparateRow(QuickWakePanel.Heading("Crew, wind and hull"));
        QuickWakePanel.Form(rig,
            (QuickWakePanel.L("Crew mass (kg)"), _crew),
            (QuickWakePanel.L("Crew lever (m)"), _crewArm),
            (QuickWakePanel.L("TWS (kn)"), _tws),
            (QuickWakePanel.L("Hull resistance"), _source));

        rig.AddSeparateRow(QuickWakePanel.Spaced(8, _run, _export));
        rig.AddSeparateRow(_bar);
        rig.AddSeparateRow(_status);
        rig.AddSeparateRow(_plot);
        rig.AddSeparateRow(_tableHost);
        rig.AddSeparateRow(_notes);
        rig.AddSeparateRow(QuickWakePanel.Small(
            "ORC VPP sail coefficients (2026) with flat and reef, DSYHS keel and rudder (Keuning & Sonnenberg 1998), " +
            "the hull resistance chosen above and the GZ curve. Not modelled: yaw balance and rudder angle, keel residuary " +
            "resistance, rigging and crew windage, waves."));
        Content = rig;

        // Every stepper, including crew and its lever, counts as a setting. The run and export
        // buttons are deliberately not wired to Changed.
        foreach (var n in new[] { _i, _j, _p, _e, _bas, _lpg, _roach, _hbi, _mast, _sl, _sfl, _shw, _isp, _spl, _glu, _gle, _gfl, _ghw, _tps,
            _kSpan, _kRoot, _kTip, _kTc, _rSpan, _rRoot, _rTip, _rTc, _crew, _crewArm })
            n.ValueChanged += (_, _) => Changed();
        foreach (var b in new[] { _spin, _genn, _gPole })
            b.CheckedChanged += (_, _) => Changed();
        _tune.SelectedIndexChanged += (_, _) => Changed();
        _source.SelectedIndexChanged += (_, _) => Changed();
        _tws.TextChanged += (_, _) => Changed();
        // The same button starts a run when idle and cancels it when one is in flight.
        _run.Click += (_, _) => { if (_cts is null) Compute(); else { StopRun(); _status.Text = "Cancelled."; } };
        _export.Click += (_, _) => Export();
    }

    /// <summary>The sweep re-ran (or was cleared): the fed hull changed.</summary>
    public void NewSetup(HullSetup setup, bool newHull)
    {
        // Defaults overwrite the inputs only for a new hull that the user has not already set or
        // loaded values for.
        _setup = setup;
        if (newHull && !_loadedForHull)
            Defaults(setup);
        _loadedForHull = false;  // the hull is back: later re-sweeps keep their defaults
        // Only a monohull (no catamaran spacing) with a non-planing form can run.
        var ok = setup.CatamaranSpacing <= 0 && !setup.Hydrostatics.PlaningForm;
        _run.Enabled = ok;
        if (!ok)
            _status.Text = setup.CatamaranSpacing > 0 ? "The sail VPP is for monohulls." : "The sail VPP needs a displacement hull; this one is planing.";
        else if (_polar is null)
            _status.Text = TableKey(setup) + "|" + Math.Max(0, _source.SelectedIndex) == _table?.Key
                ? "Ready: the resistance table is kept."
                : "Ready: the first polar builds the hull's resistance table (about a minute).";
    }

    /// <summary>The bare resistance sweep is awaited or failed: the fed hull went.</summary>
    public void Clear(string why = "")
    {
        // The run is cancelled before the hull goes, so a worker cannot finish against a removed
        // setup and the buttons return to "run".
        StopRun();
        _setup = null;
        _run.Enabled = false;
        // An empty reason falls back to the panel's opening prompt.
        Drop(why == "" ? "Run a sweep first: the VPP uses the swept hull, its loading and its water." : why);
    }

    /// <summary>Cancel a running polar and put the controls back to "run", from outside the panel.</summary>
    private void StopRun()
    {
        // Nothing runs: there is no token to cancel and no UI to reset.
        if (_cts is null) return;
        _cts.Cancel();
        _cts = null;                          // the completion handler then skips its own UI reset, ran or not
        _run.Text = "Compute polar";
        _bar.Visible = false;
    }

    /// <summary>Drop the computed polar and wait (a new sweep, a settings change).</summary>
    private void Drop(string why)
    {
        // Incrementing the generation makes any in-flight progress or completion callback ignore
        // itself, even if the task still finishes.
        _gen++;
        _polar = null;
        _plot.SetPolar(null);
        _tableHost.Content = null;
        _notes.Text = "";
        _export.Enabled = false;
        _status.Text = why;
    }

    /// <summary>A setting changed: mark the user as having hand-set, and stale any result.</summary>
    private void Changed()
    {
        // Bulk sets from Defaults or Deserialise must neither mark the settings as hand-set nor
        // drop a result.
        if (_quiet) return;
        _loadedForHull = true;
        // Only a shown polar or a running one needs dropping. Listeners are told of every hand
        // edit either way.
        if (_polar is not null || _cts is not null)
        {
            StopRun();
            Drop("Settings changed: compute the polar again.");
        }
        SettingsChanged?.Invoke();
    }

    // ----- defaults: a small performance cruiser from the boat's own dimensions ----

    /// <summary>A new swept hull sets the defaults below.</summary>
    private void Defaults(HullSetup setup)
    {
        // Rounds to two decimals so the defaults show as tidy metre values.
        static double R(double v) => Math.Round(v, 2);
        var h = setup.Hydrostatics;
        var lwl = h.LengthWl;
        // The half box spans one side of the hull, so its largest Y doubled gives the full beam.
        var beam = 2 * setup.HalfBox.Max.Y;
        var draft = h.Draft;
        _quiet = true;
        // With a 10 m waterline: I 13, J 3.8, P 11.7, E 4, BAS 1.5, LPG 5.51, mast 0.208.
        _i.Value = R(1.30 * lwl);                                      // ORC's reference triangle: I J with P E
        _j.Value = R(0.38 * lwl);
        _p.Value = R(1.17 * lwl);
        _e.Value = R(0.40 * lwl);
        _bas.Value = R(0.15 * lwl);
        _lpg.Value = R(0.551 * lwl);
        _roach.Value = 0.15;
        // HBI defaults to the model's top above the waterline, and is never negative.
        _hbi.Value = R(Math.Max(0, setup.HalfBox.Max.Z - h.WaterlineZ));
        _mast.Value = Math.Round(0.0208 * lwl, 3);
        // The keel fills the gap from the canoe body's draft to 0.17 lwl, with a floor of 0.1 m.
        // For example, lwl 10 and draft 0.6 give a 1.1 m span.
        _kSpan.Value = R(Math.Max(0.1, 0.17 * lwl - draft));            // total draft ~0.17 lwl
        _kRoot.Value = R(0.14 * lwl);
        _kTip.Value = R(0.08 * lwl);
        // For example, lwl 10 and draft 0.6 give a rudder span of 1.5 - 0.3 = 1.2 m.
        _rSpan.Value = R(0.15 * lwl - draft * 0.5);
        _rRoot.Value = R(0.045 * lwl);
        _rTip.Value = R(0.035 * lwl);
        // For example, lwl 10 gives 25.8 x 10^1.4262, about 688 kg, unless half the boat's mass is
        // less, in which case that is used instead.
        _crew.Value = Math.Round(Math.Min(25.8 * Math.Pow(lwl, 1.4262), 0.5 * h.Mass));
        _crewArm.Value = R(0.5 * beam);                                 // fully out: about half the beam
        foreach (var n in new[] { _sl, _sfl, _shw, _isp, _spl, _glu, _gle, _gfl, _ghw, _tps })
            n.Value = 0;
        _quiet = false;
    }

    // ----- serialisation ------------------------------------------------------

    private (string Key, NumericStepper Box)[] Steppers =>
    [
        ("i", _i), ("j", _j), ("p", _p), ("e", _e), ("bas", _bas), ("lpg", _lpg), ("roach", _roach),
        ("hbi", _hbi), ("mast", _mast), ("sl", _sl), ("sfl", _sfl), ("shw", _shw), ("isp", _isp), ("spl", _spl),
        ("glu", _glu), ("gle", _gle), ("gfl", _gfl), ("ghw", _ghw), ("tps", _tps),
        ("kspan", _kSpan), ("kroot", _kRoot), ("ktip", _kTip), ("ktc", _kTc),
        ("rspan", _rSpan), ("rroot", _rRoot), ("rtip", _rTip), ("rtc", _rTc),
        ("crew", _crew), ("crewarm", _crewArm),
    ];

    public string Serialise()
    {
        // Round-trip format in the invariant culture, so a load restores the exact double whatever
        // the machine's locale.
        var lines = Steppers.Select(kv => kv.Key + "=" + kv.Box.Value.ToString("R", QuickWakePanel.Inv)).ToList();
        lines.Add($"tune={_tune.SelectedIndex}");
        lines.Add($"rsource={_source.SelectedIndex}");
        lines.Add($"spin={(_spin.Checked == true ? 1 : 0)}");
        lines.Add($"genn={(_genn.Checked == true ? 1 : 0)}");
        lines.Add($"gpole={(_gPole.Checked == true ? 1 : 0)}");
        // Newlines in the wind list are flattened because Deserialise splits lines on '\n'.
        lines.Add($"tws={_tws.Text.Replace("\n", " ")}");
        return string.Join("\n", lines);
    }

    public bool Deserialise(string text)
    {
        // An empty text changes no control and lets the next new hull take the defaults.
        if (string.IsNullOrWhiteSpace(text)) { _loadedForHull = false; return false; }
        var map = new Dictionary<string, string>();
        // Carriage returns are dropped before splitting. A line needs a key before its '=', and a
        // repeated key keeps its last value.
        foreach (var line in text.Replace("\r", "").Split('\n'))
        {
            var k = line.IndexOf('=');
            if (k > 0) map[line[..k].Trim()] = line[(k + 1)..];
        }
        // Quiet, so loading neither drops a result through Changed nor marks a hand edit line by
        // line.
        _quiet = true;
        foreach (var (key, box) in Steppers)
            if (Num(key, out var v)) box.Value = Math.Clamp(v, box.MinValue, box.MaxValue);
        // The index must fall inside the item list. A fractional value is truncated by the cast,
        // so 1.7 selects item 1.
        if (Num("tune", out var t) && t >= 0 && t < _tune.Items.Count) _tune.SelectedIndex = (int)t;
        if (Num("rsource", out var rs) && rs >= 0 && rs < _source.Items.Count) _source.SelectedIndex = (int)rs;
        if (Num("spin", out var sp)) _spin.Checked = sp != 0;
        if (Num("genn", out var ge)) _genn.Checked = ge != 0;
        if (Num("gpole", out var gp)) _gPole.Checked = gp != 0;
        if (map.TryGetValue("tws", out var tws)) _tws.Text = tws;
        _quiet = false;
        // Loaded values count as user-set, so the next new hull does not replace them with
        // defaults.
        _loadedForHull = true;
        return true;

        // Succeeds only for a present key that parses, in the invariant culture, to a finite
        // number. NaN and infinity are rejected.
        bool Num(string key, out double x)
        {
            x = 0;
            return map.TryGetValue(key, out var s)
                && double.TryParse(s, NumberStyles.Float, QuickWakePanel.Inv, out x)
                && double.IsFinite(x);
        }
    }

    // ----- compute ------------------------------------------------------------

    private Rig Rig => new()
    {
        I = _i.Value, J = _j.Value, P = _p.Value, E = _e.Value, Bas = _bas.Value, Lpg = _lpg.Value,
        Roach = _roach.Value, Hbi = _hbi.Value, MastDiameter = _mast.Value,
        Tune = (RigTune)Math.Max(0, _tune.SelectedIndex),
        Isp = _isp.Value, Spl = _spl.Value, Tps = _tps.Value,
        CarriesSpinnaker = _spin.Checked == true, SpinnakerSl = _sl.Value, SpinnakerSfl = _sfl.Value, SpinnakerShw = _shw.Value,
        CarriesGennaker = _genn.Checked == true, GennakerSlu = _glu.Value, GennakerSle = _gle.Value, GennakerSfl = _gfl.Value, GennakerShw = _ghw.Value,
        GennakerOnPole = _gPole.Checked == true,
    };

    /// <summary>
    /// Returns the sorted, distinct speeds in knots, or null when the list is empty or any token is
    /// bad.
    /// </summary>
    private List<double>? WindSpeeds()
    {
        var parts = _tws.Text.Split([' ', ',', ';', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var kn = new List<double>();
        foreach (var s in parts)
        {
            // !(v > 0) also rejects NaN. One bad token, a zero or a speed above 60 rejects the
            // whole list, so "8 x 12" gives null.
            if (!double.TryParse(s, NumberStyles.Float, QuickWakePanel.Inv, out var v) || !(v > 0) || v > 60) return null;
            kn.Add(v);
        }
        // For example, "12 8,8" gives [8, 12].
        return kn.Count == 0 ? null : kn.Distinct().OrderBy(x => x).ToList();
    }

    /// <summary>The bare hull's resistance table: the model's own form and its loading. QuickWake's inputs for it are
    /// the loading (displacement from the mesh and its mass), the deck dimensions and the hull's resistance, so the
    /// models' parameter set is not part of the key.</summary>
    private static string TableKey(HullSetup s)
    {
        // The key joins the loading and water values in round-trip form with a hash over every
        // mesh coordinate's bits and every triangle index, so any mesh change gives a new key.
        var h = s.Hydrostatics;
        var x = s.Extracted;
        var w = s.Water;
        // A 64-bit xor-then-multiply byte hash, seeded and stepped by these fixed constants.
        ulong hash = 1469598103934665603;
        void Mix(ulong v)
        {
            // Folds the eight bytes of v in, lowest byte first: each byte is xored in and the hash
            // is then multiplied.
            for (var k = 0; k < 8; k++) { hash ^= (v >> (8 * k)) & 0xff; hash *= 1099511628211UL; }
        }
        foreach (var c in x.Xyz) Mix((ulong)BitConverter.DoubleToInt64Bits(c));
        foreach (var t in x.Triangles) Mix((uint)t);
        return string.Join("|", new[] { h.WaterlineZ, h.Mass, h.LcgX, h.VcgZ, w.Density, w.Viscosity, w.Gravity, w.Depth }.Select(v => v.ToString("R", QuickWakePanel.Inv)))
            + "|" + hash.ToString("x16", QuickWakePanel.Inv);
    }

    /// <summary>
    /// Gathers every input problem first, so one status line lists them all. It then starts a
    /// cancellable worker for the hull table and the polar, and applies the result on the UI thread
    /// only if no newer run or drop has happened.
    /// </summary>
    private void Compute()
    {
        var setup = _setup;
        if (setup is null) return;
        var rig = Rig;
        // The rig's own checks come first; the fin and wind checks are appended after them.
        var problems = rig.Problems().ToList();
        var keel = new Fin(_kSpan.Value, _kRoot.Value, _kTip.Value, _kTc.Value);
        var rudder = new Fin(_rSpan.Value, _rRoot.Value, _rTip.Value, _rTc.Value);
        if (!keel.IsUsable) problems.Add("the keel needs a span and a root chord");
        if (!rudder.IsUsable) problems.Add("the rudder needs a span and a root chord");
        var tws = WindSpeeds();
        if (tws is null) problems.Add("give the wind speeds in knots (0-60), separated by spaces");
        // Nothing has changed state yet, so returning here leaves the buttons and generation
        // untouched.
        if (problems.Count > 0)
        {
            _status.Text = "Check the inputs: " + string.Join("; ", problems) + ".";
            return;
        }
        var crew = new Crew(_crew.Value, _crewArm.Value);
        // This run's generation. Any later Drop or Compute makes its callbacks stale.
        var gen = ++_gen;
        var cts = _cts = new CancellationTokenSource();
        _run.Text = "Cancel";
        _export.Enabled = false;
        _bar.Visible = true;
        _bar.Value = 0;
        _bar.MaxValue = 1000;
        // A negative index (no selection) is treated as the first source.
        var source = (HullResistanceSource)Math.Max(0, _source.SelectedIndex);
        var key = TableKey(setup) + "|" + (int)source;
        // The kept table is reused only when both the hull key and the source match.
        var cached = _table is ({ } k, { } hul) && k == key ? hul : null;
        // The hull solves and polar points are spread over every logical processor.
        var threads = Environment.ProcessorCount;
        _status.Text = cached is not null ? "Computing the polar..."
            : source == HullResistanceSource.Dsyhs ? "Solving the hull upright for the comparison..." : "Solving the hull over speed and heel...";
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Progress comes from worker threads, so it is marshalled to the UI thread and ignored
        // once the run is stale.
        void Progress(string what, int done, int total) => Eto.Forms.Application.Instance.AsyncInvoke(() =>
        {
            if (gen != _gen) return;
            // The bar runs 0 to 1000, so 3 of 8 done gives 375. A zero total shows 0 instead of
            // dividing.
            _bar.Value = total > 0 ? (int)(1000.0 * done / total) : 0;
            _status.Text = $"{what}: {done} of {total}...";
        });

        // The result is discarded here; ContinueWith handles cancellation, failure and success
        // alike.
        _ = Task.Run(async () =>
        {
            // The bare table: built once per hull and kept while its key holds; the heel solves (about a minute
            // on a big job) are the part worth parallelising.
            var hull = cached ?? await SailingHull.BuildAsync(setup, source, threads, cts.Token, (d, t) => Progress("Hull solves", d, t)).ConfigureAwait(false);
            // A freshly built table is kept at once, so it survives cancelling the polar. It is
            // stored only if the run is still current or no table is kept yet.
            if (cached is null)
                Eto.Forms.Application.Instance.AsyncInvoke(() => { if (gen == _gen || _table is null) _table = (key, hull); });
            // The time spent on the table is near zero when a kept table is reused.
            var tableSeconds = sw.Elapsed.TotalSeconds;

            var model = new SailModel(rig, hull.Loa, hull.Beam, hull.Freeboard);
            var appendages = new Appendages(keel, rudder, hull.Body);
            var vpp = new Vpp(hull.Resistance, hull.Gz, hull.MassKg, model, appendages, crew, hull.Water);
            // tws is not null here: a null list would have stopped Compute at the input check.
            // Speeds are converted from knots to m/s.
            var polar = await vpp.PolarAsync(tws!.Select(v => v * Kn).ToList(), Angles, threads, cts.Token,
                (d, t) => Progress("Polar points", d, t)).ConfigureAwait(false);
            return (hull, vpp, polar, tableSeconds, sw.Elapsed.TotalSeconds);
        }, cts.Token).ContinueWith(t => Eto.Forms.Application.Instance.AsyncInvoke(() =>
        {
            // The UI is reset only if this run still owns the token. StopRun or a newer run has
            // already reset it otherwise.
            if (_cts == cts) { cts.Dispose(); _cts = null; _run.Text = "Compute polar"; _bar.Visible = false; }
            // A stale run changes nothing more, even if it succeeded.
            if (gen != _gen) return;
            // Cancellation can arrive either as a cancelled task or as an
            // OperationCanceledException inside its exception.
            if (t.IsCanceled || t.Exception?.GetBaseException() is OperationCanceledException) { _status.Text = "Cancelled."; return; }
            if (t.Exception is not null) { _status.Text = "The polar failed: " + t.Exception.GetBaseException().Message; return; }

            // Only a current, successful run reaches here and replaces the table, polar, plot,
            // table view and notes.
            var (hull, vpp, polar, tbl, total) = t.Result;
            _table = (key, hull);
            _polar = polar;
            _polarSource = hull.Source;
            _plot.SetPolar(polar);
            _tableHost.Content = BuildTable(polar);
            _export.Enabled = true;
            // For example, "Hull table 58 s; polar 12.3 s." Reusing the table drops the first
            // part.
            _status.Text = (cached is null ? $"Hull table {tbl:F0} s; " : "") + $"polar {total - tbl:F1} s.";
            _notes.Text = _polarNotes = Notes(hull, vpp, polar);
            _notes.TextColor = SystemColors.ControlText;
        }));
    }

    /// <summary>The polar's true wind angles: every 5 deg from 30 to 180, and 52.</summary>
    private static readonly double[] Angles = Enumerable.Range(0, 31).Select(i => 30.0 + 5 * i).Append(52).OrderBy(a => a).ToArray();
    /// <summary>
    /// Each of these angles is also in Angles, built from the same exact integer arithmetic, so
    /// BuildTable can match them with ==.
    /// </summary>
    private static readonly double[] TableAngles = [52, 60, 75, 90, 110, 120, 135, 150];

    /// <summary>
    /// Columns are wind speeds. Rows run from the beat, through fixed angles, to the run, and each
    /// cell carries a tooltip with the point's details and warnings.
    /// </summary>
    private Control BuildTable(VppPolar polar)
    {
        // Speed in knots with a suffix for the sail set: none for the jib, " s" for the spinnaker,
        // " g" for the gennaker.
        static string S(VppPoint p) => QuickWakePanel.F(p.Speed / Kn, "F2") + (p.Set == SailSet.Jib ? "" : p.Set == SailSet.Spinnaker ? " s" : " g");
        var t = new TableLayout { Spacing = new Size(10, 2) };
        // Every column is one wind speed.
        var head = new TableRow(new TableCell(new Label { Text = "TWS (kn)", TextColor = SystemColors.DisabledText }));
        foreach (var row in polar.Rows)
            head.Cells.Add(new Label { Text = QuickWakePanel.F(row.Tws / Kn, "F0"), Font = SystemFonts.Bold() });
        head.Cells.Add(null);
        t.Rows.Add(head);

        // Adds one row: pick selects a point from each wind speed's row, and text formats it. A
        // missing point shows "-" and explains why in its tooltip.
        void Row(string key, string tip, Func<VppPolarRow, VppPoint?> pick, Func<VppPoint, string> text)
        {
            var r = new TableRow(new TableCell(new Label { Text = key, TextColor = SystemColors.DisabledText, ToolTip = tip }));
            foreach (var row in polar.Rows)
            {
                var p = pick(row);
                var cell = new Label { Text = p is null ? "-" : text(p) };
                cell.ToolTip = p is null ? "No equilibrium found here with these sails (overpressed even fully depowered, or too little drive)."
                    : PolarView.Describe(p);
                // A point at the table's top speed is shown in the warning colour, because the
                // true speed may be higher.
                if (p is not null && (p.Flags & VppFlags.AtTableSpeed) != 0) { cell.TextColor = QuickWakePanel.WarningInk; cell.ToolTip += "\nAt the resistance table's top speed: the boat may be faster."; }
                if (p is not null && (p.Flags & VppFlags.SlowerEquilibrium) != 0) cell.ToolTip += "\nA slower equilibrium exists too, below a hump in the hull's resistance; this is the faster one.";
                r.Cells.Add(cell);
            }
            r.Cells.Add(null);
            t.Rows.Add(r);
        }

        Row("Beat angle", "The TWA of the best VMG to windward.",
            row => row.BeatVmg, p => QuickWakePanel.F(p.TwaDeg, "F1"));
        Row("Beat VMG", "The best VMG to windward (kn).",
            row => row.BeatVmg, p => QuickWakePanel.F(p.Vmg / Kn, "F2"));
        // A missing angle or a missing best point gives null, shown as a gap.
        foreach (var a in TableAngles)
            Row(QuickWakePanel.F(a, "F0") + " deg", "Boat speed (kn) on the fastest sails: s spinnaker, g gennaker.",
                row => row.Cells.FirstOrDefault(c => c.TwaDeg == a)?.Best, S);
        // Leeward VMG is negative, so it is negated to show as a positive speed.
        Row("Run VMG", "The best VMG to leeward (kn).",
            row => row.RunVmg, p => QuickWakePanel.F(-p.Vmg / Kn, "F2"));
        Row("Gybe angle", "The TWA of the best VMG to leeward.",
            row => row.RunVmg, p => QuickWakePanel.F(p.TwaDeg, "F1"));
        t.Rows.Add(new TableRow { ScaleHeight = false });
        return new Scrollable { Content = t, Border = BorderType.None, ExpandContentHeight = false };
    }

    /// <summary>
    /// Builds bullet lines: the resistance source, its comparison or why there is none, regression
    /// range limits, point flags, gaps, failures, and the stability figures.
    /// </summary>
    private static string Notes(SailingHull hull, Vpp vpp, VppPolar polar)
    {
        var notes = new List<string>
        {
            hull.Source == HullResistanceSource.Dsyhs
                ? "Hull resistance: DSYHS regressions (upright Keuning & Katgert 2008; heel change at 20 deg scaled by 6 phi^1.7, its sign still to be checked)."
                : "Hull resistance: QuickWake's solver, heeled by the equivalent-hull method (not yet validated against DSYHS tank data).",
        };
        // Each ratio is QuickWake over DSYHS at one Froude number. For example, 1200 N over 1000 N
        // shows "x1.20". Points with a NaN thin-ship value or a non-positive DSYHS value are
        // skipped.
        if (hull.Comparison.Count > 0)
            notes.Add("Upright resistance, QuickWake / DSYHS: " + string.Join(", ", hull.Comparison
                .Where(c => !double.IsNaN(c.ThinShipN) && c.DsyhsN > 0)
                .Select(c => "Fn " + QuickWakePanel.F(c.Fn, "F2") + " x" + QuickWakePanel.F(c.ThinShipN / c.DsyhsN, "F2"))) + ".");
        else
            notes.Add("Outside the DSYHS resistance range (" + string.Join(", ", hull.OutsideDsyhs) + "): no regression comparison.");
        var extrapolated = vpp.Fins.OutsideDsyhsRange();
        if (extrapolated.Count > 0)
            notes.Add("Outside the range of the keel's effective-draft and leeway regressions (DSYHS Series 1-4: " + string.Join(", ", extrapolated) + "): they are extrapolated.");
        // All shown points: the best set at each angle plus the beat and run VMG points, with the
        // missing ones removed.
        var cells = polar.Rows.SelectMany(r => r.Cells.Select(c => c.Best)
            .Append(r.BeatVmg).Append(r.RunVmg)).Where(p => p is not null).Cast<VppPoint>().ToList();
        if (cells.Any(p => (p.Flags & VppFlags.AtTableSpeed) != 0))
            notes.Add("Some points reach the resistance table's top speed (Fn " + QuickWakePanel.F(hull.TopFroude, "F2") + "): the boat may be faster there.");
        if (cells.Any(p => (p.Flags & VppFlags.SlowerEquilibrium) != 0))
            notes.Add("At some angles the hull's resistance has a hump that allows a slower equilibrium too; the polar shows the faster one, past the hump.");
        // Overpowered means both the flat and the reef have reached their minimum at the same
        // point.
        if (cells.Any(p => (p.Flags & VppFlags.FlatAtMin) != 0 && (p.Flags & VppFlags.ReefAtMin) != 0))
            notes.Add("Some points need the deepest reef and the flattest sails: the boat is overpowered there.");
        // Counts angle cells with no best point across all wind speeds.
        var noEq = polar.Rows.Sum(r => r.Cells.Count(c => c.Best is null));
        if (noEq > 0) notes.Add($"{noEq} angles with no equilibrium found (shown as gaps).");
        // At most five failures are listed; the rest are summed into one line.
        foreach (var f in polar.Failures.Take(5)) notes.Add("Failed: " + f + ".");
        if (polar.Failures.Count > 5) notes.Add($"... and {polar.Failures.Count - 5} more failed points.");
        if (hull.Resistance.Failures.Count > 0) notes.Add($"{hull.Resistance.Failures.Count} hull solves failed and were interpolated over.");
        notes.Add($"Righting moment from the GZ curve (GM {QuickWakePanel.F(hull.Gz.Gm0M, "F2")} m, GZ max {QuickWakePanel.F(hull.Gz.GzMaxM, "F2")} m at {QuickWakePanel.F(hull.Gz.GzMaxHeelDeg, "F0")} deg on the curve to vanishing); heel held to {QuickWakePanel.F(vpp.MaxHeelDeg, "F0")} deg.");
        return string.Join(Environment.NewLine, notes.Select(n => "• " + n));
    }

    /// <summary>
    /// Writes the shown polar and its notes to a chosen file. A write error goes to the status line
    /// instead of propagating.
    /// </summary>
    private void Export()
    {
        if (_polar is null) return;
        var dialog = new SaveFileDialog { Title = "Export the sail polar", FileName = "quickwake_polar.csv" };
        dialog.Filters.Add(new FileFilter("CSV", ".csv"));
        // Cancelling the dialog writes nothing.
        if (dialog.ShowDialog(Content) != DialogResult.Ok) return;
        try
        {
            // UTF-8 without a byte order mark.
            File.WriteAllText(dialog.FileName, Csv(_polar, _polarNotes), new System.Text.UTF8Encoding(false));
            _status.Text = "Exported " + dialog.FileName;
        }
        catch (Exception e) { _status.Text = "Export failed: " + e.Message; }
    }

    /// <summary>
    /// Comment lines first (source, sign and flag legend, inputs, notes), then one header and one
    /// line per point. Each angle lists every sail set tried, and best marks the one shown.
    /// </summary>
    private string Csv(VppPolar polar, string notes)
    {
        var sb = new System.Text.StringBuilder();
        // Speeds are written in knots and forces in newtons. The flags are written as their summed
        // integer.
        void Row(VppPoint p, string kind, bool best)
        {
            sb.AppendLine(string.Join(",",
                QuickWakePanel.F(p.Tws / Kn, "G6"), QuickWakePanel.F(p.TwaDeg, "F2"), kind, p.Set.ToString(), best ? "1" : "0",
                QuickWakePanel.F(p.Speed / Kn, "F4"), QuickWakePanel.F(p.Vmg / Kn, "F4"), QuickWakePanel.F(p.HeelDeg, "F3"), QuickWakePanel.F(p.LeewayDeg, "F3"),
                QuickWakePanel.F(p.Flat, "F4"), QuickWakePanel.F(p.Reef, "F4"), QuickWakePanel.F(p.AwaDeg, "F2"), QuickWakePanel.F(p.Aws / Kn, "F3"),
                QuickWakePanel.F(p.DriveN, "F2"), QuickWakePanel.F(p.HullN, "F2"), QuickWakePanel.F(p.FinsN, "F2"), QuickWakePanel.F(p.InducedN, "F2"), QuickWakePanel.F(p.SideForceN, "F2"), ((int)p.Flags).ToString(QuickWakePanel.Inv)));
        }
        sb.AppendLine("# QuickWake sail VPP: ORC 2026 sail coefficients, DSYHS keel and rudder, " +
            (_polarSource == HullResistanceSource.Dsyhs ? "DSYHS bare-hull resistance" : "QuickWake thin-ship heeled resistance"));
        sb.AppendLine("# vmg_kn: + to windward, - to leeward; best: 1 = the set sailed at that angle (VMG rows are always 1)");
        sb.AppendLine("# flags (sum): 1 at the resistance table's top speed (drive exceeds drag there), 2 flat at its minimum, 4 reef at its minimum, 8 no leeway from the regression, 16 crew partly inboard, 32 a slower equilibrium exists too");
        // The inputs come from the controls at export time, in the same key=value form that
        // Deserialise reads.
        foreach (var line in Serialise().Split('\n')) sb.AppendLine("# input " + line);
        // Trim also removes the carriage return left by splitting an Environment.NewLine join on
        // '\n'. The leading bullet is stripped.
        foreach (var line in notes.Split('\n')) if (line.Trim().Length > 0) sb.AppendLine("# " + line.Trim().TrimStart('•', ' '));
        sb.AppendLine("tws_kn,twa_deg,kind,set,best,speed_kn,vmg_kn,heel_deg,leeway_deg,flat,reef,awa_deg,aws_kn,drive_N,hull_N,fins_N,induced_N,side_force_N,flags");
        foreach (var row in polar.Rows)
        {
            // best is by reference, so only the exact point the cell chose gets 1.
            foreach (var cell in row.Cells)
                foreach (var p in cell.All) Row(p, "angle", ReferenceEquals(p, cell.Best));
            // The VMG rows are written after each wind speed's angles, only when found.
            if (row.BeatVmg is not null) Row(row.BeatVmg, "beat_vmg", true);
            if (row.RunVmg is not null) Row(row.RunVmg, "run_vmg", true);
        }
        return sb.ToString();
    }

    // Test seams.
    public VppPolar? Polar => _polar;
    /// <summary>
    /// The same CSV text that Export writes, or empty when no polar is shown.
    /// </summary>
    public string CsvText => _polar is null ? "" : Csv(_polar, _polarNotes);
    public string Status => _status.Text;
    public bool IsRunning => _cts is not null;
    /// <summary>
    /// Starts a run only when idle and the hull was accepted, just as the run button would.
    /// </summary>
    public void Start() { if (_cts is null && _run.Enabled) Compute(); }
}
