using Rhino;

namespace QuickWake.Rhino.Util;

/// <summary>
/// Plain-text output to the command line, optionally mirrored to a log file.
/// </summary>
internal static class Report
{
    /// <summary>
    /// Read once when the class initialises; later changes to the variable are ignored.
    /// </summary>
    private static readonly string? LogPath = Environment.GetEnvironmentVariable("QUICKWAKE_LOG");

    public static void Line(string text)
    {
        RhinoApp.WriteLine(text);
        // mirror to a file when asked.
        if (string.IsNullOrEmpty(LogPath))
            return;
        // Only IO and permission errors are swallowed; the command-line line is already written.
        try
        {
            File.AppendAllText(LogPath, text + Environment.NewLine);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
