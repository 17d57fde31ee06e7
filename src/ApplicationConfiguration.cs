/*
 * Sets process-wide Windows Forms defaults (visual styles, GDI text rendering and per-monitor DPI
 * awareness), which must come before any window is created.
 */
using System.Windows.Forms;

namespace DruckerResetAssistent
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        }
    }
}
