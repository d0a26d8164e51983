/*
 * Tests the tailor order workflow, e-invoice upload and cloud restore, each against its own
 * TestDb. The last two point the services at local HTTP servers (EInvoiceApiStub and
 * CloudSyncServerStub) through environment variables on a free port. Each test first checks the
 * unreachable case and then starts the server inside a using block, so it stops before the final
 * database checks. The class belongs to the "POS_EINVOICE_URL" xUnit collection, so it does not
 * run in parallel with other classes in that collection while these process-wide variables are
 * being set.
 */
using CloudSyncServer;
using EInvoiceApi;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;
using Xunit;

namespace POS.Tests;

[Collection("POS_EINVOICE_URL")]
public class TailorEInvoiceSyncTests
{
    /// <summary>
    /// Inserts a customer directly through a context and returns its generated id. It is internal
    /// so other test classes can reuse it.
    /// </summary>
    internal static int AddCustomer(TestDb t, string name)
    {
        using var db = t.Db();
        var c = new Customer { CustomerName = name, Mobile = "018" };
        db.Customers.Add(c);
        db.SaveChanges();
        return c.CustomerId;
    }

    [Fact]
    public void A_tailor_order_with_advance_is_collected_and_delivered()
    {
        using var t = new TestDb();
        var tailor = t.Get<TailorService>();
        var customer = AddCustomer(t, "Karim");
        // The category id comes from this save, and SaveSetup below adds one required field, one
        // optional field and one option to it.
        var cat = tailor.SaveCategory(0, "Shirt", 500, true).Id;
        Assert.True(tailor.SaveSetup(new TailorCategoryDto
        {
            TailorCategoryId = cat, Name = "Shirt", Price = 500,
            Fields = { new TailorFieldRow { Name = "Chest", IsRequired = true }, new TailorFieldRow { Name = "Sleeve" } },
            Options = { new TailorOptionRow { Name = "Pocket" } }
        }).Success);
        var setup = tailor.GetCategory(cat)!;
        var order = new TailorOrder { CustomerId = customer, TailorCategoryId = cat, Qty = 2, UnitPrice = 500, Advance = 200, DeliveryDate = DateTime.Today.AddDays(3) };

        // The required "Chest" field has no value yet, so the order is refused with that field's
        // name in the message.
        Assert.Equal("Enter Chest.", tailor.SaveOrder(order, setup.Fields, setup.Options).Message);
        setup.Fields[0].Value = "40";
        setup.Options[0].Selected = true;
        var saved = tailor.SaveOrder(order, setup.Fields, setup.Options);
        Assert.True(saved.Success, saved.Message);
        // Due is Qty 2 × UnitPrice 500 = 1000 minus the 200 advance, which gives 800.
        Assert.Equal(800m, tailor.GetOrder(saved.Id)!.Due);

        // Collecting 1000 against an 800 due applies only 800, and that applied amount is
        // returned.
        Assert.Equal(800m, t.Get<TailorService>().ApplyCollection(customer, 1000, saved.Id));
        // Four Advance calls move the order step by step to Delivered, and a fifth call is
        // refused.
        for (var i = 0; i < 4; i++) Assert.True(tailor.Advance(saved.Id).Success);
        Assert.Equal("Order is already delivered.", tailor.Advance(saved.Id).Message);

        var detail = tailor.GetOrder(saved.Id)!;
        Assert.Equal((TailorOrderStatus.Delivered, 0m, "Karim"), (detail.Status, detail.Due, detail.CustomerName));
        // Only the filled "Chest" value is returned as a measurement.
        Assert.Equal("40", Assert.Single(detail.Measurements).Value);
        Assert.True(Assert.Single(detail.Options).Selected);
        Assert.Single(tailor.Orders(TailorOrderStatus.Delivered));
        var pay = tailor.Payments();
        // One order whose advance total is 200 + 800 = 1000, with nothing left due.
        Assert.Equal((1, 1000m, 0m), (pay.OrderCount, pay.Advance, pay.Due));
    }

