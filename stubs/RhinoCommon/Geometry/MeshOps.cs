// Stand-in for RhinoCommon's geometry (Rhino is the host CAD program): plain code holding the members
// the plug-in calls, not the real library. Mesh topology, welding, closest points, box meshes and the
// mesh-by-convex-mesh boolean intersection.
namespace Rhino.Geometry;

public partial class Mesh
{
    readonly Dictionary<string, (int version, object value)> _cache = [];

    /// <summary>A value derived from the mesh, kept until the mesh changes.</summary>
    internal T Cached<T>(string key, Func<T> make) where T : class
    {
        lock (_cache)
        {
            if (_cache.TryGetValue(key, out var c) && c.version == Version) return (T)c.value;
            var v = make();
            _cache[key] = (Version, v);
            return v;
        }
    }

    /// <summary>Each vertex's topological vertex: the first vertex at the same place.</summary>
    internal int[] TopologyIds => Cached("top", () => MeshOps.WeldMap(V, MeshOps.WeldTolerance(V), (_, _) => true));

    /// <summary>True when every edge (vertices taken by place) is shared by exactly two faces.</summary>
    public bool IsClosed
    {
        get
        {
            if (F.Count == 0 || F.Exists(f => !ValidFace(f))) return false;
            var top = TopologyIds;
            var count = new Dictionary<(int, int), int>();
            foreach (var f in F)
            {
                int[] loop = f.IsQuad ? [f.A, f.B, f.C, f.D] : [f.A, f.B, f.C];
                for (int i = 0; i < loop.Length; i++)
                {
                    int a = top[loop[i]], b = top[loop[(i + 1) % loop.Length]];
                    if (a == b) continue;
                    var key = a < b ? (a, b) : (b, a);
                    count[key] = count.GetValueOrDefault(key) + 1;
                }
            }
            return count.Count > 0 && count.Values.All(c => c == 2);
        }
    }

    /// <summary>The number of pieces whose faces do not touch (vertices taken by place).</summary>
    public int DisjointMeshCount
    {
        get
        {
            var top = TopologyIds;
            var uf = new MeshOps.UnionFind(V.Count);
            var used = new bool[V.Count];
            foreach (var f in F)
            {
                if (!ValidFace(f)) continue;
                foreach (var k in new[] { f.B, f.C, f.D }) uf.Join(top[f.A], top[k]);
                used[top[f.A]] = true;
            }
            var roots = new HashSet<int>();
            for (int i = 0; i < V.Count; i++) if (used[i]) roots.Add(uf.Find(i));
            return roots.Count;
        }
    }

    /// <summary>The point of the mesh closest to <paramref name="testPoint"/>; null when the mesh is empty or
    /// the point is farther than <paramref name="maximumDistance"/> (no limit when that is not positive).</summary>
    public MeshPoint? ClosestMeshPoint(Point3d testPoint, double maximumDistance)
    {
        var tree = Cached("tree", () => new MeshOps.TriangleTree(this));
        double limit = maximumDistance > 0 ? maximumDistance * maximumDistance : double.PositiveInfinity;
        var hit = tree.Closest(testPoint, limit);
        if (hit is not { } h) return null;
        var t = new double[4];
        var f = F[h.tri.face];
        var (u, v, w) = h.bary;
        if (h.tri.second) { t[0] = u; t[2] = v; t[3] = w; }   // the (A, C, D) half of a quad
        else { t[0] = u; t[1] = v; t[2] = w; }
        if (!f.IsQuad) t[3] = 0;
        return new MeshPoint { FaceIndex = h.tri.face, Point = h.point, T = t };
    }

