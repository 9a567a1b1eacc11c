// Stand-in for Eto (Rhino's UI toolkit): plain objects, nothing is drawn on a screen.
// Eto.Drawing: colours, geometry values, fonts and pens, and a Graphics that records what is drawn.
namespace Eto.Drawing;

public struct Color
{
    internal float A;

    public Color(float red, float green, float blue, float alpha = 1)
    {
        R = red; G = green; B = blue; A = alpha;
    }

    public float R { get; set; }
    public float G { get; set; }
    public float B { get; set; }
    public int Rb { readonly get => ToByte(R); set => R = value / 255f; }
    public int Gb { readonly get => ToByte(G); set => G = value / 255f; }
    public int Bb { readonly get => ToByte(B); set => B = value / 255f; }

    public static Color FromArgb(int red, int green, int blue, int alpha = 255) =>
        new(red / 255f, green / 255f, blue / 255f, alpha / 255f);

    static int ToByte(float c) => (int)Math.Round(Math.Clamp(c, 0f, 1f) * 255f);

    public override readonly string ToString() => $"#{ToByte(A):X2}{ToByte(R):X2}{ToByte(G):X2}{ToByte(B):X2}";
}

public struct ColorHSL
{
    readonly float _h, _s, _l, _a;

    /// <param name="hue">degrees, 0 to 360</param>
    public ColorHSL(float hue, float saturation, float luminance, float alpha = 1)
    {
        _h = hue; _s = saturation; _l = luminance; _a = alpha;
    }

    public readonly Color ToColor()
    {
        float h = ((_h % 360f) + 360f) % 360f / 360f;
        float q = _l < 0.5f ? _l * (1 + _s) : _l + _s - _l * _s, p = 2 * _l - q;
        float Channel(float t)
        {
            t = t < 0 ? t + 1 : t > 1 ? t - 1 : t;
            return t < 1f / 6 ? p + (q - p) * 6 * t
                : t < 0.5f ? q
                : t < 2f / 3 ? p + (q - p) * (2f / 3 - t) * 6
                : p;
        }
        return new Color(Channel(h + 1f / 3), Channel(h), Channel(h - 1f / 3), _a);
    }
}

public static class Colors
{
    public static Color DarkOrange => Color.FromArgb(255, 140, 0);
    public static Color ForestGreen => Color.FromArgb(34, 139, 34);
    public static Color OrangeRed => Color.FromArgb(255, 69, 0);
    public static Color Red => Color.FromArgb(255, 0, 0);
}

/// <summary>A light theme: dark text on a white surface.</summary>
public static class SystemColors
{
    /// <summary>
    /// These are fixed light-theme values, whereas Eto takes its system colours from the platform
    /// and its current theme, so a dark theme never shows here.
    /// </summary>
    public static Color ControlBackground => new(1, 1, 1);
    public static Color ControlText => new(0, 0, 0);
    public static Color DisabledText => Color.FromArgb(128, 128, 128);
}

public struct Point
{
    internal int X, Y;
    public Point(int x, int y) { X = x; Y = y; }
    public override readonly string ToString() => $"{X},{Y}";
}

public struct PointF
{
    public PointF(float x, float y) { X = x; Y = y; }
    public static PointF Empty => default;
    public float X { get; set; }
    public float Y { get; set; }
    public static PointF operator +(PointF a, PointF b) => new(a.X + b.X, a.Y + b.Y);
    public override readonly string ToString() => $"{X},{Y}";
}

public struct Size
{
    internal int Height;
    public Size(int width, int height) { Width = width; Height = height; }
    public int Width { get; set; }
    public static implicit operator SizeF(Size size) => new(size.Width, size.Height);
    public override readonly string ToString() => $"{Width}x{Height}";
}

public struct SizeF
{
    internal SizeF(float width, float height) { Width = width; Height = height; }
    public float Width { get; set; }
    public float Height { get; set; }
}

public struct RectangleF
{
    public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
    public RectangleF(PointF location, SizeF size) : this(location.X, location.Y, size.Width, size.Height) { }
    public static RectangleF Empty => default;
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public readonly float Left => X;
    public readonly float Top => Y;
    public readonly float Right => X + Width;
    public readonly float Bottom => Y + Height;
}

