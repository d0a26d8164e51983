/*
 * Uploads every table of the local database to the cloud account tied to the licence mobile
 * number, as a series of HTTP batches. It first checks the sync gate, the licence mobile and the
 * admin password input. Unless a full upload is forced, it compares a fingerprint of the local
 * data with the one saved after the last upload and stops early when they match. It then sends the
 * master data, items, purchases, stock, sales and finally accounts and tailor data in one fixed
 * order. Only after every batch succeeds does it save the upload time and a fresh fingerprint in
 * the configuration row.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Models;
using POS.Core.Security;
using POS.Data;

namespace POS.Data.Services;

public sealed partial class SyncService
{
    public ServiceResult Upload(string adminPassword, User currentUser, AppConfiguration config, bool forceFull = false)
    {
        // The gate result is returned unchanged when it fails, so its message reaches the caller
        // as it is.
        var gate = CanSync(config, currentUser, true);
        if (!gate.Success) return gate;
        // The null-conditional leaves a missing mobile as null, which the next check rejects.
        // Otherwise the trimmed value is the account key sent in every batch.
        var mobile = config.LicenseMobile?.Trim();
        if (string.IsNullOrWhiteSpace(mobile))
            return ServiceResult.Fail("License mobile is missing. Activate license first.");
        if (string.IsNullOrWhiteSpace(adminPassword))
            return ServiceResult.Fail("Enter your admin password.");

        // One context serves the whole upload. Every read and the final marker update use it, and
        // it is disposed when the method returns.
        using var context = _factory.CreateDbContext();

        // With forceFull the unchanged-data check is skipped and no local password check is done
        // here. The password is still sent inside every batch.
        if (!forceFull)
        {
            // First throws if the Configurations table has no row, so at least one row must exist.
            // It is read untracked because this copy is only compared and never saved.
            var marker = context.Configurations.AsNoTracking().First();
            // All three conditions must hold to skip the upload. A first upload has a null
            // CloudLastUploadAt, and an empty saved fingerprint never matches, so both cases fall
            // through to a real upload.
            if (marker.CloudLastUploadAt != null
                && !string.IsNullOrEmpty(marker.CloudLastUploadFingerprint)
                && ComputeLocalFingerprint(context) == marker.CloudLastUploadFingerprint)
            {
                // Verify admin before short-circuiting so wrong-password
                // protection still works even when nothing would be re-uploaded.
                if (!PasswordHasher.Verify(adminPassword, currentUser.PasswordHash))
                    return ServiceResult.Fail("Wrong password.");
                // The early return posts nothing and leaves the saved time and fingerprint
                // unchanged.
                return ServiceResult.Ok("Cloud is already up to date (no local changes since last upload).");
            }
        }

        // One timestamp is taken before any query. Every record in every batch gets it as
        // updatedAt, so one upload run shares a single value.
        var now = DateTime.UtcNow;

        // A blank licence location code falls back to "MAIN". Any other value is trimmed and sent
        // with every batch.
        var locationCode = string.IsNullOrWhiteSpace(config.LicenseLocationCode) ? "MAIN" : config.LicenseLocationCode.Trim();

        // Each table is projected to an anonymous object whose property names become the payload
        // field names. Enum columns such as PaymentMethod and Status are sent as their int values.
        var sales = context.Sales.AsNoTracking()
            .Select(s => new
            {
                localSaleId = s.SaleId,
                invoiceNo = s.InvoiceNo,
                saleDate = s.SaleDate,
                localCustomerId = s.CustomerId,
                localUserId = s.UserId,
                localCounterId = s.CounterId,
                subTotal = s.SubTotal,
                discount = s.Discount,
                vat = s.Vat,
                grandTotal = s.GrandTotal,
                paid = s.Paid,
                paymentMethod = (int)s.PaymentMethod,
                status = (int)s.Status,
                updatedAt = now
            })
            .ToList();

        // All sale lines are loaded at once. The sales loop later picks out the lines that belong
        // to each chunk of sales.
        var lines = context.SaleDetails.AsNoTracking()
            .Select(d => new
            {
                localSaleDetailId = d.SaleDetailId,
                localSaleId = d.SaleId,
                localItemId = d.ItemId,
                qty = d.Qty,
                saleRate = d.SaleRate,
                costRate = d.CostRate,
                discount = d.Discount,
                amount = d.Amount,
                profit = d.Profit,
                lineDescription = d.LineDescription,
                updatedAt = now
            })
            .ToList();

        // The Select projection pulls RoleName itself. A user with no role is sent with the role
        // name "Cashier".
        var users = context.Users.Include(x => x.Role).AsNoTracking()
            .Select(u => new
            {
                localUserId = u.UserId,
                userName = u.UserName,
                fullName = u.FullName,
                mobile = u.Mobile,
                passwordHash = u.PasswordHash,
                roleName = u.Role != null ? u.Role.RoleName : "Cashier",
                isOwner = u.IsOwner,
                isActive = u.IsActive,
                allowMobileApp = u.AllowMobileApp,
                updatedAt = now
            })
            .ToList();

        var items = context.Items.AsNoTracking()
            .Select(i => new
            {
                localItemId = i.ItemId,
                itemCode = i.ItemCode,
                barcode = i.Barcode,
                itemName = i.ItemName,
                localCategoryId = i.CategoryId,
                localBrandId = i.BrandId,
                localUnitId = i.UnitId,
                buyPrice = i.BuyPrice,
                salePrice = i.SalePrice,
                minStock = i.MinStock,
                isActive = i.IsActive,
                updatedAt = now
            })
            .ToList();

        var purchases = context.Purchases.AsNoTracking()
            .Select(p => new
            {
                localPurchaseId = p.PurchaseId,
                invoiceNo = p.InvoiceNo,
                purchaseDate = p.PurchaseDate,
                localSupplierId = p.SupplierId,
                localUserId = p.UserId,
                totalAmount = p.TotalAmount,
                remarks = p.Remarks,
                updatedAt = now
            })
            .ToList();

        var purchaseDetails = context.PurchaseDetails.AsNoTracking()
            .Select(d => new
            {
                localPurchaseDetailId = d.PurchaseDetailId,
                localPurchaseId = d.PurchaseId,
                localItemId = d.ItemId,
                qty = d.Qty,
                buyPrice = d.BuyPrice,
                amount = d.Amount,
                updatedAt = now
            })
            .ToList();

        var stockTransactions = context.StockTransactions.AsNoTracking()
            .Select(t => new
            {
                localTransactionId = t.TransactionId,
                date = t.Date,
                localItemId = t.ItemId,
                transactionType = (int)t.TransactionType,
                referenceId = t.ReferenceId,
                qtyIn = t.QtyIn,
                qtyOut = t.QtyOut,
                rate = t.Rate,
                remarks = t.Remarks,
                updatedAt = now
            })
            .ToList();

        // Chunk size for the loops below. For example, 650 sales give chunks at offsets 0,
        // 300 and 600 holding 300, 300 and 50 rows.
        const int batchSize = 300;
        // Reset before any PostBatch call, so the count read in the final message starts from zero
        // for this upload.
        _batchCount = 0;

        // The company payload is built from the same context and stamped with the same timestamp
        // as the other rows.
        var companyPayload = BuildCompany(context, now);
        var categories = context.Categories.AsNoTracking()
            .Select(c => new
            {
                localCategoryId = c.CategoryId,
                code = c.Code,
                name = c.Name,
                isActive = c.IsActive,
                updatedAt = now
            })
            .ToList();
        var brands = context.Brands.AsNoTracking()
            .Select(b => new
            {
                localId = b.BrandId,
                code = b.Code,
                name = b.Name,
                isActive = b.IsActive,
                updatedAt = now
            })
            .ToList();
        var unitsPayload = context.Units.AsNoTracking()
            .Select(u => new
            {
                localId = u.UnitId,
                code = u.Code,
                name = u.Name,
                isActive = u.IsActive,
                updatedAt = now
            })
            .ToList();
        var counters = context.Counters.AsNoTracking()
            .Select(c => new
            {
                localCounterId = c.CounterId,
                counterName = c.CounterName,
                updatedAt = now
            })
            .ToList();
        var customers = context.Customers.AsNoTracking()
            .Select(c => new
            {
                localCustomerId = c.CustomerId,
                customerCode = c.CustomerCode,
                customerName = c.CustomerName,
                mobile = c.Mobile,
                address = c.Address,
                openingBalance = c.OpeningBalance,
                isActive = c.IsActive,
                updatedAt = now
            })
            .ToList();
        var suppliers = context.Suppliers.AsNoTracking()
            .Select(s => new
            {
                localSupplierId = s.SupplierId,
                supplierCode = s.SupplierCode,
                supplierName = s.SupplierName,
                mobile = s.Mobile,
                address = s.Address,
                openingBalance = s.OpeningBalance,
                creditLimit = s.CreditLimit,
                isActive = s.IsActive,
                updatedAt = now
            })
            .ToList();

        // The first request carries users, company and lookup tables together, ahead of any items
        // or transactions. If it fails, nothing else is sent.
        var masterResult = PostBatch(new
        {
            mobile,
            locationCode,
            loginUserName = currentUser.UserName,
            adminPassword,
            deviceMac = POS.Core.Licensing.DeviceIdentity.Mac(),
            users,
            company = companyPayload,
            categories,
            brands,
            units = unitsPayload,
            counters,
            customers,
            suppliers
        });
        // A failed batch returns at once, labelled with its stage. Because this happens before the
        // marker is saved, the next non-forced upload finds a changed fingerprint and sends
        // everything again.
        if (!masterResult.Success) return Fail(masterResult, "master");

        // Items are sent in slices of batchSize. With zero items the loop body never runs and no items
        // request is made.
        for (var i = 0; i < items.Count; i += batchSize)
        {
            var chunk = items.Skip(i).Take(batchSize).ToList();
            var r = PostBatch(new
            {
                mobile,
                locationCode,
                loginUserName = currentUser.UserName,
                adminPassword,
                deviceMac = POS.Core.Licensing.DeviceIdentity.Mac(),
                items = chunk
            });
            if (!r.Success) return Fail(r, "items");
        }

        for (var i = 0; i < purchases.Count; i += batchSize)
        {
            var pchunk = purchases.Skip(i).Take(batchSize).ToList();
            // A hash set of this chunk's purchase ids lets the filter below collect each
            // purchase's detail rows, so every purchase travels in the same request as its
            // details.
            var ids = pchunk.Select(x => x.localPurchaseId).ToHashSet();
            // The filter scans the full detail list once per chunk. The work therefore grows with
            // the number of chunks times the number of detail rows.
            var dchunk = purchaseDetails.Where(d => ids.Contains(d.localPurchaseId)).ToList();
            var r = PostBatch(new
            {
                mobile,
                locationCode,
                loginUserName = currentUser.UserName,
                adminPassword,
                deviceMac = POS.Core.Licensing.DeviceIdentity.Mac(),
                purchases = pchunk,
                purchaseDetails = dchunk
            });
            if (!r.Success) return Fail(r, "purchases");
        }

        // Stock transactions are chunked like items. They carry no child rows.
        for (var i = 0; i < stockTransactions.Count; i += batchSize)
        {
            var schunk = stockTransactions.Skip(i).Take(batchSize).ToList();
            var r = PostBatch(new
            {
                mobile,
                locationCode,
                loginUserName = currentUser.UserName,
                adminPassword,
                deviceMac = POS.Core.Licensing.DeviceIdentity.Mac(),
                stockTransactions = schunk
            });
            if (!r.Success) return Fail(r, "stock");
        }

        // Sales follow the same pattern as purchases. Each chunk of at most batchSize sales is
        // sent with the sale lines whose localSaleId is in that chunk.
        for (var i = 0; i < sales.Count; i += batchSize)
        {
            var chunk = sales.Skip(i).Take(batchSize).ToList();
            var saleIds = chunk.Select(s => s.localSaleId).ToHashSet();
            var lineChunk = lines.Where(d => saleIds.Contains(d.localSaleId)).ToList();
            var r = PostBatch(new
            {
                mobile,
                locationCode,
                loginUserName = currentUser.UserName,
                adminPassword,
                deviceMac = POS.Core.Licensing.DeviceIdentity.Mac(),
                sales = chunk,
                saleDetails = lineChunk
            });
            if (!r.Success) return Fail(r, "sales");
        }

        // The last request is not chunked. Returns, receipts, payments, tailor setup and orders,
        // expenses and cash records are each queried in full here and sent together in one
        // payload.
        var accountsResult = PostBatch(new
        {
            mobile,
            locationCode,
            loginUserName = currentUser.UserName,
            adminPassword,
            deviceMac = POS.Core.Licensing.DeviceIdentity.Mac(),
            saleReturns = context.SaleReturns.AsNoTracking()
                .Select(r => new
                {
                    localSaleReturnId = r.SaleReturnId,
                    returnNo = r.ReturnNo,
                    returnDate = r.ReturnDate,
                    localSaleId = r.SaleId,
                    localUserId = r.UserId,
                    totalAmount = r.TotalAmount,
                    updatedAt = now
                })
                .ToList(),
            saleReturnDetails = context.SaleReturnDetails.AsNoTracking()
                .Select(d => new
                {
                    localSaleReturnDetailId = d.SaleReturnDetailId,
                    localSaleReturnId = d.SaleReturnId,
                    localItemId = d.ItemId,
                    qty = d.Qty,
                    rate = d.Rate,
                    amount = d.Amount,
                    updatedAt = now
                })
                .ToList(),
            receipts = context.Receipts.AsNoTracking()
                .Select(r => new
                {
                    localReceiptId = r.ReceiptId,
                    date = r.Date,
                    localCustomerId = r.CustomerId,
                    amount = r.Amount,
                    remarks = r.Remarks,
                    localUserId = r.UserId,
                    updatedAt = now
                })
                .ToList(),
            payments = context.Payments.AsNoTracking()
                .Select(p => new
                {
                    localPaymentId = p.PaymentId,
                    date = p.Date,
                    localSupplierId = p.SupplierId,
                    amount = p.Amount,
                    remarks = p.Remarks,
                    localUserId = p.UserId,
                    updatedAt = now
                })
                .ToList(),
            tailorCategories = context.TailorCategories.AsNoTracking()
                .Select(c => new
                {
                    localTailorCategoryId = c.TailorCategoryId,
                    name = c.Name,
                    price = c.Price,
                    sortOrder = c.SortOrder,
                    isActive = c.IsActive,
                    updatedAt = now
                })
                .ToList(),
            tailorFields = context.TailorFields.AsNoTracking()
                .Select(f => new
                {
                    localTailorFieldId = f.TailorFieldId,
                    localTailorCategoryId = f.TailorCategoryId,
                    name = f.Name,
                    fieldType = (int)f.FieldType,
                    isRequired = f.IsRequired,
                    sortOrder = f.SortOrder,
                    isActive = f.IsActive,
                    updatedAt = now
                })
                .ToList(),
            tailorOptions = context.TailorOptions.AsNoTracking()
                .Select(o => new
                {
                    localTailorOptionId = o.TailorOptionId,
                    localTailorCategoryId = o.TailorCategoryId,
                    name = o.Name,
                    note = o.Note,
                    sortOrder = o.SortOrder,
                    isActive = o.IsActive,
                    updatedAt = now
                })
                .ToList(),
            tailorOrders = context.TailorOrders.AsNoTracking()
                .Select(o => new
                {
                    localTailorOrderId = o.TailorOrderId,
                    orderNo = o.OrderNo,
                    localCustomerId = o.CustomerId,
                    localTailorCategoryId = o.TailorCategoryId,
                    deliveryDate = o.DeliveryDate,
                    qty = o.Qty,
                    unitPrice = o.UnitPrice,
                    total = o.Total,
                    advance = o.Advance,
                    status = (int)o.Status,
                    notes = o.Notes,
                    createdAt = o.CreatedAt,
                    readyAt = o.ReadyAt,
                    deliveredAt = o.DeliveredAt,
                    localCreatedBy = o.CreatedBy,
                    updatedAt = now
                })
                .ToList(),
            tailorOrderValues = context.TailorOrderValues.AsNoTracking()
                .Select(v => new
                {
                    localTailorOrderValueId = v.TailorOrderValueId,
                    localTailorOrderId = v.TailorOrderId,
                    localTailorFieldId = v.TailorFieldId,
                    fieldName = v.FieldName,
                    value = v.Value,
                    updatedAt = now
                })
                .ToList(),
            tailorOrderOptionFlags = context.TailorOrderOptionFlags.AsNoTracking()
                .Select(f => new
                {
                    localTailorOrderOptionFlagId = f.TailorOrderOptionFlagId,
                    localTailorOrderId = f.TailorOrderId,
                    localTailorOptionId = f.TailorOptionId,
                    optionName = f.OptionName,
                    selected = f.Selected,
                    updatedAt = now
                })
                .ToList(),
            expenses = context.Expenses.AsNoTracking()
                .Select(x => new
                {
                    localExpenseId = x.ExpenseId,
                    date = x.Date,
                    title = x.Title,
                    amount = x.Amount,
                    remarks = x.Remarks,
                    localUserId = x.UserId,
                    updatedAt = now
                })
                .ToList(),
            cashDayBalances = context.CashDayBalances.AsNoTracking()
                .Select(x => new
                {
                    localCashDayBalanceId = x.CashDayBalanceId,
                    branchCode = x.BranchCode,
                    businessDate = x.BusinessDate,
                    openingAmount = x.OpeningAmount,
                    closingAmount = x.ClosingAmount,
                    updatedAt = now
                })
                .ToList(),
            cashMovements = context.CashMovements.AsNoTracking()
                .Select(x => new
                {
                    localCashMovementId = x.CashMovementId,
                    branchCode = x.BranchCode,
                    movementDate = x.MovementDate,
                    kind = (int)x.Kind,
                    amount = x.Amount,
                    remarks = x.Remarks,
                    localUserId = x.UserId,
                    isSystem = x.IsSystem,
                    updatedAt = now
                })
                .ToList()
        });
        // If this final batch fails, the marker is not updated, even though all earlier batches
        // were already accepted.
        if (!accountsResult.Success) return Fail(accountsResult, "accounts/tailor");

        // This query is tracked, unlike the untracked read at the top. That lets SaveChanges below
        // write the new time and fingerprint.
        var cfg = context.Configurations.First();
        // The upload time reported by the server is preferred. When the response has none, the
        // current UTC time is used, which is a fresh reading and not the shared now.
        cfg.CloudLastUploadAt = accountsResult.UploadedAt ?? DateTime.UtcNow;
        // The fingerprint is computed again from the same context after all batches succeed. The
        // next non-forced upload compares against this value to decide whether it can skip.
        cfg.CloudLastUploadFingerprint = ComputeLocalFingerprint(context);
        context.SaveChanges();

        // A message from the server's final response wins. Otherwise the reply states how many
        // batches _batchCount recorded.
        return ServiceResult.Ok(accountsResult.Message is null ? $"Uploaded to cloud ({_batchCount} batches)." : accountsResult.Message);
    }
}
