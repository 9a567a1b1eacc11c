/*
 * Builds the QuickWake panel for one Rhino document and keeps it in step with that document. The
 * constructor creates every control with its starting state and fills the choice lists. It then
 * places the Setup, Results and Sailing tabs between a header and the sweep controls, runs the
 * first refresh and subscribes to document events. Each event handler first drops events from
 * other documents or other objects, then queues its reaction with AsyncInvoke. HullEdited then
 * either marks the results stale or, during a sweep, records the reason. Closing the document
 * unsubscribes and cancels the panel's work; the static helpers give shared theme-aware colours
 * and layouts.
 */
using Eto.Drawing;
using Eto.Forms;
using QuickWake.Core;
using QuickWake.Rhino.Display;
using QuickWake.Rhino.Geometry;
using RhinoCommon = global::Rhino;
using RUI = global::Rhino.UI;

namespace QuickWake.Rhino.UI;

/// <summary>
/// The QuickWake panel: the hull and run setup, the results and the sailing
/// section as tabs, with the sweep controls below them.
/// </summary>
public partial class QuickWakePanel : Panel
{
    /// <summary>
    /// The serial number binds the panel to one document: it is kept in _docSerial for every event
    /// filter below and is also given to the flow conduit.
    /// </summary>
    public QuickWakePanel(uint documentSerialNumber)
    {
        // Guid.Empty stands for "no hull chosen"; IsOurHull rejects an empty id, so an unset field
        // never matches an event's object.
        _hullId = Guid.Empty;
        _useSelection = new Button { Text = "Use selected object" };
        _highlight = new Button { Text = "Highlight", Enabled = false };
        _hullLabel = new Label { Text = "No hull chosen.", Wrap = WrapMode.Word };
        _forward = new DropDown();
        _loading = new RadioButtonList { Orientation = Orientation.Horizontal, Spacing = new Size(16, 4) };
        _form = new DropDown();
        _attitude = new DropDown();
        // Heel is limited to 0–45 degrees, and the arrows move it in 5 degree steps.
        _heel = new NumericStepper
        {
            MinValue = 0, MaxValue = 45, DecimalPlaces = 1, Increment = 5,
            ToolTip = "An imposed heel to starboard (0 = upright), as a sailing yacht sails. The heeled hull's resistance is the upright one plus the change from heeling: its symmetric thickness part (half the heeled breadth at each station and height), free to sink and trim. Side force, induced drag and leeway are not modelled. Not for catamarans; planing hulls under heel are outside the validated range.",
        };
        _config = new DropDown();
        _spacingLabel = new Label { VerticalAlignment = VerticalAlignment.Top };
        _spacing = new NumericStepper
        {
            MinValue = 0, DecimalPlaces = 4, Increment = 0.01,
            ToolTip = "Demihull spacing, centre to centre. 0 = from the model: both demihulls modelled, or one placed off the centreline.",
        };
        _massLabel = new Label { Text = "Full-hull mass (kg)", VerticalAlignment = VerticalAlignment.Top };
        _mass = new NumericStepper { MinValue = 0, MaxValue = 1e9, DecimalPlaces = 2, Increment = 1 };
        _waterlineLabel = new Label { VerticalAlignment = VerticalAlignment.Top };
        _waterline = new NumericStepper { DecimalPlaces = 4, Increment = 0.01 };
        _cgMode = new RadioButtonList { Orientation = Orientation.Vertical, Spacing = new Size(16, 4) };
        _cgLabel = new Label { VerticalAlignment = VerticalAlignment.Top };
        _cgX = new NumericStepper { DecimalPlaces = 4, Increment = 0.01 };
        _cgY = new NumericStepper { DecimalPlaces = 4, Increment = 0.01 };
        _cgZ = new NumericStepper { DecimalPlaces = 4, Increment = 0.01 };
        _cgNote = new Label { Wrap = WrapMode.Word, Font = SystemFonts.Default(8) };
        // The density and viscosity steppers clamp typed values to their ranges, so the stored
        // defaults must lie inside them.
        _density = new NumericStepper { MinValue = 900, MaxValue = 1100, DecimalPlaces = 1, Value = DefaultDensity };
        _viscosity = new NumericStepper { MinValue = 0.5, MaxValue = 2.5, DecimalPlaces = 4, Increment = 0.01, Value = DefaultViscosity };
        // A floor of 0.01 keeps the start, end and step speeds positive in the controls, so the
        // step cannot be set to zero here.
        _vFrom = new NumericStepper { MinValue = 0.01, DecimalPlaces = 2, Value = 1 };
        _vTo = new NumericStepper { MinValue = 0.01, DecimalPlaces = 2, Value = 8 };
        _vStep = new NumericStepper { MinValue = 0.01, DecimalPlaces = 2, Value = 0.5 };
        _unit = new DropDown();
        _powerUnit = new DropDown { ToolTip = "How effective power P_E is shown (hp: mechanical, 745.7 W). The CSV export stays in watts." };
        _speedCount = new Label { Wrap = WrapMode.Word };
        // Thread count is bounded to 1–256 and starts at the sweep's own default.
        _threads = new NumericStepper
        {
            MinValue = 1, MaxValue = 256,
            Value = SpeedSweep.DefaultThreads,
        };
        _sections = [];
        _run = new Button { Text = "Run sweep" };
        _cancel = new Button { Text = "Cancel", Enabled = false };
        _progress = new ProgressBar();
        _sweepStatus = new Label { Text = "", Wrap = WrapMode.Word };
        _tabs = new TabControl();
        _headerHull = new Label { Wrap = WrapMode.Word, Font = SystemFonts.Bold() };
        _headerNotes = new LinkButton { Visible = false };
        _licenceLink = new LinkButton { Text = "Licence" };
        _guideLink = new LinkButton
        {
            Text = "Guide",
            ToolTip = "The QuickWake user guide at hullhelp.example",
        };
        _feedbackLink = new LinkButton
        {
            Text = "Feedback",
            ToolTip = "Write to support@hullhelp.example: a new mail opens in your mail program",
        };
        _licenceBanner = new LinkButton { Visible = false };
        _hullName = "";
        _resultHullName = "";
        _sweepView = new RadioButtonList { Orientation = Orientation.Horizontal, Spacing = new Size(12, 0) };
        _sweepHost = new Panel();
        // Panel1 keeps its size when the panel is resized; it starts at 170 and cannot shrink
        // below 90, and Panel2 cannot shrink below 160.
        _split = new Splitter
        {
            Orientation = Orientation.Vertical,
            FixedPanel = SplitterFixedPanel.Panel1,
            Position = 170,
            Panel1MinimumSize = 90,
            Panel2MinimumSize = 160,
        };
        _subTabs = new TabControl();
        // Two stored splitter positions; the first equals the splitter's starting Position.
        _splitAt = [170, 360];
        _staleBanner = new Label { Text = "", Wrap = WrapMode.Word, TextColor = WarningInk };
        _sweepNotes = [];
        _rows = [];
        _grid = new GridView { GridLines = GridLines.Horizontal };
        _allColumns = new CheckBox { Text = "All columns" };
        _detailColumns = [];
        _selectedTitle = new Label
        {
            Text = "No results yet: choose the hull under Setup, then Run sweep.", Font = SystemFonts.Bold(), Wrap = WrapMode.Word,
        };
        _detailHost = new Panel();
        _details = new Label { Text = "", Wrap = WrapMode.Word };
        _plotQuantity = new DropDown();
        _plot = new PlotView();
        _gzRun = new Button { Text = "Compute GZ curve", Enabled = false };
        _gzPlot = new PlotView
        {
            Title = "GZ (m): free sinkage and trim, at rest", XLabel = "heel (deg)", Visible = false,
            IncludeZero = true, ShowMarkers = false, ReferenceLabel = "at rest",
        };
        _gzHost = new Panel();
        _gzSummary = Small("");
        _gzFullText = "";
        _heeledCache = [];
        _floodLabel = Small("");
        _floodPick = new Button { Text = "Pick downflooding points..." };
        _floodClear = new Button { Text = "Clear" };
        _flood = [];
        _criteria = new DropDown
        {
            ToolTip = "The intact-stability criteria the curve is checked against, for reference. Automatic picks by hull type: the HSC Code's multihull annex for a catamaran, its monohull annex for a planing hull, the IS Code's general criteria for a displacement hull. Custom takes your own limits (ISO 12217, class rules).",
        };
        _criteriaEdit = new Button { Text = "Edit custom criteria...", Visible = false };
        _customCriteria = [];
        _measuredButton = new Button { Text = "Measured data..." };
        _measuredSummary = Small("");
        _measured = [];
        _measuredName = "";
        _export = new Button { Text = "Export CSV...", Enabled = false };
        _hullReport = new Label { Text = "Choose the hull to see its report.", Wrap = WrapMode.Word, Font = SystemFonts.Default(8) };
        _setupNotes = new Label { Text = "", Wrap = WrapMode.Word };
        // UITimer intervals are in seconds, so this timer ticks every 0.6 s and the propeller one
        // below every 1.0 s.
        _checkTimer = new UITimer { Interval = 0.6 };
        _checkedKey = "";
        _hullReportSummary = "";
        _showHull = new CheckBox { Text = "Running hull", Checked = true };
        _showCg = new CheckBox { Text = "CG", Checked = true };
        _showCb = new CheckBox { Text = "CB", Checked = true };
        _showLift = new CheckBox { Text = "Dynamic lift", Checked = true };
        _showSurface = new CheckBox { Text = "Free surface", Checked = false };
        _showStreamlines = new CheckBox { Text = "Streamlines", Checked = false };
        _showPressure = new CheckBox { Text = "Pressure (Cp)", Checked = false };
        _showDisc = new CheckBox { Text = "Propeller disc", Checked = true };
        _streamDensity = new DropDown
        {
            ToolTip = "Lines started near the bow, per side. Where they spread apart further aft, more lines are started to keep the spacing even. Denser takes longer to trace.",
        };
        _previewOn = new CheckBox { Text = "Show the preview in the viewport", Checked = true };
        _exaggeration = new Slider { MinValue = 5, MaxValue = 20, Value = 10, TickFrequency = 5 };
        _exaggerationValue = new Label { Text = "x1.0", VerticalAlignment = VerticalAlignment.Top };
        _resetScale = new Button { Text = "Reset x1" };
        _colours = new DropDown();
        _flowStatus = new Label { Text = "", Wrap = WrapMode.Word };
        _bake = new Button { Text = "Add flow geometry to document...", Enabled = false };
        _bakeStatus = new Label { Text = "", Wrap = WrapMode.Word };
        _prop = new PropellerSection();
        _propStore = new UITimer { Interval = 1.0 };
        _sail = new SailingSection();
        _resultHullId = Guid.Empty;
        _results = [];
        _failures = [];
        _docSerial = documentSerialNumber;
        // The conduit gets the same document serial as the panel's filters.
        _conduit = new FlowConduit(documentSerialNumber);

        // Enum.GetNames returns the names in order of their values, so item i is the i-th axis
        // value; "Pos"/"Neg" become "+"/"-" in the label, so a name such as PosX would read +X.
        foreach (string axis in Enum.GetNames(typeof(ForwardAxis)))
            _forward.Items.Add(axis.Replace("Pos", "+").Replace("Neg", "-"));
        _forward.SelectedIndex = 0;
        // In each list below, item 0 is the starting choice.
        _form.Items.Add("Automatic");
        _form.Items.Add("Planing");
        _form.Items.Add("Displacement");
        _form.SelectedIndex = 0;
        _attitude.Items.Add("Free: solve trim and sinkage");
        _attitude.Items.Add("Fixed at rest (captive model)");
        _attitude.SelectedIndex = 0;
        _config.Items.Add("Monohull");
        _config.Items.Add("Catamaran");
        _config.SelectedIndex = 0;
        _loading.Items.Add("By mass");
        _loading.Items.Add("By waterline");
        _loading.SelectedIndex = 0;
        _cgMode.Items.Add("Assumed: LCG = LCB, VCG at the waterline");
        _cgMode.Items.Add("Specified below");
        _cgMode.SelectedIndex = 0;
        _unit.Items.Add("knots");
        _unit.Items.Add("m/s");
        _unit.SelectedIndex = 0;
        // Must agree with the unit list's index 0 (knots) set just above; changing one without the
        // other would show values in a unit the list does not name.
        _shownUnit = SpeedUnit.Knots;

        _powerUnit.Items.Add("kW");
        _powerUnit.Items.Add("hp");
        // The saved power unit is read with a default of 0 (kW), and 0 is also used when the
        // plug-in instance is null; clamping to 0–1 keeps a bad stored value valid, e.g. 5 selects
        // hp and -3 selects kW.
        _powerUnit.SelectedIndex = Math.Clamp(
            QuickWakePlugIn.Instance?.Settings.GetInteger(SettingPowerUnit, 0) ?? 0,
            0, 1);

        // Only the labels go into the list, so the selected index is the position in
        // ColourSchemes.
        foreach ((_, string label) in ColourSchemes)
            _colours.Items.Add(label);
        _colours.SelectedIndex = 0;

        // These seven quantities take indices 0–6 and the propeller section's quantities follow
        // from index 7, so inserting one here shifts every later index.
        var quantities = new[]
        {
            "Total resistance R_T (N)",
            PowerPlotItem,
            "Trim (deg, bow up +)",
            "Heave of CG (mm, up +)",
            "Resistance / weight R_T / (m g)",
            "Nominal potential wake w_n at the propeller (experimental)",
            "Dynamic lift / weight (%)",
        };
        foreach (var q in quantities.Concat(PropellerSection.PlotQuantities))
            _plotQuantity.Items.Add(q);
        _plotQuantity.SelectedIndex = 0;

        // The grid columns and the event wiring are set up before the pages are built and before
        // the refresh calls at the end.
        BuildGrid();
        WireEvents();
        UpdateUnitsText();
        UpdateFloodLabel();

        // Setup (the hull and run setup) is the first tab; Results and
        // Sailing follow.
        Control page = BuildSetupPage();
        // The unwrapped page is kept here while the tab holds its Pinned scroll wrapper.
        _setupContent = page;
        _tabs.Pages.Add(new TabPage { Text = "Setup", Content = Pinned(page) });
        _tabs.Pages.Add(new TabPage { Text = "Results", Content = BuildResultsPage() });
        DynamicLayout sailing = NewLayout();
        sailing.AddSeparateRow(_sail.Content);
        // A null in a DynamicLayout adds a scaling spacer, which keeps the sailing content at the
        // top of the tab.
        sailing.Add(null);
        _tabs.Pages.Add(new TabPage { Text = "Sailing", Content = Pinned(sailing) });

        var header = new DynamicLayout
        {
            Padding = new Padding(8, 6, 8, 2),
            Spacing = new Size(6, 2),
        };
        // The hull name cell scales and takes the spare width, pushing the notes and the three
        // links to the right edge.
        header.AddSeparateRow(new TableLayout
        {
            Rows =
            {
                new TableRow(
                    new TableCell(_headerHull, scaleWidth: true),
                    new TableCell(_headerNotes),
                    new TableCell(_feedbackLink),
                    new TableCell(_guideLink),
                    new TableCell(_licenceLink))
            },
            Spacing = new Size(8, 0),
        });
        header.AddSeparateRow(_licenceBanner);
        header.AddSeparateRow(_staleBanner);

        var sweeping = new DynamicLayout
        {
            Padding = new Padding(8, 4, 8, 8),
            Spacing = new Size(6, 4),
        };
        // The trailing null takes the spare width, so Run and Cancel stay together at the left.
        sweeping.AddSeparateRow(_run, _cancel, null);
        sweeping.AddSeparateRow(_progress);
        sweeping.AddSeparateRow(_sweepStatus);

        // Fill the dock tab: the header above the tabs and the sweep status
        // below them are the panel's own size; the open tab takes the rest.
        Content = new TableLayout
        {
            Rows =
            {
                new TableRow(header),
                new TableRow(new TableCell(_tabs)) { ScaleHeight = true },
                new TableRow(sweeping),
            },
        };

        // The stored layout is restored and the header, licence, input and preview state are
        // refreshed before the document events are watched.
        RestoreLayout();
        UpdateHeader();
        UpdateLicence();
        InputsChanged();
        PreviewChanged();
        // These are static events, so the panel stays subscribed until WatchDocument(false), which
        // here runs when its document closes.
        WatchDocument(true);
        LoadComplete += (_, _) =>
        {
            // Queued instead of run directly, so the size check runs after the LoadComplete
            // handler has returned.
            Application.Instance.AsyncInvoke(EnsureUsableSize);
        };
    }

