/*
 * Tests of the LAN link between a shop server and a counter, each a separate TestDb in the same
 * process, talking HTTP over a free local port. The server side is PosLanServerHost, started on
 * the port and disposed at the end. The counter side calls LanSyncClient's pull methods with its
 * saved configuration and its context factory, and LanRawHttp sends bare GET and POST requests to
 * check what each route answers. The last test calls LanSyncService.HandleHttp directly, with no
 * listener at all.
 */
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data;
using POS.Data.Services;
using Xunit;

namespace POS.Tests;

public class LanTests
{
    [Fact]
    public void A_counter_pulls_catalog_sales_and_purchases_from_the_server_host()
    {
        using var server = new TestDb();
        using var counter = new TestDb();
        var port = TestDb.FreePort();
        // Only a MainServer answers the sync routes; the second test shows a CounterClient
        // refusing them.
        server.Configure(c => c.SystemMode = SystemMode.MainServer);
        var item = server.AddItem("Soap", 30, 50, 10);
        // The server's stock of 10 has one unit sold and then 4 received before the counter pulls.
        Assert.True(server.Get<SaleService>().Checkout(new SaleRequest { PaymentMethod = PaymentMethod.Cash, Paid = 50, Lines = { new SaleLineRequest { ItemId = item, Qty = 1, SaleRate = 50, Amount = 50 } } }).Success);
        Assert.True(server.Get<PurchaseService>().SavePurchase(new PurchaseRequest { InvoiceNo = "G-1", Lines = { new PurchaseLine { ItemId = item, Qty = 4, BuyPrice = 30 } } }).Success);
        var host = server.Get<PosLanServerHost>();
        host.Start(port);
        // LastStartError is static and is shown only if the listener did not start.
        Assert.True(host.IsListening, PosLanServerHost.LastStartError);
        Assert.Contains("\"lanEngine\":3", LanRawHttp.Get("127.0.0.1", port, "/api/lan/ping").Body);

        // The counter's configuration points at the server host and port that were just started.
        counter.Configure(c => { c.SystemMode = SystemMode.CounterClient; c.ServerIp = "127.0.0.1"; c.ApiPort = port; c.CounterName = "C2"; });
        var cfg = counter.Get<SetupService>().GetConfiguration();
        var pulled = LanSyncClient.PullCatalog(cfg, counter.Factory);
        Assert.True(pulled.Success, pulled.Message);
        Assert.True(LanSyncClient.PullSalesHistory(cfg, counter.Factory).Success);
        Assert.True(LanSyncClient.PullPurchaseHistory(cfg, counter.Factory).Success);

        using var db = counter.Db();
        Assert.Equal("Soap", db.Items.Single().ItemName);
        // 10 − 1 sold + 4 received = 13, so the pulled stock carries the server's movements.
        Assert.Equal(13m, counter.Get<StockService>().GetAllStockRows(null, false, false).Single().Balance);
        Assert.Single(db.Sales);
        Assert.Equal("G-1", db.Purchases.Single().InvoiceNo);
        // Pulling the catalog leaves the counter's own configuration, including its mode, as it
        // was.
        Assert.Equal(SystemMode.CounterClient, db.Configurations.Single().SystemMode);
        // A counter sale is taken only from a counter activated under the server's licence.
        var sale = $"{{\"counterMac\":\"AABBCCDDEEFF\",\"invoiceNo\":\"X-1\",\"lines\":[{{\"itemId\":{item},\"qty\":1}}]}}";
        Assert.Contains("Counter MAC not registered", LanRawHttp.PostJson("127.0.0.1", port, "/api/lan/sync/sale", sale).Body);
        host.Dispose();
    }

    [Fact]
    public void Refused_and_unreachable_lan_calls_give_the_errors_their_callers_show()
    {
        using var server = new TestDb();
        using var counter = new TestDb();
        var port = TestDb.FreePort();
        // Set as a CounterClient, this host answers but refuses the server-only routes.
        server.Configure(c => c.SystemMode = SystemMode.CounterClient);
        using var host = server.Get<PosLanServerHost>();
        host.Start(port);

        Assert.Contains("Unknown LAN route.", LanRawHttp.Get("127.0.0.1", port, "/api/nothing").Body);
        // An unknown route answers with a failing status as well as the message.
        Assert.False(LanRawHttp.Get("127.0.0.1", port, "/api/nothing").Ok);
        Assert.Contains("This PC is not the shop server.", LanRawHttp.Get("127.0.0.1", port, "/api/lan/sync/catalog").Body);
        Assert.Contains("Server license is not active.", LanRawHttp.PostJson("127.0.0.1", port, "/api/license/counter/activate", "{}").Body);

        counter.Configure(c => { c.SystemMode = SystemMode.CounterClient; c.ServerIp = "127.0.0.1"; c.ApiPort = port; });
        var cfg = counter.Get<SetupService>().GetConfiguration();
        // The server's refusal message comes back unchanged as the client's result.
        Assert.Equal("This PC is not the shop server.", LanSyncClient.PullCatalog(cfg, counter.Factory).Message);
        host.Dispose();
        // A fresh free port has no listener, so the calls below cannot connect.
        cfg.ApiPort = TestDb.FreePort();
        Assert.Equal("Could not download sales history from server.", LanSyncClient.PullSalesHistory(cfg, counter.Factory).Message);
        Assert.False(LanSyncClient.PullCatalog(cfg, counter.Factory).Success);
    }

    [Fact]
    public void A_counter_sale_push_is_saved_once_and_a_clashing_invoice_keeps_the_counter_number()
    {
        using var server = new TestDb();
        server.Configure(c => c.SystemMode = SystemMode.MainServer);
        var item = server.AddItem("Soap", 30, 50, 10);
        var counter = new Counter { CounterName = "C2" };
        using (var db = server.Db()) { db.Counters.Add(counter); db.SaveChanges(); }
        var lan = server.Get<LanSyncService>();
        // Each push carries the same invoice number; only the push id changes.
        string Push(string uid) => lan.HandleHttp("POST", "/api/lan/sync/sale",
            $"{{\"pushUid\":\"{uid}\",\"counterId\":{counter.CounterId},\"invoiceNo\":\"IN-26-C2-0000005\",\"lines\":[{{\"itemId\":{item},\"qty\":1,\"amount\":50}}]}}");

        Assert.Contains("Sale saved on server.", Push("11112222"));
        // A retry of the same push is acknowledged, not saved again.
        Assert.Contains("Sale already on server.", Push("11112222"));
        // A new push id with an invoice number already taken is saved under that number plus
        // "-CT-" and the push id.
        Assert.Contains("IN-26-C2-0000005-CT-33334444", Push("33334444"));
        using var check = server.Db();
        Assert.Equal(2, check.Sales.Count());
        // The counter's next invoice number moves past 5, the number the pushed sale used.
        Assert.Equal(6, check.Counters.Single(x => x.CounterId == counter.CounterId).NextInvoiceNo);
    }
}
