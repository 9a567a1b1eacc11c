// Stand-in for RhinoCommon (Rhino is the host CAD program): plain code holding the members the plug-in calls.
// The document: its tables, units and tolerance, and the static document events.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

public sealed class RhinoDoc : IDisposable
{
    static readonly List<RhinoDoc> s_open = new();
    static uint s_lastSerial;
    UnitSystem _units = UnitSystem.Meters;
    double _tolerance = 0.001;

    RhinoDoc()
    {
        RuntimeSerialNumber = ++s_lastSerial;
        Objects = new ObjectTable(this);
        Layers = new LayerTable();
        Groups = new GroupTable();
        Views = new ViewTable(this);
    }

    public static RhinoDoc? ActiveDoc { get; set; }

    /// <summary>A new, empty document (Meters, tolerance 0.001), made the active one.</summary>
    public static RhinoDoc Create(string? modelTemplateFileName)
    {
        var doc = new RhinoDoc();
        lock (s_open) s_open.Add(doc);
        ActiveDoc = doc;
        return doc;
    }

    public static RhinoDoc? FromRuntimeSerialNumber(uint serialNumber)
    {
        lock (s_open) return s_open.Find(d => d.RuntimeSerialNumber == serialNumber);
    }

    public uint RuntimeSerialNumber { get; }
    public ObjectTable Objects { get; }
    public LayerTable Layers { get; }
    public GroupTable Groups { get; }
    public ViewTable Views { get; }
    /// <summary>
    /// This is only a stored flag here: the stub records no undo steps, so setting it changes
    /// nothing else. In Rhino it controls whether document changes are recorded for undo.
    /// </summary>
    public bool UndoRecordingEnabled { get; set; } = true;

    public UnitSystem ModelUnitSystem
    {
        get => _units;
        set { if (_units == value) return; _units = value; DocumentPropertiesChanged?.Invoke(this, new DocumentEventArgs(this)); }
    }

    public double ModelAbsoluteTolerance
    {
        get => _tolerance;
        set { if (_tolerance == value) return; _tolerance = value; DocumentPropertiesChanged?.Invoke(this, new DocumentEventArgs(this)); }
    }

    public string GetUnitSystemName(bool modelUnits, bool capitalize, bool singular, bool abbreviate)
    {
        // one unit system: page units are not held, so both answers name the model's
        string many = _units.ToString().ToLowerInvariant();
        string one = many switch { "feet" => "foot", "inches" => "inch", _ => many.TrimEnd('s') };
        string abbreviation = many switch
        {
            "microns" => "µm", "millimeters" => "mm", "centimeters" => "cm", "meters" => "m", "kilometers" => "km",
            "inches" => "in", "feet" => "ft", "miles" => "mi", _ => many,
        };
        string name = abbreviate ? abbreviation : singular ? one : many;
        return capitalize && !abbreviate ? char.ToUpperInvariant(name[0]) + name[1..] : name;
    }

    public static event EventHandler<DocumentEventArgs>? CloseDocument;
    public static event EventHandler<DocumentEventArgs>? DocumentPropertiesChanged;
    public static event EventHandler<RhinoObjectEventArgs>? DeleteRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs>? UndeleteRhinoObject;
    public static event EventHandler<RhinoReplaceObjectEventArgs>? ReplaceRhinoObject;

    internal void RaiseDelete(RhinoObject obj) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
    internal void RaiseUndelete(RhinoObject obj) => UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
    internal void RaiseReplace(Guid id) => ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(this, id));

    /// <summary>Stand-in for closing the document: raises CloseDocument, then forgets it.</summary>
    public void Dispose()
    {
        lock (s_open) if (!s_open.Contains(this)) return;
        CloseDocument?.Invoke(this, new DocumentEventArgs(this));
        lock (s_open)
        {
            s_open.Remove(this);
            if (ActiveDoc == this) ActiveDoc = s_open.LastOrDefault();
        }
        UI.Panels.Forget(RuntimeSerialNumber);
    }
}

public class DocumentEventArgs : EventArgs
{
    internal DocumentEventArgs(RhinoDoc doc) => DocumentSerialNumber = doc.RuntimeSerialNumber;

    public uint DocumentSerialNumber { get; }
}
