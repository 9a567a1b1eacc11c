// Stand-in for RhinoCommon (Rhino is the host CAD program): plain code holding the members the plug-in calls.
// The application: the command history, plug-in loading and the command line that runs scripts and typed input.
using System.Globalization;
using System.Text;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino;

public static class RhinoApp
{
    static readonly StringBuilder s_history = new();
    static readonly Dictionary<string, Command> s_commands = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<PlugIn> s_loaded = new();

    /// <summary>Stand-in: where typed input comes from once a script's words run out (e.g. Console.In); null = none.</summary>
    public static TextReader? CommandLineIn { get; set; }

    public static string CommandHistoryWindowText { get { lock (s_history) return s_history.ToString(); } }

    public static void ClearCommandHistoryWindow() { lock (s_history) s_history.Clear(); }

    /// <summary>
    /// Here the line also goes to the console; in Rhino, RhinoApp.WriteLine writes to the command
    /// line and not to the process's standard output.
    /// </summary>
    public static void WriteLine(string message) => Echo(message, true);

    internal static void Echo(string line, bool toConsole)
    {
        lock (s_history) s_history.Append(line).Append('\n');
        if (toConsole) Console.Out.WriteLine(line);
    }

    /// <summary>Stand-in: calls the plug-in's OnLoad once and registers every command class of its assembly.</summary>
    public static LoadReturnCode LoadPlugIn(PlugIn plugIn)
    {
        if (!s_loaded.Add(plugIn)) return LoadReturnCode.Success;
        string error = "";
        LoadReturnCode code = plugIn.Load(ref error);
        if (!string.IsNullOrEmpty(error)) WriteLine(error);
        foreach (Type t in plugIn.GetType().Assembly.GetTypes())
            if (!t.IsAbstract && typeof(Command).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) is not null)
            {
                var command = (Command)Activator.CreateInstance(t)!;
                s_commands[command.EnglishName] = command;
            }
        return code;
    }

    /// <summary>
    /// Only commands registered through LoadPlugIn are known to this stub, so none of Rhino's own
    /// commands run here; an unknown word is reported and makes the result false, while Rhino runs
    /// its built-in commands as well.
    /// </summary>
    public static bool RunScript(string script, bool echo)
    {
        var words = new Queue<string>(CommandLine.Split(script));
        CommandLine.Scripts.Push(words);
        bool found = true;
        try
        {
            while (words.Count > 0) found &= RunCommandWord(words.Dequeue(), echo);
            // words typed after the last command's answers, on the same line, are commands too
            if (CommandLine.Scripts.Count == 1)
                while (CommandLine.Typed.Count > 0) found &= RunCommandWord(CommandLine.Typed.Dequeue(), echo);
        }
        finally { CommandLine.Scripts.Pop(); }
        return found;
    }

    static bool RunCommandWord(string word, bool echo)
    {
        string name = word.TrimStart('_', '-', '!');
        if (name.Length == 0) return true;
        if (!s_commands.TryGetValue(name, out Command? command))
        {
            WriteLine("Unknown command: " + word);
            return false;
        }
        if (echo) WriteLine("Command: " + word);
        RunMode mode = word.TrimStart('_', '!').StartsWith('-') ? RunMode.Scripted : RunMode.Interactive;
        RhinoDoc doc = RhinoDoc.ActiveDoc ?? RhinoDoc.Create(null);
        command.Run(doc, mode);
        return true;
    }
}

/// <summary>The words that prompts read: the running script's first, then lines of RhinoApp.CommandLineIn.</summary>
internal static class CommandLine
{
    internal static readonly Stack<Queue<string>> Scripts = new();
    internal static readonly Queue<string> Typed = new();

    internal static IEnumerable<string> Split(string text)
    {
        var word = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in text)
        {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any) yield return word.ToString();
                word.Clear(); any = false;
            }
            else { word.Append(c); any = true; }
        }
        if (any) yield return word.ToString();
    }

    /// <summary>The next word for a prompt ("" = Enter), or null when no input is left (Escape).</summary>
    internal static string? Read(string prompt)
    {
        string? word = null;
        if (Scripts.Count > 0 && Scripts.Peek().Count > 0) word = Scripts.Peek().Dequeue();
        else if (Typed.Count > 0) word = Typed.Dequeue();
        else if (RhinoApp.CommandLineIn is { } reader)
        {
            Console.Out.Write(prompt + ": ");
            string? line = reader.ReadLine();
            if (line is not null)
            {
                foreach (string w in Split(line)) Typed.Enqueue(w);
                word = Typed.Count > 0 ? Typed.Dequeue() : "";
                if (reader != Console.In || Console.IsInputRedirected) Console.Out.WriteLine(line);
            }
            else Console.Out.WriteLine();
            RhinoApp.Echo(prompt + ": " + (word ?? "(end of input)"), false);
            return word;
        }
        RhinoApp.Echo(prompt + ": " + (word ?? "(end of input)"), true);
        return word;
    }

    internal static bool IsEnter(string word) =>
        word.Length == 0 || word.Equals("Enter", StringComparison.OrdinalIgnoreCase) || word.Equals("_Enter", StringComparison.OrdinalIgnoreCase);

    internal static bool TryNumber(string word, out double value) =>
        double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    internal static string Format(double value) => value.ToString("G6", CultureInfo.InvariantCulture);
}

/// <summary>A plug-in's settings: a plain dictionary for the run.</summary>
public sealed class PersistentSettings
{
    readonly Dictionary<string, string> _values = new();

    internal PersistentSettings() { }

    public int GetInteger(string key, int defaultValue)
    {
        lock (_values)
            return _values.TryGetValue(key, out string? v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;
    }

    public string GetString(string key, string defaultValue)
    {
        lock (_values) return _values.TryGetValue(key, out string? v) ? v : defaultValue;
    }

    public void SetInteger(string key, int value) { lock (_values) _values[key] = value.ToString(CultureInfo.InvariantCulture); }

    public void SetString(string key, string value) { lock (_values) _values[key] = value; }
}
