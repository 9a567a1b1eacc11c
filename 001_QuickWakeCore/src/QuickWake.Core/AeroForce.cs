namespace QuickWake.Core
{
    /// <summary>
    /// The aerodynamic drive and heeling force, the heeling moment about the waterline, the
    /// apparent wind angle (°) and speed (m/s), and whether the sail flies.
    /// </summary>
    public readonly record struct AeroForce(
        double Drive,
        double Heeling,
        double MomentAboutWater,
        double AwaDeg,
        double AwsMs,
        bool Flies);
}
