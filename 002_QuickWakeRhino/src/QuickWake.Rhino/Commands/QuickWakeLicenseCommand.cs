/*
 * Prints the current licence state and, in interactive runs, lets the user enter a new key, clear
 * the stored one, or close. Keys are stored through the plug-in instance, and Licensing.Query is
 * run again after a new key is stored, so the reported state reflects that key.
 */
using QuickWake.Core;
using QuickWake.Rhino.Util;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace QuickWake.Rhino.Commands {
    public class QuickWakeLicenseCommand : Command {
        public override string EnglishName {
            get { return "QuickWakeLicense"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
            var plugin = QuickWakePlugIn.Instance;
            // Without the plug-in instance no key can be stored, so the command stops here.
            if (plugin == null) {
                Report.Line("QuickWake: plug-in not loaded.");
                return Result.Failure;
            }
            Entitlement current;
            try {
                // If the native library is missing or the core reports an error, the message is
                // printed and the command fails.
                current = Licensing.Query();
            }
            catch (System.DllNotFoundException) {
                Report.Line("QuickWake: michell_capi.dll was not found next to QuickWake.rhp.");
                return Result.Failure;
            }
            catch (QuickWakeException e) {
                Report.Line("QuickWake: " + e.Message);
                return Result.Failure;
            }
            Report.Line("QuickWake licence: " + current.Describe());
            // Scripted runs only print the status, so no prompt waits for input.
            if (mode == RunMode.Scripted) return Result.Success;

            var getOption = new GetOption();
            getOption.SetCommandPrompt("QuickWake licence");
            int optEnter = getOption.AddOption("Enter");
            int optClear = getOption.AddOption("Clear");
            int optClose = getOption.AddOption("Close");
            // Escape or any other result that is not an option click cancels the command.
            if (getOption.Get() != GetResult.Option) return Result.Cancel;

            int picked = getOption.Option().Index;
            if (picked == optClose) return Result.Success;
            if (picked == optClear) {
                // Clearing the licence stores an empty string as the key.
                plugin.StoreLicenseKey(string.Empty);
                Report.Line("QuickWake licence removed.");
                return Result.Success;
            }
            if (picked == optEnter) {
                string key = string.Empty;
                // A failed prompt or blank input cancels and leaves the stored key unchanged.
                if (RhinoGet.GetString("Paste the licence key (QW-...)", false, ref key) != Result.Success
                    || string.IsNullOrWhiteSpace(key))
                    return Result.Cancel;
                plugin.StoreLicenseKey(key);
                Entitlement entered = Licensing.Query();
                Report.Line(entered.IsValid
                    ? "QuickWake: " + entered.Describe()
                    : "QuickWake: key not accepted. " + entered.Describe());
                // A rejected key stays stored, and the command returns Nothing rather than
                // Failure.
                return entered.IsValid ? Result.Success : Result.Nothing;
            }
            return Result.Success;
        }
    }
}
