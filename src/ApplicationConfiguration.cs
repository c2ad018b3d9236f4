using System.Windows.Forms;

namespace CYLAVAN.Launcher;

/// <summary>
/// What the newer SDKs generate for Program.Main; net48 builds get it written out.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
