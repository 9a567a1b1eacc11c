/*
 * Asks for a hull object and an optional centre of gravity, together with loading, water and
 * display settings given as command-line options. It builds a HullInput from these and hands it to
 * HullSetup.Prepare, then prints each line of the setup's description. The settings live in static
 * fields, so they carry over between runs while the class stays loaded. When ShowMesh is on, a
 * copy of the extracted half mesh is moved back to model coordinates and added to the document.
 * Known errors are printed as one-line messages, and the command then returns Failure.
 */
using System;
using QuickWake.Core;
using QuickWake.Rhino.Display;
using QuickWake.Rhino.Geometry;
using QuickWake.Rhino.Util;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace QuickWake.Rhino.Commands {
    public class QuickWakeHullCommand : Command {
        public override string EnglishName {
            get { return "QuickWakeHull"; }
        }

        /// <summary>
        /// The static settings below start at these defaults on the first run and keep the last
        /// values used after that.
        /// </summary>
        static ForwardAxis s_forward = ForwardAxis.PosX;

        enum Loading {
            Mass = 0,   // all-up mass given
            Waterline = 1  // waterline height given
        }

        static Loading s_loading = Loading.Mass;
        static double s_massKg = 0, s_waterline = 0;
        /// <summary>
        /// Viscosity is stored as given but is shown to the user multiplied by 1e6, so the default
        /// appears as 1.139 and the option's bounds of 0.5 to 2.5 stand for 0.5e-6 to 2.5e-6.
        /// </summary>
        static double s_density = 999.1, s_viscosity = 1.139e-6;
        static bool s_show = false;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
            var getHull = new GetObject();
            getHull.SetCommandPrompt("Select the hull (surface, polysurface, SubD or mesh)");
            getHull.GeometryFilter = global::Rhino.DocObjects.ObjectType.Surface | global::Rhino.DocObjects.ObjectType.PolysrfFilter
                | global::Rhino.DocObjects.ObjectType.Brep | global::Rhino.DocObjects.ObjectType.Extrusion
                | global::Rhino.DocObjects.ObjectType.SubD | global::Rhino.DocObjects.ObjectType.Mesh;
            getHull.SubObjectSelect = false;
            getHull.GroupSelect = false;

            GetResult result;
            while (true) {
                // The options are cleared and added again on each pass, because the Loading choice
                // decides whether MassKg or Waterline is offered.
                getHull.ClearCommandOptions();
                int optForward = getHull.AddOptionEnumList("Forward", s_forward);
                int optLoading = getHull.AddOptionEnumList("Loading", s_loading);
                var optMass = new OptionDouble(s_massKg, 0, 1e12);
                var optWater = new OptionDouble(s_waterline);
                var optDensity = new OptionDouble(s_density, 900, 1100);
                var optViscosity = new OptionDouble(s_viscosity * 1e6, 0.5, 2.5);
                var optShow = new OptionToggle(s_show, "No", "Yes");
                if (s_loading == Loading.Mass) { getHull.AddOptionDouble("MassKg", ref optMass); }
                else { getHull.AddOptionDouble("Waterline", ref optWater); }
                getHull.AddOptionDouble("Density", ref optDensity);
                getHull.AddOptionDouble("ViscosityE6", ref optViscosity);
                getHull.AddOptionToggle("ShowMesh", ref optShow);

                result = getHull.Get();
                // All values are read back after every Get, whatever the result. The option that
                // was not added just keeps its earlier value.
                s_massKg = optMass.CurrentValue;
                s_waterline = optWater.CurrentValue;
                s_density = optDensity.CurrentValue;
                s_viscosity = optViscosity.CurrentValue * 1e-6;
                s_show = optShow.CurrentValue;
                // Any result other than an option click, such as a picked object or a cancel, ends
                // the loop.
                if (result != GetResult.Option) break;
                int idx = getHull.OptionIndex();
                if (idx == optForward) {
                    // The list index is cast straight to the enum, so the enum values must stay
                    // numbered from zero in declaration order.
                    s_forward = (ForwardAxis)getHull.Option().CurrentListOptionIndex;
                }
                else if (idx == optLoading) {
                    s_loading = (Loading)getHull.Option().CurrentListOptionIndex;
                }
            }
            // Only a picked object goes on; every other result returns what the getter reports.
            if (result != GetResult.Object) return getHull.CommandResult();

            GeometryBase boatHull = getHull.Object(0).Geometry();
            if (boatHull == null) return Result.Failure;

            var getCog = new GetPoint();
            getCog.SetCommandPrompt("Centre of gravity (Enter = above the centre of buoyancy, at the waterline)");
            // Pressing Enter gives GetResult.Nothing, which is passed on as a null
            // CentreOfGravity.
            getCog.AcceptNothing(true);
            GetResult cogResult = getCog.Get();
            if (cogResult != GetResult.Point && cogResult != GetResult.Nothing) return getCog.CommandResult();

            HullInput input = new HullInput {
                Forward = s_forward,
                FloatToMass = s_loading == Loading.Mass,
                MassKg = s_massKg,
                WaterlineModelZ = s_waterline,
                CentreOfGravity = cogResult == GetResult.Point ? getCog.Point() : (Point3d?)null,
                Water = new Water(s_density, s_viscosity, 9.80665, 0)
            };
            try {
                // The using block disposes the setup on every path out of it, including the early
                // return and any exception.
                using (HullSetup setup = HullSetup.Prepare(doc, boatHull, input)) {
                    foreach (string line in setup.Describe())
                        Report.Line(line);
                    if (s_show) {
                        // The mesh is duplicated because Transform changes a mesh in place, and
                        // the setup's own half mesh must stay in solver space.
                        Mesh display = setup.Extracted.HalfMesh.DuplicateMesh();
                        display.Transform(setup.Frame.FromSolver);
                        doc.Objects.AddMesh(display, new global::Rhino.DocObjects.ObjectAttributes { Name = "QuickWake half hull" });
                        doc.Views.Redraw();
                    }
                    return Result.Success;
                }
            }
            catch (HullGeometryException e) {
                // This catch and the two below print a message and fall through to return Failure.
                Report.Line("QuickWake: " + e.Message);
            }
            catch (QuickWakeException e) {
                Report.Line("QuickWake: " + e.Message);
            }
            catch (DllNotFoundException) {
                Report.Line("QuickWake: michell_capi.dll was not found next to QuickWake.rhp.");
            }
            return Result.Failure;
        }
    }
}
