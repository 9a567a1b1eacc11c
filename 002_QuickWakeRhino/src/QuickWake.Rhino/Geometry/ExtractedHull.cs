/*
 * Holds the result of turning a Rhino mesh into a half-hull: the mesh, flat vertex and triangle
 * arrays, and the flags and counts from the conversion. Most values are fixed when the object is
 * created, but Frame, CatamaranSpacing and CentreOffset can still be set later from inside this
 * assembly.
 */
using Rhino.Geometry;
using QuickWake.Core;
using System;
using System.Collections.Generic;

namespace QuickWake.Rhino.Geometry
{
    /// <summary>Rhino mesh converted into QuickWake's half-hull.</summary>
    public sealed class ExtractedHull
    {
        public HullFrame Frame { get; internal set; } = null!;
        public Mesh HalfMesh { get; init; } = null!;
        public double[] Xyz { get; init; } = Array.Empty<double>();
        public int[] Triangles { get; init; } = Array.Empty<int>();
        /// <summary>
        /// NaN marks CapZ and PairCentreY as unset when the creator leaves them out.
        /// </summary>
        public double CapZ { get; init; } = double.NaN;
        public double PairCentreY { get; init; } = double.NaN;
        public bool WasFullHull { get; init; }
        public bool Mirrored { get; init; }
        public double AsymmetryFraction { get; init; }
        public int DroppedCentreplaneFaces { get; init; }
        public int DroppedDegenerateFaces { get; init; }
        public BoundingBox SolverBox { get; init; }
        public double CatamaranSpacing { get; internal set; }
        public double CentreOffset { get; internal set; }
        public IReadOnlyList<DemihullStation>? EquivalentStations { get; init; }
        public List<string> Notes { get; } = new();
    }
}
