/*
 * Back-office work for the shop over the EF Core context: customer and supplier dues with recent
 * transaction cards, staff users and their menu access, menu definitions from the settings row,
 * audit log reading, SQLite file backup and restore, an owner-only data wipe, and printer,
 * counter, collection, payment and expense records. Each public method creates its own short-lived
 * context from the factory and disposes it on return, so no tracked state is carried between
 * calls. Saves check their input first and report the outcome through ServiceResult; Backup and
 * Restore also turn any exception into a failed result. CustomerDue and SupplierDue rebuild the
 * whole due list on every call.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Core.Nav;
using POS.Core.Security;

namespace POS.Data.Services;

public sealed class AdminService
{
    private readonly IDbContextFactory<PosDbContext> _factory;

    public AdminService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    /// <summary>Customers owing money: opening balance + unpaid part of completed sales − collections.</summary>
    public List<DueParty> CustomersWithDue()
    {
        using var db = _factory.CreateDbContext();
        // Unpaid part per customer over completed sales only; the rows are fetched first and
        // grouped in memory. Each sale is clamped at zero, so an overpaid sale adds nothing rather
        // than crediting the customer: a sale of 500 paid 300 adds 200, a sale of 250 paid 300
        // adds 0.
        var unpaid = db.Sales.AsNoTracking().Where(x => x.CustomerId != null && x.Status == SaleStatus.Complete)
            .Select(x => new { Id = x.CustomerId!.Value, x.GrandTotal, x.Paid }).ToList()
            .GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.Sum(x => Math.Max(0, x.GrandTotal - x.Paid)));
        var received = db.Receipts.AsNoTracking().Where(x => x.CustomerId != null).Select(x => new { Id = x.CustomerId!.Value, x.Amount }).ToList()
            .GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        // Due is opening balance plus unpaid minus collections, e.g. opening 100, unpaid 200 and
        // receipts 150 give 150. Customers with no sales or receipts get 0 from GetValueOrDefault;
        // any customer whose due is zero or negative is dropped, and the rest are sorted largest
        // first.
        return db.Customers.AsNoTracking().ToList()
            .Select(c => new DueParty
            {
                Id = c.CustomerId, Name = c.CustomerName, Mobile = c.Mobile,
                Due = c.OpeningBalance + unpaid.GetValueOrDefault(c.CustomerId) - received.GetValueOrDefault(c.CustomerId)
            })
            .Where(x => x.Due > 0).OrderByDescending(x => x.Due).ToList();
    }

    /// <summary>Suppliers owed money: opening balance + purchases − vendor returns − payments.</summary>
    public List<DueParty> SuppliersWithDue()
    {
        using var db = _factory.CreateDbContext();
        // Purchases count at their full TotalAmount, since a purchase keeps no paid part; rows
        // without a supplier are ignored here and in the two sums below.
        var bought = db.Purchases.AsNoTracking().Where(x => x.SupplierId != null)
            .Select(x => new { Id = x.SupplierId!.Value, x.TotalAmount }).ToList()
            .GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.Sum(x => x.TotalAmount));
        var returned = db.PurchaseReturns.AsNoTracking().Where(x => x.SupplierId != null)
            .Select(x => new { Id = x.SupplierId!.Value, x.TotalAmount }).ToList()
            .GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.Sum(x => x.TotalAmount));
        var paid = db.Payments.AsNoTracking().Where(x => x.SupplierId != null).Select(x => new { Id = x.SupplierId!.Value, x.Amount }).ToList()
            .GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        // Example: opening 0, purchases 1000, returns 100 and payments 600 give a due of 300. As
        // with customers, only positive dues are kept, largest first.
        return db.Suppliers.AsNoTracking().ToList()
            .Select(s => new DueParty
            {
                Id = s.SupplierId, Name = s.SupplierName, Mobile = s.Mobile,
                Due = s.OpeningBalance + bought.GetValueOrDefault(s.SupplierId) - returned.GetValueOrDefault(s.SupplierId) - paid.GetValueOrDefault(s.SupplierId)
            })
            .Where(x => x.Due > 0).OrderByDescending(x => x.Due).ToList();
    }

    /// <summary>
    /// Builds the full customer list and picks one entry, so it costs as much as CustomersWithDue;
    /// an unknown id and a non-positive due both yield 0.
    /// </summary>
    public decimal CustomerDue(int customerId) => CustomersWithDue().FirstOrDefault(x => x.Id == customerId)?.Due ?? 0;

    /// <summary>
    /// Same lookup over SuppliersWithDue; 0 when the supplier owes nothing or is not in the list.
    /// </summary>
    public decimal SupplierDue(int supplierId) => SuppliersWithDue().FirstOrDefault(x => x.Id == supplierId)?.Due ?? 0;

    public List<DueTransactionCard> RecentCustomerTransactions(int customerId, int take)
    {
        using var db = _factory.CreateDbContext();
        // Bills show the sale's full GrandTotal, not its unpaid part. Both lists are loaded whole
        // before merging, then the newest take entries are kept; a take of 0 gives an empty list.
        var bills = db.Sales.AsNoTracking().Where(x => x.CustomerId == customerId && x.Status == SaleStatus.Complete)
            .Select(x => new DueTransactionCard { Date = x.SaleDate, Kind = "Bill", RefNo = x.InvoiceNo, Amount = x.GrandTotal }).ToList();
        // A receipt has no reference number of its own, so one is built from its key: receipt 42
        // shows as RC-42.
        var receipts = db.Receipts.AsNoTracking().Where(x => x.CustomerId == customerId)
            .Select(x => new DueTransactionCard { Date = x.Date, Kind = "Collection", RefNo = "RC-" + x.ReceiptId, Amount = x.Amount }).ToList();
        return bills.Concat(receipts).OrderByDescending(x => x.Date).Take(take).ToList();
    }

    public List<DueTransactionCard> RecentSupplierTransactions(int supplierId, int take)
    {
        using var db = _factory.CreateDbContext();
        // Mirrors the customer cards: purchases at full TotalAmount and payments labelled PY- plus
        // the payment key; purchase returns are not listed.
        var bills = db.Purchases.AsNoTracking().Where(x => x.SupplierId == supplierId)
            .Select(x => new DueTransactionCard { Date = x.PurchaseDate, Kind = "Purchase", RefNo = x.InvoiceNo, Amount = x.TotalAmount }).ToList();
        var paid = db.Payments.AsNoTracking().Where(x => x.SupplierId == supplierId)
            .Select(x => new DueTransactionCard { Date = x.Date, Kind = "Payment", RefNo = "PY-" + x.PaymentId, Amount = x.Amount }).ToList();
        return bills.Concat(paid).OrderByDescending(x => x.Date).Take(take).ToList();
    }

    public List<User> Users()
    {
        using var db = _factory.CreateDbContext();
        // Owners come first because true sorts after false and the order is descending; ties are
        // ordered by user name. The role is loaded with each user.
        return db.Users.AsNoTracking().Include(x => x.Role).OrderByDescending(x => x.IsOwner).ThenBy(x => x.UserName).ToList();
    }

    /// <summary>Saves a staff user (never the owner) with its menu slugs; a new user needs a password.</summary>
    public ServiceResult SaveUser(User model, string? password, IEnumerable<string> menuSlugs)
    {
        if (string.IsNullOrWhiteSpace(model.UserName)) return ServiceResult.Fail("Enter the mobile number (user name).");
        if (string.IsNullOrWhiteSpace(model.FullName)) return ServiceResult.Fail("Enter the full name.");
        using var db = _factory.CreateDbContext();
        // The trimmed name is what is checked and stored; the check skips the user's own row so an
        // edit may keep its name.
        var userName = model.UserName.Trim();
        if (db.Users.Any(x => x.UserName == userName && x.UserId != model.UserId))
            return ServiceResult.Fail("This user name is already used.");
        // A positive UserId must match an existing user; zero or below means a new user.
        var user = model.UserId > 0 ? db.Users.FirstOrDefault(x => x.UserId == model.UserId) : null;
        if (model.UserId > 0 && user is null) return ServiceResult.Fail("User not found.");
        if (user is { IsOwner: true }) return ServiceResult.Fail("Owner account cannot be changed here.");
        if (user is null)
        {
            // Only null counts as no password; for an existing user a null password keeps the
            // stored hash.
            if (password is null) return ServiceResult.Fail("Enter a password for the new user.");
            // New staff get the role whose name is exactly Cashier; if no such role exists,
            // FirstOrDefault yields RoleId 0.
            user = new User { RoleId = db.Roles.Where(x => x.RoleName == "Cashier").Select(x => x.RoleId).FirstOrDefault() };
            db.Users.Add(user);
        }
        user.UserName = userName;
        user.FullName = model.FullName.Trim();
        user.Mobile = model.Mobile;
        user.IsActive = model.IsActive;
        user.AllowMobileApp = model.AllowMobileApp;
        if (password is not null) user.PasswordHash = PasswordHasher.Hash(password);
        // Saved first so a new user has its generated UserId before the menu rows below refer to
        // it.
        db.SaveChanges();
        // ExecuteDelete runs straight against the database, outside the change tracker, removing
        // every old access row of this user before the new set is added.
        db.UserMenuAccess.Where(x => x.UserId == user.UserId).ExecuteDelete();
        // Blank slugs are skipped and the rest trimmed and de-duplicated ignoring case, so Sales,
        // a padded sales and a blank entry store one row, Sales.
        foreach (var slug in menuSlugs.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            db.UserMenuAccess.Add(new UserMenuAccess { UserId = user.UserId, MenuSlug = slug });
        db.AuditLogs.Add(new AuditLog { Action = "User saved", Module = "Admin", Details = userName });
        // Writes the new access rows and the audit entry together.
        db.SaveChanges();
        return ServiceResult.Ok("User saved.", user.UserId);
    }

    public ServiceResult ChangeOwnPassword(int userId, string newPassword)
    {
        // Blank or whitespace-only input is refused; anything else is hashed as given, without
        // trimming.
        if (string.IsNullOrWhiteSpace(newPassword)) return ServiceResult.Fail("Enter a new password.");
        using var db = _factory.CreateDbContext();
        var user = db.Users.FirstOrDefault(x => x.UserId == userId);
        if (user is null) return ServiceResult.Fail("User not found.");
        user.PasswordHash = PasswordHasher.Hash(newPassword);
        db.SaveChanges();
        return ServiceResult.Ok("Password changed.");
    }

    public ServiceResult SaveOwnPhoto(int userId, byte[] photo)
    {
        using var db = _factory.CreateDbContext();
        var user = db.Users.FirstOrDefault(x => x.UserId == userId);
        if (user is null) return ServiceResult.Fail("User not found.");
        user.Photo = photo;
        db.SaveChanges();
        return ServiceResult.Ok("Photo saved.");
    }

    public void SaveOwnTheme(int userId, string theme)
    {
        using var db = _factory.CreateDbContext();
        var user = db.Users.FirstOrDefault(x => x.UserId == userId);
        // An unknown user is ignored silently, with nothing returned to the caller.
        if (user is null) return;
        user.Theme = theme;
        db.SaveChanges();
    }

    public HashSet<string> GetUserMenuSlugs(int userId)
    {
        using var db = _factory.CreateDbContext();
        // The set ignores case, so a check for SALES matches a stored sales.
        return db.UserMenuAccess.AsNoTracking().Where(x => x.UserId == userId).Select(x => x.MenuSlug).ToList()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The menu pages this shop's settings allow, grouped by module.</summary>
    public List<MenuEntry> MenuDefinitions()
    {
        using var db = _factory.CreateDbContext();
        // Reads the first settings row; First throws when the table is empty. Medicine pages are
        // on for both MedicineShop and BothMedicineAndGrocery, tailor pages only for TailorShop.
        var cfg = db.Configurations.AsNoTracking().First();
        return MenuCatalog.Build(new MenuCatalogOptions
        {
            Tailor = cfg.BusinessType == BusinessType.TailorShop,
            Stock = cfg.StockMode.TracksStock(),
            Medicine = cfg.BusinessType is BusinessType.MedicineShop or BusinessType.BothMedicineAndGrocery,
            EInvoice = EInvoiceService.IsActive(cfg),
            OnlineSync = cfg.LicenseOnlineSyncEnabled
        });
    }

    public List<AuditLog> AuditLogs()
    {
        using var db = _factory.CreateDbContext();
        // The newest 500 entries by key, not by CreatedAt.
        return db.AuditLogs.AsNoTracking().OrderByDescending(x => x.AuditLogId).Take(500).ToList();
    }

    /// <summary>Writes a consistent copy of the database file into the folder.</summary>
    public ServiceResult Backup(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return ServiceResult.Fail("Choose a backup folder.");
        try
        {
            Directory.CreateDirectory(folder);
            // The name carries the local time to the second, so two backups started in the same
            // second target the same file name.
            var file = Path.Combine(folder, $"pos-backup-{DateTime.Now:yyyyMMdd-HHmmss}.db");
            using var db = _factory.CreateDbContext();
            using var source = new SqliteConnection(db.Database.GetConnectionString());
            // Pooling is off so the backup file is released when this connection is disposed. The
            // target stays closed here; BackupDatabase opens it for the copy.
            using var target = new SqliteConnection($"Data Source={file};Pooling=False");
            source.Open();
            // SQLite's online backup copies every page of the open live database, giving a
            // consistent snapshot even while other connections use it.
            source.BackupDatabase(target);
            // The folder is stored in the settings row only after the copy succeeded.
            db.Configurations.First().BackupPath = folder;
            db.SaveChanges();
            return ServiceResult.Ok("Backup saved: " + file);
        }
        catch (Exception ex)
        {
            // GetBaseException gives the innermost error, which carries the SQLite or file-system
            // message.
            return ServiceResult.Fail("Backup failed: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>Replaces this database with a backup file.</summary>
    public ServiceResult Restore(string file)
    {
        // File.Exists is also false for a null or empty path, so no separate path check is needed.
        if (!File.Exists(file)) return ServiceResult.Fail("Backup file not found.");
        try
        {
            using var db = _factory.CreateDbContext();
            // The backup is opened read-only and unpooled, so the chosen file is not written and
            // is released afterwards.
            using var source = new SqliteConnection($"Data Source={file};Mode=ReadOnly;Pooling=False");
            using var target = new SqliteConnection(db.Database.GetConnectionString());
            source.Open();
            // Copies the backup over the live database page by page, replacing all of its
            // contents.
            source.BackupDatabase(target);
            // Drops pooled connections so later connections open the database afresh.
            SqliteConnection.ClearAllPools();
            return ServiceResult.Ok("Backup restored. Restart POS.");
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail("Restore failed: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>Only the owner, with the licence mobile and the owner's password, may clear the shop's data.</summary>
    public ServiceResult WipeLocalDatabase(User? currentUser, string licenseMobile, string password)
    {
        // The owner flag comes from the passed user object; the password below is still checked
        // against the stored row.
        if (currentUser is not { IsOwner: true }) return ServiceResult.Fail("Only the owner can wipe data.");
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.First();
        // Both sides are trimmed and compared exactly, including case.
        if (!string.Equals(cfg.LicenseMobile?.Trim(), licenseMobile?.Trim(), StringComparison.Ordinal))
            return ServiceResult.Fail("License mobile does not match.");
        // The hash is re-read from the database rather than taken from currentUser; First throws
        // if that user row no longer exists.
        var owner = db.Users.AsNoTracking().First(x => x.UserId == currentUser.UserId);
        if (!PasswordHasher.Verify(password, owner.PasswordHash)) return ServiceResult.Fail("Wrong password.");
        // Rows are deleted before the audit entry is added, so the entry outlives the wipe.
        WipeBusinessData(db);
        db.AuditLogs.Add(new AuditLog { UserId = owner.UserId, Action = "Local data wiped", Module = "Admin" });
        db.SaveChanges();
        return ServiceResult.Ok("Local data cleared.");
    }

    /// <summary>Deletes the shop's business rows, children first; settings, company and users stay.</summary>
    internal static void WipeBusinessData(PosDbContext db)
    {
        // Order matters: each child table is emptied before the table it points to, e.g. sale
        // details before sales, item batches and stock transactions before items, so no row is
        // left pointing at a deleted parent. Each ExecuteDelete runs at once as its own statement.
        // Categories, brands, units, racks, bins, printers, counters, roles, loyalty programs and
        // audit logs are not in this list.
        db.TailorOrderOptionFlags.ExecuteDelete();
        db.TailorOrderValues.ExecuteDelete();
        db.TailorOrders.ExecuteDelete();
        db.TailorOptions.ExecuteDelete();
        db.TailorFields.ExecuteDelete();
        db.TailorCategories.ExecuteDelete();
        db.EInvoiceQueues.ExecuteDelete();
        db.LoyaltyLedgers.ExecuteDelete();
        db.SaleReturnDetails.ExecuteDelete();
        db.SaleReturns.ExecuteDelete();
        db.SaleDetails.ExecuteDelete();
        db.Sales.ExecuteDelete();
        db.PurchaseReturnDetails.ExecuteDelete();
        db.PurchaseReturns.ExecuteDelete();
        db.PurchaseDetails.ExecuteDelete();
        db.Purchases.ExecuteDelete();
        db.PromotionProducts.ExecuteDelete();
        db.PromotionSlabs.ExecuteDelete();
        db.Promotions.ExecuteDelete();
        db.StockTransactions.ExecuteDelete();
        db.ItemBatches.ExecuteDelete();
        db.Items.ExecuteDelete();
        db.Receipts.ExecuteDelete();
        db.Payments.ExecuteDelete();
        db.Expenses.ExecuteDelete();
        db.CashMovements.ExecuteDelete();
        db.CashDayBalances.ExecuteDelete();
        db.Customers.ExecuteDelete();
        db.Suppliers.ExecuteDelete();
    }

    public List<Printer> Printers()
    {
        using var db = _factory.CreateDbContext();
        return db.Printers.AsNoTracking().OrderBy(x => x.PrinterId).ToList();
    }

    /// <summary>The saved printer becomes the only active one.</summary>
    public ServiceResult SavePrinter(Printer model)
    {
        if (string.IsNullOrWhiteSpace(model.PrinterName)) return ServiceResult.Fail("Select a printer.");
        using var db = _factory.CreateDbContext();
        // An id that matches no row is treated as new, and a fresh printer is added.
        var row = model.PrinterId > 0 ? db.Printers.FirstOrDefault(x => x.PrinterId == model.PrinterId) : null;
        if (row is null) db.Printers.Add(row = new Printer());
        row.PrinterName = model.PrinterName.Trim();
        row.PrinterType = model.PrinterType;
        row.PaperSize = model.PaperSize;
        row.AutoPrint = model.AutoPrint;
        row.IsActive = model.IsActive;
        // Activating this printer deactivates every other one in the same save. For a new printer
        // PrinterId is still 0 here, so the filter matches all existing rows.
        if (row.IsActive)
            foreach (var other in db.Printers.Where(x => x.PrinterId != row.PrinterId)) other.IsActive = false;
        db.SaveChanges();
        return ServiceResult.Ok("Printer saved.", row.PrinterId);
    }

    public List<Counter> Counters()
    {
        using var db = _factory.CreateDbContext();
        return db.Counters.AsNoTracking().OrderBy(x => x.CounterId).ToList();
    }

    public ServiceResult SaveCounter(Counter model)
    {
        if (string.IsNullOrWhiteSpace(model.CounterName)) return ServiceResult.Fail("Enter the counter name.");
        using var db = _factory.CreateDbContext();
        var name = model.CounterName.Trim();
        // Names must be unique; the counter's own row is excluded so an edit may keep its name.
        if (db.Counters.Any(x => x.CounterName == name && x.CounterId != model.CounterId))
            return ServiceResult.Fail("This counter name is already used.");
        var row = model.CounterId > 0 ? db.Counters.FirstOrDefault(x => x.CounterId == model.CounterId) : null;
        if (row is null) db.Counters.Add(row = new Counter());
        // Only name and active flag are copied; an existing counter's invoice numbering fields
        // keep their stored values.
        row.CounterName = name;
        row.IsActive = model.IsActive;
        db.SaveChanges();
        return ServiceResult.Ok("Counter saved.", row.CounterId);
    }

    public List<Receipt> Receipts()
    {
        using var db = _factory.CreateDbContext();
        // The newest 500 by date, with the customer loaded for each.
        return db.Receipts.AsNoTracking().Include(x => x.Customer).OrderByDescending(x => x.Date).Take(500).ToList();
    }

    public ServiceResult SaveReceipt(Receipt receipt)
    {
        if (receipt.Amount <= 0) return ServiceResult.Fail("Amount must be greater than zero.");
        if (receipt.CustomerId is null) return ServiceResult.Fail("Select a customer.");
        using var db = _factory.CreateDbContext();
        // The passed object itself is added, so after the save its ReceiptId holds the new key.
        db.Receipts.Add(receipt);
        db.SaveChanges();
        return ServiceResult.Ok("Collection saved.", receipt.ReceiptId);
    }

    public List<Payment> Payments()
    {
        using var db = _factory.CreateDbContext();
        return db.Payments.AsNoTracking().Include(x => x.Supplier).OrderByDescending(x => x.Date).Take(500).ToList();
    }

    public ServiceResult SavePayment(Payment payment)
    {
        if (payment.Amount <= 0) return ServiceResult.Fail("Amount must be greater than zero.");
        if (payment.SupplierId is null) return ServiceResult.Fail("Select a supplier.");
        using var db = _factory.CreateDbContext();
        // As with receipts, the caller's object gets its new PaymentId from the save.
        db.Payments.Add(payment);
        db.SaveChanges();
        return ServiceResult.Ok("Payment saved.", payment.PaymentId);
    }

    public List<Expense> Expenses()
    {
        using var db = _factory.CreateDbContext();
        // The newest 500 by date.
        return db.Expenses.AsNoTracking().OrderByDescending(x => x.Date).Take(500).ToList();
    }

    public Expense? GetExpense(int id)
    {
        using var db = _factory.CreateDbContext();
        return db.Expenses.AsNoTracking().FirstOrDefault(x => x.ExpenseId == id);
    }

    /// <summary>A new expense when ExpenseId is 0, else an edit of that one.</summary>
    public ServiceResult SaveExpense(Expense expense)
    {
        if (string.IsNullOrWhiteSpace(expense.Title)) return ServiceResult.Fail("Enter the expense title.");
        if (expense.Amount <= 0) return ServiceResult.Fail("Amount must be greater than zero.");
        using var db = _factory.CreateDbContext();
        // A positive id must exist; zero means a new row.
        if (expense.ExpenseId > 0 && !db.Expenses.Any(x => x.ExpenseId == expense.ExpenseId))
            return ServiceResult.Fail("Expense not found.");
        // Update on a detached object inserts it when the key is 0, letting the key be generated,
        // and otherwise marks every column modified, so all fields of the passed expense overwrite
        // the stored row.
        db.Expenses.Update(expense);
        db.SaveChanges();
        return ServiceResult.Ok("Expense saved.", expense.ExpenseId);
    }
}
