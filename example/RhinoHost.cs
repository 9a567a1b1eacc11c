using System.Globalization;
using QuickWake.Rhino;
using QuickWake.Rhino.UI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace QuickWake.Example;

/// <summary>
/// Rhino's part, and no more: loads the plug-in, opens a model, opens the QuickWake panel and
/// runs the commands typed on the command line, pumping the UI queue between them.
/// </summary>
public sealed class RhinoHost
{
    public QuickWakePlugIn PlugIn { get; }
    public RhinoDoc? Doc { get; private set; }

    private RhinoHost(QuickWakePlugIn plugIn) => PlugIn = plugIn;

    /// <summary>Starts the UI and loads the plug-in: its OnLoad, then its commands.</summary>
    public static RhinoHost Start()
    {
        // The instance is reached later only through Application.Instance, which Pump needs.
        _ = new Eto.Forms.Application();
        var plugIn = new QuickWakePlugIn();
        RhinoApp.LoadPlugIn(plugIn);
        return new RhinoHost(plugIn);
    }

    /// <summary>A new document holding the objects of a Wavefront OBJ file ('o', 'v' and 'f' lines), in metres.</summary>
    public RhinoDoc OpenModel(string path)
    {
        var doc = RhinoDoc.Create(null);
        doc.ModelUnitSystem = UnitSystem.Meters;
        var points = new List<Point3d>();
        string name = Path.GetFileNameWithoutExtension(path);
        Mesh? mesh = null;
        // Maps an OBJ vertex index to its index in the current mesh. It is cleared for each
        // object, so each mesh holds only the vertices its own faces use.
        var used = new Dictionary<int, int>();
        void Finish()
        {
            if (mesh is { } m && m.Faces.Count > 0)
                doc.Objects.AddMesh(m, new ObjectAttributes { Name = name });
            mesh = null;
            used.Clear();
        }
        foreach (string line in File.ReadLines(path))
        {
            string[] words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            switch (words[0])
            {
                case "o":
                    Finish();
                    // A bare 'o' keeps the previous name, which is the file name at first.
                    name = words.Length > 1 ? string.Join(" ", words.Skip(1)) : name;
                    break;
                case "v":
                    points.Add(new Point3d(Number(words[1]), Number(words[2]), Number(words[3])));
                    break;
                case "f":
                    mesh ??= new Mesh();
                    var at = words.Skip(1).Select(w =>
                    {
                        // Only the vertex index before the first '/' is read; texture and normal
                        // indices are dropped.
                        int i = int.Parse(w.Split('/')[0], CultureInfo.InvariantCulture);
                        // OBJ indices count from 1, and negative ones count back from the vertices
                        // read so far. With 10 vertices, 3 gives 2 and -1 gives 9.
                        i = i < 0 ? points.Count + i : i - 1;
                        if (!used.TryGetValue(i, out int k))
                            used[i] = k = mesh.Vertices.Add(points[i]);
                        return k;
                    }).ToArray();
                    // Three or four corners make one face. More are fanned from the first corner,
                    // so five corners give (0,1,2), (0,2,3) and (0,3,4). Fewer than three add
                    // nothing.
                    if (at.Length == 3) mesh.Faces.AddFace(at[0], at[1], at[2]);
                    else if (at.Length == 4) mesh.Faces.AddFace(at[0], at[1], at[2], at[3]);
                    else for (int j = 1; j + 1 < at.Length; j++) mesh.Faces.AddFace(at[0], at[j], at[j + 1]);
                    break;
            }
        }
        // The last object has no following 'o' line to finish it.
        Finish();
        Doc = doc;
        return doc;
    }

    private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>Opens the QuickWake panel for the model, as Rhino constructs it.</summary>
    public QuickWakePanel OpenPanel()
    {
        global::Rhino.UI.Panels.OpenPanel(QuickWakePanel.PanelId);
        var panel = global::Rhino.UI.Panels.GetPanel<QuickWakePanel>(Doc ?? throw new InvalidOperationException("no model is open"))!;
        Pump();
        return panel;
    }

    /// <summary>Runs what the UI queue holds.</summary>
    public void Pump() => Eto.Forms.Application.Instance.RunIteration();

    /// <summary>Runs one typed command line; the command's prompts read on from <paramref name="input"/>.</summary>
    public void Run(string line, TextReader input)
    {
        // Commands read their answers from the same reader, so lines taken as answers are never
        // run as commands by RunAll.
        RhinoApp.CommandLineIn = input;
        if (!RhinoApp.RunScript(line, true))
            RhinoApp.WriteLine("Unknown command: " + line.Trim());
        Pump();
    }

    /// <summary>Every line of <paramref name="input"/> as a command, to its end.</summary>
    public void RunAll(TextReader input)
    {
        while (input.ReadLine() is { } line)
            if (line.Trim().Length > 0)
                Run(line, input);
    }
}