    /// <summary>
    /// Watches the model for edits made outside this panel: the hull being
    /// replaced, deleted or undeleted, and the document's units changing. Both
    /// stale the sweep, because everything it produced describes the model as
    /// it was.
    /// </summary>
    private void WatchDocument(bool on)
    {
        // Each call with true adds a further set of handlers, so true and false calls must be
        // paired; a second true would make every event fire twice.
        if (on)
        {
            RhinoCommon.RhinoDoc.ReplaceRhinoObject += OnReplaceObject;
            RhinoCommon.RhinoDoc.DeleteRhinoObject += OnObjectGoneOrBack;
            RhinoCommon.RhinoDoc.UndeleteRhinoObject += OnObjectGoneOrBack;
            RhinoCommon.RhinoDoc.DocumentPropertiesChanged += OnDocumentProperties;
            RhinoCommon.RhinoDoc.CloseDocument += OnCloseDocument;
            QuickWakePlugIn.LicenseChanged += OnLicenceChanged;
        }
        else
        {
            RhinoCommon.RhinoDoc.ReplaceRhinoObject -= OnReplaceObject;
            RhinoCommon.RhinoDoc.DeleteRhinoObject -= OnObjectGoneOrBack;
            RhinoCommon.RhinoDoc.UndeleteRhinoObject -= OnObjectGoneOrBack;
            RhinoCommon.RhinoDoc.DocumentPropertiesChanged -= OnDocumentProperties;
            RhinoCommon.RhinoDoc.CloseDocument -= OnCloseDocument;
            QuickWakePlugIn.LicenseChanged -= OnLicenceChanged;
        }
    }

