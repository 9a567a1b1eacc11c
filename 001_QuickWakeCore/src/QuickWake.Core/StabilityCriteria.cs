/*
 * Checks a righting-arm curve against a chosen set of limits and returns one table row per limit,
 * each with its shown value and a met, failed or unknown verdict. It also reads and writes the
 * user's own limits as plain text. Evaluate picks the rows for the set, and each check passes
 * through its local Ch, which turns a NaN value into an unknown verdict. Area integrates the curve
 * by trapezoids between its points, and GzBeyond takes the largest stored GZ at or past an angle.
 * FormatCustom writes each criterion with the same word and number order that ParseCustom reads
 * back.
 */
using System.Globalization;

namespace QuickWake.Core;

/// <summary>One line of the criteria table as checked.</summary>
public sealed record CriterionResult(string Name, string Value, bool? Met);

/// <summary>A one-line criterion entered as plain text.</summary>
public sealed record CustomCriterion(CriterionKind Kind, double Min, double A = 0, double B = 0);

/// <summary>
/// Stability criteria as checked. Criteria that need the wind area are not here, since the
/// hull alone cannot say what the windage is.
/// </summary>
public static class StabilityCriteria
{
    /// <summary>
    /// The invariant culture keeps a dot as the decimal mark in both printing and parsing, whatever
    /// the machine's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// NaN and infinities print as "n/a" rather than as the culture's symbols.
    /// </summary>
    static string F(double v, string fmt) => double.IsFinite(v) ? v.ToString(fmt, Inv) : "n/a";

    public static string Title(CriteriaSet s) => s switch
    {
        CriteriaSet.ImoGeneral => "IMO IS Code 2008, general criteria",
        CriteriaSet.HscMonohull => "IMO HSC Code 2000, monohull (annex 8)",
        CriteriaSet.HscMultihull => "IMO HSC Code 2000, multihull (annex 7)",
        CriteriaSet.Custom => "Custom criteria",
        _ => "No criteria"
    };

    public static string Note(CriteriaSet s) => s switch
    {
        CriteriaSet.ImoGeneral =>
            "IS Code 2008 Part A 2.2, for ships of 24 m and over. The weather criterion (2.3) "
            + "needs the windage area and is not checked. A reference, not an approval.",
        CriteriaSet.HscMonohull =>
            "HSC Code 2000 annex 8, 1.2 to 1.6. The weather criterion (1.1) needs the windage "
            + "area and the worst intended wind and is not checked. A reference, not an approval.",
        CriteriaSet.HscMultihull =>
            "HSC Code 2000 annex 7, 1.1 and 1.2. The heeling from wind, passenger crowding and "
            + "high-speed turning (1.3 to 1.5) needs the windage area, the passengers and the "
            + "turn, and is not checked. A reference, not an approval.",
        CriteriaSet.Custom =>
            "Your own limits, for example from ISO 12217 for your design category, or from class "
            + "rules. Areas stop at the flooding angle. A reference, not an approval.",
        _ => ""
    };

    /// <summary>The set that fits the hull unless you say otherwise.</summary>
    public static CriteriaSet DefaultFor(bool planing, bool catamaran)
        => !catamaran ? (planing ? CriteriaSet.HscMonohull : CriteriaSet.ImoGeneral)
                     : CriteriaSet.HscMultihull;

    /// <summary>Area under the righted curve between two angles, m rad, to the last point.</summary>
    public static double Area(GzCurve c, double from, double to)
    {
        var pts = c.Points;
        // An empty, reversed or out-of-range span gives NaN, which Evaluate shows as unknown. A
        // zero-width span gives 0. The upper end allows 1e-9 of rounding past the last point, but
        // the lower end allows none.
        if (pts.Count < 2 || !(to > from) || from < pts[0].HeelDeg || to > pts[^1].HeelDeg + 1e-9)
            return to == from ? 0 : double.NaN;
        double rad = Math.PI / 180, a = 0;
        for (var i = 1; i < pts.Count; i++)
        {
            // Each segment is clipped to the span, and segments wholly outside it are skipped.
            double lo = Math.Max(pts[i - 1].HeelDeg, from), hi = Math.Min(pts[i].HeelDeg, to);
            if (hi <= lo) continue;
            a += 0.5 * (c.GzAt(lo) + At(c, hi)) * (hi - lo) * rad;
        }
        return a;
    }

