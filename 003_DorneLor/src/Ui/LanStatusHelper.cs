using POS.Data;
using POS.Data.Services;

namespace DorneLor.Ui;

/// <summary>Status lines for the LAN panels: this PC as server, or a counter asking its server.</summary>
public static class LanStatusHelper
{
    public static string ServerLanSummary() =>
        string.IsNullOrWhiteSpace(Session.LanStartHint) ? "LAN not started yet." : Session.LanStartHint;

    /// <summary>Pings /api/lan/ping on the server; a blank address falls back to the saved server IP.</summary>
    public static string CounterServerPingSummary(string? serverIp)
    {
        var ip = string.IsNullOrWhiteSpace(serverIp) ? Session.Config.ServerIp?.Trim() : serverIp.Trim();
        if (string.IsNullOrWhiteSpace(ip)) return "Enter the server IP first.";
        var port = Session.Config.ApiPort is >= 1 and <= 65535 ? Session.Config.ApiPort : PosLanServerHost.DefaultPort;
        var r = LanRawHttp.Get(ip, port, "/api/lan/ping", 3000);
        if (!r.Ok) return $"Server {ip}:{port} not reachable: {r.Error}";
        return r.Body?.Contains("\"lanEngine\":3") == true
            ? $"Server {ip}:{port} OK (lanEngine 3)."
            : $"Server {ip}:{port} answered, but not with lanEngine 3. Update DorneLor on the server.";
    }
}
