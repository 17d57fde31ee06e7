/*
 * Lists and removes printer driver packages through pnputil. The listing runs pnputil
 * /enum-drivers /class Printer and cuts the text into one block per Published Name entry. It maps
 * the labelled lines of each block onto a DriverPackage, and ToDataTable turns the list into a
 * grid of string columns. Deletion checks the name first, then hands the pnputil command to
 * ProcessHelper, which logs the output and the exit code.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Data;

namespace DruckerResetAssistent.Helpers
{
    public static class PnpUtilHelper
    {
        public sealed class DriverPackage
        {
            public string InfName { get; set; } = "";
            public string PublishedName { get; set; } = "";
            public string DriverPackageProvider { get; set; } = "";
            public string ClassName { get; set; } = "";
            public string DriverVersion { get; set; } = "";
            public override string ToString() => $"{InfName} ({DriverPackageProvider}) {DriverVersion}";
        }

        public static async Task<List<DriverPackage>> EnumPrinterDriverPackagesAsync(Logger log)
        {
            var all = await CaptureCmdAsync("pnputil", "/enum-drivers /class Printer", log);

            var result = new List<DriverPackage>();
            // The lookahead keeps the label at the start of each block. Text before the first
            // label forms its own block and is kept only if it carries one of the labels below.
            var blocks = Regex.Split(all, @"(?=Published Name\s*:)", RegexOptions.Multiline);
            foreach (var block in blocks)
            {
                var pkg = new DriverPackage();
                foreach (var line in block.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Splitting at the first colon keeps any later colons inside the value. Lines
                    // with no colon, or with a colon as their first character, are skipped.
                    var idx = line.IndexOf(':');
                    if (idx <= 0) continue;
                    var k = line[..idx].Trim();
                    var v = line[(idx + 1)..].Trim();
                    switch (k)
                    {
                        case "Published Name": pkg.PublishedName = v; break;
                        case "Original Name": pkg.InfName = v; break;
                        case "Driver Package Provider": pkg.DriverPackageProvider = v; break;
                        case "Class Name": pkg.ClassName = v; break;
                        case "Driver Version": pkg.DriverVersion = v; break;
                    }
                }

                // A block counts as a package only if it has an original or a published name.
                if (!string.IsNullOrEmpty(pkg.InfName) || !string.IsNullOrEmpty(pkg.PublishedName))
                    result.Add(pkg);
            }
            return result;
        }

        public static async Task DeleteDriverPackageAsync(string infName, bool force, Logger log)
        {
            // Only letters, digits, underscore, dot and hyphen pass. So oem12.inf is accepted,
            // while an empty name or one holding a space or & is refused with a warning and
            // nothing runs.
            if (string.IsNullOrEmpty(infName) || !Regex.IsMatch(infName, @"^[A-Za-z0-9_.\-]+$"))
            {
                log.Warn("Ungültiger Treibername: " + infName);
                return;
            }
            var args = force ? $"/c pnputil /delete-driver {infName} /uninstall /force /reboot" : $"/c pnputil /delete-driver {infName} /uninstall /reboot";
            // With forceUtf8Console left on, ProcessHelper wraps this again. For oem12.inf without
            // force, the spawned line is cmd.exe /c chcp 65001>nul & cmd.exe /c pnputil
            // /delete-driver oem12.inf /uninstall /reboot.
            await ProcessHelper.RunAsync("cmd.exe", args, log, dryRun: false);
        }

        public static DataTable ToDataTable(List<DriverPackage> packages)
        {
            var dt = new DataTable();
            dt.Columns.Add("INF");
            dt.Columns.Add("PublishedName");
            dt.Columns.Add("Provider");
            dt.Columns.Add("Class");
            dt.Columns.Add("Version");
            foreach (var p in packages)
            {
                var r = dt.NewRow();
                r["INF"] = p.InfName;
                r["PublishedName"] = p.PublishedName;
                r["Provider"] = p.DriverPackageProvider;
                r["Class"] = p.ClassName;
                r["Version"] = p.DriverVersion;
                dt.Rows.Add(r);
            }
            return dt;
        }

        private static async Task<string> CaptureCmdAsync(string exe, string args, Logger log)
        {
            using var p = new Process();
            p.StartInfo.FileName = exe;
            p.StartInfo.Arguments = args;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            var output = await p.StandardOutput.ReadToEndAsync();
            var err = await p.StandardError.ReadToEndAsync();
            // All stderr text becomes a single warning. The exit code is not checked, so the
            // result is whatever stdout held.
            if (!string.IsNullOrWhiteSpace(err)) log.Warn(err);
            await p.WaitForExitAsync();
            return output;
        }
    }
}