    /// <summary>
    /// At or past the last point, the stored GZ is used, so an upper end within the 1e-9 allowance
    /// never asks GzAt to read beyond the curve. The lower end is always below hi, so GzAt alone
    /// serves there.
    /// </summary>
    static double At(GzCurve c, double heel) => heel >= c.Points[^1].HeelDeg ? c.Points[^1].GzM : c.GzAt(heel);

    /// <summary>
    /// Only stored points are compared, with no interpolation. With no point at or past the angle
    /// the result is NaN, and the row becomes unknown.
    /// </summary>
    static double GzBeyond(GzCurve c, double from)
        => c.Points.Where(q => q.HeelDeg >= from).Select(q => q.GzM).DefaultIfEmpty(double.NaN).Max();

    /// <summary>Checks the chosen set against a righted curve, and returns the table.</summary>
    public static IReadOnlyList<CriterionResult> Evaluate(CriteriaSet set, GzCurve c,
        IReadOnlyList<CustomCriterion>? custom = null)
    {
        string Ar(double j) => F(j, "F4") + " m rad";
        var r = new List<CriterionResult>();
        // The 1e-12 slack counts a value that equals its limit, apart from rounding, as met.
        void Ch(string t, double v, string sh, double min)
            => r.Add(new CriterionResult(t, sh, double.IsNaN(v) ? null : v >= min - 1e-12));

        // A curve with no flooding angle uses +infinity here, so Math.Min never stops at it and
        // tests like flood < 30 are false.
        double flood = c.FloodingDeg ?? double.PositiveInfinity, maxAt = c.GzMaxHeelDeg;
        switch (set)
        {
            case CriteriaSet.ImoGeneral:
                Ch("Area 0-30 ≥ 0.055 m rad", c.Area30, Ar(c.Area30), .055);
                Ch("Area 0-40 (or to flooding) ≥ 0.090", c.Area40, Ar(c.Area40), .09);
                Ch("Area 30-40 ≥ 0.030", c.Area30To40,
                    double.IsNaN(c.Area30To40) ? "floods first" : Ar(c.Area30To40), .03);
                Ch("GZ ≥ 0.20 m at 30 deg or more", GzBeyond(c, 30), F(GzBeyond(c, 30), "F3") + " m", .2);
                Ch("GZ max at 25 deg or more", maxAt, F(maxAt, "F0") + " deg", 25);
                Ch("GM ≥ 0.15 m", c.Gm0M, F(c.Gm0M, "F3") + " m", .15);
                break;
            case CriteriaSet.HscMonohull:
                // For example, a GZ maximum at 20 deg gives a span of 0-20 and a required area of
                // 0.055 + 0.001 * 10 = 0.065 m rad. A maximum at 10 deg gives 0-15 and 0.07, and a
                // maximum at 35 deg gives 0-30 and 0.055.
                double xm = Math.Clamp(maxAt, 15, 30);
                double minA = maxAt <= 15 ? .07 : maxAt >= 30 ? .055 : .055 + .001 * (30 - maxAt);
                double ar = Area(c, 0, xm);
                Ch($"Area 0-{F(xm, "F0")} ≥ {F(minA, "G4")} m rad", ar, Ar(ar), minA);
                // Flooding below 30 deg leaves no 30-40 span, so the value is NaN and unknown.
                // Otherwise the span ends at 40 deg or at flooding, whichever comes first.
                double ar2 = flood < 30 ? double.NaN : Area(c, 30, Math.Min(40, flood));
                Ch("Area 30-40 (or to flooding) ≥ 0.030", ar2,
                    double.IsNaN(ar2) ? "floods first" : Ar(ar2), .03);
                Ch("GZ ≥ 0.20 m at 30 deg or more", GzBeyond(c, 30), F(GzBeyond(c, 30), "F3") + " m", .2);
                Ch("GZ max at 15 deg or more", maxAt, F(maxAt, "F0") + " deg", 15);
                Ch("GM ≥ 0.15 m", c.Gm0M, F(c.Gm0M, "F3") + " m", .15);
                break;
            case CriteriaSet.HscMultihull:
                // For example, with no flooding angle and a GZ maximum at 22 deg, the area runs to
                // 22 deg and must reach 1.65 / 22 = 0.075 m rad. Flooding at 25 deg with the
                // maximum at 40 deg gives 25 deg and 0.066.
                double xc = Math.Min(Math.Min(flood, maxAt), 30);
                // At zero or below, the 1.65 / xc limit cannot be formed, so the row is failed
                // outright rather than left unknown.
                if (xc > 0)
                {
                    double minC = 1.65 / xc;
                    double ac = Area(c, 0, xc);
                    Ch($"Area 0-{F(xc, "F0")} ≥ {F(minC, "G4")} m rad", ac, Ar(ac), minC);
                }
                else r.Add(new CriterionResult("Area to the least of flooding, GZ max, 30 deg", "floods at rest", false));
                Ch("GZ max at 10 deg or more", maxAt, F(maxAt, "F0") + " deg", 10);
                break;
            case CriteriaSet.Custom:
                // A null list gives an empty table.
                foreach (var z in custom ?? Array.Empty<CustomCriterion>())
                {
                    switch (z.Kind)
                    {
                        case CriterionKind.Area:
                            // The area stops at flooding. If flooding comes at or before A, the
                            // value is NaN (unknown), and " (to flooding)" is added to the name
                            // whenever flooding cuts short the upper end B.
                            double hi = Math.Min(z.B, flood);
                            double val = hi <= z.A ? double.NaN : Area(c, z.A, hi);
                            Ch($"Area {F(z.A, "G4")}-{F(z.B, "G4")}{(flood < z.B ? " (to flooding)" : "")} " +
                                $"≥ {F(z.Min, "G4")} m rad", val, hi <= z.A ? "floods first" : Ar(val), z.Min);
                            break;
                        case CriterionKind.GzBeyond:
                            double g = GzBeyond(c, z.A);
                            Ch($"GZ ≥ {F(z.Min, "G4")} m at {F(z.A, "G4")} deg or more",
                                g, F(g, "F3") + " m", z.Min);
                            break;
                        case CriterionKind.MaxAngle:
                            Ch("GZ max at " + F(z.Min, "G4") + " deg or more", maxAt,
                                F(maxAt, "F0") + " deg", z.Min);
                            break;
                        case CriterionKind.GzMax:
                            Ch("GZ max ≥ " + F(z.Min, "G4") + " m", c.GzMaxM, F(c.GzMaxM, "F3") + " m", z.Min);
                            break;
                        case CriterionKind.Gm:
                            Ch("GM ≥ " + F(z.Min, "G4") + " m", c.Gm0M, F(c.Gm0M, "F3") + " m", z.Min);
                            break;
                        case CriterionKind.Vanishing:
                            // A curve without a vanishing angle counts as infinite, so any minimum
                            // is met and shown as "beyond the curve". This row is never unknown.
                            double van = c.VanishingDeg ?? double.PositiveInfinity;
                            r.Add(new CriterionResult("Vanishing angle ≥ " + F(z.Min, "G4") + " deg",
                                c.VanishingDeg is { } v ? F(v, "F0") + " deg" : "beyond the curve", van >= z.Min));
                            break;
                    }
                }
                break;
        }
        return r;
    }

