/*
 * Inspects and prunes the print spooler's configuration under
 * HKLM\SYSTEM\CurrentControlSet\Control\Print, and removes leftover files from the spool driver
 * folders. Job keys are counted and deleted per printer subkey. The List methods return monitors,
 * print processors and providers as DataTables, and the matching Clean methods delete every subkey
 * that is not on a fixed allow list. Every registry access uses the 64-bit view, so a 32-bit
 * process still sees the native keys. In dry-run mode keys open read-only and each deletion is
 * only logged, and the Clean and job methods turn failures into warnings instead of exceptions.
 */
using System;
using System.IO;
using System.Data;
using Microsoft.Win32;

namespace DruckerResetAssistent.Helpers
{
    public static class RegistryHelper
    {
        public static void DeleteJobKeys(Logger log, bool dryRun)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // Write access is requested only for a real run, so a dry run needs only read
                // access.
                using var printersKey = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers", writable: !dryRun);
                if (printersKey == null) return;
                foreach (var printerName in printersKey.GetSubKeyNames())
                {
                    using var printerKey = printersKey.OpenSubKey(printerName, writable: !dryRun);
                    if (printerKey == null) continue;
                    // The Jobs subkey is looked for case-insensitively, and printers without it
                    // are skipped silently.
                    if (Array.Exists(printerKey.GetSubKeyNames(), s => string.Equals(s, "Jobs", StringComparison.OrdinalIgnoreCase)))
                    {
                        if (dryRun) { log.Info($@"Dry-Run: Löschen HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\{printerName}\Jobs"); continue; }
                        // Each deletion failure is caught on its own, so one locked key does not
                        // stop the other printers. Any other failure ends the whole loop in the
                        // outer catch with one warning.
                        try { printerKey.DeleteSubKeyTree("Jobs", throwOnMissingSubKey: false); log.Info("Jobs gelöscht: " + printerName); }
                        catch (Exception ex) { log.Warn("Jobs nicht gelöscht (" + printerName + "): " + ex.Message); }
                    }
                }
            }
            catch (Exception ex) { log.Warn("DeleteJobKeys: " + ex.Message); }
        }

        public static int CountJobKeys(Logger log)
        {
            // The result is the total number of subkeys across all Jobs keys. For example, two
            // under one printer and one under another give 3.
            int count = 0;
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var printersKey = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers", writable: false);
                if (printersKey == null) return 0;
                foreach (var printerName in printersKey.GetSubKeyNames())
                {
                    using var printerKey = printersKey.OpenSubKey(printerName, writable: false);
                    if (printerKey == null) continue;
                    using var jobs = printerKey.OpenSubKey("Jobs");
                    if (jobs != null) count += jobs.GetSubKeyNames().Length;
                }
            }
            catch (Exception ex) { log.Warn("CountJobKeys: " + ex.Message); }
            // If an exception cuts the loop short, the count gathered so far is returned after the
            // warning. It is 0 when the Printers key is absent.
            return count;
        }

        /// <summary>
        /// Each row holds a monitor subkey name and its Driver value, or an empty string when that
        /// value or subkey cannot be read. There is no try block, so registry exceptions reach the
        /// caller.
        /// </summary>
        public static DataTable ListMonitors() {
            var dt = new DataTable();
            dt.Columns.Add("Name"); dt.Columns.Add("DLL");
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var mk = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors", false);
            if (mk == null) return dt;
            foreach (var n in mk.GetSubKeyNames())
            {
                using var sk = mk.OpenSubKey(n);
                var drv = sk?.GetValue("Driver")?.ToString() ?? "";
                dt.Rows.Add(n, drv);
            }
            return dt;
        }

        public static void CleanNonDefaultMonitors(Logger log, bool dryRun) {
            // Names on this list are kept regardless of case; every other monitor subkey is
            // deleted with its whole tree.
            var allow = new[] { "Local Port", "Standard TCP/IP Port", "USB Monitor", "WSD Port", "XPS Port" };
            try {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var mk = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors", writable: !dryRun);
                if (mk == null) return;
                foreach (var n in mk.GetSubKeyNames())
                {
                    if (Array.Exists(allow, k => string.Equals(k, n, StringComparison.OrdinalIgnoreCase))) continue;
                    if (dryRun) { log.Info("Dry-Run: Monitor löschen " + n); continue; }
                    // Setting throwOnMissingSubKey to false means a key that vanished after
                    // listing is not an error.
                    try { mk.DeleteSubKeyTree(n, throwOnMissingSubKey: false); log.Info("Monitor entfernt: " + n); }
                    catch (Exception ex) { log.Warn("Monitor nicht entfernt (" + n + "): " + ex.Message); }
                }
            } catch (Exception ex) { log.Warn("CleanNonDefaultMonitors: " + ex.Message); }
        }

        public static DataTable ListProcessors() {
            var dt = new DataTable(); dt.Columns.Add("Name"); dt.Columns.Add("DLL");
            // Only the Windows x64 environment is read, so processors registered for other
            // environments do not appear.
            const string path = @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Print Processors";
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var pk = hklm.OpenSubKey(path, false);
            if (pk == null) return dt;
            foreach (var n in pk.GetSubKeyNames())
            {
                using var sk = pk.OpenSubKey(n);
                var drv = sk?.GetValue("Driver")?.ToString() ?? "";
                dt.Rows.Add(n, drv);
            }
            return dt;
        }

        public static void CleanNonDefaultProcessors(Logger log, bool dryRun) {
            // Only winprint and XPSPassThru survive, compared case-insensitively. Any other
            // processor subkey is removed together with everything under it.
            var allow = new[] { "winprint", "XPSPassThru" };
            const string path = @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Print Processors";
            try {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var pk = hklm.OpenSubKey(path, writable: !dryRun);
                if (pk == null) return;
                foreach (var n in pk.GetSubKeyNames())
                {
                    if (Array.Exists(allow, k => string.Equals(k, n, StringComparison.OrdinalIgnoreCase))) continue;
                    if (dryRun) { log.Info("Dry-Run: Prozessor löschen " + n); continue; }
                    try { pk.DeleteSubKeyTree(n, throwOnMissingSubKey: false); log.Info("Prozessor entfernt: " + n); }
                    catch (Exception ex) { log.Warn("Prozessor nicht entfernt (" + n + "): " + ex.Message); }
                }
            } catch (Exception ex) { log.Warn("CleanNonDefaultProcessors: " + ex.Message); }
        }

        public static DataTable ListProviders()
        {
            var dt = new DataTable(); dt.Columns.Add("Name");
            const string path = @"SYSTEM\CurrentControlSet\Control\Print\Providers";
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var pk = hklm.OpenSubKey(path, false);
            if (pk == null) return dt;
            // Only subkey names are listed; unlike the other List methods, there is no DLL column.
            foreach (var n in pk.GetSubKeyNames()) dt.Rows.Add(n);
            return dt;
        }

        public static void CleanNonDefaultProviders(Logger log, bool dryRun) {
            // Only these two providers are kept, compared case-insensitively; every other provider
            // subkey is deleted with its tree.
            var allow = new[] { "LanMan Print Services", "Internet Print Provider" };
            const string path = @"SYSTEM\CurrentControlSet\Control\Print\Providers";
            try {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var pk = hklm.OpenSubKey(path, writable: !dryRun);
                if (pk == null) return;
                foreach (var n in pk.GetSubKeyNames())
                {
                    if (Array.Exists(allow, k => string.Equals(k, n, StringComparison.OrdinalIgnoreCase))) continue;
                    if (dryRun) { log.Info("Dry-Run: Provider löschen " + n); continue; }
                    try { pk.DeleteSubKeyTree(n, throwOnMissingSubKey: false); log.Info("Provider entfernt: " + n); }
                    catch (Exception ex) { log.Warn("Provider nicht entfernt (" + n + "): " + ex.Message); }
                }
            } catch (Exception ex) { log.Warn("CleanNonDefaultProviders: " + ex.Message); }
        }
        /// <summary>
        /// Empties the version-3 driver folders for x64 and W32X86 (32-bit) without any dry-run check; files
        /// that are in use are logged and skipped.
        /// </summary>
        public static void TryCleanDriverFolderResiduals(Logger log)
        {
            var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // With Windows at C:\Windows this resolves to C:\Windows\System32\spool\drivers, and
            // the loop then visits x64\3 and W32X86\3 below it.
            var drivers = System.IO.Path.Combine(winDir, "System32", "spool", "drivers");
            foreach (var sub in new[] { "x64", "W32X86" })
            {
                var p = System.IO.Path.Combine(drivers, sub, "3");
                if (!System.IO.Directory.Exists(p)) continue;
                try
                {
                    // Top-level files are deleted first, then each subdirectory recursively. A
                    // failure on one item is logged and the rest continue.
                    foreach (var f in System.IO.Directory.GetFiles(p))
                    {
                        try { System.IO.File.Delete(f); } catch (Exception ex) { log.Warn($"Treiberrest nicht gelöscht: {f} ({ex.Message})"); }
                    }
                    foreach (var d in System.IO.Directory.GetDirectories(p))
                    {
                        try { System.IO.Directory.Delete(d, true); } catch (Exception ex) { log.Warn($"Treiberverzeichnis nicht gelöscht: {d} ({ex.Message})"); }
                    }
                    // This is logged once the loops finish, even when some items were skipped, so
                    // leftovers show only in the warnings.
                    log.Info("Treiberreste bereinigt: " + p);
                }
                catch (Exception ex) { log.Warn("Bereinigung " + p + " fehlgeschlagen: " + ex.Message); }
            }
        }
    }
}
