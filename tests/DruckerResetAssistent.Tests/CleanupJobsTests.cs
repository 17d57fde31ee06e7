/*
 * Drives MainForm's cleanup buttons through StandInHost. Each test writes the CSV rows and folders
 * that the host reports as printers, drivers, packages and ports. It then clicks one button and
 * checks the log, the reloaded grid columns and the files the button changed. Click waits until
 * the new log holds the given last line and, by default, until gridProviders gets a new DataTable,
 * so the grids are read after the reload and not in the state loaded on Shown.
 */
using Xunit;

namespace DruckerResetAssistent.Tests
{
    public class CleanupJobsTests
    {
        /// <summary>
        /// Full printers.csv header, used only where a test needs the processor and rendering
        /// columns; the other tests here write just Name,DriverName,PortName.
        /// </summary>
        private const string Printers = "Name,DriverName,PortName,Shared,WorkOffline,PrintProcessor,RenderPrintJobsOnClient";
        /// <summary>
        /// packages.csv header shared by both driver tests; gridPackages is read by its
        /// PublishedName column.
        /// </summary>
        private const string Packages = "PublishedName,OriginalName,Provider,ClassName,DriverVersion";

        /// <summary>
        /// With keepDefaults true, the three Windows default queues stay in file order while Office
        /// Laser and Lager go. With false, every printer goes, and Column yields an empty array for
        /// an empty or null grid.
        /// </summary>
        [Theory]
        [InlineData(true, new[] { "Microsoft XPS Document Writer", "Microsoft Print to PDF", "Fax" })]
        [InlineData(false, new string[0])]
        public void RemovePrinters_KeepsOnlyTheWindowsDefaultsWhenAsked(bool keepDefaults, string[] left)
        {
            using var host = new StandInHost();
            host.Write("printers.csv", "Name,DriverName,PortName", "Microsoft XPS Document Writer,XPS,PORTPROMPT:",
                "Office Laser,HP Universal,IP_10.0.0.5", "Microsoft Print to PDF,PDF,PORTPROMPT:", "Fax,Fax,SHRFAX:", "Lager,Generic,USB001");
            host.RunForm(form =>
            {
                form.Check("chkKeepWindowsDefaults", keepDefaults);
                // The PowerShell ExitCode line is the last one awaited; Click also waits for the
                // reload, so gridPrinters shows the state after removal.
                form.Click("btnRemovePrinters", "PowerShell ExitCode:");

                // form.Log is the whole log, not the part Click returns; Office Laser must be
                // reported as removed in both cases.
                Assert.Contains("Removed: Office Laser", form.Log);
                Assert.Equal(left, form.Column("gridPrinters", "Name"));
            });
        }

