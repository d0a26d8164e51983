/*
 * Syncs a shop's server PC and its counter PCs by exchanging JSON over HTTP. On the server,
 * HandleHttp routes a method and path to builders that read the database and serialize the
 * catalog, the dashboard, or recent sales and purchases. It also accepts a counter's sale POST,
 * which it dedupes by an audit-log tag, checks against stock, and saves with stock-out rows in one
 * transaction. On a counter, ApplyCatalogFromJson wipes local business data and reinserts the
 * server's rows with the server's keys, then switches the PC to CounterClient mode. The history
 * importers add only invoices not already present. Every call opens and disposes its own
 * DbContext, and all JSON goes through one shared options instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Interfaces;
using POS.Core.Models;
using POS.Data;

namespace POS.Data.Services;

/// <summary>Counter ↔ main server sync over HTTP.</summary>
public sealed class LanSyncService
{
    /// <summary>
    /// Shared by every serialize and deserialize call in the class, including the anonymous objects
    /// in Fail. Output uses camelCase names and input matching ignores case, so a payload written
    /// by one PC reads back on another. For example, ShopName is written as shopName and still
    /// binds to ShopName.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Each entry point creates and disposes its own context from this factory, so no tracked
    /// entities are held between calls and concurrent requests share no context.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;

    public LanSyncService(IDbContextFactory<PosDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>Routes LAN sync requests: GET catalog, dashboard, sales, purchases; POST sale.</summary>
    public string HandleHttp(string method, string path, string? bodyJson = null)
    {
        // Normalizing first makes the exact comparisons below tolerant of case, query strings and
        // a trailing slash. For example, "API/Lan/Sync/Catalog/?x=1" becomes
        // "/api/lan/sync/catalog".
        var p = NormalizePath(path);
        // Paths outside the sync prefix get a JSON failure body rather than an exception. Every
        // branch of this method returns a serialized string, so the caller always has something to
        // send back.
        if (!p.StartsWith("/api/lan/sync", StringComparison.OrdinalIgnoreCase))
            return Fail("Unknown LAN sync path.");

        // Methods are matched case-insensitively. Each GET builder repeats its own server-mode
        // check, so routing here does not depend on this PC's role.
        if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) &&
            p == "/api/lan/sync/catalog")
            return BuildCatalogJson();

        if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) &&
            p == "/api/lan/sync/dashboard")
            return BuildDashboardJson();

        if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) &&
            p == "/api/lan/sync/sales")
            return BuildSalesHistoryJson();

        if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) &&
            p == "/api/lan/sync/purchases")
            return BuildPurchaseHistoryJson();

        // This is the only write route. The raw body goes on unchanged; a null, blank or
        // BOM-prefixed body is dealt with inside ApplyCounterSaleJson.
        if (string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase) &&
            p == "/api/lan/sync/sale")
            return ApplyCounterSaleJson(bodyJson);

        // Reached when the prefix matches but the method or sub-path does not, for example a POST
        // to /catalog or a GET to /sale.
        return Fail("Use GET catalog, dashboard, sales, purchases or POST /api/lan/sync/sale.");
    }

    /// <summary>
    /// Counter-side entry point for a pulled catalog. It reports problems through ServiceResult
    /// instead of throwing. localConfig carries this PC's own server address, counter name, port
    /// and license values, which ApplyCatalog keeps while it overwrites everything else.
    /// </summary>
    public ServiceResult ApplyCatalogFromJson(string json, AppConfiguration localConfig)
    {
        LanCatalogPayload? payload;
        // Malformed JSON becomes a failure result that carries the parser's message, so nothing is
        // deleted locally.
        try { payload = JsonSerializer.Deserialize<LanCatalogPayload>(json, Json); }
        catch (Exception ex) { return ServiceResult.Fail("Invalid catalog JSON: " + ex.Message); }

        // A server answer built by Fail deserializes here with Success false, and its message is
        // passed through. A literal JSON null gives the generic text instead.
        if (payload == null || !payload.Success)
            return ServiceResult.Fail(payload?.Message ?? "Catalog pull failed.");

        try
        {
            // ApplyCatalog runs everything inside its own transaction. If it throws, the
            // transaction is disposed without Commit and EF Core rolls back the deletes as well as
            // the inserts.
            ApplyCatalog(payload, localConfig);
            // ItemCount is the server's count of active items only, so it can be lower than the
            // number of item rows actually inserted.
            return ServiceResult.Ok($"Synced from server: {payload.ItemCount} item(s), shop «{payload.ShopName}».");
        }
        catch (Exception ex)
        {
            // The whole exception chain goes into the message, because the outer EF exception
            // alone often gives no cause.
            return ServiceResult.Fail("Apply catalog failed: " + FormatDbException(ex));
        }
    }

    /// <summary>EF Core often hides the real SQLite error in InnerException — walk all levels.</summary>
    private static string FormatDbException(Exception ex)
    {
        // Messages are collected from the outermost exception inward.
        var parts = new List<string>();
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            // Blank messages and exact repeats are skipped. For example, a chain whose messages
            // are "A", then "B", then "A" again yields only "A" and "B".
            if (!string.IsNullOrWhiteSpace(cur.Message) &&
                (parts.Count == 0 || !parts.Exists(p => string.Equals(p, cur.Message, StringComparison.Ordinal))))
                parts.Add(cur.Message.Trim());
        }

        // The result for that chain would read "A → B". If every message was blank, it falls back
        // to the outer message as it is.
        return parts.Count > 0 ? string.Join(" → ", parts) : ex.Message;
    }

    /// <summary>Delete shop catalog + sales so pull can insert with server ids (respects FK order).</summary>
    private static void ClearLocalBusinessDataForCatalogRefresh(PosDbContext db)
    {
        // ExecuteDelete runs straight against the database and bypasses the change tracker, so
        // each delete happens in this exact order. Rows that reference others go first: tailor
        // option flags and values before tailor orders, then the queue and outbox tables.
        db.TailorOrderOptionFlags.ExecuteDelete();
        db.TailorOrderValues.ExecuteDelete();
        db.TailorOrders.ExecuteDelete();
        db.EInvoiceQueues.ExecuteDelete();
        db.SmsOutbox.ExecuteDelete();

        // Sale return detail rows and return headers are removed before sale details, and sale
        // details before sale headers, so no delete is refused by a foreign key still pointing at
        // it.
        db.SaleReturnDetails.ExecuteDelete();
        db.SaleReturns.ExecuteDelete();
        db.SaleDetails.ExecuteDelete();
        db.Sales.ExecuteDelete();

        // Purchases follow the same child-before-parent order as sales: return details, returns,
        // details, then headers.
        db.PurchaseReturnDetails.ExecuteDelete();
        db.PurchaseReturns.ExecuteDelete();
        db.PurchaseDetails.ExecuteDelete();
        db.Purchases.ExecuteDelete();

        // Receipts and payments go last. This leaves the catalog tables free of any business rows
        // that refer to them, so ApplyCatalog can delete those tables next.
        db.Receipts.ExecuteDelete();
        db.Payments.ExecuteDelete();
    }

    /// <summary>
    /// Counter-side parser for the dashboard response. Bad JSON, a null payload and a failure
    /// payload all give null, so the caller cannot tell these cases apart.
    /// </summary>
    public static DashboardSnapshot? ParseDashboardJson(string json)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<LanDashboardPayload>(json, Json);
            // The property pattern is false for a null payload, so Dashboard is read only from a
            // successful response.
            return payload is { Success: true } ? payload.Dashboard : null;
        }
        catch { return null; }
    }

    // ---- Server: build catalog JSON ----
    private string BuildCatalogJson()
    {
        // A fresh context is used for this single read-only request and is disposed on return.
        using var db = _factory.CreateDbContext();
        // First needs at least one configuration row and throws InvalidOperationException if the
        // table is empty.
        var cfg = db.Configurations.AsNoTracking().First();
        // Only a SingleCounter or MainServer PC serves data. A PC in any other mode, such as
        // CounterClient after a pull, answers with a failure payload.
        if (cfg.SystemMode is not (SystemMode.SingleCounter or SystemMode.MainServer))
            return Fail("This PC is not the shop server.");

        // Only the first company row is sent.
        var company = db.Companies.AsNoTracking().First();
        // Whole tables are sent with their primary keys. The counter then reinserts rows under the
        // same ids, so references such as an item's CategoryId or a batch's ItemId still point at
        // the right rows.
        var payload = new LanCatalogPayload
        {
            Success = true,
            ShopName = company.ShopName,
            BusinessType = (int)cfg.BusinessType,
            StockMode = (int)cfg.StockMode,
            Country = cfg.Country,
            LocationCode = cfg.LicenseLocationCode,
            LocationName = cfg.LicenseLocationName,
            ShopSetupDone = cfg.ShopSetupDone,
            Company = LanCompanyDto.From(company),
            Categories = db.Categories.AsNoTracking().Select(LanCategoryDto.From).ToList(),
            Brands = db.Brands.AsNoTracking().Select(LanBrandDto.From).ToList(),
            Units = db.Units.AsNoTracking().Select(LanUnitDto.From).ToList(),
            Counters = db.Counters.AsNoTracking().Select(LanCounterDto.From).ToList(),
            Customers = db.Customers.AsNoTracking().Select(LanCustomerDto.From).ToList(),
            Suppliers = db.Suppliers.AsNoTracking().Select(LanSupplierDto.From).ToList(),
            Items = db.Items.AsNoTracking().Select(LanItemDto.From).ToList(),
            Batches = db.ItemBatches.AsNoTracking().Select(LanBatchDto.From).ToList(),
            StockRows = db.StockTransactions.AsNoTracking().Select(LanStockTxDto.From).ToList(),
            Users = db.Users.AsNoTracking()
                .Include(x => x.Role)
                .Include(x => x.MenuAccess)
                .ToList()
                .Select(LanUserDto.From).ToList()
        };
        // Only active items are counted. For example, 120 items of which 5 are inactive gives 115,
        // which is the figure the counter shows in its success message.
        payload.ItemCount = payload.Items.Count(x => x.IsActive);
        // Promotions, slabs and products are projected inline inside the query, while the other
        // tables go through the static From mappers.
        payload.Promotions = db.Promotions.AsNoTracking().Select(p => new LanPromotionDto
        {
            PromotionId = p.PromotionId,
            Code = p.Code,
            Name = p.Name,
            SlabBasis = p.SlabBasis,
            StartDate = p.StartDate,
            EndDate = p.EndDate,
            Priority = p.Priority,
            Remarks = p.Remarks,
            IsActive = p.IsActive
        }).ToList();
        payload.PromotionSlabs = db.PromotionSlabs.AsNoTracking().Select(s => new LanPromotionSlabDto
        {
            PromotionSlabId = s.PromotionSlabId,
            PromotionId = s.PromotionId,
            SeqNo = s.SeqNo,
            FromValue = s.FromValue,
            ToValue = s.ToValue,
            BenefitType = s.BenefitType,
            DiscountPct = s.DiscountPct,
            DiscountAmount = s.DiscountAmount,
            FreeItemId = s.FreeItemId,
            FreeQty = s.FreeQty
        }).ToList();
        payload.PromotionProducts = db.PromotionProducts.AsNoTracking().Select(pp => new LanPromotionProductDto
        {
            PromotionProductId = pp.PromotionProductId,
            PromotionId = pp.PromotionId,
            ItemId = pp.ItemId,
            RuleType = pp.RuleType,
            BuyQty = pp.BuyQty,
            GetQty = pp.GetQty,
            GetItemId = pp.GetItemId,
            DiscountPct = pp.DiscountPct,
            DiscountAmount = pp.DiscountAmount,
            MinLineQty = pp.MinLineQty,
            IsActive = pp.IsActive
        }).ToList();
        // The camelCase policy applies here, which matches the case-insensitive reads on the
        // counter side.
        return JsonSerializer.Serialize(payload, Json);
    }

    private string BuildDashboardJson()
    {
        // This context is used only for the mode check. The dashboard itself is computed by
        // ReportService through the same factory.
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.AsNoTracking().First();
        if (cfg.SystemMode is not (SystemMode.SingleCounter or SystemMode.MainServer))
            return Fail("This PC is not the shop server.");

        // The snapshot comes from the server's own data. The counter reads it back through
        // ParseDashboardJson.
        var snap = new ReportService(_factory, new CashService(_factory)).Dashboard();
        var payload = new LanDashboardPayload { Success = true, Dashboard = snap };
        return JsonSerializer.Serialize(payload, Json);
    }

    private string BuildSalesHistoryJson()
    {
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.AsNoTracking().First();
        if (cfg.SystemMode is not (SystemMode.SingleCounter or SystemMode.MainServer))
            return Fail("This PC is not the shop server.");

        // Only completed sales are sent: the 400 newest by SaleDate, with their details included.
        // ToList runs before the DTO mapping, so the mapping works on loaded entities in memory.
        var sales = db.Sales.AsNoTracking()
            .Include(x => x.Details)
            .Where(x => x.Status == SaleStatus.Complete)
            .OrderByDescending(x => x.SaleDate)
            .Take(400)
            .ToList()
            .Select(LanSaleDto.From)
            .ToList();

        var payload = new LanSalesPayload { Success = true, Sales = sales };
        return JsonSerializer.Serialize(payload, Json);
    }

    private string BuildPurchaseHistoryJson()
    {
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.AsNoTracking().First();
        if (cfg.SystemMode is not (SystemMode.SingleCounter or SystemMode.MainServer))
            return Fail("This PC is not the shop server.");

        // Purchases have no status filter. The 200 newest by PurchaseDate are sent, with details
        // included.
        var purchases = db.Purchases.AsNoTracking()
            .Include(x => x.Details)
            .OrderByDescending(x => x.PurchaseDate)
            .Take(200)
            .ToList()
            .Select(LanPurchaseDto.From)
            .ToList();

        var payload = new LanPurchasesPayload { Success = true, Purchases = purchases };
        return JsonSerializer.Serialize(payload, Json);
    }

    /// <summary>Import sales/GRNs from server into this PC (reports / history). Invoice duplicates skipped by invoice no.</summary>
    public ServiceResult ApplySalesHistoryFromJson(string json)
    {
        // Same parse and failure handling as the catalog pull: bad JSON or a failure payload
        // returns before any database work.
        LanSalesPayload? payload;
        try { payload = JsonSerializer.Deserialize<LanSalesPayload>(json, Json); }
        catch (Exception ex) { return ServiceResult.Fail("Invalid sales JSON: " + ex.Message); }

        if (payload == null || !payload.Success)
            return ServiceResult.Fail(payload?.Message ?? "Sales pull failed.");

        // This runs without a transaction, so each sale header is written as soon as SaveChanges
        // is called.
        using var db = _factory.CreateDbContext();
        var imported = 0;
        // A missing Sales list is treated as empty, and the result then reports 0 imported.
        foreach (var s in payload.Sales ?? new List<LanSaleDto>())
        {
            // The invoice number is the only key used for deduping, so a sale without one cannot
            // be matched and is skipped.
            if (string.IsNullOrWhiteSpace(s.InvoiceNo)) continue;
            // Because each header is saved before the next loop pass, this check also catches an
            // invoice that appears twice within the same payload.
            if (db.Sales.Any(x => x.InvoiceNo == s.InvoiceNo)) continue;

            // Customer, user and counter ids are copied as the server's ids. They match local rows
            // because a catalog pull inserts those rows under the same server keys. Status is
            // always set to Complete.
            var sale = new Sale
            {
                InvoiceNo = s.InvoiceNo,
                SaleDate = s.SaleDate,
                CustomerId = s.CustomerId,
                UserId = s.UserId,
                CounterId = s.CounterId,
                SubTotal = s.SubTotal,
                Discount = s.Discount,
                Vat = s.Vat,
                GrandTotal = s.GrandTotal,
                Paid = s.Paid,
                ChangeAmount = s.ChangeAmount,
                PaymentMethod = (PaymentMethod)s.PaymentMethod,
                Status = SaleStatus.Complete
            };
            db.Sales.Add(sale);
            // The header is saved on its own so the database assigns SaleId before the detail rows
            // below use it.
            db.SaveChanges();

            foreach (var d in s.Details ?? new List<LanSaleDetailDto>())
            {
                db.SaleDetails.Add(new SaleDetail
                {
                    SaleId = sale.SaleId,
                    ItemId = d.ItemId,
                    ItemBatchId = d.ItemBatchId,
                    Qty = d.Qty,
                    SaleRate = d.SaleRate,
                    CostRate = d.CostRate,
                    Discount = d.Discount,
                    Amount = d.Amount,
                    Profit = d.Profit,
                    LineDescription = d.LineDescription
                });
            }
            // The count is of sales, not lines. A sale with three details counts as one.
            imported++;
        }

        // Writes the detail rows of the last sale. Details of earlier sales were already written
        // by the next sale's header save.
        db.SaveChanges();
        return ServiceResult.Ok($"Imported {imported} sale(s) from server.");
    }

    public ServiceResult ApplyPurchaseHistoryFromJson(string json)
    {
        // This mirrors the sales import, using Purchases and PurchaseDetails.
        LanPurchasesPayload? payload;
        try { payload = JsonSerializer.Deserialize<LanPurchasesPayload>(json, Json); }
        catch (Exception ex) { return ServiceResult.Fail("Invalid purchase JSON: " + ex.Message); }

        if (payload == null || !payload.Success)
            return ServiceResult.Fail(payload?.Message ?? "Purchase pull failed.");

        using var db = _factory.CreateDbContext();
        var imported = 0;
        foreach (var p in payload.Purchases ?? new List<LanPurchaseDto>())
        {
            if (string.IsNullOrWhiteSpace(p.InvoiceNo)) continue;
            // Purchases are deduped by InvoiceNo against local rows, including rows saved earlier
            // in this same loop.
            if (db.Purchases.Any(x => x.InvoiceNo == p.InvoiceNo)) continue;

            var purchase = new Purchase
            {
                InvoiceNo = p.InvoiceNo,
                PurchaseDate = p.PurchaseDate,
                SupplierId = p.SupplierId,
                UserId = p.UserId,
                TotalAmount = p.TotalAmount,
                Remarks = p.Remarks
            };
            db.Purchases.Add(purchase);
            // The header is saved first so PurchaseId exists for its detail rows.
            db.SaveChanges();

            foreach (var d in p.Details ?? new List<LanPurchaseDetailDto>())
            {
                db.PurchaseDetails.Add(new PurchaseDetail
                {
                    PurchaseId = purchase.PurchaseId,
                    ItemId = d.ItemId,
                    ItemBatchId = d.ItemBatchId,
                    BatchNo = d.BatchNo,
                    ExpiryDate = d.ExpiryDate,
                    Qty = d.Qty,
                    BuyPrice = d.BuyPrice,
                    Amount = d.Amount
                });
            }
            imported++;
        }

        // Writes the details of the last purchase. The result counts purchase headers.
        db.SaveChanges();
        return ServiceResult.Ok($"Imported {imported} GRN/purchase(s) from server.");
    }

    private void ApplyCatalog(LanCatalogPayload payload, AppConfiguration localConfig)
    {
        using var db = _factory.CreateDbContext();
        // Every delete, insert and configuration change below commits together at the end. If
        // anything fails, the local database is left as it was before the pull.
        using var tx = db.Database.BeginTransaction();

        // Business rows go first because they reference the catalog tables deleted next.
        ClearLocalBusinessDataForCatalogRefresh(db);
        // Again children go before parents: promotion products and slabs before promotions,
        // batches and stock rows before items, items before categories, brands and units.
        db.PromotionProducts.ExecuteDelete();
        db.PromotionSlabs.ExecuteDelete();
        db.Promotions.ExecuteDelete();
        db.ItemBatches.ExecuteDelete();
        db.StockTransactions.ExecuteDelete();
        db.Items.ExecuteDelete();
        db.Categories.ExecuteDelete();
        db.Brands.ExecuteDelete();
        db.Units.ExecuteDelete();
        db.Customers.ExecuteDelete();
        db.Suppliers.ExecuteDelete();

        // Each counter's local NextInvoiceNo is captured by id before the counters table is
        // cleared, so the merge below can keep this PC's invoice sequence.
        var counterLocalNext = db.Counters.AsNoTracking()
            .ToDictionary(c => c.CounterId, c => c.NextInvoiceNo);
        // A second snapshot is keyed by trimmed name, ignoring case, so a counter whose id differs
        // between server and this PC can still be matched. Two local names that are equal once
        // trimmed and case is ignored make ToDictionary throw, and the pull then rolls back.
        var counterByName = db.Counters.AsNoTracking()
            .Where(c => c.CounterName != null && c.CounterName != "")
            .ToDictionary(
                c => c.CounterName!.Trim(),
                c => (c.InvoiceCode, c.NextInvoiceNo),
                StringComparer.OrdinalIgnoreCase);

        // Counters are deleted only after both snapshots are taken.
        db.Counters.ExecuteDelete();

        // The existing company row is updated in place rather than replaced, so its key stays the
        // same. Every listed field takes the server's value.
        if (payload.Company is { } co)
        {
            var local = db.Companies.First();
            local.ShopName = co.ShopName;
            local.Address = co.Address;
            local.Mobile = co.Mobile;
            local.Email = co.Email;
            local.Currency = co.Currency;
            local.DecimalPlaces = co.DecimalPlaces;
            local.InvoicePrefix = co.InvoicePrefix;
            local.NextInvoiceNo = co.NextInvoiceNo;
            local.VatEnabled = co.VatEnabled;
            local.VatPercent = co.VatPercent;
            // The DTO's DiscountEnabledBool maps back to the entity's DiscountEnabled.
            local.DiscountEnabled = co.DiscountEnabledBool;
            local.ThankYouMessage = co.ThankYouMessage;
            local.AllowAdjustRateOnInvoice = co.AllowAdjustRateOnInvoice;
            local.AddDescriptionOnInvoice = co.AddDescriptionOnInvoice;
            local.UpdateSalePriceOnInvoice = co.UpdateSalePriceOnInvoice;
            local.UpdateBuyPriceOnGrn = co.UpdateBuyPriceOnGrn;
            local.InvoiceFormat = (InvoiceFormat)co.InvoiceFormat;
        }

        // Units, brands, categories, customers and suppliers are inserted under the server's
        // explicit ids, matching the references carried by items and history.
        foreach (var u in payload.Units ?? new List<LanUnitDto>())
            db.Units.Add(new Unit { UnitId = u.UnitId, Code = u.Code, Name = u.Name, IsActive = u.IsActive });

        foreach (var b in payload.Brands ?? new List<LanBrandDto>())
            db.Brands.Add(new Brand { BrandId = b.BrandId, Code = b.Code, Name = b.Name, IsActive = b.IsActive });

        foreach (var c in payload.Categories ?? new List<LanCategoryDto>())
            db.Categories.Add(new Category { CategoryId = c.CategoryId, Code = c.Code, Name = c.Name, IsActive = c.IsActive });

        foreach (var c in payload.Customers ?? new List<LanCustomerDto>())
            db.Customers.Add(new Customer
            {
                CustomerId = c.CustomerId,
                CustomerCode = c.CustomerCode,
                CustomerName = c.CustomerName,
                Mobile = c.Mobile,
                Address = c.Address,
                OpeningBalance = c.OpeningBalance,
                IsActive = c.IsActive
            });

        foreach (var s in payload.Suppliers ?? new List<LanSupplierDto>())
            db.Suppliers.Add(new Supplier
            {
                SupplierId = s.SupplierId,
                SupplierCode = s.SupplierCode,
                SupplierName = s.SupplierName,
                Mobile = s.Mobile,
                Address = s.Address,
                OpeningBalance = s.OpeningBalance,
                CreditLimit = s.CreditLimit,
                IsActive = s.IsActive
            });

        // Each server counter is merged with what this PC knew about the same counter, by id and
        // by name.
        foreach (var c in payload.Counters ?? new List<LanCounterDto>())
        {
            // Never move a counter's invoice number backward: take the higher of server and local.
            var next = c.NextInvoiceNo;
            // For example, if the server says 40 and the local row with the same id had 35, 40 is
            // kept. Had the local row had 45, 45 would win.
            if (counterLocalNext.TryGetValue(c.CounterId, out var localNext) && localNext > next)
                next = localNext;

            // A blank server invoice code falls back to "C" plus the id. For example, counter 3
            // becomes "C3".
            var invCode = string.IsNullOrWhiteSpace(c.InvoiceCode) ? $"C{c.CounterId}" : c.InvoiceCode;
            var nameKey = c.CounterName?.Trim() ?? "";
            // A local counter with the same trimmed name overrides the invoice code when its own
            // code is not blank, and it raises next if it was further along. For example, server
            // 40, same id 35 and same name 52 gives 52.
            if (nameKey.Length > 0 && counterByName.TryGetValue(nameKey, out var sameName))
            {
                if (!string.IsNullOrWhiteSpace(sameName.InvoiceCode))
                    invCode = sameName.InvoiceCode;
                if (sameName.NextInvoiceNo > next)
                    next = sameName.NextInvoiceNo;
            }

            db.Counters.Add(new Counter
            {
                CounterId = c.CounterId,
                CounterName = c.CounterName,
                InvoiceCode = invCode,
                NextInvoiceNo = next < 1 ? 1 : next,
                InvoiceYear = c.InvoiceYear,
                IsActive = c.IsActive
            });
        }

        // The integer fields are cast straight back to their enums, the reverse of the casts in
        // LanItemDto.From.
        foreach (var i in payload.Items ?? new List<LanItemDto>())
            db.Items.Add(new Item
            {
                ItemId = i.ItemId,
                ItemCode = i.ItemCode,
                Barcode = i.Barcode,
                BarcodeType = (BarcodeType)i.BarcodeType,
                ItemName = i.ItemName,
                ItemType = (ItemType)i.ItemType,
                CategoryId = i.CategoryId,
                BrandId = i.BrandId,
                UnitId = i.UnitId,
                BuyPrice = i.BuyPrice,
                SalePrice = i.SalePrice,
                MinStock = i.MinStock,
                IsActive = i.IsActive
            });

        // Batch quantities arrive as the server's current stock, so local batch stock is replaced
        // by the server's figures.
        foreach (var b in payload.Batches ?? new List<LanBatchDto>())
            db.ItemBatches.Add(new ItemBatch
            {
                ItemBatchId = b.ItemBatchId,
                ItemId = b.ItemId,
                BatchNo = b.BatchNo,
                ExpiryDate = b.ExpiryDate,
                PurchasePrice = b.PurchasePrice,
                SalePrice = b.SalePrice,
                Qty = b.Qty
            });

        foreach (var pr in payload.Promotions ?? new List<LanPromotionDto>())
            db.Promotions.Add(new Promotion
            {
                PromotionId = pr.PromotionId,
                Code = pr.Code,
                Name = pr.Name,
                SlabBasis = pr.SlabBasis,
                StartDate = pr.StartDate,
                EndDate = pr.EndDate,
                Priority = pr.Priority,
                Remarks = pr.Remarks,
                IsActive = pr.IsActive
            });
        foreach (var s in payload.PromotionSlabs ?? new List<LanPromotionSlabDto>())
            db.PromotionSlabs.Add(new PromotionSlab
            {
                PromotionSlabId = s.PromotionSlabId,
                PromotionId = s.PromotionId,
                SeqNo = s.SeqNo,
                FromValue = s.FromValue,
                ToValue = s.ToValue,
                BenefitType = s.BenefitType,
                DiscountPct = s.DiscountPct,
                DiscountAmount = s.DiscountAmount,
                FreeItemId = s.FreeItemId,
                FreeQty = s.FreeQty
            });
        foreach (var pp in payload.PromotionProducts ?? new List<LanPromotionProductDto>())
            db.PromotionProducts.Add(new PromotionProduct
            {
                PromotionProductId = pp.PromotionProductId,
                PromotionId = pp.PromotionId,
                ItemId = pp.ItemId,
                RuleType = pp.RuleType,
                BuyQty = pp.BuyQty,
                GetQty = pp.GetQty,
                GetItemId = pp.GetItemId,
                DiscountPct = pp.DiscountPct,
                DiscountAmount = pp.DiscountAmount,
                MinLineQty = pp.MinLineQty,
                IsActive = pp.IsActive
            });

        // Stock ledger rows are copied with their server TransactionId values, which keeps the
        // sums used by GetAvailableQty in line with the server.
        foreach (var t in payload.StockRows ?? new List<LanStockTxDto>())
            db.StockTransactions.Add(new StockTransaction
            {
                TransactionId = t.TransactionId,
                Date = t.Date,
                ItemId = t.ItemId,
                TransactionType = (TransactionType)t.TransactionType,
                ReferenceId = t.ReferenceId,
                QtyIn = t.QtyIn,
                QtyOut = t.QtyOut,
                Rate = t.Rate,
                Remarks = t.Remarks
            });

        // Roles are not cleared. They are matched by name, ignoring case, and resolved to this
        // PC's local role ids. Two local role names equal apart from case would make ToDictionary
        // throw.
        var roleByName = db.Roles.AsNoTracking().ToDictionary(x => x.RoleName, x => x.RoleId, StringComparer.OrdinalIgnoreCase);
        foreach (var u in payload.Users ?? new List<LanUserDto>())
        {
            // An unknown role name falls back to whichever role the dictionary yields first. With
            // an empty Roles table, First throws and the pull rolls back.
            var roleId = roleByName.TryGetValue(u.RoleName, out var rid) ? rid : roleByName.Values.First();
            // A user is matched by id first, then by username. This lets a user whose id differs
            // locally still be updated rather than duplicated.
            var existing = db.Users.FirstOrDefault(x => x.UserId == u.UserId)
                           ?? db.Users.FirstOrDefault(x => x.UserName == u.UserName);
            if (existing == null)
            {
                // When the id is already taken, UserId 0 is passed below so the database assigns a
                // new key.
                var idConflict = db.Users.AsNoTracking().Any(x => x.UserId == u.UserId);
                var newUser = new User
                {
                    UserId = idConflict ? 0 : u.UserId,
                    UserName = u.UserName,
                    FullName = u.FullName,
                    Mobile = u.Mobile,
                    PasswordHash = u.PasswordHash,
                    RoleId = roleId,
                    IsOwner = false,
                    IsActive = u.IsActive,
                    AllowMobileApp = u.AllowMobileApp
                };
                db.Users.Add(newUser);
                // This save also writes every catalog insert queued above. It assigns the new
                // user's UserId, which the menu rows then reference.
                db.SaveChanges();
                ApplyUserMenuSlugs(db, newUser.UserId, u.MenuSlugs);
            }
            else if (!existing.IsOwner)
            {
                existing.FullName = u.FullName;
                existing.Mobile = u.Mobile;
                existing.PasswordHash = u.PasswordHash;
                existing.RoleId = roleId;
                existing.IsActive = u.IsActive;
                existing.AllowMobileApp = u.AllowMobileApp;
                ApplyUserMenuSlugs(db, existing.UserId, u.MenuSlugs);
            }
        }

        // Business type and stock mode always take the server's values. Country and location name
        // change only when the server sent a non-blank value.
        var cfg = db.Configurations.First();
        cfg.BusinessType = (BusinessType)payload.BusinessType;
        cfg.StockMode = (StockMode)payload.StockMode;
        if (!string.IsNullOrWhiteSpace(payload.Country))
            cfg.Country = payload.Country.Trim();
        // ShopSetupDone can only be raised to true here, never cleared.
        if (payload.ShopSetupDone)
            cfg.ShopSetupDone = true;
        if (!string.IsNullOrWhiteSpace(payload.LocationName))
            cfg.LicenseLocationName = payload.LocationName.Trim();
        // After a pull this PC is a counter client, so the server-mode checks in the builders will
        // refuse requests sent to it.
        cfg.SystemMode = SystemMode.CounterClient;
        // Server IP and counter name come from localConfig unless they are null. The port changes
        // only when localConfig has a positive value.
        cfg.ServerIp = localConfig.ServerIp ?? cfg.ServerIp;
        cfg.CounterName = localConfig.CounterName ?? cfg.CounterName;
        cfg.ApiPort = localConfig.ApiPort > 0 ? localConfig.ApiPort : cfg.ApiPort;
        // The license fields are taken from localConfig as they are, including null values, so the
        // server's license data never lands on this PC.
        cfg.LicenseLocationCode = localConfig.LicenseLocationCode;
        cfg.LicenseMobile = localConfig.LicenseMobile;
        cfg.LicenseKey = localConfig.LicenseKey;
        cfg.LicenseName = localConfig.LicenseName;
        cfg.LicenseValidUntil = localConfig.LicenseValidUntil;
        cfg.LicenseUsageDays = localConfig.LicenseUsageDays;
        cfg.LicenseTrustedDate = localConfig.LicenseTrustedDate;
        cfg.LicenseDeviceMac = localConfig.LicenseDeviceMac;
        cfg.Initialized = true;

        // This is called with the same context before the final save, so anything it queues
        // commits in the same transaction as the pull.
        CounterSaleService.EnsureLocalCounter(db, cfg);
        db.SaveChanges();
        tx.Commit();
    }

    // ---- Server: save sale JSON from counter ----
    private string ApplyCounterSaleJson(string? bodyJson)
    {
        // The body is cleaned before the emptiness check, so a body holding only a BOM or
        // whitespace counts as empty.
        bodyJson = NormalizeJsonBody(bodyJson);
        if (string.IsNullOrWhiteSpace(bodyJson))
            return Fail("Empty sale POST body.");

        LanCounterSalePayload? req;
        try { req = JsonSerializer.Deserialize<LanCounterSalePayload>(bodyJson, Json); }
        catch (Exception ex) { return Fail("Bad sale JSON: " + ex.Message); }

        // At least one line is required. The invoice number itself is checked further down.
        if (req == null || req.Lines == null || req.Lines.Count == 0)
            return Fail("Sale needs invoice and at least one line.");

        using var db = _factory.CreateDbContext();
        // The server-mode check comes after parsing, so malformed bodies are rejected even on a PC
        // that is not the server.
        var cfg = db.Configurations.AsNoTracking().First();
        if (cfg.SystemMode is not (SystemMode.SingleCounter or SystemMode.MainServer))
            return Fail("This PC is not the shop server.");

        // The MAC is trimmed and upper-cased before it is compared with the registered device
        // rows.
        var mac = (req.CounterMac ?? "").Trim().ToUpperInvariant();
        if (mac.Length >= 8 && !db.LanCounterDevices.Any(x => x.Mac == mac))
            return Fail("Counter MAC not registered on server. Activate counter license first.");

        // Invoice numbers are trimmed, and the trimmed form is what gets stored and compared.
        var invoice = (req.InvoiceNo ?? "").Trim();
        if (invoice.Length == 0)
            return Fail("Invoice number missing.");

        // Prefer per-push uid (logical sale). Local row ids reset / may false-dup across PCs.
        var pushUid = (req.PushUid ?? "").Trim();
        // The tag is chosen in a fixed order: a push id gives "LAN-{mac}-{pushUid}", otherwise a
        // positive LocalSaleId gives for example "LAN-{mac}-S17", otherwise invoice and total, for
        // example invoice INV-7 with total 150.5 gives "LAN-{mac}-INV-7-150.50".
        var tag = !string.IsNullOrWhiteSpace(pushUid)
            ? $"LAN-{mac}-{pushUid}"
            : req.LocalSaleId > 0 ? $"LAN-{mac}-S{req.LocalSaleId}" : $"LAN-{mac}-{invoice}-{req.GrandTotal:0.00}";
        // The tag is stored in AuditLog.Details when a sale is saved. Finding it here means this
        // sale was already accepted, so a repeat push returns success instead of saving a second
        // copy.
        if (db.AuditLogs.Any(x => x.Module == "Sale" && x.Details == tag))
        {
            // The lookup uses StartsWith, so it also finds a "-CT-" form of the invoice assigned
            // at first save. It returns the first match, falling back to the counter's own number.
            var existing = db.Sales.AsNoTracking()
                .Where(x => x.InvoiceNo.StartsWith(invoice))
                .Select(x => x.InvoiceNo)
                .FirstOrDefault();
            return JsonSerializer.Serialize(new { success = true, message = "Sale already on server.", invoiceNo = existing ?? invoice }, Json);
        }

        // The unique server invoice is chosen before the stock check and before the transaction
        // starts.
        var serverInvoice = EnsureUniqueServerInvoice(db, invoice, mac, pushUid, req.CounterName);

        if (cfg.StockMode.TracksStock())
        {
            foreach (var line in req.Lines)
            {
                // The stock check runs before any write. Too little stock therefore returns a
                // failure without saving anything.
                if (GetAvailableQty(db, line.ItemId, line.ItemBatchId) < line.Qty)
                {
                    var name = db.Items.AsNoTracking().Where(x => x.ItemId == line.ItemId).Select(x => x.ItemName).FirstOrDefault();
                    return Fail($"Insufficient stock on server for {name ?? "item"}. Sync catalog or reduce qty.");
                }
            }
        }

        // Header, details, stock-out rows, audit tag and counter bump all commit together or not
        // at all.
        using var tx = db.Database.BeginTransaction();
        try
        {
            // If the counter sent no sale date, the server's current local time is used.
            var sale = new Sale
            {
                InvoiceNo = serverInvoice,
                SaleDate = req.SaleDate ?? DateTime.Now,
                CustomerId = req.CustomerId,
                UserId = req.UserId,
                CounterId = req.CounterId,
                SubTotal = req.SubTotal,
                Discount = req.Discount,
                Vat = req.Vat,
                GrandTotal = req.GrandTotal,
                Paid = req.Paid,
                ChangeAmount = req.ChangeAmount,
                PaymentMethod = (PaymentMethod)req.PaymentMethod,
                Status = SaleStatus.Complete
            };
            db.Sales.Add(sale);
            // The header is saved first so SaleId exists for the detail rows and for the stock-out
            // references.
            db.SaveChanges();

            foreach (var line in req.Lines)
            {
                // Returning here disposes the uncommitted transaction, so the header saved above
                // is rolled back.
                if (!db.Items.Any(x => x.ItemId == line.ItemId))
                    return Fail($"Unknown item id {line.ItemId} on server.");

                // Details are added through the navigation collection, so EF fills in SaleId when
                // saving.
                sale.Details.Add(new SaleDetail
                {
                    ItemId = line.ItemId,
                    ItemBatchId = line.ItemBatchId,
                    Qty = line.Qty,
                    SaleRate = line.SaleRate,
                    CostRate = line.CostRate,
                    Discount = line.Discount,
                    Amount = line.Amount,
                    Profit = line.Profit,
                    LineDescription = line.LineDescription
                });
            }
            db.SaveChanges();

            // Stock is taken out only after the details are saved, and each ledger row references
            // the saved SaleId.
            if (cfg.StockMode.TracksStock())
            {
                foreach (var d in sale.Details)
                    ApplyStockOut(db, d.ItemId, d.ItemBatchId, d.Qty, d.CostRate, sale.SaleId);
                db.SaveChanges();
            }

            // This row is the dedup marker checked earlier. It commits in the same transaction as
            // the sale, so a failed save leaves no marker and the counter can retry.
            db.AuditLogs.Add(new AuditLog
            {
                UserId = req.UserId,
                Action = "Counter sale (LAN)",
                Module = "Sale",
                Details = tag
            });
            // The counter's own invoice number is passed here, not the server's possibly suffixed
            // one.
            BumpCounterInvoiceNo(db, req.CounterId, invoice);
            db.SaveChanges();
            tx.Commit();

            // The response carries the server's invoice number, which may include a "-CT-" suffix.
            return JsonSerializer.Serialize(new
            {
                success = true,
                message = "Sale saved on server.",
                saleId = sale.SaleId,
                invoiceNo = sale.InvoiceNo
            }, Json);
        }
        catch (Exception ex)
        {
            // The rollback undoes everything written since the transaction began, and the
            // exception message goes back to the counter.
            tx.Rollback();
            return Fail("Server sale save failed: " + ex.Message);
        }
    }

    /// <summary>Counter counters can reuse old InvoiceNo strings (e.g. …-0001) after local catalog reset.</summary>
    private static string EnsureUniqueServerInvoice(PosDbContext db, string counterInvoice, string mac, string? pushUid, string? counterName)
    {
        // If the counter's number is free on the server, it is used unchanged.
        if (!db.Sales.Any(x => x.InvoiceNo == counterInvoice))
            return counterInvoice;

        // The suffix is the first 8 characters of the push id, otherwise the last 4 of the MAC,
        // otherwise "CT". For example, INV-0001 with push id 9f3c2a7b11 becomes
        // INV-0001-CT-9f3c2a7b.
        var suffix = !string.IsNullOrWhiteSpace(pushUid)
            ? pushUid[..Math.Min(8, pushUid.Length)]
            : (mac.Length >= 4 ? mac[^4..] : "CT");
        var alt = $"{counterInvoice}-CT-{suffix}";
        // The suffixed form is used only if it is also unused on the server.
        if (!db.Sales.Any(x => x.InvoiceNo == alt))
            return alt;

        // The last resort appends the UTC time to milliseconds. This value is not checked again.
        return $"{counterInvoice}-CT-{suffix}-{DateTime.UtcNow:HHmmssfff}";
    }

    /// <summary>Takes the counter's own invoice number, not the server's "-CT-" form of it.</summary>
    private static void BumpCounterInvoiceNo(PosDbContext db, int? counterId, string counterInvoice)
    {
        // A sale without a counter id leaves every counter unchanged.
        if (counterId is not int cid) return;
        var row = db.Counters.FirstOrDefault(x => x.CounterId == cid);
        if (row == null) return;
        // The number is read from after the last hyphen. For example, "C2-0041" gives 41, so
        // NextInvoiceNo becomes at least 42. Without a hyphen, or with a non-numeric tail, nothing
        // changes.
        var noIdx = counterInvoice.LastIndexOf('-');
        // Math.Max means the counter never moves backward. The change is written by the caller's
        // SaveChanges.
        if (noIdx >= 0 && int.TryParse(counterInvoice[(noIdx + 1)..], out var n))
            row.NextInvoiceNo = Math.Max(row.NextInvoiceNo, n + 1);
    }

    private static decimal GetAvailableQty(PosDbContext db, int itemId, int? batchId)
    {
        // With a batch id, only that batch's quantity counts. A missing batch counts as 0.
        if (batchId != null)
        {
            var bid = batchId.Value;
            return db.ItemBatches.AsNoTracking().FirstOrDefault(x => x.ItemBatchId == bid)?.Qty ?? 0;
        }

        // Without a batch, all of the item's batch quantities are added up in memory after
        // loading.
        var batchSum = db.ItemBatches.AsNoTracking()
            .Where(x => x.ItemId == itemId)
            .Select(x => x.Qty)
            .ToList()
            .Sum();
        // A positive batch total is used as the stock. A total of zero or less falls through to
        // the stock ledger.
        if (batchSum > 0)
            return batchSum;

        // Ledger stock is total in minus total out. For example, 50 in and 12 out gives 38.
        var inSum = db.StockTransactions.AsNoTracking()
            .Where(x => x.ItemId == itemId)
            .Select(x => x.QtyIn)
            .ToList()
            .Sum();
        var outSum = db.StockTransactions.AsNoTracking()
            .Where(x => x.ItemId == itemId)
            .Select(x => x.QtyOut)
            .ToList()
            .Sum();
        return inSum - outSum;
    }

    private static void ApplyStockOut(PosDbContext db, int itemId, int? batchId, decimal qty, decimal rate, int saleId)
    {
        // Only a batch that exists is decremented. It is tracked, so the caller's SaveChanges
        // writes the new quantity.
        if (batchId != null)
        {
            var id = batchId.Value;
            var batch = db.ItemBatches.FirstOrDefault(x => x.ItemBatchId == id);
            if (batch != null)
                batch.Qty -= qty;
        }

        // A ledger row is always added, even when the batch was missing, with the sale as its
        // reference and the cost rate as its rate.
        db.StockTransactions.Add(new StockTransaction
        {
            Date = DateTime.Now,
            ItemId = itemId,
            ItemBatchId = batchId,
            TransactionType = TransactionType.Sale,
            ReferenceId = saleId,
            QtyOut = qty,
            Rate = rate
        });
    }

    /// <summary>Strip BOM/whitespace so a leading space or UTF-8 BOM does not break sale POST JSON.</summary>
    private static string? NormalizeJsonBody(string? body)
    {
        // Null, empty or whitespace-only bodies become null, which the caller reports as an empty
        // body.
        if (string.IsNullOrWhiteSpace(body))
            return null;
        // Whitespace is trimmed first, then a leading BOM. Any whitespace left after the BOM is
        // dropped by the slice below.
        body = body.Trim().TrimStart('\uFEFF');
        // The body is cut down to the first { through the last }. For example, xx{"a":1}yy becomes
        // {"a":1}. Without such a pair, the trimmed text is returned as it is.
        var start = body.IndexOf('{');
        var end = body.LastIndexOf('}');
        if (start >= 0 && end > start)
            return body[start..(end + 1)];
        return body;
    }

    /// <summary>
    /// Every failure has the shape {"success":false,"message":...}. Any payload class with a
    /// Success property reads it back as Success false.
    /// </summary>
    private static string Fail(string message)
        => JsonSerializer.Serialize(new { success = false, message }, Json);

    private static string NormalizePath(string path)
    {
        // A null path becomes "/". The query string is dropped and a leading slash is added if
        // missing.
        var p = (path ?? "/").Split('?')[0].Trim();
        if (!p.StartsWith('/'))
            p = "/" + p;
        // Trailing slashes are removed and the path is lower-cased. A bare "/" becomes an empty
        // string, which fails the prefix check.
        return p.TrimEnd('/').ToLowerInvariant();
    }

    private static void ApplyUserMenuSlugs(PosDbContext db, int userId, List<string>? slugs)
    {
        // Null slugs leave menu access untouched, and owners are sent with null. An empty list
        // clears all of the user's access.
        if (slugs == null) return;
        // Existing rows are deleted at once, outside the change tracker, and the replacements are
        // written at the next SaveChanges.
        db.UserMenuAccess.Where(x => x.UserId == userId).ExecuteDelete();
        // Blank slugs are skipped, and duplicates that differ only in case are collapsed before
        // insert.
        foreach (var slug in slugs.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase))
            db.UserMenuAccess.Add(new UserMenuAccess { UserId = userId, MenuSlug = slug.Trim() });
    }

    // ---------- DTOs ----------
    private sealed class LanCatalogPayload
    {
        /// <summary>
        /// Success and Message match the shape written by Fail, so a server failure deserializes
        /// here as Success false with its message.
        /// </summary>
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string ShopName { get; set; } = "";
        public int BusinessType { get; set; }
        public int StockMode { get; set; }
        /// <summary>
        /// Property defaults apply only when the JSON leaves the property out.
        /// </summary>
        public string Country { get; set; } = "Bangladesh";
        public string LocationCode { get; set; } = "MAIN";
        public string? LocationName { get; set; }
        public bool ShopSetupDone { get; set; }
        /// <summary>
        /// This is set by the server to the number of active items. It is used only in the
        /// counter's success message.
        /// </summary>
        public int ItemCount { get; set; }
        public LanCompanyDto? Company { get; set; }
        public List<LanCategoryDto>? Categories { get; set; }
        public List<LanBrandDto>? Brands { get; set; }
        public List<LanUnitDto>? Units { get; set; }
        public List<LanCounterDto>? Counters { get; set; }
        public List<LanCustomerDto>? Customers { get; set; }
        public List<LanSupplierDto>? Suppliers { get; set; }
        public List<LanItemDto>? Items { get; set; }
        public List<LanBatchDto>? Batches { get; set; }
        public List<LanStockTxDto>? StockRows { get; set; }
        public List<LanUserDto>? Users { get; set; }

        public List<LanPromotionDto>? Promotions { get; set; }

        public List<LanPromotionSlabDto>? PromotionSlabs { get; set; }

        public List<LanPromotionProductDto>? PromotionProducts { get; set; }
    }

    /// <summary>
    /// Mirrors the Promotion entity field for field, and is used both when building and when
    /// applying the catalog.
    /// </summary>
    private sealed class LanPromotionDto
    {
        public int PromotionId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// This default applies only when the property is missing from the JSON.
        /// </summary>
        public string SlabBasis { get; set; } = "AMOUNT";
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int Priority { get; set; }
        public string? Remarks { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Mirrors PromotionSlab. The nullable fields stay null when a slab does not use them.
    /// </summary>
    private sealed class LanPromotionSlabDto
    {
        public int PromotionSlabId { get; set; }
        public int PromotionId { get; set; }
        public int SeqNo { get; set; }
        public decimal FromValue { get; set; }
        public decimal? ToValue { get; set; }
        public string BenefitType { get; set; } = "PERCENT";
        public decimal? DiscountPct { get; set; }
        public decimal? DiscountAmount { get; set; }
        public int? FreeItemId { get; set; }
        public decimal? FreeQty { get; set; }
    }

    /// <summary>
    /// Mirrors PromotionProduct, keeping the server's key and its promotion and item references.
    /// </summary>
    private sealed class LanPromotionProductDto
    {
        public int PromotionProductId { get; set; }
        public int PromotionId { get; set; }
        public int ItemId { get; set; }
        public string RuleType { get; set; } = "DISCOUNT_PCT";
        public decimal BuyQty { get; set; }
        public decimal GetQty { get; set; }
        public int? GetItemId { get; set; }
        public decimal? DiscountPct { get; set; }
        public decimal? DiscountAmount { get; set; }
        public decimal MinLineQty { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Wraps the dashboard snapshot with the same success and message pair as the other payloads.
    /// </summary>
    private sealed class LanDashboardPayload
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public DashboardSnapshot? Dashboard { get; set; }
    }

    /// <summary>
    /// This is the body a counter posts to /api/lan/sync/sale.
    /// </summary>
    private sealed class LanCounterSalePayload
    {
        /// <summary>Id of this push; preferred over the reusable LocalSaleId for dedup.</summary>
        public string? PushUid { get; set; }
        public string? CounterMac { get; set; }
        public string? CounterName { get; set; }
        /// <summary>
        /// This value is used in the dedup tag only when PushUid is blank and the value is above 0.
        /// </summary>
        public int LocalSaleId { get; set; }
        public string? InvoiceNo { get; set; }
        public DateTime? SaleDate { get; set; }
        public int? CustomerId { get; set; }
        public int? UserId { get; set; }
        /// <summary>
        /// When this is null, the counter invoice bump is skipped.
        /// </summary>
        public int? CounterId { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Vat { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal Paid { get; set; }
        public decimal ChangeAmount { get; set; }
        public int PaymentMethod { get; set; }
        public List<LanCounterSaleLine>? Lines { get; set; }
    }

    /// <summary>
    /// One sale line as sent by a counter. Qty is what the stock check and the stock-out use.
    /// </summary>
    private sealed class LanCounterSaleLine
    {
        public int ItemId { get; set; }
        public int? ItemBatchId { get; set; }
        public decimal Qty { get; set; }
        public decimal SaleRate { get; set; }
        public decimal CostRate { get; set; }
        public decimal Discount { get; set; }
        public decimal Amount { get; set; }
        public decimal Profit { get; set; }
        public string? LineDescription { get; set; }
    }

    /// <summary>
    /// Carries the company settings that ApplyCatalog copies onto the counter's existing company
    /// row.
    /// </summary>
    private sealed class LanCompanyDto
    {
        public string ShopName { get; set; } = "";
        public string? Address { get; set; }
        public string? Mobile { get; set; }
        public string? Email { get; set; }
        public string Currency { get; set; } = "BDT";
        public int DecimalPlaces { get; set; } = 2;
        public string InvoicePrefix { get; set; } = "INV";
        public int NextInvoiceNo { get; set; } = 1;
        public bool VatEnabled { get; set; }
        public decimal VatPercent { get; set; }
        /// <summary>
        /// Maps to and from the entity's DiscountEnabled.
        /// </summary>
        public bool DiscountEnabledBool { get; set; }
        public string ThankYouMessage { get; set; } = "Thank you";
        public bool AllowAdjustRateOnInvoice { get; set; }
        public bool AddDescriptionOnInvoice { get; set; }
        public bool UpdateSalePriceOnInvoice { get; set; }
        public bool UpdateBuyPriceOnGrn { get; set; } = true;
        public int InvoiceFormat { get; set; }

        public static LanCompanyDto From(Company c) => new()
        {
            ShopName = c.ShopName,
            Address = c.Address,
            Mobile = c.Mobile,
            Email = c.Email,
            Currency = c.Currency,
            DecimalPlaces = c.DecimalPlaces,
            InvoicePrefix = c.InvoicePrefix,
            NextInvoiceNo = c.NextInvoiceNo,
            VatEnabled = c.VatEnabled,
            VatPercent = c.VatPercent,
            DiscountEnabledBool = c.DiscountEnabled,
            ThankYouMessage = c.ThankYouMessage,
            AllowAdjustRateOnInvoice = c.AllowAdjustRateOnInvoice,
            AddDescriptionOnInvoice = c.AddDescriptionOnInvoice,
            UpdateSalePriceOnInvoice = c.UpdateSalePriceOnInvoice,
            UpdateBuyPriceOnGrn = c.UpdateBuyPriceOnGrn,
            InvoiceFormat = (int)c.InvoiceFormat
        };
    }

    /// <summary>
    /// Category with its key, so item references stay valid after import.
    /// </summary>
    private sealed class LanCategoryDto
    {
        public int CategoryId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public static LanCategoryDto From(Category c) => new()
        {
            CategoryId = c.CategoryId,
            Code = c.Code,
            Name = c.Name,
            IsActive = c.IsActive
        };
    }

    private sealed class LanBrandDto
    {
        public int BrandId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public static LanBrandDto From(Brand b) => new()
        {
            BrandId = b.BrandId,
            Code = b.Code,
            Name = b.Name,
            IsActive = b.IsActive
        };
    }

    private sealed class LanUnitDto
    {
        public int UnitId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public static LanUnitDto From(Unit u) => new()
        {
            UnitId = u.UnitId,
            Code = u.Code,
            Name = u.Name,
            IsActive = u.IsActive
        };
    }

    private sealed class LanCounterDto
    {
        public int CounterId { get; set; }
        public string CounterName { get; set; } = "";
        /// <summary>
        /// This default covers only a missing property. A blank code is replaced with "C" plus the
        /// id in ApplyCatalog.
        /// </summary>
        public string InvoiceCode { get; set; } = "C1";
        public int NextInvoiceNo { get; set; } = 1;
        public int InvoiceYear { get; set; }
        public bool IsActive { get; set; } = true;
        public static LanCounterDto From(Counter c) => new()
        {
            CounterId = c.CounterId,
            CounterName = c.CounterName,
            InvoiceCode = c.InvoiceCode,
            NextInvoiceNo = c.NextInvoiceNo,
            InvoiceYear = c.InvoiceYear,
            IsActive = c.IsActive
        };
    }

    /// <summary>
    /// Customer with its server key, code, name, contact fields, opening balance and active flag.
    /// </summary>
    private sealed class LanCustomerDto
    {
        public int CustomerId { get; set; }
        public string CustomerCode { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string? Mobile { get; set; }
        public string? Address { get; set; }
        public decimal OpeningBalance { get; set; }
        public bool IsActive { get; set; } = true;
        public static LanCustomerDto From(Customer c) => new()
        {
            CustomerId = c.CustomerId,
            CustomerCode = c.CustomerCode,
            CustomerName = c.CustomerName,
            Mobile = c.Mobile,
            Address = c.Address,
            OpeningBalance = c.OpeningBalance,
            IsActive = c.IsActive
        };
    }

    /// <summary>
    /// Supplier with its server key, code, name, contact fields, opening balance, credit limit and
    /// active flag.
    /// </summary>
    private sealed class LanSupplierDto
    {
        public int SupplierId { get; set; }
        public string SupplierCode { get; set; } = "";
        public string SupplierName { get; set; } = "";
        public string? Mobile { get; set; }
        public string? Address { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal CreditLimit { get; set; }
        public bool IsActive { get; set; } = true;
        public static LanSupplierDto From(Supplier s) => new()
        {
            SupplierId = s.SupplierId,
            SupplierCode = s.SupplierCode,
            SupplierName = s.SupplierName,
            Mobile = s.Mobile,
            Address = s.Address,
            OpeningBalance = s.OpeningBalance,
            CreditLimit = s.CreditLimit,
            IsActive = s.IsActive
        };
    }

    /// <summary>
    /// Response wrapper for the sales history. A Fail body reads as Success false with a null list.
    /// </summary>
    private sealed class LanSalesPayload
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public List<LanSaleDto>? Sales { get; set; }
    }

    private sealed class LanPurchasesPayload
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public List<LanPurchaseDto>? Purchases { get; set; }
    }

    /// <summary>
    /// There is no sale id field. The importing side identifies sales only by InvoiceNo.
    /// </summary>
    private sealed class LanSaleDto
    {
        public string InvoiceNo { get; set; } = "";
        public DateTime SaleDate { get; set; }
        public int? CustomerId { get; set; }
        public int? UserId { get; set; }
        public int? CounterId { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Vat { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal Paid { get; set; }
        public decimal ChangeAmount { get; set; }
        public int PaymentMethod { get; set; }
        public List<LanSaleDetailDto>? Details { get; set; }

        /// <summary>
        /// Details must already be loaded, as they are by the Include in BuildSalesHistoryJson.
        /// </summary>
        public static LanSaleDto From(Sale s) => new()
        {
            InvoiceNo = s.InvoiceNo,
            SaleDate = s.SaleDate,
            CustomerId = s.CustomerId,
            UserId = s.UserId,
            CounterId = s.CounterId,
            SubTotal = s.SubTotal,
            Discount = s.Discount,
            Vat = s.Vat,
            GrandTotal = s.GrandTotal,
            Paid = s.Paid,
            ChangeAmount = s.ChangeAmount,
            PaymentMethod = (int)s.PaymentMethod,
            Details = s.Details.Select(d => LanSaleDetailDto.From(d)).ToList()
        };
    }

    private sealed class LanSaleDetailDto
    {
        public int ItemId { get; set; }
        public int? ItemBatchId { get; set; }
        public decimal Qty { get; set; }
        public decimal SaleRate { get; set; }
        public decimal CostRate { get; set; }
        public decimal Discount { get; set; }
        public decimal Amount { get; set; }
        public decimal Profit { get; set; }
        public string? LineDescription { get; set; }

        public static LanSaleDetailDto From(SaleDetail d) => new()
        {
            ItemId = d.ItemId,
            ItemBatchId = d.ItemBatchId,
            Qty = d.Qty,
            SaleRate = d.SaleRate,
            CostRate = d.CostRate,
            Discount = d.Discount,
            Amount = d.Amount,
            Profit = d.Profit,
            LineDescription = d.LineDescription
        };
    }

    /// <summary>
    /// There is no purchase id field. The importer dedupes purchases by InvoiceNo.
    /// </summary>
    private sealed class LanPurchaseDto
    {
        public string InvoiceNo { get; set; } = "";
        public DateTime PurchaseDate { get; set; }
        public int? SupplierId { get; set; }
        public int? UserId { get; set; }
        public decimal TotalAmount { get; set; }
        public string? Remarks { get; set; }
        public List<LanPurchaseDetailDto>? Details { get; set; }

        /// <summary>
        /// Needs Details loaded, as done by the Include in BuildPurchaseHistoryJson.
        /// </summary>
        public static LanPurchaseDto From(Purchase p) => new()
        {
            InvoiceNo = p.InvoiceNo,
            PurchaseDate = p.PurchaseDate,
            SupplierId = p.SupplierId,
            UserId = p.UserId,
            TotalAmount = p.TotalAmount,
            Remarks = p.Remarks,
            Details = p.Details.Select(d => LanPurchaseDetailDto.From(d)).ToList()
        };
    }

    private sealed class LanPurchaseDetailDto
    {
        public int ItemId { get; set; }
        public int? ItemBatchId { get; set; }
        public string? BatchNo { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal Qty { get; set; }
        public decimal BuyPrice { get; set; }
        public decimal Amount { get; set; }

        public static LanPurchaseDetailDto From(PurchaseDetail d) => new()
        {
            ItemId = d.ItemId,
            ItemBatchId = d.ItemBatchId,
            BatchNo = d.BatchNo,
            ExpiryDate = d.ExpiryDate,
            Qty = d.Qty,
            BuyPrice = d.BuyPrice,
            Amount = d.Amount
        };
    }

    private sealed class LanItemDto
    {
        public int ItemId { get; set; }
        public string ItemCode { get; set; } = "";
        public string? Barcode { get; set; }
        /// <summary>
        /// Enum values travel as integers and are cast back on import.
        /// </summary>
        public int BarcodeType { get; set; }
        public string ItemName { get; set; } = "";
        public int ItemType { get; set; }
        public int? CategoryId { get; set; }
        public int? BrandId { get; set; }
        public int? UnitId { get; set; }
        public decimal BuyPrice { get; set; }
        public decimal SalePrice { get; set; }
        public decimal MinStock { get; set; }
        public bool IsActive { get; set; } = true;

        public static LanItemDto From(Item i) => new()
        {
            ItemId = i.ItemId,
            ItemCode = i.ItemCode,
            Barcode = i.Barcode,
            BarcodeType = (int)i.BarcodeType,
            ItemName = i.ItemName,
            ItemType = (int)i.ItemType,
            CategoryId = i.CategoryId,
            BrandId = i.BrandId,
            UnitId = i.UnitId,
            BuyPrice = i.BuyPrice,
            SalePrice = i.SalePrice,
            MinStock = i.MinStock,
            IsActive = i.IsActive
        };
    }

    private sealed class LanBatchDto
    {
        public int ItemBatchId { get; set; }
        public int ItemId { get; set; }
        public string BatchNo { get; set; } = "";
        public DateTime? ExpiryDate { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal SalePrice { get; set; }
        /// <summary>
        /// This is the batch's current stock on the server, and it replaces the local figure.
        /// </summary>
        public decimal Qty { get; set; }
        public static LanBatchDto From(ItemBatch b) => new()
        {
            ItemBatchId = b.ItemBatchId,
            ItemId = b.ItemId,
            BatchNo = b.BatchNo,
            ExpiryDate = b.ExpiryDate,
            PurchasePrice = b.PurchasePrice,
            SalePrice = b.SalePrice,
            Qty = b.Qty
        };
    }

    /// <summary>
    /// One stock ledger row, carried with its TransactionId so the server's ledger is reproduced
    /// exactly.
    /// </summary>
    private sealed class LanStockTxDto
    {
        public int TransactionId { get; set; }
        public DateTime Date { get; set; }
        public int ItemId { get; set; }
        public int TransactionType { get; set; }
        public int? ReferenceId { get; set; }
        public decimal QtyIn { get; set; }
        public decimal QtyOut { get; set; }
        public decimal Rate { get; set; }
        public string? Remarks { get; set; }
        public static LanStockTxDto From(StockTransaction t) => new()
        {
            TransactionId = t.TransactionId,
            Date = t.Date,
            ItemId = t.ItemId,
            TransactionType = (int)t.TransactionType,
            ReferenceId = t.ReferenceId,
            QtyIn = t.QtyIn,
            QtyOut = t.QtyOut,
            Rate = t.Rate,
            Remarks = t.Remarks
        };
    }

    private sealed class LanUserDto
    {
        public int UserId { get; set; }
        public string UserName { get; set; } = "";
        public string FullName { get; set; } = "";
        public string? Mobile { get; set; }
        /// <summary>
        /// The hash is passed on as stored, so the same password works on the counter.
        /// </summary>
        public string PasswordHash { get; set; } = "";
        /// <summary>
        /// The role travels by name and is resolved to a local role id on import, with "Cashier"
        /// used when the user has no role.
        /// </summary>
        public string RoleName { get; set; } = "Cashier";
        public bool IsOwner { get; set; }
        public bool IsActive { get; set; } = true;
        public bool AllowMobileApp { get; set; }
        public List<string>? MenuSlugs { get; set; }

        /// <summary>
        /// Needs Role and MenuAccess loaded, as done by the Includes in BuildCatalogJson. Owners
        /// get null menu slugs, which leaves local access alone on import.
        /// </summary>
        public static LanUserDto From(User u) => new()
        {
            UserId = u.UserId,
            UserName = u.UserName,
            FullName = u.FullName,
            Mobile = u.Mobile,
            PasswordHash = u.PasswordHash,
            RoleName = u.Role?.RoleName ?? "Cashier",
            IsOwner = u.IsOwner,
            IsActive = u.IsActive,
            AllowMobileApp = u.AllowMobileApp,
            MenuSlugs = u.IsOwner ? null : u.MenuAccess.Select(x => x.MenuSlug).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        };
    }
}
