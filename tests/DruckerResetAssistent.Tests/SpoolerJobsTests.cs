/*
 * Exercises MainForm's spooler buttons: stop, start, clear queues, clean monitors, processors and
 * providers, repair the service and its folder permissions, and reset the user's printer keys.
 * Each test checks services.csv, the registry keys under the Print key or the current user, and
 * the log. One test calls ProcessHelper directly. The last answers No to every confirmation and
 * expects no change.
 */
using DruckerResetAssistent.Helpers;
using Microsoft.Win32;
using Xunit;
using static DruckerResetAssistent.Tests.StandInHost;

namespace DruckerResetAssistent.Tests
{
    public class SpoolerJobsTests
    {
        [Fact]
        public void StopSpooler_StopsTheServiceAndShowsItsStatus()
        {
            using var host = new StandInHost();
            host.RunForm(form =>
            {
                form.Click("btnStopSpooler", "Service gestoppt.");
                Assert.Contains("Spooler,Stopped", host.Read("services.csv"));
                Assert.Contains("Spooler-Status: Stopped", form.Overview);
            });
        }

        [Fact]
        public void StartSpooler_StartsAStoppedServiceAndLeavesARunningOne()
        {
            using var host = new StandInHost();
            host.Write("services.csv", "Name,Status", "Spooler,Stopped");
            host.RunForm(form =>
            {
                form.Click("btnStartSpooler", "Service gestartet.");
                Assert.Contains("Spooler,Running", host.Read("services.csv"));
                Assert.Contains("Spooler-Status: Running", form.Overview);

                // A second click on the running service must report that it is already started and
                // run no sc.exe command.
                var log = form.Click("btnStartSpooler", "ist bereits gestartet.");
                Assert.DoesNotContain("sc.exe", log);
            });
        }

        [Fact]
        public void ClearQueue_DeletesSpoolFilesAndJobKeysAndRestartsTheSpooler()
        {
            using var host = new StandInHost();
            host.Write("System32/spool/PRINTERS/00001.SPL");
            host.Write("System32/spool/PRINTERS/00001.SHD");
            host.Write("System32/spool/PRINTERS/00002.SPL");
            // Three job keys under two printers, plus DsSpooler, which is no job key and must
            // survive; the overview first counts 3.
            AddKeys(Machine, Print + @"\Printers\Office Laser\Jobs\0001", Print + @"\Printers\Office Laser\Jobs\0002",
                Print + @"\Printers\Lager\Jobs\0003", Print + @"\Printers\Lager\DsSpooler");
            host.RunForm(form =>
            {
                Assert.Contains("Registry-Jobschlüssel: 3", form.Overview);
                var log = form.Click("btnClearQueue", "Warteschlangen wurden bereinigt.");

                Assert.Contains("Service gestoppt.", log);
                // Every spool file goes, SPL and SHD alike.
                Assert.Empty(Directory.GetFiles(Path.Combine(host.Folder, "System32/spool/PRINTERS")));
                // The Jobs keys themselves are deleted, not only the job entries under them.
                Assert.False(HasKey(Machine, Print + @"\Printers\Office Laser\Jobs"));
                Assert.False(HasKey(Machine, Print + @"\Printers\Lager\Jobs"));
                Assert.True(HasKey(Machine, Print + @"\Printers\Lager\DsSpooler"));
                // The spooler must be running again after the clear.
                Assert.Contains("Spooler,Running", host.Read("services.csv"));
                Assert.Contains("Spool-Dateien: 0", form.Overview);
                Assert.Contains("Registry-Jobschlüssel: 0", form.Overview);
            });
        }

        [Fact]
        public void CleanMonitorsProcessorsProviders_KeepsOnlyTheAllowLists()
        {
            using var host = new StandInHost();
            AddKeys(Machine, Print + @"\Monitors\Local Port", Print + @"\Monitors\WSD Port", Print + @"\Monitors\Acme Monitor",
                Print + @"\Environments\Windows x64\Print Processors\winprint", Print + @"\Environments\Windows x64\Print Processors\AcmePP",
                Print + @"\Providers\LanMan Print Services", Print + @"\Providers\Acme Provider");
            host.RunForm(form =>
            {
                var log = form.Click("btnCleanMonitorsProcessorsProviders", "Service gestartet.");

                Assert.Contains("Service gestoppt.", log);
                // Sorted before comparing, so the row order of the monitor grid does not matter.
                Assert.Equal(new[] { "local port", "wsd port" }, form.Column("gridMonitors", "Name").OrderBy(n => n));
                Assert.Equal(new[] { "winprint" }, form.Column("gridProcessors", "Name"));
                Assert.Equal(new[] { "lanman print services" }, form.Column("gridProviders", "Name"));
                Assert.Contains("Spooler,Running", host.Read("services.csv"));
            });
        }

