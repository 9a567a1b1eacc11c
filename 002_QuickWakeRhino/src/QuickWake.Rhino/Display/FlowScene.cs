using System.Drawing;
using QuickWake.Core;
using QuickWake.Rhino.Geometry;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace QuickWake.Rhino.Display;

/// <summary>
/// Everything the flow display draws for one (hull, speed point), in MODEL coordinates: the
/// hull mesh, the free-surface mesh, the surface streamlines and the Cp pressure-colouring
/// mesh. Built once when the speed point is solved; the exaggeration factor just rebuilds the
/// surface. The flow solve happens upstream; this class only turns it into geometry and colours.
/// </summary>
public sealed class FlowScene
{
    /// <summary>
    /// Depth band, as a fraction of the waterline length, over which a hull vertex's Cp
    /// colouring fades from dry at the contact line to fully wet; the factor is also stored per
    /// vertex for viewport playback. Also the margin the streamlines may run past the wetted
    /// length fore and aft.
    /// </summary>
    public const double WetBand = 0.01;

    private interface IGrid
    {
        Mesh Build(double exaggeration, SurfaceColours colours, out int clipped);
        double ColourRange { get; }
        int FailedSamples { get; }
    }

    public Mesh Hull { get; private init; } = new();
    public Mesh FreeSurface { get; private set; } = new();
    private IGrid? _grid;
    private Transform _toModel;

    /// <summary>
    /// One traced surface streamline: its polyline, a colour per segment and a surface normal per point.
    /// </summary>
    public sealed class Streamline
    {
        public Polyline Line { get; init; } = new();
        public System.Drawing.Color[] Colours { get; init; } = [];
        public Vector3d[] Normals { get; init; } = [];
        /// <summary>The colour of the line's mean speed ratio.</summary>
        public System.Drawing.Color Mean { get; init; }
    }

    /// <summary>
    /// Default number of seeded streamlines per side.
    /// </summary>
    public const int DefaultStreamlines = 32;

    /// <summary>Speed-ratio deviation from 1 that maps to the full streamline colour.</summary>
    public const double SpeedColourSpan = 0.25;

    /// <summary>
    /// Underwater surface streamlines in model coordinates, coloured per segment by the local
    /// speed ratio.
    /// </summary>
    public List<Streamline> Streamlines { get; } = [];

    /// <summary>
    /// Symmetric Cp colour range: the area-weighted 98th percentile of |Cp| rounded up to a
    /// multiple of 0.05, at least 0.05.
    /// </summary>
    public double CpRange { get; private init; }
    /// <summary>The most negative and most positive well-defined Cp in the pressure mesh.</summary>
    public (double Min, double Max) CpExtremes { get; private init; }
    /// <summary>Number of wet pressure samples whose velocity could not be evaluated.</summary>
    public int CpUnevaluated { get; private init; }
    /// <summary>
    /// Pressure vertices left out of the Cp pressure mesh as transom-stern faces.
    /// </summary>
    public bool CpTransomLeftOut { get; private init; }

    /// <summary>
    /// A copy of the pressure mesh carrying the unshaded Cp colours, for adding to the document.
    /// </summary>
    public Mesh PressureHullForDocument()
    {
        var h = PressureHull.DuplicateMesh();
        h.VertexColors.Clear();
        h.VertexColors.AppendColors(_cpUnlit);
        return h;
    }

    public Mesh PressureHull { get; private init; } = new();
    public double[] VertexCp { get; private init; } = [];
    public double[] VertexWetness { get; private init; } = [];
    private Color[] _cpUnlit = [];
    public bool IsCatamaran { get; private init; }
    public bool IsEquivalentField { get; private init; }
    public double Speed { get; private init; }
    public int StreamlinesPerSide { get; private init; }

    /// <summary>
    /// The wave height that maps to the full surface colour scale.
    /// </summary>
    public double ColourRange => _grid.ColourRange;
    public double Exaggeration { get; private set; } = double.NaN;
    /// <summary>Which of <see cref="SurfaceColours"/> the surface is currently painted with.</summary>
    public SurfaceColours Colours { get; private set; }
    public BoundingBox Bounds { get; private set; } = BoundingBox.Empty;
    public bool InvalidAtTrueScale { get; private init; }
    public int ClippedFaces { get; private set; }
    public int FailedSamples => _grid.FailedSamples;

    /// <summary>Solve and build the whole scene.</summary>
    public static FlowScene Build(HullSetup setup, SpeedPoint p, double exaggeration,
                                  SurfaceColours colours = SurfaceColours.Jet, int streamlinesPerSide = DefaultStreamlines)
    {
        var scene = Compute(setup, p, streamlinesPerSide);
        scene.SetSurface(exaggeration, colours);
        return scene;
    }

    /// <summary>
    /// Solve and build the flow geometry without the surface — everything except
    /// <see cref="FreeSurface"/>, which <see cref="SetSurface"/> supplies.
    /// </summary>
    public static FlowScene Compute(HullSetup setup, SpeedPoint p, int streamlinesPerSide = DefaultStreamlines)
    {
        Point3d Same(Point3d q) => q;
        Vector3d SameN(Vector3d n) => n;
        Vector3d MirrorN(Vector3d n) => new(n.X, -n.Y, n.Z);
        Point3d MirrorY(Point3d q) => new(q.X, -q.Y, q.Z);

        if (setup.Heel != null && p.Heel != null)
            return ComputeHeeled(setup, p);
        var sep = setup.CatamaranSpacing > 0 ? setup.CatamaranSpacing : 0;
        var flow = setup.Hull.FlowAtVertices(p);
        var contact = flow.WaterlineZ;
        var solverL = setup.Hydrostatics.LengthWl > 0
            ? setup.Hydrostatics.LengthWl
            : setup.Extracted.SolverBox.Diagonal.X;
        var half = setup.CopyHalfMesh();
        // Posed coordinates are flat x, y, z triples in the half mesh's vertex order.
        half.Vertices.UseDoublePrecisionVertices = true;
        for (var i = 0; i < half.Vertices.Count; i++)
            half.Vertices.SetVertex(i, flow.PosedXyz[3 * i], flow.PosedXyz[3 * i + 1], flow.PosedXyz[3 * i + 2]);
        // Normals are recomputed after the vertices move. Pressure and Trace read the face and
        // vertex normals.
        half.FaceNormals.ComputeFaceNormals();
        half.Normals.ComputeNormals();
        var whole = Mirror(half);
        var surfaceGrid = SurfaceGrid.Compute(setup, p, half, contact, solverL, sep);
        int perSide = Math.Clamp(streamlinesPerSide, 4, 256);
        var lines = TraceSurfaceStreamlines(half, flow, p.Speed, surfaceGrid.ContactZ, solverL, perSide);
        // A true-scale build used only for its clipped count, which feeds InvalidAtTrueScale. The
        // mesh itself is discarded.
        surfaceGrid.Build(1, SurfaceColours.Ocean, out int clipped);
        List<Traced>? lines2 = null;
        CpField cp;
        if (sep > 0)
        {
            // One trace per side, each reading its own wave field.
            var ny = half.Vertices.Count;
            var toMeasure = new double[3 * ny];
            for (var i = 0; i < ny; i++)
            {
                toMeasure[3 * i] = flow.PosedXyz[3 * i];
                toMeasure[3 * i + 1] = -flow.PosedXyz[3 * i + 1];
                toMeasure[3 * i + 2] = flow.PosedXyz[3 * i + 2];
            }
            // The flow is read at each vertex's mirror image across y = 0. Its raw y component
            // belongs to that point and feeds the pressure map.
            var atMeasure = setup.Hull.FlowAtPoints(p, toMeasure);
            var toHull = (double[])atMeasure.Clone();
            // Negating the y component restates those velocities on the unmirrored half, so lines2
            // can be traced over the same half mesh and mirrored back when added.
            for (var i = 0; i < ny; i++) toHull[3 * i + 1] = -atMeasure[3 * i + 1];
            lines2 = TraceSurfaceStreamlines(half, new HullFlow(flow.PosedXyz, toHull, contact),
                p.Speed, surfaceGrid.ContactZ, solverL, perSide);
            // The concatenated positions and velocities line up with the duplicate only because
            // the whole mesh lists the half's vertices first and then their mirror images in the
            // same order. toMeasure holds exactly those mirrored positions.
            cp = Pressure(whole.DuplicateMesh(), new HullFlow(
                flow.PosedXyz.Concat(toMeasure).ToArray(),
                flow.Velocity.Concat(atMeasure).ToArray(), contact),
                p.Speed, surfaceGrid.ContactZ, solverL, setup.Hydrostatics.HasTransom);
        }
        else
        {
            cp = Pressure(half, flow, p.Speed, surfaceGrid.ContactZ, solverL, setup.Hydrostatics.HasTransom);
        }
        // The twin demihull is this one mirrored about the centre of the gap.
        var aboutCentre = Transform.Mirror(new Plane(new Point3d(0, -0.5 * sep, 0), Vector3d.YAxis));
        Mesh WithTwin(Mesh demihull)
        {
            var twin = demihull.DuplicateMesh();
            twin.Transform(aboutCentre);
            // The reflection reverses the faces' orientation; Flip restores it.
            twin.Flip(true, true, true);
            var both = demihull.DuplicateMesh();
            both.Append(twin);
            return both;
        }
        var pressureHull = sep > 0 ? WithTwin(cp.Mesh) : Mirror(cp.Mesh);
        if (sep > 0)
            whole = WithTwin(whole);
        // Solver frame -> model frame, as the display uses for the surface and pressure meshes.
        var toModel = setup.Frame.FromSolver;
        // The twin is built at -Y in the solver frame; where the model places it at +Y the
        // whole scene is mirrored.
        if (sep > 0 && setup.TwinOffsetY > 0)
            toModel = toModel * Transform.Mirror(new Plane(Point3d.Origin, Vector3d.YAxis));
        var scene = new FlowScene
        {
            Speed = p.Speed,
            StreamlinesPerSide = streamlinesPerSide,
            InvalidAtTrueScale = clipped > 0 || surfaceGrid.OvertopsAtTrueScale,
            _grid = surfaceGrid, _toModel = toModel,
            PressureHull = pressureHull,
            CpRange = cp.Range, CpExtremes = (cp.Min, cp.Max),
            VertexCp = cp.Values.Concat(cp.Values).ToArray(),
            VertexWetness = cp.Wetness.Concat(cp.Wetness).ToArray(),
            _cpUnlit = cp.Unlit.Concat(cp.Unlit).ToArray(),
            CpUnevaluated = 2 * cp.Unevaluated,
            CpTransomLeftOut = cp.Transom > 0,
            IsCatamaran = sep > 0,
        };
        pressureHull.Transform(scene._toModel);
        whole.Transform(scene._toModel);
        scene.Hull.Append(whole);

        Point3d ToTwin(Point3d q) => new(q.X, -sep - q.Y, q.Z);
        Vector3d[] NormalsToModel(IEnumerable<Vector3d> normals) =>
            normals.Select(n => { n.Transform(scene._toModel); n.Unitize(); return n; }).ToArray();
        void AddStreamline(Traced s, Func<Point3d, Point3d> at, Func<Vector3d, Vector3d> normal)
        {
            var line = new Polyline(s.Line.Select(at));
            line.Transform(scene._toModel);
            scene.Streamlines.Add(new Streamline
            {
                Line = line, Colours = s.Colours,
                Normals = NormalsToModel(s.Normals.Select(normal)), Mean = s.Mean,
            });
        }

        if (sep <= 0)
        {
            foreach (var l in lines)
            {
                AddStreamline(l, Same, SameN);
                AddStreamline(l, MirrorY, MirrorN);
            }
        }
        else
        {
            foreach (var l in lines)
            {
                AddStreamline(l, Same, SameN);
                AddStreamline(l, ToTwin, MirrorN);
            }
            foreach (var l in lines2!)
            {
                AddStreamline(l, MirrorY, MirrorN);
                // Two reflections cancel, so these normals need no mirroring.
                AddStreamline(l, q => ToTwin(MirrorY(q)), SameN);
            }
        }
        return scene;
    }