    /// <summary>
    /// True only for this panel's document and a non-empty id equal to either the hull the results
    /// were computed for or the hull now chosen; an object with the same id in another document is
    /// ignored.
    /// </summary>
    private bool IsOurHull(RhinoCommon.RhinoDoc? doc, Guid id) =>
        doc is not null && doc.RuntimeSerialNumber == _docSerial
                        && id != Guid.Empty
                        && (id == _resultHullId || id == _hullId);

    private void OnReplaceObject(object? sender, RhinoCommon.DocObjects.RhinoReplaceObjectEventArgs e)
    {
        if (IsOurHull(e.Document, e.ObjectId))
            HullEditedLater(e.ObjectId);  // Never inside a Replace notification.
    }

    /// <summary>Stale on the event thread, between document operations only.</summary>
    private void HullEditedLater(Guid id) =>
        Application.Instance.AsyncInvoke(() =>
        {
            // The ids are checked again on the UI thread because the chosen or result hull may
            // have changed between the event and this queued call.
            if (id == _resultHullId || id == _hullId)
                HullEdited("The hull was changed in the document since this sweep");
        });

    private void OnObjectGoneOrBack(object? sender, RhinoCommon.DocObjects.RhinoObjectEventArgs e)
    {
        // A null object gives a null document, which IsOurHull rejects.
        if (IsOurHull(e.TheObject?.Document, e.ObjectId))
            HullEditedLater(e.ObjectId);
    }