    [Fact]
    public void An_e_invoice_is_uploaded_to_the_stand_in_and_stays_queued_when_it_is_down()
    {
        using var t = new TestDb();
        var port = TestDb.FreePort();
        var einvoice = t.Get<EInvoiceService>();
        // Settings are refused unless Country is Malaysia.
        Assert.Equal("E-invoice is available for Malaysia only.", einvoice.SaveSettings(new EInvoiceSettings { Enabled = true }).Message);
        Assert.True(einvoice.SaveSettings(new EInvoiceSettings { Country = "Malaysia", Enabled = true, Tin = "C123", ClientId = "id", ClientSecret = "secret", Sandbox = true, Frequency = EInvoiceUploadFrequency.EveryFourHours }).Success);
        var item = t.AddItem("Kopi", 2, 5, 100);
        // Each sale is 2 × 5 = 10 paid in cash, which matches GrandTotal 10 checked below.
        SaleRequest Sale() => new() { PaymentMethod = PaymentMethod.Cash, Paid = 10, Lines = { new SaleLineRequest { ItemId = item, Qty = 2, SaleRate = 5, Amount = 10 } } };
        var sales = t.Get<SaleService>();

        // Nothing listens on the port yet, so the first upload fails and the invoice stays
        // Pending.
        Environment.SetEnvironmentVariable("POS_EINVOICE_URL", $"http://127.0.0.1:{port}");
        var first = sales.Checkout(Sale());
        var down = einvoice.UploadNow();
        Assert.False(down.Success);
        Assert.StartsWith("Cannot reach the e-invoice API", down.Message);
        Assert.Equal(EInvoiceStatus.Pending, einvoice.List(null, null, null, null).Single().Status);

        using (EInvoiceApiStub.Start($"http://127.0.0.1:{port}/"))
        {
            sales.Checkout(Sale());
            // The second sale is queued too, so both invoices are uploaded together once the
            // server is up.
            Assert.Equal("Uploaded 2, rejected 0.", einvoice.UploadNow().Message);
        }
        var rows = einvoice.List(DateTime.Today, DateTime.Today, EInvoiceStatus.Uploaded, null);
        Assert.Equal(2, rows.Count);
        var model = einvoice.GetPrintModel(first.Id)!;
        // After upload the print model shows a QR code and the "Uploaded" label.
        Assert.True(model.ShowQr);
        Assert.Equal(("Uploaded", 10m), (model.StatusLabel, model.GrandTotal));
        Assert.Contains(first.Reference!, einvoice.ExportCsv(null, null, null, null));
    }

    [Fact]
    public void Cloud_upload_waits_for_the_licence_and_restore_brings_the_shop_back()
    {
        using var t = new TestDb();
        var port = TestDb.FreePort();
        Environment.SetEnvironmentVariable("POS_SYNC_URL", $"http://127.0.0.1:{port}");
        // The mobile set here is the same one the batches below are posted under.
        t.Configure(c => c.LicenseMobile = "01711111111");
        var sync = t.Get<SyncService>();
        var cfg = t.Get<SetupService>().GetConfiguration();
        var owner = t.Get<SetupService>().GetOwner()!;
        // With no server on the port, Upload returns a message starting "Cloud sync is
        // unavailable."
        Assert.StartsWith("Cloud sync is unavailable.", sync.Upload("pw", owner, cfg).Message);

        using (CloudSyncServerStub.Start($"http://127.0.0.1:{port}/"))
        {
            var key = new { mobile = "01711111111", locationCode = "MAIN", adminPassword = "pw" };
            // Master data comes first: company, customer with local id 5, and item with local id
            // 9.
            Assert.True(SyncServerClient.PostBatch(new
            {
                key.mobile, key.locationCode, key.adminPassword,
                company = new { shopName = "Cloud Shop", invoicePrefix = "CS", nextInvoiceNo = 7, currency = "BDT", thankYouMessage = "Thanks" },
                customers = new[] { new { localCustomerId = 5, customerCode = "C5", customerName = "Rahim", isActive = true } },
                items = new[] { new { localItemId = 9, itemCode = "9", itemName = "Tea", salePrice = 20m, isActive = true } }
            }).Success);
            // The sale and its detail refer to those local ids, and the restore must link them, as
            // the Rahim and Tea checks show.
            Assert.True(SyncServerClient.PostBatch(new
            {
                key.mobile, key.locationCode, key.adminPassword,
                sales = new[] { new { localSaleId = 3, invoiceNo = "CS-1", saleDate = DateTime.Today, localCustomerId = 5, grandTotal = 40m, paid = 40m, status = 0 } },
                saleDetails = new[] { new { localSaleDetailId = 4, localSaleId = 3, localItemId = 9, qty = 2m, saleRate = 20m, amount = 40m } }
            }).Success);

            // A wrong admin password is refused before any restore happens.
            Assert.Equal("Wrong password.", sync.Restore("nope", cfg).Message);
            var restored = sync.Restore("pw", cfg);
            Assert.True(restored.Success, restored.Message);
        }
        // These checks run after the server is stopped, so they read only what the restore wrote
        // locally.
        using var db = t.Db();
        Assert.Equal(("Cloud Shop", 7), (db.Companies.Single().ShopName, db.Companies.Single().NextInvoiceNo));
        Assert.Equal("Tea", db.SaleDetails.Select(x => x.Item.ItemName).Single());
        Assert.Equal("Rahim", db.Sales.Select(x => x.Customer!.CustomerName).Single());
        Assert.NotNull(db.Configurations.Single().CloudLastRestoreAt);
    }
}
