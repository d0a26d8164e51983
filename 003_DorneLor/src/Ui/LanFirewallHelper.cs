using System.Diagnostics;

namespace DorneLor.Ui;

/// <summary>Opens the LAN server's TCP port on the Private firewall profile with netsh.</summary>
public static class LanFirewallHelper
{
    public static (bool Success, string Message) AllowPrivateLanPort(int port)
    {
        var rule = $"DorneLor LAN {port}";
        var args = $"advfirewall firewall delete rule name=\"{rule}\" & netsh advfirewall firewall add rule name=\"{rule}\" " +
                   $"dir=in action=allow protocol=TCP localport={port} profile=private";
        try
        {
            // Adding a firewall rule needs admin rights, so netsh runs elevated (UAC prompt).
            using var proc = Process.Start(new ProcessStartInfo("cmd.exe", "/c netsh " + args)
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
            });
            proc!.WaitForExit(60000);
            return proc.ExitCode == 0
                ? (true, $"Port {port} allowed on Private network.")
                : (false, $"Could not add firewall rule for port {port}.");
        }
        catch (Exception ex)
        {
            return (false, $"Could not add firewall rule for port {port}: {ex.Message}");
        }
    }
}
