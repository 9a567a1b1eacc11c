/*
 * Immutable record holding one computed state with its force terms and flags, plus a speed
 * projection derived from two of its fields.
 */
using System;

namespace QuickWake.Core;

public sealed record VppPoint(
    double Tws,
    double TwaDeg,
    SailSet Set,
    double Speed,
    double HeelDeg,
    double LeewayDeg,
    double Flat,
    double Reef,
    double AwaDeg,
    double Aws,
    double DriveN,
    double HullN,
    double FinsN,
    double InducedN,
    double SideForceN,
    VppFlags Flags)
{
    /// <summary>
    /// Converts TwaDeg to radians before taking the cosine, so Speed 6 at TwaDeg 60 gives 3, and
    /// any angle past 90 gives a negative value.
    /// </summary>
    public double Vmg => Speed * Math.Cos(TwaDeg * Math.PI / 180.0);
}
