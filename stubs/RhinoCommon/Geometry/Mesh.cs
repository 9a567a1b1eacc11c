// Stand-in for RhinoCommon's geometry (Rhino is the host CAD program): plain code holding the members
// the plug-in calls, not the real library. The polygon mesh and its vertex, face, normal and colour lists.
using System.Collections;
using System.Drawing;

namespace Rhino.Geometry;

/// <summary>A triangle (C == D) or a quad, by vertex index.</summary>
public struct MeshFace
{
    public int A { readonly get; set; }
    public int B { readonly get; set; }
    public int C { readonly get; set; }
    public int D { readonly get; set; }
    public readonly bool IsQuad => C != D;

    internal MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    internal MeshFace(int a, int b, int c) : this(a, b, c, c) { }
}

/// <summary>
/// Vertices (double precision), faces, vertex normals, face normals and vertex colours. Normals and colours
/// are kept only while they match the vertex (or face) count.
/// </summary>
public partial class Mesh : GeometryBase
{
    internal readonly List<Point3d> V = [];
    internal readonly List<MeshFace> F = [];
    internal readonly List<Vector3f> N = [];
    internal readonly List<Vector3f> FN = [];
    internal readonly List<Color> Col = [];
    internal int Version;   // bumped by every change, so cached search structures know when to rebuild

    public Mesh()
    {
        Vertices = new MeshVertexList(this);
        Faces = new MeshFaceList(this);
        Normals = new MeshVertexNormalList(this);
        FaceNormals = new MeshFaceNormalList(this);
        VertexColors = new MeshVertexColorList(this);
    }

    public MeshVertexList Vertices { get; }
    public MeshFaceList Faces { get; }
    public MeshVertexNormalList Normals { get; }
    public MeshFaceNormalList FaceNormals { get; }
    public MeshVertexColorList VertexColors { get; }

    internal void Changed() => Version++;

    public Mesh DuplicateMesh()
    {
        var m = new Mesh();
        m.V.AddRange(V); m.F.AddRange(F); m.N.AddRange(N); m.FN.AddRange(FN); m.Col.AddRange(Col);
        m.Vertices.UseDoublePrecisionVertices = Vertices.UseDoublePrecisionVertices;
        return m;
    }

    public override GeometryBase Duplicate() => DuplicateMesh();

    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(V);

