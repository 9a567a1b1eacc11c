namespace QuickWake.Core;

/// <summary>
/// Every component of total resistance, in one place, in newtons.
/// </summary>
/// <remarks>
/// <para><b>This type does not sum its own parts.</b> <paramref name="Total"/> is the vessel’s own
/// scalar, and no property or method recomposes it from the other nine fields.</para>
///
/// <para>Carrying every component — zero where a vessel has none — keeps the downstream
/// resistances sheet and power-split sheet a projection of this type rather than a second
/// accounting that can drift out of step with it.</para>
/// </remarks>
public sealed record ResistanceLedger(
    double Friction,
    double Wave,
    double ViscousPressure,
    double SectionalPressure,
    double Spray,
    double ResiduaryExcess,
    double NssEnvelope,
    double Air,
    double Other,
    double Total);
