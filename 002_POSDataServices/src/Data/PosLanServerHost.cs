using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Data.Services;

namespace POS.Data;

/// <summary>
/// The shop server's LAN API for counter PCs: ping, the /api/lan/sync routes of LanSyncService, and
/// the counter licence info/activation, which answer only while this server's licence is active.
/// </summary>
public sealed class PosLanServerHost : IDisposable
{
    public const int DefaultPort = 5050;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IDbContextFactory<PosDbContext> _factory;
    private readonly List<HttpListener> _listeners = new();

    public PosLanServerHost(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    public static string? LastStartError { get; private set; }

    public bool IsListening => _listeners.Any(x => x.IsListening);

    public IEnumerable<int> ActivePorts => _listeners.Where(x => x.IsListening).Select(x => new Uri(x.Prefixes.First().Replace("+", "localhost")).Port);

    /// <summary>Listens on the port and on the default port, on all addresses when allowed, else on this PC only.</summary>
    public void Start(int port)
    {
        foreach (var p in new[] { port, DefaultPort }.Distinct())
        {
            if (ActivePorts.Contains(p)) continue;
            var listener = TryListen($"http://+:{p}/") ?? TryListen($"http://127.0.0.1:{p}/");
            if (listener is null) continue;
            _listeners.Add(listener);
            _ = Task.Run(() => Serve(listener));
        }
    }

    private static HttpListener? TryListen(string prefix)
    {
        var listener = new HttpListener();
        try
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            return listener;
        }
        catch (Exception ex)
        {
            LastStartError = $"{prefix}: {ex.GetBaseException().Message}";
            listener.Close();
            return null;
        }
    }

    private async Task Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            string body;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                body = Route(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, reader.ReadToEnd(), out var status);
                ctx.Response.StatusCode = status;
            }
            catch (Exception ex)
            {
                body = JsonSerializer.Serialize(new { success = false, message = ex.GetBaseException().Message }, Json);
                ctx.Response.StatusCode = 500;
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    private string Route(string method, string path, string body, out int status)
    {
        status = 200;
        var p = path.TrimEnd('/').ToLowerInvariant();
        if (p == "/api/lan/ping")
            return JsonSerializer.Serialize(new { success = true, service = "DorneLor-LAN-v2", lanEngine = 3, lanLicense = new SetupService(_factory).IsLicenseActive() }, Json);
        if (p.StartsWith("/api/lan/sync"))
            return new LanSyncService(_factory).HandleHttp(method, path, body);
        if (p == "/api/license/counter/info")
            return CounterInfo();
        if (p == "/api/license/counter/activate" && method == "POST")
            return CounterActivate(body);
        status = 404;
        return JsonSerializer.Serialize(new { success = false, message = "Unknown LAN route." }, Json);
    }

    private string CounterInfo()
    {
        var setup = new SetupService(_factory);
        if (!setup.IsLicenseActive())
            return JsonSerializer.Serialize(new { success = false, message = "Server license is not active." }, Json);
        var cfg = setup.GetConfiguration();
        return JsonSerializer.Serialize(new { success = true, name = cfg.LicenseName, mobile = cfg.LicenseMobile, locationCode = cfg.LicenseLocationCode ?? "MAIN" }, Json);
    }

    /// <summary>Registers a counter PC under this server's active licence, same mobile and branch.</summary>
    private string CounterActivate(string body)
    {
        string Fail(string message) => JsonSerializer.Serialize(new { success = false, message }, Json);
        if (!new SetupService(_factory).IsLicenseActive()) return Fail("Server license is not active. Activate it on the server PC first.");
        using var doc = JsonDocument.Parse(body);
        string? Get(string name) => doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()?.Trim() : null;
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.AsNoTracking().First();
        if (!string.Equals(Get("mobile"), cfg.LicenseMobile?.Trim(), StringComparison.Ordinal)) return Fail("Mobile does not match the server license.");
        if (!string.Equals(Get("locationCode") ?? "MAIN", cfg.LicenseLocationCode ?? "MAIN", StringComparison.OrdinalIgnoreCase)) return Fail("Branch does not match the server license.");
        var mac = (Get("mac") ?? "").ToUpperInvariant();
        if (mac.Length < 8) return Fail("Counter MAC missing.");
        if (!db.LanCounterDevices.Any(x => x.Mac == mac)) db.LanCounterDevices.Add(new LanCounterDevice { Mac = mac });
        var name = Get("counterName");
        var counter = string.IsNullOrEmpty(name) ? null : db.Counters.FirstOrDefault(x => x.CounterName == name);
        if (counter is null && !string.IsNullOrEmpty(name)) db.Counters.Add(counter = new Counter { CounterName = name });
        db.SaveChanges();
        if (counter is not null && string.IsNullOrWhiteSpace(counter.InvoiceCode)) counter.InvoiceCode = $"C{counter.CounterId}";
        db.SaveChanges();
        return JsonSerializer.Serialize(new
        {
            success = true, key = cfg.LicenseKey, validUntil = cfg.LicenseValidUntil, invoiceCode = counter?.InvoiceCode,
            counterName = counter?.CounterName, counterId = counter?.CounterId, message = "Counter activated."
        }, Json);
    }

    public void Dispose()
    {
        foreach (var l in _listeners) l.Close();
        _listeners.Clear();
    }
}
