using Rhino;
using Rhino.Commands;

namespace QuickWake.Rhino.Commands {
    /// <summary>Opens a new mail to QuickWake support in the user's mail program.</summary>
    public class QuickWakeFeedbackCommand : Command {
        public override string EnglishName {
            get { return "QuickWakeFeedback"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
            OpenMail();
            return Result.Success;
        }

        /// <summary>
        /// Public and static so other callers can open the same mail in the system's mail program.
        /// </summary>
        public static void OpenMail() {
            Eto.Forms.Application.Instance.Open("mailto:support@hullhelp.example?subject=QuickWake%20feedback");
        }
    }
}
