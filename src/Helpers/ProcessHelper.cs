/*
 * Runs external programs hidden, with both output streams redirected and decoded as UTF-8. Unless
 * this is turned off, programs other than PowerShell are launched through cmd.exe after chcp
 * 65001, so their console output is UTF-8 as well. RunAsync logs stdout lines as info and stderr
 * lines as warnings. RunAndCaptureAsync returns stdout and logs only stderr. Both log the exit
 * code and turn any exception into a warning, and a dry run logs the command line and starts
 * nothing.
 */
using System.Diagnostics;
using System.Text;

namespace DruckerResetAssistent.Helpers
{
    public static class ProcessHelper
    {
        static ProcessHelper()
        {
            // Registriert den Codepage-Provider (für GetEncoding(850/1252))
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
        public static async Task RunAsync(string fileName, string arguments, Logger log,
                                          bool dryRun, bool forceUtf8Console = true)
        {
            if (dryRun) { log.Info("[DryRun] " + fileName + " " + arguments); return; }

            using var p = new Process();
            ConfigureStartInfo(p.StartInfo, fileName, arguments, forceUtf8Console);

            try
            {
                p.Start();
                // Both streams are read at once, so a child that writes a lot to stderr cannot
                // block while stdout waits.
                var stdOutRead = p.StandardOutput.ReadToEndAsync();
                var stdErr = await p.StandardError.ReadToEndAsync();
                var stdOut = await stdOutRead;
                // Both streams have reached end of file at this point; waiting for exit makes
                // ExitCode readable.
                p.WaitForExit();

                if (!string.IsNullOrWhiteSpace(stdOut)) foreach (var l in SplitLines(stdOut)) log.Info(l);
                if (!string.IsNullOrWhiteSpace(stdErr)) foreach (var l in SplitLines(stdErr)) log.Warn(l);
                // The exit code is logged, not returned or thrown.
                log.Info($"ExitCode: {p.ExitCode}");
            }
            catch (Exception ex)
            {
                // Failures such as a process that cannot start end here as a warning, so the
                // caller never sees an exception.
                log.Warn("Prozessfehler: " + ex.Message);
            }
        }

        public static async Task<string> RunAndCaptureAsync(string fileName, string arguments, Logger log,
                                                            bool dryRun = false, bool forceUtf8Console = true)
        {
            if (dryRun) { log.Info("[DryRun] " + fileName + " " + arguments); return string.Empty; }

            using var p = new Process();
            ConfigureStartInfo(p.StartInfo, fileName, arguments, forceUtf8Console);

            try
            {
                p.Start();
                var stdOutRead = p.StandardOutput.ReadToEndAsync();
                var stdErr = await p.StandardError.ReadToEndAsync();
                var stdOut = await stdOutRead;
                p.WaitForExit();

                if (!string.IsNullOrWhiteSpace(stdErr))
                    foreach (var l in SplitLines(stdErr)) log.Warn(l);
                log.Info($"ExitCode: {p.ExitCode}");
                return stdOut ?? string.Empty;
            }
            catch (Exception ex)
            {
                log.Warn("Prozessfehler: " + ex.Message);
                // An empty string comes back on failure, the same as for a dry run or a program
                // with no output.
                return string.Empty;
            }
        }

        private static void ConfigureStartInfo(ProcessStartInfo psi, string fileName, string arguments, bool forceUtf8Console)
        {
            var baseName = Path.GetFileName(fileName).ToLowerInvariant();
            // Only the file name is compared, case-insensitively, so a full path to powershell.exe
            // or pwsh.exe is recognised too.
            bool isPowerShell = (baseName == "powershell.exe" || baseName == "pwsh.exe");

            if (forceUtf8Console && !isPowerShell)
            {
                // Example: C:\Tools Dir\tool.exe with -a becomes cmd.exe /c chcp 65001>nul &
                // "C:\Tools Dir\tool.exe" -a. Quotes are added only when the path contains a
                // space.
                var exeQuoted = fileName.Contains(' ') ? "\"" + fileName + "\"" : fileName;
                psi.FileName = "cmd.exe";
                psi.Arguments = ("/c chcp 65001>nul & " + exeQuoted + " " + arguments).TrimEnd();
            }
            else
            {
                psi.FileName = fileName;
                psi.Arguments = arguments ?? string.Empty;
            }

            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // UTF-8 decoding matches the 65001 code page that the cmd wrapper sets.
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
        }

        /// <summary>
        /// CRLF is normalised first and empty entries are dropped, so blank lines never reach the
        /// log.
        /// </summary>
        private static string[] SplitLines(string s) =>
            s.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }
}