    /// <summary>A closed box of quads, <paramref name="xCount"/> x <paramref name="yCount"/> x
    /// <paramref name="zCount"/> to a side, wound to face outward, its vertices shared.</summary>
    public static Mesh CreateFromBox(BoundingBox box, int xCount, int yCount, int zCount)
    {
        int[] n = [Math.Max(1, xCount), Math.Max(1, yCount), Math.Max(1, zCount)];
        double[] lo = [box.Min.X, box.Min.Y, box.Min.Z], hi = [box.Max.X, box.Max.Y, box.Max.Z];
        var ticks = new double[3][];
        for (int k = 0; k < 3; k++)
            ticks[k] = Enumerable.Range(0, n[k] + 1).Select(i => i == n[k] ? hi[k] : lo[k] + (hi[k] - lo[k]) * i / n[k]).ToArray();
        var m = new Mesh();
        var index = new Dictionary<(int, int, int), int>();
        int Vertex(int[] ijk)
        {
            var key = (ijk[0], ijk[1], ijk[2]);
            if (!index.TryGetValue(key, out int id))
                index[key] = id = m.Vertices.Add(ticks[0][ijk[0]], ticks[1][ijk[1]], ticks[2][ijk[2]]);
            return id;
        }
        for (int k = 0; k < 3; k++)
            for (int side = 0; side < 2; side++)
            {
                // u x v points along +k; swapped on the low side so the face looks outward
                int u = (k + 1) % 3, v = (k + 2) % 3;
                if (side == 0) (u, v) = (v, u);
                for (int i = 0; i < n[u]; i++)
                    for (int j = 0; j < n[v]; j++)
                    {
                        int[] Corner(int di, int dj)
                        {
                            var c = new int[3];
                            c[k] = side == 0 ? 0 : n[k]; c[u] = i + di; c[v] = j + dj;
                            return c;
                        }
                        m.Faces.AddFace(Vertex(Corner(0, 0)), Vertex(Corner(1, 0)), Vertex(Corner(1, 1)), Vertex(Corner(0, 1)));
                    }
            }
        m.Normals.ComputeNormals();
        return m;
    }

    /// <summary>
    /// The part of the closed meshes of <paramref name="firstSet"/> inside the closed convex meshes of
    /// <paramref name="secondSet"/> (a box, say): each is clipped by the planes of the convex mesh's faces and
    /// every cut is closed by fanning its edges to one point on the cutting plane, so the result is closed
    /// and its volume integrals are exact. Null when an input is not closed or a second mesh is not convex.
    /// </summary>
    public static Mesh[]? CreateBooleanIntersection(IEnumerable<Mesh> firstSet, IEnumerable<Mesh> secondSet)
    {
        var firsts = firstSet.ToList();
        var seconds = secondSet.ToList();
        if (firsts.Any(m => m == null || !m.IsClosed) || seconds.Any(m => m == null || !m.IsClosed)) return null;
        var result = new List<Mesh>();
        foreach (var cutter in seconds)
        {
            var planes = MeshOps.ConvexPlanes(cutter);
            if (planes == null) return null;
            foreach (var body in firsts)
            {
                var soup = body.Triangles().Select(t => new[] { body.V[t.a], body.V[t.b], body.V[t.c] }).ToList();
                var bb = body.GetBoundingBox(true);
                bb.Union(cutter.GetBoundingBox(true));
                double eps = 1e-11 * (bb.Diagonal.Length + Math.Abs(bb.Min.X) + Math.Abs(bb.Min.Y) + Math.Abs(bb.Min.Z));
                foreach (var (o, nrm) in planes) soup = MeshOps.ClipAndCap(soup, o, nrm, eps);
                if (soup.Count == 0) continue;
                var m = new Mesh();
                foreach (var t in soup)
                {
                    int i0 = m.V.Count;
                    m.V.AddRange(t);
                    m.F.Add(new MeshFace(i0, i0 + 1, i0 + 2));
                }
                m.Changed();
                m.Vertices.CombineIdentical(true, true);
                m.Normals.ComputeNormals();
                result.Add(m);
            }
        }
        return [.. result];
    }
}

internal static class MeshOps
{
    internal sealed class UnionFind(int n)
    {
        readonly int[] _p = Enumerable.Range(0, n).ToArray();
        public int Find(int i) { while (_p[i] != i) { _p[i] = _p[_p[i]]; i = _p[i]; } return i; }
        public void Join(int a, int b) { a = Find(a); b = Find(b); if (a != b) _p[Math.Max(a, b)] = Math.Min(a, b); }
    }

    /// <summary>The distance below which two vertices count as the same place: rounding noise on the mesh's size.</summary>
    internal static double WeldTolerance(List<Point3d> v)
    {
        var bb = BoundingBox.Of(v);
        return bb.IsValid ? 1e-9 * bb.Diagonal.Length : 0;
    }

    static (long, long, long) Cell(Point3d p, double h) =>
        ((long)Math.Floor(p.X / h), (long)Math.Floor(p.Y / h), (long)Math.Floor(p.Z / h));

