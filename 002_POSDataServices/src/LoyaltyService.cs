/*
 * Keeps customer points as a ledger of signed rows: positive rows for points earned, which may
 * carry an expiry, and negative rows for redemptions and return reversals. A balance is the sum of
 * the rows that have not expired. For a sale, PrepareSaleLoyalty checks the request and fills the
 * Sale's loyalty fields, then WriteSaleLedger adds the matching rows. These two methods and
 * ApplyReturnAdjustments only add to the caller's PosDbContext and never call SaveChanges, so the
 * caller's save stores them. Program upkeep and the balance report open their own short-lived
 * contexts from the factory.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Models;

namespace POS.Data.Services;

/// <summary>Customer points: earned on completed sales, redeemed as a discount, reversed on returns.</summary>
public sealed class LoyaltyService
{
    private readonly IDbContextFactory<PosDbContext> _factory;

    public LoyaltyService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    /// <summary>Points not yet expired, as of now.</summary>
    public static decimal Balance(PosDbContext db, int customerId)
    {
        // Now is taken once, in local time like the ExpiresAt values WriteSaleLedger writes, so
        // every row is compared against the same moment.
        var now = DateTime.Now;
        // The points are loaded and summed in memory. A customer with no live rows gets 0.
        return db.LoyaltyLedgers.AsNoTracking()
            .Where(x => x.CustomerId == customerId && (x.ExpiresAt == null || x.ExpiresAt > now))
            .Select(x => x.Points).ToList().Sum();
    }

    /// <summary>
    /// Sets the sale's redeemed points and amount and its earned points. Returns an error message, or
    /// null when the sale may go ahead. Points are earned on the amount left after discount and redemption.
    /// </summary>
    public string? PrepareSaleLoyalty(PosDbContext db, Sale sale, LoyaltyProgram program, decimal discount, decimal pointsToRedeem)
    {
        // The loyalty fields are cleared first, so a sale that is prepared again or that returns
        // an error keeps no old values.
        sale.LoyaltyPointsEarned = 0;
        sale.LoyaltyPointsRedeemed = 0;
        sale.LoyaltyRedeemAmount = 0;
        // Without a customer, asking to redeem is an error. A sale with no redemption simply earns
        // nothing.
        if (sale.CustomerId is not int customerId)
            return pointsToRedeem > 0 ? "Select a customer to redeem points." : null;

        // Clamped at 0 so that a discount larger than the subtotal cannot give a negative base.
        var payable = Math.Max(0, sale.SubTotal - discount);
        if (pointsToRedeem > 0)
        {
            if (pointsToRedeem < program.MinimumRedeemPoint)
                return $"Minimum {program.MinimumRedeemPoint:0.##} points to redeem.";
            if (program.MaximumRedeemPointPerInvoice > 0 && pointsToRedeem > program.MaximumRedeemPointPerInvoice)
                return $"At most {program.MaximumRedeemPointPerInvoice:0.##} points per invoice.";
            if (pointsToRedeem > Balance(db, customerId))
                return "Customer does not have enough points.";
            sale.LoyaltyPointsRedeemed = pointsToRedeem;
            // Example: SubTotal 1000 and discount 100 give a payable of 900. Redeeming 200 points
            // at AmountPerPoint 0.5 gives 100, which is kept because it is under 900. The cap at
            // payable stops redemption from going past the bill, yet all the requested points are
            // still recorded as redeemed.
            sale.LoyaltyRedeemAmount = Math.Min(payable, Math.Round(pointsToRedeem * program.AmountPerPoint, 2));
        }

        if (program.PointPerAmount > 0)
            sale.LoyaltyPointsEarned = Math.Floor((payable - sale.LoyaltyRedeemAmount) / program.PointPerAmount);
        return null;
    }

    public void WriteSaleLedger(PosDbContext db, Sale sale, LoyaltyProgram program)
    {
        if (sale.CustomerId is not int customerId) return;
        var now = DateTime.Now;
        // A redemption row has no expiry, so it always counts against the balance. Rows are only
        // added to the context here.
        if (sale.LoyaltyPointsRedeemed > 0)
            db.LoyaltyLedgers.Add(new LoyaltyLedger { CustomerId = customerId, SaleId = sale.SaleId, Date = now, Points = -sale.LoyaltyPointsRedeemed, Remarks = "Redeemed " + sale.InvoiceNo });
        if (sale.LoyaltyPointsEarned > 0)
            db.LoyaltyLedgers.Add(new LoyaltyLedger
            {
                CustomerId = customerId, SaleId = sale.SaleId, Date = now, Points = sale.LoyaltyPointsEarned,
                ExpiresAt = program.PointExpiryDays > 0 ? now.AddDays(program.PointExpiryDays) : null,
                Remarks = "Earned " + sale.InvoiceNo
            });
    }

    /// <summary>Takes back the share of earned points that the returned amount stands for.</summary>
    public void ApplyReturnAdjustments(PosDbContext db, Sale sale, SaleReturn ret)
    {
        // Nothing is reversed without a customer or earned points. A zero subtotal also stops
        // here, since the next line divides by it.
        if (sale.CustomerId is not int customerId || sale.LoyaltyPointsEarned <= 0 || sale.SubTotal <= 0) return;
        // The share is the returned amount over the subtotal, capped at 1, then floored. For 8
        // earned points, a return of 250 on 1000 takes back 2. A return of 100 gives 0.8, which
        // floors to 0, and no row is written.
        var points = Math.Floor(sale.LoyaltyPointsEarned * Math.Min(1, ret.TotalAmount / sale.SubTotal));
        if (points <= 0) return;
        db.LoyaltyLedgers.Add(new LoyaltyLedger { CustomerId = customerId, SaleId = sale.SaleId, Date = DateTime.Now, Points = -points, Remarks = "Return " + ret.ReturnNo });
    }

    public LoyaltyProgram? GetLatestProgram()
    {
        using var db = _factory.CreateDbContext();
        // The highest id counts as the latest program, whether it is active or not.
        return db.LoyaltyPrograms.AsNoTracking().OrderByDescending(x => x.LoyaltyProgramId).FirstOrDefault();
    }

    /// <summary>Saves the program; an active one turns every other program off, so sales find one.</summary>
    public ServiceResult SaveProgram(LoyaltyProgram program)
    {
        if (string.IsNullOrWhiteSpace(program.ProgramName)) return ServiceResult.Fail("Enter the program name.");
        if (program.PointPerAmount <= 0 || program.AmountPerPoint <= 0) return ServiceResult.Fail("Rates must be positive.");
        using var db = _factory.CreateDbContext();
        if (program.LoyaltyProgramId > 0 && !db.LoyaltyPrograms.Any(x => x.LoyaltyProgramId == program.LoyaltyProgramId))
            return ServiceResult.Fail("Program not found.");
        // With an id of 0, EF Core's Update marks the program as added, so SaveChanges inserts it
        // and assigns its id. An existing program is updated in full.
        db.LoyaltyPrograms.Update(program);
        db.SaveChanges();
        if (program.IsActive)
            db.LoyaltyPrograms.Where(x => x.LoyaltyProgramId != program.LoyaltyProgramId).ExecuteUpdate(s => s.SetProperty(x => x.IsActive, false));
        return ServiceResult.Ok("Loyalty program saved.", program.LoyaltyProgramId);
    }

    /// <summary>Customers with points, most first; the search matches name or mobile.</summary>
    public PageResult<LoyaltyBalanceRow> GetCustomerBalancePage(string? search, int page, int pageSize)
    {
        if (page < 1) page = 1;
        // Page sizes under 10 fall back to 25, not to 10.
        if (pageSize < 10) pageSize = 25;
        using var db = _factory.CreateDbContext();
        var now = DateTime.Now;
        // Live balances for all customers are built in memory first, keyed by customer id.
        var points = db.LoyaltyLedgers.AsNoTracking().Where(x => x.ExpiresAt == null || x.ExpiresAt > now)
            .Select(x => new { x.CustomerId, x.Points }).ToList()
            .GroupBy(x => x.CustomerId).ToDictionary(g => g.Key, g => g.Sum(x => x.Points));
        var customers = db.Customers.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
            customers = customers.Where(x => EF.Functions.Like(x.CustomerName, $"%{search.Trim()}%") || (x.Mobile != null && EF.Functions.Like(x.Mobile, $"%{search.Trim()}%")));
        // Customers with no rows or a balance of 0 or less are dropped, so the indexer in Select
        // always finds its key and Total counts only customers with points. Page 2 of size 25
        // skips 25 rows and takes up to 25.
        var rows = customers.ToList().Where(c => points.GetValueOrDefault(c.CustomerId) > 0)
            .Select(c => new LoyaltyBalanceRow { CustomerId = c.CustomerId, CustomerName = c.CustomerName, Mobile = c.Mobile ?? "", Points = points[c.CustomerId] })
            .OrderByDescending(x => x.Points).ToList();
        return new PageResult<LoyaltyBalanceRow> { Total = rows.Count, Page = page, PageSize = pageSize, Rows = rows.Skip((page - 1) * pageSize).Take(pageSize).ToList() };
    }
}