    /// <summary>Moves the vertices; vertex and face normals follow their faces' winding (so a mirror turns
    /// them over with the winding, and <see cref="Flip"/> restores both).</summary>
    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < V.Count; i++) V[i] = xform.Apply(V[i]);
        for (int i = 0; i < N.Count; i++) N[i] = TransformNormal(xform, N[i]);
        for (int i = 0; i < FN.Count; i++) FN[i] = TransformNormal(xform, FN[i]);
        Changed();
        return V.TrueForAll(p => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z));
    }

    static Vector3f TransformNormal(Transform xform, Vector3d n)
    {
        var v = xform.ApplyCofactor(n);
        v.Unitize();
        return new Vector3f(v);
    }

    /// <summary>Adds the other mesh's vertices and faces; normals and colours are kept where both meshes
    /// have them (colours are padded with white where only one has them).</summary>
    public void Append(Mesh other)
    {
        int n0 = V.Count, f0 = F.Count;
        bool normals = N.Count == n0 && other.N.Count == other.V.Count;
        bool faceNormals = FN.Count == f0 && other.FN.Count == other.F.Count;
        bool colours = (Col.Count == n0 && n0 > 0) || (other.Col.Count == other.V.Count && other.V.Count > 0);
        V.AddRange(other.V);
        foreach (var f in other.F) F.Add(new MeshFace(f.A + n0, f.B + n0, f.C + n0, f.D + n0));
        if (normals) N.AddRange(other.N); else N.Clear();
        if (faceNormals) FN.AddRange(other.FN); else FN.Clear();
        if (colours)
        {
            while (Col.Count < n0) Col.Add(Color.White);
            if (Col.Count > n0) Col.RemoveRange(n0, Col.Count - n0);
            for (int i = 0; i < other.V.Count; i++) Col.Add(i < other.Col.Count ? other.Col[i] : Color.White);
        }
        else Col.Clear();
        Changed();
    }

    /// <summary>Turns vertex normals, face normals and the faces' winding over, each as asked.</summary>
    public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
    {
        if (vertexNormals) for (int i = 0; i < N.Count; i++) N[i] = new Vector3f(-N[i].X, -N[i].Y, -N[i].Z);
        if (faceNormals) for (int i = 0; i < FN.Count; i++) FN[i] = new Vector3f(-FN[i].X, -FN[i].Y, -FN[i].Z);
        if (faceOrientation)
            for (int i = 0; i < F.Count; i++)
            {
                var f = F[i];
                F[i] = f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B);
            }
        Changed();
    }

    /// <summary>Drops the vertices no face uses (with their normals and colours) and faces with invalid indices.</summary>
    public bool Compact()
    {
        F.RemoveAll(f => !ValidFace(f));
        if (FN.Count != F.Count) FN.Clear();
        var used = new bool[V.Count];
        foreach (var f in F) { used[f.A] = used[f.B] = used[f.C] = used[f.D] = true; }
        Reindex(i => used[i]);
        return true;
    }

    internal bool ValidFace(MeshFace f) =>
        f.A >= 0 && f.B >= 0 && f.C >= 0 && f.D >= 0 && f.A < V.Count && f.B < V.Count && f.C < V.Count && f.D < V.Count;

    /// <summary>Keeps the vertices <paramref name="keep"/> selects, in order, and renumbers the faces.</summary>
    internal void Reindex(Func<int, bool> keep)
    {
        var map = new int[V.Count];
        int k = 0;
        bool normals = N.Count == V.Count, colours = Col.Count == V.Count;
        for (int i = 0; i < V.Count; i++)
        {
            if (!keep(i)) { map[i] = -1; continue; }
            map[i] = k;
            V[k] = V[i];
            if (normals) N[k] = N[i];
            if (colours) Col[k] = Col[i];
            k++;
        }
        V.RemoveRange(k, V.Count - k);
        if (normals) N.RemoveRange(k, N.Count - k); else N.Clear();
        if (colours) Col.RemoveRange(k, Col.Count - k); else Col.Clear();
        for (int i = 0; i < F.Count; i++)
        {
            var f = F[i];
            F[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
        }
        Changed();
    }

    /// <summary>The faces as triangles (quads split along A-C into ABC and ACD, the second), by vertex index,
    /// with the face each came from.</summary>
    internal IEnumerable<(int a, int b, int c, int face, bool second)> Triangles()
    {
        for (int i = 0; i < F.Count; i++)
        {
            var f = F[i];
            yield return (f.A, f.B, f.C, i, false);
            if (f.IsQuad) yield return (f.A, f.C, f.D, i, true);
        }
    }

    internal Vector3d FaceNormal(MeshFace f)
    {
        var n = f.IsQuad
            ? Vector3d.CrossProduct(V[f.C] - V[f.A], V[f.D] - V[f.B])
            : Vector3d.CrossProduct(V[f.B] - V[f.A], V[f.C] - V[f.A]);
        n.Unitize();
        return n;
    }

    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => [];   // kernel work
    public static Mesh? CreateFromSubD(SubD subd, int displayDensity) => null;                  // kernel work
}

public class MeshVertexList
{
    readonly Mesh _m;
    internal MeshVertexList(Mesh m) { _m = m; }

    public int Count => _m.V.Count;

    /// <summary>Vertices are always held in double precision; the flag is kept as set.</summary>
    public bool UseDoublePrecisionVertices { get; set; } = true;

    public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
    public int Add(Point3d vertex)
    {
        _m.V.Add(vertex);
        _m.Changed();
        return _m.V.Count - 1;
    }

    public Point3d Point3dAt(int index) => _m.V[index];

    public bool SetVertex(int index, double x, double y, double z)
    {
        if (index < 0 || index >= _m.V.Count) return false;
        _m.V[index] = new Point3d(x, y, z);
        _m.Changed();
        return true;
    }

    /// <summary>Merges vertices at the same place (normals and colours too, unless ignored), keeping the first of
    /// each group, and renumbers the faces. "The same place" allows the last digits of rounding: within 1e-9 of
    /// the mesh's size.</summary>
    public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
    {
        var m = _m;
        int n = m.V.Count;
        if (n == 0) return true;
        bool normals = !ignoreNormals && m.N.Count == n, colours = !ignoreAdditional && m.Col.Count == n;
        var rep = MeshOps.WeldMap(m.V, MeshOps.WeldTolerance(m.V), (i, j) =>
            (!normals || (m.N[i].X == m.N[j].X && m.N[i].Y == m.N[j].Y && m.N[i].Z == m.N[j].Z))
            && (!colours || m.Col[i].ToArgb() == m.Col[j].ToArgb()));
        for (int i = 0; i < m.F.Count; i++)
        {
            var f = m.F[i];
            m.F[i] = new MeshFace(rep[f.A], rep[f.B], rep[f.C], rep[f.D]);
        }
        m.Reindex(i => rep[i] == i);
        return true;
    }