        /// <summary>
        /// HP Universal is still used by Office Laser, so it stays and is logged as not removed in
        /// both cases. Only with force does its package oem5.inf go as well. oem7.inf of the unused
        /// Old Driver goes either way.
        /// </summary>
        [Theory]
        [InlineData(false, new[] { "oem5.inf" })]
        [InlineData(true, new string[0])]
        public void RemoveDrivers_RemovesUnusedDriversAndTheirPackagesAndTheFolderResidue(bool force, string[] packagesLeft)
        {
            using var host = new StandInHost();
            host.Write("printers.csv", "Name,DriverName,PortName", "Office Laser,HP Universal,IP_10.0.0.5");
            host.Write("drivers.csv", "Name,Manufacturer,InfPath", @"HP Universal,HP,C:\Windows\INF\hpcu.inf", @"Old Driver,Acme,C:\Windows\INF\old.inf");
            host.Write("packages.csv", Packages, "oem5.inf,hpcu.inf,HP,Printer,61.250", "oem7.inf,old.inf,Acme,Printer,1.0", "oem9.inf,netcard.inf,Intel,Net,2.0");
            // Driver residue in the x64 and W32X86 folders, including a nested subfolder, all of
            // which must be cleared.
            host.Write("System32/spool/drivers/x64/3/old.dll");
            host.Write("System32/spool/drivers/x64/3/acme/old.gpd");
            host.Write("System32/spool/drivers/W32X86/3/old32.dll");
            host.RunForm(form =>
            {
                form.Check("chkForce", force);
                // The W32X86 residue line is the last one expected, so waiting for it covers the
                // x64 folder too.
                var log = form.Click("btnRemoveDrivers", "Treiberreste bereinigt: System32/spool/drivers/W32X86/3");

                Assert.Contains("Treiber nicht entfernt: HP Universal", log);
                Assert.Equal(new[] { "HP Universal" }, form.Column("gridDrivers", "Name"));
                Assert.Equal(packagesLeft, form.Column("gridPackages", "PublishedName"));
                // Checked in the file, not the grid: the network-class package must survive,
                // although gridPackages never lists it.
                Assert.Contains("oem9.inf", host.Read("packages.csv"));
                // Both driver folders must be empty yet still exist, since
                // Directory.GetFileSystemEntries throws on a missing folder.
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(host.Folder, "System32/spool/drivers/x64/3")));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(host.Folder, "System32/spool/drivers/W32X86/3")));
            });
        }

        [Fact]
        public void RemoveDrivers_RejectsAPackageNameThatIsNoPlainFileName()
        {
            using var host = new StandInHost();
            // The published name carries an ampersand, so it is no plain file name; the button
            // must log it as invalid and leave packages.csv unchanged.
            host.Write("packages.csv", Packages, "oem5.inf&del,hpcu.inf,HP,Printer,61.250");
            host.RunForm(form =>
            {
                var log = form.Click("btnRemoveDrivers", "Ungültiger Treibername: oem5.inf&del");

                // After the rejection the log may hold no text containing driver package.
                Assert.DoesNotContain("driver package", log);
                Assert.Contains("oem5.inf&del", host.Read("packages.csv"));
            });
        }

        /// <summary>
        /// Of five ports, two are used by printers and FILE: and WSD-4711 are kept as system ports.
        /// Only the unused second TCPMON port goes, so the summary reads 5 in total, 1 removed, 2
        /// kept for use and 2 for the whitelist.
        /// </summary>
        [Fact]
        public void RemovePorts_RemovesOnlyPortsThatNoPrinterUsesAndNoSystemPorts()
        {
            using var host = new StandInHost();
            host.Write("printers.csv", "Name,DriverName,PortName", "Office Laser,HP Universal,IP_10.0.0.5", "Lager,Generic,USB001");
            host.Write("ports.csv", "Name,PrinterHostAddress,PortMonitor", "IP_10.0.0.5,10.0.0.5,TCPMON.DLL",
                "IP_10.0.0.9,10.0.0.9,TCPMON.DLL", "USB001,,USB Monitor", "FILE:,,Local Port", "WSD-4711,,WSD Port");
            host.RunForm(form =>
            {
                var log = form.Click("btnRemovePorts", "Portbereinigung abgeschlossen.");

                // The remaining ports keep the order they have in ports.csv.
                Assert.Equal(new[] { "IP_10.0.0.5", "USB001", "FILE:", "WSD-4711" }, form.Column("gridPorts", "Name"));
                Assert.Contains("Behalten (wird verwendet): IP_10.0.0.5", log);
                Assert.Contains("Behalten (Whitelist/Systemport): WSD-4711", log);
                Assert.Contains("Insgesamt: 5, entfernt: 1, behalten wegen Nutzung: 2, behalten wegen Whitelist/System: 2.", log);
            });
        }

        /// <summary>
        /// Same rule with exactly one printer: its port must still count as used, and the other
        /// TCPMON port is removed.
        /// </summary>
        [Fact]
        public void RemovePorts_WithASinglePrinter_KeepsItsPort()
        {
            using var host = new StandInHost();
            host.Write("printers.csv", "Name,DriverName,PortName", "Office Laser,HP Universal,IP_10.0.0.5");
            host.Write("ports.csv", "Name,PrinterHostAddress,PortMonitor", "IP_10.0.0.5,10.0.0.5,TCPMON.DLL", "IP_10.0.0.9,10.0.0.9,TCPMON.DLL");
            host.RunForm(form =>
            {
                var log = form.Click("btnRemovePorts", "Portbereinigung abgeschlossen.");

                Assert.Contains("Behalten (wird verwendet): IP_10.0.0.5", log);
                Assert.Equal(new[] { "IP_10.0.0.5" }, form.Column("gridPorts", "Name"));
            });
        }

        /// <summary>
        /// Both queues must end with winprint and RenderPrintJobsOnClient False, including Lager,
        /// which already used winprint. The header and the other columns of printers.csv must stay
        /// as written.
        /// </summary>
        [Fact]
        public void QueuesSetDefaults_SetsWinprintAndServerSideRendering()
        {
            using var host = new StandInHost();
            host.Write("printers.csv", Printers, "Office Laser,HP Universal,IP_10.0.0.5,False,False,hpcpp,True", "Lager,Generic,USB001,False,False,winprint,True");
            host.RunForm(form =>
            {
                var log = form.Click("btnQueuesSetDefaults", "Warteschlangen auf Standard gesetzt.");

                Assert.Contains("Standard angewendet: Office Laser (winprint, RenderPrintJobsOnClient=false)", log);
                Assert.Contains("Standard angewendet: Lager (winprint, RenderPrintJobsOnClient=false)", log);
                // Trim drops trailing line breaks, so Split('\n') gives exactly the header and two
                // rows with no empty last entry.
                Assert.Equal(new[] { Printers, "Office Laser,HP Universal,IP_10.0.0.5,False,False,winprint,False", "Lager,Generic,USB001,False,False,winprint,False" },
                    host.Read("printers.csv").Trim().Split('\n'));
            });
        }
    }
}