public struct Padding
{
    internal int Left, Top, Right, Bottom;
    public Padding(int all) : this(all, all, all, all) { }
    public Padding(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    public static implicit operator Padding(int all) => new(all);
}

public class Font
{
    internal readonly float Size;
    internal readonly bool Bold;
    internal readonly bool Monospace;
    internal Font(float size, bool bold, bool monospace) { Size = size; Bold = bold; Monospace = monospace; }
}

public static class Fonts
{
    public static Font Monospace(float size) => new(size, false, true);
}

public static class SystemFonts
{
    public static Font Default(float? size = null) => new(size ?? 9, false, false);
    public static Font Bold(float? size = null) => new(size ?? 9, true, false);
}

public enum PenLineCap { Round }

public enum PenLineJoin { Round }

public sealed class DashStyle
{
    internal DashStyle() { }
}

public static class DashStyles
{
    public static DashStyle Dash { get; } = new();
}

public class Pen
{
    internal readonly Color Color;
    internal readonly float Thickness;
    public Pen(Color color, float thickness = 1) { Color = color; Thickness = thickness; }
    public DashStyle? DashStyle { get; set; }
    public PenLineCap LineCap { get; set; }
    public PenLineJoin LineJoin { get; set; }
}

public interface IGraphicsPath { }

public class GraphicsPath : IGraphicsPath
{
    internal readonly List<PointF> Points = [];
    public GraphicsPath() { }
    public void AddLines(IEnumerable<PointF> points) => Points.AddRange(points);
}

/// <summary>
/// Records every call as (Kind, Color, Points, Text), Kind being the method's name without "Draw":
/// "Line" (start, end), "Rectangle"/"FillRectangle"/"Ellipse"/"FillEllipse" (top-left, bottom-right),
/// "Path" (its points), "Text" (its location; Text holds the string).
/// </summary>
public class Graphics
{
    readonly List<(string Kind, Color Color, PointF[] Points, string? Text)> _drawn = [];

    internal Graphics() { }

    public IReadOnlyList<(string Kind, Color Color, PointF[] Points, string? Text)> Drawn => _drawn;

    public bool AntiAlias { get; set; } = true;

    void Add(string kind, Color color, string? text, params PointF[] points) => _drawn.Add((kind, color, points, text));
    void Box(string kind, Color color, float x, float y, float w, float h) => Add(kind, color, null, new(x, y), new(x + w, y + h));

    public void DrawLine(Pen pen, PointF start, PointF end) => Add("Line", pen.Color, null, start, end);
    public void DrawLine(Pen pen, float startx, float starty, float endx, float endy) => DrawLine(pen, new PointF(startx, starty), new PointF(endx, endy));
    public void DrawLine(Color color, PointF start, PointF end) => Add("Line", color, null, start, end);

    public void DrawRectangle(Pen pen, RectangleF rectangle) => DrawRectangle(pen.Color, rectangle);
    public void DrawRectangle(Color color, RectangleF rectangle) => Box("Rectangle", color, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
    public void DrawRectangle(Pen pen, float x, float y, float width, float height) => Box("Rectangle", pen.Color, x, y, width, height);
    public void FillRectangle(Color color, RectangleF rectangle) => FillRectangle(color, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
    public void FillRectangle(Color color, float x, float y, float width, float height) => Box("FillRectangle", color, x, y, width, height);

    public void DrawEllipse(Pen pen, RectangleF rectangle) => DrawEllipse(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
    public void DrawEllipse(Pen pen, float x, float y, float width, float height) => Box("Ellipse", pen.Color, x, y, width, height);
    public void FillEllipse(Color color, RectangleF rectangle) => FillEllipse(color, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
    public void FillEllipse(Color color, float x, float y, float width, float height) => Box("FillEllipse", color, x, y, width, height);

    public void DrawPath(Pen pen, IGraphicsPath path) =>
        Add("Path", pen.Color, null, path is GraphicsPath p ? [.. p.Points] : []);

    public void DrawText(Font font, Color color, PointF location, string text) => Add("Text", color, text, location);
    public void DrawText(Font font, Color color, float x, float y, string text) => DrawText(font, color, new PointF(x, y), text);

    /// <summary>An estimate from the font size: no glyphs are measured.</summary>
    public SizeF MeasureString(Font font, string text)
    {
        var lines = (text ?? "").Split('\n');
        // Unlike Eto, which measures the text with the platform's font, this stub works only from
        // the point size and character count. For example, the default 9 pt font gives em = 9 × 96
        // / 72 = 12 px and an advance of 12 × 0.52 = 6.24 px, so "abc" measures 18.72 by 15 px,
        // one line being 1.25 em tall.
        float em = font.Size * 96f / 72f, advance = em * (font.Monospace ? 0.6f : font.Bold ? 0.58f : 0.52f);
        return new SizeF(lines.Max(l => l.Length) * advance, lines.Length * em * 1.25f);
    }
}
