/*
 * Produces one pipe-separated string summarising the local database. It combines three things: the
 * company row's invoice settings, database-side sums of prices, sale totals and stock quantities,
 * and an ordered per-user signature. These are joined with row counts of each table, which the
 * Count helper provides.
 */
using POS.Core.Entities;
using POS.Core.Models;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace POS.Data.Services;

public sealed partial class SyncService
{
    private static string ComputeLocalFingerprint(PosDbContext db)
    {
        // First throws when Companies is empty, so a company row must exist. Only three columns
        // are read.
        var meta = db.Companies.AsNoTracking()
            .Select(c => new { c.NextInvoiceNo, c.InvoicePrefix, c.ShopName })
            .First();

        // Each sum runs in the database and is cast to double so it can be formatted with two
        // decimals.
        var stockIn = db.Items.AsNoTracking().Sum(i => (double)(i.SalePrice + i.BuyPrice));
        var stockOut = db.Sales.AsNoTracking().Sum(s => (double)s.GrandTotal);
        var movement = db.StockTransactions.AsNoTracking().Sum(t => (double)(t.QtyIn + t.QtyOut));

        // Ordering by UserId keeps the string stable. For example, user 3, active, without mobile
        // access, becomes "3:10:" followed by its password hash.
        var userSig = string.Join(',', db.Users.AsNoTracking()
            .OrderBy(u => u.UserId)
            .Select(u => u.UserId + ":" + (u.IsActive ? "1" : "0") + (u.AllowMobileApp ? "1" : "0") + ":" + u.PasswordHash));

        // Reordering or adding fields changes every fingerprint, so stored ones stop matching.
        return string.Join(
            '|',
            Count(db.Sales),
            Count(db.SaleDetails),
            Count(db.Items),
            stockIn.ToString("F2"),
            Count(db.Purchases),
            Count(db.PurchaseDetails),
            Count(db.StockTransactions),
            movement.ToString("F2"),
            stockOut.ToString("F2"),
            Count(db.Customers),
            Count(db.Suppliers),
            Count(db.Categories),
            Count(db.Brands),
            Count(db.Units),
            Count(db.Users),
            userSig,
            Count(db.Counters),
            Count(db.Receipts),
            Count(db.Payments),
            Count(db.Expenses),
            Count(db.CashMovements),
            Count(db.CashDayBalances),
            Count(db.SaleReturns),
            Count(db.TailorOrders),
            meta.NextInvoiceNo,
            meta.InvoicePrefix ?? "",
            meta.ShopName ?? "");
    }

    /// <summary>
    /// Each call issues its own COUNT query.
    /// </summary>
    internal static string Count<T>(IQueryable<T> q) => q.Count().ToString();
}
