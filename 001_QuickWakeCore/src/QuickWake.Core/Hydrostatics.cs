namespace QuickWake.Core;

/// <summary>
/// The hydrostatic record of the hull under test.
/// </summary>
public sealed record Hydrostatics(
    bool PlaningForm,
    double WaterlineZ,
    double Displacement,
    double Mass,
    double LengthWl,
    double BeamWl,
    double Draft,
    double WettedArea,
    double WaterplaneArea,
    double BlockCoefficient,
    double LcbX,
    double VcbZ,
    double LcgX,
    double VcgZ,
    double DeadriseDeg,
    bool HasTransom,
    double BeamTransom);

/// <summary>
/// The density, viscosity and gravity of the water, and its depth.
/// </summary>
public sealed record Water(double Density, double Viscosity, double Gravity = 9.80665, double Depth = 0);
