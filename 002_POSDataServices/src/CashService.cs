/*
 * Keeps a running cash drawer balance for each branch, one stored row per business day, where each
 * day's opening is the previous day's closing. The closing is that opening plus a net computed
 * from the day's cash sales, customer collections, owner cash in, supplier payments, expenses and
 * owner cash out. Public methods read the branch from the first configuration row and call
 * EnsureDay to create the day row and its system opening movement when missing. They then
 * recompute and save the closing. The daily cash book repeats the same sums so it can show them as
 * labelled lines.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace POS.Data.Services;

public sealed class CashService
{
    /// <summary>
    /// Each method creates and disposes its own context, so no tracked entities are shared between
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;

    public CashService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    /// <summary>Running drawer balance for today and refreshes <c>ClosingAmount</c>.</summary>
    public CashSnapshot GetTodaySnapshot()
    {
        using var db = _factory.CreateDbContext();
        var branch = ResolveBranchCode(db);
        var day = DateTime.Today;
        EnsureDay(db, branch, day);
        // The null-forgiving operator relies on EnsureDay having just found or inserted this row.
        var row = GetDayRow(db, branch, day)!;
        var net = ComputeDayNet(db, branch, day);
        var closing = row.OpeningAmount + net;
        row.ClosingAmount = closing;
        db.SaveChanges();

        return new CashSnapshot
        {
            CashInHand = closing,
            Opening = row.OpeningAmount,
            TodayNet = net
        };
    }

    /// <summary>
    /// Reads a report for one day and writes rows only when the day is not in the future.
    /// </summary>
    public DailyCashBookReport GetDailyCashBook(DateTime? date = null)
    {
        using var db = _factory.CreateDbContext();
        var branch = ResolveBranchCode(db);
        var day = (date ?? DateTime.Today).Date;
        // A day ahead gets no stored row, which would keep a stale opening: it opens with today's
        // cash in hand.
        var future = day > DateTime.Today;
        if (!future)
            EnsureDay(db, branch, day);
        var opening = future ? ComputeSnapshot(db, branch).CashInHand : GetDayRow(db, branch, day)!.OpeningAmount;
        // The sales-by-tender lines are for display only; the closing comes from ComputeDayNet,
        // not from these totals.
        var tender = new ReportService(_factory, this).GetDailyTenderTotals(day);
        var next = day.AddDays(1);

        // Amounts are loaded and then summed in memory, so a day with no rows sums to 0.
        var collections = db.Receipts.AsNoTracking()
            .Where(x => x.Date >= day && x.Date < next)
            .Select(x => x.Amount).ToList().Sum();
        var supplierPay = db.Payments.AsNoTracking()
            .Where(x => x.Date >= day && x.Date < next)
            .Select(x => x.Amount).ToList().Sum();
        var expenses = db.Expenses.AsNoTracking()
            .Where(x => x.Date >= day && x.Date < next)
            .Select(x => x.Amount).ToList().Sum();
        var ownerIn = db.CashMovements.AsNoTracking()
            .Where(x => x.BranchCode == branch && !x.IsSystem
                        && x.Kind == CashMovementKind.CashIn
                        && x.MovementDate >= day && x.MovementDate < next)
            .Select(x => x.Amount).ToList().Sum();
        var ownerOut = db.CashMovements.AsNoTracking()
            .Where(x => x.BranchCode == branch && !x.IsSystem
                        && x.Kind == CashMovementKind.CashOut
                        && x.MovementDate >= day && x.MovementDate < next)
            .Select(x => x.Amount).ToList().Sum();

        // For a future day this is today's cash in hand plus that day's own net.
        var closing = opening + ComputeDayNet(db, branch, day);
        // Outflows are negated so the drawer lines carry their sign.
        var lines = new List<DailyCashBookLine>
        {
            new() { Section = "Opening", Label = "Cash opening (carry forward)", Amount = opening },
            new() { Section = "Sales", Label = "Cash sales (invoice total)", Amount = tender.Cash },
            new() { Section = "Sales", Label = "Card sales", Amount = tender.Card },
            new() { Section = "Sales", Label = "Mobile / bKash sales", Amount = tender.Mobile },
            new() { Section = "Sales", Label = "Credit sales", Amount = tender.Credit },
            new() { Section = "Sales", Label = "Other sales", Amount = tender.Other },
            new() { Section = "Sales", Label = "Total sales", Amount = tender.Total, IsTotal = true },
            new() { Section = "Cash drawer", Label = "Collection (customer due)", Amount = collections },
            new() { Section = "Cash drawer", Label = "Owner cash in", Amount = ownerIn },
            new() { Section = "Cash drawer", Label = "Supplier payment", Amount = -supplierPay },
            new() { Section = "Cash drawer", Label = "Shop expense", Amount = -expenses },
            new() { Section = "Cash drawer", Label = "Owner cash out", Amount = -ownerOut },
            new() { Section = "Closing", Label = "Cash in hand (drawer)", Amount = closing, IsTotal = true }
        };

        return new DailyCashBookReport
        {
            BusinessDate = day,
            BranchCode = branch,
            Opening = opening,
            CashInHand = closing,
            SalesByTender = tender,
            Lines = lines
        };
    }

    /// <summary>
    /// Returns the branch's non-system movements, newest first, with ties broken by descending id.
    /// At most take rows are returned.
    /// </summary>
    public List<CashMovement> ListManualMovements(int take = 200)
    {
        using var db = _factory.CreateDbContext();
        var branch = ResolveBranchCode(db);
        return db.CashMovements.AsNoTracking()
            .Where(x => x.BranchCode == branch && !x.IsSystem)
            .OrderByDescending(x => x.MovementDate)
            .ThenByDescending(x => x.CashMovementId)
            .Take(take)
            .ToList();
    }

    /// <summary>
    /// Rejects non-positive amounts and future dates before opening a context.
    /// </summary>
    public ServiceResult SaveManualMovement(bool cashIn, decimal amount, DateTime date, string? remarks, int? userId)
    {
        if (amount <= 0)
            return ServiceResult.Fail("Amount must be greater than zero.");

        var day = date.Date;
        if (day > DateTime.Today)
            return ServiceResult.Fail("Future date is not allowed.");

        using var db = _factory.CreateDbContext();
        var branch = ResolveBranchCode(db);
        // Creates the day's row first, so a movement on a day without one still has an opening to
        // add to. Only this day's closing is refreshed; rows for later days keep the opening they
        // were created with.
        EnsureDay(db, branch, day);

        var movement = new CashMovement
        {
            BranchCode = branch,
            MovementDate = day.Add(DateTime.Now.TimeOfDay),
            Kind = cashIn ? CashMovementKind.CashIn : CashMovementKind.CashOut,
            Amount = decimal.Round(amount, 2),
            Remarks = string.IsNullOrWhiteSpace(remarks) ? null : remarks.Trim(),
            UserId = userId,
            IsSystem = false
        };
        db.CashMovements.Add(movement);
        // The movement must be saved first: ComputeDayNet queries the database untracked and
        // would not see an unsaved row.
        db.SaveChanges();
        // RefreshClosing only changes the tracked row, so the second SaveChanges persists the new
        // closing.
        RefreshClosing(db, branch, day);
        db.SaveChanges();
        return ServiceResult.Ok(cashIn ? "Cash in saved." : "Cash out saved.");
    }

    /// <summary>
    /// Works on the caller's context, so its SaveChanges also saves any other pending changes the
    /// caller has made on db.
    /// </summary>
    public static CashSnapshot ComputeSnapshot(PosDbContext db, string branchCode, DateTime? asOfDate = null)
    {
        var branch = NormalizeBranch(branchCode);
        var day = (asOfDate ?? DateTime.Today).Date;
        // A day ahead is taken as today, so no row with a stale opening is stored for it.
        if (day > DateTime.Today)
            day = DateTime.Today;
        EnsureDay(db, branch, day);
        var row = GetDayRow(db, branch, day)!;
        var net = ComputeDayNet(db, branch, day);
        var closing = row.OpeningAmount + net;
        row.ClosingAmount = closing;
        db.SaveChanges();

        return new CashSnapshot
        {
            CashInHand = closing,
            Opening = row.OpeningAmount,
            TodayNet = net
        };
    }

    /// <summary>
    /// With no configuration row, or a blank code, the branch becomes "MAIN".
    /// </summary>
    private static string ResolveBranchCode(PosDbContext db)
        => NormalizeBranch(db.Configurations.AsNoTracking().FirstOrDefault()?.LicenseLocationCode);

    /// <summary>
    /// Trims and uppercases the code, so " ab1 " and "AB1" name the same branch.
    /// </summary>
    private static string NormalizeBranch(string? code)
        => string.IsNullOrWhiteSpace(code) ? "MAIN" : code.Trim().ToUpperInvariant();

    /// <summary>
    /// Returns a tracked entity, so setting ClosingAmount on it is saved by the next SaveChanges.
    /// </summary>
    private static CashDayBalance? GetDayRow(PosDbContext db, string branch, DateTime day)
        => db.CashDayBalances.FirstOrDefault(x => x.BranchCode == branch && x.BusinessDate == day.Date);

    /// <summary>
    /// Recomputes the previous day's closing on every call. Only the immediately preceding day is
    /// consulted: if it has no row, the new day opens at 0 even when earlier days exist. Suppose
    /// yesterday opened at 300 with a net of 50. Its closing becomes 350, and today's row is
    /// inserted with opening and closing of 350.
    /// </summary>
    private static void EnsureDay(PosDbContext db, string branch, DateTime day)
    {
        day = day.Date;
        var yesterday = day.AddDays(-1);
        var yRow = GetDayRow(db, branch, yesterday);
        if (yRow is not null)
            yRow.ClosingAmount = yRow.OpeningAmount + ComputeDayNet(db, branch, yesterday);

        var today = GetDayRow(db, branch, day);
        // An existing row is left unchanged; its opening is not recomputed from yesterday's fresh
        // closing.
        if (today is not null)
            return;

        var opening = yRow?.ClosingAmount ?? 0m;
        db.CashDayBalances.Add(new CashDayBalance
        {
            BranchCode = branch,
            BusinessDate = day,
            OpeningAmount = opening,
            ClosingAmount = opening
        });
        // Saved immediately, so the caller's following GetDayRow finds the row. This also persists
        // yesterday's recomputed closing.
        db.SaveChanges();

        // Matches on the date part only, so at most one system opening movement is added per
        // branch and day.
        var exists = db.CashMovements.Any(x =>
            x.BranchCode == branch && x.Kind == CashMovementKind.OpeningBalance
            && x.MovementDate.Date == day && x.IsSystem);
        if (!exists)
        {
            db.CashMovements.Add(new CashMovement
            {
                BranchCode = branch,
                MovementDate = day,
                Kind = CashMovementKind.OpeningBalance,
                Amount = opening,
                Remarks = "Day opening (carry forward)",
                IsSystem = true
            });
            db.SaveChanges();
        }
    }

    /// <summary>
    /// Does not save; callers must call SaveChanges afterwards.
    /// </summary>
    private static void RefreshClosing(PosDbContext db, string branch, DateTime day)
    {
        EnsureDay(db, branch, day);
        var row = GetDayRow(db, branch, day)!;
        var net = ComputeDayNet(db, branch, day);
        row.ClosingAmount = row.OpeningAmount + net;
    }

    /// <summary>
    /// Sales count only when complete and paid by cash, using the amount paid. Receipts, payments
    /// and expenses are filtered by date alone. Owner movements are filtered by branch and exclude
    /// system rows, so the opening movement is not counted twice.
    /// </summary>
    private static decimal ComputeDayNet(PosDbContext db, string branch, DateTime day)
    {
        day = day.Date;
        var next = day.AddDays(1);

        var saleCash = db.Sales.AsNoTracking()
            .Where(x => x.Status == SaleStatus.Complete && x.SaleDate >= day && x.SaleDate < next
                        && x.PaymentMethod == PaymentMethod.Cash)
            .Select(x => x.Paid)
            .ToList()
            .Sum();
        var collections = db.Receipts.AsNoTracking()
            .Where(x => x.Date >= day && x.Date < next)
            .Select(x => x.Amount)
            .ToList()
            .Sum();
        var supplierPay = db.Payments.AsNoTracking()
            .Where(x => x.Date >= day && x.Date < next)
            .Select(x => x.Amount)
            .ToList()
            .Sum();
        var expenses = db.Expenses.AsNoTracking()
            .Where(x => x.Date >= day && x.Date < next)
            .Select(x => x.Amount)
            .ToList()
            .Sum();
        var ownerIn = db.CashMovements.AsNoTracking()
            .Where(x => x.BranchCode == branch && !x.IsSystem
                        && x.Kind == CashMovementKind.CashIn
                        && x.MovementDate >= day && x.MovementDate < next)
            .Select(x => x.Amount)
            .ToList()
            .Sum();
        var ownerOut = db.CashMovements.AsNoTracking()
            .Where(x => x.BranchCode == branch && !x.IsSystem
                        && x.Kind == CashMovementKind.CashOut
                        && x.MovementDate >= day && x.MovementDate < next)
            .Select(x => x.Amount)
            .ToList()
            .Sum();

        // Cash paid 1000, collections 200 and owner in 50, less supplier 300, expenses 100 and
        // owner out 20, gives a net of 830.
        return saleCash + collections + ownerIn - supplierPay - expenses - ownerOut;
    }

    /// <summary>
    /// CashInHand always equals Opening plus TodayNet at the time the snapshot was built.
    /// </summary>
    public sealed class CashSnapshot
    {
        public decimal CashInHand { get; init; }
        public decimal Opening { get; init; }
        public decimal TodayNet { get; init; }
    }
}
