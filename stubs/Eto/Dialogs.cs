// Stand-in for Eto (Rhino's UI toolkit): plain objects, nothing is drawn on a screen.
// Eto.Forms windows and dialogs: a modal dialog, a file dialog or a message box answers with
// what the host hands it through the static hooks below, else with the cancel answer.
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms;

public enum DialogResult { Ok, Cancel }

public enum MessageBoxType { Information, Error }

public class Screen
{
    Screen() { }
    public static Screen PrimaryScreen { get; } = new();
    public RectangleF WorkingArea => new(0, 0, 1920, 1040);
}

/// <summary>A window counts as shown from the start (a dialog only while it is shown), so what it holds is loaded.</summary>
public class Window : Panel
{
    public Window()
    {
        if (this is not Dialog) Load();
    }

    public string Title { get; set; } = "";
    public Point Location { get; set; }
    public bool Resizable { get; set; } = true;
    public Screen? Screen => Screen.PrimaryScreen;
}

public abstract class Dialog : Window
{
    /// <summary>
    /// Raised (sender = the dialog) when a dialog is shown modally: the host acts on it as a user does,
    /// setting its controls and clicking its buttons (which close it with a result).
    /// </summary>
    public static event EventHandler? ModalShowing;

    public Button? DefaultButton { get; set; }
    public Button? AbortButton { get; set; }

    internal void RaiseModalShowing()
    {
        Load();
        ModalShowing?.Invoke(this, EventArgs.Empty);
    }
}

public class Dialog<T> : Dialog
{
    T _result = default!;
    bool _closed;

    public Dialog() { }

    /// <summary>The result the dialog was closed with while shown, else default(T).</summary>
    public T ShowModal(Control owner)
    {
        _result = default!;
        _closed = false;
        RaiseModalShowing();
        return _closed ? _result : default!;
    }

    public void Close(T result)
    {
        _result = result;
        _closed = true;
    }
}

public class FileFilter
{
    internal readonly string Name;
    internal readonly string[] Extensions;

    public FileFilter(string name, params string[] extensions) { Name = name; Extensions = extensions; }
}

public abstract class FileDialog
{
    /// <summary>The host's answer to a file dialog: a file name, or null to cancel. None set: cancel.</summary>
    public static Func<FileDialog, string?>? Answer { get; set; }

    public string? Title { get; set; }
    public string? FileName { get; set; }
    public Collection<FileFilter> Filters { get; } = [];

    public DialogResult ShowDialog(Control parent)
    {
        if (Answer?.Invoke(this) is not { } name) return DialogResult.Cancel;
        FileName = name;
        return DialogResult.Ok;
    }
}

public class OpenFileDialog : FileDialog
{
    public OpenFileDialog() { }
}

public class SaveFileDialog : FileDialog
{
    public SaveFileDialog() { }
}

public static class MessageBox
{
    /// <summary>The text of every message box shown, in order.</summary>
    public static List<string> Shown { get; } = [];

    public static DialogResult Show(Control parent, string text, MessageBoxType type = MessageBoxType.Information)
    {
        lock (Shown) Shown.Add(text);
        return DialogResult.Ok;
    }
}
