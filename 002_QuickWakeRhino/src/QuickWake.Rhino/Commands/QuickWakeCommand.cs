using System;
using QuickWake.Core;
using QuickWake.Rhino.Geometry;
using QuickWake.Rhino.UI;
using QuickWake.Rhino.Util;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace QuickWake.Rhino.Commands {
    /// <summary>
    /// Opens the QuickWake panel. Scripted (-QuickWake) it sets the panel up for a hull and starts
    /// the sweep, or, with ShowSpeed and no hull, shows the flow at a solved speed of the last sweep.
    /// </summary>
    public class QuickWakeCommand : Command {
        public override string EnglishName {
            get { return "QuickWake"; }
        }

        /// <summary>
        /// These statics keep the last-used values between runs for the session.
        /// </summary>
        static ForwardAxis s_forward = ForwardAxis.PosX;
        static bool s_byMass = true;
        static double s_massKg = 0, s_waterline = 0;
        static double s_density = 999.1, s_viscosity = 1.139e-6;
        static double s_from = 1, s_to = 8, s_step = 0.5;
        static SpeedUnit s_unit = SpeedUnit.Knots;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
            global::Rhino.UI.Panels.OpenPanel(QuickWakePanel.PanelId);
            var panel = global::Rhino.UI.Panels.GetPanel<QuickWakePanel>(doc);
            if (panel == null) return Result.Failure;
            // An interactive run only opens the panel. Hull, options and sweep are read only when
            // scripted.
            if (mode != RunMode.Scripted) return Result.Success;

            var getHull = new GetObject();
            getHull.SetCommandPrompt("Select the hull (Enter with ShowSpeed: show the flow at that speed)");
            getHull.GeometryFilter = global::Rhino.DocObjects.ObjectType.Surface | global::Rhino.DocObjects.ObjectType.PolysrfFilter
                | global::Rhino.DocObjects.ObjectType.Brep | global::Rhino.DocObjects.ObjectType.Extrusion
                | global::Rhino.DocObjects.ObjectType.SubD | global::Rhino.DocObjects.ObjectType.Mesh;
            getHull.AcceptNothing(true);
            // ShowSpeed is created once so its value survives re-prompts. The other options are
            // rebuilt each pass from the statics.
            var optShow = new OptionDouble(0, 0, 1e3);
            GetResult result;
            while (true) {
                // Options are cleared and re-added each pass because Loading swaps MassKg for
                // Waterline.
                getHull.ClearCommandOptions();
                int optForward = getHull.AddOptionEnumList("Forward", s_forward);
                int optLoading = getHull.AddOptionEnumList("Loading", s_byMass ? Loading.Mass : Loading.Waterline);
                var optMass = new OptionDouble(s_massKg, 0, 1e12);
                var optWater = new OptionDouble(s_waterline);
                var optDensity = new OptionDouble(s_density, 900, 1100);
                // Viscosity is entered ×1e6, so 0.5–2.5 means 0.5e-6 to 2.5e-6 m²/s. It is
                // converted back after Get.
                var optViscosity = new OptionDouble(s_viscosity * 1e6, 0.5, 2.5);
                var optFrom = new OptionDouble(s_from, 0.01, 1e3);
                var optTo = new OptionDouble(s_to, 0.01, 1e3);
                var optStep = new OptionDouble(s_step, 0.01, 1e3);
                if (s_byMass) { getHull.AddOptionDouble("MassKg", ref optMass); }
                else { getHull.AddOptionDouble("Waterline", ref optWater); }
                getHull.AddOptionDouble("Density", ref optDensity);
                getHull.AddOptionDouble("ViscosityE6", ref optViscosity);
                getHull.AddOptionDouble("From", ref optFrom);
                getHull.AddOptionDouble("To", ref optTo);
                getHull.AddOptionDouble("Step", ref optStep);
                int optUnits = getHull.AddOptionEnumList("Units", s_unit);
                getHull.AddOptionDouble("ShowSpeed", ref optShow);

                result = getHull.Get();
                // Values are stored after every Get, including Enter and cancel. The option not
                // shown returns its initial value, which is the stored static.
                s_massKg = optMass.CurrentValue;
                s_waterline = optWater.CurrentValue;
                s_density = optDensity.CurrentValue;
                s_viscosity = optViscosity.CurrentValue * 1e-6;
                s_from = optFrom.CurrentValue;
                s_to = optTo.CurrentValue;
                s_step = optStep.CurrentValue;
                // Only the enum list options need handling here, since the double options were
                // read above.
                if (result != GetResult.Option) break;
                int idx = getHull.OptionIndex();
                // These casts rely on each enum's order matching the order of its option list.
                if (idx == optForward) s_forward = (ForwardAxis)getHull.Option().CurrentListOptionIndex;
                else if (idx == optLoading) s_byMass = getHull.Option().CurrentListOptionIndex == (int)Loading.Mass;
                else if (idx == optUnits) s_unit = (SpeedUnit)getHull.Option().CurrentListOptionIndex;
            }

            if (result == GetResult.Nothing) {
                // The test also rejects NaN. With the default ShowSpeed of 0, Enter alone does
                // nothing.
                if (!(optShow.CurrentValue > 0)) return Result.Nothing;
                if (panel.IsRunning) {
                    Report.Line("QuickWake: the sweep is still running.");
                    return Result.Nothing;
                }
                panel.ShowFlow(Speeds.ToMetresPerSecond(optShow.CurrentValue, s_unit), 1.0);
                return Result.Success;
            }
            // Cancel or any other non-object result returns the getter's own result.
            if (result != GetResult.Object) return getHull.CommandResult();

            var getCog = new GetPoint();
            getCog.SetCommandPrompt("Centre of gravity (Enter = above the centre of buoyancy, at the waterline)");
            getCog.AcceptNothing(true);
            GetResult cogResult = getCog.Get();
            // Enter leaves the centre of gravity null.
            if (cogResult != GetResult.Point && cogResult != GetResult.Nothing) return getCog.CommandResult();

            var input = new HullInput {
                Forward = s_forward,
                FloatToMass = s_byMass,
                MassKg = s_massKg,
                WaterlineModelZ = s_waterline,
                CentreOfGravity = cogResult == GetResult.Point ? getCog.Point() : (Point3d?)null,
                Water = new Water(s_density, s_viscosity, 9.80665, 0)
            };
            try {
                panel.Configure(getHull.Object(0).ObjectId, input, s_from, s_to, s_step, s_unit);
            }
            catch (ArgumentException e) {
                // Configure rejects bad input with ArgumentException. The message is reported and
                // no sweep is started.
                Report.Line("QuickWake: " + e.Message);
                return Result.Failure;
            }
            panel.StartSweep();
            return Result.Success;
        }

        enum Loading {
            Mass = 0,
            Waterline = 1
        }
    }
}
