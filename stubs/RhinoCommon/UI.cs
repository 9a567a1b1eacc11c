// Stand-in for RhinoCommon (Rhino is the host CAD program): plain code holding the members the plug-in calls.
// Panels: registered types, constructed per document when opened; the main window the dialogs belong to.
using System.Reflection;
using Eto.Forms;
using Rhino.PlugIns;

namespace Rhino.UI;

public enum PanelType { PerDoc }

public static class Panels
{
    static readonly Dictionary<Guid, Type> s_types = new();
    static readonly List<(uint Doc, object Panel)> s_open = new();

    public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, Assembly iconAssembly, string iconResourceId, PanelType panelBehavior)
    {
        lock (s_open) s_types[panelType.GUID] = panelType;
    }

    /// <summary>Opens the registered panel for the active document, constructing it (once per document) through its
    /// (uint documentSerialNumber) constructor, and shows it in the main window; false when no such panel is
    /// registered or no document is open.</summary>
    public static bool OpenPanel(Guid panelId)
    {
        RhinoDoc? doc = RhinoDoc.ActiveDoc;
        Type? type;
        object? panel;
        lock (s_open)
        {
            if (doc is null || !s_types.TryGetValue(panelId, out type)) return false;
            panel = s_open.Find(p => p.Doc == doc.RuntimeSerialNumber && p.Panel.GetType() == type).Panel;
        }
        if (panel is null)
        {
            panel = Activator.CreateInstance(type, doc.RuntimeSerialNumber)!;
            lock (s_open) s_open.Add((doc.RuntimeSerialNumber, panel));
        }
        if (panel is Control control && RhinoEtoApp.MainWindow.Content != control) RhinoEtoApp.MainWindow.Content = control;
        return true;
    }

    public static T? GetPanel<T>(RhinoDoc doc) where T : class
    {
        lock (s_open) return s_open.Where(p => p.Doc == doc.RuntimeSerialNumber).Select(p => p.Panel).OfType<T>().FirstOrDefault();
    }

    internal static void Forget(uint documentSerialNumber)
    {
        lock (s_open)
        {
            if (s_open.Exists(p => p.Doc == documentSerialNumber && p.Panel == RhinoEtoApp.Shown)) RhinoEtoApp.MainWindow.Content = null;
            s_open.RemoveAll(p => p.Doc == documentSerialNumber);
        }
    }
}

public static class RhinoEtoApp
{
    static Window? s_main;

    public static Window MainWindow => s_main ??= new Window();

    internal static Control? Shown => s_main?.Content;
}
