namespace QuickWake.Core;

/// <summary>
/// Global propulsion settings — one set for the whole vessel.
/// </summary>
public sealed record PropulsionSettings
{
    /// <summary>Propellers per hull.</summary>
    public int Propellers { get; init; } = 1;
    /// <summary>Shaft height above baseline, m.</summary>
    public double HubDepthM { get; init; } = 1.0;
    /// <summary>Keller margin above cavitation.</summary>
    public double KellerK { get; init; } = 0.2;
    /// <summary>Correct wake and thrust deduction factors when estimated.</summary>
    public bool EstimateFactors { get; init; } = true;
    /// <summary>Open stern flag.</summary>
    public bool OpenStern { get; init; } = false;
    /// <summary>Wake fraction.</summary>
    public double W { get; init; } = 0.0;
    /// <summary>Thrust deduction.</summary>
    public double T { get; init; } = 0.0;
    /// <summary>Relative rotative efficiency.</summary>
    public double EtaR { get; init; } = 1.0;
    /// <summary>Placement bypass.</summary>
    public bool VirtualDisk { get; init; } = false;
    /// <summary>Propeller disk placement.</summary>
    public DiskPlacement Disk { get; init; } = new(0.2, -0.55, 0.0, 0.0);
    /// <summary>Added resistance fraction.</summary>
    public double AddedResistance { get; init; } = 0.15;
    /// <summary>Shaft efficiency.</summary>
    public double ShaftEfficiency { get; init; } = 0.97;
    /// <summary>Power margin.</summary>
    public double PowerMargin { get; init; } = 0.15;
    /// <summary>Lower blade count limit.</summary>
    public int BladesMin { get; init; } = 3;
    /// <summary>Upper blade count limit.</summary>
    public int BladesMax { get; init; } = 5;

    /// <summary>Keller's K is 0.2 for a single propeller per hull, 0.1 when there are more.</summary>
    public static double DefaultKellerK(int propellersPerHull) =>
        propellersPerHull > 1 ? 0.1 : 0.2;

    /// <summary>Default placement: displacement hulls — disk centre at 0.2·D_REF, depth
    /// −0.55·D_REF, no inclination; planing hulls — disk centre at 0.5·D_REF, depth 0.6·D_REF,
    /// inclination 12°. Twin propellers sit at 0.3·Beam_WL off the centerline, single ones on it.</summary>
    /// <param name="dRefM">D_REF in metres.</param>
    /// <param name="beamWlM">Beam at the waterline in metres.</param>
    /// <param name="planing">True for a planing hull.</param>
    public static DiskPlacement DefaultDisk(double dRefM, double beamWlM,
        int propellersPerHull, bool planing)
    {
        // Displacement and planing placements differ in the sign of ZBelowBaseM: −0.55·D_REF
        // against +0.6·D_REF. With D_REF = 2 m that gives −1.1 m and +1.2 m.
        if (!planing)
        {
            // Only two or more propellers move YM off the centreline. With Beam_WL = 3 m, YM = 0.9
            // m. A single propeller, or a count of zero or less, keeps YM at 0.
            return new DiskPlacement(XAftM: 0.2 * dRefM, ZBelowBaseM: -0.55 * dRefM,
                YM: propellersPerHull >= 2 ? 0.3 * beamWlM : 0.0, ShaftAngleDeg: 0.0);
        }
        // Planing hulls put the disk 0.5·D_REF aft with a fixed 12° shaft angle. Displacement
        // hulls always get 0°.
        return new DiskPlacement(XAftM: 0.5 * dRefM, ZBelowBaseM: 0.6 * dRefM,
            YM: propellersPerHull >= 2 ? 0.3 * beamWlM : 0.0, ShaftAngleDeg: 12.0);
    }
}

/// <summary>One propeller geometry — Blades B, Diameter D [m], pitch ratio H/D,
/// blade area ratio EAR.</summary>
public sealed record PropellerGeometry(int Blades, double DiameterM, double PitchRatio, double Ear);
