using System.Globalization;
using System.Reflection;
using System.Text;
using Eto.Forms;
using QuickWake.Core;
using QuickWake.Example;
using QuickWake.Rhino.Geometry;
using QuickWake.Rhino.UI;
using Rhino;
using Rhino.DocObjects;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuickWake.Rhino.Tests;

/// <summary>Small hull models written as Wavefront OBJ files, in metres, keel at z = 0, bow towards +x.</summary>
internal static class Models
{
    /// <summary>A closed Wigley hull: 2 m long, 0.2 m beam, 0.125 m draft, 0.2 m deep.</summary>
    public static string Wigley(double offsetY = 0) =>
        Closed(x => 1 - x * x, z => z < 0.125 ? 1 - Math.Pow((0.125 - z) / 0.125, 2) : 1, 2.0, 0.1, 0.2, offsetY);

    /// <summary>A hard-chine planing hull: a V bottom (10 deg deadrise) to a chine, vertical sides, a wide transom; 2 m long.</summary>
    public static string Planing() =>
        Closed(x => x < 0.4 ? 1 : 1 - Math.Pow((x - 0.4) / 0.6, 2) * 0.9, z => Math.Min(1, z / (0.125 * 3 / 7)), 2.0, 0.3, 0.25, 0);

    /// <summary>The OBJ text of both hulls' objects, each its own 'o' line.</summary>
    public static string File(params (string Name, string Obj)[] objects)
    {
        var text = new StringBuilder();
        int offset = 0;
        foreach (var (name, obj) in objects)
        {
            text.Append("o ").Append(name).Append('\n');
            int count = 0;
            foreach (string line in obj.Split('\n'))
            {
                if (line.StartsWith("v ")) { text.Append(line).Append('\n'); count++; }
                else if (line.StartsWith("f "))
                    text.Append("f ").Append(string.Join(" ", line[2..].Split(' ').Select(i => int.Parse(i) + offset))).Append('\n');
            }
            // OBJ indices are 1-based across the whole file, so each object's faces shift by the
            // vertices written before it.
            offset += count;
        }
        string path = Path.Combine(Path.GetTempPath(), "quickwake-" + Guid.NewGuid().ToString("N") + ".obj");
        System.IO.File.WriteAllText(path, text.ToString());
        return path;
    }

    // A closed hull: half beam = halfBeam * fx(2x/L) * fz(z), sides to a flat deck at depth.
    private static string Closed(Func<double, double> fx, Func<double, double> fz, double length, double halfBeam,
        double depth, double offsetY)
    {
        const int nx = 25;
        // Seven equal steps to the 0.125 m draft, then 0.1625 and the deck. The planing chine at
        // 3/7 · 0.125 falls exactly on level 3.
        double[] zs = [.. Enumerable.Range(0, 8).Select(j => 0.125 * j / 7), 0.1625, depth];
        var verts = new List<(double, double, double)>();
        var index = new Dictionary<(double, double, double), int>();
        var faces = new StringBuilder();
        int V(double x, double y, double z)
        {
            // Rounding merges points reached by different arithmetic. Adding 0.0 turns −0.0 into
            // 0.0, so both sides' keel points share a key.
            var key = (Math.Round(x, 9), Math.Round(y, 9) + 0.0, Math.Round(z, 9));
            // Indices start at 1, as OBJ faces need.
            if (!index.TryGetValue(key, out int i)) { verts.Add(key); index[key] = i = verts.Count; }
            return i;
        }
        // Clamped, so a shape function below zero near the ends gives no negative beam.
        double Y(double x, double z) => halfBeam * Math.Max(0, fx(2 * x / length)) * fz(z);
        void Face(params int[] q)
        {
            // Where sides meet at zero beam, repeated corners are dropped. A quad becomes a
            // triangle or is skipped.
            var d = q.Distinct().ToArray();
            if (d.Length >= 3) faces.Append("f ").Append(string.Join(" ", d)).Append('\n');
        }
        // nx stations span the full length: X(0) = −L/2 and X(nx − 1) = +L/2.
        double X(int i) => -length / 2 + length * i / (nx - 1);
        for (int i = 0; i + 1 < nx; i++)
        {
            for (int j = 0; j + 1 < zs.Length; j++)
            {
                double x0 = X(i), x1 = X(i + 1), z0 = zs[j], z1 = zs[j + 1];
                Face(V(x0, offsetY + Y(x0, z0), z0), V(x0, offsetY + Y(x0, z1), z1), V(x1, offsetY + Y(x1, z1), z1), V(x1, offsetY + Y(x1, z0), z0));
                // Port is wound opposite to starboard, so both sides face outwards.
                Face(V(x0, offsetY - Y(x0, z0), z0), V(x1, offsetY - Y(x1, z0), z0), V(x1, offsetY - Y(x1, z1), z1), V(x0, offsetY - Y(x0, z1), z1));
            }
            double a = X(i), b = X(i + 1);
            Face(V(a, offsetY + Y(a, depth), depth), V(a, offsetY - Y(a, depth), depth), V(b, offsetY - Y(b, depth), depth), V(b, offsetY + Y(b, depth), depth));
        }
        // the transom and the keel line close the ends where the beam stays
        int n = nx - 1;
        for (int j = 0; j + 1 < zs.Length; j++)
            foreach (double x in new[] { X(0), X(n) })
            {
                double z0 = zs[j], z1 = zs[j + 1];
                // Where the beam is zero at both levels there is nothing to close.
                if (Y(x, z0) <= 0 && Y(x, z1) <= 0) continue;
                var q = new[] { V(x, offsetY - Y(x, z0), z0), V(x, offsetY - Y(x, z1), z1), V(x, offsetY + Y(x, z1), z1), V(x, offsetY + Y(x, z0), z0) };
                // Reversed at the bow end, so both end faces point outwards.
                Face(x < 0 ? q : q.Reverse().ToArray());
            }
        var text = new StringBuilder();
        foreach (var (x, y, z) in verts)
            text.Append(string.Create(CultureInfo.InvariantCulture, $"v {x} {y} {z}\n"));
        return text.Append(faces).ToString();
    }
}

