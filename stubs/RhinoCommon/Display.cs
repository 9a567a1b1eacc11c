// Stand-in for RhinoCommon (Rhino is the host CAD program): plain code holding the members the plug-in calls.
// Display: conduits run by a redraw, with a pipeline that records what is drawn instead of drawing it.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

public enum PointStyle { X }

public class DisplayConduit
{
    static readonly List<DisplayConduit> s_enabled = new();
    bool _enabled;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            lock (s_enabled)
            {
                if (value && !_enabled) s_enabled.Add(this);
                else if (!value && _enabled) s_enabled.Remove(this);
                _enabled = value;
            }
        }
    }

    protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
    protected virtual void PreDrawObject(DrawObjectEventArgs e) { }
    protected virtual void PostDrawObjects(DrawEventArgs e) { }
    protected virtual void DrawForeground(DrawEventArgs e) { }

    /// <summary>One frame of a document's view: the bounds, the objects, then every enabled conduit's passes.</summary>
    internal static DisplayPipeline DrawFrame(RhinoDoc doc)
    {
        DisplayConduit[] conduits;
        lock (s_enabled) conduits = s_enabled.ToArray();
        List<RhinoObject> objects = doc.Objects.ToList();
        var pipeline = new DisplayPipeline();
        var viewport = new RhinoViewport();

        var bounds = new CalculateBoundingBoxEventArgs(doc, pipeline, viewport);
        foreach (RhinoObject o in objects) bounds.IncludeBoundingBox(o.Geometry.GetBoundingBox(false));
        foreach (DisplayConduit c in conduits) c.CalculateBoundingBox(bounds);
        viewport.Frame(bounds);

        foreach (RhinoObject o in objects)
        {
            var e = new DrawObjectEventArgs(doc, pipeline, viewport, o);
            foreach (DisplayConduit c in conduits) c.PreDrawObject(e);
            // Any colour source other than ColorFromObject records black, while Rhino would take
            // the colour from that source, such as the layer's colour for ColorFromLayer.
            if (e.DrawObject)
                pipeline.Record("Object", o.Geometry,
                    o.Attributes.ColorSource == ObjectColorSource.ColorFromObject ? o.Attributes.ObjectColor : Color.Black, o.Attributes.Name);
        }
        var draw = new DrawEventArgs(doc, pipeline, viewport);
        foreach (DisplayConduit c in conduits) c.PostDrawObjects(draw);
        foreach (DisplayConduit c in conduits) c.DrawForeground(draw);
        return pipeline;
    }
}

public class DrawEventArgs : EventArgs
{
    internal DrawEventArgs(RhinoDoc doc, DisplayPipeline display, RhinoViewport viewport)
    {
        RhinoDoc = doc; Display = display; Viewport = viewport;
    }

    public RhinoDoc RhinoDoc { get; }
    public DisplayPipeline Display { get; }
    public RhinoViewport Viewport { get; }
}

public class CalculateBoundingBoxEventArgs : DrawEventArgs
{
    internal double[] Min = { double.MaxValue, double.MaxValue, double.MaxValue };
    internal double[] Max = { double.MinValue, double.MinValue, double.MinValue };

    internal CalculateBoundingBoxEventArgs(RhinoDoc doc, DisplayPipeline display, RhinoViewport viewport) : base(doc, display, viewport) { }

    public void IncludeBoundingBox(BoundingBox box)
    {
        double[] lo = { box.Min.X, box.Min.Y, box.Min.Z }, hi = { box.Max.X, box.Max.Y, box.Max.Z };
        for (int i = 0; i < 3; i++)
            if (!(lo[i] <= hi[i]) || !double.IsFinite(lo[i]) || !double.IsFinite(hi[i])) return;   // an empty or invalid box
        for (int i = 0; i < 3; i++) { Min[i] = Math.Min(Min[i], lo[i]); Max[i] = Math.Max(Max[i], hi[i]); }
    }
}

public class DrawObjectEventArgs : DrawEventArgs
{
    internal DrawObjectEventArgs(RhinoDoc doc, DisplayPipeline display, RhinoViewport viewport, RhinoObject obj)
        : base(doc, display, viewport) => RhinoObject = obj;

    public RhinoObject RhinoObject { get; }
    public bool DrawObject { get; set; } = true;
}

public class DisplayMaterial
{
    public DisplayMaterial(Color diffuse) => Diffuse = diffuse;

    internal Color Diffuse { get; }
}

/// <summary>Records every draw call as an item (kind, geometry, colour, text) in <see cref="Drawn"/>.</summary>
public class DisplayPipeline
{
    /// <summary>Stand-in: one draw call. Kinds: Object, MeshShaded, MeshFalseColors, Line, Polyline, Curve, Point,
    /// ArrowHead (geometry: tip and direction), 2dLine (from and to), 2dRectangle (rectangle and stroke; colour = fill), 2dText.</summary>
    public readonly record struct Item(string Kind, object? Geometry, Color Color, string? Text);

    int _depthTestingPushed;

    internal DisplayPipeline() { }

    /// <summary>Stand-in: what was drawn, in order.</summary>
    public List<Item> Drawn { get; } = new();

    internal void Record(string kind, object? geometry, Color color, string? text = null) => Drawn.Add(new Item(kind, geometry, color, text));

