using System.Windows.Forms;

namespace ObdeRa.UI;

/// <summary>
/// On .NET 6+ the SDK generates this class; on net48 nothing does, so it is written here with the
/// same start-up settings.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
