// Stand-in for RhinoCommon (Rhino is the host CAD program): plain code holding the members the plug-in calls.
// Input results and the plain string prompt, read from the command line's words.
using Rhino.Commands;

namespace Rhino.Input;

public enum GetResult { Cancel, Nothing, Option, Point, Object }

public static class RhinoGet
{
    /// <summary>Reads one word; Enter gives Nothing when accepted (else Cancel), end of input Cancel.</summary>
    public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
    {
        string? word = CommandLine.Read(prompt);
        if (word is null) return Result.Cancel;
        if (CommandLine.IsEnter(word)) return acceptNothing ? Result.Nothing : Result.Cancel;
        outputString = word;
        return Result.Success;
    }
}
