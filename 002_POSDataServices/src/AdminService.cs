using Microsoft.EntityFrameworkCore;
using POS.Core.Enums;
using POS.Core.Models;

namespace POS.Data.Services;

public sealed class AdminService
{
    private readonly IDbContextFactory<PosDbContext> _factory;

    public AdminService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    /// <summary>Customers owing money: opening balance + unpaid part of completed sales − collections.</summary>
    public List<DueParty> CustomersWithDue()
    {
        using var db = _factory.CreateDbContext();
        var unpaid = db.Sales.AsNoTracking().Where(x => x.CustomerId != null && x.Status == SaleStatus.Complete)
            .Select(x => new { Id = x.CustomerId!.Value, x.GrandTotal, x.Paid }).ToList()
            .GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.Sum(x => Math.Max(0, x.GrandTotal - x.Paid)));
        var received = db.Receipts.AsNoTracking().Select(x => new { x.CustomerId, x.Amount }).ToList()
            .GroupBy(x => x.CustomerId).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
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
        var bought = db.Purchases.AsNoTracking().Where(x => x.SupplierId != null)
            .Select(x => new { Id = x.SupplierId!.Value, x.TotalAmount }).ToList()
            .GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.Sum(x => x.TotalAmount));
        var returned = db.PurchaseReturns.AsNoTracking().Where(x => x.SupplierId != null)
            .Select(x => new { Id = x.SupplierId!.Value, x.TotalAmount }).ToList()
            .GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.Sum(x => x.TotalAmount));
        var paid = db.Payments.AsNoTracking().Select(x => new { x.SupplierId, x.Amount }).ToList()
            .GroupBy(x => x.SupplierId).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        return db.Suppliers.AsNoTracking().ToList()
            .Select(s => new DueParty
            {
                Id = s.SupplierId, Name = s.SupplierName, Mobile = s.Mobile,
                Due = s.OpeningBalance + bought.GetValueOrDefault(s.SupplierId) - returned.GetValueOrDefault(s.SupplierId) - paid.GetValueOrDefault(s.SupplierId)
            })
            .Where(x => x.Due > 0).OrderByDescending(x => x.Due).ToList();
    }
}