    /// <summary>Moves vertices that lie within <paramref name="distance"/> of one another (chains included) to the
    /// mean of their group; returns how many moved.</summary>
    public int Align(double distance, IEnumerable<bool>? whichVertices = null)
    {
        var m = _m;
        int n = m.V.Count;
        var which = whichVertices?.ToArray();
        bool Use(int i) => which == null || (i < which.Length && which[i]);
        var root = MeshOps.Groups(m.V, distance, Use);
        var sum = new Dictionary<int, (double x, double y, double z, int k)>();
        for (int i = 0; i < n; i++)
        {
            if (!Use(i)) continue;
            var p = m.V[i];
            sum.TryGetValue(root[i], out var s);
            sum[root[i]] = (s.x + p.X, s.y + p.Y, s.z + p.Z, s.k + 1);
        }
        int moved = 0;
        for (int i = 0; i < n; i++)
        {
            if (!Use(i)) continue;
            var s = sum[root[i]];
            if (s.k < 2) continue;
            var q = new Point3d(s.x / s.k, s.y / s.k, s.z / s.k);
            if (q.X != m.V[i].X || q.Y != m.V[i].Y || q.Z != m.V[i].Z) { m.V[i] = q; moved++; }
        }
        if (moved > 0) m.Changed();
        return moved;
    }
}

public class MeshFaceList : IEnumerable<MeshFace>
{
    readonly Mesh _m;
    internal MeshFaceList(Mesh m) { _m = m; }

    public int Count => _m.F.Count;

    public MeshFace this[int index]
    {
        get => _m.F[index];
        set { _m.F[index] = value; _m.FN.Clear(); _m.Changed(); }
    }

    public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(vertex1, vertex2, vertex3, vertex3);
    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
    {
        _m.F.Add(new MeshFace(vertex1, vertex2, vertex3, vertex4));
        _m.FN.Clear();
        _m.Changed();
        return _m.F.Count - 1;
    }

    /// <summary>Splits every quad along its shorter diagonal.</summary>
    public bool ConvertQuadsToTriangles()
    {
        var v = _m.V;
        var result = new List<MeshFace>(_m.F.Count);
        bool any = false;
        foreach (var f in _m.F)
        {
            if (!f.IsQuad) { result.Add(f); continue; }
            any = true;
            if (v[f.A].DistanceToSquared(v[f.C]) <= v[f.B].DistanceToSquared(v[f.D]))
            { result.Add(new MeshFace(f.A, f.B, f.C)); result.Add(new MeshFace(f.A, f.C, f.D)); }
            else
            { result.Add(new MeshFace(f.A, f.B, f.D)); result.Add(new MeshFace(f.B, f.C, f.D)); }
        }
        if (any) { _m.F.Clear(); _m.F.AddRange(result); _m.FN.Clear(); _m.Changed(); }
        return true;
    }

    /// <summary>Removes faces collapsed to a line or a point: fewer than three distinct vertices, or no area
    /// (against their size). A quad with one repeated vertex becomes a triangle. Returns how many were removed.</summary>
    public int CullDegenerateFaces()
    {
        var v = _m.V;
        var kept = new List<MeshFace>(_m.F.Count);
        int removed = 0;
        foreach (var f0 in _m.F)
        {
            if (!_m.ValidFace(f0)) { removed++; continue; }
            var idx = new List<int>(4) { f0.A, f0.B, f0.C };
            if (f0.IsQuad) idx.Add(f0.D);
            for (int i = 0; i < idx.Count && idx.Count > 2;)
            {
                if (idx[i] == idx[(i + 1) % idx.Count]) idx.RemoveAt(i); else i++;
            }
            if (idx.Distinct().Count() != idx.Count || idx.Count < 3) { removed++; continue; }
            var f = idx.Count == 4 ? new MeshFace(idx[0], idx[1], idx[2], idx[3]) : new MeshFace(idx[0], idx[1], idx[2]);
            var cross = f.IsQuad
                ? Vector3d.CrossProduct(v[f.C] - v[f.A], v[f.D] - v[f.B])
                : Vector3d.CrossProduct(v[f.B] - v[f.A], v[f.C] - v[f.A]);
            double size = 0;
            for (int i = 0; i < idx.Count; i++) size = Math.Max(size, v[idx[i]].DistanceToSquared(v[idx[(i + 1) % idx.Count]]));
            if (!(cross.Length > 1e-12 * size)) { removed++; continue; }
            kept.Add(f);
        }
        if (removed > 0 || kept.Count != _m.F.Count || !kept.SequenceEqual(_m.F))
        {
            _m.F.Clear(); _m.F.AddRange(kept); _m.FN.Clear(); _m.Changed();
        }
        return removed;
    }

