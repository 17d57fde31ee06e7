/*
 * Checks what MainForm loads into its overview text and its seven grids from the host files and
 * from keys under the machine Print key. It covers both the load on Shown and a refresh after the
 * spooler has stopped. StandInHost.Dispose deletes the keys added here.
 */
using Xunit;
using static DruckerResetAssistent.Tests.StandInHost;

namespace DruckerResetAssistent.Tests
{
    public class DiagnosticsTests
    {
        /// <summary>
        /// Adds one job key, one monitor, one x64 print processor and one provider; as the expected
        /// values show, the grids list these names in lower case.
        /// </summary>
        private static void AddRegistryInventory() =>
            AddKeys(Machine, Print + @"\Printers\Office Laser\Jobs\0001", Print + @"\Monitors\Local Port",
                Print + @"\Environments\Windows x64\Print Processors\winprint", Print + @"\Providers\LanMan Print Services");

        [Fact]
        public void Start_LoadsOverviewAndEveryGridFromTheHost()
        {
            using var host = new StandInHost();
            host.Write("printers.csv", "Name,DriverName,PortName", "Office Laser,HP Universal,IP_10.0.0.5", "Lager,Generic Text,USB001");
            host.Write("drivers.csv", "Name,Manufacturer,InfPath", "HP Universal,HP,hpcu.inf", "Generic Text,Generic,prnge001.inf");
            host.Write("ports.csv", "Name,PrinterHostAddress,PortMonitor", "IP_10.0.0.5,10.0.0.5,TCPMON.DLL", "USB001,,USB Monitor", "FILE:,,Local Port");
            host.Write("packages.csv", "PublishedName,OriginalName,Provider,ClassName,DriverVersion", "oem5.inf,hpcu.inf,HP,Printer,61.250");
            host.Write("System32/spool/PRINTERS/00001.SPL");
            host.Write("System32/spool/PRINTERS/00001.SHD");
            AddRegistryInventory();

            host.RunForm(form =>
            {
                Assert.Contains("Spooler-Status: Running", form.Overview);
                Assert.Contains("Spool-Dateien: 2", form.Overview);
                Assert.Contains("Registry-Jobschlüssel: 1", form.Overview);
                Assert.Equal(new[] { "Office Laser", "Lager" }, form.Column("gridPrinters", "Name"));
                Assert.Equal(new[] { "HP Universal", "Generic Text" }, form.Column("gridDrivers", "Name"));
                Assert.Equal(new[] { "oem5.inf" }, form.Column("gridPackages", "PublishedName"));
                Assert.Equal(new[] { "IP_10.0.0.5", "USB001", "FILE:" }, form.Column("gridPorts", "Name"));
                Assert.Equal(new[] { "local port" }, form.Column("gridMonitors", "Name"));
                Assert.Equal(new[] { "winprint" }, form.Column("gridProcessors", "Name"));
                Assert.Equal(new[] { "lanman print services" }, form.Column("gridProviders", "Name"));
                // Bereit. must appear after the load, and no Diagnosefehler line may be logged.
                Assert.Contains("Bereit.", form.Log);
                Assert.DoesNotContain("Diagnosefehler", form.Log);
            });
        }

        [Fact]
        public void Refresh_WithSpoolerStopped_FillsOnlyTheRegistryGrids()
        {
            using var host = new StandInHost();
            host.Write("printers.csv", "Name,DriverName,PortName", "Office Laser,HP Universal,IP_10.0.0.5");
            host.Write("packages.csv", "PublishedName,OriginalName,Provider,ClassName,DriverVersion", "oem5.inf,hpcu.inf,HP,Printer,61.250");
            AddRegistryInventory();

            host.RunForm(form =>
            {
                // Proves gridPrinters was filled while the spooler ran, so its later null comes
                // from the refresh.
                Assert.NotNull(form.Grid("gridPrinters"));
                // Written after Shown, so only the refresh sees the stopped spooler.
                host.Write("services.csv", "Name,Status", "Spooler,Stopped");
                // An empty lastLine matches at once, so Click waits only for gridProviders to get
                // a new DataTable.
                form.Click("btnRefresh", "");

                Assert.Contains("Spooler ist gestoppt", form.Overview);
                Assert.Null(form.Grid("gridPrinters"));
                Assert.Null(form.Grid("gridDrivers"));
                Assert.Null(form.Grid("gridPackages"));
                Assert.Null(form.Grid("gridPorts"));
                Assert.Equal(new[] { "local port" }, form.Column("gridMonitors", "Name"));
                Assert.Equal(new[] { "winprint" }, form.Column("gridProcessors", "Name"));
                Assert.Equal(new[] { "lanman print services" }, form.Column("gridProviders", "Name"));
            });
        }
    }
}
