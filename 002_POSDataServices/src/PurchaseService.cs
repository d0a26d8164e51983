/*
 * Records goods received from suppliers and goods sent back to them, and moves GRN lines to and
 * from CSV text. SavePurchase and SaveVendorReturn both validate with CheckLines first. They then
 * write one detail row and one stock ledger row per line, and adjust the named item batch when a
 * line carries a batch number. Each public method opens its own context from the factory, so no
 * tracked entities carry over between calls. GrnCsvTemplate, ExportGrnCsvForSupplier and
 * ImportGrnLinesFromCsv share one column layout, so an exported file can be filled in and read
 * back as purchase lines.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace POS.Data.Services;

/// <summary>Goods received (GRN) into stock and batches, and returns to the vendor.</summary>
public sealed class PurchaseService
{
    /// <summary>
    /// Column order matches the indexes ImportGrnLinesFromCsv reads: 0 code, 2 batch, 3 expiry, 4
    /// quantity, 5 buy price; the name column is written but not read back.
    /// </summary>
    private const string GrnCsvHeader = "ItemCode,ItemName,BatchNo,ExpiryDate,Qty,BuyPrice";
    private readonly IDbContextFactory<PosDbContext> _factory;

    public PurchaseService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    /// <summary>
    /// Returns the first failing message, or null when all lines pass; an empty list is reported
    /// before any quantity or price check, and a buy price of zero is accepted.
    /// </summary>
    private static string? CheckLines(PurchaseRequest request)
    {
        if (request.Lines.Count == 0) return "Add at least one item.";
        if (request.Lines.Any(x => x.Qty <= 0)) return "Quantity must be greater than zero.";
        if (request.Lines.Any(x => x.BuyPrice < 0)) return "Buy price cannot be negative.";
        return null;
    }

    /// <summary>Each line adds stock on the ledger and, with a batch number, to that batch (made when new).</summary>
    public ServiceResult SavePurchase(PurchaseRequest request)
    {
        if (CheckLines(request) is { } error) return ServiceResult.Fail(error);
        using var db = _factory.CreateDbContext();
        // The transaction spans the header save below and every line save; an early return
        // disposes it uncommitted, so the purchase header already saved is rolled back with it.
        using var tx = db.Database.BeginTransaction();
        // The company row's UpdateBuyPriceOnGrn setting decides, per line below, whether the GRN
        // price overwrites the item's stored buy price.
        var company = db.Companies.First();
        // A blank invoice number is replaced by one built from the current time to the second; a
        // given one is trimmed.
        var invoiceNo = string.IsNullOrWhiteSpace(request.InvoiceNo) ? $"GRN-{DateTime.Now:yyyyMMddHHmmss}" : request.InvoiceNo.Trim();
        // The total rounds each line to 2 places before summing, with decimal Math.Round's default
        // half-to-even rule, e.g. 2.5 × 3.333 = 8.3325 → 8.33.
        var purchase = new Purchase
        {
            InvoiceNo = invoiceNo, PurchaseDate = request.PurchaseDate, SupplierId = request.SupplierId, UserId = request.UserId,
            Remarks = request.Remarks, TotalAmount = request.Lines.Sum(x => Math.Round(x.Qty * x.BuyPrice, 2))
        };
        db.Purchases.Add(purchase);
        // Saved now so PurchaseId is generated and can be used as the ReferenceId of each ledger
        // row added in the loop.
        db.SaveChanges();
        foreach (var line in request.Lines)
        {
            var item = db.Items.FirstOrDefault(x => x.ItemId == line.ItemId);
            if (item is null) return ServiceResult.Fail($"Unknown item id {line.ItemId}.");
            int? batchId = null;
            if (!string.IsNullOrWhiteSpace(line.BatchNo))
            {
                // Batch numbers are matched per item on the trimmed text, so the same batch number
                // under two items gives two separate batches.
                var batchNo = line.BatchNo.Trim();
                var batch = db.ItemBatches.FirstOrDefault(x => x.ItemId == item.ItemId && x.BatchNo == batchNo);
                if (batch is null) db.ItemBatches.Add(batch = new ItemBatch { ItemId = item.ItemId, BatchNo = batchNo });
                // An existing batch accumulates quantity, takes the latest buy price and the
                // item's current sale price, and keeps its expiry when the line gives none.
                batch.Qty += line.Qty;
                batch.PurchasePrice = line.BuyPrice;
                batch.SalePrice = item.SalePrice;
                batch.ExpiryDate = line.ExpiryDate ?? batch.ExpiryDate;
                // Saving here assigns ItemBatchId to a newly added batch so the detail and ledger
                // rows can point at it.
                db.SaveChanges();
                batchId = batch.ItemBatchId;
            }
            purchase.Details.Add(new PurchaseDetail
            {
                ItemId = item.ItemId, ItemBatchId = batchId, BatchNo = line.BatchNo, ExpiryDate = line.ExpiryDate,
                Qty = line.Qty, BuyPrice = line.BuyPrice, Amount = Math.Round(line.Qty * line.BuyPrice, 2)
            });
            db.StockTransactions.Add(new StockTransaction
            {
                Date = DateTime.Now, ItemId = item.ItemId, ItemBatchId = batchId, TransactionType = TransactionType.Purchase,
                ReferenceId = purchase.PurchaseId, QtyIn = line.Qty, Rate = line.BuyPrice, Remarks = invoiceNo
            });
            // The item was loaded with tracking, so this price change is stored by the final
            // SaveChanges.
            if (company.UpdateBuyPriceOnGrn) item.BuyPrice = line.BuyPrice;
        }
        db.AuditLogs.Add(new AuditLog { UserId = request.UserId, Action = "GRN saved", Module = "Purchase", Details = invoiceNo });
        // Stores the details, ledger rows, item price changes and audit row together before the
        // commit makes the whole GRN permanent.
        db.SaveChanges();
        tx.Commit();
        return ServiceResult.Ok("GRN saved.", purchase.PurchaseId, invoiceNo);
    }

    /// <summary>Sends stock back: no line may take more than is on hand (in its batch, when it names one).</summary>
    public ServiceResult SaveVendorReturn(PurchaseRequest request)
    {
        if (CheckLines(request) is { } error) return ServiceResult.Fail(error);
        using var db = _factory.CreateDbContext();
        // A snapshot of ledger totals taken before this return; it decides the available quantity
        // for lines that name no batch.
        var onHand = StockService.OnHand(db);
        // The return number is time-based; PurchaseId links to the purchase with a matching
        // invoice number, and is null when none is given or none matches.
        var ret = new PurchaseReturn
        {
            ReturnNo = $"PR-{DateTime.Now:yyyyMMddHHmmss}", ReturnDate = request.PurchaseDate, SupplierId = request.SupplierId, UserId = request.UserId,
            PurchaseId = string.IsNullOrWhiteSpace(request.InvoiceNo) ? null
                : db.Purchases.Where(x => x.InvoiceNo == request.InvoiceNo.Trim()).Select(x => (int?)x.PurchaseId).FirstOrDefault()
        };
        foreach (var line in request.Lines)
        {
            var item = db.Items.AsNoTracking().FirstOrDefault(x => x.ItemId == line.ItemId);
            if (item is null) return ServiceResult.Fail($"Unknown item id {line.ItemId}.");
            var batch = string.IsNullOrWhiteSpace(line.BatchNo) ? null
                : db.ItemBatches.FirstOrDefault(x => x.ItemId == item.ItemId && x.BatchNo == line.BatchNo.Trim());
            // With a batch the limit is that batch's quantity, otherwise the item's ledger total,
            // e.g. 12 on hand and a line of 15 fails with "Only 12 of …".
            var available = batch?.Qty ?? onHand.GetValueOrDefault(item.ItemId);
            // No SaveChanges has run yet in this method, so failing here stores nothing from
            // earlier lines, including batch decrements.
            if (line.Qty > available) return ServiceResult.Fail($"Only {available:0.##} of {item.ItemName} in stock.");
            // The batch was loaded with tracking, so the decrement is stored with the return.
            if (batch is not null) batch.Qty -= line.Qty;
            ret.Details.Add(new PurchaseReturnDetail
            {
                ItemId = item.ItemId, ItemBatchId = batch?.ItemBatchId, Qty = line.Qty, Rate = line.BuyPrice, Amount = Math.Round(line.Qty * line.BuyPrice, 2)
            });
            db.StockTransactions.Add(new StockTransaction
            {
                Date = DateTime.Now, ItemId = item.ItemId, ItemBatchId = batch?.ItemBatchId, TransactionType = TransactionType.PurchaseReturn,
                QtyOut = line.Qty, Rate = line.BuyPrice, Remarks = ret.ReturnNo
            });
        }
        ret.TotalAmount = ret.Details.Sum(x => x.Amount);
        db.PurchaseReturns.Add(ret);
        db.SaveChanges();
        // Ledger rows were added before the return had an id; after the first save they are found
        // among the tracked rows by their ReturnNo remark and given ReferenceId, which needs the
        // second save.
        foreach (var t in db.StockTransactions.Local.Where(x => x.Remarks == ret.ReturnNo)) t.ReferenceId = ret.PurchaseReturnId;
        db.SaveChanges();
        return ServiceResult.Ok("Vendor return saved.", ret.PurchaseReturnId, ret.ReturnNo);
    }

    /// <summary>
    /// The same date filter and order as the export, cut to the newest 500.
    /// </summary>
    public List<Purchase> GetPurchases(DateTime from, DateTime to) => ExportPurchases(from, to).Take(500).ToList();

    public List<Purchase> ExportPurchases(DateTime from, DateTime to)
    {
        using var db = _factory.CreateDbContext();
        // Whole days are included: from midnight of the start date up to, but not including,
        // midnight after the end date.
        return db.Purchases.AsNoTracking().Include(x => x.Supplier)
            .Where(x => x.PurchaseDate >= from.Date && x.PurchaseDate < to.Date.AddDays(1))
            .OrderByDescending(x => x.PurchaseDate).ThenByDescending(x => x.PurchaseId).ToList();
    }

    public Purchase? GetPurchase(int id)
    {
        using var db = _factory.CreateDbContext();
        return db.Purchases.AsNoTracking().Include(x => x.Supplier).Include(x => x.Details).ThenInclude(x => x.Item).FirstOrDefault(x => x.PurchaseId == id);
    }

    public List<PurchaseReturn> GetPurchaseReturns(DateTime from, DateTime to) => ExportPurchaseReturns(from, to).Take(500).ToList();

    public List<PurchaseReturn> ExportPurchaseReturns(DateTime from, DateTime to)
    {
        using var db = _factory.CreateDbContext();
        return db.PurchaseReturns.AsNoTracking().Include(x => x.Supplier).Include(x => x.Purchase).ThenInclude(x => x!.Supplier)
            .Where(x => x.ReturnDate >= from.Date && x.ReturnDate < to.Date.AddDays(1))
            .OrderByDescending(x => x.ReturnDate).ThenByDescending(x => x.PurchaseReturnId).ToList();
    }

    public PurchaseReturn? GetPurchaseReturn(int id)
    {
        using var db = _factory.CreateDbContext();
        return db.PurchaseReturns.AsNoTracking().Include(x => x.Supplier).Include(x => x.Purchase)
            .Include(x => x.Details).ThenInclude(x => x.Item).FirstOrDefault(x => x.PurchaseReturnId == id);
    }

    /// <summary>
    /// Header plus one sample row, separated by CRLF, as a starting file for import.
    /// </summary>
    public string GrnCsvTemplate() => GrnCsvHeader + "\r\n" + Csv.Line("1001", "Sample item", "B-01", DateTime.Today.AddYears(1), 10m, 80m);

    /// <summary>The supplier's items with their last buy price, quantity left blank to fill in.</summary>
    public string ExportGrnCsvForSupplier(int supplierId)
    {
        using var db = _factory.CreateDbContext();
        var sb = new StringBuilder(GrnCsvHeader + "\r\n");
        // Only active items whose default supplier is this one; batch, expiry and quantity are
        // left blank and the last stored buy price is filled in.
        foreach (var i in db.Items.AsNoTracking().Where(x => x.IsActive && x.DefaultSupplierId == supplierId).OrderBy(x => x.ItemName))
            sb.Append(Csv.Line(i.ItemCode, i.ItemName, "", "", "", i.BuyPrice));
        return sb.ToString();
    }

    /// <summary>Reads GRN lines by item code or barcode; rows with a blank quantity are skipped, bad rows reported.</summary>
    public GrnCsvImportResult ImportGrnLinesFromCsv(string csv, int? supplierId)
    {
        var result = new GrnCsvImportResult();
        var rows = Csv.Parse(csv);
        using var db = _factory.CreateDbContext();
        // Starts at 1 to skip the header; messages use r + 1 so rows are numbered as in a
        // spreadsheet with the header as row 1.
        for (var r = 1; r < rows.Count; r++)
        {
            var row = rows[r];
            var code = Csv.At(row, 0);
            // Rows with a blank quantity are skipped before lookup and without an error, so
            // unfilled rows of an exported file are ignored.
            if (Csv.At(row, 4).Length == 0) continue;
            // The code is tried as an item code first and only then as a barcode.
            var item = db.Items.AsNoTracking().FirstOrDefault(x => x.ItemCode == code) ?? db.Items.AsNoTracking().FirstOrDefault(x => x.Barcode == code);
            if (item is null) { result.Errors.Add($"Row {r + 1}: no item with code {code}."); continue; }
            // Quantity must parse and be above zero; buy price must parse and be zero or more.
            if (!Csv.Number(Csv.At(row, 4), out var qty) || qty <= 0 || !Csv.Number(Csv.At(row, 5), out var buy) || buy < 0)
            { result.Errors.Add($"Row {r + 1}: quantity or buy price is not valid."); continue; }
            // A buy price of 0 becomes the item's stored price, a blank batch becomes null, and
            // the expiry is whatever Csv.Date reads from column 3.
            result.Lines.Add(new PurchaseLine
            {
                ItemId = item.ItemId, ItemName = item.ItemName, BatchNo = Csv.At(row, 2).Length == 0 ? null : Csv.At(row, 2),
                ExpiryDate = Csv.Date(Csv.At(row, 3)), Qty = qty, BuyPrice = buy == 0 ? item.BuyPrice : buy
            });
        }
        return result;
    }
}
