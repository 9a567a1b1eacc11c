/*
 * Turns the result of a background setup check into the panel's status, maps calculated and
 * measured points to plot coordinates for a chosen quantity index, and holds the state and event
 * handlers for the measured-data and licence dialogs. Each dialog state object keeps references to
 * its controls and its owning dialog. Its handlers close that dialog with true once data or a
 * licence has been accepted, and with false or the current licence validity otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using QuickWake.Core;

namespace QuickWake.Rhino.UI
{
    public partial class QuickWakePanel : Panel
    {
        // ============================================================
        // Status
        // ============================================================

        void OnSetupReport(int gen, string key, Task<(List<string> notes, string report, string summary, string tip)> t) =>
            Application.Instance.AsyncInvoke(() =>
            {
                if (gen != _checkGen) return;                          // superseded
                _checking = false;
                _checkedKey = key;
                // GetBaseException unwraps the task's AggregateException, so a missing native
                // library gets its own message and any other error shows its message.
                if (t.Exception?.GetBaseException() is { } ex)
                {
                    _checkedKey = "";                                  // a failure must not cache as an answer
                    ShowSetupReport(Array.Empty<string>(),
                        "Not prepared: " + (ex is DllNotFoundException
                            ? "michell_capi.dll was not found next to QuickWake.rhp."
                            : ex.Message) + ".",
                        "not prepared (open for why)", null);
                    return;
                }
                var (notes, report, summary, tip) = t.Result;
                ShowSetupReport(notes, report, summary, tip);
            });

        // ============================================================
        // Plotted values
        // ============================================================

        /// <summary>The value a calculated point plots for the chosen quantity.</summary>
        double PlotValue(int quantity, double weight, SpeedPoint p) => quantity switch
        {
            1 => Powers.FromWatts(p.Resistance.Total * p.Speed, Power),
            2 => p.TrimDeg,
            3 => p.HeaveM * 1000.0,
            4 => p.Resistance.Total / weight,
            5 => _prop.CheckWn(p.Speed),
            6 => 100.0 * p.Support.DynamicFraction,
            >= PropPlotBase => _prop.CheckValue(quantity - PropPlotBase, p.Speed),
            _ => p.Resistance.Total,
        };

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a doubtful point is always flagged, while the
        /// propulsion check applies only to quantities at or above PropPlotBase.
        /// </summary>
        bool IsFlagged(int quantity, SpeedPoint p) =>
            p.IsDoubtful || quantity >= PropPlotBase && _prop.CheckFlagged(p.Speed);

        /// <summary>
        /// Speeds are kept in metres per second and converted to the unit last chosen for display,
        /// _lastUnit.
        /// </summary>
        double PlotSpeed(double speed) => Speeds.FromMetresPerSecond(speed, _lastUnit);

        /// <summary>The value a measured point plots for the chosen quantity, or null.</summary>
        double? MeasuredValue(int quantity, double weight, MeasuredPoint m) => quantity switch
        {
            1 => m.ResistanceN is { } r ? (double?)Powers.FromWatts(r * m.SpeedMps, Power) : null,
            2 => m.TrimDeg,
            3 => m.HeaveMm,
            4 => m.ResistanceN / weight,
            5 => m.Wn,
            >= 6 => null,
            _ => m.ResistanceN,
        };

        /// <summary>
        /// Rejects null as well as NaN and infinities. For example, quantity 6 or higher always
        /// yields null, and quantity 4 yields null when resistance was not measured.
        /// </summary>
        bool HasMeasuredValue(int quantity, double weight, MeasuredPoint m) =>
            MeasuredValue(quantity, weight, m) is double v && double.IsFinite(v);

        /// <summary>
        /// Calls .Value, so it should only be used on points that pass HasMeasuredValue; a null
        /// value throws here.
        /// </summary>
        PlotView.Pt MeasuredPt(int quantity, double weight, MeasuredPoint m) =>
            new PlotView.Pt(PlotSpeed(m.SpeedMps), MeasuredValue(quantity, weight, m).Value, false);

        PlotView.Pt CurvePt(int quantity, double weight, SpeedPoint p) =>
            new PlotView.Pt(PlotSpeed(p.Speed), PlotValue(quantity, weight, p), IsFlagged(quantity, p));

        /// <summary>
        /// A failed speed plots as a flagged point with a NaN value, which keeps its speed on the
        /// axis but gives it no height.
        /// </summary>
        PlotView.Pt FailurePt(SweepFailure f) =>
            new PlotView.Pt(PlotSpeed(f.Speed), double.NaN, true);

        /// <summary>
        /// Heel angles are matched within 1e-9 degrees, so tiny floating-point differences still
        /// count as the same heel.
        /// </summary>
        static bool AtHeel(GzPoint q, double heelDeg) => Math.Abs(q.HeelDeg - heelDeg) < 1e-9;

        /// <summary>A measured value in the units shown (divided by <paramref name="scale"/>); blank when not measured.</summary>
        static string FormatCell(double? value, double scale) =>
            value is { } v ? (v / scale).ToString("G6", Inv) : "";

        // ============================================================
        // Measured data dialog
        // ============================================================

        static SpeedUnit UnitFor(int index) => index == 0 ? SpeedUnit.Knots : SpeedUnit.MetresPerSecond;

        /// <summary>
        /// Index 1 divides stored newtons by 1000 when filling the text, so 2500 N shows as 2.5;
        /// index 0 leaves newtons as they are.
        /// </summary>
        static double ScaleFor(int index) => index == 1 ? 1000.0 : 1.0;

        /// <summary>
        /// VWas and RWas record the unit indices that the text area is currently written in, so a
        /// unit change can reparse the text in its old units.
        /// </summary>
        sealed class MeasuredDialogState
        {
            public DropDown VUnit;
            public DropDown RUnit;
            public TextArea Area;
            public Dialog<bool> Owner;
            public TextBox Name;
            public Label Status;
            public QuickWakePanel Panel;
            public int VWas;
            public int RWas;

            /// <summary>
            /// Writes a header line, then one line per point with blank cells for missing values.
            /// TrimEnd drops trailing empty cells, so "3, 120, , , " becomes "3, 120" while empty
            /// cells in the middle stay.
            /// </summary>
            public void Fill(IReadOnlyList<MeasuredPoint> pts)
            {
                var u = UnitFor(VUnit.SelectedIndex);
                double rs = ScaleFor(RUnit.SelectedIndex);
                Area.Text = "# V, R_T, trim (deg, bow up +), heave (mm, up +), w_n" + Environment.NewLine +
                    string.Join(Environment.NewLine, pts.Select(m => string.Join(", ", new[]
                    {
                        FormatCell(Speeds.FromMetresPerSecond(m.SpeedMps, u), 1.0),
                        FormatCell(m.ResistanceN, rs),
                        FormatCell(m.TrimDeg, 1.0),
                        FormatCell(m.HeaveMm, 1.0),
                        FormatCell(m.Wn, 1.0),
                    }).TrimEnd(',', ' ')));
            }

            /// <summary>
            /// Replaces the whole text with the file's contents and sets the name only when none
            /// was typed. Only IO and access errors are caught; any other exception propagates.
            /// </summary>
            public void OnBrowse(object s, EventArgs e)
            {
                var open = new OpenFileDialog { Title = "Measured data" };
                open.Filters.Add(new FileFilter("CSV or text", ".csv", ".txt"));
                if (open.ShowDialog(Owner) != DialogResult.Ok) return;
                try
                {
                    Area.Text = File.ReadAllText(open.FileName);
                    if (string.IsNullOrEmpty(Name.Text))
                        Name.Text = Path.GetFileNameWithoutExtension(open.FileName);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    MessageBox.Show(Owner, "Could not read the file: " + ex.Message, MessageBoxType.Error);
                }
            }

            /// <summary>
            /// Parses in the currently selected units. On errors the dialog stays open and shows at
            /// most five of them; with 8 errors that is five lines plus "... and 3 more".
            /// </summary>
            public void OnOk(object s, EventArgs e)
            {
                var errors = new List<string>();
                var pts = MeasuredData.Parse(Area.Text, UnitFor(VUnit.SelectedIndex), ScaleFor(RUnit.SelectedIndex), errors);
                if (errors.Count > 0)
                {
                    Status.Text = string.Join(Environment.NewLine, errors.Take(5)) +
                        (errors.Count > 5 ? $"{Environment.NewLine}... and {errors.Count - 5} more" : "");
                    return;
                }
                Panel.StoreMeasured(Name.Text ?? "", pts);
                Owner.Close(true);
            }

            /// <summary>
            /// Stores an empty name and an empty list, then closes as accepted so the caller treats
            /// the measured data as changed.
            /// </summary>
            public void OnClear(object s, EventArgs e)
            {
                Panel.StoreMeasured("", new List<MeasuredPoint>());
                Owner.Close(true);
            }

            public void OnCancel(object s, EventArgs e) => Owner.Close(false);

            /// <summary>
            /// Converts the text between units by parsing it in the previous units and refilling it
            /// in the new ones.
            /// </summary>
            void UnitsChanged()
            {
                // Reverting the selections below can raise the change events again; this guard
                // makes that re-entry return at once.
                if (VUnit.SelectedIndex == VWas && RUnit.SelectedIndex == RWas) return;
                var errors = new List<string>();
                var pts = MeasuredData.Parse(Area.Text, UnitFor(VWas), ScaleFor(RWas), errors);
                if (errors.Count > 0)
                {
                    Status.Text = "Fix these before changing units: " + string.Join("; ", errors.Take(3));
                    // When the text cannot be parsed, the old units are restored so the text and
                    // the recorded units stay consistent.
                    VUnit.SelectedIndex = VWas;
                    RUnit.SelectedIndex = RWas;
                    return;
                }
                (VWas, RWas) = (VUnit.SelectedIndex, RUnit.SelectedIndex);
                Status.Text = "";
                // Fill reads the newly selected indices, so the points come out in the new units.
                Fill(pts);
            }

            public void OnSpeedUnitChanged(object s, EventArgs e) => UnitsChanged();

            public void OnResistanceUnitChanged(object s, EventArgs e) => UnitsChanged();
        }

        // ============================================================
        // Licence dialog
        // ============================================================

        sealed class LicenceDialogState
        {
            public Label State;
            public Button Remove;
            public TextArea Key;
            public QuickWakePlugIn Plugin;
            public Dialog<bool> Owner;

            /// <summary>
            /// Queries the licence afresh each time. Remove stays enabled for any state other than
            /// None, including invalid ones.
            /// </summary>
            public void Refresh()
            {
                var entitlement = Licensing.Query();
                State.Text = entitlement.Describe();
                State.TextColor = entitlement.IsValid ? SystemColors.ControlText : WarningInk;
                Remove.Enabled = entitlement.State != LicenseState.None;
            }

            /// <summary>
            /// Blank keys are ignored. The dialog closes only when the stored key yields a valid
            /// licence; otherwise it stays open showing the refreshed state.
            /// </summary>
            public void OnApply(object s, EventArgs e)
            {
                if (string.IsNullOrWhiteSpace(Key.Text)) return;
                Plugin.StoreLicenseKey(Key.Text);
                Refresh();
                if (Licensing.Query().IsValid)
                    Owner.Close(true);
            }

            public void OnRemove(object s, EventArgs e)
            {
                // Storing an empty key is how the licence is removed.
                Plugin.StoreLicenseKey(string.Empty);
                Key.Text = "";
                Refresh();
            }

            /// <summary>
            /// The dialog result reports whether a valid licence exists at the moment of closing,
            /// not whether anything was changed.
            /// </summary>
            public void OnClose(object s, EventArgs e) => Owner.Close(Licensing.Query().IsValid);
        }
    }
}
