// Stand-in for RhinoCommon's geometry (Rhino is the host CAD program): plain code holding the members
// the plug-in calls, not the real library. Mesh-plane and mesh-line intersections.
namespace Rhino.Geometry.Intersect;

public static class Intersection
{
    /// <summary>The cut of a mesh by a plane: the segments where its triangles cross the plane, chained into
    /// polylines through the mesh edges they share. A loop is closed (its last point repeats the first); a cut
    /// that runs off an open edge of the mesh is an open polyline.</summary>
    public static Polyline[] MeshPlane(Mesh mesh, Plane plane) => MeshPlane(mesh, [plane]);

    public static Polyline[] MeshPlane(Mesh mesh, IEnumerable<Plane> planes)
    {
        var result = new List<Polyline>();
        if (mesh == null || mesh.F.Count == 0) return [];
        var (tris, used) = mesh.Cached("cut", () =>
        {
            var top = mesh.TopologyIds;
            var t3 = mesh.Triangles().Where(t => mesh.ValidFace(new MeshFace(t.a, t.b, t.c)))
                .Select(t => (a: top[t.a], b: top[t.b], c: top[t.c])).Where(t => t.a != t.b && t.b != t.c && t.c != t.a).ToArray();
            return Tuple.Create(t3, t3.SelectMany(t => new[] { t.a, t.b, t.c }).Distinct().ToArray());
        });
        var s = new double[mesh.V.Count];
        foreach (var plane in planes)
        {
            // a vertex on the plane counts as below it, so every crossing lies on an edge with one end above
            foreach (int i in used) s[i] = plane.DistanceTo(mesh.V[i]);
            var segments = new List<((int, int) from, (int, int) to)>();
            foreach (var (a, b, c) in tris)
            {
                bool ua = s[a] > 0, ub = s[b] > 0, uc = s[c] > 0;
                if (ua == ub && ub == uc) continue;
                (int, int)? exit = null, entry = null;
                for (int k = 0; k < 3; k++)
                {
                    int p = k == 0 ? a : k == 1 ? b : c, q = k == 0 ? b : k == 1 ? c : a;
                    bool upP = s[p] > 0, upQ = s[q] > 0;
                    if (upP == upQ) continue;
                    var key = p < q ? (p, q) : (q, p);
                    if (!upP) exit = key; else entry = key;
                }
                if (exit is { } e && entry is { } n) segments.Add((e, n));
            }
            foreach (var chain in Chain(segments))
            {
                var line = new Polyline();
                foreach (var key in chain)
                {
                    var (i, j) = key;
                    Point3d pi = mesh.V[i], pj = mesh.V[j];
                    var p = pi + (pj - pi) * (s[i] / (s[i] - s[j]));
                    if (line.Count == 0 || line[^1].DistanceToSquared(p) > 0) line.Add(p);
                }
                bool closed = chain.Count > 1 && chain[0] == chain[^1];
                if (closed && line.Count > 1 && line[0].DistanceToSquared(line[^1]) == 0 && line.Count < 4) continue;
                if (line.Count >= 2) result.Add(line);
            }
        }
        return [.. result];
    }

    /// <summary>Chains segments into paths through their shared end keys; a closed path repeats its first key.</summary>
    static List<List<(int, int)>> Chain(List<((int, int) from, (int, int) to)> segments)
    {
        var at = new Dictionary<(int, int), List<int>>();
        for (int i = 0; i < segments.Count; i++)
        {
            foreach (var k in new[] { segments[i].from, segments[i].to })
            {
                if (!at.TryGetValue(k, out var l)) at[k] = l = [];
                l.Add(i);
            }
        }
        var done = new bool[segments.Count];
        var chains = new List<List<(int, int)>>();

        List<(int, int)> Walk(int first, (int, int) start)
        {
            var path = new List<(int, int)> { start };
            int seg = first;
            var key = start;
            while (true)
            {
                done[seg] = true;
                key = segments[seg].from == key ? segments[seg].to : segments[seg].from;
                path.Add(key);
                int next = at[key].FirstOrDefault(i => !done[i], -1);
                if (next < 0) break;
                seg = next;
            }
            return path;
        }

        // open paths start at an end that no other segment continues, then the loops
        foreach (var (key, list) in at)
            if (list.Count(i => !done[i]) % 2 == 1)
            {
                int first = list.First(i => !done[i]);
                chains.Add(Walk(first, key));
            }
        for (int i = 0; i < segments.Count; i++)
            if (!done[i]) chains.Add(Walk(i, segments[i].from));
        return chains;
    }

    /// <summary>The points where the finite line meets the mesh's faces, in order from its start.</summary>
    public static Point3d[] MeshLine(Mesh mesh, Line line)
    {
        if (mesh == null || mesh.F.Count == 0) return [];
        var tree = mesh.Cached("tree", () => new MeshOps.TriangleTree(mesh));
        var ts = tree.SegmentHits(line.From, line.To);
        ts.Sort();
        var result = new List<Point3d>();
        double last = double.NegativeInfinity;
        foreach (var t in ts)
        {
            if (t - last <= 1e-12) continue;   // the same point, met on an edge shared by two faces
            result.Add(line.From + line.Direction * t);
            last = t;
        }
        return [.. result];
    }
}
