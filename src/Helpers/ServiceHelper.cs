/*
 * Starts or stops a Windows service by name. Status is read by running PowerShell's Get-Service;
 * start and stop are sent through sc.exe via ProcessHelper.RunAsync. StartAsync and StopAsync
 * return early if the service is already in the target state, and in dry-run mode they only log.
 * Otherwise they poll the status until it is reached or 15 seconds pass. Status strings are
 * compared case-insensitively, and any failure to read yields "Unknown", which matches neither
 * target.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace DruckerResetAssistent.Helpers;

public static class ServiceHelper
{
    /// <summary>Gibt Status des Diensts über PowerShell Get-Service zurück (präziser als sc.exe query).</summary>
    public static string GetServiceStatus(string serviceName)
    {
        try
        {
            // The service name sits inside single quotes in the PowerShell command, so EscapePsArg
            // must keep it a literal string.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -Command \"(Get-Service -Name '{EscapePsArg(serviceName)}').Status\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };

            using var p = Process.Start(psi);
            // Process.Start can return null, which is reported as "Unknown" rather than thrown.
            if (p is null) return "Unknown";

            // Standard output is read to the end before waiting, so a full output pipe cannot
            // block the child process.
            var output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit(5000);

            return string.IsNullOrWhiteSpace(output) ? "Unknown" : output;
        }
        catch
        {
            return "Unknown";
        }
    }

    public static async Task StartAsync(string serviceName, Logger log, bool dryRun)
    {
        // Idempotenz: Falls bereits laufend, nichts tun.
        if (GetServiceStatus(serviceName).Equals("Running", StringComparison.OrdinalIgnoreCase))
        {
            log.Info($"Service {serviceName} ist bereits gestartet.");
            return;
        }

        if (dryRun)
        {
            log.Info($"[DryRun] Service {serviceName} wird gestartet...");
            return;
        }

        log.Info($"Service {serviceName} wird gestartet...");
        // sc.exe start can return before the service is actually running, so the result is
        // confirmed by polling.
        await ProcessHelper.RunAsync("sc.exe", $"start \"{EscapeCmdArg(serviceName)}\"", log, false, true);
        if (await WaitForStatusAsync(serviceName, "Running", 15, log))
            log.Info("Service gestartet.");
    }

    public static async Task StopAsync(string serviceName, Logger log, bool dryRun)
    {
        if (GetServiceStatus(serviceName).Equals("Stopped", StringComparison.OrdinalIgnoreCase))
        {
            log.Info($"Service {serviceName} ist bereits gestoppt.");
            return;
        }

        if (dryRun)
        {
            log.Info($"[DryRun] Service {serviceName} wird gestoppt...");
            return;
        }

        log.Info($"Service {serviceName} wird gestoppt...");
        await ProcessHelper.RunAsync("sc.exe", $"stop \"{EscapeCmdArg(serviceName)}\"", log, false, true);
        if (await WaitForStatusAsync(serviceName, "Stopped", 15, log))
            log.Info("Service gestoppt.");
    }

    private static async Task<bool> WaitForStatusAsync(string serviceName, string desiredStatus, int secondsTimeout, Logger log)
    {
        var deadline = DateTime.UtcNow.AddSeconds(secondsTimeout);
        // GetServiceStatus never returns an empty string, so the first non-matching status is
        // always logged, and after that only changes are logged.
        string last = "";

        while (DateTime.UtcNow < deadline)
        {
            var status = GetServiceStatus(serviceName);
            if (status.Equals(desiredStatus, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.Equals(status, last, StringComparison.OrdinalIgnoreCase))
            {
                log.Info($"Aktueller Status: {status} (warte auf {desiredStatus})");
                last = status;
            }
            // Each poll also launches PowerShell, so 15 seconds give at most 30 checks and usually
            // fewer.
            await Task.Delay(500);
        }

        // A timeout logs a warning and returns false, so callers log no success for it.
        log.Warn($"Timeout: Dienst „{serviceName}“ hat den Status „{desiredStatus}“ nicht innerhalb von {secondsTimeout}s erreicht.");
        return false;
    }

    /// <summary>
    /// $0$0 doubles each matched quote, e.g. O'Brien becomes O''Brien. Typographic single quotes
    /// are doubled too, and double quotes are backslash-escaped for the surrounding command-line
    /// quoting.
    /// </summary>
    private static string EscapePsArg(string s) =>
        Regex.Replace(s, "['\u2018\u2019\u201A\u201B]", "$0$0").Replace("\"", "\\\"");

    /// <summary>
    /// For a null name this returns null, which the interpolation turns into empty quotes.
    /// </summary>
    private static string? EscapeCmdArg(string s) => s?.Replace("\"", "\\\"");
}