    /// <summary>
    /// The scene under a statically heeled condition: the heeled hull pose and the free surface
    /// of the equivalent upright point (its heave and trim), without streamlines or pressure map.
    /// </summary>
    private static FlowScene ComputeHeeled(HullSetup setup, SpeedPoint p)
    {
        var heel = setup.Heel!;
        var info = p.Heel!;
        var hydrostatics = setup.Hydrostatics;
        var solverL = hydrostatics.LengthWl > 0
            ? hydrostatics.LengthWl
            : setup.Extracted.SolverBox.Diagonal.X;
        var pose = AttitudeView.HeeledPose(setup, p);
        var mesh = pose.Item2;
        var contact = hydrostatics.WaterlineZ;
        var flat = p with { HeaveM = info.EquivalentHeaveM, TrimDeg = info.EquivalentTrimDeg, Heel = null };
        var grid = HeeledSurfaceGrid.Compute(mesh, contact, solverL,
            (xs, ys) => heel.Heeled.WaveElevation(flat, xs.Select(x => x - hydrostatics.LcgX + heel.Geometry.LcgX).ToArray(), ys).Z);
        grid.Build(1, SurfaceColours.Ocean, out int clipped);
        var displayed = new FlowScene
        {
            Speed = p.Speed, StreamlinesPerSide = 0,
            InvalidAtTrueScale = clipped > 0 || grid.OvertopsAtTrueScale,
            _grid = grid, _toModel = setup.Frame.FromSolver,
            IsEquivalentField = true,
        };
        mesh.Transform(displayed._toModel);
        displayed.Hull.Append(mesh);
        return displayed;
    }

    /// <summary>
    /// The free surface at the given displayed amplitude and colour scheme, in model
    /// coordinates, leaving the scene unchanged.
    /// </summary>
    public Mesh SurfaceAt(double exaggeration, SurfaceColours colours)
    {
        var mesh = _grid!.Build(exaggeration, colours, out _);
        mesh.Transform(_toModel);
        return mesh;
    }

    /// <summary>
    /// Rebuild the free surface at a new displayed amplitude, colour scheme, or both.
    /// No-op if unchanged.
    /// </summary>
    public void SetSurface(double exaggeration, SurfaceColours colours)
    {
        // Exaggeration starts as NaN, and NaN never equals itself, so the first call always
        // builds. Later calls with the same amplitude and scheme keep the current mesh, clipped
        // count and bounds.
        if (exaggeration == Exaggeration && colours == Colours)
            return;
        int clipped;
        var surface = _grid!.Build(exaggeration, colours, out clipped);
        surface.Transform(_toModel);
        // The bounds cover the hull together with the new surface.
        var box = Hull.GetBoundingBox(false);
        box.Union(surface.GetBoundingBox(false));
        FreeSurface = surface;
        ClippedFaces = clipped;
        Exaggeration = exaggeration;
        Colours = colours;
        Bounds = box;
    }

    internal sealed class HullSection
    {
        private readonly Polyline[] _lines;
        private readonly double _zTop, _yTop;

        private HullSection(Polyline[] lines)
        {
            _lines = lines;
            _zTop = lines.SelectMany(l => l).Max(q => q.Z);
            // The half-breadth at the section's highest point(s), used as the contact where the
            // wave overtops.
            _yTop = lines.SelectMany(l => l).Where(q => q.Z >= _zTop - 1e-9).Max(q => Math.Abs(q.Y));
        }

        public static HullSection? At(Mesh half, double x)
        {
            var lines = Intersection.MeshPlane(half, new Plane(new Point3d(x, 0, 0), Vector3d.XAxis));
            return lines is { Length: > 0 } ? new HullSection(lines) : null;
        }

        public bool IsAbove(double z) => z > _zTop;

        public double HalfBreadth(double z)
        {
            double y = 0;
            foreach (var l in _lines)
                for (int i = 0; i + 1 < l.Count; i++)
                {
                    var a = l[i]; var b = l[i + 1];
                    if ((a.Z - z) * (b.Z - z) > 0) continue;
                    // A segment lying along z contributes its wider end.
                    var yy = a.Z == b.Z ? Math.Max(Math.Abs(a.Y), Math.Abs(b.Y))
                                        : Math.Abs(a.Y + (b.Y - a.Y) * (z - a.Z) / (b.Z - a.Z));
                    y = Math.Max(y, yy);
                }
            // Zero where z misses the section, below the keel or above its top.
            return y;
        }

        /// <summary>Half-breadth at height z, or at the section's top where z overtops the hull.</summary>
        public double ContactHalfBreadth(double z) => IsAbove(z) ? _yTop : HalfBreadth(z);
    }

    private sealed class SurfaceGrid : IGrid
    {
        private const int Rows = 90;

        private double _sep, _wl, _L, _yMax, _colourRef;
        public int FailedSamples { get; private set; }
        private double[] _xs = [], _yt = [], _e = [], _ytIn = [];
        private bool[] _failed = [];
        private HullSection?[] _sections = [];

        public double ColourRange => _colourRef;
        public bool OvertopsAtTrueScale { get; private set; }

