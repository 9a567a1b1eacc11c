/*
 * Drives the plug-in's typed commands through a Session. A Session opens a temporary OBJ model in
 * the example host with the panel already open. It runs one command line, lets the later lines of
 * the typed text answer that command's prompts, and returns the command history text. Most tests
 * search or parse that text, then check the document's objects, the hull's user strings, the
 * plug-in settings or the panel's private labels, read through Priv. The last test solves its
 * speeds with Session.Sweep before asking for a speed to show, so that solved results exist.
 */
using System.Globalization;
using Eto.Forms;
using QuickWake.Rhino.UI;
using Rhino;
using Xunit;

namespace QuickWake.Rhino.Tests;

/// <summary>The plug-in's commands, typed into the example host on a small model.</summary>
public class CommandTests
{
    [Fact]
    public void QuickWakeHull_reports_the_hull_floated_to_its_mass_and_adds_the_half_hull()
    {
        var s = new Session();
        int before = s.Doc.Objects.Count();
        // The trailing 'hull' names the object by its name, and the typed newline answers the
        // prompt that follows.
        string said = s.Command("-QuickWakeHull MassKg=20 ShowMesh=Yes hull", "\n");

        // 20 kg in water of 999.1 kg/m3: the report's displacement is mass over density.
        var line = said.Split('\n').First(l => l.Contains("displacement") && l.Contains("mass"));
        // The number runs from after 'displacement ' to the next space and is parsed with the
        // invariant culture, so a decimal point reads the same on any machine. 20 / 999.1 is about
        // 0.020018 m3, and the comparison is to four decimals.
        double volume = double.Parse(line.Split("displacement ")[1].Split(' ')[0], CultureInfo.InvariantCulture);
        Assert.Equal(20 / 999.1, volume, 4);
        // The Rhino check cuts the mesh itself: it agrees within a percent.
        var check = said.Split('\n').First(l => l.Contains("Rhino check"));
        // The percentage is the text between 'm3 (' and the next space. Only its size is checked,
        // so a negative difference of up to one percent also passes.
        double percent = double.Parse(check.Split("m3 (")[1].Split(' ')[0], CultureInfo.InvariantCulture);
        Assert.InRange(Math.Abs(percent), 0, 1);
        // Exactly one object is added, and one object in the document carries the half-hull name.
        Assert.Equal(before + 1, s.Doc.Objects.Count());
        Assert.Contains(s.Doc.Objects, o => o.Attributes.Name == "QuickWake half hull");
    }

    [Fact]
    public void The_host_opens_a_model_whose_faces_have_five_corners_whole()
    {
        // A pentagonal prism: five quads round it, a pentagon at each end.
        var obj = new System.Text.StringBuilder();
        // Vertices 1 to 5 form the ring at x = -1 and vertices 6 to 10 the ring at x = 1. Each
        // ring steps 0.4 pi (72 degrees) round a circle of radius 0.1 centred at y = 0, z = 0.1.
        for (int i = 0; i < 10; i++)
            obj.Append(string.Create(CultureInfo.InvariantCulture, $"v {(i < 5 ? -1 : 1)} {Math.Cos(i * 0.4 * Math.PI) * 0.1} {0.1 + Math.Sin(i * 0.4 * Math.PI) * 0.1}\n"));
        // Quad i joins ring neighbours i and i % 5 + 1 to their partners 5 higher; for i = 5 the
        // wrap gives 'f 5 1 6 10'.
        for (int i = 1; i <= 5; i++)
            obj.Append($"f {i} {i % 5 + 1} {i % 5 + 6} {i + 5}\n");
        // The end pentagons list their rings in opposite orders, matching the opposite directions
        // their ends face.
        obj.Append("f 5 4 3 2 1\nf 6 7 8 9 10\n");
        var s = new Session(("prism", obj.ToString()));
        var mesh = (global::Rhino.Geometry.Mesh)s.Object("prism").Geometry;
        // Each pentagon comes in as three triangles, so 5 quads plus 2 * 3 triangles give 11
        // faces; IsClosed shows no edge was lost in that split.
        Assert.Equal(5 + 2 * 3, mesh.Faces.Count);
        Assert.True(mesh.IsClosed);
    }

    [Fact]
    public void QuickWakeHull_says_why_when_no_mass_is_given()
    {
        var s = new Session();
        // A mass of zero gives the command nothing to float the hull to, so it prints the reason
        // instead.
        string said = s.Command("-QuickWakeHull MassKg=0 hull", "\n");
        Assert.Contains("QuickWake: set the full-hull mass", said);
    }

