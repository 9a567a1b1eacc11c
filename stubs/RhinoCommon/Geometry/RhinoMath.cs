// Stand-in for RhinoCommon's geometry (Rhino is the host CAD program): plain code holding the members
// the plug-in calls, not the real library. Unit systems and their scales; degrees to radians.
namespace Rhino;

/// <summary>The length units a model can be drawn in.</summary>
public enum UnitSystem { None, Millimeters, Centimeters, Meters, Kilometers, Inches, Feet, Yards, Miles }

public static class RhinoMath
{
    /// <summary>The factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units
    /// (1 when either is None).</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to)
    {
        double a = Metres(from), b = Metres(to);
        return double.IsNaN(a) || double.IsNaN(b) ? 1.0 : a / b;
    }

    public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

    static double Metres(UnitSystem u) => u switch
    {
        UnitSystem.Millimeters => 0.001,
        UnitSystem.Centimeters => 0.01,
        UnitSystem.Meters => 1.0,
        UnitSystem.Kilometers => 1000.0,
        UnitSystem.Inches => 0.0254,
        UnitSystem.Feet => 0.3048,
        UnitSystem.Yards => 0.9144,
        UnitSystem.Miles => 1609.344,
        _ => double.NaN,
    };
}
