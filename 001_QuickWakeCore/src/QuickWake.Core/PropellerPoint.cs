namespace QuickWake.Core;

/// <summary>One converged fixed-speed solution. Immutable.</summary>
public sealed record PropellerPoint(
    // --- inputs ---
    double Speed,           // m/s
    PropellerFlags Flags,
    FactorMethod FactorMethod,
    FactorFlags FactorFlags,
    int Blades,
    double DiameterM,
    double PitchRatio,
    double Ear,
    double Rpm,
    // --- per-propeller ---
    double J,
    double Kt,
    double Kq,
    double Eta0,            // propeller open-water efficiency
    // --- wake and thrust deduction ---
    double W,               // wake fraction
    double T,               // thrust deduction, t
    double EtaR,            // relative-rotative efficiency
    double ResistanceN,     // N
    double ThrustN,         // N
    double VAdvance,        // m/s

    double TorqueNm,        // single shaft
    double DeliveredPowerW, // P_D, single shaft; excludes shaft-line losses and margin

    double KellerEar,       // Keller minimum Ae/Ao
    double Sigma07,
    double Rn075,

    double ShaftEfficiency,
    double PowerMargin,
    DiskBreakdown? Disk = null)
{
    /// <summary>False when the point is flagged infeasible.</summary>
    public bool Ok => (Flags & PropellerFlags.Infeasible) == 0;

    public PropellerGeometry Geometry => new(Blades, DiameterM, PitchRatio, Ear);
    /// <summary>
    /// Pitch ratio 0.9 on a 4.0 m diameter gives 3.6 m.
    /// </summary>
    public double PitchM => PitchRatio * DiameterM;

    /// <summary>EHP = R·V: also the numerator of η_D = EHP/P_D.</summary>
    public double EffectivePowerW => ResistanceN * Speed;

    /// <summary>
    /// Shaft-line losses are added back here, so brake power is at least P_D when ShaftEfficiency ≤
    /// 1. 1000 kW at 0.98 gives about 1020 kW.
    /// </summary>
    public double BrakePowerW => DeliveredPowerW / ShaftEfficiency;
    /// <summary>
    /// Margin applies to brake power, not P_D. PowerMargin 0.15 gives 1.15 × brake power.
    /// </summary>
    public double InstalledPowerW => BrakePowerW * (1.0 + PowerMargin);

    /// <summary>
    /// Hull efficiency η_H = (1 − t)/(1 − w).
    /// </summary>
    public double EtaH => (1.0 - T) / (1.0 - W);

    /// <summary>η_D = EHP/P_D — the efficiency a powering analysis consumes. Unitless.</summary>
    public double EtaD => EffectivePowerW / DeliveredPowerW;

    /// <summary>Blade tip speed, m/s.</summary>
    public double TipSpeed => Math.PI * DiameterM * Rpm / 60.0;

    /// <summary>
    /// Ratio of actual to Keller minimum blade area; at least 1 meets the minimum. Ear 0.55 against
    /// KellerEar 0.50 gives 1.1.
    /// </summary>
    public double KellerMargin => Ear / KellerEar;
}
