/*
 * Records counter sales, held sales and returns, with each public method using its own short-lived
 * context from the factory. Checkout checks the lines and stock, then either reuses a held sale
 * (keeping its invoice number) or creates a sale numbered by NextInvoice. It builds the detail
 * rows, lets LoyaltyService settle points, works out discount, VAT, grand total, paid and change,
 * and saves everything in one transaction that also covers stock-out and the audit entry. Only
 * after the commit are completed sales queued for e-invoicing and pushed to other counters.
 * CompleteHeldSale finishes a held sale using totals supplied by the caller, and ReturnSale
 * restocks returned items and then has LoyaltyService adjust points.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace POS.Data.Services;

/// <summary>Counter sales checkout, held-sale completion, and returns.</summary>
public sealed class SaleService
{
    /// <summary>
    /// Each call creates and disposes its own context, so no tracked entities carry over between
    /// operations.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;
    /// <summary>
    /// Checkout uses it to prepare points and write the ledger, and ReturnSale uses it to adjust
    /// points after a return.
    /// </summary>
    private readonly LoyaltyService _loyalty;

    public SaleService(IDbContextFactory<PosDbContext> factory, LoyaltyService loyalty)
    {
        _factory = factory;
        _loyalty = loyalty;
    }

    /// <summary>
    /// The upper bound covers the whole of the `to` day: a `to` of 14:00 on some day still includes
    /// sales up to midnight. The lower bound is not truncated. Returns at most the 500 newest
    /// sales, untracked.
    /// </summary>
    public List<Sale> GetSales(DateTime? from = null, DateTime? to = null, SaleStatus? status = null)
    {
        using var db = _factory.CreateDbContext();
        var q = db.Sales.AsNoTracking().Include(x => x.Customer).Include(x => x.User).Include(x => x.Details).ThenInclude(x => x.Item).AsQueryable();
        if (from.HasValue) q = q.Where(x => x.SaleDate >= from.Value);
        if (to.HasValue) q = q.Where(x => x.SaleDate < to.Value.Date.AddDays(1));
        if (status.HasValue) q = q.Where(x => x.Status == status.Value);
        return q.OrderByDescending(x => x.SaleDate).Take(500).ToList();
    }

    /// <summary>
    /// Loads each detail's item with its rack and bin, plus the customer, without tracking, so
    /// changes to the result are never saved. Returns null for an unknown id.
    /// </summary>
    public Sale? GetSale(int id)
    {
        using var db = _factory.CreateDbContext();
        return db.Sales.AsNoTracking().Include(x => x.Details).ThenInclude(x => x.Item).ThenInclude(x => x.Rack).Include(x => x.Details).ThenInclude(x => x.Item).ThenInclude(x => x.Bin).Include(x => x.Customer).FirstOrDefault(x => x.SaleId == id);
    }

    public SaleReturn? GetSaleReturn(int id)
    {
        using var db = _factory.CreateDbContext();
        return db.SaleReturns.AsNoTracking().Include(x => x.Sale).ThenInclude(s => s.Customer).Include(x => x.Details).ThenInclude(x => x.Item).FirstOrDefault(x => x.SaleReturnId == id);
    }

    /// <summary>
    /// Returns a result carrying the sale id and invoice number, or a failure message. The held
    /// sale is loaded and checked before the transaction starts, so those failures write nothing.
    /// </summary>
    public ServiceResult Checkout(SaleRequest request)
    {
        if (request.Lines.Count == 0)
            return ServiceResult.Fail("Add at least one item.");

        using var db = _factory.CreateDbContext();
        Sale? held = null;
        // A HeldSaleId of zero or less is treated as a new sale.
        if (request.HeldSaleId.HasValue && request.HeldSaleId.Value > 0)
        {
            held = db.Sales.Include(x => x.Details).FirstOrDefault(x => x.SaleId == request.HeldSaleId.Value);
            if (held is null)
                return ServiceResult.Fail("Held sale not found.");
            if (held.Status != SaleStatus.Hold)
                return ServiceResult.Fail("This sale is not on hold.");
        }

        // One transaction spans every SaveChanges below, so the sale, loyalty ledger, stock
        // movements and audit entry commit together. The early returns before the first save have
        // written nothing.
        var tx = db.Database.BeginTransaction();
        try
        {
            // Expects at least one configuration row and one company row. First throws if either
            // is missing, and that exception reaches the caller because only the inner block
            // catches.
            var cfg = db.Configurations.First();
            var company = db.Companies.First();
            // In counter mode, a missing counter is resolved here and written back into the
            // request.
            if (cfg.SystemMode == SystemMode.CounterClient && !request.CounterId.HasValue)
                request.CounterId = CounterSaleService.ResolveSaleCounterId(db, cfg);
            // Stock is checked only in offline-stock mode and only for completed sales, so held
            // sales never reserve or check stock.
            if (cfg.StockMode == StockMode.NotAllowed && request.Status == SaleStatus.Complete)
            {
                foreach (var line in request.Lines)
                {
                    if (GetAvailableQty(db, line.ItemId, line.ItemBatchId) < line.Qty)
                    {
                        var item = db.Items.Find(line.ItemId);
                        return ServiceResult.Fail($"Insufficient stock for {item?.ItemName ?? "item"}.");
                    }
                }
            }

            // The subtotal is the sum of the Amount values supplied with the lines; it is not
            // recomputed from quantity and rate.
            var linesSubTotal = request.Lines.Sum(x => x.Amount);
            // The requested discount is dropped to zero when the company has discounts disabled.
            var discount = company.DiscountEnabled ? request.Discount : 0;
            var loyaltyProgram = request.Status == SaleStatus.Complete
                ? db.LoyaltyPrograms.AsNoTracking().FirstOrDefault(x => x.IsActive)
                : null;

            string invoiceNo;
            Sale sale;
            // Completing a held sale keeps its invoice number and replaces all of its detail rows.
            // The loyalty fields are cleared so that PrepareSaleLoyalty recomputes them from
            // scratch.
            if (held is not null)
            {
                invoiceNo = held.InvoiceNo;
                db.SaleDetails.RemoveRange(held.Details);
                held.Details.Clear();
                held.SaleDate = DateTime.Now;
                held.CustomerId = request.CustomerId;
                held.UserId = request.UserId;
                held.CounterId = request.CounterId;
                held.SubTotal = linesSubTotal;
                held.LoyaltyPointsEarned = 0;
                held.LoyaltyPointsRedeemed = 0;
                held.LoyaltyRedeemAmount = 0;
                held.PaymentMethod = request.PaymentMethod;
                held.Status = request.Status;
                sale = held;
            }
            else
            {
                // Without a counter, NextInvoice falls back to the company-wide sequence.
                var counter = request.CounterId is int counterId
                    ? db.Counters.FirstOrDefault(x => x.CounterId == counterId)
                    : null;
                invoiceNo = NextInvoice(db, company, counter);

                sale = new Sale
                {
                    InvoiceNo = invoiceNo,
                    SaleDate = DateTime.Now,
                    CustomerId = request.CustomerId,
                    UserId = request.UserId,
                    CounterId = request.CounterId,
                    SubTotal = linesSubTotal,
                    PaymentMethod = request.PaymentMethod,
                    Status = request.Status
                };
                db.Sales.Add(sale);
            }

            foreach (var line in request.Lines)
            {
                // First throws for an unknown item id. The exception is outside the inner catch,
                // so it propagates to the caller.
                var item = db.Items.First(x => x.ItemId == line.ItemId);
                // The cost is the line's own cost if positive, otherwise the item's buy price. For
                // an in-house item sold without a batch, the in-stock batch with the earliest
                // expiry is chosen and its purchase price becomes the cost.
                var costRate = line.CostRate > 0 ? line.CostRate : item.BuyPrice;
                var batchId = line.ItemBatchId;
                if (batchId is null && item.ItemType == ItemType.Normal)
                {
                    var oldest = db.ItemBatches.Where(x => x.ItemId == item.ItemId && x.Qty > 0).OrderBy(x => x.ExpiryDate).FirstOrDefault();
                    batchId = oldest?.ItemBatchId;
                    if (oldest is not null) costRate = oldest.PurchasePrice;
                }

                // Profit is quantity times margin minus the line discount: 2 units at 50 with cost
                // 30 and discount 5 gives 2×20−5 = 35.
                sale.Details.Add(new SaleDetail
                {
                    ItemId = item.ItemId,
                    ItemBatchId = batchId,
                    Qty = line.Qty,
                    SaleRate = line.SaleRate,
                    CostRate = costRate,
                    Discount = line.Discount,
                    Amount = line.Amount,
                    Profit = Math.Round((line.Qty * (line.SaleRate - costRate)) - line.Discount, 2),
                    LineDescription = TrimLineDescription(line.LineDescription)
                });

                // When the company option is on, a completed sale copies the charged rate back as
                // the item's sale price.
                if (request.Status == SaleStatus.Complete && company.UpdateSalePriceOnInvoice && line.SaleRate >= 0 && item.SalePrice != line.SaleRate)
                    item.SalePrice = line.SaleRate;
            }

            // PrepareSaleLoyalty returns an error message or null. The sale's LoyaltyRedeemAmount
            // it leaves behind is added to the discount below.
            if (request.Status == SaleStatus.Complete && loyaltyProgram is not null)
            {
                var loyaltyError = _loyalty.PrepareSaleLoyalty(
                    db,
                    sale,
                    loyaltyProgram,
                    discount,
                    request.LoyaltyPointsToRedeem);
                if (loyaltyError is not null)
                {
                    tx.Rollback();
                    return ServiceResult.Fail(loyaltyError);
                }
            }
            else
            {
                // Asking to redeem points without an active program rejects the sale. Held sales
                // always carry zero loyalty values.
                if (request.Status == SaleStatus.Complete && request.LoyaltyPointsToRedeem > 0)
                {
                    tx.Rollback();
                    return ServiceResult.Fail("Loyalty program is not active.");
                }

                sale.LoyaltyPointsEarned = 0;
                sale.LoyaltyPointsRedeemed = 0;
                sale.LoyaltyRedeemAmount = 0;
            }

            // Example: subtotal 1000, discount 50 and redemption 20 give taxable 930. At 10% VAT,
            // vat is 93.00 and grand is 1000−70+93 = 1023.00.
            var totalDiscount = discount + sale.LoyaltyRedeemAmount;
            var taxable = Math.Max(0, linesSubTotal - totalDiscount);
            var vat = company.VatEnabled ? Math.Round(taxable * company.VatPercent / 100m, 2) : 0;
            var grand = Math.Round(linesSubTotal - totalDiscount + vat, 2);

            decimal paid;
            decimal change;
            // A held sale records a deposit clamped between 0 and grand, with no change.
            if (request.Status == SaleStatus.Hold)
            {
                paid = Math.Max(0, Math.Min(request.Paid, grand));
                change = 0;
            }
            else
            {
                // Credit keeps the paid amount as given, even below grand. Other methods record at
                // least grand, and change is the excess: paid 1100 on grand 1023 gives change 77.
                paid = request.PaymentMethod == PaymentMethod.Credit
                    ? request.Paid
                    : Math.Max(request.Paid, grand);
                change = Math.Max(0, Math.Round(paid - grand, 2));
            }

            sale.Discount = totalDiscount;
            sale.Vat = vat;
            sale.GrandTotal = grand;
            sale.Paid = paid;
            // Credit sales never record change.
            sale.ChangeAmount = request.PaymentMethod == PaymentMethod.Credit ? 0 : change;

            try
            {
                // This first save assigns SaleId. The loyalty ledger and the stock transactions'
                // ReferenceId need it.
                db.SaveChanges();

                if (request.Status == SaleStatus.Complete && loyaltyProgram is not null &&
                    (sale.LoyaltyPointsEarned > 0 || sale.LoyaltyPointsRedeemed > 0))
                {
                    // A ledger entry is written only when points were actually earned or redeemed.
                    _loyalty.WriteSaleLedger(db, sale, loyaltyProgram);
                    db.SaveChanges();
                }

                // Stock-out uses the batch stored on each detail, including one picked by earliest
                // expiry above.
                if (request.Status == SaleStatus.Complete && cfg.StockMode.TracksStock())
                {
                    foreach (var line in sale.Details)
                        ApplyStockOut(db, line.ItemId, line.ItemBatchId, line.Qty, line.CostRate, sale.SaleId);
                    db.SaveChanges();
                }

                // The audit action text distinguishes a hold, completion of a held sale, and a
                // direct completion.
                db.AuditLogs.Add(new AuditLog
                {
                    UserId = request.UserId,
                    Action = request.Status == SaleStatus.Hold ? "Sale held" : held is not null ? "Held sale completed" : "Sale completed",
                    Module = "Sale",
                    Details = invoiceNo
                });
                db.SaveChanges();
                // E-invoicing and the counter push get the factory rather than this context, and
                // run only after the commit.
                tx.Commit();
                if (request.Status == SaleStatus.Complete)
                {
                    new EInvoiceService(_factory).EnqueueCompletedSale(sale.SaleId);
                    if (cfg.SystemMode == SystemMode.CounterClient)
                        CounterLanSales.PushAfterLocalSave(_factory, sale.SaleId);
                }
                return ServiceResult.Ok("Sale saved.", sale.SaleId, invoiceNo);
            }
            catch (Exception ex)
            {
                // Rolls back every save above and reports the innermost exception's message.
                tx.Rollback();
                return ServiceResult.Fail(RootMessage(ex));
            }
        }
        finally
        {
            // Disposing without a commit leaves nothing from this call in the database.
            tx?.Dispose();
        }
    }

    /// <summary>
    /// Finishes a held sale with the discount, VAT and paid amount taken as given. Grand is
    /// recomputed from the stored subtotal: subtotal 500, discount 20 and VAT 62.40 give 542.40,
    /// and paid 600 gives change 57.60. There is no stock check, loyalty, audit entry or explicit
    /// transaction; one SaveChanges writes the sale and its stock-out.
    /// </summary>
    public ServiceResult CompleteHeldSale(int saleId, SaleRequest payment)
    {
        using var db = _factory.CreateDbContext();
        var sale = db.Sales.Include(x => x.Details).FirstOrDefault(x => x.SaleId == saleId);
        if (sale is null)
            return ServiceResult.Fail("Held sale not found.");
        if (sale.Status != SaleStatus.Hold)
            return ServiceResult.Fail("This sale is not on hold.");

        var cfg = db.Configurations.First();
        sale.PaymentMethod = payment.PaymentMethod;
        sale.Discount = payment.Discount;
        sale.Vat = payment.Vat;
        sale.Paid = payment.Paid;
        sale.GrandTotal = Math.Round(sale.SubTotal - sale.Discount + sale.Vat, 2);
        // Change is paid minus grand, floored at zero, for every payment method.
        sale.ChangeAmount = Math.Max(0, sale.Paid - sale.GrandTotal);
        sale.Status = SaleStatus.Complete;
        sale.SaleDate = DateTime.Now;

        if (cfg.StockMode.TracksStock())
        {
            foreach (var line in sale.Details)
                ApplyStockOut(db, line.ItemId, line.ItemBatchId, line.Qty, line.CostRate, sale.SaleId);
        }

        db.SaveChanges();
        new EInvoiceService(_factory).EnqueueCompletedSale(sale.SaleId);
        if (cfg.SystemMode == SystemMode.CounterClient)
            CounterLanSales.PushAfterLocalSave(_factory, sale.SaleId);
        return ServiceResult.Ok("Held sale completed.", sale.SaleId, sale.InvoiceNo);
    }

    /// <summary>
    /// Each requested line is matched by item id to the first detail of that item. The quantity
    /// must be above zero and no more than the quantity sold on that detail less what earlier
    /// returns of the sale took back. A failure returns before any save, so nothing is written.
    /// </summary>
    public ServiceResult ReturnSale(int saleId, int? userId, IReadOnlyList<(int ItemId, decimal Qty)> lines)
    {
        if (lines.Count == 0)
            return ServiceResult.Fail("Select items to return.");

        using var db = _factory.CreateDbContext();
        var sale = db.Sales.Include(x => x.Details).FirstOrDefault(x => x.SaleId == saleId);
        if (sale is null) return ServiceResult.Fail("Sale not found.");
        if (sale.Status != SaleStatus.Complete) return ServiceResult.Fail("Only completed sales can be returned.");

        // The return number is built from the local time to the second and the sale id.
        var ret = new SaleReturn { ReturnNo = $"SR-{DateTime.Now:yyyyMMddHHmmss}-{saleId}", ReturnDate = DateTime.Now, SaleId = saleId, UserId = userId };
        var cfg = db.Configurations.First();
        var returned = db.SaleReturns.AsNoTracking().Where(r => r.SaleId == saleId)
            .SelectMany(r => r.Details).Select(x => new { x.ItemId, x.Qty }).ToList();
        decimal ReturnedQty(int itemId) => returned.Where(x => x.ItemId == itemId).Sum(x => x.Qty)
            + ret.Details.Where(x => x.ItemId == itemId).Sum(x => x.Qty);
        foreach (var line in lines)
        {
            var sd = sale.Details.FirstOrDefault(x => x.ItemId == line.ItemId);
            if (sd is null || line.Qty <= 0 || line.Qty > sd.Qty - ReturnedQty(line.ItemId))
                return ServiceResult.Fail("Invalid return quantity.");

            ret.Details.Add(new SaleReturnDetail
            {
                ItemId = line.ItemId,
                ItemBatchId = sd.ItemBatchId,
                Qty = line.Qty,
                Rate = sd.SaleRate,
                Amount = Math.Round(line.Qty * sd.SaleRate, 2)
            });
            // When stock is tracked, each returned line adds an inbound movement at the original
            // cost rate and, if the detail had a batch, puts the quantity back on that batch.
            if (cfg.StockMode.TracksStock())
            {
                db.StockTransactions.Add(new StockTransaction
                {
                    Date = DateTime.Now,
                    ItemId = line.ItemId,
                    ItemBatchId = sd.ItemBatchId,
                    TransactionType = TransactionType.SaleReturn,
                    ReferenceId = saleId,
                    QtyIn = line.Qty,
                    Rate = sd.CostRate
                });
                if (sd.ItemBatchId is int batchId)
                {
                    var batch = db.ItemBatches.First(x => x.ItemBatchId == batchId);
                    batch.Qty += line.Qty;
                }
            }
        }

        ret.TotalAmount = ret.Details.Sum(x => x.Amount);
        // Compares each sold line with this return and the earlier ones. Selling 3 and returning
        // 3, at once or in parts, marks the sale Returned; returning 2 leaves it Complete.
        var fullyReturned = sale.Details.All(d => ReturnedQty(d.ItemId) >= d.Qty);
        sale.Status = fullyReturned ? SaleStatus.Returned : SaleStatus.Complete;
        db.SaleReturns.Add(ret);
        // This save assigns the return's id before the loyalty adjustments run, and the second
        // save stores those adjustments.
        db.SaveChanges();
        _loyalty.ApplyReturnAdjustments(db, sale, ret);
        db.SaveChanges();
        return ServiceResult.Ok("Sale returned.", ret.SaleReturnId, ret.ReturnNo);
    }

    /// <summary>
    /// Database errors are often wrapped, so the innermost exception usually holds the readable
    /// cause.
    /// </summary>
    private static string RootMessage(Exception ex)
    {
        while (ex.InnerException is not null)
            ex = ex.InnerException;
        return ex.Message;
    }

    /// <summary>
    /// Builds prefix, two-digit year, counter code and a seven-digit number. With the default
    /// prefix, counter 2 and next 42, this gives "IN-yy-C2-0000042" with yy as the year. Changes to
    /// the counter or company are tracked and saved with the sale.
    /// </summary>
    private static string NextInvoice(PosDbContext db, Company company, Counter? counter)
    {
        var prefix = string.IsNullOrWhiteSpace(company.InvoicePrefix) ? "IN" : company.InvoicePrefix.Trim();
        var year = int.Parse(DateTime.Now.ToString("yy"));
        var code = counter?.InvoiceCode;
        // The code is the counter's InvoiceCode, else "C" plus the counter id, or "C1" when there
        // is no counter.
        if (string.IsNullOrWhiteSpace(code))
            code = counter is null ? "C1" : $"C{counter.CounterId}";

        if (counter is not null)
        {
            // Only a counter's sequence restarts at 1 when the year changes; the company sequence
            // keeps counting.
            if (counter.InvoiceYear != year)
            {
                counter.InvoiceYear = year;
                counter.NextInvoiceNo = 1;
            }
            if (string.IsNullOrWhiteSpace(counter.InvoiceCode))
                counter.InvoiceCode = code;
        }

        // Loads every existing invoice number and steps past any candidate already taken. After
        // the loop, next is one past the number used, which is the value stored.
        var existing = db.Sales.AsNoTracking().Select(x => x.InvoiceNo).ToHashSet();
        var next = counter is null ? Math.Max(company.NextInvoiceNo, 1) : Math.Max(counter.NextInvoiceNo, 1);
        string candidate;
        do
        {
            candidate = $"{prefix}-{year:D2}-{code}-{next:0000000}";
            next++;
        }
        while (existing.Contains(candidate));

        if (counter is not null) counter.NextInvoiceNo = next;
        else
        {
            company.InvoicePrefix = prefix;
            company.NextInvoiceNo = next;
        }

        return candidate;
    }

    /// <summary>
    /// With a batch, returns that batch's quantity, or 0 if the batch is missing. Otherwise it sums
    /// all of the item's batches and, only if that sum is not positive, falls back to inbound minus
    /// outbound stock movements: in 10 and out 4 gives 6.
    /// </summary>
    private static decimal GetAvailableQty(PosDbContext db, int itemId, int? batchId)
    {
        if (batchId.HasValue)
            return db.ItemBatches.Where(x => x.ItemBatchId == batchId).Select(x => x.Qty).FirstOrDefault();

        var fromBatches = db.ItemBatches.Where(x => x.ItemId == itemId).Select(x => x.Qty).ToList().Sum();
        if (fromBatches > 0) return fromBatches;

        var txIn = db.StockTransactions.Where(x => x.ItemId == itemId).Select(x => x.QtyIn).ToList().Sum();
        var txOut = db.StockTransactions.Where(x => x.ItemId == itemId).Select(x => x.QtyOut).ToList().Sum();
        return txIn - txOut;
    }

    /// <summary>
    /// Decrements the batch when it exists, and always records an outbound Sale movement that
    /// refers to the sale.
    /// </summary>
    private static void ApplyStockOut(PosDbContext db, int itemId, int? batchId, decimal qty, decimal rate, int saleId)
    {
        if (batchId.HasValue)
        {
            var batch = db.ItemBatches.FirstOrDefault(x => x.ItemBatchId == batchId);
            if (batch is not null)
                batch.Qty -= qty;
        }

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

    /// <summary>
    /// Blank text becomes null. Other text is trimmed and cut to its first 100 characters.
    /// </summary>
    private static string? TrimLineDescription(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var t = value.Trim();
        return t.Length <= 100 ? t : t[..100];
    }
}