    private void OnDocumentProperties(object? sender, RhinoCommon.DocumentEventArgs e)
    {
        // Property changes in other open documents do not concern this panel.
        if (e.DocumentSerialNumber != _docSerial)
            return;
        Application.Instance.AsyncInvoke(() =>
        {
            // The unit labels are refreshed even when there is no setup to compare against.
            UpdateUnitsText();
            var doc = RhinoCommon.RhinoDoc.FromRuntimeSerialNumber(_docSerial);
            // Without a document or a setup there is no sweep frame to compare, so nothing is
            // staled.
            if (doc is null || _setup is null)
                return;
            // UnitScale gives metres per model unit. The tolerance is 1e-12 relative, with a floor
            // of 1: for millimetres now = 0.001 and the threshold is 1e-12, so a change from
            // metres (1.0) gives a gap of 0.999 and stales the sweep.
            double now = RhinoCommon.RhinoMath.UnitScale(doc.ModelUnitSystem,
                                                         RhinoCommon.UnitSystem.Meters);
            if (Math.Abs(now - _setup.Frame.MetresPerUnit) > 1e-12 * Math.Max(1, now))
                HullEdited("The document's units changed since this sweep");
        });
    }

    /// <summary>
    /// The sweep is for a different model now: stop claiming it. An edit made
    /// while a sweep runs is remembered for when that sweep finishes.
    /// </summary>
    private void HullEdited(string why)
    {
        if (_running)
        {
            // During a sweep only the first reason is kept, and the results are left alone until
            // the sweep finishes.
            _editedDuringSweep ??= why;
            return;
        }

        // With neither results nor failures there is nothing to mark stale.
        if (_results.Count == 0 && _failures.Count == 0)
            return;

        // The GZ curve is cleared and the sweep generation advanced before the banner is shown and
        // the grid, view, propeller and sailing sections are cleared with the reason.
        ClearGz();
        _sweepGen++;
        SetStale(true, why);
        _grid.UnselectAll();
        ClearView();
        _prop.Clear($"{why}: run the sweep again for a propeller.");
        _sail.Clear($"{why}: run the sweep again for the sail polar.");
    }

