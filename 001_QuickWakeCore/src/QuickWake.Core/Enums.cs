/*
 * Named choices and bit sets for the library: most enums pick one mode, unit or outcome, while the
 * three [Flags] enums combine independent conditions in one value. Every member has an explicit
 * number, so renumbering one changes what its integer form means wherever it is stored or passed.
 */
namespace QuickWake.Core;

public enum CriteriaSet
{
    ImoGeneral = 0,
    HscMonohull = 1,
    HscMultihull = 2,
    Custom = 3,
    None = 4,
}

public enum CriterionKind
{
    Area = 0,
    GzBeyond = 1,
    MaxAngle = 2,
    GzMax = 3,
    Gm = 4,
    Vanishing = 5,
}

/// <summary>
/// Each member is its own bit, so several can be set at once; test one with a bitwise AND, not
/// equality.
/// </summary>
[Flags]
public enum FactorFlags
{
    None = 0,
    OutsideData = 1,
    Clamped = 2,
    DiskIntersects = 4,
    DiskEmerged = 8,
    DiskClearance = 16,
    FsTransition = 32,
    DiskInAperture = 64,
}

public enum FactorMethod
{
    None = 0,
    HoltropSingle = 1,
    HoltropTwin = 2,
    BlountFox = 3,
    HoltropOpenStern = 4,
    Given = 5,
    VirtualDisk = 6,
}

public enum HeaveBalance
{
    Met = 0,
    BudgetExhausted = 1,
    BoundLimited = 2,
    Fixed = 3,
    /// <summary>
    /// Negative, so it stays apart from the zero-based outcomes above it.
    /// </summary>
    Unknown = -1,
}

public enum HullForm
{
    Automatic = 0,
    Planing = 1,
    Displacement = 2,
}

public enum LicenseKind
{
    Perpetual = 0,
    Yearly = 1,
}

public enum LicenseState
{
    Ok = 0,
    None = 1,
    Malformed = 2,
    BadSignature = 3,
    Expired = 4,
    NotYetValid = 5,
}

public enum PowerUnit
{
    Kilowatts = 0,
    Horsepower = 1,
}

[Flags]
public enum PropellerFlags
{
    None = 0,
    Infeasible = 1,
    KellerExceeded = 2,
    KellerAboveSeries = 4,
    AtPitchBound = 8,
    AtSearchBound = 16,
    LowReynolds = 32,
    NotConverged = 64,
    NoPitch = 128,
    AtDiameterLimit = 256,
    AtEarBound = 512,
    DiskMisfit = 1024,
    /// <summary>
    /// Bit 16 rather than the next free bit 2048, so bits 11 to 15 stay clear and no other member's
    /// bit overlaps it.
    /// </summary>
    LowSigma = 65536,
}

public enum PropellerProblem
{
    FixedRpm = 0,
    DiameterLimit = 1,
    Given = 2,
}

public enum RigTune
{
    Low = 0,
    High = 1,
}

public enum SailSet
{
    Jib = 0,
    Spinnaker = 1,
    Gennaker = 2,
}

public enum SpeedUnit
{
    MetresPerSecond = 0,
    Knots = 1,
}

[Flags]
public enum VppFlags
{
    None = 0,
    AtTableSpeed = 1,
    FlatAtMin = 2,
    ReefAtMin = 4,
    NoLeeway = 8,
    CrewInboard = 16,
    SlowerEquilibrium = 32,
}
