/*
 * Entry point on a single-threaded apartment thread: applies the Windows Forms settings, then runs
 * MainForm's message loop until that window closes.
 */
using System;
using System.Windows.Forms;

namespace DruckerResetAssistent
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
