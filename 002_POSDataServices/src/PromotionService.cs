using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Models;

namespace POS.Data.Services;

/// <summary>Promotions with their amount/quantity slabs and per-product rules.</summary>
public sealed class PromotionService
{
    private readonly IDbContextFactory<PosDbContext> _factory;

    public PromotionService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    public List<Promotion> List(bool? active)
    {
        using var db = _factory.CreateDbContext();
        var q = db.Promotions.AsNoTracking();
        if (active is bool a) q = q.Where(x => x.IsActive == a);
        return q.OrderByDescending(x => x.Priority).ThenBy(x => x.Code).ToList();
    }

    public Promotion? Get(int id)
    {
        using var db = _factory.CreateDbContext();
        return db.Promotions.AsNoTracking().Include(x => x.Slabs).Include(x => x.Products).ThenInclude(x => x.Item)
            .FirstOrDefault(x => x.PromotionId == id);
    }

    public string NextCode()
    {
        using var db = _factory.CreateDbContext();
        var next = db.Promotions.AsNoTracking().Select(x => x.Code).ToList()
            .Select(c => c.StartsWith("PR-") && int.TryParse(c[3..], out var n) ? n : 0).Append(0).Max() + 1;
        return $"PR-{next:D4}";
    }

    /// <summary>Saves the promotion and replaces its slabs and product rules with the given ones.</summary>
    public ServiceResult Save(Promotion promotion, List<PromotionSlab> slabs, List<PromotionProduct> products)
    {
        if (string.IsNullOrWhiteSpace(promotion.Code)) return ServiceResult.Fail("Enter the promotion code.");
        if (string.IsNullOrWhiteSpace(promotion.Name)) return ServiceResult.Fail("Enter the promotion name.");
        if (promotion.EndDate.Date < promotion.StartDate.Date) return ServiceResult.Fail("End date is before start date.");
        if (slabs.Count == 0 && products.Count == 0) return ServiceResult.Fail("Add at least one slab or product rule.");
        if (slabs.Any(s => s.ToValue is decimal to && to < s.FromValue)) return ServiceResult.Fail("A slab ends below its start.");
        using var db = _factory.CreateDbContext();
        var code = promotion.Code.Trim();
        if (db.Promotions.Any(x => x.Code == code && x.PromotionId != promotion.PromotionId))
            return ServiceResult.Fail("This promotion code is already used.");
        var row = promotion.PromotionId > 0 ? db.Promotions.FirstOrDefault(x => x.PromotionId == promotion.PromotionId) : null;
        if (promotion.PromotionId > 0 && row is null) return ServiceResult.Fail("Promotion not found.");
        if (row is null) db.Promotions.Add(row = new Promotion());
        row.Code = code;
        row.Name = promotion.Name.Trim();
        row.SlabBasis = promotion.SlabBasis;
        row.StartDate = promotion.StartDate.Date;
        row.EndDate = promotion.EndDate.Date;
        row.Priority = promotion.Priority;
        row.Remarks = promotion.Remarks;
        row.IsActive = promotion.IsActive;
        db.SaveChanges();
        db.PromotionSlabs.Where(x => x.PromotionId == row.PromotionId).ExecuteDelete();
        db.PromotionProducts.Where(x => x.PromotionId == row.PromotionId).ExecuteDelete();
        var seq = 0;
        foreach (var s in slabs)
        {
            s.PromotionSlabId = 0;
            s.PromotionId = row.PromotionId;
            s.SeqNo = ++seq;
            db.PromotionSlabs.Add(s);
        }
        foreach (var p in products)
        {
            p.PromotionProductId = 0;
            p.PromotionId = row.PromotionId;
            p.Item = null;
            db.PromotionProducts.Add(p);
        }
        db.SaveChanges();
        return ServiceResult.Ok("Promotion saved.", row.PromotionId, row.Code);
    }
}
