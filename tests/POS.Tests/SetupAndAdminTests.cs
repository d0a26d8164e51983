/*
 * Exercises SetupService and AdminService against a fresh TestDb database per test. It covers
 * first-run configuration and shop details, login being refused while the licence is inactive,
 * staff users and their menu slugs, backup and restore, customer and supplier dues, and licence
 * requests sent to a local LicenseServerStub. Each test resolves its services from its own TestDb,
 * so the only shared state is process-wide environment variables such as POS_LICENSE_URL.
 * Assertions check both the Success flag and the exact user-facing messages.
 */
using LicenseServer;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;
using Xunit;

namespace POS.Tests;

public class SetupAndAdminTests
{
    [Fact]
    public void First_run_configuration_and_shop_are_saved_and_read_back()
    {
        using var t = new TestDb();
        var setup = t.Get<SetupService>();
        // A new database starts uninitialized, so the test also proves that the saves below are
        // what set the flags.
        Assert.False(setup.GetConfiguration().Initialized);

        // CounterClient mode needs a server IP, and a blank " " is refused before anything is
        // stored.
        Assert.Equal("Enter the server PC's IP address.", setup.SaveInitialConfiguration(BusinessType.MedicineShop, StockMode.NotAllowed, SystemMode.CounterClient, " ", "C2", null, null).Message);
        // SingleCounter accepts an empty IP. The location code " dhk1 " is read back below as
        // "DHK1", so it is trimmed and upper-cased.
        Assert.True(setup.SaveInitialConfiguration(BusinessType.MedicineShop, StockMode.NotAllowed, SystemMode.SingleCounter, "", "Front", "Bangladesh", " dhk1 ", "Dhaka").Success);
        Assert.Equal("Enter the shop name.", setup.SaveShop(new Company { ShopName = " " }).Message);
        // The padded shop name comes back as "Green Pharmacy", and NextInvoiceNo 500 is kept as
        // given.
        Assert.True(setup.SaveShop(new Company { ShopName = " Green Pharmacy ", NextInvoiceNo = 500, VatEnabled = true, VatPercent = 5 }).Success);

        var cfg = setup.GetConfiguration();
        Assert.True(cfg.Initialized && cfg.ShopSetupDone);
        Assert.Equal(BusinessType.MedicineShop, cfg.BusinessType);
        Assert.Equal(StockMode.NotAllowed, cfg.StockMode);
        Assert.Equal("DHK1", cfg.LicenseLocationCode);
        // Saving the configuration creates exactly one counter, named from the counter-name
        // argument.
        Assert.Equal("Front", Assert.Single(t.Get<AdminService>().Counters()).CounterName);
        Assert.Equal(("Green Pharmacy", 500), (setup.GetCompany().ShopName, setup.GetCompany().NextInvoiceNo));
        // Choosing MedicineShop makes the "expiry" menu available.
        Assert.Contains(t.Get<AdminService>().MenuDefinitions(), x => x.Slug == "expiry");
    }

    [Fact]
    public void Login_stays_refused_while_the_licence_is_not_active()
    {
        using var t = new TestDb();
        var setup = t.Get<SetupService>();
        var owner = setup.GetOwner()!;
        // A real password is set first, so the correct-password login below is refused only
        // because of the licence.
        Assert.True(t.Get<AdminService>().ChangeOwnPassword(owner.UserId, "s3cret").Success);

        Assert.False(setup.IsLicenseActive());
        Assert.Null(setup.LoginById(owner.UserId, "s3cret"));
        Assert.Null(setup.LoginById(owner.UserId, "wrong"));
        Assert.Null(setup.LoginWithoutPassword(owner.UserId));
    }

    [Fact]
    public void A_staff_user_keeps_only_its_menu_slugs()
    {
        using var t = new TestDb();
        var admin = t.Get<AdminService>();
        // A new user with a null password is rejected.
        Assert.Equal("Enter a password for the new user.", admin.SaveUser(new User { UserName = "017", FullName = "Cashier" }, null, new[] { "sale" }).Message);

        // The slugs " dashboard " and "SALE" are trimmed and lower-cased, and "SALE" is a
        // duplicate of "sale", so only two slugs are stored.
        var r = admin.SaveUser(new User { UserName = "017", FullName = "Cashier", IsActive = true }, "pw", new[] { "sale", " dashboard ", "SALE" });
        Assert.True(r.Success, r.Message);
        // Order() sorts the slugs, so the comparison does not depend on storage order.
        Assert.Equal(new[] { "dashboard", "sale" }, admin.GetUserMenuSlugs(r.Id).Order());
        Assert.Equal("This user name is already used.", admin.SaveUser(new User { UserName = "017", FullName = "X" }, "pw", new[] { "sale" }).Message);
        var owner = t.Get<SetupService>().GetOwner()!;
        Assert.Equal("Owner account cannot be changed here.", admin.SaveUser(new User { UserId = owner.UserId, UserName = "boss", FullName = "Boss" }, null, new[] { "sale" }).Message);
        // The two active users are the owner and the cashier, because the rejected saves added
        // nobody.
        Assert.Equal(2, t.Get<SetupService>().ActiveUsers().Count);
    }