    /// <summary>The syntax of the plain text these are entered as, for the Help screen.</summary>
    public const string CustomSyntax =
        "area A B MIN      area from A to B deg at least MIN m rad (stops at flooding)\n" +
        "gz A MIN          GZ at least MIN m at a heel of A deg or more\n" +
        "maxangle MIN      the maximum GZ at MIN deg or more\n" +
        "gzmax MIN         the maximum GZ at least MIN m\n" +
        "gm MIN            GM at least MIN m\n" +
        "vanishing MIN     the angle of vanishing stability at MIN deg or more";

    /// <summary>
    /// Reads the plain text limits, one per line, '#' for a comment. Words and numbers are
    /// split by blanks or semicolons, and a comma in a number is read as a decimal point.
    /// </summary>
    public static (List<CustomCriterion> Ok, List<string> Bad) ParseCustom(string text)
    {
        var ok = new List<CustomCriterion>();
        var bad = new List<string>();
        // Removing carriage returns lets both line-ending styles split on '\n'. Null text is read
        // as empty.
        var lines = (text ?? "").Replace("\r", "").Split('\n');
        for (var ln = 0; ln < lines.Length; ln++)
        {
            var line = lines[ln];
            int hash = line.IndexOf('#');
            // Everything after '#' is dropped, so a blank or comment-only line has no columns and
            // is skipped.
            if (hash >= 0) line = line[..hash];
            var cols = line.Split(new[] { ' ', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (cols.Length == 0) continue;
            var nums = new List<double>();
            bool junk = false;
            foreach (var cell in cols.Skip(1))
            {
                // Every cell after the word must be a finite number, and NumberStyles.Float also
                // takes exponents. The comma swap reads "0,055" as 0.055, but a cell with both
                // marks, such as "1,000.5", becomes "1.000.5" and is rejected.
                if (double.TryParse(cell.Replace(',', '.'), NumberStyles.Float, Inv, out var d)
                    && double.IsFinite(d)) nums.Add(d);
                else junk = true;
            }
            // The word of each line decides the criterion and how many numbers it takes.
            var word = cols[0].ToLowerInvariant();
            // The word is lowercased first, so "AREA" is accepted. The value -1 marks an unknown
            // word.
            int want = word switch { "area" => 3, "gz" => 2, "maxangle" or "gzmax" or "gm" or "vanishing" => 1, _ => -1 };
            if (want < 0) { bad.Add($"line {ln + 1}: unknown criterion '{cols[0]}'"); continue; }
            // Errors carry the 1-based line, and the line is skipped. A stray non-number fails
            // even when the count is right.
            if (junk || nums.Count != want) { bad.Add($"line {ln + 1}: '{word}' takes {want} number{(want == 1 ? "" : "s")}"); continue; }
            // For example, "area 30 40 0.03" passes and "area 40 30 0.03" is rejected. All numbers
            // are finite by now, so no NaN reaches this test.
            if (word == "area" && !(nums[1] > nums[0] && nums[0] >= 0))
            { bad.Add($"line {ln + 1}: the area needs 0 <= A < B"); continue; }
            // The minimum is the last number on the line. For an area it is stored after A and B
            // have been taken as the first two numbers. The default arm can only be "vanishing",
            // since unknown words were turned away above.
            ok.Add(word switch
            {
                "area" => new CustomCriterion(CriterionKind.Area, nums[2], nums[0], nums[1]),
                "gz" => new CustomCriterion(CriterionKind.GzBeyond, nums[1], nums[0]),
                "maxangle" => new CustomCriterion(CriterionKind.MaxAngle, nums[0]),
                "gzmax" => new CustomCriterion(CriterionKind.GzMax, nums[0]),
                "gm" => new CustomCriterion(CriterionKind.Gm, nums[0]),
                _ => new CustomCriterion(CriterionKind.Vanishing, nums[0])
            });
        }
        // Good lines are returned even when other lines are bad, so the caller can keep them and
        // still show the errors.
        return (ok, bad);
    }

    /// <summary>
    /// Writes one line per criterion, with its numbers in the order ParseCustom expects them.
    /// </summary>
    public static string FormatCustom(IEnumerable<CustomCriterion> list) => string.Join("\n", list.Select(k => k.Kind switch
    {
        CriterionKind.Area => $"area {G(k.A)} {G(k.B)} {G(k.Min)}",
        CriterionKind.GzBeyond => "gz " + G(k.A) + " " + G(k.Min),
        CriterionKind.MaxAngle => "maxangle " + G(k.Min),
        CriterionKind.GzMax => "gzmax " + G(k.Min),
        CriterionKind.Gm => "gm " + G(k.Min),
        _ => "vanishing " + G(k.Min)
    }));

    /// <summary>
    /// Six significant digits with a dot parse back through ParseCustom, but any further digits are
    /// lost.
    /// </summary>
    static string G(double v) => v.ToString("G6", Inv);
}
