/*
 * Reports and changes stock using the stock transaction ledger as the source of quantities, where
 * each row adds QtyIn and takes QtyOut for its item. OnHand and Rows load ledger rows into memory
 * and total them per item, and the low-stock count, stock pages and opening-stock export are built
 * on those totals. Adjust and ImportOpeningStockFromCsv only add ledger rows; the import also
 * updates item batches and buy prices. OnHand is internal and static so other services can read
 * on-hand totals inside their own context.
 */
using Microsoft.EntityFrameworkCore;
using System.Text;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace POS.Data.Services;

public sealed class StockService
{
    private readonly IDbContextFactory<PosDbContext> _factory;

    public StockService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    /// <summary>Quantity on hand per item from the stock ledger (in − out).</summary>
    internal static Dictionary<int, decimal> OnHand(PosDbContext db)
        => db.StockTransactions.AsNoTracking()
            .Select(x => new { x.ItemId, x.QtyIn, x.QtyOut }).ToList()
            .GroupBy(x => x.ItemId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.QtyIn - x.QtyOut));

    /// <summary>Active stock items with a minimum set whose stock is at or below it.</summary>
    public int CountLowStock()
    {
        using var db = _factory.CreateDbContext();
        var onHand = OnHand(db);
        // Service items are excluded and a MinStock of 0 means no minimum; an item with no ledger
        // rows counts as 0 on hand, so MinStock 5 with no movements is counted.
        return db.Items.AsNoTracking()
            .Where(x => x.IsActive && x.ItemType != ItemType.Service)
            .Select(x => new { x.ItemId, x.MinStock }).ToList()
            .Count(x => x.MinStock > 0 && onHand.GetValueOrDefault(x.ItemId) <= x.MinStock);
    }

    /// <summary>Opening, other in, out and balance per item from the ledger.</summary>
    private static List<StockRow> Rows(PosDbContext db, string? search, bool lowStockOnly, bool inStockOnly, int? categoryId = null, int? brandId = null)
    {
        // Every ledger row is loaded and grouped per item in memory, so cost grows with the whole
        // ledger, not with the filtered items.
        var moves = db.StockTransactions.AsNoTracking().Select(x => new { x.ItemId, x.TransactionType, x.QtyIn, x.QtyOut }).ToList()
            .GroupBy(x => x.ItemId).ToDictionary(g => g.Key, g => g.ToList());
        var items = db.Items.AsNoTracking().Where(x => x.ItemType != ItemType.Service);
        // Matches name or code containing the text through SQL LIKE; % or _ typed in the search
        // keep their LIKE meaning.
        if (!string.IsNullOrWhiteSpace(search)) items = items.Where(x => EF.Functions.Like(x.ItemName, $"%{search.Trim()}%") || EF.Functions.Like(x.ItemCode, $"%{search.Trim()}%"));
        if (categoryId is int c) items = items.Where(x => x.CategoryId == c);
        if (brandId is int b) items = items.Where(x => x.BrandId == b);
        var rows = items.OrderBy(x => x.ItemName).ToList().Select(i =>
        {
            var m = moves.GetValueOrDefault(i.ItemId) ?? new();
            // Opening is QtyIn of Opening rows, In is QtyIn of all other rows, and Out includes
            // every row, e.g. opening 10, purchase 5, sale 3 gives balance 12.
            var opening = m.Where(x => x.TransactionType == TransactionType.Opening).Sum(x => x.QtyIn);
            var qtyIn = m.Where(x => x.TransactionType != TransactionType.Opening).Sum(x => x.QtyIn);
            var qtyOut = m.Sum(x => x.QtyOut);
            return new StockRow
            {
                ItemId = i.ItemId, ItemCode = i.ItemCode, ItemName = i.ItemName, Opening = opening, QtyIn = qtyIn, QtyOut = qtyOut,
                Balance = opening + qtyIn - qtyOut, MinStock = i.MinStock
            };
        });
        // These filters use the computed balance, so they run in memory after the rows are built.
        if (lowStockOnly) rows = rows.Where(x => x.MinStock > 0 && x.Balance <= x.MinStock);
        if (inStockOnly) rows = rows.Where(x => x.Balance > 0);
        return rows.ToList();
    }

    public PageResult<StockRow> GetStockPage(string? search, int page, int pageSize, int? categoryId = null, int? brandId = null,
        bool lowStockOnly = false, bool inStockOnly = false)
    {
        if (page < 1) page = 1;
        // A page below 1 becomes 1, and a page size under 10 becomes 25, not 10, e.g. 5 gives 25.
        if (pageSize < 10) pageSize = 25;
        using var db = _factory.CreateDbContext();
        var all = Rows(db, search, lowStockOnly, inStockOnly, categoryId, brandId);
        // All matching rows are built first and paged in memory; Total is the count after every
        // filter.
        return new PageResult<StockRow> { Total = all.Count, Page = page, PageSize = pageSize, Rows = all.Skip((page - 1) * pageSize).Take(pageSize).ToList() };
    }

    public List<StockRow> GetAllStockRows(string? search, bool lowStockOnly, bool inStockOnly)
    {
        using var db = _factory.CreateDbContext();
        return Rows(db, search, lowStockOnly, inStockOnly);
    }

    /// <summary>Newest movements first, filtered by remarks text and item.</summary>
    public PageResult<LedgerRow> GetLedgerPage(string? remarks, int page, int pageSize, int? itemId = null)
    {
        if (page < 1) page = 1;
        if (pageSize < 10) pageSize = 25;
        using var db = _factory.CreateDbContext();
        var q = db.StockTransactions.AsNoTracking();
        if (itemId is int id) q = q.Where(x => x.ItemId == id);
        if (!string.IsNullOrWhiteSpace(remarks)) q = q.Where(x => x.Remarks != null && EF.Functions.Like(x.Remarks, $"%{remarks.Trim()}%"));
        var total = q.Count();
        // Ordered newest date first, then by id for equal dates, paged in the database and then
        // joined to items for code and name.
        var rows = q.OrderByDescending(x => x.Date).ThenByDescending(x => x.TransactionId).Skip((page - 1) * pageSize).Take(pageSize)
            .Join(db.Items, t => t.ItemId, i => i.ItemId, (t, i) => new { t, i.ItemCode, i.ItemName }).ToList()
            .Select(x => new LedgerRow
            {
                Date = x.t.Date, ItemCode = x.ItemCode, ItemName = x.ItemName, TransactionType = x.t.TransactionType.ToString(),
                QtyIn = x.t.QtyIn, QtyOut = x.t.QtyOut, Remarks = x.t.Remarks ?? ""
            }).ToList();
        return new PageResult<LedgerRow> { Total = total, Page = page, PageSize = pageSize, Rows = rows };
    }

    /// <summary>A manual stock correction, in or out, on the ledger.</summary>
    public ServiceResult Adjust(int itemId, decimal qty, bool incoming, string? remarks, int? userId)
    {
        if (qty <= 0) return ServiceResult.Fail("Quantity must be greater than zero.");
        using var db = _factory.CreateDbContext();
        var item = db.Items.AsNoTracking().FirstOrDefault(x => x.ItemId == itemId);
        if (item is null) return ServiceResult.Fail("Select an item.");
        // The incoming flag decides which side holds the quantity; the rate is the item's current
        // buy price and blank remarks become "Adjustment".
        db.StockTransactions.Add(new StockTransaction
        {
            Date = DateTime.Now, ItemId = itemId, TransactionType = TransactionType.Adjustment, QtyIn = incoming ? qty : 0, QtyOut = incoming ? 0 : qty,
            Rate = item.BuyPrice, Remarks = string.IsNullOrWhiteSpace(remarks) ? "Adjustment" : remarks.Trim()
        });
        db.AuditLogs.Add(new AuditLog { UserId = userId, Action = "Stock adjusted", Module = "Inventory", Details = $"{item.ItemName} {(incoming ? "+" : "-")}{qty:0.##}" });
        db.SaveChanges();
        return ServiceResult.Ok("Stock adjusted.");
    }

    private const string OpeningCsvHeader = "ItemCode,ItemName,Qty,BuyPrice,BatchNo,ExpiryDate";

    public string OpeningStockCsvTemplate() => OpeningCsvHeader + "\r\n" + Csv.Line("1001", "Sample item", 10m, 80m, "", "");

    /// <summary>Every active item (allItems) or only those with stock, with the quantity on hand.</summary>
    public string ExportOpeningStockCsv(bool allItems)
    {
        using var db = _factory.CreateDbContext();
        var sb = new StringBuilder(OpeningCsvHeader + "\r\n");
        // When allItems is false only rows with a balance above zero are written; each row's buy
        // price comes from a separate query.
        foreach (var r in Rows(db, null, false, !allItems))
            sb.Append(Csv.Line(r.ItemCode, r.ItemName, r.Balance, db.Items.AsNoTracking().Where(x => x.ItemId == r.ItemId).Select(x => x.BuyPrice).First(), "", ""));
        return sb.ToString();
    }

    /// <summary>Each row adds its quantity as opening stock (into its batch when it names one).</summary>
    public CsvImportResult ImportOpeningStockFromCsv(string csv, int? userId)
    {
        var result = new CsvImportResult();
        var rows = Csv.Parse(csv);
        using var db = _factory.CreateDbContext();
        // Starts at 1 to skip the header row; messages use r + 1 to count the header as row 1.
        for (var r = 1; r < rows.Count; r++)
        {
            var row = rows[r];
            var code = Csv.At(row, 0);
            // Matched by item code only, with tracking, so the buy price change below is saved.
            var item = db.Items.FirstOrDefault(x => x.ItemCode == code);
            if (item is null) { result.Errors.Add($"Row {r + 1}: no item with code {code}."); continue; }
            // A quantity of 0 passes this check and is skipped just after without an error and
            // without counting as added.
            if (!Csv.Number(Csv.At(row, 2), out var qty) || qty < 0 || !Csv.Number(Csv.At(row, 3), out var buy) || buy < 0)
            { result.Errors.Add($"Row {r + 1}: quantity or buy price is not valid."); continue; }
            if (qty == 0) continue;
            int? batchId = null;
            var batchNo = Csv.At(row, 4);
            if (batchNo.Length > 0)
            {
                var batch = db.ItemBatches.FirstOrDefault(x => x.ItemId == item.ItemId && x.BatchNo == batchNo);
                // A new batch takes the item's sale price; an existing batch keeps its own.
                if (batch is null) db.ItemBatches.Add(batch = new ItemBatch { ItemId = item.ItemId, BatchNo = batchNo, SalePrice = item.SalePrice });
                batch.Qty += qty;
                // A buy price of 0 leaves the batch at the item's current buy price.
                batch.PurchasePrice = buy > 0 ? buy : item.BuyPrice;
                batch.ExpiryDate = Csv.Date(Csv.At(row, 5)) ?? batch.ExpiryDate;
                // Saved per batch so a new batch has an id for the ledger row; this also stores
                // any earlier rows' pending changes.
                db.SaveChanges();
                batchId = batch.ItemBatchId;
            }
            // A positive buy price updates the item, and the ledger rate below uses the updated
            // value.
            if (buy > 0) item.BuyPrice = buy;
            db.StockTransactions.Add(new StockTransaction
            {
                Date = DateTime.Now, ItemId = item.ItemId, ItemBatchId = batchId, TransactionType = TransactionType.Opening,
                QtyIn = qty, Rate = item.BuyPrice, Remarks = "Opening stock (CSV)"
            });
            result.Added++;
        }
        db.AuditLogs.Add(new AuditLog { UserId = userId, Action = "Opening stock imported", Module = "Inventory", Details = $"{result.Added} row(s)" });
        // Rows with errors are skipped rather than stopping the import; this save stores the
        // remaining ledger rows, price changes and the audit row.
        db.SaveChanges();
        return result;
    }
}
