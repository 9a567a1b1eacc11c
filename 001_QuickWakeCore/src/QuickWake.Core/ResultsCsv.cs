/*
 * Writes speed results as CSV text: each metadata pair becomes a '#' line, then the Columns
 * header, then one row per point, sorted by speed.
 */
using System.Globalization;

namespace QuickWake.Core;

/// <summary>Speed results as CSV: '#' metadata lines, a header, then one row per speed in ascending order.</summary>
public static class ResultsCsv
{
    /// <summary>
    /// Write emits values in exactly this order, so a new column needs its value added at the same
    /// position there.
    /// </summary>
    public static readonly string[] Columns =
    [
        // speed and Froude numbers
        "speed_m_s", "speed_kn", "fn_length", "fn_volume",
        // resistance components
        "r_total_n", "r_friction_n", "r_wave_n", "r_viscous_pressure_n", "r_sectional_pressure_n",
        "r_spray_n", "r_residuary_excess_n", "r_nss_envelope_n", "r_air_n", "r_other_n",
        "pe_w", "trim_deg", "heave_m",
        "planing_weight",
        "heave_balance", "heave_resid_n", "heave_resid_frac", "heave_inner_iters",
        "trim_at_window_edge", "retried", // solver flags
        "weight_n", "buoyancy_n", "dynamic_lift_n", "dynamic_lift_ahead_of_cg_m", // the support split
    ];

    public static void Write(TextWriter w, IEnumerable<KeyValuePair<string, string>> metadata, IEnumerable<SpeedPoint> points)
    {
        var inv = CultureInfo.InvariantCulture;
        foreach (var kv in metadata) w.WriteLine($"# {kv.Key}: {kv.Value}");
        w.WriteLine(string.Join(',', Columns));
        // OrderBy is stable, so points with equal speed keep their input order.
        foreach (var p in points.OrderBy(p => p.Speed))
        {
            var r = p.Resistance;
            // Invariant culture keeps the decimal point a dot, so commas only ever separate
            // fields, and "R" writes doubles that parse back to the same value.
            string D(double v) => v.ToString("R", inv);
            // pe_w is total resistance times speed, so 1000 N at 5 m/s gives 5000 W; the two flags
            // are written as 1 or 0.
            w.WriteLine(string.Join(',', new[]
            {
                D(p.Speed), D(Speeds.FromMetresPerSecond(p.Speed, SpeedUnit.Knots)), D(p.FnLength), D(p.FnVolume),
                D(r.Total), D(r.Friction), D(r.Wave), D(r.ViscousPressure), D(r.SectionalPressure), D(r.Spray),
                D(r.ResiduaryExcess), D(r.NssEnvelope), D(r.Air), D(r.Other),
                D(r.Total * p.Speed), D(p.TrimDeg), D(p.HeaveM), D(p.PlaningWeight),
                p.HeaveBalance.ToString(), D(p.HeaveResidualN), D(p.HeaveResidualFraction),
                p.HeaveInnerIterations.ToString(inv), p.TrimAtWindowEdge ? "1" : "0", p.Retried ? "1" : "0",
                D(p.Support.WeightN), D(p.Support.BuoyancyN), D(p.Support.DynamicN), D(p.Support.DynamicLeverM),
            }));
        }
    }
}
