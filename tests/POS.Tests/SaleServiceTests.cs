/*
 * Tests of SaleService checkout, held sales and returns, each on a fresh TestDb. TwoLines builds
 * the shared two-line request that the receipt test also uses. Checks go through the service's
 * read methods and straight through the context, to see the stock transactions and batch
 * quantities a sale leaves behind.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;
using Xunit;

namespace POS.Tests;

public class SaleServiceTests
{
    /// <summary>
    /// 2 × 50 + 1 × 30 = 130; paid defaults to 200.
    /// </summary>
    internal static SaleRequest TwoLines(int a, int b, SaleStatus status = SaleStatus.Complete, decimal paid = 200) => new()
    {
        Status = status,
        PaymentMethod = PaymentMethod.Cash,
        Paid = paid,
        Lines =
        {
            new SaleLineRequest { ItemId = a, Qty = 2, SaleRate = 50, Amount = 100 },
            new SaleLineRequest { ItemId = b, Qty = 1, SaleRate = 30, Amount = 30 }
        }
    };

    [Fact]
    public void Checkout_of_two_lines_saves_totals_tender_and_takes_stock_out()
    {
        using var t = new TestDb();
        // In this mode a sale beyond the stock on hand is refused, as the next test shows.
        t.Configure(c => c.StockMode = StockMode.NotAllowed);
        var a = t.AddItem("Soap", 30, 50, 10, "B1");
        var b = t.AddItem("Rice", 20, 30, 5);

        var r = t.Get<SaleService>().Checkout(TwoLines(a, b));

        Assert.True(r.Success, r.Message);
        // The first invoice is IN, the two-digit year, counter C1 and a seven-digit number
        // starting at 1.
        Assert.Equal($"IN-{DateTime.Now:yy}-C1-0000001", r.Reference);
        var sale = t.Get<SaleService>().GetSale(r.Id)!;
        Assert.Equal(130m, sale.GrandTotal);
        Assert.Equal(200m, sale.Paid);
        Assert.Equal(70m, sale.ChangeAmount);
        Assert.Equal(2, sale.Details.Count);
        // 2 × (50 − 30) on the soap, taken from its batch.
        Assert.Equal(40m, sale.Details.Single(x => x.ItemId == a).Profit);
        using var db = t.Db();
        // The batch of 10 loses the 2 soaps sold.
        Assert.Equal(8m, db.ItemBatches.Single().Qty);
        // 2 soaps + 1 rice = 3 units out as sale transactions.
        Assert.Equal(3m, db.StockTransactions.Where(x => x.TransactionType == TransactionType.Sale).Select(x => x.QtyOut).ToList().Sum());
        // The second checkout's invoice number ends in 2.
        Assert.Equal(2, t.Get<SaleService>().Checkout(TwoLines(a, b)).Reference![^1] - '0');
    }

    [Fact]
    public void Checkout_refuses_what_the_service_checks()
    {
        using var t = new TestDb();
        t.Configure(c => c.StockMode = StockMode.NotAllowed);
        // Only 1 soap is in stock, and TwoLines asks for 2.
        var a = t.AddItem("Soap", 30, 50, 1);
        var b = t.AddItem("Rice", 20, 30, 5);
        var sales = t.Get<SaleService>();

        Assert.Equal("Add at least one item.", sales.Checkout(new SaleRequest()).Message);
        Assert.Equal("Insufficient stock for Soap.", sales.Checkout(TwoLines(a, b)).Message);
        Assert.Equal("Held sale not found.", sales.Checkout(new SaleRequest { HeldSaleId = 99, Lines = TwoLines(a, b).Lines }).Message);
        var redeem = new SaleRequest { LoyaltyPointsToRedeem = 10, Lines = { new SaleLineRequest { ItemId = b, Qty = 1, SaleRate = 30, Amount = 30 } } };
        Assert.Equal("Loyalty program is not active.", sales.Checkout(redeem).Message);

        using var db = t.Db();
        // None of the refused checkouts left a sale behind.
        Assert.Empty(db.Sales);
    }

    [Fact]
    public void Held_sale_takes_no_stock_until_CompleteHeldSale()
    {
        using var t = new TestDb();
        var a = t.AddItem("Soap", 30, 50, 10);
        var b = t.AddItem("Rice", 20, 30, 5);
        var sales = t.Get<SaleService>();

        var held = sales.Checkout(TwoLines(a, b, SaleStatus.Hold, paid: 500));
        Assert.True(held.Success, held.Message);
        Assert.Single(sales.GetSales(status: SaleStatus.Hold));
        using (var db = t.Db())
        {
            Assert.Equal(130m, db.Sales.Single().Paid); // a deposit is capped at the total
            Assert.DoesNotContain(db.StockTransactions, x => x.TransactionType == TransactionType.Sale);
        }

        // 130 − 10 discount = 120; 150 paid gives 30 change.
        var done = sales.CompleteHeldSale(held.Id, new SaleRequest { PaymentMethod = PaymentMethod.Card, Discount = 10, Paid = 150 });

        Assert.True(done.Success, done.Message);
        // Completing keeps the held sale's invoice number.
        Assert.Equal(held.Reference, done.Reference);
        var sale = sales.GetSale(held.Id)!;
        Assert.Equal(SaleStatus.Complete, sale.Status);
        Assert.Equal(120m, sale.GrandTotal);
        Assert.Equal(30m, sale.ChangeAmount);
        using (var db = t.Db())
            Assert.Equal(2, db.StockTransactions.Count(x => x.TransactionType == TransactionType.Sale));
        // A sale that has been completed cannot be completed again.
        Assert.Equal("This sale is not on hold.", sales.CompleteHeldSale(held.Id, new SaleRequest()).Message);
        Assert.Equal("Held sale not found.", sales.CompleteHeldSale(999, new SaleRequest()).Message);
    }

    [Fact]
    public void A_recalled_held_sale_saved_with_new_lines_keeps_its_invoice_number()
    {
        using var t = new TestDb();
        var a = t.AddItem("Soap", 30, 50, 10);
        var b = t.AddItem("Rice", 20, 30, 5);
        var sales = t.Get<SaleService>();
        var held = sales.Checkout(TwoLines(a, b, SaleStatus.Hold));

        var request = TwoLines(a, b);
        // Checkout with HeldSaleId completes the held sale with these lines, here the soap line
        // alone.
        request.HeldSaleId = held.Id;
        request.Lines.RemoveAt(1);
        var done = sales.Checkout(request);

        Assert.Equal((held.Id, held.Reference), (done.Id, done.Reference));
        Assert.Empty(sales.GetSales(status: SaleStatus.Hold));
        var sale = Assert.Single(sales.GetSales(status: SaleStatus.Complete));
        // Only the soap line is left: 2 × 50 = 100.
        Assert.Equal((1, 100m), (sale.Details.Count, sale.GrandTotal));
        // The held sale was used up, so the same request is refused.
        Assert.Equal("This sale is not on hold.", sales.Checkout(request).Message);
    }

    [Fact]
    public void Return_puts_stock_back_and_marks_a_full_return()
    {
        using var t = new TestDb();
        var a = t.AddItem("Soap", 30, 50, 10, "B1");
        var b = t.AddItem("Rice", 20, 30, 5);
        var sales = t.Get<SaleService>();
        var sale = sales.Checkout(TwoLines(a, b));

        // 3 soaps asked against the 2 sold.
        Assert.Equal("Invalid return quantity.", sales.ReturnSale(sale.Id, null, new[] { (a, 3m) }).Message);
        Assert.Equal("Select items to return.", sales.ReturnSale(sale.Id, null, Array.Empty<(int, decimal)>()).Message);

        var part = sales.ReturnSale(sale.Id, null, new[] { (a, 1m) });
        Assert.True(part.Success, part.Message);
        // 1 × 50.
        Assert.Equal(50m, sales.GetSaleReturn(part.Id)!.TotalAmount);
        Assert.Equal(SaleStatus.Complete, sales.GetSale(sale.Id)!.Status);

        // Earlier returns count: one soap is left to return, and returning it with the rice
        // completes the return.
        Assert.Equal("Invalid return quantity.", sales.ReturnSale(sale.Id, null, new[] { (a, 2m) }).Message);
        var rest = sales.ReturnSale(sale.Id, null, new[] { (a, 1m), (b, 1m) });
        Assert.True(rest.Success, rest.Message);
        // With every line returned, the sale is marked Returned.
        Assert.Equal(SaleStatus.Returned, sales.GetSale(sale.Id)!.Status);
        using var db = t.Db();
        // The batch is back to its starting 10.
        Assert.Equal(10m, db.ItemBatches.Single().Qty);
        // A Returned sale can take no further returns.
        Assert.Equal("Only completed sales can be returned.", sales.ReturnSale(sale.Id, null, new[] { (a, 1m) }).Message);
    }
}
