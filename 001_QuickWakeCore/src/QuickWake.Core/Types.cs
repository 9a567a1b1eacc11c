using System.Runtime.InteropServices;

namespace QuickWake.Core;

/// <summary>
/// Vertical support of the weight balance, split into buoyant and dynamic parts.
/// All entries <c>NaN</c> when no breakdown is available.
/// </summary>
public sealed record VerticalSupport(
    double WeightN,
    double BuoyancyN,
    double DynamicN,
    double DynamicLeverM)
{
    /// <summary>The no-support value.</summary>
    public static readonly VerticalSupport None =
        new(double.NaN, double.NaN, double.NaN, double.NaN);

    /// <summary>The share of the weight carried dynamically, <c>D / Δ</c>.</summary>
    public double DynamicFraction => DynamicN / WeightN;

    /// <summary>The unsupported remainder <c>Δ − B − D</c>.</summary>
    public double Residual => WeightN - BuoyancyN - DynamicN;
}

/// <summary>
/// Propeller-plane wake field. A regular <c>nRadial × nθ</c> grid across the blade
/// disc, stored radial-major, with axial, radial and tangential components.
/// </summary>
public sealed record WakeField(
    int NRadial,
    int NTheta,
    double HubRadius,
    double TipRadius,
    double[] Axial,
    double[] Radial,
    double[] Tangential,
    double MeanAxial,
    double AxialMin,
    double AxialMax,
    double NonUniformity,
    double CentreX,
    double CentreY,
    double CentreZ,
    double WaterlineZ,
    bool Emerged,
    bool IncludesLocal,
    bool NonFinite)
{
    /// <summary>The wake fraction <c>w = 1 − mean axial</c>.</summary>
    public double Wn => 1.0 - MeanAxial;
}

/// <summary>Full-body vertex kinematics plus the posed free surface.</summary>
public sealed record HullFlow(double[] PosedXyz, double[] Velocity, double WaterlineZ);

/// <summary>Native-library probe and ABI check.</summary>
public static class Native
{
    /// <summary>The loaded library's ABI version.</summary>
    public static int AbiVersion
    {
        get
        {
            // The resolver is set up before the first native call so the library loads through it.
            // Each getter repeats this in case it is the first entry.
            NativeMethods.EnsureResolver();
            return NativeMethods.mc_abi_version();
        }
    }

    /// <summary>The loaded library's own build string.</summary>
    public static string Version
    {
        get
        {
            NativeMethods.EnsureResolver();
            // A null pointer from the library gives an empty string, not null.
            return Marshal.PtrToStringAnsi(NativeMethods.mc_version()) ?? "";
        }
    }

    /// <summary>
    /// Throws <see cref="QuickWakeException"/> unless the loaded native library speaks
    /// this wrapper's ABI, so a mismatched library fails with a domain error up front.
    /// </summary>
    public static void CheckAbi()
    {
        // Compares the version reported by the loaded library with the one compiled into this
        // wrapper. A mismatch throws with code −2.
        var got = AbiVersion;
        if (got != NativeMethods.AbiVersion)
            throw new QuickWakeException(
                -2,
                $"michell_capi ABI {got}, expected {NativeMethods.AbiVersion}");
    }

    internal static void Check(int rc)
    {
        // Any code other than MC_OK throws with the library's error text. Call this directly after
        // the native call so the text belongs to it.
        if (rc != NativeMethods.MC_OK) throw new QuickWakeException(rc, NativeMethods.LastError());
    }
}
