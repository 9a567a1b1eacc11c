/*
 * Builds the panel's Setup and Results pages from controls declared elsewhere in the class, and
 * also handles the collapsible sections, the table/plot switch, the header line and the stored
 * layout. Each collapsible block goes through AddSection, which records it so RefreshSections can
 * rewrite every header's summary from its own callback. RestoreLayout clamps against the sub-tab
 * count, so it relies on the pages already being added. It applies the stored view, tab and split
 * positions first and only then subscribes the handlers that write changes back to the plug-in
 * settings. ShowSweepView raises a flag while it moves the split, so the position handler does not
 * save that move as a user drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuickWake.Core;
using QuickWake.Rhino.Geometry;
using Eto.Drawing;
using Eto.Forms;

namespace QuickWake.Rhino.UI
{
    public partial class QuickWakePanel : Panel
    {
        /// <summary>
        /// Labels are centred vertically so their text sits level with the control beside them in
        /// the same row.
        /// </summary>
        internal static Label L(string t) => new Label { Text = t, VerticalAlignment = VerticalAlignment.Center };

        private Control BuildSetupPage()
        {
            var layout = NewLayout();
            layout.AddSeparateRow(Heading("Hull"));
            layout.AddSeparateRow(Spaced(8, new Control[] { _useSelection, _highlight }));
            layout.AddSeparateRow(_hullLabel);
            _useSelection.ToolTip = _hullLabel.ToolTip = "World +Z is up, calm water horizontal. Model the full hull or one half (mirrored about its centreplane). Hover over a control for its details.";
            Form(layout, new (Control, Control)[]
            {
                (L("Forward axis (bow direction)"), _forward),
                (L("Hull form"), _form),
                (L("Attitude"), _attitude),
                (L("Heel (deg, to starboard)"), _heel),
                (L("Configuration"), _config),
                (_spacingLabel, _spacing),
            });
            _form.ToolTip = "Automatic calls a hull planing when its chine is at or below the waterline at rest. A planing hull whose chine sits above the static waterline (Series 62, many round-bilge-to-chine forms) needs Planing. The hull report shows which form was used.";
            _attitude.ToolTip = "Fixed at rest evaluates the resistance with the hull held at its static flotation, as in a captive tow; the trim and heave columns then read zero.";
            _config.ToolTip = "A catamaran is one symmetric demihull (with its spacing) or both demihulls in one object. The mass is the whole boat's.";

            layout.AddSeparateRow(Heading("Loading"));
            layout.AddSeparateRow(_loading);
            Form(layout, new (Control, Control)[]
            {
                (_massLabel, _mass),
                (_waterlineLabel, _waterline),
            });
            layout.AddSeparateRow(L("Centre of gravity"));
            layout.AddSeparateRow(_cgMode);
            layout.AddSeparateRow(_cgLabel);
            // The three CG coordinate boxes share the row width evenly, 4 pixels apart.
            layout.AddSeparateRow(TableLayout.Horizontal(4, new TableCell(_cgX, true), new TableCell(_cgY, true), new TableCell(_cgZ, true)));
            layout.AddSeparateRow(_cgNote);

            layout.AddSeparateRow(Heading("Speeds"));
            // A four-column grid holding From/To on the first row and Step/Unit on the second.
            layout.AddSeparateRow(new TableLayout(
                new TableRow(L("From"), new TableCell(_vFrom, true), L("To"), new TableCell(_vTo, true)),
                new TableRow(L("Step"), new TableCell(_vStep, true), L("Unit"), new TableCell(_unit, true)),
                new TableRow(null, null, L("Power"), new TableCell(_powerUnit, true)))
            { Spacing = new Size(6, 4) });
            layout.AddSeparateRow(_speedCount);

            var water = NewLayout();
            water.Padding = new Padding(0);
            Form(water, new (Control, Control)[]
            {
                (L("Density ρ (kg/m³)"), _density),
                (L("Viscosity ν (10⁻⁶ m²/s)"), _viscosity),
            });
            // Invariant culture and the same F1/F3 formats as WaterSummary keep the tooltip's
            // defaults identical to the summary text whatever the locale.
            _density.ToolTip = _viscosity.ToolTip =
                $"Defaults: fresh water at about 15 °C (ρ {DefaultDensity.ToString("F1", Inv)}, ν {DefaultViscosity.ToString("F3", Inv)}). Enter your own for the test or the sea.";
            AddSection(layout, new Section("Water", water, false, WaterSummary));

            var report = NewLayout();
            report.Padding = new Padding(0);
            report.AddSeparateRow(_setupNotes);
            report.AddSeparateRow(_hullReport);
            // Kept in a field as well as being registered through AddSection, so this section can
            // be reached directly.
            _reportSection = new Section("Hull report", report, false, ReportSummary);
            AddSection(layout, _reportSection);

            var advanced = NewLayout();
            advanced.Padding = new Padding(0);
            Form(advanced, new (Control, Control)[] { (L("Threads"), _threads) });
            _threads.ToolTip = "Speeds are solved in parallel, one per thread.";
            // The summary reads the thread count at refresh time, so with 4 selected the closed
            // header reads "▸ Advanced · 4 threads".
            AddSection(layout, new Section("Advanced", advanced, false, () => $"{(int)_threads.Value} threads"));

            // A null row takes up the spare height and keeps the rows above packed at the top.
            layout.Add(null);
            return layout;
        }

        private Control BuildResultsPage()
        {
            // The item order matters: ShowSweepView and RestoreLayout treat index 1 as the plot
            // and any other index as the table.
            _sweepView.Items.Add("Table");
            _sweepView.Items.Add("Plot");
            _sweepView.SelectedIndex = 0;
            _grid.ToolTip = "Click a row to select a speed. Amber: validity notes (listed under Speed). Red: failed.";
            // Only the grid row scales, so the table fills the height it is given.
            _tableBox = new TableLayout(new TableRow(_grid) { ScaleHeight = true });

            var legend = new Label
            {
                Text = "● solved   ○ flagged   □ measured   gap = failed",
                Wrap = WrapMode.Word,
                Font = SystemFonts.Default(8),
                ToolTip = "Flagged: heave balance not met, or trim at its search limit. Hover over the plot for values; click a point to select its speed.",
            };
            // Built up front but hosted only when Plot is chosen; only the plot row grows with the
            // available height.
            _plotBox = new TableLayout(
                new TableRow(_plotQuantity),
                new TableRow(_plot) { ScaleHeight = true },
                new TableRow(legend),
                new TableRow(new TableLayout(new TableRow(_measuredButton, new TableCell(_measuredSummary, true))) { Spacing = new Size(8, 0) }))
            { Spacing = new Size(0, 4) };
            // The table is hosted first, and ShowSweepView swaps in whichever box matches the
            // selected view.
            _sweepHost.Content = _tableBox;

            // The scaling empty cell pushes the column toggle and export button to the right edge.
            var toolbar = new TableLayout(new TableRow(_sweepView, new TableCell(null, true), _allColumns, _export)) { Spacing = new Size(8, 0) };

            // Speed tab.
            var speed = NewLayout();
            speed.AddSeparateRow(_selectedTitle);
            speed.AddSeparateRow(_detailHost);
            speed.AddSeparateRow(_details);
            speed.AddSeparateRow(new Label
            {
                Text = "Research-grade results: verify them independently before design decisions.",
                Wrap = WrapMode.Word,
                Font = SystemFonts.Default(8),
                ToolTip = "Validated on model-scale, bare-hull, calm-water experiments. Appendages, roughness, propulsion interaction, full-scale correlation and dynamic stability are outside the model.",
            });
            speed.Add(null);

            // Stability tab.
            var stability = NewLayout();
            _gzRun.ToolTip = "Static transverse stability (GZ) of the hull as modelled, heeled to starboard, with the CG from Setup: at rest (free sinkage and trim, in grey), and at the speed selected in the table (its running trim and buoyancy, in blue). Watertight to the sheer line (the deck closed there) unless downflooding points are picked; no superstructure, appendages or free surfaces in tanks.";
            var inputs = NewLayout();
            inputs.Padding = new Padding(0);
            inputs.AddSeparateRow(Spaced(8, new Control[] { _floodPick, _floodClear }));
            inputs.AddSeparateRow(_floodLabel);
            Form(inputs, new (Control, Control)[] { (L("Criteria"), _criteria) });
            inputs.AddSeparateRow(_criteriaEdit, null);
            AddSection(stability, new Section("Inputs", inputs, true, GzInputsSummary));
            stability.AddSeparateRow(_gzRun, null);
            stability.AddSeparateRow(_gzPlot);
            _gzPlot.ToolTip = "Grey: at rest, free to sink and trim. Blue: at the speed selected in the table, the running trim held and the hull floating on the part of its weight the water still carries; the dynamic lift carries the rest and is taken to act through G (hydrostatic: no roll moment from the flow). Hover over the curve in front to see the hull heeled to that angle, with G, B and the lever GZ.";
            stability.AddSeparateRow(_gzHost);
            stability.AddSeparateRow(_gzSummary);
            stability.Add(null);

            // Propeller tab.
            var propeller = NewLayout();
            propeller.AddSeparateRow(_prop.Content);
            propeller.Add(null);

            // View tab.
            var view = NewLayout();
            view.AddSeparateRow(_previewOn);
            _previewOn.ToolTip = "Hides or shows everything below in the viewport at once; the selected speed stays selected.";
            var toggles = new TableLayout(
                new TableRow(L("Hull"), Spaced(14, new Control[] { _showHull, _showCg, _showCb, _showLift })),
                new TableRow(L("Flow"), Spaced(14, new Control[] { _showSurface, _showStreamlines, _showPressure })),
                new TableRow(L("Propeller"), _showDisc))
            { Spacing = new Size(10, 4) };
            view.AddSeparateRow(toggles);
            _exaggeration.ToolTip = "The drawn height of the waves only; the colours stay at true scale.";
            _showSurface.ToolTip = "The linear thin-ship wave elevation (wave and local parts) at the solved attitude, meeting the hull along the model's wave profile. For a catamaran, the two demihulls' fields added (no reflection between the hulls); at a heel, the equivalent symmetric hull's waves around the heeled hull (no side-force waves). An illustration of the model, not a validated flow field.";
            _showStreamlines.ToolTip = "The linear potential flow on the wetted hull, drawn where the hull faces you: view the bottom of a planing hull from below or from the side.";
            _showPressure.ToolTip = "The running hull coloured by the pressure coefficient Cp = 1 - (v/V)² of the same linear flow as the streamlines: red above the free-stream pressure, blue below (where the flow runs faster than the ship). Hydrodynamic part only, no hydrostatic pressure; the wetted hull up to the model's wave profile. Faces pointing forward or aft read the free stream itself (Cp = n_x²), so a bulb or a sonar dome shows red whatever the flow; a transom face is left grey. Provisional: the solver's local-flow term, included here, has a sign under review. An illustration of the model, not a validated pressure field.";
            view.AddSeparateRow(L("Wave elevation scale"));
            view.AddSeparateRow(new TableLayout(new TableRow(new TableCell(_exaggeration, true), _exaggerationValue, _resetScale)) { Spacing = new Size(6, 0) });
            Form(view, new (Control, Control)[]
            {
                (L("Free-surface colours"), _colours),
                (L("Streamline density"), _streamDensity),
            });
            view.AddSeparateRow(_flowStatus);
            view.AddSeparateRow(_bake, null);
            view.AddSeparateRow(_bakeStatus);
            view.AddSeparateRow(Small("Free surface, streamlines and Cp illustrate the linear model; they are not a validated flow field."));
            view.Add(null);

            // The sub-tab index saved in settings refers to this order: Speed, Stability,
            // Propeller, View.
            foreach (var (title, page) in new (string, Control)[] { ("Speed", speed), ("Stability", stability), ("Propeller", propeller), ("View", view) })
                _subTabs.Pages.Add(new TabPage { Text = title, Content = Pinned(page) });

            // The upper pane holds whichever sweep view is hosted, and the lower pane holds the
            // sub-tabs.
            _split.Panel1 = new TableLayout(new TableRow(_sweepHost) { ScaleHeight = true }) { Padding = new Padding(8, 0, 8, 4) };
            _split.Panel2 = _subTabs;
            return new TableLayout(
                new TableRow(new Panel { Content = toolbar, Padding = new Padding(8, 8, 8, 4) }),
                new TableRow(_split) { ScaleHeight = true });
        }

        private void ShowSweepView()
        {
            // An index of -1, meaning no selection, is treated as 0 and shows the table.
            int choice = Math.Max(0, _sweepView.SelectedIndex);
            Control wanted = choice == 1 ? _plotBox : _tableBox;
            // The content is reassigned only when it differs, so re-selecting the same view leaves
            // the hosted control in place.
            if (!ReferenceEquals(_sweepHost.Content, wanted)) _sweepHost.Content = wanted;
            // The all-columns toggle only applies to the table, so it is hidden while the plot is
            // shown.
            _allColumns.Visible = choice != 1;
            _switchingView = true;
            // Each view keeps its own split position in _splitAt, and the flag tells the
            // PositionChanged handler that this move is not a drag.
            _split.Position = _splitAt[choice];
            _switchingView = false;
        }

        // What the user was last looking at, kept in the plug-in's settings.
        private void RestoreLayout()
        {
            var settings = QuickWakePlugIn.Instance?.Settings;
            if (settings != null)
            {
                // A missing setting falls back to 0 (the table), and any stored value is clamped
                // to the two views.
                _sweepView.SelectedIndex = Math.Clamp(settings.GetInteger(SettingView, 0), 0, 1);
                _subTabs.SelectedIndex = Math.Clamp(settings.GetInteger(SettingSubTab, 0), 0, _subTabs.Pages.Count - 1);
                for (int i = 0; i < _splitAt.Length; i++)
                    _splitAt[i] = Math.Clamp(settings.GetInteger(SettingSplit + i, _splitAt[i]), 90, 800);
            }
            // The stored values are applied before the handlers below are attached, so restoring
            // them does not write them straight back.
            ShowSweepView();
            _sweepView.SelectedIndexChanged += (s, e) => { ShowSweepView(); Remember(SettingView, _sweepView.SelectedIndex); };
            _subTabs.SelectedIndexChanged += (s, e) => Remember(SettingSubTab, _subTabs.SelectedIndex);
            _split.PositionChanged += (s, e) =>
            {
                // Moves made before the splitter is loaded, or while ShowSweepView sets the
                // position, are not saved.
                if (!_split.Loaded || _switchingView) return; // switching a view, not dragging
                // The position is stored under the index of the current view, so the table and the
                // plot each remember their own split.
                int i = Math.Max(0, _sweepView.SelectedIndex);
                _splitAt[i] = _split.Position;
                Remember(SettingSplit + i, _split.Position);
            };
        }

        private static void Remember(string key, int value)
        {
            var settings = QuickWakePlugIn.Instance?.Settings;
            // Negative values, such as the -1 of an empty selection, are never stored.
            if (settings != null && value >= 0) settings.SetInteger(key, value);
        }

        // One line identifies the case; the notes link carries the sweep's notes in its tooltip.
        private void UpdateHeader()
        {
            // When nothing has been solved, nothing has failed and no sweep is running, the header
            // only names the hull or says none is chosen.
            if (_results.Count <= 0 && _failures.Count <= 0 && !_running)
            {
                _headerHull.Text = _hullId == Guid.Empty ? "No hull chosen" : _hullName + " · no results yet";
                _headerNotes.Visible = false;
                return;
            }
            var parts = new List<string> { _resultHullName };
            parts.Add(IsCatamaran ? "catamaran " + F(_setup.CatamaranSpacing, "G4") + " m apart" : "monohull");
            var input = _lastInput;
            if (input != null && input.HeelDeg > 0) parts.Add("heel " + F(input.HeelDeg, "G3") + "°");
            if (_lastFixed) parts.Add("captive");
            // While a sweep runs, the header shows the requested count; afterwards it shows solved
            // of requested, such as "3 of 5 speeds".
            parts.Add(_running ? _sweepCount + " speeds" : _results.Count + " of " + _sweepCount + " speeds");
            _headerHull.Text = string.Join(" · ", parts);

            // Gives "⚠ 1 note" for exactly one note and "⚠ 3 notes" for three.
            _headerNotes.Text = _sweepNotes.Count == 1 ? "⚠ 1 note" : "⚠ " + _sweepNotes.Count + " notes";
            // The tooltip lists one note per line, adds the catamaran warning after a blank line
            // when there is one, and ends with the pointer to the hull report.
            _headerNotes.ToolTip = string.Join(Environment.NewLine, _sweepNotes)
                + (CatamaranWarning is null ? "" : Environment.NewLine + Environment.NewLine + CatamaranWarning)
                + Environment.NewLine + Environment.NewLine + "Click for the hull report under Setup.";
            // The text is set even when there are no notes, but the link only appears once at
            // least one note exists.
            _headerNotes.Visible = _sweepNotes.Count > 0;
        }

        private string GzInputsSummary()
        {
            // Shows the chosen set's title, or "automatic criteria" when no CriteriaSet is chosen.
            string criteria = _criteriaChoice is CriteriaSet set ? StabilityCriteria.Title(set) : "automatic criteria";
            // One opening reads "1 opening" and three read "3 openings".
            string openings = _flood.Count == 0
                ? "no openings"
                : $"{_flood.Count} opening{(_flood.Count == 1 ? "" : "s")}";
            return criteria + " · " + openings;
        }

        private string ReportSummary()
        {
            // The checks are ordered: no hull first, then a check in progress, then notes, and
            // only then the stored report summary.
            if (_hullId == Guid.Empty) return "choose the hull";
            if (_checking) return "checking...";
            if (_setupNoteCount > 0) return $"⚠ {_setupNoteCount} note{(_setupNoteCount == 1 ? "" : "s")}";
            return _hullReportSummary;
        }

        private void RefreshSections()
        {
            foreach (var section in _sections)
                section.Refresh();
        }

        /// <summary>
        /// A collapsible part of a page: a clickable header line ("▸ Title · summary") that opens
        /// and closes the body below it.
        /// </summary>
        internal sealed class Section
        {
            /// <summary>
            /// Clicking the header toggles the section.
            /// </summary>
            private readonly LinkButton _header;
            /// <summary>
            /// Called on every refresh, so the summary always reflects the current inputs.
            /// </summary>
            private readonly Func<string> _summary;
            private bool _open;

            /// <summary>
            /// Open is set last because its setter calls Refresh, which needs _header and _summary
            /// to be assigned already.
            /// </summary>
            public Section(string title, Control body, bool open, Func<string> summary)
            {
                Title = title;
                Body = body;
                _summary = summary;
                _header = new LinkButton();
                _header.Click += (s, e) => Open = !Open;
                Open = open;
            }

            public string Title { get; }
            public Control Header => _header;
            public Control Body { get; }

            public bool Open
            {
                get => _open;
                // Opening or closing the section shows or hides the body and redraws the arrow in
                // the header.
                set
                {
                    _open = value;
                    Body.Visible = value;
                    Refresh();
                }
            }

            /// <summary>Reads the summary again into the header.</summary>
            public void Refresh()
            {
                string summary = _summary();
                // With title "Advanced" and summary "4 threads", a closed section reads "▸
                // Advanced · 4 threads"; an empty summary leaves just "▸ Advanced".
                _header.Text = (_open ? "▾ " : "▸ ") + Title + (summary.Length > 0 ? " · " + summary : "");
            }
        }

        private void AddSection(DynamicLayout layout, Section s)
        {
            // Registering the section lets RefreshSections update its header later.
            _sections.Add(s);
            // The trailing null cell keeps the header link at its natural width instead of
            // stretching it across the row.
            layout.AddSeparateRow(s.Header, null);
            layout.AddSeparateRow(s.Body);
        }

        // Both numbers ride in the water summary, so the default is visible even without
        // opening the section.
        private string WaterSummary() =>
            $"ρ {_density.Value.ToString("F1", Inv)} kg/m³, ν {_viscosity.Value.ToString("F3", Inv)}×10⁻⁶ m²/s"
            + (Math.Abs(_density.Value - DefaultDensity) < 1e-9 && Math.Abs(_viscosity.Value - DefaultViscosity) < 1e-9
                ? " (default)" : " (custom)");

        private void EnsureUsableSize()
        {
            var window = ParentWindow;
            // The window is resized only when both its width and its height are under 400; a
            // window that is small in just one direction is left alone.
            if (window != null && window.Width < 400 && window.Height < 400)
            {
                // Falls back to the primary screen when the window reports no screen of its own.
                var area = (window.Screen ?? Screen.PrimaryScreen).WorkingArea;
                // On a 1920×1040 working area, the width is min(420, 640) = 420 and the height is
                // min(1200, 884) = 884.
                var size = new Size(Math.Min(420, (int)area.Width / 3), Math.Min(1200, (int)(area.Height * 0.85)));
                window.Size = size;
                // The window is placed 40 pixels in from the right edge of the working area and 80
                // pixels below its top.
                window.Location = new Point((int)(area.Right - size.Width - 40f), (int)(area.Top + 80f));
            }
        }
    }
}
