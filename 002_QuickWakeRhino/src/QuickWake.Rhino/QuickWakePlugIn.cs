/*
 * Registers a per-document panel on load and installs the saved license key; StoreLicenseKey later
 * saves, installs and announces a new key.
 */
using QuickWake.Core;
using QuickWake.Rhino.UI;
using Rhino.PlugIns;
using Rhino.UI;

namespace QuickWake.Rhino;

public class QuickWakePlugIn : PlugIn
{
    internal const string LicenseKeySetting = "LicenseKey";

    public QuickWakePlugIn()
    {
        // Lets static callers reach the loaded plug-in through Instance.
        Instance = this;
    }

    public static QuickWakePlugIn Instance { get; private set; } = null!;

    public override PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        Panels.RegisterPanel(this, typeof(QuickWakePanel), "QuickWake", typeof(QuickWakePlugIn).Assembly,
            "QuickWake.Rhino.Resources.panel.ico", PanelType.PerDoc);

        try
        {
            // A missing setting is read as an empty key.
            Licensing.Install(Settings.GetString(LicenseKeySetting, string.Empty));
        }
        catch (Exception)
        {
            // a corrupt setting must never take the plug-in down with it.
        }

        return LoadReturnCode.Success;
    }

    internal static event Action? LicenseChanged;

    internal void StoreLicenseKey(string key)
    {
        // Null becomes empty and surrounding whitespace is dropped, so the saved and installed
        // keys match.
        key = (key ?? string.Empty).Trim();
        Settings.SetString(LicenseKeySetting, key);
        Licensing.Install(key);
        // Raised only after the key is saved and installed.
        LicenseChanged?.Invoke();
    }
}
