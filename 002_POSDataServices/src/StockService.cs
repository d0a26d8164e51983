using Microsoft.EntityFrameworkCore;
using POS.Core.Enums;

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
        return db.Items.AsNoTracking()
            .Where(x => x.IsActive && x.ItemType != ItemType.Service)
            .Select(x => new { x.ItemId, x.MinStock }).ToList()
            .Count(x => x.MinStock > 0 && onHand.GetValueOrDefault(x.ItemId) <= x.MinStock);
    }
}