        /// <summary>Height of the wave's symmetric elevation contact line above station x.</summary>
        public double ContactZ(double x)
        {
            // Reads only elevation row 0 (y = 0), whose samples are _e[0..n-1]. _xs descends from
            // bow to stern, so a station ahead of or behind the grid takes the end column's value.
            int n = _xs.Length;
            if (x >= _xs[0]) return _wl + _e[0];
            if (x <= _xs[n - 1]) return _wl + _e[n - 1];
            // Binary search on the descending _xs: lo always stays at or ahead of x, and hi behind
            // it.
            int lo = 0, hi = n - 1;
            while (hi - lo > 1)
            {
                var mid = (lo + hi) / 2;
                if (_xs[mid] >= x) lo = mid; else hi = mid;
            }
            // Fraction of the way from column lo to hi. For example, _xs[lo] = 2.0, _xs[hi] = 1.9
            // and x = 1.97 give t = 0.3.
            var t = (_xs[lo] - x) / (_xs[lo] - _xs[hi]);
            return _wl + _e[lo] + t * (_e[hi] - _e[lo]);
        }

        public static SurfaceGrid Compute(HullSetup setup, SpeedPoint p, Mesh halfPosed, double wl, double L,
                                          double separation = 0)
        {
            var box = halfPosed.GetBoundingBox(true);
            var grid = new SurfaceGrid { _wl = wl, _L = L, _yMax = 1.4 * L, _sep = separation };
            grid._xs = Columns(box.Max.X + 0.6 * L, box.Max.X, box.Min.X, box.Min.X - 2.5 * L, L);
            // Rows crowd towards the hull: yt runs from 0 at j = 0 to yMax at j = 89. For example,
            // j = 45 lands at about 0.34·yMax.
            grid._yt = Enumerable.Range(0, Rows).Select(j => grid._yMax * Math.Pow(j / 89.0, 1.6)).ToArray();
            if (separation > 0)
            {
                // The inter-hull gap gets its own rows, cosine-spaced so they crowd at the hull
                // and at the centre of the gap.
                var half = 0.5 * separation;
                // Row count scales with the gap's share of yMax. For example, L = 10 (yMax = 14)
                // and separation 3 give round(180·1.5/14) = 19 rows, clamped to 16..60.
                int rowsIn = Math.Clamp((int)Math.Round(180 * half / grid._yMax), 16, 60);
                grid._ytIn = Enumerable.Range(0, rowsIn).Select(
                    j => half * 0.5 * (1 - Math.Cos(Math.PI * j / (rowsIn - 1.0)))).ToArray();
                // Set exactly so the inner rows end on the mirror plane used for the twin, and the
                // two surfaces meet without a seam.
                grid._ytIn[^1] = half;  // exact centre of the gap
                // _e holds one row of _xs.Length samples per y value: the outer rows 0..89 first,
                // then the inner rows from index Rows on. BuildHalf's row0 selects between them.
                grid._e = setup.Hull.WaveElevation(p, grid._xs,
                    grid._yt.Concat(grid._ytIn.Select(y => -y)).ToArray()).Z;
            }
            else
                grid._e = setup.Hull.WaveElevation(p, grid._xs, grid._yt).Z;
            // Non-finite samples are counted, flagged and read as 0, so colours and percentiles
            // stay finite. BuildHalf leaves out every cell touching a flagged sample.
            grid._failed = new bool[grid._e.Length];
            for (int i = 0; i < grid._e.Length; i++)
                if (!double.IsFinite(grid._e[i]))
                {
                    grid._failed[i] = true;
                    grid._e[i] = 0;
                    grid.FailedSamples++;
                }
            // The full colour scale is 1.5 times the 99th percentile of |elevation|. The next
            // check also catches a zero or NaN reference, keeping WaveColour's division finite.
            grid._colourRef = 1.5 * Percentile(grid._e.Select(Math.Abs), 0.99);
            if (!(grid._colourRef > 0)) grid._colourRef = 1e-6;
            grid._sections = grid._xs.Select(x => HullSection.At(halfPosed, x)).ToArray();
            // Tested at true scale on the centreline elevation: the wave overtops wherever it
            // rises above a section's top.
            grid.OvertopsAtTrueScale = Enumerable.Range(0, grid._xs.Length).Any(i =>
                grid._sections[i]?.IsAbove(wl + grid._e[i]) == true);
            return grid;
        }

