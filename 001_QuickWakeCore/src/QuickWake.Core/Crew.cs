namespace QuickWake.Core;

/// <summary>A body that moves about: its mass and its lever.</summary>
public sealed record Crew(double MassKg, double LeverM);
