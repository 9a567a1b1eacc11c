// Stand-in for RhinoCommon (Rhino is the host CAD program): plain code holding the members the plug-in calls.
// Plug-ins: loaded once by RhinoApp.LoadPlugIn, with settings kept in a plain dictionary for the run.
namespace Rhino.PlugIns;

public enum LoadReturnCode { Success }

public enum PlugInLoadTime { WhenNeeded }

public abstract class PlugIn
{
    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    public PersistentSettings Settings { get; } = new();

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
}