        [Fact]
        public void RepairSpoolerService_ConfiguresStartDependencyRecoveryAndDelayedStart()
        {
            using var host = new StandInHost();
            host.RunForm(form =>
            {
                form.Click("btnRepairSpoolerService", "Spooler-Dienstkonfiguration repariert", reloads: false);

                // services.csv must record automatic start, the RPCSS dependency and the recovery
                // actions. The failure count resets after 86400 seconds, one day, and each of
                // three failures triggers a restart after 60000 ms.
                Assert.Contains("Spooler,Running,AUTO_START,RPCSS,86400,restart/60000/restart/60000/restart/60000", host.Read("services.csv"));
                using var spooler = Machine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Spooler")!;
                // Delayed start is checked in the registry value DelayedAutoStart, not in
                // services.csv.
                Assert.Equal(1, spooler.GetValue("DelayedAutoStart"));
            });
        }

        [Fact]
        public void ResetUserCaches_DeletesTheUserPrinterKeys()
        {
            using var host = new StandInHost();
            const string current = UserPrinterKeys + @"\CurrentVersion";
            AddKeys(Registry.CurrentUser, current + @"\Devices", current + @"\PrinterPorts", current + @"\Windows",
                current + @"\Printers\DevModes2", current + @"\Fonts");
            host.RunForm(form =>
            {
                var log = form.Click("btnResetUserCaches", "Benutzer-Drucker-Cache zurückgesetzt.");

                foreach (var key in new[] { "Devices", "PrinterPorts", "Windows", @"Printers\DevModes2" })
                    Assert.False(HasKey(Registry.CurrentUser, current + @"\" + key));
                Assert.True(HasKey(Registry.CurrentUser, current + @"\Fonts"));
                Assert.DoesNotContain("nicht gelöscht", log);
                Assert.Contains("Spooler,Running", host.Read("services.csv"));
            });
        }

        [Fact]
        public void RepairSpoolerPermissions_CreatesTheFoldersAndResetsTheirOwnersAndAcls()
        {
            using var host = new StandInHost();
            host.Write("System32/spool/PRINTERS/00001.SPL");
            host.RunForm(form =>
            {
                var log = form.Click("btnRepairSpoolerPermissions", "Spooler-Berechtigungen gezielt zurückgesetzt.");

                foreach (var folder in new[] { "PRINTERS", "drivers/x64/3", "drivers/W32X86/3", "prtprocs", "SERVERS", "V4Dirs" })
                {
                    Assert.True(Directory.Exists(Path.Combine(host.Folder, "System32/spool", folder)));
                    Assert.Contains($"\"System32/spool/{folder}\" now owned by the administrators group", log);
                }
                Assert.Contains("\"System32/spool/PRINTERS/00001.SPL\" now owned", log);
                Assert.Contains("processed file: System32/spool/PRINTERS/00001.SPL", log);
                Assert.Contains("Spooler,Running", host.Read("services.csv"));
            });
        }

        [Fact]
        public async Task ToolRuns_ReadALongErrorStreamWhileWaitingForTheOutput()
        {
            var lines = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // Whatever the Logger passes on is enqueued, so the last assertion can find the fertig
            // line logged by RunAsync.
            var log = new Logger(lines.Enqueue);
            const string tool = "-NoProfile -Command \"[Console]::Error.Write('x' * 200000); 'fertig'\"";
            var capture = ProcessHelper.RunAndCaptureAsync("powershell.exe", tool, log);
            var both = Task.WhenAll(ProcessHelper.RunAsync("powershell.exe", tool, log, false), capture);

            // WhenAny returns the first task to finish, which must be the pair of runs and not the
            // 60-second delay.
            Assert.Same(both, await Task.WhenAny(both, Task.Delay(TimeSpan.FromSeconds(60))));
            Assert.Equal("fertig", (await capture).Trim());
            Assert.Contains("fertig", lines);
        }

        [Fact]
        public void AnsweringNo_ChangesNothing()
        {
            using var host = new StandInHost();
            host.Write("System32/spool/PRINTERS/00001.SPL");
            host.RunForm(form =>
            {
                var log = form.Log;
                // Press is used instead of Click, since Click would wait for a log line that must
                // never appear.
                form.Press("btnClearQueue");
                form.Press("btnStopSpooler");

                Assert.Equal(log, form.Log);
                Assert.True(File.Exists(Path.Combine(host.Folder, "System32/spool/PRINTERS/00001.SPL")));
                Assert.Contains("Spooler,Running", host.Read("services.csv"));
            }, answer: "No");
        }
    }
}
