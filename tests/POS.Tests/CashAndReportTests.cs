/*
 * Records sales, a return, manual cash movements and an expense through the services of a fresh
 * TestDb, then checks the daily cash book, opening balances and the monthly sales, expense and
 * profit-and-loss reports. Each test disposes its own TestDb, so no figures carry over between
 * tests. Sell is the shared way to record a completed one-line sale.
 */
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;
using Xunit;

namespace POS.Tests;

public class CashAndReportTests
{
    /// <summary>
    /// Checks out one line of qty at rate as a completed sale. A credit sale pays nothing up front,
    /// and any other method pays qty × rate in full. The test fails if checkout is refused;
    /// otherwise the new sale's id is returned.
    /// </summary>
    private static int Sell(TestDb t, int item, decimal qty, decimal rate, PaymentMethod method = PaymentMethod.Cash)
    {
        var r = t.Get<SaleService>().Checkout(new SaleRequest
        {
            Status = SaleStatus.Complete,
            PaymentMethod = method,
            Paid = method == PaymentMethod.Credit ? 0 : qty * rate,
            Lines = { new SaleLineRequest { ItemId = item, Qty = qty, SaleRate = rate, Amount = qty * rate } }
        });
        Assert.True(r.Success, r.Message);
        return r.Id;
    }

    [Fact]
    public void Daily_cash_book_after_a_sale_and_a_manual_cash_movement()
    {
        using var t = new TestDb();
        var item = t.AddItem("Soap", 30, 50, 10);
        Sell(t, item, 2, 50);
        Sell(t, item, 1, 50, PaymentMethod.Credit);
        var cash = t.Get<CashService>();

        Assert.True(cash.SaveManualMovement(true, 40, DateTime.Today, " float ", null).Success);
        Assert.True(cash.SaveManualMovement(false, 15, DateTime.Today, null, null).Success);

        // Cash tender is 2 × 50 = 100 and the credit sale adds 50, so the total is 150 over two
        // invoices. Cash in hand counts only cash: 100 + 40 − 15 = 125.
        var book = cash.GetDailyCashBook();
        Assert.Equal(100m, book.SalesByTender.Cash);
        Assert.Equal(50m, book.SalesByTender.Credit);
        Assert.Equal(150m, book.SalesByTender.Total);
        Assert.Equal(2, book.SalesByTender.InvoiceCount);
        Assert.Equal(40m, book.Lines.Single(x => x.Label == "Owner cash in").Amount);
        Assert.Equal(-15m, book.Lines.Single(x => x.Label == "Owner cash out").Amount);
        Assert.Equal(125m, book.CashInHand);
        Assert.Equal(125m, cash.GetTodaySnapshot().CashInHand);
        // The remark is expected to come back trimmed. The first movement saved is expected at
        // index 1, so the list puts the later movement first.
        Assert.Equal("float", cash.ListManualMovements()[1].Remarks);
    }

    [Fact]
    public void Manual_cash_movement_refuses_bad_input()
    {
        using var t = new TestDb();
        var cash = t.Get<CashService>();
        Assert.Equal("Amount must be greater than zero.", cash.SaveManualMovement(true, 0, DateTime.Today, null, null).Message);
        Assert.Equal("Future date is not allowed.", cash.SaveManualMovement(true, 5, DateTime.Today.AddDays(1), null, null).Message);
        // Neither refused call may leave a movement behind.
        Assert.Empty(cash.ListManualMovements());
    }

    [Fact]
    public void Yesterdays_closing_opens_today()
    {
        using var t = new TestDb();
        var cash = t.Get<CashService>();
        Assert.True(cash.SaveManualMovement(true, 70, DateTime.Today.AddDays(-1), null, null).Success);
        var today = cash.GetDailyCashBook();
        // With nothing else recorded, yesterday's 70 in is both today's opening balance and
        // today's cash in hand.
        Assert.Equal(70m, today.Opening);
        Assert.Equal(70m, today.CashInHand);
        // A day ahead keeps no balance row of its own: it opens with today's cash in hand as it stands.
        Assert.Equal(70m, cash.GetDailyCashBook(DateTime.Today.AddDays(1)).Opening);
        Assert.True(cash.SaveManualMovement(true, 30, DateTime.Today, null, null).Success);
        // Today's 30 in raises cash in hand to 100, and tomorrow's opening follows it.
        Assert.Equal(100m, cash.GetDailyCashBook(DateTime.Today.AddDays(1)).Opening);
    }

    [Fact]
    public void Monthly_sales_and_profit_loss_count_returns_and_expenses()
    {
        using var t = new TestDb();
        var item = t.AddItem("Soap", 30, 50, 20);
        var first = Sell(t, item, 4, 50);
        Sell(t, item, 2, 50);
        t.Get<SaleService>().ReturnSale(first, null, new[] { (item, 1m) });
        using (var db = t.Db())
        {
            db.Expenses.Add(new Expense { Date = DateTime.Now, Title = "Rent", Amount = 40 });
            db.SaveChanges();
        }
        var reports = t.Get<ReportService>();
        var now = DateTime.Today;

        // Two invoices, of 4 × 50 and 2 × 50, make the month total 300; the returned unit is not
        // taken off here.
        var page = reports.GetMonthlySalesPage(now.Year, now.Month, 1, 10);
        Assert.Equal(2, page.Total);
        Assert.Equal(300m, page.MonthTotal);
        // A page size of 0 is expected to fall back to 25.
        Assert.Equal(25, reports.GetMonthlySalesPage(now.Year, now.Month, 0, 5).PageSize);

        // Sales of 300, less one returned unit at 50, give net sales of 250. Five units stay sold,
        // and a cost of goods of 150 means 30 each, so gross profit is 100. The 40 rent then
        // leaves 60.
        var pl = reports.ProfitLoss(now.Year, now.Month);
        Assert.Equal(300m, pl.TotalSales);
        Assert.Equal(50m, pl.SalesReturn);
        Assert.Equal(250m, pl.NetSales);
        Assert.Equal(150m, pl.CostOfGoodsSold);
        Assert.Equal(100m, pl.GrossProfit);
        Assert.Equal(60m, pl.NetProfit);

        var expenses = reports.GetMonthlyExpensePage(now.Year, now.Month, 1, 25);
        // An expense added straight to the context, without a service, is still expected in the
        // report with a generated reference.
        Assert.Equal("EXP-000001", expenses.Rows.Single().RefNo);
        var dash = reports.Dashboard();
        // Today's dashboard figure is gross sales of 300, before the return, while month profit
        // after expense matches the net profit above.
        Assert.Equal(300m, dash.TodaySales);
        Assert.Equal(60m, dash.MonthProfitAfterExpense);
    }
}