    [Fact]
    public void QuickWakeLicense_reports_no_licence_refuses_a_key_and_removes_it()
    {
        var s = new Session();
        // The dash form is the scripted one; here it only reports the stored state.
        Assert.Contains("No licence key entered", s.Command("-QuickWakeLicense"));

        // 'Enter' picks the option and the next line is the key. The refused key is still written
        // to the settings.
        string entered = s.Command("QuickWakeLicense", "Enter\nQW-1234-5678\n");
        Assert.Contains("key not accepted", entered);
        Assert.Equal("QW-1234-5678", s.Host.PlugIn.Settings.GetString("LicenseKey", ""));

        string cleared = s.Command("QuickWakeLicense", "Clear\n");
        Assert.Contains("QuickWake licence removed.", cleared);
        // With the default 'x', an empty result shows that the key was stored as empty rather than
        // left unset.
        Assert.Equal("", s.Host.PlugIn.Settings.GetString("LicenseKey", "x"));
        Assert.Contains("No licence key entered", s.Command("-QuickWakeLicense"));
    }

    [Fact]
    public void QuickWakeFeedback_opens_a_mail_to_support()
    {
        var s = new Session();
        s.Command("QuickWakeFeedback");
        // OpenedUrls records each URL the host was asked to open, so the last entry is the one
        // this command opened.
        Assert.StartsWith("mailto:support@hullhelp.example", Application.Instance.OpenedUrls.Last());
    }

    [Fact]
    public void QuickWakeDownflooding_hands_the_typed_points_to_the_panel_and_the_hull()
    {
        var s = new Session();
        // Before a hull is chosen, the command stops and asks for one.
        Assert.Contains("choose the hull", s.Command("-QuickWakeDownflooding", "0.5,0.1,0.18\n"));
        s.UseHull();
        // Two points follow, and an empty line ends the point prompt.
        s.Command("-QuickWakeDownflooding", "0.5,0.1,0.18\n-0.6,0.05,0.2\n\n");
        // The points go onto the hull as one user string: x,y,z for each point, in typed order,
        // joined by semicolons.
        Assert.Equal("0.5,0.1,0.18;-0.6,0.05,0.2", s.Object("hull").Attributes.GetUserString("QuickWake.Downflooding"));
        Assert.StartsWith("2 openings", Priv.Get<Label>(s.Panel, "_floodLabel").Text);
    }

    [Fact]
    public void QuickWake_scripted_sets_the_panel_up_and_stops_at_the_licence_check()
    {
        var s = new Session();
        int dialogs = 0;
        // The handler only counts the dialog and leaves it to close unanswered.
        Session.OnDialog(d => dialogs++);   // the licence dialog opens; the user closes it
        s.Command("-QuickWake MassKg=20 From=1 To=2 Step=0.5 Units=MetresPerSecond hull", "\n");

        Assert.True(s.Panel.HasChosenHull);
        Assert.Equal(1, dialogs);
        Assert.Equal("A licence key is needed to run a sweep.", Priv.Get<Label>(s.Panel, "_sweepStatus").Text);
        // Going from 1 to 2 in steps of 0.5 gives 1, 1.5 and 2 m/s, which is three speeds.
        Assert.Equal("3 speeds, 1.00 to 2.00 m/s.", Priv.Get<Label>(s.Panel, "_speedCount").Text);
        Assert.False(s.Panel.IsRunning);
    }

    [Fact]
    public void QuickWake_ShowSpeed_shows_the_flow_at_a_solved_speed_and_QuickWakeAddFlow_adds_it()
    {
        var s = new Session();
        s.Command("-QuickWake MassKg=20 From=1 To=2 Step=0.5 Units=MetresPerSecond hull", "\n");
        // Sweep does what Run does after a passed licence check, so results exist here without a
        // key.
        s.Sweep(1.0, 1.5, 2.0);

        s.Command("-QuickWake ShowSpeed=1.5 Units=MetresPerSecond", "\n");
        // The flow is computed off the UI turn, so the test pumps until it is shown and no
        // computation is pending.
        s.PumpUntil(() => s.Panel.HasFlow && !s.Panel.IsComputingFlow);
        Assert.Equal("1.50 m/s", s.Panel.ShownSpeedText);

        int before = s.Doc.Objects.Count();
        string said = s.Command("-QuickWakeAddFlow TrueScaleSurface=Yes Enter");
        Assert.Contains("Added", said);
        Assert.True(s.Doc.Objects.Count() > before + 1);   // at least the hull and the free surface
        Assert.Contains(s.Doc.Objects, o => o.Attributes.Name?.StartsWith("free surface") == true);
    }
}
