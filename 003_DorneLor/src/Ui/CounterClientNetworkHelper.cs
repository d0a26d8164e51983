/*
 * Changes Windows networking so this program can reach a LAN server: it opens the network
 * settings, adds private-profile firewall allow rules for the running executable through netsh,
 * and switches connected network profiles to Private through PowerShell. Both tools are run by
 * helpers that capture output when not elevated; callers retry with a "runas" UAC prompt, which
 * cannot capture output, so elevated attempts report only an exit code. Every public method
 * returns a success flag and a user-facing message instead of throwing. LAN reachability checks
 * are handed to LanStatusHelper.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DorneLor.Ui;

public static class CounterClientNetworkHelper
{
    /// <summary>
    /// Tries the Settings app's network status page first and falls back to the Network Connections
    /// control-panel applet; if both launches throw, nothing is reported to the caller.
    /// </summary>
    public static void OpenNetworkSettings()
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = "ms-settings:network-status", UseShellExecute = true });
        }
        catch
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = "ncpa.cpl", UseShellExecute = true });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Success needs only one of the two rules, e.g. the inbound rule added but the outbound rule
    /// failed still returns true.
    /// </summary>
    public static (bool Success, string Message) AllowDorneLorOnPrivateNetwork()
    {
        // The running executable's own path becomes the rule's program, so the rules match this
        // process; a null or nonexistent path fails before any netsh call is made.
        string? exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
        {
            return (false, "Cannot find DorneLor.exe path. Run from installed shortcut.");
        }

        bool inOk = AddProgramRule("DorneLor LAN client (in)", "in", exePath);
        bool outOk = AddProgramRule("DorneLor LAN client (out)", "out", exePath);
        if (inOk || outOk)
        {
            return (true, "DorneLor allowed on Private network (firewall). Also set Wi‑Fi/Ethernet to Private (not Public) in Windows network settings.");
        }

        return (false, "Could not add firewall rule. Click again and approve Admin, or allow DorneLor manually in Windows Firewall.");
    }

    public static (bool Success, string Message) TrySetNetworkPrivate()
    {
        // -ErrorAction SilentlyContinue lets the script exit with 0 even when a profile change is
        // refused, which is why the success message is hedged.
        const string script = "Get-NetConnectionProfile | Where-Object { $_.IPv4Connectivity -ne 'Disconnected' } | Set-NetConnectionProfile -NetworkCategory Private -ErrorAction SilentlyContinue";
        var user = RunPowerShell(script, elevate: false);
        if (user.ExitCode == 0)
        {
            return (true, "Active network set to Private (if Windows allowed it).");
        }

        var admin = RunPowerShell(script, elevate: true);
        if (admin.ExitCode == 0)
        {
            return (true, "Active network set to Private (admin approved).");
        }

        // An elevated run returns empty output unless launching it threw (for example a declined
        // UAC prompt), so this shows that exception message when present and otherwise the
        // non-elevated run's output.
        return (false, string.IsNullOrWhiteSpace(admin.Output) ? user.Output : admin.Output);
    }

    public static string TestServerLan(string serverIp)
    {
        return LanStatusHelper.CounterServerPingSummary(serverIp);
    }

    private static bool AddProgramRule(string ruleName, string direction, string exePath)
    {
        // Removes any earlier rule with the same name first, so repeated clicks replace the rule
        // instead of stacking duplicates; the delete's result is ignored.
        TryDeleteRule(ruleName);
        string args = $"advfirewall firewall add rule name=\"{ruleName}\" dir={direction} action=allow " +
                      $"program=\"{exePath}\" profile=private enable=yes";
        var r = RunNetsh(args, elevate: false);
        if (r.ExitCode == 0)
        {
            return true;
        }

        // Retry with elevation only on access denied or a request for elevation. Other netsh
        // errors return false without a UAC prompt.
        if (r.Output.Contains("access is denied", StringComparison.OrdinalIgnoreCase)
            || r.Output.Contains("requires elevation", StringComparison.OrdinalIgnoreCase))
        {
            var admin = RunNetsh(args, elevate: true);
            return admin.ExitCode == 0;
        }

        return false;
    }

    private static void TryDeleteRule(string ruleName)
    {
        RunNetsh($"advfirewall firewall delete rule name=\"{ruleName}\"", elevate: false);
    }

    /// <summary>
    /// Returns -1 with the exception message when the process cannot be started, so callers only
    /// ever inspect the tuple.
    /// </summary>
    private static (int ExitCode, string Output) RunNetsh(string arguments, bool elevate)
    {
        try
        {
            using var proc = new Process();
            proc.StartInfo = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = elevate
            };
            // Output can be redirected only when UseShellExecute is false; the elevated path needs
            // the shell so the "runas" verb raises a UAC prompt, which leaves its output
            // uncaptured.
            if (!elevate)
            {
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
            }
            else
            {
                proc.StartInfo.Verb = "runas";
            }

            proc.Start();
            string output = elevate ? "" : (proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd());
            // Waits at most 60 seconds for the tool to finish.
            proc.WaitForExit(60000);
            return (proc.ExitCode, output.Trim());
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }

    /// <summary>
    /// Same launch pattern as RunNetsh; the script is wrapped in double quotes on the command line,
    /// so it can only use single quotes inside.
    /// </summary>
    private static (int ExitCode, string Output) RunPowerShell(string script, bool elevate)
    {
        try
        {
            using var proc = new Process();
            proc.StartInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{script}\"",
                CreateNoWindow = true,
                UseShellExecute = elevate
            };
            if (!elevate)
            {
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
            }
            else
            {
                proc.StartInfo.Verb = "runas";
            }

            proc.Start();
            string output = elevate ? "" : (proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd());
            proc.WaitForExit(60000);
            return (proc.ExitCode, output.Trim());
        }
        catch (Exception ex)
        {
            return (-1, ex.Message);
        }
    }
}
