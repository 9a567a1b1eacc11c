namespace QuickWake.Core;

/// <summary>
/// One true wind speed and angle of the polar: the best point found and every point tried.
/// </summary>
public sealed record VppPolarCell(
    double Tws,
    double TwaDeg,
    VppPoint? Best,
    IReadOnlyList<VppPoint> All);

/// <summary>One wind speed of the polar, with its upwind and downwind VMG points.</summary>
public sealed record VppPolarRow(
    double Tws,
    IReadOnlyList<VppPolarCell> Cells,
    VppPoint? BeatVmg,
    VppPoint? RunVmg);

/// <summary>
/// The performance polar. <c>Failures</c> lists the conditions that could not be solved.
/// </summary>
public sealed record VppPolar(
    IReadOnlyList<VppPolarRow> Rows,
    IReadOnlyList<string> Failures);
