using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;

namespace POS.Data.Services;

public sealed class EInvoiceService
{
    private readonly IDbContextFactory<PosDbContext> _factory;

    public EInvoiceService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    public static bool IsActive(AppConfiguration config) => config.EInvoiceEnabled;

    /// <summary>Queues a completed sale for upload when e-invoicing is on.</summary>
    public void EnqueueCompletedSale(int saleId)
    {
        using var db = _factory.CreateDbContext();
        if (!IsActive(db.Configurations.AsNoTracking().First()) || db.EInvoiceQueues.Any(x => x.SaleId == saleId)) return;
        db.EInvoiceQueues.Add(new EInvoiceQueue { SaleId = saleId, Status = EInvoiceStatus.Pending, CreatedAt = DateTime.Now });
        db.SaveChanges();
    }
}
