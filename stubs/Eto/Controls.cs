// Stand-in for Eto (Rhino's UI toolkit): plain objects, nothing is drawn on a screen.
// Eto.Forms controls: each holds its properties, events and children; setting a value raises its
// changed event when the value changes. The Raise* methods let a host play the user's mouse and keys.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms;

public enum Keys { Up, Down, Left, Right, Enter, Space }

public enum WrapMode { Word }

public enum TextAlignment { Left, Right }

public enum VerticalAlignment { Top, Center }

public enum HorizontalAlignment { Stretch }

public enum Orientation { Horizontal, Vertical }

public enum BorderType { None }

public class MouseEventArgs(PointF location) : EventArgs
{
    public PointF Location { get; } = location;
}

public class KeyEventArgs(Keys key) : EventArgs
{
    public Keys Key { get; } = key;
    public bool Handled { get; set; }
}

public class PaintEventArgs : EventArgs
{
    internal PaintEventArgs(Graphics graphics) => Graphics = graphics;
    public Graphics Graphics { get; }
}

public class Control
{
    static Control? s_focused;
    Size _size = new(-1, -1);

    /// <summary>The container holding this control, set when it is placed in one.</summary>
    internal Control? Parent;

    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
    public string? ToolTip { get; set; }

    public Size Size
    {
        get => _size;
        set
        {
            if (value.Width == _size.Width && value.Height == _size.Height) return;
            _size = value;
            SizeChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public int Width { get => _size.Width; set => Size = new Size(value, _size.Height); }
    public int Height { get => _size.Height; set => Size = new Size(_size.Width, value); }
    public event EventHandler<EventArgs>? SizeChanged;

    /// <summary>The window whose tree holds this control, if any.</summary>
    public Window? ParentWindow
    {
        get
        {
            for (var c = Parent; c != null; c = c.Parent)
                if (c is Window w) return w;
            return null;
        }
    }

    /// <summary>True once the control is in the tree of a shown window (a dialog while it is shown).</summary>
    public bool Loaded { get; private set; }
    public event EventHandler<EventArgs>? LoadComplete;

    public bool HasFocus => s_focused == this;
    public event EventHandler<EventArgs>? GotFocus;
    public event EventHandler<EventArgs>? LostFocus;

    public void Focus()
    {
        if (s_focused == this) return;
        var old = s_focused;
        s_focused = this;
        old?.LostFocus?.Invoke(old, EventArgs.Empty);
        GotFocus?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler<KeyEventArgs>? KeyDown;
    public event EventHandler<MouseEventArgs>? MouseDown;
    public event EventHandler<MouseEventArgs>? MouseMove;
    public event EventHandler<MouseEventArgs>? MouseLeave;

    public void RaiseKeyDown(KeyEventArgs e) => KeyDown?.Invoke(this, e);
    public void RaiseMouseDown(MouseEventArgs e) => MouseDown?.Invoke(this, e);
    public void RaiseMouseMove(MouseEventArgs e) => MouseMove?.Invoke(this, e);
    public void RaiseMouseLeave(MouseEventArgs e) => MouseLeave?.Invoke(this, e);

    public virtual void Invalidate() { }

    /// <summary>Places a child in this container; a child of a loaded container loads with it.</summary>
    internal void Adopt(Control? child)
    {
        if (child is null) return;
        child.Parent = this;
        if (Loaded) child.Load();
    }

    internal void Load()
    {
        var fresh = new List<Control>();
        void Mark(Control c)
        {
            if (!c.Loaded) { c.Loaded = true; fresh.Add(c); }
            if (c is Container k) foreach (var child in k.VisualControls) { child.Parent = c; Mark(child); }
        }
        Mark(this);
        foreach (var c in fresh) c.LoadComplete?.Invoke(c, EventArgs.Empty);
    }
}

public abstract class Container : Control
{
    public Size ClientSize { get => Size; set => Size = value; }

    /// <summary>The direct children, in the order the container holds them.</summary>
    public abstract IEnumerable<Control> VisualControls { get; }
}

public class Panel : Container
{
    Control? _content;

    public Panel() { }

    public Control? Content
    {
        get => _content;
        set { _content = value; Adopt(value); }
    }

    public Padding Padding { get; set; }

    public override IEnumerable<Control> VisualControls => _content is null ? [] : [_content];
}

/// <summary>
/// Invalidate() paints at once: OnPaint gets a fresh recording Graphics and raises Paint.
/// If an override of OnPaint does not call the base, Paint is raised after it with the same
/// Graphics, so whoever listens can read what was drawn.
/// </summary>
public class Drawable : Panel
{
    bool _raised;

    public bool CanFocus { get; set; }
    public event EventHandler<PaintEventArgs>? Paint;

    protected virtual void OnPaint(PaintEventArgs e)
    {
        _raised = true;
        Paint?.Invoke(this, e);
    }

    public override void Invalidate()
    {
        var e = new PaintEventArgs(new Graphics());
        _raised = false;
        OnPaint(e);
        if (!_raised) Paint?.Invoke(this, e);
    }
}

public class TextControl : Control
{
    string _text = "";

    public string Text
    {
        get => _text;
        set
        {
            value ??= "";
            if (value == _text) return;
            _text = value;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler<EventArgs>? TextChanged;
    public Font? Font { get; set; }
    public Color TextColor { get; set; } = SystemColors.ControlText;
}

public class Label : TextControl
{
    public Label() { }
    public TextAlignment TextAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public WrapMode Wrap { get; set; }
}

public class Button : TextControl
{
    public Button() { }
    public event EventHandler<EventArgs>? Click;
    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public class LinkButton : TextControl
{
    public LinkButton() { }
    public event EventHandler<EventArgs>? Click;
    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public class CheckBox : TextControl
{
    bool? _checked = false;

    public CheckBox() { }

    public bool? Checked
    {
        get => _checked;
        set
        {
            if (value == _checked) return;
            _checked = value;
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler<EventArgs>? CheckedChanged;
}

public class TextBox : TextControl
{
    public TextBox() { }
    public string? PlaceholderText { get; set; }
}

public class TextArea : TextControl
{
    public TextArea() { }
    public bool AcceptsReturn { get; set; } = true;
    public bool AcceptsTab { get; set; } = true;
    public bool Wrap { get; set; } = true;
}

/// <summary>Value stays within MinValue..MaxValue, as the real stepper keeps it.</summary>
public class NumericStepper : Control
{
    double _value, _min = double.MinValue, _max = double.MaxValue;

    public NumericStepper() { }

    public double Value
    {
        get => _value;
        set
        {
            value = Math.Clamp(value, _min, Math.Max(_min, _max));
            if (value.Equals(_value)) return;
            _value = value;
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler<EventArgs>? ValueChanged;
    public double MinValue { get => _min; set { _min = value; Value = _value; } }
    public double MaxValue { get => _max; set { _max = value; Value = _value; } }
    public double Increment { get; set; } = 1;
    public int DecimalPlaces { get; set; }
}

public class Slider : Control
{
    int _value, _min, _max = 100;

    public Slider() { }

    public int Value
    {
        get => _value;
        set
        {
            value = Math.Clamp(value, _min, Math.Max(_min, _max));
            if (value == _value) return;
            _value = value;
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler<EventArgs>? ValueChanged;
    public int MinValue { get => _min; set { _min = value; Value = _value; } }
    public int MaxValue { get => _max; set { _max = value; Value = _value; } }
    public int TickFrequency { get; set; }
}

public class ProgressBar : Control
{
    public ProgressBar() { }
    public int MinValue { get; set; }
    public int MaxValue { get; set; } = 100;
    public int Value { get; set; }
}

public interface IListItem
{
    string Text { get; set; }
}

public class ListItem : IListItem
{
    public ListItem() { }
    public string Text { get; set; } = "";
}

/// <summary>The items of a DropDown or RadioButtonList; the owner's selection follows inserts and removals.</summary>
public class ListItemCollection : Collection<IListItem>
{
    internal Action<int, int>? Shifted; // (index, +1 inserted / -1 removed / 0 cleared)

    public void Add(string text) => Add(new ListItem { Text = text });

    protected override void InsertItem(int index, IListItem item) { base.InsertItem(index, item); Shifted?.Invoke(index, 1); }
    protected override void RemoveItem(int index) { base.RemoveItem(index); Shifted?.Invoke(index, -1); }
    protected override void ClearItems() { base.ClearItems(); Shifted?.Invoke(0, 0); }
}

public class DropDown : Control
{
    readonly Selection _selection;

    public DropDown()
    {
        Items = new ListItemCollection();
        _selection = new Selection(Items, () => SelectedIndexChanged?.Invoke(this, EventArgs.Empty));
    }

    public ListItemCollection Items { get; }
    public int SelectedIndex { get => _selection.Index; set => _selection.Set(value); }
    public event EventHandler<EventArgs>? SelectedIndexChanged;
}

public class RadioButtonList : Control
{
    readonly Selection _selection;

    public RadioButtonList()
    {
        Items = new ListItemCollection();
        _selection = new Selection(Items, () => SelectedIndexChanged?.Invoke(this, EventArgs.Empty));
    }

    public ListItemCollection Items { get; }
    public int SelectedIndex { get => _selection.Index; set => _selection.Set(value); }
    public event EventHandler<EventArgs>? SelectedIndexChanged;
    public Orientation Orientation { get; set; }
    public Size Spacing { get; set; }
}

/// <summary>
/// A list selection: -1 for none; an index outside the items selects none; removing the selected
/// item selects none, and inserts/removals before it move it along.
/// </summary>
sealed class Selection
{
    readonly ListItemCollection _items;
    readonly Action _changed;

    public Selection(ListItemCollection items, Action changed)
    {
        _items = items;
        _changed = changed;
        items.Shifted = (at, delta) =>
        {
            if (Index < 0) return;
            if (delta == 0 || (delta < 0 && at == Index)) Set(-1);
            else if (at <= Index && (delta > 0 || at < Index)) Index += delta;
        };
    }

    public int Index { get; private set; } = -1;

    public void Set(int value)
    {
        if (value < 0 || value >= _items.Count) value = -1;
        if (value == Index) return;
        Index = value;
        _changed();
    }
}
