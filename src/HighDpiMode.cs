using System.Windows.Forms;

namespace DruckerResetAssistent
{
    /// <summary>
    /// Application.SetHighDpiMode and HighDpiMode exist only from .NET Core 3.0 on. .NET Framework
    /// takes its DPI mode from the application configuration, so on net48 the call changes nothing
    /// and reports false.
    /// </summary>
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }

    internal static class HighDpiModeExtensions
    {
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }
    }
}
