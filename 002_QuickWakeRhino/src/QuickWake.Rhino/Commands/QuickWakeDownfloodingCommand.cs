using System.Collections.Generic;
using QuickWake.Rhino.UI;
using QuickWake.Rhino.Util;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace QuickWake.Rhino.Commands {
    /// <summary>Picks the hull's downflooding openings for the QuickWake panel's GZ curve.</summary>
    public class QuickWakeDownfloodingCommand : Command {
        public override string EnglishName {
            get { return "QuickWakeDownflooding"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
            var panel = global::Rhino.UI.Panels.GetPanel<QuickWakePanel>(doc);
            // Without a chosen hull this ends with Failure and sets nothing.
            if (panel == null || !panel.HasChosenHull) {
                Report.Line("QuickWake: choose the hull in the QuickWake panel first.");
                return Result.Failure;
            }
            var points = new List<Point3d>();
            var getPoint = new GetPoint();
            getPoint.AcceptNothing(true);
            // Points are collected until Enter. Enter at the first prompt passes an empty list.
            // Cancel returns without changing the panel's points.
            while (true) {
                getPoint.SetCommandPrompt("Downflooding opening " + (points.Count + 1) + " (Enter when done)");
                GetResult result = getPoint.Get();
                if (result == GetResult.Point) { points.Add(getPoint.Point()); continue; }
                if (result == GetResult.Nothing) break;
                return getPoint.CommandResult();
            }
            // The whole list is handed over at once, only after Enter.
            panel.SetDownflooding(points);
            Report.Line("QuickWake: " + points.Count + " downflooding point" + (points.Count == 1 ? "" : "s") + " set.");
            return Result.Success;
        }
    }
}
