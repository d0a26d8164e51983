/*
 * Gives counter PCs two ways to reach the shop server over the LAN: a quick TCP connect test, and
 * a hand-built HTTP/1.1 exchange on a raw socket that reads until the server closes the
 * connection. CounterLanSales builds a JSON copy of one saved sale with its lines and sends it
 * through LanRawHttp.PostJson to the server's sale sync path. Inside the raw exchange, every
 * failure becomes a LanRawResponse with Ok false and an error text instead of an exception, and
 * the counter sends the sale without reading that result.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Core.Licensing;

namespace POS.Data.Services;

public static class ServerReachability
{
    public static bool CanConnect(string host, int port, int timeoutMs = 1500)
    {
        try
        {
            using var tcp = new TcpClient();
            // Wait returns false once timeoutMs passes without a connection. The Connected check
            // covers an attempt that finished without connecting. A faulted connect throws out of
            // Wait and lands in the catch.
            return tcp.ConnectAsync(host, port).Wait(timeoutMs) && tcp.Connected;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Ok is true only for a 2xx status. Body holds everything after the header block, even when the
/// status is not 2xx.
/// </summary>
public readonly record struct LanRawResponse(bool Ok, string? Body, string? Error);

/// <summary>Plain HTTP/1.1 over a socket (Connection: close), for LAN servers that answer slowly to pooled clients.</summary>
public static class LanRawHttp
{
    public static LanRawResponse Get(string host, int port, string path, int timeoutMs = 15000)
        => Send(host, port, "GET", path, null, timeoutMs);

    public static LanRawResponse PostJson(string host, int port, string path, string json, int timeoutMs = 15000)
        => Send(host, port, "POST", path, json, timeoutMs);

    private static LanRawResponse Send(string host, int port, string method, string path, string? json, int timeoutMs)
    {
        try
        {
            // These timeouts bound each blocking write and read, so CopyTo below cannot wait
            // without limit on a server that stops sending.
            using var tcp = new TcpClient { ReceiveTimeout = timeoutMs, SendTimeout = timeoutMs };
            if (!tcp.ConnectAsync(host, port).Wait(timeoutMs))
                return new LanRawResponse(false, null, $"Timeout connecting to {host}:{port}");
            using var stream = tcp.GetStream();
            var body = json is null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(json);
            // Connection: close makes the server end the stream after its answer, and that is what
            // lets CopyTo read to end of stream as the whole response. Content-Length counts the
            // UTF-8 bytes, not the characters, so it matches JSON that contains non-ASCII text.
            var head = $"{method} {path} HTTP/1.1\r\nHost: {host}:{port}\r\nConnection: close\r\n"
                       + (json is null ? "" : "Content-Type: application/json; charset=utf-8\r\n")
                       + $"Content-Length: {body.Length}\r\n\r\n";
            stream.Write(Encoding.ASCII.GetBytes(head));
            stream.Write(body);
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var text = Encoding.UTF8.GetString(ms.ToArray());
            var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0) return new LanRawResponse(false, null, $"No HTTP answer from {host}:{port}");
            // The first line is split on spaces. For "HTTP/1.1 201 Created", status[1] is "201",
            // which starts with '2' and counts as success.
            var status = text[..text.IndexOf('\r')].Split(' ');
            var ok = status.Length > 1 && status[1].StartsWith('2');
            var content = text[(split + 4)..];
            return new LanRawResponse(ok, content, ok ? null : $"HTTP {(status.Length > 1 ? status[1] : "?")} from {host}:{port}");
        }
        catch (Exception ex)
        {
            return new LanRawResponse(false, null, ex.GetBaseException().Message);
        }
    }
}

/// <summary>A counter PC sends each completed sale to the shop server.</summary>
public static class CounterLanSales
{
    /// <summary>Runs after the local commit; a server that is down leaves the local sale as it is.</summary>
    public static void PushAfterLocalSave(IDbContextFactory<PosDbContext> factory, int saleId)
    {
        using var db = factory.CreateDbContext();
        var cfg = db.Configurations.AsNoTracking().First();
        var sale = db.Sales.AsNoTracking().Include(x => x.Details).FirstOrDefault(x => x.SaleId == saleId);
        var host = cfg.ServerIp?.Trim();
        // If the sale is not found or no server IP is configured, there is nothing to send and the
        // method returns quietly.
        if (sale is null || string.IsNullOrEmpty(host)) return;

        // pushUid is new for each push and travels with the counter's MAC and local sale id.
        // PaymentMethod is sent as its integer value.
        var json = JsonSerializer.Serialize(new
        {
            pushUid = Guid.NewGuid().ToString("N"),
            counterMac = DeviceIdentity.Mac(),
            counterName = cfg.CounterName,
            localSaleId = sale.SaleId,
            invoiceNo = sale.InvoiceNo,
            saleDate = sale.SaleDate,
            customerId = sale.CustomerId,
            userId = sale.UserId,
            counterId = sale.CounterId,
            subTotal = sale.SubTotal,
            discount = sale.Discount,
            vat = sale.Vat,
            grandTotal = sale.GrandTotal,
            paid = sale.Paid,
            changeAmount = sale.ChangeAmount,
            paymentMethod = (int)sale.PaymentMethod,
            lines = sale.Details.Select(d => new
            {
                itemId = d.ItemId, itemBatchId = d.ItemBatchId, qty = d.Qty, saleRate = d.SaleRate, costRate = d.CostRate,
                discount = d.Discount, amount = d.Amount, profit = d.Profit, lineDescription = d.LineDescription
            })
        });
        // An ApiPort outside 1 to 65535, such as an unset 0, falls back to the shared LAN default
        // port.
        var port = cfg.ApiPort is >= 1 and <= 65535 ? cfg.ApiPort : LanSyncClient.DefaultLanPort;
        LanRawHttp.PostJson(host, port, "/api/lan/sync/sale", json);
    }
}
