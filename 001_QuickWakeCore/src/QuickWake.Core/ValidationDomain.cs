namespace QuickWake.Core;

/// <summary>One reason a prediction is being read beyond what made the rule.</summary>
public sealed record DomainFlag(string Code, string Text);

/// <summary>
/// What the forecast can be trusted for, in plain terms. The model is validated on
/// model-scale, bare-hull, calm-water experiments and says so when a case leaves that scope.
/// </summary>
public static class ValidationDomain
{
    public const string Scope =
        "Validated on model-scale, bare-hull, calm-water experiments. Appendages, roughness, " +
        "propulsion interaction, full-scale correlation and dynamic stability are outside the model.";

    /// <summary>
    /// Flags that depend on the hull alone. An empty list means none apply.
    /// </summary>
    public static IReadOnlyList<DomainFlag> HullFlags(Hydrostatics h)
    {
        var f = new List<DomainFlag>();
        // The limit sits a little above the largest validation model, 7.3 m, so hulls that long
        // raise no flag.
        if (h.LengthWl > 7.5)
            f.Add(new DomainFlag("full-scale",
                "Longer than every validation model (the largest is the 7.3 m KCS model); " +
                "full-scale correlation is not validated."));
        // Deadrise is checked only for planing forms.
        if (h.PlaningForm && (h.DeadriseDeg < 10 || h.DeadriseDeg > 30))
            f.Add(new DomainFlag("deadrise",
                "Planing form with deadrise outside the 10-30 degree range of the validation series."));
        return f;
    }

    /// <summary>
    /// Flags for one speed point. Displacement forms are judged by the length Froude number,
    /// planing forms by the volume Froude number.
    /// </summary>
    public static IReadOnlyList<DomainFlag> PointFlags(Hydrostatics h, SpeedPoint p)
    {
        var f = new List<DomainFlag>();
        if (!h.PlaningForm && p.FnLength > 1.0)
            f.Add(new DomainFlag("Fn>1", "Displacement form above Fn_L = 1.0, the top of the validated displacement range."));
        if (h.PlaningForm && p.FnVolume > 8.0)
            f.Add(new DomainFlag("Fnv>8", "Above Fn_vol = 8, the fastest validated planing condition."));
        // The low-trim warning applies only where planing weight exceeds 0.5.
        if (h.PlaningForm && p.PlaningWeight > 0.5 && p.TrimDeg < 2.0)
            f.Add(new DomainFlag("low trim", "Planing below 2 degrees of trim, where the planing relations over-predicted trim by about one degree."));
        // Fixed counts like Met here; every other balance state raises the flag.
        if (p.HeaveBalance != HeaveBalance.Met && p.HeaveBalance != HeaveBalance.Fixed)
            f.Add(new DomainFlag("heave", "The final heave balance did not meet the solver's force tolerance."));
        if (p.TrimAtWindowEdge)
            f.Add(new DomainFlag("trim limit", "Trim sits on the solver's search-window limit (-1 or 8 degrees)."));
        return f;
    }
}