/// <summary>The example host with a model open and the QuickWake panel open on it, as a user starts.</summary>
internal sealed class Session
{
    public RhinoHost Host { get; }
    public RhinoDoc Doc { get; }
    public QuickWakePanel Panel { get; }

    public Session(params (string Name, string Obj)[] objects)
    {
        // Drops any dialog handler an earlier test left behind.
        Dialog.ModalShowing -= s_modal;
        FileDialog.Answer = null;
        RhinoApp.ClearCommandHistoryWindow();
        Host = RhinoHost.Start();
        // With no objects given, the model is a single Wigley named "hull".
        Doc = Host.OpenModel(Models.File(objects.Length == 0 ? [("hull", Models.Wigley())] : objects));
        Panel = Host.OpenPanel();
    }

    private static EventHandler? s_modal;

    /// <summary>What the user does with the next modal dialogs (the handler closes them, or they cancel).</summary>
    public static void OnDialog(Action<Dialog> act)
    {
        Dialog.ModalShowing -= s_modal;
        // Only one handler at a time: a new one replaces the last.
        s_modal = (s, e) => act((Dialog)s!);
        Dialog.ModalShowing += s_modal;
    }

    public RhinoObject Object(string name) => Doc.Objects.First(o => o.Attributes.Name == name);

    /// <summary>Runs one typed command line, the rest of <paramref name="typed"/> answering its prompts.</summary>
    public string Command(string line, string typed = "")
    {
        // Cleared first, so the returned text is this command's output only.
        RhinoApp.ClearCommandHistoryWindow();
        Host.Run(line, new StringReader(typed));
        return RhinoApp.CommandHistoryWindowText;
    }

    /// <summary>Selects the object and clicks "Use selected object", then lets the hull check land.</summary>
    public void UseHull(string name = "hull")
    {
        Doc.Objects.UnselectAll();
        Object(name).Select(true);
        Ui.Click(Panel, "Use selected object");
        Settle();
    }

