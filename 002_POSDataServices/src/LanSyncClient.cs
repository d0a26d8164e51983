/*
 * Pulls catalog, sales history, purchase history and a live dashboard from the server PC over HTTP
 * on the LAN, for use on a counter PC. Each pull first checks that the app is in counter mode and
 * has a server IP. It then walks the ports from LanPorts, skipping any port ServerReachability
 * cannot connect to. The first usable JSON body is handed to a LanSyncService built on the
 * caller's DbContext factory. Every network call blocks the calling thread until the async HTTP
 * work finishes.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace POS.Data.Services;

/// <summary>Counter PC — receives catalog, sales and purchase history from server LAN API.</summary>
public static class LanSyncClient
{
    /// <summary>Default LAN API port.</summary>
    public const int DefaultLanPort = 5050;

    /// <summary>
    /// One client is created once per process and reused by every catalog and dashboard request.
    /// </summary>
    private static readonly HttpClient SharedHttp = CreateHttp();

    private static HttpClient CreateHttp()
    {
        // Proxy use is turned off so requests to the LAN address go straight to the server, and
        // each request gives up after 45 seconds.
        return new HttpClient(new HttpClientHandler { UseProxy = false, Proxy = null })
        {
            Timeout = TimeSpan.FromSeconds(45)
        };
    }

    /// <summary>
    /// Outside counter mode this returns Fail, while the history pulls return Ok. For each
    /// reachable port it tries LanRawHttp first; if that fails or returns a blank body, it retries
    /// the same port with the shared HttpClient before moving to the next port.
    /// </summary>
    public static ServiceResult PullCatalog(AppConfiguration config, IDbContextFactory<PosDbContext> factory)
    {
        if (config.SystemMode != SystemMode.CounterClient)
        {
            return ServiceResult.Fail("LAN catalog pull is for Counter mode only.");
        }

        var serverIp = config.ServerIp?.Trim();
        if (string.IsNullOrWhiteSpace(serverIp))
        {
            return ServiceResult.Fail("Server IP missing.");
        }

        string? lastErr = null;
        foreach (var port in LanPorts(config))
        {
            if (!ServerReachability.CanConnect(serverIp, port))
            {
                continue;
            }

            var raw = LanRawHttp.Get(serverIp, port, "/api/lan/sync/catalog");
            if (raw.Ok && !string.IsNullOrWhiteSpace(raw.Body))
            {
                return new LanSyncService(factory).ApplyCatalogFromJson(raw.Body, config);
            }

            lastErr = raw.Error ?? "Catalog download failed.";

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    $"http://{serverIp}:{port}/api/lan/sync/catalog");
                // Turns off the Expect: 100-continue header so the request is sent in one go.
                req.Headers.ExpectContinue = false;
                // Blocks on the async send, so the calling thread can wait up to the 45-second
                // timeout for each port.
                var res = SharedHttp.SendAsync(req).GetAwaiter().GetResult();
                var text = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!res.IsSuccessStatusCode)
                {
                    lastErr = $"HTTP {(int)res.StatusCode} from {serverIp}:{port}";
                    // A non-success status records the port and status code and moves on to the
                    // next port.
                    continue;
                }

                return new LanSyncService(factory).ApplyCatalogFromJson(text, config);
            }
            catch (Exception ex)
            {
                // Catches both network errors and any exception thrown while the JSON is applied,
                // then tries the next port.
                lastErr = ex.GetBaseException().Message;
            }
        }

        // lastErr is still null only when no port accepted a connection, so the generic hint
        // appears only in that case.
        return ServiceResult.Fail(lastErr ?? $"Cannot pull catalog from {serverIp}. Update server + counter to latest build and keep server POS running.");
    }

    /// <summary>Live dashboard from server (Counter mode only).</summary>
    public static DashboardSnapshot? FetchServerDashboard(AppConfiguration config)
    {
        if (config.SystemMode != SystemMode.CounterClient)
        {
            return null;
        }

        var serverIp = config.ServerIp?.Trim();
        if (string.IsNullOrWhiteSpace(serverIp))
        {
            return null;
        }

        foreach (var port in LanPorts(config))
        {
            if (!ServerReachability.CanConnect(serverIp, port))
            {
                continue;
            }

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    $"http://{serverIp}:{port}/api/lan/sync/dashboard");
                req.Headers.ExpectContinue = false;
                var res = SharedHttp.SendAsync(req).GetAwaiter().GetResult();
                var text = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!res.IsSuccessStatusCode)
                {
                    continue;
                }

                // Returns whatever the parser gives for the first successful response; a failure
                // on one port only moves the loop on.
                return LanSyncService.ParseDashboardJson(text);
            }
            catch
            {
                // try next port
            }
        }

        return null;
    }

    /// <summary>Prefer server numbers; keep local item count when present and local license days.</summary>
    public static DashboardSnapshot CounterDashboardWithServer(DashboardSnapshot local, DashboardSnapshot remote)
    {
        // Server figures win except two fields. For example, local ActiveItems 0 and remote 120
        // gives 120, but local 85 keeps 85. LicenseDaysLeft always comes from the local snapshot.
        return new DashboardSnapshot
        {
            TodaySales = remote.TodaySales,
            TodayInvoices = remote.TodayInvoices,
            MonthSales = remote.MonthSales,
            MonthProfit = remote.MonthProfit,
            MonthProfitAfterExpense = remote.MonthProfitAfterExpense,
            ActiveItems = local.ActiveItems > 0 ? local.ActiveItems : remote.ActiveItems,
            LowStockCount = remote.LowStockCount,
            ExpiringCount = remote.ExpiringCount,
            LicenseDaysLeft = local.LicenseDaysLeft,
            Receivable = remote.Receivable,
            Payable = remote.Payable,
            CashInHand = remote.CashInHand,
            CashOpening = remote.CashOpening,
            CashTodayNet = remote.CashTodayNet,
            TodayExpenses = remote.TodayExpenses
        };
    }

    public static ServiceResult PullSalesHistory(AppConfiguration config, IDbContextFactory<PosDbContext> factory)
    {
        if (config.SystemMode != SystemMode.CounterClient)
        {
            // Outside counter mode there is nothing to pull, so this reports success.
            return ServiceResult.Ok();
        }

        var serverIp = config.ServerIp?.Trim();
        if (string.IsNullOrWhiteSpace(serverIp))
        {
            return ServiceResult.Fail("Server IP missing.");
        }

        foreach (var port in LanPorts(config))
        {
            if (!ServerReachability.CanConnect(serverIp, port))
            {
                continue;
            }

            var raw = LanRawHttp.Get(serverIp, port, "/api/lan/sync/sales");
            // An unreachable port, a failed request or a blank body skips to the next port without
            // recording why, unlike the catalog pull.
            if (!raw.Ok || string.IsNullOrWhiteSpace(raw.Body))
            {
                continue;
            }

            return new LanSyncService(factory).ApplySalesHistoryFromJson(raw.Body);
        }

        return ServiceResult.Fail("Could not download sales history from server.");
    }

    public static ServiceResult PullPurchaseHistory(AppConfiguration config, IDbContextFactory<PosDbContext> factory)
    {
        if (config.SystemMode != SystemMode.CounterClient)
        {
            return ServiceResult.Ok();
        }

        var serverIp = config.ServerIp?.Trim();
        if (string.IsNullOrWhiteSpace(serverIp))
        {
            return ServiceResult.Fail("Server IP missing.");
        }

        foreach (var port in LanPorts(config))
        {
            if (!ServerReachability.CanConnect(serverIp, port))
            {
                continue;
            }

            // Follows the same port walk as the sales pull, against the purchases endpoint.
            var raw = LanRawHttp.Get(serverIp, port, "/api/lan/sync/purchases");
            if (!raw.Ok || string.IsNullOrWhiteSpace(raw.Body))
            {
                continue;
            }

            return new LanSyncService(factory).ApplyPurchaseHistoryFromJson(raw.Body);
        }

        return ServiceResult.Fail("Could not download purchase history from server.");
    }

    /// <summary>
    /// Yields ports lazily in a fixed order: 5050, then ApiPort if it is in 1–65535 and not 5050,
    /// then 5000. For example, ApiPort 8080 gives 5050, 8080, 5000, and ApiPort 0 gives 5050, 5000.
    /// Callers that return early stop the sequence.
    /// </summary>
    private static IEnumerable<int> LanPorts(AppConfiguration config)
    {
        yield return DefaultLanPort;
        var configured = config.ApiPort;
        if (configured is >= 1 and <= 65535 && configured != DefaultLanPort)
        {
            yield return configured;
        }

        yield return 5000;
    }
}
