/*
 * Plain value types whose field order is their memory order, since C# structs default to
 * sequential layout. They hold environment, hull, solver options, resistance points, propeller
 * cases and points, wake figures and entitlement details. Each opens with a uint StructSize and
 * keeps its 4-byte integers in pairs, with a Reserved field where needed, so every double starts
 * on an 8-byte boundary with no hidden padding. Reordering, inserting or resizing a field moves
 * every offset after it.
 */
using System.Runtime.InteropServices;

namespace QuickWake.Core;

/// <summary>
/// Eight 4-byte fields fill 32 bytes, then Email is stored inline as 128 bytes rather than as a
/// pointer, giving 160 bytes when marshalled; the array makes this struct non-blittable.
/// </summary>
internal struct McEntitlement
{
    public uint StructSize;
    public int State;
    public int Kind;
    public int ExpiryYear;
    public int ExpiryMonth;
    public int DaysRemaining;
    public uint Serial;
    public int Seats;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] Email;
}

internal struct McEnv
{
    public uint StructSize;
    /// <summary>
    /// Pads StructSize to 8 bytes so Density starts at offset 8; the four doubles make 40 bytes in
    /// all.
    /// </summary>
    public uint Reserved;
    public double Density;
    public double Viscosity;
    public double Gravity;
    public double Depth;
}

internal struct McHydro
{
    public uint StructSize;
    public int PlaningForm;
    public double WaterlineZ;
    public double Displacement;
    public double Mass;
    public double LengthWl;
    public double BeamWl;
    public double Draft;
    public double WettedArea;
    public double WaterplaneArea;
    public double Cb;
    public double LcbX;
    public double VcbZ;
    public double LcgX;
    public double VcgZ;
    public double DeadriseDeg;
    public int HasTransom;
    /// <summary>
    /// Pairs with HasTransom so BeamTransom sits at offset 128, giving 136 bytes.
    /// </summary>
    public int Reserved;
    public double BeamTransom;
}

internal struct McOpts
{
    public uint StructSize;
    public int Iterations;
    public int FixedAttitude;
    /// <summary>
    /// Completes four ints (16 bytes), so HeaveM starts at offset 16.
    /// </summary>
    public int Reserved;
    public double HeaveM;
    public double TrimDeg;
}

internal struct McPoint
{
    public uint StructSize;
    public int Retried;
    public double Speed;
    public double FnLength;
    public double FnVolume;
    public double RFriction;
    public double RWave;
    public double RViscousPressure;
    public double RSectionalPressure;
    public double RSpray;
    public double RResiduaryExcess;
    public double RNssEnvelope;
    public double RAir;
    public double ROther;
    public double RTotal;
    public double HeaveM;
    public double TrimDeg;
    public double PlaningWeight;
    public int HeaveStatus;
    public int HeaveInnerIters;
    public double HeaveResidN;
    public double HeaveResidFrac;
    public int TrimAtWindowEdge;
    /// <summary>
    /// Pairs with TrimAtWindowEdge at offset 160, so LiftWeightN starts at 168 and the struct
    /// totals 200 bytes.
    /// </summary>
    public int Reserved;
    public double LiftWeightN;
    public double LiftBuoyancyN;
    public double LiftDynamicN;
    public double LiftDynamicDxM;
}

internal struct McPropCase
{
    public uint StructSize;
    public int NProps;
    public double Speed;
    public double ResistanceN;
    public double HubDepthM;
    public double KellerK;
    public int EstimateFactors;
    public int OpenStern;
    public double W;
    public double T;
    public double EtaR;
    public int TModel;
    /// <summary>
    /// Pairs with TModel at offset 72 so HeaveM starts at 80; the struct totals 128 bytes.
    /// </summary>
    public int Reserved;
    public double HeaveM;
    public double TrimDeg;
    public double DiskXAftM;
    public double DiskZBelowBaseM;
    public double DiskYM;
    public double ShaftAngleDeg;
}

internal struct McPropPoint
{
    public uint StructSize;
    public int Flags;
    public int Blades;
    public int FactorsMethod;
    public int FactorsFlags;
    /// <summary>
    /// Sixth int, making 24 bytes so DiameterM starts at offset 24; the 34 doubles after it bring
    /// the total to 296 bytes.
    /// </summary>
    public int Reserved;
    public double DiameterM;
    public double PitchRatio;
    public double Ear;
    public double Rpm;
    public double J;
    public double Kt;
    public double Kq;
    public double Eta0;
    public double W;
    public double T;
    public double EtaR;
    public double ThrustN;
    public double VAdvance;
    public double TorqueNm;
    public double PowerW;
    public double KellerEar;
    public double Sigma07;
    public double Rn075;
    public double TX;
    public double TRigid;
    public double TZero;
    public double TIncl;
    public double FnH;
    public double DfzPerT;
    public double DmyPerT;
    public double TransomExcludedM2;
    public double DiskDFitM;
    public double HubDepthUsedM;
    public double DiskCentreX;
    public double DiskCentreY;
    public double DiskCentreZ;
    public double DiskAxisX;
    public double DiskAxisY;
    public double DiskAxisZ;
}

internal struct McWake
{
    public uint StructSize;
    public int Flags;
    public double MeanAxial;
    public double AxialMin;
    public double AxialMax;
    public double NonUniformity;
    public double RadialRms;
    public double SwirlRms;
    public double CentreX;
    public double CentreY;
    public double CentreZ;
    public double WaterlineZ;
}
