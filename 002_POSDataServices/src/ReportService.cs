/*
 * Builds read-only sales, expense, profit and stock-expiry reports from the POS database. Each
 * public method opens its own short-lived context from the factory, queries without change
 * tracking and disposes the context before returning, so calls need no particular order and share
 * no state beyond the injected factory and cash service. Dashboard combines the others: it calls
 * ProfitLoss for the current month and Expiry with a 90-day window, builds StockService and
 * AdminService on the same factory, and in counter-client mode may merge its figures with a
 * dashboard fetched from the server.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Licensing;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace POS.Data.Services;

public sealed class ReportService
{
    private readonly IDbContextFactory<PosDbContext> _factory;
    /// <summary>
    /// Supplies today's opening, net and in-hand cash figures for the dashboard.
    /// </summary>
    private readonly CashService _cash;

    public ReportService(IDbContextFactory<PosDbContext> factory, CashService cash)
    {
        _factory = factory;
        _cash = cash;
    }

    public DashboardSnapshot Dashboard()
    {
        using var db = _factory.CreateDbContext();
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Every complete sale is loaded into memory once, and the today and month lists are then
        // cut from it. The month filter has only a lower bound, so it keeps every complete sale
        // dated on or after the first of the month.
        var activeSales = db.Sales.AsNoTracking().Where(x => x.Status == SaleStatus.Complete).ToList();
        var todayList = activeSales.Where(x => x.SaleDate.Date == today).ToList();
        var monthList = activeSales.Where(x => x.SaleDate >= monthStart).ToList();
        var monthIds = monthList.Select(x => x.SaleId).ToHashSet();
        // The month's sale IDs become an IN filter on the details, and the profits are summed in
        // memory after loading; a month with no sales gives 0.
        var profit = db.SaleDetails.AsNoTracking().Where(x => monthIds.Contains(x.SaleId)).Select(x => x.Profit).ToList().Sum();
        // Month profit from the details counts complete sales only, while this profit-and-loss
        // figure also counts held sales and subtracts returns, cost of goods and expenses, so the
        // two month figures can differ.
        var pl = ProfitLoss(today.Year, today.Month);
        // First throws when the configuration table has no row, so the dashboard needs at least
        // one configuration record.
        var config = db.Configurations.AsNoTracking().First();
        var stock = new StockService(_factory);
        var admin = new AdminService(_factory);
        var cash = _cash.GetTodaySnapshot();
        // The half-open range from midnight today up to midnight tomorrow covers every time of day
        // today.
        var todayExpenses = db.Expenses.AsNoTracking()
            .Where(x => x.Date >= today && x.Date < today.AddDays(1))
            .Select(x => x.Amount)
            .ToList()
            .Sum();

        var snapshot = new DashboardSnapshot
        {
            TodaySales = todayList.Sum(x => x.GrandTotal),
            TodayInvoices = todayList.Count,
            MonthSales = monthList.Sum(x => x.GrandTotal),
            MonthProfit = profit,
            MonthProfitAfterExpense = pl.NetProfit,
            ActiveItems = db.Items.Count(x => x.IsActive),
            LowStockCount = EnumText.TracksStock(config.StockMode) ? stock.CountLowStock() : 0,
            ExpiringCount = Expiry(90).Count,
            LicenseDaysLeft = LicenseKeyService.DaysRemaining(config.LicenseValidUntil, config.LicenseUsageDays, config.LicenseTrustedDate),
            Receivable = admin.CustomersWithDue().Sum(x => x.Due),
            Payable = admin.SuppliersWithDue().Sum(x => x.Due),
            CashInHand = cash.CashInHand,
            CashOpening = cash.Opening,
            CashTodayNet = cash.TodayNet,
            TodayExpenses = todayExpenses
        };

        // Only a counter client asks the server for figures; every other mode returns the local
        // snapshot as built.
        if (config.SystemMode != SystemMode.CounterClient)
            return snapshot;

        var server = LanSyncClient.FetchServerDashboard(config);
        // If the server fetch returns null, the local snapshot is shown instead of failing.
        return server == null ? snapshot : LanSyncClient.CounterDashboardWithServer(snapshot, server);
    }

    /// <summary>
    /// Totals one day's complete sales by payment method. For example, a 100 cash sale and a 50
    /// card sale give Cash 100, Card 50 and InvoiceCount 2.
    /// </summary>
    public DailyTenderTotals GetDailyTenderTotals(DateTime date)
    {
        var day = date.Date;
        var next = day.AddDays(1);
        using var db = _factory.CreateDbContext();
        // Only the payment method and grand total are selected, and the query runs once; the
        // per-method sums below work on the loaded list.
        var sales = db.Sales.AsNoTracking()
            .Where(x => x.Status == SaleStatus.Complete && x.SaleDate >= day && x.SaleDate < next)
            .Select(x => new { x.PaymentMethod, x.GrandTotal })
            .ToList();

        // Scans the loaded list once for each payment method; a method with no sales sums to 0.
        decimal Sum(PaymentMethod m) => sales.Where(x => x.PaymentMethod == m).Sum(x => x.GrandTotal);

        return new DailyTenderTotals
        {
            Cash = Sum(PaymentMethod.Cash),
            Card = Sum(PaymentMethod.Card),
            Mobile = Sum(PaymentMethod.Mobile),
            Credit = Sum(PaymentMethod.Credit),
            Other = Sum(PaymentMethod.Other),
            InvoiceCount = sales.Count
        };
    }

    /// <summary>
    /// A null date means today, and any time part is dropped, so the range is the whole calendar
    /// day. A null remark becomes an empty string.
    /// </summary>
    public List<TodayExpenseRow> GetTodayExpenseRows(DateTime? date = null)
    {
        var day = (date ?? DateTime.Today).Date;
        var next = day.AddDays(1);
        using var db = _factory.CreateDbContext();
        return db.Expenses.AsNoTracking()
            .Where(x => x.Date >= day && x.Date < next)
            .OrderBy(x => x.Date)
            .ThenBy(x => x.ExpenseId)
            .Select(x => new TodayExpenseRow
            {
                ExpenseId = x.ExpenseId,
                Date = x.Date,
                Title = x.Title,
                Amount = x.Amount,
                Remarks = x.Remarks ?? ""
            })
            .ToList();
    }

    /// <summary>
    /// A user or counter ID that is null, zero or negative applies no filter, so 0 works as "all".
    /// The day match compares only the date part of SaleDate.
    /// </summary>
    public List<Sale> DailySales(DateTime date, int? userId = null, int? counterId = null)
    {
        using var db = _factory.CreateDbContext();
        var q = db.Sales.AsNoTracking().Include(x => x.Customer).Include(x => x.User).Include(x => x.Counter)
            .Where(x => x.SaleDate.Date == date.Date && x.Status == SaleStatus.Complete);
        if (userId.HasValue && userId.Value > 0) q = q.Where(x => x.UserId == userId);
        if (counterId.HasValue && counterId.Value > 0) q = q.Where(x => x.CounterId == counterId);
        return q.OrderBy(x => x.SaleDate).ToList();
    }

    /// <summary>
    /// The range runs from the first of the month up to, but not including, the first of the next
    /// month; a month outside 1 to 12 makes the DateTime constructor throw.
    /// </summary>
    public List<Sale> MonthlySales(int year, int month)
    {
        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1);
        using var db = _factory.CreateDbContext();
        return db.Sales.AsNoTracking().Include(x => x.Customer)
            .Where(x => x.SaleDate >= start && x.SaleDate < end && x.Status == SaleStatus.Complete).OrderBy(x => x.SaleDate).ToList();
    }

    /// <summary>Paginated page + total row count + month total.</summary>
    public MonthlySalesPageResult GetMonthlySalesPage(int year, int month, int page, int pageSize, int cap = 500)
    {
        // Page numbers below 1 become 1. A page size under 10 becomes 25 rather than 10 and is
        // then held at the cap, so 5 gives 25 and 1000 with the default cap gives 500.
        if (page < 1) page = 1;
        if (pageSize < 10) pageSize = 25;
        if (pageSize > cap) pageSize = cap;

        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1);
        using var db = _factory.CreateDbContext();
        var baseQuery = db.Sales.AsNoTracking().Include(x => x.Customer)
            .Where(x => x.SaleDate >= start && x.SaleDate < end && x.Status == SaleStatus.Complete);

        // The row count and month total cover the whole month, whatever page is asked for, so the
        // caller can show page counts and a grand total.
        var total = baseQuery.Count();
        var monthTotal = baseQuery.Select(x => x.GrandTotal).ToList().Sum();
        // Page 3 with size 25 skips 50 rows and takes 25. A page past the end returns no rows,
        // while Total still reports the full count.
        var list = baseQuery.OrderBy(x => x.SaleDate)
            .Skip((page - 1) * pageSize).Take(pageSize).ToList();

        return new MonthlySalesPageResult
        {
            Total = total,
            Page = page,
            PageSize = pageSize,
            MonthTotal = monthTotal,
            Rows = list.Select(x => new MonthlySalesRow
            {
                InvoiceNo = x.InvoiceNo,
                SaleDate = x.SaleDate,
                CustomerName = x.Customer?.CustomerName ?? "",
                GrandTotal = x.GrandTotal
            }).ToList()
        };
    }

    /// <summary>
    /// Uses the same filter and order as the paged query with no paging, which suits a full export
    /// of the month.
    /// </summary>
    public List<MonthlySalesRow> GetAllMonthlySalesRows(int year, int month)
    {
        return MonthlySales(year, month).Select(x => new MonthlySalesRow
        {
            InvoiceNo = x.InvoiceNo,
            SaleDate = x.SaleDate,
            CustomerName = x.Customer?.CustomerName ?? "",
            GrandTotal = x.GrandTotal
        }).ToList();
    }

    /// <summary>
    /// Pages a month's expenses with the same clamping as the sales page. Ordering by ID after date
    /// keeps the order stable when several expenses share a timestamp, so rows neither repeat nor
    /// go missing across pages.
    /// </summary>
    public MonthlyExpensePageResult GetMonthlyExpensePage(int year, int month, int page, int pageSize, int cap = 500)
    {
        if (page < 1) page = 1;
        if (pageSize < 10) pageSize = 25;
        if (pageSize > cap) pageSize = cap;

        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1);
        using var db = _factory.CreateDbContext();
        var baseQuery = db.Expenses.AsNoTracking().Where(x => x.Date >= start && x.Date < end);
        var total = baseQuery.Count();
        var monthTotal = baseQuery.Select(x => x.Amount).ToList().Sum();
        var list = baseQuery.OrderBy(x => x.Date).ThenBy(x => x.ExpenseId)
            .Skip((page - 1) * pageSize).Take(pageSize).ToList();

        return new MonthlyExpensePageResult
        {
            Total = total,
            Page = page,
            PageSize = pageSize,
            MonthTotal = monthTotal,
            Rows = list.Select(MapMonthlyExpenseRow).ToList()
        };
    }

    public List<MonthlyExpenseRow> GetAllMonthlyExpenseRows(int year, int month)
    {
        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1);
        using var db = _factory.CreateDbContext();
        // Rows are loaded first, and the mapping runs in memory on the list.
        return db.Expenses.AsNoTracking()
            .Where(x => x.Date >= start && x.Date < end)
            .OrderBy(x => x.Date)
            .ThenBy(x => x.ExpenseId)
            .ToList()
            .Select(MapMonthlyExpenseRow)
            .ToList();
    }

    /// <summary>
    /// The reference pads the ID to six digits, so ID 42 becomes "EXP-000042"; longer IDs print in
    /// full.
    /// </summary>
    private static MonthlyExpenseRow MapMonthlyExpenseRow(Expense x) => new()
    {
        RefNo = $"EXP-{x.ExpenseId:D6}",
        ExpenseDate = x.Date,
        Title = x.Title,
        Remarks = x.Remarks ?? "",
        Amount = x.Amount
    };

    public ProfitLossResult ProfitLoss(int year, int month)
    {
        using var db = _factory.CreateDbContext();

        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1);

        // Held sales count here together with complete ones, and their detail lines are loaded so
        // cost of goods can be worked out.
        var sales = db.Sales.AsNoTracking()
            .Include(x => x.Details)
            .Where(x => x.SaleDate >= start &&
                        x.SaleDate < end &&
                        (x.Status == SaleStatus.Complete || x.Status == SaleStatus.Hold))
            .ToList();

        // Returns are chosen by return date within the month, whatever the month of the original
        // sale, and that sale's details are loaded to find each returned item's cost rate.
        var returns = db.SaleReturns.AsNoTracking()
            .Include(x => x.Details)
            .Include(x => x.Sale).ThenInclude(x => x.Details)
            .Where(x => x.ReturnDate >= start && x.ReturnDate < end)
            .ToList();

        decimal returnTotal = returns.Sum(x => x.TotalAmount);

        decimal expenseTotal = db.Expenses.AsNoTracking()
            .Where(x => x.Date >= start && x.Date < end)
            .Select(x => x.Amount)
            .ToList()
            .Sum();

        decimal salesTotal = sales.Sum(x => x.GrandTotal);

        decimal cogsTotal = sales.SelectMany(x => x.Details)
            .Sum(x => x.Qty * x.CostRate);

        // Each returned line costs its quantity times the cost rate of the first line on the
        // original sale with the same item, or 0 if none matches; 2 units returned at cost 30 give
        // 60.
        decimal returnCogsTotal = returns
            .SelectMany(ret => ret.Details.Select(d =>
                d.Qty * (ret.Sale?.Details.FirstOrDefault(s => s.ItemId == d.ItemId)?.CostRate ?? 0m)))
            .Sum();

        // Keeps cost of goods from going below zero when returned cost exceeds the month's sold
        // cost.
        decimal netCogs = Math.Max(0, cogsTotal - returnCogsTotal);

        // For example, sales 1000, returns 100, cost 600 less 60 returned give net sales 900,
        // gross profit 360 and, after expenses of 200, net profit 160.
        decimal netSales = salesTotal - returnTotal;
        decimal grossProfit = netSales - netCogs;
        decimal netProfit = grossProfit - expenseTotal;

        return new ProfitLossResult
        {
            Period = start.ToString("MMMM yyyy"),
            TotalSales = salesTotal,
            SalesReturn = returnTotal,
            NetSales = netSales,
            CostOfGoodsSold = netCogs,
            GrossProfit = grossProfit,
            Expenses = expenseTotal,
            NetProfit = netProfit
        };
    }

    /// <summary>
    /// The end date counts as a whole day through the start of the next day, while the start date
    /// is used as given, time included. Lines are grouped in memory by item name, so items sharing
    /// a name merge, and the result is sorted by sales amount, highest first.
    /// </summary>
    public List<(string Item, decimal Qty, decimal Amount, decimal Profit)> ItemWiseProfit(DateTime from, DateTime to)
    {
        using var db = _factory.CreateDbContext();

        return db.SaleDetails.AsNoTracking()
            .Include(x => x.Item)
            .Include(x => x.Sale)
            .Where(x => x.Sale != null &&
                        x.Sale.Status == SaleStatus.Complete &&
                        x.Sale.SaleDate >= from &&
                        x.Sale.SaleDate < to.Date.AddDays(1))
            .ToList()
            .GroupBy(x => x.Item.ItemName)
            .Select(g => (
                Item: g.Key,
                Qty: g.Sum(x => x.Qty),
                Amount: g.Sum(x => x.Amount),
                Profit: g.Sum(x => x.Profit)))
            .OrderByDescending(x => x.Amount)
            .ToList();
    }

    /// <summary>
    /// Only batches with stock left and an expiry date are returned. With no lower bound, batches
    /// already past their date are included along with those expiring within the given number of
    /// days from today.
    /// </summary>
    public List<ExpiryRow> Expiry(int days)
    {
        using var db = _factory.CreateDbContext();
        var limit = DateTime.Today.AddDays(days);

        return db.ItemBatches
            .AsNoTracking()
            .Include(x => x.Item)
            .Where(x => x.Qty > 0 &&
                        x.ExpiryDate != null &&
                        x.ExpiryDate <= limit)
            .OrderBy(x => x.ExpiryDate)
            .Select(x => new ExpiryRow
            {
                ItemName = x.Item.ItemName,
                BatchNo = x.BatchNo,
                ExpiryDate = x.ExpiryDate,
                Qty = x.Qty
            })
            .ToList();
    }

    /// <summary>
    /// Returns every batch, empty or undated ones included, with its item loaded and sorted by
    /// expiry date.
    /// </summary>
    public List<ItemBatch> Batches()
    {
        using var db = _factory.CreateDbContext();
        return db.ItemBatches.AsNoTracking().Include(x => x.Item).OrderBy(x => x.ExpiryDate).ToList();
    }
}