        public Mesh Build(double exaggeration, SurfaceColours colours, out int clipped)
        {
            int cols = _xs.Length;
            var (offsets, first, last) = RowOffsets(exaggeration);
            var meshRight = BuildHalf(0, _yt, _yMax, offsets, exaggeration, colours, out int right);
            Mesh mesh;
            int stride;
            if (_sep > 0)
            {
                var meshLeft = BuildHalf(Rows, _ytIn, 0.5 * _sep, offsets, exaggeration, colours, out int left);
                clipped = right + left;
                meshLeft.Transform(Transform.Mirror(new Plane(Point3d.Origin, Vector3d.YAxis)));
                meshLeft.Flip(true, true, true);
                mesh = meshRight.DuplicateMesh();
                mesh.Append(meshLeft);
                stride = _ytIn.Length;
            }
            else
            {
                // Mirror duplicates the right half, so each clipped cell counts once per side.
                clipped = right * 2;
                mesh = Mirror(meshRight);
                stride = Rows;
            }
            int offVertices = meshRight.Vertices.Count;

            double eps = 1e-6 * _L;
            // Ahead of and behind the hull, the two halves' first rows sit apart (at ±offset, or
            // at the hull and the gap side for a catamaran). These strips close that gap. Vertex
            // i·Rows is row 0 of column i in the right half; the other half's row 0 starts at
            // offVertices, stepping by its own row count.
            for (int i = 0; i + 1 < cols; i++)
            {
                if (i >= first && i + 1 <= last) continue;   // hull-covered station
                if (i == last || i + 1 == first) continue;   // open for the gap

                int b0 = i * Rows, b1 = (i + 1) * Rows;
                int w0 = offVertices + i * stride, w1 = offVertices + (i + 1) * stride;
                // Where an offset is at or below eps the two first rows coincide, so the strip
                // narrows to a triangle; with both closed, no face is added.
                bool open0 = offsets[i] > eps, open1 = offsets[i + 1] > eps;
                if (open0 && open1)
                    mesh.Faces.AddFace(w0, b0, b1, w1);
                else if (open0)
                    mesh.Faces.AddFace(w0, b0, b1);
                else if (open1)
                    mesh.Faces.AddFace(b0, b1, w1);
            }
            if (_sep > 0)
            {
                // The twin hull's surface: the whole demihull surface mirrored about the centre
                // of the gap.
                var mirroredLeft = mesh.DuplicateMesh();
                // Mirroring the finished demihull surface about y = -sep/2 places the twin's copy.
                // Flip restores the face orientation that the reflection reverses.
                mirroredLeft.Transform(Transform.Mirror(new Plane(new Point3d(0, -0.5 * _sep, 0), Vector3d.YAxis)));
                mirroredLeft.Flip(true, true, true);
                mesh.Append(mirroredLeft);
                // The twin clips the same cells as the demihull.
                clipped *= 2;
            }

            mesh.Faces.CullDegenerateFaces();
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        /// <summary>
        /// One half's rows: row j lies at y = offset + yt[j]*(1 - offset/yMax), from the hull's
        /// contact half-breadth out to <paramref name="yMax"/>. Nodes slightly inside the hull
        /// are pushed to its side; deeper ones clip their cells. <paramref name="row0"/> is this
        /// half's first elevation row.
        /// </summary>
        private Mesh BuildHalf(int row0, double[] yt, double yMax, double[] offset, double exaggeration,
                               SurfaceColours colours, out int clipped)
        {
            int cols = _xs.Length;
            int rows = yt.Length;
            var mesh = new Mesh();
            mesh.Vertices.UseDoublePrecisionVertices = true;

            // Side of the hull is kept to: a grid node may not lie inside the hull.
            var hullSide = new bool[cols * rows];
            var vy = new double[cols * rows];
            var vz = new double[cols * rows];
            bool InsideAt(int i, double s, double y, double z)
            {
                var a0 = _sections[i]?.HalfBreadth(z) ?? 0.0;
                var a1 = _sections[i + 1]?.HalfBreadth(z) ?? 0.0;
                // Inside means more than 0.1 % of L within the half-breadth interpolated between
                // the two stations at fraction s. A missing section counts as zero breadth.
                return y < a0 + (a1 - a0) * s - 1e-3 * _L;
            }
            bool MidInside(int i, double s, int p, int q) => InsideAt(i, s, 0.5 * (vy[p] + vy[q]), 0.5 * (vz[p] + vz[q]));

            for (int i = 0; i < cols; i++)
            {
                var sec = _sections[i];
                double off = offset[i];
                for (int j = 0; j < rows; j++)
                {
                    // Elevation sample (row, column) sits at row·cols + column. The mesh vertex
                    // for the same node is i·rows + j, columns outer.
                    double e = _e[(row0 + j) * cols + i];
                    double z = _wl + exaggeration * e;
                    // Row 0 starts at the offset and the last row (yt = yMax) ends exactly at
                    // yMax. For example, off = 0.5, yMax = 14 and yt = 7 give 0.5 + 7·(1 − 0.5/14)
                    // = 7.25.
                    double by = off + yt[j] * (1 - off / yMax);
                    double ha = sec?.HalfBreadth(z) ?? 0.0;
                    // A node within 0.5 % of L inside the hull is pushed 0.02 % of L outside it. A
                    // deeper one keeps its position and marks its cells for clipping.
                    if (by < ha)
                    {
                        if (ha - by <= 5e-3 * _L)
                            by = ha + 2e-4 * _L;
                        else
                            hullSide[i * rows + j] = true;
                    }
                    mesh.Vertices.Add(_xs[i], by, z);
                    mesh.VertexColors.Add(WaveColour(e / _colourRef, colours));
                    vy[i * rows + j] = by;
                    vz[i * rows + j] = z;
                }
            }

            clipped = 0;
            for (int i = 0; i + 1 < cols; i++)
                for (int j = 0; j + 1 < rows; j++)
                {
                    // a and b are consecutive rows in column i; d and c are the same rows in
                    // column i + 1.
                    int a = i * rows + j, b = a + 1, c = a + rows + 1, d = a + rows;
                    int row = row0 + j;
                    // Failed-sample columns read 0 and would fabricate a crest line through
                    // the hull: the cells are left out.
                    if (_failed[row * cols + i] || _failed[(row + 1) * cols + i] ||
                        _failed[(row + 1) * cols + i + 1] || _failed[row * cols + i + 1])
                        continue;
                    // A cell is clipped when any node lies inside the hull, or when the face
                    // midpoint does (a face can cross the hull between all-open vertices).
                    if (hullSide[a] || hullSide[b] || hullSide[c] || hullSide[d] ||
                        MidInside(i, 0, a, b) || MidInside(i, 1, d, c) ||
                        MidInside(i, 0.5, a, d) || MidInside(i, 0.5, b, c) || MidInside(i, 0.5, a, c))
                        clipped++;
                    else
                        mesh.Faces.AddFace(a, b, c, d);
                }
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        /// <summary>
        /// Per-column distance of the surface's first row from the centreline: the hull's
        /// half-breadth where the exaggerated surface meets it, faded out smoothly over 0.3 L
        /// ahead of the first hull column and 0.5 L behind the last. Also returns those two
        /// columns.
        /// </summary>
        private (double[] offsets, int first, int last) RowOffsets(double exaggeration)
        {
            // Reversed smoothstep: 1 at u = 0, 0 at u = 1, zero slope at both ends. For example, u
            // = 0.5 gives 0.5.
            static double Fade(double u) { u = Math.Clamp(u, 0, 1); return 1 - u * u * (3 - 2 * u); }
            int cols = _xs.Length;
            var offsets = new double[cols];
            int first = -1, last = -1;
            for (int i = 0; i < cols; i++)
            {
                var sec = _sections[i];
                double z = _wl + exaggeration * _e[i];
                // In a trough the first row never comes inside the still-water half-breadth.
                offsets[i] = sec == null ? 0 : z < _wl
                    ? Math.Max(sec.ContactHalfBreadth(z), sec.HalfBreadth(_wl))
                    : sec.ContactHalfBreadth(z);
                // first and last are the forward-most and aft-most columns with a real offset,
                // since _xs descends.
                if (offsets[i] > 1e-6 * _L) { if (first < 0) first = i; last = i; }
            }
            // With no hull column, first = cols and last = -1 make Build's skip tests never match,
            // and all offsets are zero.
            if (first < 0)
                return (new double[cols], cols, -1);
            const double fwd = 0.3, aft = 0.5;
            double stem = fwd * _L;
            // The distance ahead of the first hull column, over 0.3 L, drives the fade. For
            // example, 0.15 L ahead keeps half the offset.
            for (int i = 0; i < first; i++) offsets[i] = offsets[first] * Fade((_xs[i] - _xs[first]) / stem);
            double stern = aft * _L;
            for (int i = last + 1; i < cols; i++) offsets[i] = offsets[last] * Fade((_xs[last] - _xs[i]) / stern);
            return (offsets, first, last);
        }

    }

    /// <summary>
    /// Free-surface grid for a heeled hull: the whole, asymmetric hull section is met by a grid
    /// on each side, without mirroring.
    /// </summary>
    private sealed class HeeledSurfaceGrid : IGrid
    {
        private const int Rows = 90;

        public int FailedSamples { get; private set; }

        private double[] _xs = [], _yt = [], _e = [];
        private bool[] _failed = [];
        private HeeledSection?[] _sections = [];
        private double _wl, _L, _yMax, _colourRef;

        public double ColourRange => _colourRef;
        public bool OvertopsAtTrueScale { get; private set; }

        public static HeeledSurfaceGrid Compute(Mesh fullPosed, double wl, double L,
                                                Func<double[], double[], double[]> elevation)
        {
            var box = fullPosed.GetBoundingBox(true);
            var grid = new HeeledSurfaceGrid
            {
                _wl = wl, _L = L,
                _yMax = 1.4 * L + Math.Max(Math.Abs(box.Min.Y), Math.Abs(box.Max.Y)),
            };
            grid._xs = Columns(box.Max.X + 0.6 * L, box.Max.X, box.Min.X, box.Min.X - 2.5 * L, L);
            // Elevation is sampled only at these non-negative offsets, and BuildSide reads the
            // same row j on both sides.
            grid._yt = Enumerable.Range(0, Rows).Select(j => 1.4 * L * Math.Pow(j / 89.0, 1.6)).ToArray();
            grid._e = elevation(grid._xs, grid._yt);
            grid._failed = new bool[grid._e.Length];
            for (int i = 0; i < grid._e.Length; i++)
                if (!double.IsFinite(grid._e[i]))
                {
                    grid._failed[i] = true;
                    grid._e[i] = 0;
                    grid.FailedSamples++;
                }
            grid._colourRef = 1.5 * Percentile(grid._e.Select(Math.Abs), 0.99);
            if (!(grid._colourRef > 0)) grid._colourRef = 1e-6;
            grid._sections = grid._xs.Select(x => HeeledSection.At(fullPosed, x)).ToArray();
            grid.OvertopsAtTrueScale = Enumerable.Range(0, grid._xs.Length).Any(i =>
                grid._sections[i]?.Overtopped(wl + grid._e[i]) == true);
            return grid;
        }

        public Mesh Build(double exaggeration, SurfaceColours colours, out int clipped)
        {
            int cols = _xs.Length;
            var (yPort, yStarboard, first, last) = SideOffsets(exaggeration);
            var meshPort = BuildSide(1, yPort, exaggeration, colours, out int right);
            var meshStarboard = BuildSide(-1, yStarboard, exaggeration, colours, out int left);
            clipped = right + left;
            var mesh = meshPort.DuplicateMesh();
            int offVertices = mesh.Vertices.Count;
            mesh.Append(meshStarboard);

            double eps = 1e-6 * _L;
            for (int i = 0; i + 1 < cols; i++)
            {
                if (i >= first && i + 1 <= last) continue;   // hull-covered station
                if (i == last || i + 1 == first) continue;   // open for the gap
                int s0 = i * Rows, s1 = (i + 1) * Rows;
                // The strip is open where port and starboard row 0 are more than eps apart. Vertex
                // offVertices + s0 is starboard row 0 at column i.
                bool open0 = yPort[i] - yStarboard[i] > eps, open1 = yPort[i + 1] - yStarboard[i + 1] > eps;
                if (open0 && open1)
                    mesh.Faces.AddFace(offVertices + s0, s0, s1, offVertices + s1);
                else if (open0)
                    mesh.Faces.AddFace(offVertices + s0, s0, s1);
                else if (open1)
                    mesh.Faces.AddFace(s0, s1, offVertices + s1);
            }
            mesh.Faces.CullDegenerateFaces();
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        /// <summary>
        /// One side's rows, from the hull's side <paramref name="y0"/> out to ±yMax.
        /// <paramref name="side"/> is +1/-1 and sets which way "inside the hull" lies.
        /// </summary>
        private Mesh BuildSide(int side, double[] y0, double exaggeration, SurfaceColours colours, out int clipped)
        {
            int cols = _xs.Length;
            var mesh = new Mesh();
            mesh.Vertices.UseDoublePrecisionVertices = true;

            var hullSide = new bool[cols * Rows];
            var vy = new double[cols * Rows];
            var vz = new double[cols * Rows];
            bool InsideAt(int i, double s, double y, double z)
            {
                var a0 = _sections[i]?.Side(z, side);
                var a1 = _sections[i + 1]?.Side(z, side);
                if (a0 == null && a1 == null) return false;
                var lo = a0 ?? a1!.Value;
                var hi = a1 ?? a0!.Value;
                return side * (y - (lo + (hi - lo) * s)) < -1e-3 * _L;
            }
            bool MidInside(int i, double s, int p, int q) => InsideAt(i, s, 0.5 * (vy[p] + vy[q]), 0.5 * (vz[p] + vz[q]));

            var krange = _yt[^1];
            for (int i = 0; i < cols; i++)
            {
                var sec = _sections[i];
                double off = y0[i];
                // Each side runs from its hull side to ±yMax. For side −1 with off = −0.8 and yMax
                // = 15, the last row is at −0.8 − 15.8 = −15.6... −15 is reached as −0.8 − (15 −
                // 0.8·−1)·1 = −15.
                double isoScale = _yMax - side * off;
                for (int j = 0; j < Rows; j++)
                {
                    double e = _e[j * cols + i];
                    double z = _wl + exaggeration * e;
                    // _yt is normalised by its last value, so row j lands at the same fraction of
                    // the way out on both sides.
                    double by = off + side * _yt[j] / krange * isoScale;
                    // Inside lies on the −side direction of the hull side; a null side means the
                    // section does not reach z on that side.
                    if (sec?.Side(z, side) is double inside && side * (by - inside) < 0)
                    {
                        if (side * (inside - by) <= 5e-3 * _L)
                            by = inside + side * 2e-4 * _L;
                        else
                            hullSide[i * Rows + j] = true;
                    }
                    mesh.Vertices.Add(_xs[i], by, z);
                    mesh.VertexColors.Add(WaveColour(e / _colourRef, colours));
                    vy[i * Rows + j] = by;
                    vz[i * Rows + j] = z;
                }
            }

            clipped = 0;
            for (int i = 0; i + 1 < cols; i++)
                for (int j = 0; j + 1 < Rows; j++)
                {
                    int a = i * Rows + j, b = a + 1, c = a + Rows + 1, d = a + Rows;
                    // Failed-sample columns read 0 and would fabricate a crest line through
                    // the hull: the cells are left out.
                    if (_failed[j * cols + i] || _failed[(j + 1) * cols + i] ||
                        _failed[(j + 1) * cols + i + 1] || _failed[j * cols + i + 1])
                        continue;
                    if (hullSide[a] || hullSide[b] || hullSide[c] || hullSide[d] ||
                        MidInside(i, 0, a, b) || MidInside(i, 1, d, c) ||
                        MidInside(i, 0.5, a, d) || MidInside(i, 0.5, b, c) || MidInside(i, 0.5, a, c))
                        clipped++;
                    else if (side > 0)
                        mesh.Faces.AddFace(a, b, c, d);
                    else
                        mesh.Faces.AddFace(a, d, c, b);
                }
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        /// <summary>
        /// Per-column hull sides each side's rows start from: where the exaggerated surface
        /// meets the heeled section, faded ahead of the bow towards the bow section's centre and
        /// held at the last hull column's sides behind the stern.
        /// </summary>
        private (double[] yPort, double[] yStarboard, int first, int last) SideOffsets(double exaggeration)
        {
            static double Fade(double u) { u = Math.Clamp(u, 0, 1); return 1 - u * u * (3 - 2 * u); }
            int cols = _xs.Length;
            var yPort = new double[cols];
            var yStarboard = new double[cols];
            int first = -1, last = -1;
            for (int i = 0; i < cols; i++)
            {
                var sec = _sections[i];
                if (sec == null) continue;
                double z = _wl + exaggeration * _e[i];
                var (yLo, yHi) = sec.Contact(z);
                // Sections narrower than 1e-6 L at the contact height count as no hull.
                if (yHi - yLo <= 1e-6 * _L) continue;
                yPort[i] = yHi;
                yStarboard[i] = yLo;
                if (first < 0) first = i;
                last = i;
            }
            if (first < 0)
                return (new double[cols], new double[cols], cols, -1);

            const double fwd = 0.3;
            var stem = fwd * _L;
            // Ahead of the bow both sides converge on the centre of the first hull section. Behind
            // the stern they are held, so the aft strip keeps the last section's width.
            var center = 0.5 * (yPort[first] + yStarboard[first]);
            for (int i = 0; i < first; i++)
            {
                double u = Fade((_xs[i] - _xs[first]) / stem);
                yPort[i] = center + (yPort[first] - center) * u;
                yStarboard[i] = center + (yStarboard[first] - center) * u;
            }
            for (int i = last + 1; i < cols; i++)
            {
                yPort[i] = yPort[last];
                yStarboard[i] = yStarboard[last];
            }
            return (yPort, yStarboard, first, last);
        }
    }

    /// <summary>
    /// One transverse section of the heeled hull.
    /// </summary>
    internal sealed class HeeledSection
    {
        private readonly Polyline[] _lines;
        private readonly double _yMin, _yMax, _zTop, _zTopS, _zTopP;

        private HeeledSection(Polyline[] lines)
        {
            _lines = lines;
            var pts = lines.SelectMany(l => l).ToArray();
            _yMin = pts.Min(q => q.Y);
            _yMax = pts.Max(q => q.Y);
            _zTop = pts.Max(q => q.Z);
            var mid = 0.5 * (_yMin + _yMax);
            // Each half's top, split at the mid y of the section. A heeled section's two sides can
            // reach different heights.
            _zTopS = pts.Where(q => q.Y <= mid).Select(q => q.Z).DefaultIfEmpty(_zTop).Max();
            _zTopP = pts.Where(q => q.Y >= mid).Select(q => q.Z).DefaultIfEmpty(_zTop).Max();
        }

        public static HeeledSection? At(Mesh full, double x)
        {
            var lines = Intersection.MeshPlane(full, new Plane(new Point3d(x, 0, 0), Vector3d.XAxis));
            return lines is { Length: > 0 } ? new HeeledSection(lines) : null;
        }

        private (double yLo, double yHi)? Span(double z)
        {
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            foreach (var l in _lines)
                for (int i = 0; i + 1 < l.Count; i++)
                {
                    var a = l[i]; var b = l[i + 1];
                    if ((a.Z - z) * (b.Z - z) > 0) continue;
                    // A segment lying along z contributes its midpoint.
                    var y = a.Z == b.Z ? 0.5 * (a.Y + b.Y) : a.Y + (b.Y - a.Y) * (z - a.Z) / (b.Z - a.Z);
                    min = Math.Min(min, y);
                    max = Math.Max(max, y);
                }
            return double.IsFinite(min) ? (min, max) : null;
        }

        /// <summary>
        /// The hull's side at height z (+1: largest y, -1: smallest y): null where the section
        /// does not reach z or z is above that side's own top.
        /// </summary>
        public double? Side(double z, int side)
        {
            var span = Span(z);
            if (span == null || z > (side > 0 ? _zTopP : _zTopS)) return null;
            return side > 0 ? span.Value.yHi : span.Value.yLo;
        }

        /// <summary>
        /// Where the wave surface meets the hull at this height: the smaller (-1) and larger (+1)
        /// y-coordinate, falling back to the section's own range where the hull doesn't reach
        /// up that far on one side.
        /// </summary>
        public (double yLo, double yHi) Contact(double z)
        {
            var span = Span(z);
            // Below the keel there is no contact: (0, 0) keeps the strip closed. Above the top,
            // the section's full y range is used.
            if (span == null && z < _zTop) return (0, 0);
            return (Side(z, -1) ?? _yMin, Side(z, 1) ?? _yMax);
        }

        /// <summary>
        /// Overtopped as soon as z clears the lower side's top.
        /// </summary>
        public bool Overtopped(double z) => z > Math.Min(_zTopS, _zTopP);
    }

    // ---------- streamlines & the pressure map ----------

    /// <summary>
    /// Cp colouring of the hull. The triangles are split along the contact line and along the
    /// <see cref="WetBand"/> depth; Cp = 1 - |u_t|^2/U^2 from the tangential velocity, faded in
    /// from the dry colour over the band. Near-vertical faces at a transom stern stay dry.
    /// </summary>
    private static CpField Pressure(Mesh half, HullFlow flow, double speed, Func<double, double> contactZ,
                                    double L, bool hasTransom)
    {
        double band = WetBand * L;
        int n0 = half.Vertices.Count;
        if (half.Normals.Count != n0)
            half.Normals.ComputeNormals();
        var pos = new List<Point3d>(n0);
        var vel = new List<Vector3d>(n0);
        var ok = new List<bool>(n0);
        var nrm = new List<Vector3d>(n0);
        var depth = new List<double>(n0);
        for (int i = 0; i < n0; i++)
        {
            var at = half.Vertices.Point3dAt(i);
            var u = flow.Velocity[3 * i];
            var v = flow.Velocity[3 * i + 1];
            var w = flow.Velocity[3 * i + 2];
            var normal = (Vector3d)half.Normals[i];
            // On the centreline the normal is kept in the centre plane, so both halves agree.
            if (Math.Abs(at.Y) < 1e-6 * L)
            {
                var inPlane = new Vector3d(normal.X, 0, normal.Z);
                if (inPlane.Unitize())
                    normal = inPlane;
            }
            normal.Unitize();
            pos.Add(at);
            var good = double.IsFinite(u) && double.IsFinite(v) && double.IsFinite(w);
            ok.Add(good);
            vel.Add(good ? new Vector3d(u, v, w) : Vector3d.Zero);
            nrm.Add(normal);
            depth.Add(contactZ(at.X) - at.Z);
        }

        var tris = new List<(int, int, int)>();
        foreach (MeshFace face in half.Faces)
        {
            tris.Add((face.A, face.B, face.C));
            if (face.IsQuad)
                tris.Add((face.A, face.C, face.D));
        }

        // Two passes, at the contact line and at the band depth, leave every triangle on one side
        // of each level. The linear wetness fade then has no kink inside a face.
        foreach (var level in new[] { 0, band })
        {
            var cut = new Dictionary<(int, int), int>();
            var next = new List<(int, int, int)>(tris.Count);

            int Cut(int from, int to)
            {
                // Shared edges are keyed without direction, so neighbouring triangles reuse the
                // same new vertex and the mesh stays closed.
                var key = from < to ? (from, to) : (to, from);
                if (cut.TryGetValue(key, out int known))
                    return known;
                // Cut is only called across the level, so depth[from] − depth[to] is never zero. t
                // is the fraction along the edge where depth equals level.
                double t = (depth[from] - level) / (depth[from] - depth[to]);
                // Cuts within 1e-6 of an end reuse that vertex. AddTriangle then drops the
                // resulting degenerate triangles.
                if (t <= 1e-6)
                    return cut[key] = from;
                if (t >= 0.999999)
                    return cut[key] = to;
                var q = pos[from] + t * (pos[to] - pos[from]);
                var normal = nrm[from] + t * (nrm[to] - nrm[from]);
                if (!normal.Unitize())
                    normal = nrm[from];
                pos.Add(q);
                ok.Add(ok[from] && ok[to]);
                vel.Add(vel[from] + t * (vel[to] - vel[from]));
                nrm.Add(normal);
                depth.Add(contactZ(q.X) - q.Z);
                return cut[key] = pos.Count - 1;
            }

            void AddTriangle(int p0, int p1, int p2)
            {
                if (p0 != p1 && p1 != p2 && p2 != p0)
                    next.Add((p0, p1, p2));
            }

            foreach (var (a, b, c) in tris)
            {
                bool wa = depth[a] > level, wb = depth[b] > level, wc = depth[c] > level;
                if (wa == wb && wb == wc)
                {
                    next.Add((a, b, c));
                    continue;
                }
                // The lone vertex on its side of the level, then the other two in winding order.
                int lone, p1, p2;
                // Cyclic rotations keep the original winding. If a differs from both b and c, a is
                // alone. If it differs only from b, b is alone. Otherwise c is.
                if (wa != wb)
                {
                    if (wa != wc) (lone, p1, p2) = (a, b, c);
                    else (lone, p1, p2) = (b, c, a);
                }
                else
                    (lone, p1, p2) = (c, a, b);
                // One triangle on the lone vertex's side, and the quad on the other side split
                // into two.
                int m1 = Cut(lone, p1), m2 = Cut(lone, p2);
                AddTriangle(lone, m1, m2);
                AddTriangle(m1, p1, p2);
                AddTriangle(m1, p2, m2);
            }
            tris = next;
        }

        int count = pos.Count;
        var field = new CpField { Values = new double[count], Wetness = new double[count], Unlit = new Color[count] };
        // The aft-most wet x. Transom faces are counted only within 0.02 L of it.
        double xSternWet = double.PositiveInfinity;
        for (int i = 0; i < count; i++)
            if (depth[i] > 0)
                xSternWet = Math.Min(xSternWet, pos[i].X);

        // Area per vertex: a third of each adjacent triangle.
        var area = new double[count];
        foreach (var (a, b, c) in tris)
        {
            // Half the cross product's length is the triangle's area; a third goes to each corner.
            var share = Vector3d.CrossProduct(pos[b] - pos[a], pos[c] - pos[a]).Length / 6;
            area[a] += share;
            area[b] += share;
            area[c] += share;
        }

        var samples = new List<(double Value, double Weight)>();
        double min = double.PositiveInfinity, max = double.NegativeInfinity;
        for (int i = 0; i < count; i++)
        {
            field.Values[i] = double.NaN;
            // Wetness rises from 0 at the contact line to 1 at band depth. For example, L = 10
            // (band 0.1) and depth 0.05 give 0.5.
            double wet = Math.Clamp(depth[i] / band, 0, 1);
            if (wet <= 0)
                continue;
            if (hasTransom && Math.Abs(nrm[i].X) > 0.7 && pos[i].X < xSternWet + 0.02 * L)
            {
                field.Transom++;
                continue;
            }
            if (!ok[i])
            {
                field.Unevaluated++;
                continue;
            }
            var u = vel[i];
            // The normal component is removed: Vector3d·Vector3d is the dot product. For example,
            // |u_t| = 1.1 U gives Cp = −0.21.
            var tangential = u - u * nrm[i] * nrm[i];
            double cp = 1 - tangential.SquareLength / (speed * speed);
            field.Values[i] = cp;
            field.Wetness[i] = wet;
            samples.Add((Math.Abs(cp), area[i]));
            min = Math.Min(min, cp);
            max = Math.Max(max, cp);
        }
        if (samples.Count > 0)
        {
            // Rounds up to a multiple of 0.05. For example, a 98th percentile of 0.23 gives 0.25.
            // The −1e-9 keeps an exact multiple such as 0.25 from rising to 0.30.
            field.Range = Math.Max(0.05, Math.Ceiling(WeightedPercentile(samples, 0.98) / 0.05 - 1e-9) * 0.05);
            field.Min = min;
            field.Max = max;
        }

        var light = new Vector3d(0.25, -0.45, 0.86);
        light.Unitize();
        var mesh = new Mesh();
        for (int i = 0; i < count; i++)
        {
            mesh.Vertices.Add(pos[i]);
            mesh.Normals.Add(nrm[i]);
            // Dry, transom and unevaluated vertices keep Value NaN and take the dry colour.
            var colour = double.IsNaN(field.Values[i])
                ? DryHull
                : Mix(DryHull, CpColour(field.Values[i] / field.Range), field.Wetness[i]);
            // Kept before shading for PressureHullForDocument.
            field.Unlit[i] = colour;
            // Two-sided shading between 0.72 and 1.0 of the colour, from |n·light|.
            double shade = 0.72 + 0.28 * Math.Abs(nrm[i] * light);
            mesh.VertexColors.Add(System.Drawing.Color.FromArgb((int)(colour.R * shade),
                                                                (int)(colour.G * shade),
                                                                (int)(colour.B * shade)));
        }
        foreach (var (a, b, c) in tris)
            mesh.Faces.AddFace(a, b, c);
        field.Mesh = mesh;
        return field;
    }

    /// <summary>The value below which a fraction <paramref name="q"/> of the total weight lies.</summary>
    private static double WeightedPercentile(List<(double Value, double Weight)> samples, double q)
    {
        var sorted = samples.Where(s => double.IsFinite(s.Value) && s.Weight > 0).OrderBy(s => s.Value).ToArray();
        if (sorted.Length == 0)
            return 0;
        // Non-finite values and non-positive weights are ignored. For example, weights 1, 1, 2 on
        // values 0.1, 0.2, 0.3 with q = 0.5 return 0.2.
        double total = sorted.Sum(s => s.Weight);
        double running = 0;
        foreach (var s in sorted)
        {
            running += s.Weight;
            if (running >= q * total)
                return s.Value;
        }
        return sorted[^1].Value;
    }

    /// <summary>Both halves of a half-mesh, mirrored about the centre plane.</summary>
    internal static Mesh Mirror(Mesh half)
    {
        var mirrored = half.DuplicateMesh();
        mirrored.Transform(Transform.Mirror(new Plane(Point3d.Origin, Vector3d.YAxis)));
        mirrored.Flip(true, true, true);
        var whole = half.DuplicateMesh();
        whole.Append(mirrored);
        whole.Normals.ComputeNormals();
        return whole;
    }

    /// <summary>Surface streamlines over the underwater half hull: a row of seeds on a section
    /// near the bow, traced aft, then seeds on sections further aft, traced both ways wherever
    /// no line passes close by yet.</summary>
    private static List<Traced> TraceSurfaceStreamlines(Mesh half, HullFlow flow, double speed,
                                           Func<double, double> contactZ, double L, int perSide)
    {
        var streamlines = new List<Traced>();
        var velocityAt = new Vector3d[half.Vertices.Count];
        for (int i = 0; i < velocityAt.Length; i++)
        {
            var u = flow.Velocity[3 * i];
            var v = flow.Velocity[3 * i + 1];
            var w = flow.Velocity[3 * i + 2];
            // Non-finite velocities are replaced by the free stream (−speed, 0, 0), so traces
            // continue through them.
            velocityAt[i] = double.IsFinite(u) && double.IsFinite(v) && double.IsFinite(w)
                ? new Vector3d(u, v, w)
                : new Vector3d(-speed, 0, 0);
        }
        double xWet = double.NegativeInfinity, xAft = double.PositiveInfinity, zDeepest = double.PositiveInfinity;
        for (int i = 0; i < half.Vertices.Count; i++)
        {
            var p = half.Vertices.Point3dAt(i);
            if (p.Z >= contactZ(p.X)) continue;
            xWet = Math.Max(xWet, p.X);
            xAft = Math.Min(xAft, p.X);
            zDeepest = Math.Min(zDeepest, p.Z);
        }
        if (!double.IsFinite(xWet)) return streamlines;
        // An interior reference height between the deepest point and the mid-length contact. Trace
        // orients normals away from the centre-plane point at this height.
        var zInside = 0.5 * (zDeepest + contactZ(0.5 * (xWet + xAft)));
        Polyline? Section(double x)
        {
            var pieces = Intersection.MeshPlane(half, new Plane(new Point3d(x, 0, 0), Vector3d.XAxis));
            if (pieces is not { Length: > 0 }) return null;
            // Only the longest cut is used; its points below 0.2 % of L under the contact line are
            // kept, with interpolated crossings.
            var line = pieces.OrderByDescending(q => q.Length).First();
            var z0 = contactZ(x) - 2e-3 * L;
            var underwater = new List<Point3d>();
            for (int j = 0; j < line.Count; j++)
            {
                if (line[j].Z < z0)
                    underwater.Add(line[j]);
                if (j + 1 < line.Count && line[j].Z < z0 != line[j + 1].Z < z0)
                    underwater.Add(line[j] + (line[j + 1] - line[j]) * ((z0 - line[j].Z) / (line[j + 1].Z - line[j].Z)));
            }
            return underwater.Count >= 2 ? new Polyline(underwater) : null;
        }
        // f = 0 at the forward-most wet x and 1 at the aft-most.
        double At(double f) => xWet - f * (xWet - xAft);

        var first = Section(At(0.06));
        if (first == null) return streamlines;
        var h = L / 300;
        var xStop = xAft - WetBand * L;
        var xFwd = xWet + WetBand * L;
        // Streamline spacing: the mid-length underwater girth shared among the seeds.
        var d = (Section(At(0.5))?.Length ?? first.Length) / perSide;
        // Within searches only the 27 neighbouring cells, so it is exact for radii up to the cell
        // size d. Here it is called with d and 0.5 d.
        var near = new PointHash(d);

        int seeds = Math.Clamp((int)Math.Round(first.Length / d), 4, perSide);
        for (int k = 0; k < seeds; k++)
        {
            // Seeds are spaced evenly in polyline parameter (vertex index), not in arc length.
            var start = first.PointAt((k + 0.5) / seeds * (first.Count - 1));
            var traced = Trace(half, velocityAt, start, speed, contactZ, zInside, xStop, xFwd, h, L, 1, null);
            if (traced.Points.Count >= 6)
            {
                streamlines.Add(Finish(traced));
                near.AddRange(traced.Points);
            }
        }
        // A zero or NaN spacing stops after the bow row.
        if (!(d > 0)) return streamlines;

        bool TooClose(Point3d q) => near.Within(q, 0.5 * d);
        foreach (var f in new[] { 0.2, 0.35, 0.5, 0.65, 0.8, 0.92 })
        {
            var section = Section(At(f));
            if (section == null) continue;
            int n = Math.Max(1, (int)(section.Length / (0.5 * d)));
            for (int k = 0; k < n; k++)
            {
                var start = section.PointAt((k + 0.5) / n * (section.Count - 1));
                if (near.Within(start, d)) continue;
                var ahead = Trace(half, velocityAt, start, speed, contactZ, zInside, xStop, xFwd, h, L, 1, TooClose);
                var behind = Trace(half, velocityAt, start, speed, contactZ, zInside, xStop, xFwd, h, L, -1, TooClose);
                if (ahead.Points.Count == 0) continue;
                var joined = (Points: new List<Point3d>(), Ratios: new List<double>(), Normals: new List<Vector3d>());
                // Both traces start at the same projected point; the backward one is reversed
                // without its first point so the start appears once.
                for (int j = behind.Points.Count - 1; j >= 1; j--)
                {
                    joined.Points.Add(behind.Points[j]);
                    joined.Ratios.Add(behind.Ratios[j]);
                    joined.Normals.Add(behind.Normals[j]);
                }
                joined.Points.AddRange(ahead.Points);
                joined.Ratios.AddRange(ahead.Ratios);
                joined.Normals.AddRange(ahead.Normals);
                if (joined.Points.Count >= 6)
                {
                    streamlines.Add(Finish(joined));
                    near.AddRange(joined.Points);
                }
            }
        }
        return streamlines;
    }

    private static Traced Finish((List<Point3d> Points, List<double> Ratios, List<Vector3d> Normals) t)
    {
        // One colour per segment, from the mean of its end ratios; callers pass at least 6 points.
        var colours = new Color[t.Points.Count - 1];
        for (int i = 0; i < colours.Length; i++)
            colours[i] = SpeedColour(0.5 * (t.Ratios[i] + t.Ratios[i + 1]));
        return new Traced
        {
            Line = new Polyline(t.Points),
            Colours = colours,
            Normals = t.Normals.ToArray(),
            Mean = SpeedColour(t.Ratios.Average()),
        };
    }

    /// <summary>
    /// Steps along the tangential flow on the hull surface from <paramref name="start"/>, in
    /// direction <paramref name="dir"/>, until the line leaves the wetted hull, stalls, or
    /// comes too close to an existing line.
    /// </summary>
    private static (List<Point3d> Points, List<double> Ratios, List<Vector3d> Normals) Trace(
        Mesh m, Vector3d[] vel, Point3d start, double speed, Func<double, double> contactZ, double zInside,
        double xStop, double xFwd, double h, double L, int dir, Func<Point3d, bool>? tooClose)
    {
        var points = new List<Point3d>();
        var ratios = new List<double>();
        var normals = new List<Vector3d>();
        var at = start;
        // 1200 steps of L/300 cap a line at 4 L of path.
        for (int step = 0; step < 1200; step++)
        {
            var mp = m.ClosestMeshPoint(at, 0.03 * L);
            if (mp == null) break;
            var face = m.Faces[mp.FaceIndex];
            var u = vel[face.A] * mp.T[0] + vel[face.B] * mp.T[1] + vel[face.C] * mp.T[2];
            if (face.IsQuad)
                u += vel[face.D] * mp.T[3];
            var normal = (Vector3d)m.FaceNormals[mp.FaceIndex];
            var along = u - u * normal * normal;
            double local = along.Length;
            // A stall: the tangential speed is almost nil.
            if (local < 1e-9 * speed) break;
            // Normals point away from the hull's interior.
            if (normal * (mp.Point - new Point3d(mp.Point.X, 0, zInside)) < 0)
                normal = -normal;
            // A step that advanced less than 0.3 h has stuck, for example by projecting back onto
            // the same point.
            if (points.Count > 0 && mp.Point.DistanceTo(points[^1]) < 0.3 * h) break;
            if (points.Count > 0 && tooClose != null && tooClose(mp.Point)) break;
            points.Add(mp.Point);
            ratios.Add(local / speed);
            normals.Add(normal);
            var next = mp.Point + along * (dir * h / local);
            // The point already added is kept; the line stops once the next step would rise above
            // the contact line or leave the x range.
            if (next.Z > contactZ(next.X) || next.X < xStop || next.X > xFwd) break;
            at = next;
        }
        return (points, ratios, normals);
    }

    // Colour of dry hull vertices in the pressure map.
    private static readonly Color DryHull = System.Drawing.Color.FromArgb(205, 205, 210);

    /// <summary>Cp as a fraction of <see cref="CpRange"/>, on the crest/trough colour scale.</summary>
    public static Color CpColour(double t) => WaveColour(Math.Clamp(t, -1, 1), SurfaceColours.CrestTrough);

    private sealed class Traced
    {
        public Polyline Line = new();
        public Color[] Colours = [];
        public Vector3d[] Normals = [];
        public Color Mean;
    }

    private sealed class CpField
    {
        public Mesh Mesh = new();
        public Color[] Unlit = [];
        public double[] Values = [];
        public double[] Wetness = [];
        public double Range = 0.05;
        public double Min, Max;
        public int Unevaluated, Transom;
    }

    // Spatial hash of streamline points, to tell whether a seed lies close to an existing line.
    private sealed class PointHash
    {
        private readonly double _cell;
        private readonly Dictionary<(long, long, long), List<Point3d>> _bins = [];

        public PointHash(double cell) { _cell = cell > 0 ? cell : 1; }

        private (long, long, long) Key(Point3d p) =>
            ((long)Math.Floor(p.X / _cell), (long)Math.Floor(p.Y / _cell), (long)Math.Floor(p.Z / _cell));

        public void AddRange(IEnumerable<Point3d> pts)
        {
            foreach (var p in pts)
            {
                var key = Key(p);
                if (!_bins.TryGetValue(key, out var bin)) _bins[key] = bin = [];
                bin.Add(p);
            }
        }

        public bool Within(Point3d p, double r)
        {
            var (kx, ky, kz) = Key(p);
            double r2 = r * r;
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    for (long dz = -1; dz <= 1; dz++)
                        if (_bins.TryGetValue((kx + dx, ky + dy, kz + dz), out var bin))
                            foreach (var q in bin)
                                if (p.DistanceToSquared(q) < r2) return true;
            return false;
        }
    }

    public static Color Mix(Color a, Color b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        return System.Drawing.Color.FromArgb((int)(a.R + (b.R - a.R) * t),
                                      (int)(a.G + (b.G - a.G) * t),
                                      (int)(a.B + (b.B - a.B) * t));
    }

    /// <summary>Speed ratio on the streamline colour scale: blue below mid grey, red above.</summary>
    public static Color SpeedColour(double r)
    {
        // For example, ratio 1.1 gives t = 0.4. Ratio 1 is light grey; 1.25 is full red and 0.75
        // full blue.
        var t = Math.Clamp((r - 1) / SpeedColourSpan, -1, 1);
        var light = System.Drawing.Color.FromArgb(235, 235, 235);
        var dark = t < 0 ? System.Drawing.Color.FromArgb(30, 90, 200) : System.Drawing.Color.FromArgb(215, 40, 30);
        var f = Math.Abs(t);
        return System.Drawing.Color.FromArgb((int)(light.R + (dark.R - light.R) * f),
                                      (int)(light.G + (dark.G - light.G) * f),
                                      (int)(light.B + (dark.B - light.B) * f));
    }

    /// <summary>Grid stations along x: dense at bow and stern, sparser mid-body.</summary>
    private static double[] Columns(double xFwd, double xBow, double xStern, double xAft, double L)
    {
        List<double> Grow(double from, double to, double h0, double h1)
        {
            var xs = new List<double>();
            double x = from, h = h0, dir = Math.Sign(to - from);
            // Steps grow by 1.2 up to h1. The last point snaps to 'to' when within half a step,
            // and 'to' always ends the list; 'from' is never included.
            while ((to - x) * dir > 0.5 * h)
            {
                x += dir * h;
                xs.Add((to - x) * dir < 0.5 * h ? to : x);
                h = Math.Min(1.2 * h, h1);
            }
            if (xs.Count == 0 || xs[^1] != to) xs.Add(to);
            return xs;
        }

        void Uniform(List<double> xs, double from, double to, double step)
        {
            int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(to - from) / step));
            // Adds n equal steps, excluding 'from' and including 'to'. For example, L = 10 gives
            // about 0.017 near the ends and 0.067 mid-body.
            for (int k = 1; k <= n; k++) xs.Add(from + (to - from) * k / n);
        }

        // The hull's stations stop just short of the stem and the stern; fine spacing over a
        // short span at each end of the hull, coarser mid-body, growing away from the hull.
        double clearance = 1e-4 * L;
        const double span = 0.03;
        double xFwdHull = xBow - clearance;
        double xAftHull = xStern + clearance;
        var xs = Grow(xFwdHull, xFwd, L / 600, L / 60);
        // The whole array descends in x from xFwd to xAft. ContactZ's search and the Fade signs in
        // RowOffsets and SideOffsets rely on this.
        xs.Reverse(); // upstream order
        xs.Add(xFwdHull);
        Uniform(xs, xFwdHull, xFwdHull - span * L, L / 600);
        Uniform(xs, xFwdHull - span * L, xAftHull + span * L, L / 150);
        Uniform(xs, xAftHull + span * L, xAftHull, L / 600);
        xs.AddRange(Grow(xAftHull, xAft, L / 600, L / 60));
        return xs.ToArray();
    }

    private static double Percentile(IEnumerable<double> values, double q)
    {
        double[] arr = [.. values.Where(double.IsFinite).OrderBy(v => v)];
        // Index floor(q·(n − 1)) of the sorted finite values. For example, 200 values at q = 0.99
        // pick index 197. Empty input gives 0.
        return arr.Length == 0 ? 0 : arr[(int)Math.Clamp(q * (arr.Length - 1), 0, arr.Length - 1)];
    }

    /// <summary>Colour stops of a scheme: trough end, still water, crest end.</summary>
    public static (Color sea, Color still, Color extreme) Stops(SurfaceColours scheme) => scheme switch
    {
        SurfaceColours.CrestTrough =>
            (System.Drawing.Color.FromArgb(24, 79, 149), System.Drawing.Color.FromArgb(240, 239, 236), System.Drawing.Color.FromArgb(184, 51, 47)),
        SurfaceColours.Monochrome =>
            (System.Drawing.Color.FromArgb(58, 58, 58), System.Drawing.Color.FromArgb(140, 140, 140), System.Drawing.Color.FromArgb(230, 230, 230)),
        SurfaceColours.Jet =>
            (JetColour(0), JetColour(0.5), JetColour(1)),
        _ => // Ocean: deep navy through sea blue to a pale crest
             (System.Drawing.Color.FromArgb(10, 35, 95), System.Drawing.Color.FromArgb(40, 110, 175), System.Drawing.Color.FromArgb(225, 240, 250)),
    };

    /// <summary>Rainbow colour map at <paramref name="t"/> in [0, 1]: blue, cyan, green,
    /// yellow, red.</summary>
    private static Color JetColour(double t)
    {
        static int C(double v) => (int)Math.Round(255 * Math.Clamp(v, 0, 1));
        // Overlapping triangular ramps per channel. t = 0 gives (0, 0, 128), t = 0.5 gives (128,
        // 255, 128), and t = 1 gives (128, 0, 0).
        return System.Drawing.Color.FromArgb(C(1.5 - Math.Abs(4 * t - 3)), C(1.5 - Math.Abs(4 * t - 2)), C(1.5 - Math.Abs(4 * t - 1)));
    }

    public static Color WaveColour(double s, SurfaceColours scheme)
    {
        s = Math.Clamp(s, -1, 1);
        // Jet maps s in [−1, 1] onto its whole range; the other schemes blend from still water
        // towards the trough or crest colour by |s|.
        if (scheme == SurfaceColours.Jet) return JetColour(0.5 * (s + 1));
        var (sea, still, ex) = Stops(scheme);
        var target = s < 0 ? sea : ex;
        var f = Math.Abs(s);
        return System.Drawing.Color.FromArgb((int)(still.R + (target.R - still.R) * f),
                                      (int)(still.G + (target.G - still.G) * f),
                                      (int)(still.B + (target.B - still.B) * f));
    }
}