    /// <summary>For each point, the first earlier point within <paramref name="tol"/> that
    /// <paramref name="compatible"/> accepts (itself when none).</summary>
    internal static int[] WeldMap(List<Point3d> v, double tol, Func<int, int, bool> compatible)
    {
        var rep = new int[v.Count];
        if (!(tol > 0))
        {
            var exact = new Dictionary<Point3d, List<int>>();
            for (int i = 0; i < v.Count; i++)
            {
                rep[i] = i;
                if (!exact.TryGetValue(v[i], out var list)) exact[v[i]] = list = [];
                foreach (int j in list) if (compatible(i, j)) { rep[i] = j; break; }
                if (rep[i] == i) list.Add(i);
            }
            return rep;
        }
        var grid = new Dictionary<(long, long, long), List<int>>();
        double t2 = tol * tol;
        for (int i = 0; i < v.Count; i++)
        {
            rep[i] = i;
            var (cx, cy, cz) = Cell(v[i], tol);
            for (long dx = -1; dx <= 1 && rep[i] == i; dx++)
                for (long dy = -1; dy <= 1 && rep[i] == i; dy++)
                    for (long dz = -1; dz <= 1 && rep[i] == i; dz++)
                        if (grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var list))
                            foreach (int j in list)
                                if (v[i].DistanceToSquared(v[j]) <= t2 && compatible(i, j)) { rep[i] = j; break; }
            if (rep[i] != i) continue;
            if (!grid.TryGetValue((cx, cy, cz), out var own)) grid[(cx, cy, cz)] = own = [];
            own.Add(i);
        }
        return rep;
    }

    /// <summary>Groups of points chained by distances within <paramref name="distance"/>: each point's group root.</summary>
    internal static int[] Groups(List<Point3d> v, double distance, Func<int, bool> use)
    {
        var uf = new UnionFind(v.Count);
        if (distance > 0)
        {
            var grid = new Dictionary<(long, long, long), List<int>>();
            double d2 = distance * distance;
            for (int i = 0; i < v.Count; i++)
            {
                if (!use(i)) continue;
                var (cx, cy, cz) = Cell(v[i], distance);
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                            if (grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var list))
                                foreach (int j in list) if (v[i].DistanceToSquared(v[j]) <= d2) uf.Join(i, j);
                if (!grid.TryGetValue((cx, cy, cz), out var own)) grid[(cx, cy, cz)] = own = [];
                own.Add(i);
            }
        }
        return Enumerable.Range(0, v.Count).Select(uf.Find).ToArray();
    }

    /// <summary>The distinct planes of a closed convex mesh's faces, normals outward; null when it is not convex.</summary>
    internal static List<(Point3d origin, Vector3d normal)>? ConvexPlanes(Mesh m)
    {
        var bb = m.GetBoundingBox(true);
        double tol = 1e-9 * bb.Diagonal.Length;
        var planes = new List<(Point3d, Vector3d)>();
        foreach (var (a, b, c, _, _) in m.Triangles())
        {
            var n = Vector3d.CrossProduct(m.V[b] - m.V[a], m.V[c] - m.V[a]);
            if (!n.Unitize()) continue;
            var o = m.V[a];
            if (planes.Any(p => p.Item2 * n > 1 - 1e-12 && Math.Abs((o - p.Item1) * p.Item2) <= tol)) continue;
            if (m.V.Any(p => (p - o) * n > tol)) return null;
            planes.Add((o, n));
        }
        return planes;
    }

    /// <summary>
    /// Keeps the part of a triangle soup on the inner side of a plane (normal pointing to the side that goes)
    /// and closes the cut: each kept polygon edge lying on the plane is fanned, reversed, to one point of the
    /// plane. Triangles lying in the plane are dropped (the fan replaces them).
    /// </summary>
    internal static List<Point3d[]> ClipAndCap(List<Point3d[]> soup, Point3d origin, Vector3d normal, double eps)
    {
        var kept = new List<Point3d[]>(soup.Count);
        var cut = new List<(Point3d a, Point3d b)>();
        var poly = new List<(Point3d p, bool on)>(4);
        foreach (var t in soup)
        {
            double[] s = [(t[0] - origin) * normal, (t[1] - origin) * normal, (t[2] - origin) * normal];
            int onPlane = s.Count(v => Math.Abs(v) <= eps);
            if (s.All(v => v <= eps) && onPlane <= 1) { kept.Add(t); continue; }   // inside, no edge on the plane
            if (s[0] > eps && s[1] > eps && s[2] > eps) continue;
            poly.Clear();
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                bool inI = s[i] <= eps, inJ = s[j] <= eps, onI = Math.Abs(s[i]) <= eps, onJ = Math.Abs(s[j]) <= eps;
                if (inI) poly.Add((t[i], onI));
                if (inI != inJ && !onI && !onJ)
                    poly.Add((t[i] + (t[j] - t[i]) * (s[i] / (s[i] - s[j])), true));
            }
            if (poly.Count < 3 || poly.TrueForAll(q => q.on)) continue;
            for (int i = 0; i < poly.Count; i++)
            {
                var (a, onA) = poly[i];
                var (b, onB) = poly[(i + 1) % poly.Count];
                if (onA && onB) cut.Add((a, b));
            }
            for (int i = 1; i + 1 < poly.Count; i++) kept.Add([poly[0].p, poly[i].p, poly[i + 1].p]);
        }
        if (cut.Count > 0)
        {
            double x = 0, y = 0, z = 0;
            foreach (var (a, b) in cut) { x += a.X + b.X; y += a.Y + b.Y; z += a.Z + b.Z; }
            var centre = new Point3d(x / (2 * cut.Count), y / (2 * cut.Count), z / (2 * cut.Count));
            centre -= normal * ((centre - origin) * normal);
            foreach (var (a, b) in cut) kept.Add([b, a, centre]);
        }
        return kept;
    }

    /// <summary>Barycentric weights of the point of triangle abc closest to p.</summary>
    internal static (double u, double v, double w) ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
    {
        Vector3d ab = b - a, ac = c - a, ap = p - a;
        double d1 = ab * ap, d2 = ac * ap;
        if (d1 <= 0 && d2 <= 0) return (1, 0, 0);
        var bp = p - b;
        double d3 = ab * bp, d4 = ac * bp;
        if (d3 >= 0 && d4 <= d3) return (0, 1, 0);
        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) { double s = d1 / (d1 - d3); return (1 - s, s, 0); }
        var cp = p - c;
        double d5 = ab * cp, d6 = ac * cp;
        if (d6 >= 0 && d5 <= d6) return (0, 0, 1);
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) { double s = d2 / (d2 - d6); return (1 - s, 0, s); }
        double va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { double s = (d4 - d3) / (d4 - d3 + (d5 - d6)); return (0, 1 - s, s); }
        double den = va + vb + vc;
        if (!(Math.Abs(den) > 0)) return (1, 0, 0);
        double vv = vb / den, ww = vc / den;
        return (1 - vv - ww, vv, ww);
    }

    /// <summary>A bounding-volume tree over a mesh's triangles (quads as two), for nearest points and line hits.</summary>
    internal sealed class TriangleTree
    {
        internal readonly record struct Tri(int a, int b, int c, int face, bool second);
        readonly Mesh _m;
        readonly Tri[] _tris;
        readonly List<(BoundingBox box, int left, int right, int start, int count)> _nodes = [];

        public TriangleTree(Mesh m)
        {
            _m = m;
            _tris = m.Triangles().Where(t => m.ValidFace(new MeshFace(t.a, t.b, t.c)))
                .Select(t => new Tri(t.a, t.b, t.c, t.face, t.second)).ToArray();
            if (_tris.Length > 0) Build(0, _tris.Length);
        }

        BoundingBox Box(Tri t) { var b = new BoundingBox(_m.V[t.a], _m.V[t.a]); b.Union(_m.V[t.b]); b.Union(_m.V[t.c]); return b; }
        Point3d Centre(Tri t) { var a = _m.V[t.a]; var b = _m.V[t.b]; var c = _m.V[t.c]; return new((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3); }

        int Build(int start, int count)
        {
            var box = BoundingBox.Empty;
            for (int i = start; i < start + count; i++) box.Union(Box(_tris[i]));
            int id = _nodes.Count;
            _nodes.Add((box, -1, -1, start, count));
            if (count <= 4) return id;
            var cb = BoundingBox.Empty;
            for (int i = start; i < start + count; i++) cb.Union(Centre(_tris[i]));
            var d = cb.Diagonal;
            Func<Point3d, double> key = d.X >= d.Y && d.X >= d.Z ? p => p.X : d.Y >= d.Z ? p => p.Y : p => p.Z;
            var keys = new double[_tris.Length];
            for (int i = start; i < start + count; i++) keys[i] = key(Centre(_tris[i]));
            Array.Sort(keys, _tris, start, count);
            int half = count / 2;
            int l = Build(start, half), r = Build(start + half, count - half);
            _nodes[id] = (box, l, r, start, count);
            return id;
        }

        static double BoxDistance2(BoundingBox b, Point3d p)
        {
            double dx = Math.Max(0, Math.Max(b.Min.X - p.X, p.X - b.Max.X));
            double dy = Math.Max(0, Math.Max(b.Min.Y - p.Y, p.Y - b.Max.Y));
            double dz = Math.Max(0, Math.Max(b.Min.Z - p.Z, p.Z - b.Max.Z));
            return dx * dx + dy * dy + dz * dz;
        }

        public (Tri tri, Point3d point, (double, double, double) bary)? Closest(Point3d p, double limit2)
        {
            if (_tris.Length == 0) return null;
            double best = limit2;
            (Tri, Point3d, (double, double, double))? found = null;
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                var n = _nodes[stack.Pop()];
                if (BoxDistance2(n.box, p) > best) continue;
                if (n.left < 0)
                {
                    for (int i = n.start; i < n.start + n.count; i++)
                    {
                        var t = _tris[i];
                        var (u, v, w) = ClosestOnTriangle(p, _m.V[t.a], _m.V[t.b], _m.V[t.c]);
                        var a = _m.V[t.a]; var b = _m.V[t.b]; var c = _m.V[t.c];
                        var q = new Point3d(u * a.X + v * b.X + w * c.X, u * a.Y + v * b.Y + w * c.Y, u * a.Z + v * b.Z + w * c.Z);
                        double d2 = q.DistanceToSquared(p);
                        if (d2 <= best) { best = d2; found = (t, q, (u, v, w)); }
                    }
                    continue;
                }
                var (l, r) = (_nodes[n.left], _nodes[n.right]);
                bool leftFirst = BoxDistance2(l.box, p) <= BoxDistance2(r.box, p);
                stack.Push(leftFirst ? n.right : n.left);
                stack.Push(leftFirst ? n.left : n.right);
            }
            return found;
        }

        /// <summary>Parameters along the segment from -> to where it meets a triangle.</summary>
        public List<double> SegmentHits(Point3d from, Point3d to)
        {
            var hits = new List<double>();
            if (_tris.Length == 0) return hits;
            var dir = to - from;
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                var n = _nodes[stack.Pop()];
                if (!SegmentMeetsBox(from, dir, n.box)) continue;
                if (n.left >= 0) { stack.Push(n.left); stack.Push(n.right); continue; }
                for (int i = n.start; i < n.start + n.count; i++)
                {
                    var t = _tris[i];
                    Point3d a = _m.V[t.a], b = _m.V[t.b], c = _m.V[t.c];
                    Vector3d e1 = b - a, e2 = c - a;
                    var pv = Vector3d.CrossProduct(dir, e2);
                    double det = e1 * pv;
                    double scale = e1.Length * e2.Length * dir.Length;
                    if (!(Math.Abs(det) > 1e-14 * scale)) continue;   // parallel to the triangle
                    var tv = from - a;
                    double u = (tv * pv) / det;
                    if (u < -1e-12 || u > 1 + 1e-12) continue;
                    var qv = Vector3d.CrossProduct(tv, e1);
                    double v = (dir * qv) / det;
                    if (v < -1e-12 || u + v > 1 + 1e-12) continue;
                    double s = (e2 * qv) / det;
                    if (s < -1e-12 || s > 1 + 1e-12) continue;
                    hits.Add(Math.Clamp(s, 0, 1));
                }
            }
            return hits;
        }

        static bool SegmentMeetsBox(Point3d p, Vector3d d, BoundingBox b)
        {
            double t0 = 0, t1 = 1;
            double[] o = [p.X, p.Y, p.Z], dv = [d.X, d.Y, d.Z], lo = [b.Min.X, b.Min.Y, b.Min.Z], hi = [b.Max.X, b.Max.Y, b.Max.Z];
            for (int k = 0; k < 3; k++)
            {
                double pad = 1e-9 * (hi[k] - lo[k]) + 1e-300;
                if (dv[k] == 0) { if (o[k] < lo[k] - pad || o[k] > hi[k] + pad) return false; continue; }
                double a = (lo[k] - pad - o[k]) / dv[k], c = (hi[k] + pad - o[k]) / dv[k];
                if (a > c) (a, c) = (c, a);
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, c);
                if (t0 > t1) return false;
            }
            return true;
        }
    }
}