    /// <summary>
    /// The enable argument is ignored and only a push count is kept. Rhino switches depth testing
    /// on or off until the matching pop.
    /// </summary>
    public void PushDepthTesting(bool enable) => _depthTestingPushed++;
    public void PopDepthTesting() { if (_depthTestingPushed > 0) _depthTestingPushed--; }

    public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Record("MeshShaded", mesh, material.Diffuse);
    public void DrawMeshFalseColors(Mesh mesh) => Record("MeshFalseColors", mesh, Color.Empty);
    /// <summary>
    /// The thickness is not recorded in the item, so a test reading Drawn cannot check it, unlike
    /// the drawn width in Rhino.
    /// </summary>
    public void DrawLine(Line line, Color color, int thickness) => Record("Line", line, color);
    public void DrawLine(Point3d from, Point3d to, Color color, int thickness) => Record("Line", new Line(from, to), color);
    public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) => Record("Polyline", new Polyline(polyline), color);
    public void DrawCurve(Curve curve, Color color, int thickness) => Record("Curve", curve, color);
    public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Record("Point", point, color);

    public void DrawArrowHead(Point3d tip, Vector3d direction, Color color, double screenSize, double worldSize) =>
        Record("ArrowHead", (tip, direction), color);

    public void Draw2dLine(PointF from, PointF to, Color color, float thickness) => Record("2dLine", (from, to), color);

    public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) =>
        Record("2dRectangle", (rectangle, strokeColor), fillColor);

    public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) =>
        Record("2dText", screenCoordinate, color, text);

    /// <summary>The screen rectangle the text would take: about 0.55 of the height per character.</summary>
    public Rectangle Measure2dText(string text, Point2d definitionPoint, bool middleJustified, double rotationRadians, int height, string fontFace)
    {
        // An estimate that ignores rotationRadians and fontFace, while Rhino measures with the
        // real font. With height 10 and a four-character text, w = round(0.55 × 10 × 4) = 22 and h
        // = round(1.2 × 10) = 12.
        int w = (int)Math.Round(0.55 * height * (text ?? "").Length), h = (int)Math.Round(1.2 * height);
        int x = (int)Math.Round(definitionPoint.X), y = (int)Math.Round(definitionPoint.Y);
        return middleJustified ? new Rectangle(x - w / 2, y - h / 2, w, h) : new Rectangle(x, y, w, h);
    }
}

/// <summary>An 800 x 600 perspective view looking down onto the drawn bounds from the front, port side.</summary>
public class RhinoViewport
{
    double[] _camera = { -10, -16, 10 }, _direction = Unit(1, 1.6, -1), _right = { 0, 0, 0 }, _up = { 0, 0, 0 };
    const double HalfAngle = 0.35;   // half the horizontal field of view, radians

    internal RhinoViewport() => Frame(null);

    /// <summary>
    /// Always 800 x 600, and the camera always looks along the same direction, set again by Frame
    /// each frame. In Rhino, the bounds and camera come from the view's window and its user-set
    /// camera.
    /// </summary>
    public Rectangle Bounds { get; } = new(0, 0, 800, 600);
    public bool IsPerspectiveProjection => true;
    public Point3d CameraLocation => new(_camera[0], _camera[1], _camera[2]);
    public Vector3d CameraDirection => new(_direction[0], _direction[1], _direction[2]);

    internal void Frame(CalculateBoundingBoxEventArgs? box)
    {
        double[] centre = { 0, 0, 0 };
        double radius = 1;
        if (box is not null && box.Min[0] <= box.Max[0])
        {
            for (int i = 0; i < 3; i++) centre[i] = 0.5 * (box.Min[i] + box.Max[i]);
            radius = Math.Max(1e-6, 0.5 * Math.Sqrt(Enumerable.Range(0, 3).Sum(i => Math.Pow(box.Max[i] - box.Min[i], 2))));
        }
        double vertical = Math.Atan(Math.Tan(HalfAngle) * Bounds.Height / Bounds.Width);
        double distance = 1.1 * radius / Math.Sin(vertical);
        for (int i = 0; i < 3; i++) _camera[i] = centre[i] - distance * _direction[i];
        _right = Unit(_direction[1], -_direction[0], 0);   // direction x Z
        _up = new[]
        {
            _right[1] * _direction[2] - _right[2] * _direction[1],
            _right[2] * _direction[0] - _right[0] * _direction[2],
            _right[0] * _direction[1] - _right[1] * _direction[0],
        };
    }

    /// <summary>Screen pixels (origin top left, y down) of a world point.</summary>
    public Point2d WorldToClient(Point3d worldPoint)
    {
        double[] v = { worldPoint.X - _camera[0], worldPoint.Y - _camera[1], worldPoint.Z - _camera[2] };
        double depth = Math.Max(1e-9, Dot(v, _direction));
        double f = 0.5 * Bounds.Width / Math.Tan(HalfAngle);
        return new Point2d(0.5 * Bounds.Width + f * Dot(v, _right) / depth, 0.5 * Bounds.Height - f * Dot(v, _up) / depth);
    }

    static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    static double[] Unit(double x, double y, double z)
    {
        double l = Math.Sqrt(x * x + y * y + z * z);
        return new[] { x / l, y / l, z / l };
    }
}
