using QuickWake.Rhino.UI;
using QuickWake.Rhino.Util;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace QuickWake.Rhino.Commands {
    /// <summary>Adds the flow the QuickWake panel shows to the document, as one undoable step.</summary>
    public class QuickWakeAddFlowCommand : Command {
        public override string EnglishName {
            get { return "QuickWakeAddFlow"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
            var panel = global::Rhino.UI.Panels.GetPanel<QuickWakePanel>(doc);
            // A missing panel or no shown flow ends with Nothing, not Failure, and adds nothing.
            if (panel == null || !panel.HasFlow) {
                Report.Line("QuickWake: no flow is shown. Select a solved speed in the QuickWake panel first.");
                return Result.Nothing;
            }
            var trueScale = new OptionToggle(false, "No", "Yes");
            var getOption = new GetOption();
            getOption.SetCommandPrompt("Add the flow geometry");
            getOption.AcceptNothing(true);
            getOption.AddOptionToggle("TrueScaleSurface", ref trueScale);
            // Toggling the option re-prompts. Enter accepts the current value. Any other result,
            // such as cancel, ends without adding geometry.
            while (true) {
                GetResult result = getOption.Get();
                if (result == GetResult.Nothing) break;
                if (result != GetResult.Option) return getOption.CommandResult();
            }
            // AddFlowGeometry's returned text is reported as it stands.
            Report.Line("QuickWake: " + panel.AddFlowGeometry(doc, trueScale.CurrentValue));
            return Result.Success;
        }
    }
}