    /// <summary>Deletes the given faces; with <paramref name="compact"/> the vertices left unused go too.
    /// Returns the number of faces left.</summary>
    public int DeleteFaces(IEnumerable<int> faceIndexes, bool compact)
    {
        var gone = new HashSet<int>(faceIndexes.Where(i => i >= 0 && i < _m.F.Count));
        if (gone.Count > 0)
        {
            var kept = _m.F.Where((_, i) => !gone.Contains(i)).ToList();
            _m.F.Clear(); _m.F.AddRange(kept); _m.FN.Clear(); _m.Changed();
        }
        if (compact) _m.Compact();
        return _m.F.Count;
    }

    public IEnumerator<MeshFace> GetEnumerator() => _m.F.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class MeshFaceNormalList
{
    readonly Mesh _m;
    internal MeshFaceNormalList(Mesh m) { _m = m; }

    /// <summary>The unit normal of each face from its winding (a quad's from its diagonals).</summary>
    public bool ComputeFaceNormals()
    {
        _m.FN.Clear();
        foreach (var f in _m.F) _m.FN.Add(new Vector3f(_m.FaceNormal(f)));
        return true;
    }

    /// <summary>A face's normal; computed for all faces first when the list does not match them.</summary>
    public Vector3f this[int index]
    {
        get { if (_m.FN.Count != _m.F.Count) ComputeFaceNormals(); return _m.FN[index]; }
        set { if (_m.FN.Count != _m.F.Count) ComputeFaceNormals(); _m.FN[index] = value; }
    }
}

public class MeshVertexNormalList
{
    readonly Mesh _m;
    internal MeshVertexNormalList(Mesh m) { _m = m; }

    public int Count => _m.N.Count;

    public int Add(Vector3d normal)
    {
        _m.N.Add(new Vector3f(normal));
        return _m.N.Count - 1;
    }

    public Vector3f this[int index] { get => _m.N[index]; set => _m.N[index] = value; }

    /// <summary>Each vertex normal is the area-weighted mean of its faces' normals; also computes the face normals.</summary>
    public bool ComputeNormals()
    {
        var sum = new Vector3d[_m.V.Count];
        foreach (var (a, b, c, _, _) in _m.Triangles())
        {
            if (!_m.ValidFace(new MeshFace(a, b, c))) continue;
            var n = Vector3d.CrossProduct(_m.V[b] - _m.V[a], _m.V[c] - _m.V[a]);
            sum[a] += n; sum[b] += n; sum[c] += n;
        }
        _m.N.Clear();
        foreach (var s in sum)
        {
            var n = s;
            if (!n.Unitize()) n = Vector3d.ZAxis;
            _m.N.Add(new Vector3f(n));
        }
        _m.FaceNormals.ComputeFaceNormals();
        return true;
    }
}

public class MeshVertexColorList
{
    readonly Mesh _m;
    internal MeshVertexColorList(Mesh m) { _m = m; }

    public int Add(Color color) { _m.Col.Add(color); return _m.Col.Count - 1; }
    public bool AppendColors(Color[] colors) { _m.Col.AddRange(colors); return true; }
    public void Clear() => _m.Col.Clear();
}

/// <summary>A point on a mesh: the face, the point, and its weights on the face's vertices A, B, C, D.</summary>
public class MeshPoint
{
    public int FaceIndex { get; internal init; }
    public Point3d Point { get; internal init; }
    public double[] T { get; internal init; } = new double[4];
}

/// <summary>Settings for meshing NURBS geometry, held as set (the meshing itself is kernel work).</summary>
public class MeshingParameters
{
    public bool ComputeCurvature { get; set; }
    public double GridAspectRatio { get; set; } = 6;
    public bool JaggedSeams { get; set; }
    public double MaximumEdgeLength { get; set; }
    public double MinimumEdgeLength { get; set; } = 0.0001;
    public double RefineAngle { get; set; }
    public bool RefineGrid { get; set; } = true;
    public double RelativeTolerance { get; set; }
    public bool SimplePlanes { get; set; }
    public double Tolerance { get; set; }
}
