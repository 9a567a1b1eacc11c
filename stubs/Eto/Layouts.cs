// Stand-in for Eto (Rhino's UI toolkit): plain objects, nothing is drawn on a screen.
// Eto.Forms layouts and containers: they keep their rows, cells, items, pages and panels,
// and list the controls they hold through VisualControls, so the tree can be walked.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms;

/// <summary>
/// Only Panel1 is defined here, while Eto's SplitterFixedPanel also has Panel2 and None.
/// </summary>
public enum SplitterFixedPanel { Panel1 }

/// <summary>A collection that tells its owner of each item put in it.</summary>
sealed class ChildList<T>(Action<T> added) : Collection<T>
{
    protected override void InsertItem(int index, T item) { base.InsertItem(index, item); added(item); }
    protected override void SetItem(int index, T item) { base.SetItem(index, item); added(item); }
}

public class TableCell
{
    internal readonly Control? Control;
    internal readonly bool ScaleWidth;

    public TableCell(Control? control, bool scaleWidth = false) { Control = control; ScaleWidth = scaleWidth; }

    public static implicit operator TableCell(Control? control) => new(control);
}

public class TableRow
{
    internal TableLayout? Layout;

    public TableRow() => Cells = new ChildList<TableCell>(cell => Layout?.Adopt(cell?.Control));
    public TableRow(params TableCell?[] cells) : this((IEnumerable<TableCell?>)cells) { }
    public TableRow(IEnumerable<TableCell?> cells) : this()
    {
        foreach (var cell in cells) Cells.Add(cell!);
    }

    public Collection<TableCell> Cells { get; }
    public bool ScaleHeight { get; set; }

    public static implicit operator TableRow(Control? control) => new(new TableCell(control));
}

public class TableLayout : Container
{
    public TableLayout() => Rows = new ChildList<TableRow>(Attach);
    public TableLayout(params TableRow?[] rows) : this((IEnumerable<TableRow?>)rows) { }
    public TableLayout(IEnumerable<TableRow?> rows) : this()
    {
        foreach (var row in rows) Rows.Add(row!);
    }

    public static TableLayout Horizontal(int spacing, params TableCell?[] cells) =>
        new(new TableRow(cells)) { Spacing = new Size(spacing, spacing) };

    public Collection<TableRow> Rows { get; }
    public Padding Padding { get; set; }
    public Size Spacing { get; set; }

    public override IEnumerable<Control> VisualControls =>
        Rows.Where(r => r != null).SelectMany(r => r.Cells).Select(c => c?.Control).OfType<Control>();

    void Attach(TableRow? row)
    {
        if (row is null) return;
        row.Layout = this;
        foreach (var cell in row.Cells) Adopt(cell?.Control);
    }
}

/// <summary>Rows of controls added in order; vertical sections and separate rows are kept flat.</summary>
public class DynamicLayout : Container
{
    readonly List<Control?[]> _rows = [];
    int _depth;

    public DynamicLayout() { }

    public Padding? Padding { get; set; }
    public Size? Spacing { get; set; }

    public void Add(Control? control) => Row([control]);
    public void AddRow(params Control?[] controls) => Row(controls);
    /// <summary>
    /// Same as AddRow here: the controls join the one flat row list, while Eto puts a separate row
    /// in its own nested table.
    /// </summary>
    public void AddSeparateRow(params Control?[] controls) => Row(controls);

    /// <summary>
    /// Only a nesting count is kept, and padding, spacing and both scale flags are dropped. The
    /// rows that follow stay in the same flat list, while Eto opens a nested vertical section with
    /// these settings.
    /// </summary>
    public void BeginVertical(Padding? padding = null, Size? spacing = null, bool? xscale = null, bool? yscale = null) => _depth++;

    public void EndVertical()
    {
        if (_depth == 0) throw new InvalidOperationException("EndVertical without BeginVertical.");
        _depth--;
    }

    public override IEnumerable<Control> VisualControls => _rows.SelectMany(r => r).OfType<Control>();

    void Row(Control?[] controls)
    {
        _rows.Add([.. controls ?? []]);
        foreach (var c in controls ?? []) Adopt(c);
    }
}

public class StackLayoutItem
{
    internal Control? Control;

    public static implicit operator StackLayoutItem(Control? control) => new() { Control = control };
}

public class StackLayout : Container
{
    public StackLayout() => Items = new ChildList<StackLayoutItem>(item => Adopt(item?.Control));

    public Collection<StackLayoutItem> Items { get; }
    public Orientation Orientation { get; set; } = Orientation.Vertical;
    public int Spacing { get; set; }
    public HorizontalAlignment HorizontalContentAlignment { get; set; }
    public VerticalAlignment VerticalContentAlignment { get; set; }

    public override IEnumerable<Control> VisualControls => Items.Select(i => i?.Control).OfType<Control>();
}

public class Scrollable : Panel
{
    public Scrollable() { }
    public BorderType Border { get; set; }
    public bool ExpandContentWidth { get; set; } = true;
    public bool ExpandContentHeight { get; set; } = true;
}

public class Splitter : Container
{
    Control? _panel1, _panel2;
    int _position;

    public Splitter() { }

    public Control? Panel1 { get => _panel1; set { _panel1 = value; Adopt(value); } }
    public Control? Panel2 { get => _panel2; set { _panel2 = value; Adopt(value); } }
    public int Panel1MinimumSize { get; set; }
    public int Panel2MinimumSize { get; set; }
    public Orientation Orientation { get; set; }
    public SplitterFixedPanel FixedPanel { get; set; }

    public int Position
    {
        get => _position;
        set
        {
            if (value == _position) return;
            _position = value;
            PositionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler<EventArgs>? PositionChanged;

    public override IEnumerable<Control> VisualControls => new[] { _panel1, _panel2 }.OfType<Control>();
}

public class TabPage : Panel
{
    public TabPage() { }
    public string Text { get; set; } = "";
}

/// <summary>The first page added is selected; an index outside the pages selects none.</summary>
public class TabControl : Container
{
    int _selected = -1;

    public TabControl() => Pages = new ChildList<TabPage>(page =>
    {
        Adopt(page);
        if (_selected < 0) _selected = 0;
    });

    public Collection<TabPage> Pages { get; }

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            if (value < 0 || value >= Pages.Count) value = -1;
            if (value == _selected) return;
            _selected = value;
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler<EventArgs>? SelectedIndexChanged;

    public override IEnumerable<Control> VisualControls => Pages.OfType<Control>();
}
