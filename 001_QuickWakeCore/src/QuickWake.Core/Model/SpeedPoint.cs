namespace QuickWake.Core;

/// <summary>One ledger row: a vessel under one load case at one speed.</summary>
/// <remarks><see cref="FnLength"/> and <see cref="FnVolume"/> both travel with the row, so the
/// choice of Froude number stays with whoever reads the row.</remarks>
public sealed record SpeedPoint(
    double Speed, double FnLength, double FnVolume,
    ResistanceLedger Resistance,
    double HeaveM, double TrimDeg, double PlaningWeight,
    HeaveBalance HeaveBalance,
    double HeaveResidualN, double HeaveResidualFraction, int HeaveInnerIterations,
    bool TrimAtWindowEdge, bool Retried)
{
    /// <summary>True when heave and trim were supplied rather than solved.
    /// This reports the row's attitude-fixed status ONLY; for a row that is also doubtful for any
    /// reason, use <see cref="IsDoubtful"/>.</summary>
    public bool AttitudeFixed => HeaveBalance == HeaveBalance.Fixed;

    /// <summary>True when the heave balance neither converged nor was fixed, or the trim optimum
    /// lies on the search-window edge.</summary>
    public bool IsDoubtful => (HeaveBalance is not HeaveBalance.Met and not HeaveBalance.Fixed)
                              || TrimAtWindowEdge;

    /// <summary>Which vertical equilibrium the solved speed is on.</summary>
    public VerticalSupport Support { get; init; } = VerticalSupport.None;

    /// <summary>The heel case this row is solved at and the heel terms it carries. Null when the
    /// row carries no heel case.</summary>
    public HeelInfo? Heel { get; init; }
}
