// Stand-in for Eto (Rhino's UI toolkit): plain objects, nothing is drawn on a screen.
// Eto.Forms grid: a GridView keeps its data store, columns and selected row; nothing renders cells.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Eto.Drawing;

namespace Eto.Forms;

public enum GridLines { Horizontal }

/// <summary>Reads a value from a row's data item.</summary>
public class IndirectBinding<T>
{
    readonly Func<object?, T> _get;
    internal IndirectBinding(Func<object?, T> get) => _get = get;
    public T GetValue(object? dataItem) => _get(dataItem);
}

public static class Binding
{
    public static IndirectBinding<TValue> Delegate<T, TValue>(Func<T, TValue> getValue) =>
        new(item => item is T t ? getValue(t) : default!);
}

public abstract class Cell
{
}

public class TextBoxCell : Cell
{
    public TextBoxCell() { }
    public IndirectBinding<string>? Binding { get; set; }
    public TextAlignment TextAlignment { get; set; }
}

public class GridColumn
{
    public GridColumn() { }
    public string HeaderText { get; set; } = "";
    public Cell? DataCell { get; set; }
    public int Width { get; set; } = -1;
    public bool Expand { get; set; }
    public bool Sortable { get; set; }
    public bool Visible { get; set; } = true;
}

public class GridCellFormatEventArgs : EventArgs
{
    internal GridCellFormatEventArgs(object? item) => Item = item;
    public object? Item { get; }
    public Color ForegroundColor { get; set; }
}

/// <summary>
/// One row selected at most (-1 for none). Setting the selection raises SelectedRowsChanged when it
/// changes; a new data store selects none; a store that reports its changes keeps the selection on
/// its row, or selects none when that row goes.
/// </summary>
public class GridView : Control
{
    IEnumerable<object>? _store;
    int _selected = -1;

    public GridView() { }

    public Collection<GridColumn> Columns { get; } = [];
    public GridLines GridLines { get; set; }
#pragma warning disable CS0067 // nothing renders cells, so nothing formats them
    public event EventHandler<GridCellFormatEventArgs>? CellFormatting;
#pragma warning restore CS0067

    public IEnumerable<object>? DataStore
    {
        get => _store;
        set
        {
            if (_store is INotifyCollectionChanged old) old.CollectionChanged -= StoreChanged;
            _store = value;
            if (_store is INotifyCollectionChanged now) now.CollectionChanged += StoreChanged;
            Select(-1);
        }
    }

    public int SelectedRow { get => _selected; set => Select(value); }
    public object? SelectedItem => _selected >= 0 ? _store?.ElementAtOrDefault(_selected) : null;
    public event EventHandler<EventArgs>? SelectedRowsChanged;

    public void SelectRow(int row) => Select(row);
    public void UnselectAll() => Select(-1);

    void Select(int row)
    {
        if (row < 0 || row >= (_store?.Count() ?? 0)) row = -1;
        if (row == _selected) return;
        _selected = row;
        SelectedRowsChanged?.Invoke(this, EventArgs.Empty);
    }

    void StoreChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_selected < 0) return;
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add when e.NewStartingIndex >= 0 && e.NewStartingIndex <= _selected:
                _selected += e.NewItems?.Count ?? 0;
                break;
            case NotifyCollectionChangedAction.Remove when e.OldStartingIndex >= 0 && e.OldStartingIndex <= _selected:
                int removed = e.OldItems?.Count ?? 0;
                if (_selected < e.OldStartingIndex + removed) Select(-1);
                else _selected -= removed;
                break;
            case NotifyCollectionChangedAction.Reset:
                Select(-1);
                break;
        }
    }
}
