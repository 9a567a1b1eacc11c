/*
 * Builds the panel's modal dialogs and the code that turns the shown flow into document geometry
 * or a CSV file. The licence and custom-criteria dialogs edit plug-in or panel state and then
 * refresh the panel. Baking goes through the dialog, which runs the QuickWakeAddFlow command
 * script, and that command calls back into AddFlowGeometry to add the layer, group and objects.
 * Export reads the setup, input, results and notes kept from the last sweep and hands them to
 * ResultsCsv.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using QuickWake.Core;
using QuickWake.Rhino.Display;
using QuickWake.Rhino.Geometry;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using RH = Rhino;
using Rhino.UI;

namespace QuickWake.Rhino.UI
{
    public partial class QuickWakePanel : Panel
    {
        /// <summary>
        /// Returns false without showing anything when no plug-in instance exists. Otherwise it
        /// returns the dialog's result. UpdateLicence runs after the dialog closes, whichever
        /// button closed it.
        /// </summary>
        private bool LicenceDialog()
        {
            var plugin = QuickWakePlugIn.Instance;
            if (plugin == null) return false;
            var dlg = new Dialog<bool> { Title = "QuickWake licence", Padding = new Padding(12), Resizable = false };
            var state = new Label { Wrap = WrapMode.Word, Width = 420 };
            var key = new TextArea { Size = new Size(420, 70) };
            key.Font = Fonts.Monospace(9);
            key.Wrap = true;
            key.AcceptsReturn = false;
            var save = new Button { Text = "Save" };
            var remove = new Button { Text = "Remove key" };
            var close = new Button { Text = "Close" };
            // The button handlers work through this object, which holds the status label, key box,
            // remove button, plug-in and dialog, so they can update the view and close the dialog
            // themselves.
            var handler = new LicenceDialogState { State = state, Remove = remove, Key = key, Plugin = plugin, Owner = dlg };

            save.Click += handler.OnApply;
            remove.Click += handler.OnRemove;
            close.Click += handler.OnClose;
            dlg.DefaultButton = save;
            dlg.AbortButton = close;

            var layout = new DynamicLayout { Spacing = new Size(6, 8) };
            layout.AddRow(state);
            layout.AddRow(new Label { Text = "Paste the licence key from your e-mail (it starts with QW-):" });
            layout.AddRow(key);
            var buy = new LinkButton { Text = "Buy a licence at shop.example" };
            buy.Click += (_, __) => Eto.Forms.Application.Instance.Open("https://shop.example/#pricing");
            layout.AddRow(buy);
            layout.AddRow(new Label
            {
                Text = "Questions about your licence: support@shop.example", TextColor = SystemColors.DisabledText
            });
            layout.AddSeparateRow(new Control[] { remove, null, save, close });
            dlg.Content = layout;
            // Fills the status label and the remove button's state before the dialog is first
            // shown.
            handler.Refresh();
            var full = dlg.ShowModal(this);
            UpdateLicence();
            return full;
        }

        /// <summary>
        /// Edits _customCriteria as plain text. The list only changes when the text parses with no
        /// errors and Save is pressed.
        /// </summary>
        private void CustomCriteriaDialog()
        {
            var dlg = new Dialog<bool> { Title = "Custom stability criteria", Padding = new Padding(12), Resizable = true };
            var area = new TextArea { Size = new Size(420, 200) };
            area.Font = Fonts.Monospace(9);
            area.AcceptsTab = true;
            // Existing criteria are formatted back to text with their "\n" line breaks swapped for
            // the platform newline. With no criteria, a commented example set is offered instead.
            area.Text = _customCriteria.Count > 0
                ? StabilityCriteria.FormatCustom(_customCriteria).Replace("\n", Environment.NewLine)
                : string.Join(Environment.NewLine, new[]
                    {
                        "# For example the IS Code 2008 general criteria; replace with your own limits.",
                        "area 0 30 0.055",
                        "area 0 40 0.090",
                        "area 30 40 0.030",
                        "gz 30 0.20",
                        "maxangle 25",
                        "gm 0.15",
                    });
            var status = new Label { TextColor = Colors.Red, Wrap = WrapMode.Word };
            var save = new Button { Text = "Save" };
            var cancel = new Button { Text = "Cancel" };
            // A parse error leaves the dialog open with every error message listed in the red
            // label, and the stored criteria stay unchanged.
            save.Click += (_, __) =>
            {
                var (criteria, errors) = StabilityCriteria.ParseCustom(area.Text);
                if (errors.Count > 0) { status.Text = string.Join(Environment.NewLine, errors); return; }
                _customCriteria = criteria;
                dlg.Close(true);
            };
            cancel.Click += (_, __) => dlg.Close(false);
            // There is no default button, so pressing Enter in the text area does not trigger
            // Save.
            dlg.DefaultButton = null;
            dlg.AbortButton = cancel;
            var layout = new DynamicLayout { Spacing = new Size(6, 8) };
            layout.AddRow(new Label { Text = "One criterion per line ('#' starts a comment). Angles in degrees, "
                + "areas in m rad, GZ and GM in metres. Areas stop at the flooding angle when downflooding "
                + "points are picked.", Wrap = WrapMode.Word, Width = 420 });
            layout.AddRow(new Label { Text = ("area A B MIN      area from A to B deg at least MIN m rad (stops at flooding)\n"
                + "gz A MIN          GZ at least MIN m at a heel of A deg or more\n"
                + "maxangle MIN      the maximum GZ at MIN deg or more\n"
                + "gzmax MIN         the maximum GZ at least MIN m\n"
                + "gm MIN            GM at least MIN m\n"
                + "vanishing MIN     the angle of vanishing stability at MIN deg or more")
                .Replace("\n", Environment.NewLine), Font = Fonts.Monospace(8) });
            layout.AddRow(area);
            layout.AddRow(status);
            layout.AddSeparateRow(new Control[] { null, save, cancel });
            dlg.Content = layout;
            // Criteria are only stored, and the GZ summary only refreshed, after a successful
            // Save.
            if (dlg.ShowModal(this)) { StoreCriteria(); RefreshGzSummary(); }
        }

        /// <summary>
        /// Does nothing when no flow is shown. After confirmation it runs the command script rather
        /// than adding geometry directly.
        /// </summary>
        private void BakeWithDialog()
        {
            var scene = _scene;
            if (scene == null) return;
            var speedText = (_grid.SelectedItem as Row)?.V + " " + UnitShort(_lastUnit);
            // Pre-checked only when the shown exaggeration differs from 1 by more than 1e-9, so a
            // surface already at x1 is not offered as a change.
            var trueScale = new CheckBox { Text = "Free surface at true scale (x1)", Checked = Math.Abs(scene.Exaggeration - 1) > 1e-9 };
            var includeSurface = _showSurface.Checked == true;
            var dlg = new Dialog<bool> { Title = "Add flow geometry to document", Padding = new Padding(12), Resizable = false };
            var add = new Button { Text = "Add" };
            var cancel = new Button { Text = "Cancel" };
            add.Click += (_, __) => dlg.Close(true);
            cancel.Click += (_, __) => dlg.Close(false);
            dlg.DefaultButton = add;
            dlg.AbortButton = cancel;
            var layout = new DynamicLayout { Spacing = new Size(6, 8) };
            layout.AddRow(new Label
            {
                Text = "Adds what the preview shows at " + speedText + " (" + BakeContents() + ") to layer "
                    + "QuickWake::" + LayerName(scene) + ", as one undoable step (the QuickWakeAddFlow "
                    + "command, which you can also type). The objects are plain geometry, not linked to "
                    + "QuickWake.",
                Wrap = WrapMode.Word, Width = 360
            });
            // The exaggeration note and the true-scale choice only appear when the free surface is
            // part of what will be added.
            if (includeSurface)
            {
                layout.AddRow(new Label
                {
                    Text = "The surface is shown at x" + scene.Exaggeration.ToString("F1", Inv) + ".",
                    Wrap = WrapMode.Word
                });
                layout.AddRow(trueScale);
            }
            layout.AddSeparateRow(new Control[] { null, add, cancel });
            dlg.Content = layout;
            if (!dlg.ShowModal(RhinoEtoApp.MainWindow)) return;
            var trueFlag = trueScale.Checked == true ? "Yes" : "No";
            // The checkbox state is passed as the command's TrueScaleSurface option, Yes or No,
            // even when the checkbox was not shown.
            RhinoApp.RunScript("_-QuickWakeAddFlow _TrueScaleSurface=" + trueFlag + " _Enter", false);
        }

        /// <summary>
        /// For example, a speed of 2.5 gives "Flow 2.50 m-s".
        /// </summary>
        private static string LayerName(FlowScene s) => "Flow " + s.Speed.ToString("F2", Inv) + " m-s";

        /// <summary>
        /// The hull is always the first part. With three parts the result reads "A, B and C", with
        /// two "A and B", and with one just the hull text.
        /// </summary>
        private string BakeContents()
        {
            var parts = new List<string> { _showPressure.Checked == true ? "the hull at its running attitude coloured by Cp" : "the hull at its running attitude" };
            if (_showSurface.Checked == true) parts.Add("the free surface");
            if (_showStreamlines.Checked == true) parts.Add("the hull streamlines");
            return parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1];
        }

        /// <summary>
        /// Adds geometry at the shown exaggeration, and only when a document is available.
        /// </summary>
        private void Bake()
        {
            var doc = Doc;
            if (doc != null) AddFlowGeometry(doc, false);
        }

        public bool HasFlow => _scene != null;
        public double ShownExaggeration => _scene?.Exaggeration ?? 1.0;
        public string ShownSpeedText => (_grid.SelectedItem as Row)?.V + " " + UnitShort(_lastUnit);

        /// <param name="trueScale">draw the free surface at x1 rather than the shown exaggeration</param>
        public string AddFlowGeometry(RhinoDoc doc, bool trueScale)
        {
            var scene = _scene;
            if (scene == null) return "no flow is shown.";
            var parent = doc.Layers.FindByFullPath("QuickWake", -1);
            if (parent < 0) parent = doc.Layers.Add(new Layer { Name = "QuickWake" });
            var layer = new Layer
            {
                Name = LayerName(scene),
                ParentLayerId = doc.Layers[parent].Id,
            };
            var li = doc.Layers.Add(layer);
            // If adding the layer fails, as when a layer of that name already exists under the
            // parent, the existing layer is looked up by its full path and reused.
            if (li < 0) li = doc.Layers.FindByFullPath("QuickWake::" + layer.Name, -1);
            var group = doc.Groups.Add();
            // Each object gets the same layer and group. A colour, when given, overrides the layer
            // colour.
            ObjectAttributes Attributes(string name, System.Drawing.Color? colour)
            {
                var a = new ObjectAttributes { LayerIndex = li, Name = name };
                if (colour.HasValue)
                {
                    a.ObjectColor = colour.Value;
                    a.ColorSource = ObjectColorSource.ColorFromObject;
                }
                a.AddToGroup(group);
                return a;
            }
            var exaggeration = trueScale ? 1.0 : scene.Exaggeration;
            var includeSurface = _showSurface.Checked == true;
            var includeStreamlines = _showStreamlines.Checked == true;
            // Pressure colouring is only used when the pressure hull has vertices. Otherwise the
            // plain hull is added.
            var includePressure = _showPressure.Checked == true && scene.PressureHull.Vertices.Count > 0;
            var objects = 0;
            if (includeSurface)
            {
                // At true scale the surface mesh is rebuilt at x1 with the scene colours.
                // Otherwise the mesh already shown is added as it is.
                var mesh = trueScale ? scene.SurfaceAt(1.0, scene.Colours) : scene.FreeSurface;
                var note = "free surface ("
                    + (scene.IsEquivalentField ? "equivalent symmetric hull, " : "")
                    + "waves x" + exaggeration.ToString("F1", Inv) + ")";
                if (doc.Objects.AddMesh(mesh, Attributes(note, null)) != Guid.Empty) objects++;
            }
            // Exactly one hull mesh is added: the Cp-coloured one or the plain one.
            if (includePressure)
            {
                var cpLimit = scene.CpRange.ToString("F2", Inv);
                if (doc.Objects.AddMesh(scene.PressureHullForDocument(), Attributes("hull at running attitude, pressure coefficient Cp (vertex colours, scale ±" + cpLimit + ", clipped beyond)", null))
                    != Guid.Empty) objects++;
            }
            else if (doc.Objects.AddMesh(scene.Hull, Attributes("hull at running attitude", null)) != Guid.Empty)
                objects++;
            if (includeStreamlines)
                foreach (var s in scene.Streamlines)
                {
                    // Streamlines use one fixed ink over the pressure-coloured hull, and otherwise
                    // each streamline's own mean colour.
                    var ink = includePressure ? FlowConduit.StreamlineInk : s.Mean;
                    if (doc.Objects.AddPolyline(s.Line, Attributes("hull streamline", ink))
                        != Guid.Empty) objects++;
                }
            // The count covers only objects whose add returned a non-empty id.
            _bakeStatus.Text = "Added " + objects + " objects to layer QuickWake::"
                + layer.Name
                + (includeSurface ? " (surface x" + exaggeration.ToString("F1", Inv) + ")" : "")
                + ". Undo removes them in one step.";
            doc.Views.Redraw();
            return _bakeStatus.Text;
        }

        /// <summary>
        /// Nothing happens unless a sweep has produced at least one result.
        /// </summary>
        private void Export()
        {
            if (_setup == null || _lastInput == null || _results.Count == 0) return;
            var dlg = new SaveFileDialog { Title = "Export QuickWake results" };
            dlg.Filters.Add(new FileFilter("CSV", ".csv"));
            if (dlg.ShowDialog(this) != DialogResult.Ok) return;
            ExportTo(dlg.FileName);
        }

        /// <summary>The sweep as CSV (SI units, power in watts): '#' lines for the case, then one row per speed,
        /// then the propeller section's lines when it holds a design or a check.</summary>
        public void ExportTo(string path)
        {
            // Unlike Export, an empty result list does not stop writing here, so the file can hold
            // only metadata.
            if (_setup == null || _lastInput == null) return;
            var input = _lastInput;
            // Numbers use the "R" format, so they read back to the same value. Loading is shown
            // either as a target mass or as a waterline height, depending on how the case floated.
            var metadata = new List<KeyValuePair<string, string>>
            {
                new("hull", _resultHullName),
                new("model units", Doc?.ModelUnitSystem.ToString() ?? ""),
                new("loading", input.FloatToMass
                    ? "mass " + input.MassKg.ToString("R", Inv) + " kg"
                    : "waterline z " + input.WaterlineModelZ.ToString("R", Inv) + " model units"),
                new("centre of gravity", input.CentreOfGravity is { } cg
                    ? cg.X.ToString("R", Inv) + ", " + cg.Y.ToString("R", Inv) + ", " + cg.Z.ToString("R", Inv) + " model units"
                    : "assumed: LCG at the LCB, VCG at the waterline"),
                new("water", "density " + input.Water.Density.ToString("R", Inv) + " kg/m3, viscosity "
                    + input.Water.Viscosity.ToString("R", Inv) + " m2/s"),
                new("heel", input.HeelDeg.ToString("R", Inv) + " deg"),
                new("attitude", _lastFixed ? "fixed at rest" : "free"),
            };
            // Each line of the setup's own report and each sweep note becomes a separate metadata
            // entry with a repeated key.
            metadata.AddRange(_setup.Describe().Select(line => new KeyValuePair<string, string>("hull report", line)));
            metadata.AddRange(_sweepNotes.Select(note => new KeyValuePair<string, string>("note", note)));
            try
            {
                using (var w = new System.IO.StreamWriter(path))
                {
                    ResultsCsv.Write(w, metadata, _results);
                    // Propeller lines are added after the results table as '#' comment lines, in
                    // the same "key: value" shape.
                    foreach (var line in _prop.ExportLines())
                        w.WriteLine("# " + line.Key + ": " + line.Value);
                }
                _sweepStatus.Text = "Exported " + _results.Count + " speeds to " + path + ".";
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                _sweepStatus.Text = "Export failed: " + e.Message;
            }
        }
    }
}
