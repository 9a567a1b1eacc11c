// Stand-in for RhinoCommon (Rhino is the host CAD program): plain code holding the members the plug-in calls.
// Prompts with command-line options, answered by the command line's words: an option name, Name=value,
// an object's name or id, a point x,y,z, Enter (nothing), or no input left (cancel).
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input.Custom;

public class CommandLineOption
{
    internal CommandLineOption(int index, string name) { Index = index; Name = name; }

    public int Index { get; }
    public int CurrentListOptionIndex { get; internal set; }
    internal string Name { get; }
    internal OptionToggle? Toggle { get; init; }
    internal OptionDouble? Number { get; init; }
    internal string[]? List { get; init; }

    internal string Text =>
        Toggle is { } t ? Name + "=" + (t.CurrentValue ? t.On : t.Off)
        : Number is { } n ? Name + "=" + CommandLine.Format(n.CurrentValue)
        : List is { } l ? Name + "=" + l[CurrentListOptionIndex]
        : Name;

    /// <summary>Sets the option from a typed value; false when the value does not fit it.</summary>
    internal bool Set(string value)
    {
        if (Toggle is { } t)
        {
            bool on = value.Equals(t.On, StringComparison.OrdinalIgnoreCase) || value.ToLowerInvariant() is "yes" or "true" or "on";
            bool off = value.Equals(t.Off, StringComparison.OrdinalIgnoreCase) || value.ToLowerInvariant() is "no" or "false" or "off";
            if (on == off) return false;
            t.CurrentValue = on;
            return true;
        }
        if (Number is { } n)
        {
            if (!CommandLine.TryNumber(value, out double v) || v < n.Lower || v > n.Upper) return false;
            n.CurrentValue = v;
            return true;
        }
        if (List is { } l)
        {
            int i = Array.FindIndex(l, s => s.Equals(value.TrimStart('_'), StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            CurrentListOptionIndex = i;
            return true;
        }
        return true;
    }
}

public class OptionDouble
{
    public OptionDouble(double initialValue) : this(initialValue, double.NegativeInfinity, double.PositiveInfinity) { }

    public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
    {
        CurrentValue = initialValue; Lower = lowerLimit; Upper = upperLimit;
    }

    public double CurrentValue { get; set; }
    internal double Lower { get; }
    internal double Upper { get; }
}

public class OptionToggle
{
    public OptionToggle(bool initialValue, string offValue, string onValue)
    {
        CurrentValue = initialValue; Off = offValue; On = onValue;
    }

    public bool CurrentValue { get; set; }
    internal string Off { get; }
    internal string On { get; }
}

public abstract class GetBaseClass
{
    readonly List<CommandLineOption> _options = new();
    string _prompt = "";
    bool _acceptNothing;
    CommandLineOption? _option;
    GetResult _result = GetResult.Cancel;

    public void SetCommandPrompt(string prompt) => _prompt = prompt;
    public void AcceptNothing(bool enable) => _acceptNothing = enable;
    public void ClearCommandOptions() => _options.Clear();

    public int AddOption(string englishOption) => Add(new CommandLineOption(_options.Count + 1, englishOption));

    public int AddOptionDouble(string englishName, ref OptionDouble numberValue) =>
        Add(new CommandLineOption(_options.Count + 1, englishName) { Number = numberValue });

    public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) =>
        Add(new CommandLineOption(_options.Count + 1, englishName) { Toggle = toggleValue });

    public int AddOptionEnumList<T>(string englishOptionName, T defaultValue) where T : struct, Enum
    {
        T[] values = Enum.GetValues<T>();
        return Add(new CommandLineOption(_options.Count + 1, englishOptionName)
        {
            List = values.Select(v => v.ToString()).ToArray(),
            CurrentListOptionIndex = Math.Max(0, Array.IndexOf(values, defaultValue)),
        });
    }

    int Add(CommandLineOption option) { _options.Add(option); return option.Index; }

    /// <summary>The picked option, after a Get that gave GetResult.Option (else null).</summary>
    public CommandLineOption? Option() => _option;

    public int OptionIndex() => _option?.Index ?? -1;

    public Result CommandResult() => _result switch
    {
        GetResult.Cancel => Result.Cancel,
        GetResult.Nothing => Result.Nothing,
        _ => Result.Success,
    };

    string PromptText => _options.Count == 0 ? _prompt : _prompt + " ( " + string.Join("  ", _options.Select(o => o.Text)) + " )";

    /// <summary>Reads words until one answers the prompt; <paramref name="answer"/> takes the words that are not options.</summary>
    internal GetResult Read(Func<string, GetResult?>? answer)
    {
        _option = null;
        while (true)
        {
            string? word = CommandLine.Read(PromptText);
            if (word is null) return _result = GetResult.Cancel;
            string bare = word.TrimStart('_');
            int eq = bare.IndexOf('=');
            CommandLineOption? option = _options.Find(o => o.Name.Equals(eq < 0 ? bare : bare[..eq], StringComparison.OrdinalIgnoreCase));
            if (option is not null && eq >= 0)
            {
                // Name=value: a toggle or a number is set and the prompt goes on; a list value is a pick
                if (!option.Set(bare[(eq + 1)..])) RhinoApp.WriteLine("Invalid value: " + word);
                else if (option.Toggle is null && option.Number is null) return Picked(option);
                // A toggle or number set by Name=value keeps reading without returning
                // GetResult.Option. In Rhino, changing any option ends the get with Option.
                continue;
            }
            if (option is not null)
            {
                if (option.Toggle is { } toggle) toggle.CurrentValue = !toggle.CurrentValue;
                else if (option.Number is not null || option.List is not null)
                {
                    string choices = option.List is { } l ? " ( " + string.Join("  ", l) + " )" : "";
                    string? value = CommandLine.Read(option.Name + " <" + option.Text[(option.Name.Length + 1)..] + ">" + choices);
                    if (value is null) return _result = GetResult.Cancel;
                    if (!CommandLine.IsEnter(value) && !option.Set(value)) { RhinoApp.WriteLine("Invalid value: " + value); continue; }
                }
                return Picked(option);
            }
            if (CommandLine.IsEnter(word)) return _result = _acceptNothing ? GetResult.Nothing : GetResult.Cancel;
            if (answer?.Invoke(word) is { } result) return _result = result;
            RhinoApp.WriteLine(word + ": not an option or an accepted answer.");
        }
    }

    GetResult Picked(CommandLineOption option)
    {
        _option = option;
        return _result = GetResult.Option;
    }
}

public class GetOption : GetBaseClass
{
    public GetResult Get() => Read(null);
}

public class GetPoint : GetBaseClass
{
    Point3d _point;

