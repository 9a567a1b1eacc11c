// Stand-in for RhinoCommon's geometry (Rhino is the host CAD program): plain code holding the members
// the plug-in calls, not the real library. The point list a polyline is built on.
using System.Collections;
using Rhino.Geometry;

namespace Rhino.Collections;

public class RhinoList<T> : IReadOnlyList<T>
{
    internal readonly List<T> Items = [];

    public int Count => Items.Count;
    public T this[int index] { get => Items[index]; set => Items[index] = value; }
    public void Add(T item) => Items.Add(item);
    public List<T>.Enumerator GetEnumerator() => Items.GetEnumerator();
    IEnumerator<T> IEnumerable<T>.GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
}

public class Point3dList : RhinoList<Point3d>
{
}