    [Fact]
    public void A_restored_backup_brings_back_a_saved_item()
    {
        using var t = new TestDb();
        // A unique folder name keeps parallel or repeated runs from reading each other's backup
        // files.
        var folder = Path.Combine(Path.GetTempPath(), "pos-backup-" + Guid.NewGuid().ToString("N"));
        t.AddItem("Soap", 30, 50, 10);
        var admin = t.Get<AdminService>();

        var backup = admin.Backup(folder);
        Assert.True(backup.Success, backup.Message);
        using (var db = t.Db())
        {
            // Stock transactions are removed before items because they carry the ItemId of the
            // item they belong to.
            db.StockTransactions.RemoveRange(db.StockTransactions);
            db.Items.RemoveRange(db.Items);
            db.SaveChanges();
        }

        // The backup produced exactly one file, so Single() both locates it and checks that.
        var restored = admin.Restore(Directory.GetFiles(folder).Single());
        Assert.True(restored.Success, restored.Message);
        using (var db = t.Db())
            Assert.Equal("Soap", db.Items.Single().ItemName);
        Assert.Equal("Backup file not found.", admin.Restore(Path.Combine(folder, "none.db")).Message);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Collections_and_supplier_payments_lower_the_dues()
    {
        using var t = new TestDb();
        var item = t.AddItem("Soap", 30, 50, 10);
        int customerId, supplierId;
        using (var db = t.Db())
        {
            var c = new Customer { CustomerName = "Rahim", Mobile = "01700000000" };
            var s = new Supplier { SupplierName = "Depot", OpeningBalance = 300 };
            db.AddRange(c, s);
            db.SaveChanges();
            (customerId, supplierId) = (c.CustomerId, s.SupplierId);
        }
        // Credit sale of 2 × 50 = 100 with 20 paid, which leaves 80 owed by the customer.
        var sale = t.Get<SaleService>().Checkout(new SaleRequest
        {
            CustomerId = customerId, PaymentMethod = PaymentMethod.Credit, Paid = 20,
            Lines = { new SaleLineRequest { ItemId = item, Qty = 2, SaleRate = 50, Amount = 100 } }
        });
        Assert.True(sale.Success, sale.Message);
        var admin = t.Get<AdminService>();
        Assert.Equal(80m, admin.CustomerDue(customerId));

        // Amount is left at its default of 0, which is refused.
        Assert.Equal("Amount must be greater than zero.", admin.SaveReceipt(new Receipt { CustomerId = customerId, Date = DateTime.Now }).Message);
        Assert.True(admin.SaveReceipt(new Receipt { CustomerId = customerId, Amount = 30, Date = DateTime.Now }).Success);
        Assert.True(admin.SavePayment(new Payment { SupplierId = supplierId, Amount = 100, Date = DateTime.Now }).Success);
        Assert.True(admin.SaveExpense(new Expense { Title = "Tea", Amount = 10, Date = DateTime.Now }).Success);

        // After the receipt the due is 80 − 30 = 50, so Rahim is the only customer listed, printed
        // as name, mobile and amount.
        Assert.Equal("Rahim  01700000000  ৳ 50.00", Assert.Single(admin.CustomersWithDue()).ToString());
        // Supplier due is the opening balance 300 minus the 100 payment.
        Assert.Equal(200m, admin.SupplierDue(supplierId));
        // The two transactions are the credit sale and the receipt. The limit of 3 is not reached.
        Assert.Equal(2, admin.RecentCustomerTransactions(customerId, 3).Count);
        // Cash drawer: credit sales do not count; 30 collected − 100 paid out − 10 expense.
        Assert.Equal(-80m, t.Get<CashService>().GetTodaySnapshot().CashInHand);
    }

    [Fact]
    public void Licence_activation_is_refused_by_the_stand_in_and_stays_inactive()
    {
        using var t = new TestDb();
        var port = TestDb.FreePort();
        // The server listens on a free loopback port, and POS_LICENSE_URL points SetupService at
        // it.
        using var server = LicenseServerStub.Start($"http://127.0.0.1:{port}/");
        Environment.SetEnvironmentVariable("POS_LICENSE_URL", $"http://127.0.0.1:{port}");
        var setup = t.Get<SetupService>();

        var activate = setup.ActivateLicense("Rahim", "01700000000");
        var request = setup.RequestLicense("Rahim", "01700000000", true);

        Assert.False(activate.Success);
        Assert.Contains("refused", activate.Message);
        Assert.False(request.Success);
        Assert.False(setup.IsLicenseActive());
        // The refusal leaves no licence key stored, and the owner password reset steps fail as
        // well.
        Assert.Null(setup.GetConfiguration().LicenseKey);
        Assert.False(setup.OwnerPasswordReset("request").Success);
        Assert.False(setup.CompleteOwnerPasswordReset("new").Success);
    }
}