    /// <summary>
    /// This document is gone: a sweep running against it is cancelled and the
    /// panel stops watching and previewing.
    /// </summary>
    private void OnCloseDocument(object? sender, RhinoCommon.DocumentEventArgs e)
    {
        if (e.DocumentSerialNumber != _docSerial)
            return;
        // Unsubscribing first stops later events for the closed document from reaching the
        // handlers while the rest is torn down.
        WatchDocument(false);
        _cts?.Cancel();
        _checkTimer.Stop();
        // The check, sweep and flow counters advance and the pending flags are cleared, so no
        // queued work is left marked as due; the propeller and sailing sections are cleared with
        // an empty message.
        _checkGen++;
        _sweepGen++;
        _flowRequest++;
        _flowPending = false;
        _conduit.Clear();               // The flow arrows point at that hull.
        _propStore.Stop();
        _propPending = null;
        _sailPending = null;
        _prop.Clear("");
        _sail.Clear("");
    }

    // ----- UI styling ------------------------------------------------------

    /// <summary>
    /// Failure text that reads on both light and dark panel themes.
    /// </summary>
    internal static Color FailedInk
    {
        get
        {
            Color bg = SystemColors.ControlBackground;
            // Eto colour channels run 0–1, and this is the Rec. 709 luma; at or below 0.5 the
            // background counts as dark. A white background gives 1.0, so the darker red is used,
            // while a grey of 0.3 on each channel counts as dark.
            bool dark = 0.2126 * bg.R + 0.7152 * bg.G + 0.0722 * bg.B <= 0.5;
            return dark ? Color.FromArgb(255, 120, 115, 255) : Color.FromArgb(180, 20, 30, 255);
        }
    }

