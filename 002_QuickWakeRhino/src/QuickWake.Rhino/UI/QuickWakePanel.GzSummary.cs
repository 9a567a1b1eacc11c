/*
 * Builds the stability summary for the panel. GzSummary turns a GZ curve at rest, plus the curve
 * at speed when a running condition is cached in _gzSpeed and _gzRunning, into a plain-text report
 * kept in _gzFullText and a set of Eto controls placed in _gzHost, and it returns only the lines
 * marked with the warning sign. RefreshGzSummary reruns it from the cached _gz, _gzSetup, _gzV and
 * _gzSolverV. The criteria choice and custom criteria travel as a "set=Name" line followed by
 * custom criteria text: StoreCriteria writes this to a user string on the hull object and
 * LoadCriteria reads it back. Licence state is queried and shown in a banner.
 */
using Eto.Drawing;
using Eto.Forms;
using QuickWake.Core;
using QuickWake.Rhino.Geometry;
using Rhino;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuickWake.Rhino.UI;

public partial class QuickWakePanel : Panel
{
    /// <summary>
    /// Writes the stability summary (the curve at rest, and at speed when a running
    /// condition is picked) into the host panel and the full text; returns the warnings.
    /// </summary>
    private string GzSummary(HullSetup setup, GzCurve c, double v, double solverV)
    {
        // A null VanishingDeg means the curve gives no vanishing angle, reported as "beyond 180
        // deg".
        string Avs(GzCurve x) => x.VanishingDeg is { } vanishing ? F(vanishing, "F0") + " deg" : "beyond 180 deg";

        string Measures(GzCurve x) =>
            $"GM {F(x.Gm0M, "F3")} m,  GZ max {F(x.GzMaxM, "F3")} m at {F(x.GzMaxHeelDeg, "F0")} deg,  vanishing stability {Avs(x)}.";

        // When Area30To40 is NaN the 30-40 band is reported as not applicable; FloodingNote marks
        // the areas cut short by flooding before 40 deg.
        string Areas(GzCurve x)
        {
            string first = $"Area under the curve: 0-30 deg {F(x.Area30, "F4")}, 0-40 deg" +
                $"{FloodingNote(x)} {F(x.Area40, "F4")}, ";
            string second = !double.IsNaN(x.Area30To40)
                ? $"30-40 deg{FloodingNote(x)} {F(x.Area30To40, "F4")} m rad."
                : "30-40 deg not applicable (floods before 30 deg).";
            return first + second;
        }

        Label Head(string text) => new Label
        {
            Text = text,
            Font = SystemFonts.Bold(8),
            TextColor = SystemColors.DisabledText,
        };

        // KG is measured from the bottom of the half box, not from z = 0: VcgZ 0.4 with Min.Z -0.6
        // gives KG 1.0 m.
        double kg = setup.Hydrostatics.VcgZ - setup.HalfBox.Min.Z;
        GzCurve? atSpeed = _gzSpeed;
        // The running condition is only used when an at-speed curve exists, so the speed sections
        // below need both to be non-null.
        RunningCondition? running = atSpeed == null ? null : _gzRunning;
        // The percentage is taken against the solver's volume: v 10.1 and solverV 10.0 give +1.00
        // %.
        var lines = new List<string>
        {
            "At rest, free sinkage and trim.",
            Measures(c),
            Areas(c),
            $"KG {F(kg, "F3")} m above the keel; displacement {F(v, "G4")} m3 from the sections " +
            $"({Signed(100d * (v - solverV) / solverV, 2)} % against the solver's).",
        };

        CriteriaSet criteria = ResolvedCriteria(setup);
        // Results are evaluated even for CriteriaSet.None, but they are only shown when a set is
        // active.
        IReadOnlyList<CriterionResult> results = StabilityCriteria.Evaluate(criteria, c, _customCriteria);
        if (criteria != CriteriaSet.None)
        {
            // "(automatic, by hull type)" marks that no explicit choice was made and
            // ResolvedCriteria picked the set.
            lines.Add(StabilityCriteria.Title(criteria) +
                (_criteriaChoice == null ? " (automatic, by hull type)" : "") +
                ", for reference, at rest: " +
                (results.Count == 0
                    ? "no criteria given"
                    : string.Join(", ", results.Select(r => $"{r.Name} {MetText(r.Met)} ({r.Value})"))) +
                ".");
        }

        if (c.FloodingDeg is { } flooding)
        {
            lines.Add($"Downflooding: the lowest opening is {F(c.DownfloodingHeightM, "F3")} m above the water at rest and reaches it at {F(flooding, "F1")} deg; the areas above stop there.");
        }

        double length = setup.HalfBox.Max.X - setup.HalfBox.Min.X;
        // Mass is counted twice when CatamaranSpacing is positive; it is written with no decimals
        // from 100 kg up and with three significant digits below that.
        double mass = setup.Hydrostatics.Mass * (setup.CatamaranSpacing > 0d ? 2d : 1d);
        string downflooding = c.FloodingDeg is { } angle
            ? $"downflooding height {F(c.DownfloodingHeightM, "F3")} m, downflooding angle {F(angle, "F1")} deg, "
            : "downflooding height and angle need the openings, ";
        lines.Add("For ISO 12217 (small craft; its thresholds are not applied here, they depend on the design category and the boat): " +
            $"hull length about {F(length, "F2")} m, mass {F(mass, mass >= 100d ? "N0" : "G3")} kg, " +
            downflooding +
            $"angle of vanishing stability {Avs(c)}, GZ max {F(c.GzMaxM, "F3")} m at {F(c.GzMaxHeelDeg, "F0")} deg.");

        if (atSpeed != null && running != null)
        {
            lines.Add($"At {running.SpeedText}: the running trim {Signed(running.TrimDeg, 2)} deg (bow up +) held, the hull sunk to its buoyant volume " +
                $"there ({F(100d * running.BuoyantFraction, "F1")} % of the weight on the buoyancy, {F(atSpeed.VolumeM3, "G4")} m3); the dynamic lift " +
                "taken through G (no roll moment). Hydrostatic: not a dynamic roll stability.");
            lines.Add(Measures(atSpeed));
            lines.Add(Areas(atSpeed));
            if (atSpeed.FloodingDeg is { } speedFlooding)
            {
                lines.Add($"Downflooding at {running.SpeedText}: the lowest opening reaches the water at {F(speedFlooding, "F1")} deg.");
            }
        }

        if (setup.CgDefaulted)
        {
            lines.Add("⚠ The CG height was assumed at the waterline. Set the real KG under Setup > Centre of gravity: it decides these curves.");
        }

        // Each unconverged point on the rest curve raises one shared warning, not one per heel.
        if (c.Points.Any(p => !p.Converged))
        {
            lines.Add("⚠ The free-trim solve did not converge at the heels drawn hollow.");
        }

        if (atSpeed != null && atSpeed.Points.Any(p => !p.Converged))
        {
            lines.Add("⚠ At speed, the hull could not hold its buoyant volume at the heels drawn hollow.");
        }

        // Warns past a 2 % gap: solverV 10.0 and v 10.25 differ by 0.25, more than 0.2, so the
        // line is added.
        if (Math.Abs(v - solverV) > 0.02 * solverV)
        {
            lines.Add("⚠ The sections' displacement differs from the solver's by more than 2 %: check the hull mesh (pieces, a deck below the sheer).");
        }

        // The full text keeps every line, warnings included; the return value below filters the
        // warnings out of the same list.
        _gzFullText = string.Join(Environment.NewLine, lines);

        (string Name, Func<GzCurve, string> Value, string? Tip)[] measures =
        {
            ("GM", x => F(x.Gm0M, "F3") + " m", "Initial metacentric height, from the slope of the curve at 0.25 deg."),
            ("GZ max", x => F(x.GzMaxM, "F3") + " m at " + F(x.GzMaxHeelDeg, "F0") + " deg", null),
            ("Vanishing", Avs, "Angle of vanishing stability: where GZ returns to zero."),
            ("Area 0-30", x => F(x.Area30, "F4") + " m rad", null),
            ("Area 0-40", x => F(x.Area40, "F4") + " m rad" + FloodingNote(x), null),
            ("Area 30-40", x => double.IsNaN(x.Area30To40) ? "n/a (floods before 30 deg)" : F(x.Area30To40, "F4") + " m rad" + FloodingNote(x), null),
            ("Flooding", x => x.FloodingDeg is { } heel ? F(heel, "F1") + " deg" : "", "The lowest downflooding opening reaches the water at this heel; the areas above stop there."),
            ("Buoyant volume", x => F(x.VolumeM3, "G4") + " m³", "The volume the hull floats on: the whole displacement at rest; at speed, the part the lift does not carry."),
        };

        // Shared by both layouts so the displacement row reads the same at rest and at speed.
        string displacementText = F(v, "G4") + " m³  (" + Signed(100d * (v - solverV) / solverV, 2) + " % vs the solver)";
        const string DisplacementTip = "The displacement integrated from the hull sections, against the solver's at rest.";

        var items = new List<StackLayoutItem>();
        // With a curve at speed the measures become a three-column table (name, at rest, at
        // speed); a row is dropped only when both values are empty, as Flooding is when neither
        // curve floods.
        if (atSpeed != null && running != null)
        {
            var rows = new List<TableRow>
            {
                new TableRow(
                    new TableCell(new Label(), false),
                    new TableCell(Head("at rest"), false),
                    new TableCell(Head("at " + running.SpeedText), true)),
            };
            foreach ((string name, Func<GzCurve, string> value, string? tip) in measures)
            {
                string restText = value(c);
                string speedText = value(atSpeed);
                if (restText.Length == 0 && speedText.Length == 0)
                {
                    continue;
                }

                var nameLabel = new Label { Text = name, TextColor = SystemColors.DisabledText, ToolTip = tip };
                rows.Add(new TableRow(
                    new TableCell(nameLabel, false),
                    new TableCell(new Label { Text = restText, ToolTip = tip }, false),
                    new TableCell(new Label { Text = speedText, ToolTip = tip }, true)));
            }

            // The at-speed trim, KG and displacement follow in a separate key-value table below
            // the measures.
            items.Add(new TableLayout(rows) { Spacing = new Size(10, 1) });
            items.Add(new TableLayout(
                KeyValue("At speed",
                    $"trim {Signed(running.TrimDeg, 2)} deg held, buoyancy {F(100d * running.BuoyantFraction, "F1")} % of the weight",
                    "The running trim held and the hull sunk to the buoyant volume it has at this speed; the dynamic lift carries the rest and is taken to act through G. GZ is the buoyancy's lever about G scaled to the whole weight. Hydrostatic only: no roll moment from the flow, so this is not a dynamic roll stability. The criteria below check the curve at rest."),
                KeyValue("KG", F(kg, "F3") + " m above the keel", null),
                KeyValue("Displacement", displacementText, DisplacementTip))
            {
                Spacing = new Size(10, 1),
            });
        }
        else
        {
            // At rest only, the buoyant volume row is left out and any measure whose text is empty
            // is skipped.
            List<TableRow> rows = measures
                .Where(m => m.Name != "Buoyant volume")
                .Select(m => (m.Name, Text: m.Value(c), m.Tip))
                .Where(m => m.Text.Length > 0)
                .Select(m => KeyValue(m.Name, m.Text, m.Tip))
                .ToList();
            rows.Add(KeyValue("KG", F(kg, "F3") + " m above the keel", null));
            rows.Add(KeyValue("Displacement", displacementText, DisplacementTip));
            items.Add(new TableLayout(rows) { Spacing = new Size(10, 1) });
            // The hint appears only while _gzNoSpeed is null.
            if (_gzNoSpeed == null)
            {
                items.Add(Small("Select a solved speed in the table to add its curve at speed."));
            }
        }

        if (criteria != CriteriaSet.None)
        {
            // The ISO 12217 pointer is added to the note only for the IMO general set.
            string note = StabilityCriteria.Note(criteria) +
                (criteria == CriteriaSet.ImoGeneral ? " Small craft follow ISO 12217 instead; its quantities are in the CSV export." : "");
            var criteriaRows = new List<TableRow>();
            foreach (CriterionResult result in results)
            {
                var verdict = new Label { Text = MetText(result.Met) + "   (" + result.Value + ")" };
                // Only an explicit false gets the warning colour; a null result ("not checked")
                // keeps the default.
                if (result.Met == false)
                {
                    verdict.TextColor = WarningInk;
                }

                criteriaRows.Add(KeyValue(result.Name, verdict, note));
            }

            // The hull-type basis is named only when the set was chosen automatically.
            string basis = _criteriaChoice != null
                ? ""
                : IsCatamaranSetup(setup)
                    ? ", for a catamaran"
                    : setup.Hydrostatics.PlaningForm ? ", for a planing hull" : ", for a displacement hull";
            items.Add(new Label
            {
                Text = StabilityCriteria.Title(criteria) + basis + ", at rest (reference only)",
                Font = SystemFonts.Bold(8),
                ToolTip = note,
                Wrap = WrapMode.Word,
            });
            // An active set with no results shows a pointer to the custom criteria editor instead
            // of an empty table.
            items.Add(results.Count == 0
                ? (Control)Small("No custom criteria yet: Edit custom criteria...")
                : new TableLayout(criteriaRows) { Spacing = new Size(10, 1) });
        }

        var stack = new StackLayout { Spacing = 6, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // A fresh stack replaces the host's previous content on every call, so earlier controls
        // are not reused.
        _gzHost.Content = stack;
        foreach (StackLayoutItem item in items)
        {
            stack.Items.Add(item);
        }

        // Returns an empty string when no line starts with the warning sign.
        return string.Join(Environment.NewLine, lines.Where(l => l.StartsWith("⚠")));
    }

    private static bool IsCatamaranSetup(HullSetup setup) => setup.CatamaranSpacing > 0d;

    /// <summary>
    /// FloodingDeg is nullable, so with no flooding the comparison is false and no note is added;
    /// 35 deg adds it, 45 deg does not.
    /// </summary>
    private static string FloodingNote(GzCurve x) => x.FloodingDeg < 40 ? " (to flooding)" : "";

    private static string MetText(bool? met) => met switch
    {
        true => "met",
        false => "not met",
        null => "not checked",
    };

    /// <summary>
    /// An explicit choice wins; otherwise the default depends on the planing form and whether the
    /// setup is a catamaran.
    /// </summary>
    private CriteriaSet ResolvedCriteria(HullSetup setup) =>
        _criteriaChoice ?? StabilityCriteria.DefaultFor(setup.Hydrostatics.PlaningForm, IsCatamaranSetup(setup));

    private void RefreshGzSummary()
    {
        // Nothing is drawn until a curve and its setup are cached.
        const string Stale = "⚠ Inputs changed since this curve: run the sweep again, then compute it again.";
        if (_gz == null || _gzSetup == null)
        {
            return;
        }

        // The stale warning is read off the current text before the rebuild and put back on both
        // the summary and the full text, so a refresh (for example after a criteria change) does
        // not clear it.
        bool stale = _gzSummary.Text.StartsWith(Stale);
        _gzSummary.Text = GzSummary(_gzSetup, _gz, _gzV, _gzSolverV);
        if (stale)
        {
            _gzSummary.Text = Stale + Environment.NewLine + _gzSummary.Text;
            _gzFullText = Stale + Environment.NewLine + _gzFullText;
        }
    }

    private void LoadCriteria(string text)
    {
        // Null text is treated as empty and carriage returns are stripped, so both line-ending
        // styles split the same way.
        string[] lines = (text ?? "").Replace("\r", "").Split('\n');
        string head = lines[0].Trim();
        // A first line that is not "set=" followed by a CriteriaSet name leaves the choice
        // automatic (null).
        _criteriaChoice = head.StartsWith("set=") && Enum.TryParse(head.Substring(4), out CriteriaSet set)
            ? set
            : null;
        // Parse errors from the stored text are dropped; only the parsed criteria are kept.
        _customCriteria = StabilityCriteria.ParseCustom(string.Join("\n", lines.Skip(1))).Item1;
        // _quiet is raised while the selector index is set from code. Index 0 stands for automatic
        // and any other index is 1 plus the set's position in CriteriaChoices.
        _quiet = true;
        _criteria.SelectedIndex = _criteriaChoice is { } choice ? 1 + Array.IndexOf(CriteriaChoices, choice) : 0;
        _quiet = false;
        _criteriaEdit.Visible = _criteriaChoice == CriteriaSet.Custom;
    }

    private void StoreCriteria()
    {
        RhinoDoc? doc = Doc;
        // With no document, an empty hull id or no object found, nothing is stored.
        RhinoObject? hull = doc == null || _hullId == Guid.Empty ? null : doc.Objects.FindId(_hullId);
        if (hull == null)
        {
            return;
        }

        // The attributes are edited on a copy and committed through ModifyAttributes.
        ObjectAttributes attributes = hull.Attributes.Duplicate();
        // Passes null when there is no explicit choice and no custom criteria; otherwise an
        // automatic choice is written as "set=auto", which LoadCriteria reads back as automatic.
        attributes.SetUserString(CriteriaKey,
            _criteriaChoice != null || _customCriteria.Count != 0
                ? "set=" + (_criteriaChoice?.ToString() ?? "auto") + "\n" + StabilityCriteria.FormatCustom(_customCriteria)
                : null);
        doc!.Objects.ModifyAttributes(hull, attributes, true);
    }

    public IReadOnlyList<string> SetCriteria(CriteriaSet? set, string? customText = null)
    {
        // Custom text is parsed first and any errors are returned before any state changes;
        // without custom text the existing custom list is kept.
        if (customText != null)
        {
            (List<CustomCriterion> custom, List<string> errors) = StabilityCriteria.ParseCustom(customText);
            if (errors.Count > 0)
            {
                return errors;
            }

            _customCriteria = custom;
        }

        // Then the same selector update as LoadCriteria, followed by storing on the hull and
        // redrawing the summary.
        _criteriaChoice = set;
        _quiet = true;
        _criteria.SelectedIndex = set is { } choice ? 1 + Array.IndexOf(CriteriaChoices, choice) : 0;
        _quiet = false;
        _criteriaEdit.Visible = set == CriteriaSet.Custom;
        StoreCriteria();
        RefreshGzSummary();
        // An empty list tells the caller the criteria were accepted.
        return Array.Empty<string>();
    }

    private void OnLicenceChanged()
    {
        // AsyncInvoke queues the update on the UI thread; UpdateLicence's return value is not used
        // here.
        Application.Instance.AsyncInvoke(() => UpdateLicence());
    }

    private bool UpdateLicence()
    {
        Entitlement entitlement;
        try
        {
            entitlement = Licensing.Query();
        }
        catch (Exception e) when (e is QuickWakeException or DllNotFoundException)
        {
            _licenceBanner.Visible = false;
            return true;
        }

        _licenceLink.ToolTip = entitlement.Describe();
        // A missing key gets its own message; any other state shows the entitlement's description.
        _licenceBanner.Text = entitlement.State == LicenseState.None
            ? "⚠ No licence key: enter one to run sweeps."
            : "⚠ " + entitlement.Describe();
        // The banner shows only when the entitlement is not valid, and that validity is also the
        // return value.
        _licenceBanner.Visible = !entitlement.IsValid;
        return entitlement.IsValid;
    }
}
