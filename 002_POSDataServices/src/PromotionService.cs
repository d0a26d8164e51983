/*
 * Stores promotions, each with amount or quantity slabs and per-item rules, and applies the ones
 * valid today to a sale's lines. Save writes the header first so a new promotion has its id, then
 * deletes and re-adds every slab and product rule under that id. ApplyToSale makes two passes over
 * the caller's lines. First, item rules change matching lines or add free lines. Then each
 * promotion's reached slab adds to one bill discount, which is shared over the lines by amount.
 * The changes are made in place, so the caller sees the new Discount and Amount values and the
 * extra lines.
 */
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
        // A null filter returns every promotion. True or false limits the list to active or
        // inactive ones.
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
        // Codes not of the form PR-number count as 0, and the appended 0 lets Max work on an empty
        // table. Codes PR-0007 and PR-0012 give PR-0013, and an empty table gives PR-0001.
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
        // A slab with no ToValue is open-ended, so only an upper bound set below FromValue is
        // rejected.
        if (slabs.Any(s => s.ToValue is decimal to && to < s.FromValue)) return ServiceResult.Fail("A slab ends below its start.");
        using var db = _factory.CreateDbContext();
        var code = promotion.Code.Trim();
        // The promotion's own id is excluded, so saving it again under the same trimmed code
        // passes.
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
        // This first save gives a new promotion its id, which the slab and product rows below
        // need.
        db.SaveChanges();
        // ExecuteDelete runs at once against the database and removes every stored slab and rule
        // before the new set is added.
        db.PromotionSlabs.Where(x => x.PromotionId == row.PromotionId).ExecuteDelete();
        db.PromotionProducts.Where(x => x.PromotionId == row.PromotionId).ExecuteDelete();
        var seq = 0;
        foreach (var s in slabs)
        {
            // The id is reset to 0 so each row is inserted fresh. SeqNo numbers the slabs 1, 2, 3
            // in the order given.
            s.PromotionSlabId = 0;
            s.PromotionId = row.PromotionId;
            s.SeqNo = ++seq;
            db.PromotionSlabs.Add(s);
        }
        foreach (var p in products)
        {
            p.PromotionProductId = 0;
            p.PromotionId = row.PromotionId;
            // Clearing the Item navigation stops EF Core from adding or attaching the item along
            // with the rule; ItemId alone links them.
            p.Item = null;
            db.PromotionProducts.Add(p);
        }
        db.SaveChanges();
        return ServiceResult.Ok("Promotion saved.", row.PromotionId, row.Code);
    }

    /// <summary>
    /// Applies the promotions active today to a sale's lines, highest priority first. Product rules
    /// discount their item's line (Discount up, Amount down) or give free items; then the slab that
    /// the bill's amount (after those) or total quantity reaches gives a bill discount, shared over
    /// the lines by amount, or free items. Free items are added as lines at rate 0.
    /// </summary>
    public void ApplyToSale(List<SaleLineRequest> lines)
    {
        using var db = _factory.CreateDbContext();
        var today = DateTime.Today;
        var promotions = db.Promotions.AsNoTracking().Include(x => x.Slabs).Include(x => x.Products)
            .Where(x => x.IsActive && x.StartDate <= today && x.EndDate >= today)
            .OrderByDescending(x => x.Priority).ThenBy(x => x.Code).ToList();
        // sold is copied before any free lines are added, so free lines are never matched by
        // rules, counted in totals or given discounts. Its elements are still the caller's
        // objects, so every change to them shows in lines.
        var sold = lines.ToList();
        void Free(int? itemId, decimal qty)
        {
            if (itemId is int id and > 0 && qty > 0) lines.Add(new SaleLineRequest { ItemId = id, Qty = qty });
        }

        // Active rules from every promotion run, so two promotions with rules for the same item
        // both apply to its line, in priority order.
        foreach (var rule in promotions.SelectMany(x => x.Products).Where(x => x.IsActive))
            foreach (var line in sold.Where(x => x.ItemId == rule.ItemId && x.Qty >= rule.MinLineQty))
            {
                if (rule.RuleType is "FREE_QTY" or "BUY_GET" && rule.BuyQty > 0)
                    Free(rule.GetItemId is > 0 ? rule.GetItemId : line.ItemId, Math.Floor(line.Qty / rule.BuyQty) * rule.GetQty);
                // Example: a 10% rule on a line amount of 500 takes 50 off. Free-item rule types
                // fall to 0 here and change no amount.
                var off = rule.RuleType switch
                {
                    "DISCOUNT_PCT" => Math.Round(line.Amount * (rule.DiscountPct ?? 0) / 100m, 2),
                    "DISCOUNT_AMT" => rule.DiscountAmount ?? 0,
                    _ => 0
                };
                // The cap stops a fixed discount from taking a line below zero.
                off = Math.Min(off, line.Amount);
                line.Discount += off;
                line.Amount -= off;
            }

        // The slab value and the base for percent bill discounts are both the amount after item
        // discounts, taken once before any slab is applied.
        var total = sold.Sum(x => x.Amount);
        decimal bill = 0;
        foreach (var p in promotions)
        {
            var value = string.Equals(p.SlabBasis, "QTY", StringComparison.OrdinalIgnoreCase) ? sold.Sum(x => x.Qty) : total;
            // A ToValue of null or 0 is open-ended, and among matching slabs the highest FromValue
            // wins. With uncapped slabs from 0, 500 and 1000, a total of 800 picks the 500 slab.
            var slab = p.Slabs.Where(s => value >= s.FromValue && (s.ToValue is null or 0 || value <= s.ToValue))
                .OrderByDescending(s => s.FromValue).FirstOrDefault();
            // A slab can give free items. The bill discounts from every promotion's slab add up
            // into one amount.
            if (slab?.BenefitType == "FREE_ITEM") Free(slab.FreeItemId, slab.FreeQty ?? 0);
            bill += slab?.BenefitType switch
            {
                "PERCENT" => Math.Round(total * (slab.DiscountPct ?? 0) / 100m, 2),
                "FIXED" => slab.DiscountAmount ?? 0,
                _ => 0
            };
        }

        // Each line takes its part of the bill discount; the last takes what rounding leaves.
        bill = Math.Min(bill, total);
        // Lines already at 0 are left out, so the remainder never lands on one of them.
        var shared = sold.Where(x => x.Amount > 0).ToList();
        var left = bill;
        for (var i = 0; i < shared.Count; i++)
        {
            // Example: a bill discount of 100 over 333.33, 333.33 and 333.34 (total 1000) gives
            // 33.33, then 33.33, then the remaining 33.34. The shares add up to exactly the capped
            // bill.
            var off = i == shared.Count - 1 ? left : Math.Round(bill * shared[i].Amount / total, 2);
            left -= off;
            shared[i].Discount += off;
            shared[i].Amount -= off;
        }
    }
}
