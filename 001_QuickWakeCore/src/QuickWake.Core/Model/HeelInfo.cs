namespace QuickWake.Core;

/// <summary>The heel case a <see cref="SpeedPoint"/> is solved at, its heel terms, and their
/// convention comparison.</summary>
/// <param name="HeelDeg">Heel angle, degrees.</param>
/// <param name="HeelTrimDeg">Fore–aft trim the heel leaves the immersion with, degrees.</param>
/// <param name="HeelRiseM">Extra draught the heel asks for over the upright draft, metres.</param>
/// <param name="UprightTotalN">Total resistance of the same condition evaluated upright, N.</param>
/// <param name="FrictionDeltaN">Change in frictional resistance across the heel over the same
/// condition evaluated upright, N. The residuary change follows as
/// <c>Total(at heel) – UprightTotalN – FrictionDeltaN</c>; see
/// <see cref="ThinShipResiduaryDeltaN"/>.</param>
/// <param name="DsyhsResiduaryDeltaN">Residuary resistance difference from the DSYHS reference
/// table, N, and null where it is not available. When null the reason is
/// <see cref="DsyhsUnavailable"/>.</param>
public sealed record HeelInfo(
    double HeelDeg,
    double HeelTrimDeg,
    double HeelRiseM,
    double UprightTotalN,
    double FrictionDeltaN,
    double? DsyhsResiduaryDeltaN)
{
    /// <summary>Residuary Δ at the heeled state, N: the row's total resistance less
    /// <see cref="UprightTotalN"/> and <see cref="FrictionDeltaN"/>.</summary>
    public double ThinShipResiduaryDeltaN(SpeedPoint p) => p.Resistance.Total - UprightTotalN - FrictionDeltaN;

    /// <summary>The residuary Δ under the DSYHS heel convention, N.</summary>
    public double? DsyhsConventionResiduaryDeltaN { get; init; }

    /// <summary>Why <see cref="DsyhsResiduaryDeltaN"/> is null, when it is.</summary>
    public string? DsyhsUnavailable { get; init; }

    /// <summary>The vertical offset of the resistance surface at this heeled state's draft,
    /// metres, signed.</summary>
    public double EquivalentHeaveM { get; init; }

    /// <summary>The SNAME effective trim equivalent of the heeled state, degrees.</summary>
    public double EquivalentTrimDeg { get; init; }
}
