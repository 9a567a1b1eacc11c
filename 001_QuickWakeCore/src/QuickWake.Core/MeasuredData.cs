using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QuickWake.Core
{
    /// <summary>
    /// One measured point of a series: a speed, whatever was measured there, and a note. The
    /// measured resistance is accepted in the units the tank test reports it in (lbf, kgf, gf, N...)
    /// and is held here in newtons — keep it in their native unit and the predicted-versus-measured
    /// percentages are wrong by the conversion factor, which is the silent error this module is
    /// here to prevent.
    /// </summary>
    public sealed record MeasuredPoint(
        double SpeedMps,
        double? ResistanceN,
        double? TrimDeg,
        double? HeaveMm,
        double? Wn);

    /// <summary>
    /// Imports measured resistance / attitude / heave / wave data and compares it against the
    /// prediction, per speed, honestly: it matches by speed (never by position in the file, the
    /// classic silent failure of a wake analysis), reports the average and mean absolute deviations,
    /// and flags every row it had to leave out rather than inventing a value. A speed with no
    /// measurement is left blank — never interpolated.
    /// </summary>
    public static class MeasuredData
    {
        /// <summary>The .wkm format, in one line, for the file dialogs and the help bubbles.</summary>
        public const string ColumnsText =
            "V, R_T, trim (deg, bow up +), heave (mm, up +), w_n";

        /// <summary>
        /// Invariant culture, so parsing and writing use '.' as the decimal point on any machine
        /// locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Parses "V, R_T" rows. Columns may be separated by commas, semicolons, tabs or
        /// whitespace; where the columns are separated by semicolons or tabs a decimal comma is
        /// read as a point, otherwise a comma is a separator.
        /// Header rows, blank rows and rows that are not a number in the first column are skipped
        /// silently; a row with a speed but no resistance is reported.
        /// </summary>
        /// <param name="problems">Each unreadable line, numbered, for the dialog to show.</param>
        public static List<MeasuredPoint> Parse(
            string text, SpeedUnit speedUnit, double resistanceToN, List<string> problems)
        {
            var points = new List<MeasuredPoint>();
            // CRLF and bare CR are both normalised to LF before splitting.
            string[] lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int li = 0; li < lines.Length; li++)
            {
                string line = lines[li].Trim();
                // The '#' lines include the .wkm header, so Deserialise can pass the whole file
                // through here.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] cols;
                // Because commas become points only here, "2,5;120,3" reads as 2.5 and 120.3. In a
                // comma-only line, "2,5, 120" reads as three columns.
                if (line.Contains(';') || line.Contains('\t'))
                    cols = line.Split(new[] { ';', '\t' }).Select(s => s.Trim().Replace(',', '.')).ToArray();
                else if (line.Contains(','))
                    cols = line.Split(',').Select(s => s.Trim()).ToArray();
                else
                    cols = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                // A header row with trailing separators ("V, R_T,") leaves blank entries behind.
                int keep = cols.Length;
                while (keep > 1 && cols[keep - 1].Trim().Length == 0) keep--;
                if (keep < cols.Length) cols = cols.Take(keep).ToArray();

                // Text lines are silent only while no point has been read and the caller's
                // problems list is still empty. An empty list passed in is needed for a header to
                // go unreported.
                if (!TryNum(cols[0], out double v))
                {
                    // A header row and the units row are the only text a QuickWake file carries;
                    // anything else that refuses to be a number is reported rather than dropped.
                    if (points.Count != 0 || problems.Count != 0)
                        problems.Add($"line {li + 1}: the speed '{cols[0]}' is not a number");
                    continue;
                }
                // Zero and negative speeds are rejected; TryNum has already excluded NaN and
                // infinities.
                if (!(v > 0))
                {
                    problems.Add($"line {li + 1}: the speed must be above zero");
                    continue;
                }
                // This is counted after the trailing blanks are removed, so "V, R_T, , ," does not
                // fail here.
                if (cols.Length > 5)
                {
                    problems.Add($"line {li + 1}: more than 5 columns ({ColumnsText})");
                    continue;
                }

                // Columns 1 to 4 map in order to resistance, trim, heave and w_n.
                var values = new double?[4];
                bool bad = false;
                for (int k = 1; k < cols.Length; k++)
                {
                    string c = cols[k];
                    if (c.Length == 0 || c == "-") continue;          // blank or "-" = not measured
                    if (!TryNum(c, out double x))
                    {
                        problems.Add($"line {li + 1}: '{c}' is not a number");
                        bad = true;
                        // A single bad cell drops the whole row; no partial point is kept.
                        break;
                    }
                    values[k - 1] = x;
                }
                if (bad) continue;
                if (values.All(x => x == null))
                {
                    problems.Add($"line {li + 1}: only a speed, nothing measured");
                    continue;
                }
                // Only speed and resistance are converted. Trim, heave and w_n are stored as
                // written.
                points.Add(new MeasuredPoint(
                    Speeds.ToMetresPerSecond(v, speedUnit),
                    values[0] is double r ? r * resistanceToN : null,
                    values[1], values[2], values[3]));
            }
            // OrderBy is stable, so duplicate speeds keep their file order.
            return points.OrderBy(p => p.SpeedMps).ToList();
        }

        /// <summary>
        /// A .wkm — the measured speed set saved beside the hull, so a tank test is entered once
        /// per hull rather than re-typed for every comparison. Plain readable rows, resistance in
        /// newtons whatever unit it was entered in, so the file means the same thing to anyone.
        /// </summary>
        public static string Serialise(string name, IEnumerable<MeasuredPoint> points)
        {
            // The "R" format round-trips every double exactly, and a null writes an empty cell
            // that Parse reads as not measured.
            string D(double? x) => x is double d ? d.ToString("R", Inv) : "";
            var sb = new StringBuilder();
            sb.Append("# QuickWake measured v1\n");
            // Line breaks in the name are replaced, so it cannot spill into a data row.
            sb.Append("# name: ").Append((name ?? "").Replace('\n', ' ').Replace('\r', ' ')).Append('\n');
            foreach (var p in points)
            {
                sb.Append(D(p.SpeedMps)).Append(',').Append(D(p.ResistanceN)).Append(',')
                    .Append(D(p.TrimDeg)).Append(',').Append(D(p.HeaveMm)).Append(',').Append(D(p.Wn))
                    .Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Reads a .wkm back; any other text reads as an empty set.</summary>
        public static (string name, List<MeasuredPoint> points) Deserialise(string text)
        {
            // The file holds SI values, so it is read back in m/s with a resistance factor of 1.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("# QuickWake measured v1"))
                return ("", new List<MeasuredPoint>());
            string name = "";
            foreach (string raw in text.Split('\n'))
            {
                // 8 is the length of the prefix. If the line appears twice, the last one wins.
                // Trim removes a leftover '\r'.
                if (raw.StartsWith("# name: ")) name = raw.Substring(8).Trim();
            }
            // Problems in a stored file are discarded, not shown.
            var pts = Parse(text, SpeedUnit.MetresPerSecond, 1.0, new List<string>());
            return (name, pts);
        }

        /// <summary>
        /// The prediction at an arbitrary speed, by linear interpolation between the computed points,
        /// so a prediction is reported AT the measured speed rather than at the nearest grid point.
        /// Null where the speed is outside the computed range or the bracketing values are not finite.
        /// </summary>
        public static double? Interpolate(IReadOnlyList<(double x, double y)> predicted, double x)
        {
            // Expects x in ascending order. The match tolerance is absolute below 1 and relative
            // above: 5e-9 at x = 5.
            for (int i = 0; i < predicted.Count; i++)
            {
                var (xi, yi) = predicted[i];
                if (Math.Abs(xi - x) <= 1e-9 * Math.Max(1.0, Math.Abs(x))) return double.IsFinite(yi) ? yi : null;
                // The bounds are strict, so exact hits are caught only by the tolerance test
                // above.
                if (i > 0 && predicted[i - 1].x < x && x < xi)
                {
                    var (x0, y0) = predicted[i - 1];
                    if (!double.IsFinite(y0) || !double.IsFinite(yi)) return null;
                    return y0 + (yi - y0) * (x - x0) / (xi - x0);
                }
            }
            // Also reached for an unsorted curve, where no bracket is found.
            return null;
        }

        /// <summary>
        /// Predicted-versus-measured over a set of matched speeds, as a fraction (0.05 = 5%) when
        /// relative, signed positive where the prediction is the larger; the third value is the mean
        /// absolute deviation. Pairs are compared only where both are present and, when relative, the
        /// measured value is not zero (a relative error against zero is not defined); no usable pair
        /// gives no statistics rather than a misleading one.
        /// </summary>
        public static (int count, double average, double meanAbs) Compare(
            IReadOnlyList<(double x, double y)> predicted,
            IEnumerable<(double x, double y)> measured,
            bool relative)
        {
            // Interpolate scans in ascending x, so the prediction curve is sorted first.
            var curve = predicted.OrderBy(p => p.x).ToList();
            var errs = new List<double>();
            foreach (var (x, m) in measured)
            {
                if (!double.IsFinite(m)) continue;
                if (relative && m == 0) continue;
                var pv = Interpolate(curve, x);
                // Dividing by |m| keeps the sign of p − m. For p = 105 and m = 100 the error is
                // 0.05; for p = −95 and m = −100 it is also 0.05.
                if (pv is double p) errs.Add(relative ? (p - m) / Math.Abs(m) : p - m);
            }
            if (errs.Count == 0) return (0, double.NaN, double.NaN);
            double avg = errs.Average();
            double meanAbs = errs.Average(Math.Abs);
            return (errs.Count, avg, meanAbs);
        }

        /// <summary>A finite number in invariant notation.</summary>
        internal static bool TryNum(string s, out double v)
        {
            // NumberStyles.Float accepts surrounding spaces, a sign and an exponent, but no
            // thousands separators. IsFinite rejects "NaN" and "Infinity".
            return double.TryParse(s, NumberStyles.Float, Inv, out v) && double.IsFinite(v);
        }
    }
}
