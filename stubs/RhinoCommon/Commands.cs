// Stand-in for RhinoCommon (Rhino is the host CAD program): plain code holding the members the plug-in calls.
// Commands: a plug-in's command classes, found by RhinoApp.LoadPlugIn and run by RhinoApp.RunScript.
namespace Rhino.Commands;

public enum Result { Success, Cancel, Nothing, Failure }

public enum RunMode { Interactive, Scripted }

public abstract class Command
{
    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
}