    /// <summary>
    /// Caution orange that reads on both panel themes: the darker burnt amber on
    /// a light panel, a brighter orange on a dark one.
    /// </summary>
    internal static Color WarningInk
    {
        get
        {
            Color bg = SystemColors.ControlBackground;
            // Uses the same luma test as FailedInk, so both inks switch at the same background.
            bool dark = 0.2126 * bg.R + 0.7152 * bg.G + 0.0722 * bg.B <= 0.5;
            return dark ? Color.FromArgb(242, 178, 82, 255) : Color.FromArgb(138, 74, 0, 255);
        }
    }

    // ----- layout helpers --------------------------------------------------

    /// <summary>A horizontal name / value row.</summary>
    internal static StackLayout Spaced(int gap, params Control[] items)
    {
        var row = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = gap,
            VerticalContentAlignment = VerticalAlignment.Top,
        };
        foreach (Control c in items)
            row.Items.Add(c);
        return row;
    }

    internal static Label Heading(string t) => new() { Text = t, Font = SystemFonts.Bold() };
    internal static Label Small(string t) => new()
    {
        Text = t, Wrap = WrapMode.Word, Font = SystemFonts.Default(8),
    };

    /// <summary>
    /// Wraps a page in a borderless scroll view and keeps the page's width at
    /// the view's client width, never narrower than a floor.
    /// </summary>
    private static Scrollable Pinned(Control page)
    {
        // ExpandContentWidth lets the page fill the view; Pin below also sets an explicit width
        // with a floor.
        var scroll = new Scrollable
        {
            Content = page,
            Border = BorderType.None,
            ExpandContentWidth = true,
        };

        const int floor = 280;
        void Pin(object? sender, EventArgs e)
        {
            // A view 200 wide gives the page 280, so it scrolls sideways; one 500 wide gives 500.
            // Pin runs only on SizeChanged, not when the wrapper is created.
            int w = Math.Max(floor, scroll.ClientSize.Width);
            // An unchanged width is not assigned again.
            if (page.Width != w)
                page.Width = w;
        }

        scroll.SizeChanged += Pin;
        return scroll;
    }

    /// <summary>
    /// Padding 8 with 6×4 spacing, the same spacing as the sweep area in the constructor.
    /// </summary>
    internal static DynamicLayout NewLayout() => new()
    {
        Padding = new Padding(8),
        Spacing = new Size(6, 4),
    };

    /// <summary>A two column grid of label/control rows.</summary>
    internal static void Form(DynamicLayout layout, params (Control label, Control input)[] rows)
    {
        // BeginVertical/EndVertical make a nested table, so labels and inputs line up in two
        // columns within this call's rows only.
        layout.BeginVertical(spacing: new Size(6, 4));
        foreach (var (label, input) in rows)
            layout.AddRow(label, input);
        layout.EndVertical();
    }

}
