// Stand-in for RhinoCommon (Rhino is the host CAD program): plain code holding the members the plug-in calls.
// Document objects: an object's id, geometry and attributes (name, layer, colour, groups, user strings); layers.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects;

[Flags]
public enum ObjectType { Surface = 1, PolysrfFilter = 2, Brep = 4, Extrusion = 8, SubD = 16, Mesh = 32 }

public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1 }

public class RhinoObject
{
    internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
    {
        Document = doc; Id = id; Geometry = geometry; Attributes = attributes;
    }

    public RhinoDoc Document { get; }
    public Guid Id { get; }
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; set; }
    internal bool IsSelected { get; set; }
    internal bool IsDeleted { get; set; }

    /// <summary>Selects or unselects the object; 1 when it ends selected, else 0.</summary>
    public int Select(bool on)
    {
        IsSelected = on && !IsDeleted;
        return IsSelected ? 1 : 0;
    }

    public string ShortDescription(bool plural) => Geometry switch
    {
        Mesh => plural ? "meshes" : "mesh",
        Brep => plural ? "polysurfaces" : "polysurface",
        Extrusion => plural ? "extrusions" : "extrusion",
        SubD => plural ? "SubDs" : "SubD",
        Curve => plural ? "curves" : "curve",
        _ => plural ? "objects" : "object",
    };

    /// <summary>The object-type flags the geometry answers to, for GetObject's filter.</summary>
    internal ObjectType Types => Geometry switch
    {
        Mesh => ObjectType.Mesh,
        Brep => ObjectType.Brep | ObjectType.PolysrfFilter | ObjectType.Surface,
        Extrusion => ObjectType.Extrusion | ObjectType.Surface,
        SubD => ObjectType.SubD,
        _ => 0,
    };
}

public class ObjectAttributes
{
    Dictionary<string, string> _userStrings = new();
    List<int> _groups = new();

    public string Name { get; set; } = "";
    public int LayerIndex { get; set; }
    public Color ObjectColor { get; set; } = Color.Black;
    public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;

    public void AddToGroup(int groupIndex) { if (!_groups.Contains(groupIndex)) _groups.Add(groupIndex); }

    /// <summary>Sets a user string; a null value removes the key.</summary>
    public bool SetUserString(string key, string? value)
    {
        if (value is null) _userStrings.Remove(key);
        else _userStrings[key] = value;
        return true;
    }

    public string? GetUserString(string key) => _userStrings.TryGetValue(key, out string? v) ? v : null;

    public ObjectAttributes Duplicate()
    {
        var copy = (ObjectAttributes)MemberwiseClone();
        copy._userStrings = new Dictionary<string, string>(_userStrings);
        copy._groups = new List<int>(_groups);
        return copy;
    }
}

/// <summary>A reference to a picked object.</summary>
public class ObjRef
{
    readonly RhinoObject _object;

    internal ObjRef(RhinoObject obj) => _object = obj;

    public GeometryBase Geometry() => _object.Geometry;
    public Guid ObjectId => _object.Id;
}

public class Layer
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public Guid ParentLayerId { get; set; }
}

public class RhinoObjectEventArgs : EventArgs
{
    internal RhinoObjectEventArgs(RhinoObject obj) => TheObject = obj;

    public RhinoObject TheObject { get; }
    public Guid ObjectId => TheObject.Id;
}

public class RhinoReplaceObjectEventArgs : EventArgs
{
    internal RhinoReplaceObjectEventArgs(RhinoDoc doc, Guid id) { Document = doc; ObjectId = id; }

    public RhinoDoc Document { get; }
    public Guid ObjectId { get; }
}

/// <summary>The geometry an added polyline becomes: a curve through the points.</summary>
internal sealed class PolylineGeometry : Curve
{
    readonly Polyline _points;

    internal PolylineGeometry(IEnumerable<Point3d> points) => _points = new Polyline(points);

    public override GeometryBase Duplicate() => new PolylineGeometry(_points);
    public override BoundingBox GetBoundingBox(bool accurate) => _points.BoundingBox;
    public override bool Transform(Transform xform) { _points.Transform(xform); return true; }
}