    /// <summary>Pumps the UI queue until <paramref name="done"/> holds (timers included).</summary>
    public void PumpUntil(Func<bool> done, double seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            Host.Pump();
            if (done()) return;
            // A hang becomes a failure with a message instead of a stuck run.
            if (DateTime.UtcNow > until) throw new TimeoutException("the panel did not get there in time");
            Thread.Sleep(5);
        }
    }

    /// <summary>Pumps until the hull check and every timer started by an edit have run.</summary>
    public void Settle(double seconds = 2) => PumpUntil(() => !Priv.Get<bool>(Panel, "_checking") && WaitedFor(seconds), 60);

    private DateTime? _since;
    private bool WaitedFor(double seconds)
    {
        _since ??= DateTime.UtcNow;
        if ((DateTime.UtcNow - _since.Value).TotalSeconds < seconds) return false;
        // Reset, so the next Settle waits its full time again.
        _since = null;
        return true;
    }

    /// <summary>
    /// The sweep, begun right behind the panel's licence check: what Run does once the check has passed
    /// (the hull prepared, the speeds solved in parallel with the same solve, each point handed to
    /// AddPoint or AddFailure, the sweep's end), done through the panel's own members.
    /// </summary>
    public HullSetup Sweep(params double[] speedsMps)
    {
        var p = Panel;
        var input = Priv.Call<HullInput>(p, "ReadInput");
        var setup = HullSetup.Prepare(Doc, Object(Priv.Get<string>(p, "_hullName")).Geometry, input);
        Priv.Call(p, "ClearView");
        Priv.Call(p, "ClearGz");
        p.Propeller.Clear("");
        p.Sailing.Clear("");
        Priv.Set(p, "_setup", setup);
        Priv.Set(p, "_sweepGen", Priv.Get<int>(p, "_sweepGen") + 1);
        Guid id = Priv.Get<Guid>(p, "_hullId");
        // True when these results belong to a different hull from the last ones.
        bool newHull = id != Priv.Get<Guid>(p, "_resultHullId");
        Priv.Set(p, "_resultHullId", id);
        Priv.Set(p, "_resultHullName", Priv.Get<string>(p, "_hullName"));
        SpeedUnit unit = Priv.Get<SpeedUnit>(p, "SelectedUnit");
        p.Propeller.NewSweep(setup, newHull, v => Speeds.FromMetresPerSecond(v, unit).ToString("F2", CultureInfo.InvariantCulture));
        p.Sailing.NewSetup(setup, newHull);
        Priv.Call(p, "ApplyConfiguration");
        Priv.Get<Button>(p, "_gzRun").Enabled = true;
        Priv.Set(p, "_lastInput", input);
        Priv.Set(p, "_lastUnit", unit);
        Priv.Call(p, "SetStale", false, "Inputs changed since this sweep");
        Priv.Call(p, "ShowHullReport");
        Priv.Get<System.Collections.IList>(p, "_rows").Clear();
        Priv.Get<List<SpeedPoint>>(p, "_results").Clear();
        Priv.Get<List<SweepFailure>>(p, "_failures").Clear();
        Priv.Set(p, "_sweepCount", speedsMps.Length);
        Priv.Set(p, "_sweepStarted", DateTime.Now);
        Priv.Set(p, "_running", true);
        bool fixedAtRest = Priv.Get<DropDown>(p, "_attitude").SelectedIndex == 1;
        Priv.Set(p, "_lastFixed", fixedAtRest);
        var heel = setup.Heel;
        var hull = setup.Hull;
        bool ended = false;
        // With a heel model the heeled solve is used; otherwise a fixed or free attitude, as the
        // attitude drop-down chose.
        _ = SpeedSweep.RunAsync(
                heel is { } hh
                    ? (Func<double, SpeedPoint>)(v => hh.Solve(v, fixedAtRest, 0))
                    : v => fixedAtRest ? hull.SolveFixed(v, 0, 0) : hull.Solve(v),
                speedsMps, 2,
                pt => Application.Instance.AsyncInvoke(() => Priv.Call(p, "AddPoint", pt)),
                f => Application.Instance.AsyncInvoke(() => Priv.Call(p, "AddFailure", f)),
                CancellationToken.None)
            .ContinueWith(_ => Application.Instance.AsyncInvoke(() =>
            {
                Priv.Set(p, "_running", false);
                Priv.Get<Button>(p, "_export").Enabled = Priv.Get<List<SpeedPoint>>(p, "_results").Count > 0;
                Priv.Call(p, "UpdateSweepStatus", "Done");
                Priv.Call(p, "UpdateHeader");
                p.Propeller.SweepPointsChanged(Priv.Get<List<SpeedPoint>>(p, "_results"), true);
                ended = true;
            }));
        // "ended" is set by a queued UI action, so it only turns true while the queue is pumped.
        PumpUntil(() => ended);
        return setup;
    }
}

/// <summary>The panel's members, reached as the test project's own access to them.</summary>
internal static class Priv
{
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static T Get<T>(object o, string name)
    {
        // Walks base types, so a non-public member declared on a base class is still found.
        for (var t = o.GetType(); t is not null; t = t.BaseType)
        {
            if (t.GetField(name, All) is { } f) return (T)f.GetValue(o)!;
            if (t.GetProperty(name, All) is { } p) return (T)p.GetValue(o)!;
        }
        throw new MissingMemberException(o.GetType().Name, name);
    }

    /// <summary>
    /// Looks only on the runtime type, not its bases.
    /// </summary>
    public static void Set(object o, string name, object? value) =>
        (o.GetType().GetField(name, All) ?? throw new MissingMemberException(o.GetType().Name, name)).SetValue(o, value);

    public static object? Call(object o, string name, params object?[] args)
    {
        // The first method with this name and argument count. Overloads of the same arity are not
        // told apart.
        var m = o.GetType().GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length);
        try { return m.Invoke(o, args); }
        catch (TargetInvocationException e) when (e.InnerException is not null)
        {
            // Rethrows the inner exception with its own stack, so asserts see the real exception
            // type.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    public static T Call<T>(object o, string name, params object?[] args) => (T)Call(o, name, args)!;
}

/// <summary>Finding the panel's controls in the Eto tree, as a user sees them.</summary>
internal static class Ui
{
    /// <summary>
    /// Depth-first, each container before its children.
    /// </summary>
    public static IEnumerable<Control> All(Control root)
    {
        yield return root;
        if (root is Container c)
            foreach (var child in c.VisualControls)
                foreach (var d in All(child))
                    yield return d;
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        All(root).OfType<T>().FirstOrDefault(match) ?? throw new InvalidOperationException($"no {typeof(T).Name} found");

    public static void Click(Control root, string text)
    {
        // Buttons and link buttons alike, the first in tree order with that text.
        var c = All(root).FirstOrDefault(c => c is Button b && b.Text == text || c is LinkButton l && l.Text == text)
            ?? throw new InvalidOperationException($"no button '{text}'");
        if (c is Button b) b.PerformClick(); else ((LinkButton)c).PerformClick();
    }

    public static string Texts(Control root) =>
        string.Join("\n", All(root).OfType<TextControl>().Select(t => t.Text));
}
