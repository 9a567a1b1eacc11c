// Stand-in for RhinoCommon (Rhino is the host CAD program): plain code holding the members the plug-in calls.
// The document's tables: objects (add, replace, delete, undelete, selection), layers, groups and views.
using System.Collections;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public sealed class ObjectTable : IEnumerable<RhinoObject>
{
    readonly RhinoDoc _doc;
    readonly List<RhinoObject> _objects = new();   // live and deleted, in the order added

    internal ObjectTable(RhinoDoc doc) => _doc = doc;

    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);

    public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes) =>
        Add(new PolylineGeometry(points), attributes);

    /// <summary>Adds a copy of the geometry with a copy of the attributes; the new object's id.</summary>
    public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
    {
        if (geometry is null) return Guid.Empty;
        var obj = new RhinoObject(_doc, Guid.NewGuid(), geometry.Duplicate(), (attributes ?? new ObjectAttributes()).Duplicate());
        lock (_objects) _objects.Add(obj);
        return obj.Id;
    }

    public RhinoObject? FindId(Guid id)
    {
        lock (_objects) return _objects.Find(o => o.Id == id && !o.IsDeleted);
    }

    /// <summary>Gives the object new geometry: a new object with the same id and attributes.</summary>
    public bool Replace(Guid objectId, GeometryBase geometry)
    {
        RhinoObject? old = FindId(objectId);
        if (old is null || geometry is null) return false;
        var replacement = new RhinoObject(_doc, objectId, geometry.Duplicate(), old.Attributes) { IsSelected = old.IsSelected };
        lock (_objects) _objects[_objects.IndexOf(old)] = replacement;
        _doc.RaiseReplace(objectId);
        return true;
    }

    public bool Delete(Guid objectId, bool quiet)
    {
        RhinoObject? obj = FindId(objectId);
        if (obj is null) return false;
        obj.IsDeleted = true;
        obj.IsSelected = false;
        _doc.RaiseDelete(obj);
        return true;
    }

    public bool Undelete(Guid objectId)
    {
        RhinoObject? obj;
        lock (_objects) obj = _objects.Find(o => o.Id == objectId && o.IsDeleted);
        if (obj is null) return false;
        obj.IsDeleted = false;
        _doc.RaiseUndelete(obj);
        return true;
    }

    public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
    {
        if (obj is null || newAttributes is null || FindId(obj.Id) is not { } live) return false;
        live.Attributes = newAttributes.Duplicate();
        return true;
    }

    public bool Select(Guid objectId) => FindId(objectId)?.Select(true) == 1;

    public int UnselectAll()
    {
        int n = 0;
        foreach (RhinoObject o in this)
            if (o.IsSelected) { o.Select(false); n++; }
        return n;
    }

    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
        this.Where(o => o.IsSelected).ToList();

    public IEnumerator<RhinoObject> GetEnumerator()
    {
        List<RhinoObject> live;
        lock (_objects) live = _objects.Where(o => !o.IsDeleted).ToList();
        return live.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class LayerTable
{
    readonly List<Layer> _layers = new() { new Layer { Id = Guid.NewGuid(), Name = "Default" } };

    internal LayerTable() { }

    public Layer this[int index] => _layers[index];

    /// <summary>Adds a copy of the layer; -1 when it has no name or its full path is taken.</summary>
    public int Add(Layer layer)
    {
        if (string.IsNullOrEmpty(layer.Name) || FindByFullPath(FullPath(layer), -1) >= 0) return -1;
        _layers.Add(new Layer { Id = layer.Id == Guid.Empty ? Guid.NewGuid() : layer.Id, Name = layer.Name, ParentLayerId = layer.ParentLayerId });
        return _layers.Count - 1;
    }

    /// <summary>The index of the layer whose path (names joined by "::") is given.</summary>
    public int FindByFullPath(string layerPath, int notFoundReturnValue)
    {
        int i = _layers.FindIndex(l => string.Equals(FullPath(l), layerPath, StringComparison.OrdinalIgnoreCase));
        return i >= 0 ? i : notFoundReturnValue;
    }

    string FullPath(Layer layer)
    {
        Layer? parent = layer.ParentLayerId == Guid.Empty ? null : _layers.Find(l => l.Id == layer.ParentLayerId);
        return parent is null ? layer.Name : FullPath(parent) + "::" + layer.Name;
    }
}

public sealed class GroupTable
{
    int _count;

    internal GroupTable() { }

    /// <summary>A new, empty group's index.</summary>
    public int Add() => _count++;
}

public sealed class ViewTable
{
    readonly RhinoDoc _doc;

    internal ViewTable(RhinoDoc doc) => _doc = doc;

    /// <summary>Stand-in: what the last redraw drew (null before the first).</summary>
    public DisplayPipeline? LastDrawn { get; private set; }

    /// <summary>Draws the document once: its objects and every enabled display conduit.</summary>
    public void Redraw() => LastDrawn = DisplayConduit.DrawFrame(_doc);
}
