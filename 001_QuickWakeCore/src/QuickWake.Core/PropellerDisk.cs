namespace QuickWake.Core;

// ----------------------------------------------------------------------
//  Propeller placement.
// ----------------------------------------------------------------------
public sealed record DiskPlacement(
    double XAftM = 0.0,
    double ZBelowBaseM = 0.0,
    double YM = 0.0,        // + athwartships (starboard); disc offset for twin screws
    double ShaftAngleDeg = 0.0);


// ----------------------------------------------------------------------
//  Propeller disk force breakdown.
// ----------------------------------------------------------------------
public sealed record DiskBreakdown(
    double TX, double TRigid, double TZero, double TIncl,
    double FnH, double DfzPerT, double DmyPerT,
    double TransomExcludedM2, double FitDiameterM, double HubDepthM,
    double CentreX, double CentreY, double CentreZ,
    double AxisX, double AxisY, double AxisZ);