    public GetResult Get() => Read(word =>
    {
        string[] parts = word.Split(',');
        var xyz = new double[3];
        if (parts.Length is < 2 or > 3) return null;
        for (int i = 0; i < parts.Length; i++)
            if (!CommandLine.TryNumber(parts[i], out xyz[i])) return null;
        _point = new Point3d(xyz[0], xyz[1], xyz[2]);
        return GetResult.Point;
    });

    public Point3d Point() => _point;
}

public class GetObject : GetBaseClass
{
    readonly List<ObjRef> _picked = new();

    public ObjectType GeometryFilter { get; set; }
    /// <summary>
    /// GroupSelect and SubObjectSelect are only stored. Get matches one whole object by id or name,
    /// while Rhino would use them to pick whole groups or subobjects.
    /// </summary>
    public bool GroupSelect { get; set; }
    public bool SubObjectSelect { get; set; }

    /// <summary>Takes an object of the active document by its id or its name (the filter applies).</summary>
    public GetResult Get()
    {
        _picked.Clear();
        return Read(word =>
        {
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            RhinoObject? obj = doc is null ? null
                : Guid.TryParse(word, out Guid id) ? doc.Objects.FindId(id)
                : doc.Objects.FirstOrDefault(o => string.Equals(o.Attributes.Name, word, StringComparison.OrdinalIgnoreCase));
            if (obj is null || (GeometryFilter != 0 && (obj.Types & GeometryFilter) == 0)) return null;
            _picked.Add(new ObjRef(obj));
            return GetResult.Object;
        });
    }

    public ObjRef Object(int index) => _picked[index];
}
