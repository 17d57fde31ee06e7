/*
 * Runs PowerShell command text in a hidden powershell.exe and turns its output into log lines, a
 * string or tables. Every script gets a prefix that silences progress output and switches the
 * console encoding to UTF-8, which matches the UTF-8 decoding set on both redirected streams. The
 * script then goes through -Command with its double quotes escaped. RunAsync streams each line to
 * the log as it arrives, while RunAndCaptureAsync collects stdout for the caller and logs stderr
 * afterwards. The JSON helpers convert captured JSON text into a DataTable or a string array, and
 * in dry-run mode neither runner starts a process.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Data;

namespace DruckerResetAssistent.Helpers
{
    public static class PowerShellHelper
    {
        private static string PSExe() => "powershell.exe";

        private static string WrapScriptForUtf8(string scriptBody)
        {
            // Each setting ends with a semicolon, so the header joins the script as separate
            // statements.
            const string header = "$ProgressPreference='SilentlyContinue';" +
                                  "$InformationPreference='Continue';" +
                                  "$OutputEncoding=[Console]::OutputEncoding=[System.Text.UTF8Encoding]::new();";
            return header + scriptBody;
        }

        /// <summary>
        /// Example: Write-Output "a" ends as -Command "...;Write-Output \"a\"", so the inner quotes
        /// survive the outer quoting of the argument string.
        /// </summary>
        private static string BuildPsArgs(string script)
        {
            // nur doppelte Anführungszeichen escapen
            var cmd = WrapScriptForUtf8(script).Replace("\"", "\\\"");
            // -OutputFormat Text = nur Text auf stdout (kein CLIXML)
            return "-NoProfile -ExecutionPolicy Bypass -OutputFormat Text -Command \"" + cmd + "\"";
        }

        private static bool IsCliXmlNoise(string line)
        {
            // A blank line is not counted as noise here; each caller decides on blank lines
            // itself.
            if (string.IsNullOrWhiteSpace(line)) return false;
            var s = line.TrimStart();
            // Leading whitespace is ignored and the markers compare case-insensitively, so
            // serialized CLIXML or XML lines are dropped from both streams.
            return s.StartsWith("#< CLIXML", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("<Objs", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase);
        }

        public static async Task RunAsync(string script, Logger log, bool dryRun)
        {
            if (dryRun)
            {
                // Newlines are flattened so the whole command shows on one log line.
                log.Info("Dry-Run: PowerShell " + OneLine(BuildPsArgs(script)));
                return;
            }

            var psi = new ProcessStartInfo(PSExe(), BuildPsArgs(script))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                StandardErrorEncoding = Encoding.UTF8,
                StandardOutputEncoding = Encoding.UTF8
            };

            using var p = new Process { StartInfo = psi };

            // direkt loggen (kein Puffern)
p.OutputDataReceived += (s, e) =>
            {
                // Empty lines are skipped, so blank output never reaches the log. Stdout lines go
                // through Line with no prefix.
                if (string.IsNullOrEmpty(e.Data)) return;
                if (IsCliXmlNoise(e.Data)) return;
                log.Line(e.Data);
            };

            p.ErrorDataReceived += (s, e) =>
            {
                if (string.IsNullOrEmpty(e.Data)) return;
                if (IsCliXmlNoise(e.Data)) return;
                // Stderr lines are logged one by one with the warning prefix as they arrive,
                // interleaved with stdout.
                log.Warn(e.Data);
            };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            await p.WaitForExitAsync();
            // A non-zero exit code is only logged, never thrown, so callers learn of a failure
            // from the log alone.
            log.Info($"PowerShell ExitCode: {p.ExitCode}");
        }
        public static async Task<string> RunAndCaptureAsync(string script, Logger log, bool dryRun)
        {
            if (dryRun)
            {
                log.Info("Dry-Run: PowerShell " + OneLine(BuildPsArgs(script)));
                return string.Empty;
            }

            var psi = new ProcessStartInfo(PSExe(), BuildPsArgs(script))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                StandardErrorEncoding = Encoding.UTF8,
                StandardOutputEncoding = Encoding.UTF8
            };
            var sbOut = new StringBuilder();
            var sbErr = new StringBuilder();
            using var p = new Process { StartInfo = psi };
p.OutputDataReceived += (s, e) =>
            {
                // Unlike RunAsync, this drops only null, the end-of-stream signal, so empty lines
                // stay in the captured text.
                if (e.Data == null) return;
                if (IsCliXmlNoise(e.Data)) return;
                sbOut.AppendLine(e.Data);
            };

            p.ErrorDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                if (IsCliXmlNoise(e.Data)) return;
                sbErr.AppendLine(e.Data);
            };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            await p.WaitForExitAsync();

            // All stderr text becomes one multi-line warning after exit. The caller still receives
            // stdout when errors occurred.
            if (sbErr.Length > 0) log.Warn(sbErr.ToString().TrimEnd());
            return sbOut.ToString();
        }
        public static DataTable? JsonToDataTable(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A single object gives a one-row table whose columns are its property names.
                if (root.ValueKind == JsonValueKind.Object)
                {
                    var t = new DataTable();
                    foreach (var p in doc.RootElement.EnumerateObject()) if (!t.Columns.Contains(p.Name)) t.Columns.Add(p.Name);
                    var r = t.NewRow();
                    // JsonElement.ToString gives string values without quotes. Other values,
                    // nested objects included, come out as raw JSON text.
                    foreach (var p in doc.RootElement.EnumerateObject()) r[p.Name] = p.Value.ToString();
                    t.Rows.Add(r);
                    return t;
                }
                if (root.ValueKind == JsonValueKind.Array)
                {
                    var t = new DataTable();
                    // Columns come from the first element only: an object supplies its property
                    // names, and anything else supplies a single Value column. An empty array
                    // returns a table with no columns and no rows.
                    bool columnsAdded=false;
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        if (!columnsAdded) {
                            if (el.ValueKind == JsonValueKind.Object)
                            {
                                foreach (var p in el.EnumerateObject()) if(!t.Columns.Contains(p.Name)) t.Columns.Add(p.Name);
                            }
                            else t.Columns.Add("Value");
                            columnsAdded = true;
                        }
                        var row = t.NewRow();
                        // A property name missing from those columns makes the indexer throw, and
                        // the catch then returns null for the whole input. A non-object element
                        // fills the first column.
                        if (el.ValueKind == JsonValueKind.Object) foreach (var p in el.EnumerateObject()) row[p.Name] = p.Value.ToString();
                        else row[0] = el.ToString();
                        t.Rows.Add(row);
                    }
                    return t;
                }
                // Numbers, strings and other root kinds give null, as does text that fails to
                // parse.
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the text of each array element; a single string that is not in an array, as
        /// ConvertTo-Json writes one value, gives that string alone. Other values or invalid JSON
        /// give an empty array.
        /// </summary>
        public static string[] ParseStringArrayFromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Array)
                {
                    var list = new List<string>();
                    foreach (var el in doc.RootElement.EnumerateArray())
                        list.Add(el.ToString());
                    return list.ToArray();
                }
                if (root.ValueKind == JsonValueKind.String) return new[] { root.GetString()! };
            }
            catch { }
            return Array.Empty<string>();
        }

        private static string OneLine(string s) => (s ?? string.Empty).Replace(Environment.NewLine, " ").Trim();
    }
}
