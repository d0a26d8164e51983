/*
 * Replaces the local shop database with a snapshot downloaded from the sync server, and decides
 * who may sync and when auto upload runs. Restore checks the mode and credentials, then fetches
 * the payload through SyncServerClient. It hands the payload to ApplyRestore and afterwards stamps
 * the configuration row. ApplyRestore empties the business tables inside one transaction and
 * re-inserts every row under its server-side local id. It upserts users and updates the existing
 * company row in place rather than deleting them. SaveAutoUpload stores the auto-upload settings
 * that TryAutoUpload later reads back through AppConfiguration to call Upload.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using System.Net.Sockets;
using System.Text.Json;

namespace POS.Data.Services;

public sealed partial class SyncService
{
    /// <summary>
    /// Downloads data from the sync server by license mobile + password, then replaces local DB.
    /// </summary>
    public ServiceResult Restore(string ownerPassword, AppConfiguration config)
    {
        // A counter PC is turned away before any server call, so nothing is downloaded or wiped on
        // it.
        if (config.SystemMode == SystemMode.CounterClient)
        {
            return ServiceResult.Fail("Counter PC cannot restore. Use the main shop PC.");
        }

        // The mobile is trimmed before the blank check, so a value of only spaces counts as
        // missing.
        var mobileRaw = config.LicenseMobile?.Trim();
        if (string.IsNullOrWhiteSpace(mobileRaw))
        {
            return ServiceResult.Fail("License mobile is missing.");
        }

        // The password is checked for blankness but passed on untrimmed.
        if (string.IsNullOrWhiteSpace(ownerPassword))
        {
            return ServiceResult.Fail("Enter password for the license registration mobile.");
        }

        // A blank or missing location code falls back to "MAIN"; otherwise the trimmed code is
        // sent.
        var locationCode = string.IsNullOrWhiteSpace(config.LicenseLocationCode)
            ? "MAIN"
            : config.LicenseLocationCode.Trim();

        // The server is queried before anything local changes, so a rejected login or network
        // failure leaves the database as it was.
        var remote = SyncServerClient.Restore(mobileRaw, ownerPassword, locationCode);

        if (!remote.Success)
        {
            // The server's own message is shown when it sends one, with a generic text otherwise.
            return ServiceResult.Fail(remote.Message ?? "Restore failed.");
        }

        try
        {
            // Any exception while applying, such as a missing company or role row, becomes a
            // failed result instead of propagating. ApplyRestore's uncommitted transaction is
            // discarded, so the old data stays.
            ApplyRestore(remote);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail("Restore apply failed: " + ex.Message);
        }

        // A fresh context is used because ApplyRestore's context is already disposed. The restore
        // is committed by this point, so a failure here leaves restored data without the
        // timestamp.
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.First();
        cfg.CloudLastRestoreAt = DateTime.UtcNow;
        // The last-upload fingerprint is cleared so no fingerprint from before the restore stays
        // attached to the replaced data.
        cfg.CloudLastUploadFingerprint = null;
        db.SaveChanges();

        // The shop name from the payload is shown, or the word "shop" when the server sent none.
        return ServiceResult.Ok($"Restored from cloud ({remote.ShopName ?? "shop"}). Restart POS if lists look empty.");
    }

    /// <summary>
    /// Checks whether the given configuration and user may sync; upload says whether the caller
    /// wants to upload rather than download.
    /// </summary>
    public ServiceResult CanSync(AppConfiguration config, User? currentUser, bool upload)
    {
        // Counter mode is rejected first, so its message wins even when the license flag is also
        // off.
        if (config.SystemMode == SystemMode.CounterClient)
        {
            return ServiceResult.Fail("Counter PC does not sync to cloud. Use the server / main PC.");
        }

        // Sync is blocked whenever the configuration's online-sync license flag is false.
        if (!config.LicenseOnlineSyncEnabled)
        {
            return ServiceResult.Fail(
                "Cloud sync is unavailable. Activate a valid license, or open Admin → Active licence to refresh.");
        }

        // Only uploads need a user. An owner passes regardless of role, and the role name must
        // otherwise equal "Admin" ignoring case, so "admin" also passes. A user with no role
        // fails.
        if (upload && currentUser is not null)
        {
            if (!currentUser.IsOwner && !string.Equals(currentUser.Role?.RoleName, "Admin", StringComparison.OrdinalIgnoreCase))
            {
                return ServiceResult.Fail("Only Admin can upload to cloud.");
            }
        }
        else if (upload && currentUser is null)
        {
            // An upload with no logged-in user fails, while a download with no user falls through
            // to Ok.
            return ServiceResult.Fail("Login required.");
        }

        return ServiceResult.Ok();
    }

    /// <summary>
    /// Persists the auto-upload switch, interval, user name and password on the single
    /// configuration row that TryAutoUpload later reads.
    /// </summary>
    public ServiceResult SaveAutoUpload(
        bool enabled,
        int intervalMinutes,
        string adminUserName,
        string password)
    {
        // The admin name is only required when enabling, so auto upload can be switched off
        // without picking a user.
        if (enabled && string.IsNullOrWhiteSpace(adminUserName))
        {
            return ServiceResult.Fail("Select admin user name for auto upload.");
        }

        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.First();
        // Enabling is refused while the license flag on the stored row is off; disabling is always
        // allowed.
        if (enabled && !cfg.LicenseOnlineSyncEnabled)
        {
            return ServiceResult.Fail("Cloud sync is unavailable until the shop license is active.");
        }

        cfg.CloudAutoUploadEnabled = enabled;
        // Intervals outside 5 to 240 minutes are replaced by 15 rather than clamped. For example,
        // 3 becomes 15, 300 becomes 15 and 60 stays 60.
        cfg.CloudAutoUploadIntervalMinutes = intervalMinutes is < 5 or > 240 ? 15 : intervalMinutes;
        cfg.CloudAutoUploadUserName = adminUserName.Trim();
        // A blank password keeps the stored one, so the settings can be re-saved without retyping
        // it.
        if (!string.IsNullOrWhiteSpace(password))
        {
            cfg.CloudAutoUploadPassword = password.Trim();
        }

        // This check runs after the fields are assigned but before SaveChanges. A failure returns
        // without saving, and the edited tracked row is dropped with the context.
        if (enabled && string.IsNullOrWhiteSpace(cfg.CloudAutoUploadPassword))
        {
            return ServiceResult.Fail("Enter admin password to enable auto upload.");
        }

        db.SaveChanges();

        return ServiceResult.Ok(enabled
            ? "Auto upload enabled."
            : "Auto upload disabled.");
    }

    /// <summary>
    /// Performs one auto-upload pass using the credentials saved by SaveAutoUpload, delegating the
    /// transfer to Upload.
    /// </summary>
    public ServiceResult TryAutoUpload(AppConfiguration config)
    {
        // A disabled auto upload returns success, so a scheduler calling this treats it as nothing
        // to do rather than as an error.
        if (!config.CloudAutoUploadEnabled)
        {
            return ServiceResult.Ok();
        }

        if (config.SystemMode == SystemMode.CounterClient)
        {
            return ServiceResult.Fail("Counter PC skipped.");
        }

        // The stored user name is trimmed again before lookup, and the stored password is used as
        // is.
        var userName = config.CloudAutoUploadUserName?.Trim();
        var password = config.CloudAutoUploadPassword;
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
        {
            return ServiceResult.Fail("Auto upload credentials missing.");
        }

        using var db = _factory.CreateDbContext();
        // Exact name match among active users only. The role is included for the admin check
        // below, and the user is read without tracking because it is only inspected and passed on.
        var user = db.Users.Include(x => x.Role)
            .AsNoTracking()
            .FirstOrDefault(x => x.UserName == userName && x.IsActive);
        if (user is null)
        {
            return ServiceResult.Fail("Auto upload user not found.");
        }

        // This is the same owner-or-Admin rule CanSync applies to manual uploads, rechecked here
        // against the current database row.
        if (!user.IsOwner && !string.Equals(user.Role?.RoleName, "Admin", StringComparison.OrdinalIgnoreCase))
        {
            return ServiceResult.Fail("Auto upload user must be Admin.");
        }

        // The stored password and the looked-up user are handed to Upload, with forceFull false.
        return Upload(password, user, config, forceFull: false);
    }

    /// <summary>
    /// Reads the first company row without tracking and copies its settings into an anonymous
    /// object, adding the given time as syncedAt. The camelCase member names become the field names
    /// if the object is serialized.
    /// </summary>
    private static object BuildCompany(PosDbContext db, DateTime now)
    {
        var c = db.Companies.AsNoTracking().First();

        return new
        {
            shopName = c.ShopName,
            address = c.Address,
            mobile = c.Mobile,
            email = c.Email,
            currency = c.Currency,
            decimalPlaces = c.DecimalPlaces,
            invoicePrefix = c.InvoicePrefix,
            nextInvoiceNo = c.NextInvoiceNo,
            vatEnabled = c.VatEnabled,
            vatPercent = c.VatPercent,
            discountEnabled = c.DiscountEnabled,
            thankYouMessage = c.ThankYouMessage,
            syncedAt = now
        };
    }

    /// <summary>
    /// Replaces local business data with the payload in one transaction. Rows are inserted with the
    /// server's local ids as explicit keys, so foreign keys such as ItemId or SupplierId in later
    /// rows point at the restored parents.
    /// </summary>
    private void ApplyRestore(SyncServerClient.RestorePayload payload)
    {
        using var db = _factory.CreateDbContext();
        // ExecuteDelete runs its SQL immediately rather than at SaveChanges, so the transaction is
        // what binds the deletes to the inserts. If anything throws before Commit, disposing tx
        // discards the wipe as well.
        using var tx = db.Database.BeginTransaction();

        // Wipe
        db.TailorOrderOptionFlags.ExecuteDelete();
        db.TailorOrderValues.ExecuteDelete();
        db.TailorOrders.ExecuteDelete();
        db.TailorOptions.ExecuteDelete();
        db.TailorFields.ExecuteDelete();
        db.TailorCategories.ExecuteDelete();

        // Within each group, detail rows are deleted before their headers (SaleReturnDetails
        // before SaleReturns, SaleDetails before Sales, PurchaseDetails before Purchases), and
        // transactions and batches before Items. Rows that reference a parent are gone before the
        // parent is.
        db.Receipts.ExecuteDelete();
        db.Payments.ExecuteDelete();
        db.SaleReturnDetails.ExecuteDelete();
        db.SaleReturns.ExecuteDelete();
        db.SaleDetails.ExecuteDelete();
        db.Sales.ExecuteDelete();
        db.PurchaseReturnDetails.ExecuteDelete();
        db.PurchaseReturns.ExecuteDelete();
        db.PurchaseDetails.ExecuteDelete();
        db.Purchases.ExecuteDelete();
        db.StockTransactions.ExecuteDelete();
        db.ItemBatches.ExecuteDelete();
        db.Items.ExecuteDelete();
        db.Categories.ExecuteDelete();
        db.Customers.ExecuteDelete();
        db.Suppliers.ExecuteDelete();
        db.Brands.ExecuteDelete();
        db.Units.ExecuteDelete();
        // Counters are emptied only after Sales, which carry a CounterId.
        db.Counters.ExecuteDelete();
        db.CashMovements.ExecuteDelete();
        db.CashDayBalances.ExecuteDelete();
        db.Expenses.ExecuteDelete();

        // Companies, Roles and Users are not in the wipe list. The company row is updated in place
        // and only when the payload carries one. First throws if no company row exists, which
        // Restore reports as an apply failure.
        if (payload.Company is not null)
        {
            var c = db.Companies.First();
            c.ShopName = payload.Company.ShopName;
            c.Address = payload.Company.Address;
            c.Mobile = payload.Company.Mobile;
            c.Email = payload.Company.Email;
            c.Currency = payload.Company.Currency;
            c.DecimalPlaces = payload.Company.DecimalPlaces;
            c.InvoicePrefix = payload.Company.InvoicePrefix;
            c.NextInvoiceNo = payload.Company.NextInvoiceNo;
            c.VatEnabled = payload.Company.VatEnabled;
            c.VatPercent = payload.Company.VatPercent;
            c.DiscountEnabled = payload.Company.DiscountEnabled;
            c.ThankYouMessage = payload.Company.ThankYouMessage;
        }

        // Maps role names to ids ignoring case, so a payload role "ADMIN" matches a local "Admin".
        var roleByName = db.Roles.AsNoTracking().ToDictionary(x => x.RoleName, x => x.RoleId, StringComparer.OrdinalIgnoreCase);

        if (payload.Users is { Count: > 0 })
        {
            foreach (var u in payload.Users)
            {
                // An unknown role name falls back to whichever id comes first in the dictionary's
                // values. If the Roles table is empty, First throws and the whole restore rolls
                // back.
                var roleId = roleByName.TryGetValue(u.RoleName, out var rid) ? rid : roleByName.Values.First();
                // Matching is by id first and then by user name. A local user with a different id
                // but the same name is updated and keeps its local id.
                var existing = db.Users.FirstOrDefault(x => x.UserId == u.LocalUserId)
                               ?? db.Users.FirstOrDefault(x => x.UserName == u.UserName);
                if (existing is null)
                {
                    db.Users.Add(new User
                    {
                        UserId = u.LocalUserId,
                        UserName = u.UserName,
                        FullName = u.FullName,
                        Mobile = u.Mobile,
                        PasswordHash = u.PasswordHash,
                        RoleId = roleId,
                        IsOwner = u.IsOwner,
                        IsActive = u.IsActive,
                        AllowMobileApp = u.AllowMobileApp
                    });
                }
                else
                {
                    existing.UserName = u.UserName;
                    existing.FullName = u.FullName;
                    existing.Mobile = u.Mobile;
                    existing.PasswordHash = u.PasswordHash;
                    existing.RoleId = roleId;
                    existing.IsOwner = u.IsOwner;
                    existing.IsActive = u.IsActive;
                    existing.AllowMobileApp = u.AllowMobileApp;
                }
            }

            // Saves the user upserts inside the open transaction before the bulk inserts. They
            // still roll back if a later step throws before Commit.
            db.SaveChanges();
        }

        // Each payload list may be null and is then treated as empty, so that table simply stays
        // empty after the wipe.
        foreach (var b in payload.Brands ?? new List<SyncServerClient.RestoreLookup>())
        {
            // LocalBrandId is preferred and LocalId is the fallback. For example, LocalBrandId 0
            // with LocalId 7 gives BrandId 7, while both at 0 or below skips the brand.
            var id = b.LocalBrandId > 0 ? b.LocalBrandId : b.LocalId;
            if (id <= 0)
            {
                continue;
            }

            db.Brands.Add(new Brand
            {
                BrandId = id,
                Code = b.Code,
                Name = b.Name,
                IsActive = b.IsActive
            });
        }

        foreach (var u in payload.Units ?? new List<SyncServerClient.RestoreLookup>())
        {
            // Units follow the same rule as brands, using LocalUnitId when positive, then LocalId,
            // else skipping.
            var id = u.LocalUnitId > 0 ? u.LocalUnitId : u.LocalId;
            if (id <= 0)
            {
                continue;
            }

            db.Units.Add(new Unit
            {
                UnitId = id,
                Code = u.Code,
                Name = u.Name,
                IsActive = u.IsActive
            });
        }

        foreach (var c in payload.Categories ?? new List<SyncServerClient.RestoreCategory>())
        {
            db.Categories.Add(new Category
            {
                CategoryId = c.LocalCategoryId,
                Code = c.Code,
                Name = c.Name,
                IsActive = c.IsActive
            });
        }

        foreach (var c in payload.Customers ?? new List<SyncServerClient.RestoreCustomer>())
        {
            db.Customers.Add(new Customer
            {
                CustomerId = c.LocalCustomerId,
                CustomerCode = c.CustomerCode,
                CustomerName = c.CustomerName,
                Mobile = c.Mobile,
                Address = c.Address,
                OpeningBalance = c.OpeningBalance,
                IsActive = c.IsActive
            });
        }

        foreach (var s in payload.Suppliers ?? new List<SyncServerClient.RestoreSupplier>())
        {
            db.Suppliers.Add(new Supplier
            {
                SupplierId = s.LocalSupplierId,
                SupplierCode = s.SupplierCode,
                SupplierName = s.SupplierName,
                Mobile = s.Mobile,
                Address = s.Address,
                OpeningBalance = s.OpeningBalance,
                CreditLimit = s.CreditLimit,
                IsActive = s.IsActive
            });
        }

        foreach (var c in payload.Counters ?? new List<SyncServerClient.RestoreCounter>())
        {
            db.Counters.Add(new Counter
            {
                CounterId = c.LocalCounterId,
                CounterName = c.CounterName
            });
        }

        foreach (var i in payload.Items ?? new List<SyncServerClient.RestoreItem>())
        {
            // The item's CategoryId, BrandId and UnitId are copied as given, so they only resolve
            // if the matching lookup rows were in the payload with the same ids.
            db.Items.Add(new Item
            {
                ItemId = i.LocalItemId,
                ItemCode = i.ItemCode,
                Barcode = i.Barcode,
                ItemName = i.ItemName,
                CategoryId = i.LocalCategoryId,
                BrandId = i.LocalBrandId,
                UnitId = i.LocalUnitId,
                BuyPrice = i.BuyPrice,
                SalePrice = i.SalePrice,
                MinStock = i.MinStock,
                IsActive = i.IsActive
            });
        }

        foreach (var p in payload.Purchases ?? new List<SyncServerClient.RestorePurchase>())
        {
            db.Purchases.Add(new Purchase
            {
                PurchaseId = p.LocalPurchaseId,
                InvoiceNo = p.InvoiceNo,
                PurchaseDate = p.PurchaseDate,
                SupplierId = p.LocalSupplierId,
                UserId = p.LocalUserId,
                TotalAmount = p.TotalAmount,
                Remarks = p.Remarks
            });
        }

        foreach (var d in payload.PurchaseDetails ?? new List<SyncServerClient.RestorePurchaseDetail>())
        {
            db.PurchaseDetails.Add(new PurchaseDetail
            {
                PurchaseDetailId = d.LocalPurchaseDetailId,
                PurchaseId = d.LocalPurchaseId,
                ItemId = d.LocalItemId,
                Qty = d.Qty,
                BuyPrice = d.BuyPrice,
                Amount = d.Amount
            });
        }

        foreach (var t in payload.StockTransactions ?? new List<SyncServerClient.RestoreStockTransaction>())
        {
            db.StockTransactions.Add(new StockTransaction
            {
                TransactionId = t.LocalTransactionId,
                Date = t.Date,
                ItemId = t.LocalItemId,
                TransactionType = (TransactionType)t.TransactionType,
                ReferenceId = t.ReferenceId,
                QtyIn = t.QtyIn,
                QtyOut = t.QtyOut,
                Rate = t.Rate,
                Remarks = t.Remarks
            });
        }

        foreach (var c in payload.TailorCategories ?? new List<SyncServerClient.RestoreTailorCategory>())
        {
            db.TailorCategories.Add(new TailorCategory
            {
                TailorCategoryId = c.LocalTailorCategoryId,
                Name = c.Name,
                Price = c.Price,
                SortOrder = c.SortOrder,
                IsActive = c.IsActive
            });
        }

        foreach (var f in payload.TailorFields ?? new List<SyncServerClient.RestoreTailorField>())
        {
            db.TailorFields.Add(new TailorField
            {
                TailorFieldId = f.LocalTailorFieldId,
                TailorCategoryId = f.LocalTailorCategoryId,
                Name = f.Name,
                FieldType = (TailorFieldType)f.FieldType,
                IsRequired = f.IsRequired,
                SortOrder = f.SortOrder,
                IsActive = f.IsActive
            });
        }

        foreach (var o in payload.TailorOptions ?? new List<SyncServerClient.RestoreTailorOption>())
        {
            db.TailorOptions.Add(new TailorOption
            {
                TailorOptionId = o.LocalTailorOptionId,
                TailorCategoryId = o.LocalTailorCategoryId,
                Name = o.Name,
                Note = o.Note,
                SortOrder = o.SortOrder,
                IsActive = o.IsActive
            });
        }

        foreach (var s in payload.Sales ?? new List<SyncServerClient.RestoreSale>())
        {
            db.Sales.Add(new Sale
            {
                SaleId = s.LocalSaleId,
                InvoiceNo = s.InvoiceNo,
                SaleDate = s.SaleDate,
                CustomerId = s.LocalCustomerId,
                UserId = s.LocalUserId,
                CounterId = s.LocalCounterId,
                SubTotal = s.SubTotal,
                Discount = s.Discount,
                Vat = s.Vat,
                GrandTotal = s.GrandTotal,
                Paid = s.Paid,
                PaymentMethod = (PaymentMethod)s.PaymentMethod,
                Status = (SaleStatus)s.Status
            });
        }

        foreach (var d in payload.SaleDetails ?? new List<SyncServerClient.RestoreSaleDetail>())
        {
            db.SaleDetails.Add(new SaleDetail
            {
                SaleDetailId = d.LocalSaleDetailId,
                SaleId = d.LocalSaleId,
                ItemId = d.LocalItemId,
                Qty = d.Qty,
                SaleRate = d.SaleRate,
                CostRate = d.CostRate,
                Discount = d.Discount,
                Amount = d.Amount,
                Profit = d.Profit,
                LineDescription = d.LineDescription
            });
        }

        foreach (var r in payload.SaleReturns ?? new List<SyncServerClient.RestoreSaleReturn>())
        {
            db.SaleReturns.Add(new SaleReturn
            {
                SaleReturnId = r.LocalSaleReturnId,
                ReturnNo = r.ReturnNo,
                ReturnDate = r.ReturnDate,
                SaleId = r.LocalSaleId,
                UserId = r.LocalUserId,
                TotalAmount = r.TotalAmount
            });
        }

        foreach (var d in payload.SaleReturnDetails ?? new List<SyncServerClient.RestoreSaleReturnDetail>())
        {
            db.SaleReturnDetails.Add(new SaleReturnDetail
            {
                SaleReturnDetailId = d.LocalSaleReturnDetailId,
                SaleReturnId = d.LocalSaleReturnId,
                ItemId = d.LocalItemId,
                Qty = d.Qty,
                Rate = d.Rate,
                Amount = d.Amount
            });
        }

        foreach (var r in payload.Receipts ?? new List<SyncServerClient.RestoreReceipt>())
        {
            db.Receipts.Add(new Receipt
            {
                ReceiptId = r.LocalReceiptId,
                Date = r.Date,
                CustomerId = r.LocalCustomerId,
                Amount = r.Amount,
                Remarks = r.Remarks,
                UserId = r.LocalUserId
            });
        }

        foreach (var p in payload.Payments ?? new List<SyncServerClient.RestorePayment>())
        {
            db.Payments.Add(new Payment
            {
                PaymentId = p.LocalPaymentId,
                Date = p.Date,
                SupplierId = p.LocalSupplierId,
                Amount = p.Amount,
                Remarks = p.Remarks,
                UserId = p.LocalUserId
            });
        }

        foreach (var e in payload.Expenses ?? new List<SyncServerClient.RestoreExpense>())
        {
            db.Expenses.Add(new Expense
            {
                ExpenseId = e.LocalExpenseId,
                Date = e.Date,
                Title = e.Title,
                Amount = e.Amount,
                Remarks = e.Remarks,
                UserId = e.LocalUserId
            });
        }

        foreach (var d in payload.CashDayBalances ?? new List<SyncServerClient.RestoreCashDayBalance>())
        {
            db.CashDayBalances.Add(new CashDayBalance
            {
                CashDayBalanceId = d.LocalCashDayBalanceId,
                BranchCode = d.BranchCode,
                BusinessDate = d.BusinessDate.Date,
                OpeningAmount = d.OpeningAmount,
                ClosingAmount = d.ClosingAmount
            });
        }

        foreach (var m in payload.CashMovements ?? new List<SyncServerClient.RestoreCashMovement>())
        {
            db.CashMovements.Add(new CashMovement
            {
                CashMovementId = m.LocalCashMovementId,
                BranchCode = m.BranchCode,
                MovementDate = m.MovementDate,
                Kind = (CashMovementKind)m.Kind,
                Amount = m.Amount,
                Remarks = m.Remarks,
                UserId = m.LocalUserId,
                IsSystem = m.IsSystem
            });
        }

        foreach (var o in payload.TailorOrders ?? new List<SyncServerClient.RestoreTailorOrder>())
        {
            db.TailorOrders.Add(new TailorOrder
            {
                TailorOrderId = o.LocalTailorOrderId,
                OrderNo = o.OrderNo,
                CustomerId = o.LocalCustomerId,
                TailorCategoryId = o.LocalTailorCategoryId,
                DeliveryDate = o.DeliveryDate,
                Qty = o.Qty,
                UnitPrice = o.UnitPrice,
                Total = o.Total,
                Advance = o.Advance,
                Status = (TailorOrderStatus)o.Status,
                Notes = o.Notes,
                CreatedAt = o.CreatedAt,
                ReadyAt = o.ReadyAt,
                DeliveredAt = o.DeliveredAt,
                CreatedBy = o.LocalCreatedBy
            });
        }

        foreach (var v in payload.TailorOrderValues ?? new List<SyncServerClient.RestoreTailorOrderValue>())
        {
            db.TailorOrderValues.Add(new TailorOrderValue
            {
                TailorOrderValueId = v.LocalTailorOrderValueId,
                TailorOrderId = v.LocalTailorOrderId,
                TailorFieldId = v.LocalTailorFieldId,
                FieldName = v.FieldName,
                Value = v.Value
            });
        }

        foreach (var f in payload.TailorOrderOptionFlags ?? new List<SyncServerClient.RestoreTailorOrderFlag>())
        {
            db.TailorOrderOptionFlags.Add(new TailorOrderOptionFlag
            {
                TailorOrderOptionFlagId = f.LocalTailorOrderOptionFlagId,
                TailorOrderId = f.LocalTailorOrderId,
                TailorOptionId = f.LocalTailorOptionId,
                OptionName = f.OptionName,
                Selected = f.Selected
            });
        }

        // Every pending insert and the company update are written in one SaveChanges. Commit then
        // makes the wipe and the new data permanent together.
        db.SaveChanges();
        tx.Commit();
    }
}
