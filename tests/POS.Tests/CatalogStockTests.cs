/*
 * Tests of the catalog, purchase, stock, promotion and loyalty services, each run against a fresh
 * TestDb whose Get<T> resolves a service and whose Db() opens a context for checking rows
 * directly. TestDb.AddItem takes a name, buy price, sale price, starting stock and an optional
 * batch, and the item's code can be looked up by its name, as the CSV rows below do. Each test
 * drives the service calls in the order a screen would and checks both the returned result
 * (Success, Message, Id) and what was stored. Messages are compared as exact strings, so changing
 * a service's wording breaks these tests.
 */
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;
using Xunit;

namespace POS.Tests;

public class CatalogStockTests
{
    [Fact]
    public void An_item_saved_is_found_by_barcode_and_code()
    {
        using var t = new TestDb();
        var catalog = t.Get<CatalogService>();
        // On an empty catalog the next code is 1001, and asking for it reserves nothing: the save
        // below asks again and still gets 1001, which the lookup by "1001" confirms.
        Assert.Equal("1001", catalog.NextItemCode());
        // The barcode is given with surrounding spaces, yet the lookup by the bare "890123" finds
        // the item.
        var saved = catalog.SaveItem(new Item { ItemCode = catalog.NextItemCode(), Barcode = " 890123 ", ItemName = "Soap", SalePrice = 50, IsActive = true });
        Assert.True(saved.Success, saved.Message);

        Assert.Equal(saved.Id, catalog.FindByBarcodeOrCode("890123")!.ItemId);
        Assert.Equal(saved.Id, catalog.FindByBarcodeOrCode("1001")!.ItemId);
        Assert.Null(catalog.FindByBarcodeOrCode("nothing"));
        // Weight items have their own five-digit sequence, separate from the normal item codes.
        Assert.Equal("1002", catalog.NextItemCode());
        Assert.Equal("00001", catalog.NextWeightItemCode());
        // A barcode already in use is refused even for an item with a different code and name.
        Assert.Equal("This barcode is already used.", catalog.SaveItem(new Item { ItemCode = "X", Barcode = "890123", ItemName = "Other" }).Message);
        // The lower-case "soa" matches "Soap"; 20 is the row limit.
        Assert.Single(catalog.SearchLookup("soa", 20));
    }

    [Fact]
    public void Item_csv_import_adds_good_rows_and_reports_the_bad_one()
    {
        using var t = new TestDb();
        var catalog = t.Get<CatalogService>();
        // The header is taken from the template so the columns match what the importer expects,
        // and the quoted "Rice, fine" checks that a comma inside quotes stays in the name. With
        // the header as row 1, the Sugar row with price "abc" is row 4.
        var csv = catalog.ItemCsvTemplate().Split("\r\n")[0] + "\r\n"
                  + "2001,111,\"Rice, fine\",Grocery,,kg,60,70,5\r\n"
                  + "2002,,Oil,Grocery,,ltr,150,170,2\r\n"
                  + "2003,,Sugar,Grocery,,kg,abc,90,1\r\n";

        var result = catalog.ImportItemsFromCsv(csv);

        // The bad row is reported without stopping the good rows around it.
        Assert.Equal(2, result.Added);
        Assert.Equal("Row 4: price or minimum stock is not a number.", Assert.Single(result.Errors));
        Assert.Equal("Rice, fine", catalog.FindByBarcodeOrCode("111")!.ItemName);
        // Both good rows name "Grocery", and the category is created only once.
        Assert.Single(catalog.Categories());
        // On export, a name holding a comma is written back in quotes.
        Assert.Contains("\"Rice, fine\"", catalog.ExportItemsCsv());
        // Importing the same file again updates the two existing codes instead of adding them:
        // Updated is 2, so Updated − 1 is 1.
        Assert.Equal(1, catalog.ImportItemsFromCsv(csv).Updated - 1);
    }

    [Fact]
    public void A_grn_raises_stock_and_a_vendor_return_lowers_it()
    {
        using var t = new TestDb();
        // Starting stock is zero, so the GRN below is the only stock the item has.
        var item = t.AddItem("Syrup", 40, 60, 0);
        var purchases = t.Get<PurchaseService>();
        // A GRN needs no supplier; the batch expires 20 days from today.
        var grn = new PurchaseRequest { SupplierId = null, Lines = { new PurchaseLine { ItemId = item, BatchNo = "B7", ExpiryDate = DateTime.Today.AddDays(20), Qty = 12, BuyPrice = 45 } } };

        var saved = purchases.SavePurchase(grn);
        Assert.True(saved.Success, saved.Message);
        // 12 × 45 = 540.
        Assert.Equal(540m, purchases.GetPurchase(saved.Id)!.TotalAmount);
        var stock = t.Get<StockService>();
        Assert.Equal(12m, stock.GetAllStockRows("Syrup", false, false).Single().Balance);
        using (var db = t.Db())
            Assert.Equal(45m, db.Items.Single().BuyPrice);
        // The batch expiring in 20 days falls inside the 30-day expiry window.
        Assert.Single(t.Get<ReportService>().Expiry(30));

        var tooMany = new PurchaseRequest { Lines = { new PurchaseLine { ItemId = item, BatchNo = "B7", Qty = 13, BuyPrice = 45 } } };
        // A vendor return is checked against the batch balance of 12, and the message names what
        // is on hand.
        Assert.Equal("Only 12 of Syrup in stock.", purchases.SaveVendorReturn(tooMany).Message);
        var back = purchases.SaveVendorReturn(new PurchaseRequest { Lines = { new PurchaseLine { ItemId = item, BatchNo = "B7", Qty = 5, BuyPrice = 45 } } });
        Assert.True(back.Success, back.Message);
        // 12 received − 5 sent back = 7.
        Assert.Equal(7m, stock.GetAllStockRows("Syrup", false, false).Single().Balance);
        // 5 × 45 = 225.
        Assert.Equal(225m, purchases.GetPurchaseReturn(back.Id)!.TotalAmount);
        Assert.Equal("Add at least one item.", purchases.SavePurchase(new PurchaseRequest()).Message);
    }

    [Fact]
    public void Grn_csv_lines_are_read_and_bad_rows_reported()
    {
        using var t = new TestDb();
        t.AddItem("Syrup", 40, 60, 0);
        // Row 2 has a buy price of 0, row 3 names an unknown code, and row 4 has no quantity; the
        // asserts show that row 4 gives neither a line nor an error.
        var csv = "ItemCode,ItemName,BatchNo,ExpiryDate,Qty,BuyPrice\r\nSyrup,,B1,2030-01-31,6,0\r\nNone,,,,2,5\r\nSyrup,,,,,\r\n";
        var result = t.Get<PurchaseService>().ImportGrnLinesFromCsv(csv, null);
        var line = Assert.Single(result.Lines);
        // The 0 buy price in the file is replaced by the item's own buy price of 40, and the date
        // is read in year-month-day form.
        Assert.Equal((6m, 40m, new DateTime(2030, 1, 31)), (line.Qty, line.BuyPrice, line.ExpiryDate!.Value));
        Assert.Equal("Row 3: no item with code None.", Assert.Single(result.Errors));
    }

    [Fact]
    public void A_stock_adjustment_shows_in_the_ledger_and_opening_csv_adds_stock()
    {
        using var t = new TestDb();
        var item = t.AddItem("Pen", 5, 10, 20);
        var stock = t.Get<StockService>();

        Assert.Equal("Quantity must be greater than zero.", stock.Adjust(item, 0, false, null, null).Message);
        // An outgoing adjustment of 3 with the text "broken", which the ledger search below finds.
        Assert.True(stock.Adjust(item, 3, incoming: false, "broken", null).Success);

        // Search text, page 1, page size 25, and the item to filter by.
        var ledger = stock.GetLedgerPage("broken", 1, 25, item);
        var row = Assert.Single(ledger.Rows);
        Assert.Equal(("Adjustment", 3m), (row.TransactionType, row.QtyOut));
        // The Pen row adds 4; Ghost matches no item and is counted as an error, not added.
        var imported = stock.ImportOpeningStockFromCsv("ItemCode,ItemName,Qty,BuyPrice,BatchNo,ExpiryDate\r\nPen,Pen,4,6,,\r\nGhost,,1,1,,\r\n", null);
        Assert.Equal((1, 1), (imported.Added, imported.Errors.Count));
        var pen = stock.GetStockPage("Pen", 1, 25).Rows.Single();
        // Opening is the starting 20 plus the imported 4; balance is 24 − 3 adjusted out = 21.
        Assert.Equal((24m, 3m, 21m), (pen.Opening, pen.QtyOut, pen.Balance));
    }

    [Fact]
    public void Promotions_save_with_their_rules_and_refuse_bad_ones()
    {
        using var t = new TestDb();
        var item = t.AddItem("Pen", 5, 10, 20);
        var promotions = t.Get<PromotionService>();
        var promo = new Promotion { Code = promotions.NextCode(), Name = "Eid", StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(5), IsActive = true };

        // A promotion with neither slabs nor product rules is refused.
        Assert.Equal("Add at least one slab or product rule.", promotions.Save(promo, new(), new()).Message);
        var saved = promotions.Save(promo, new() { new PromotionSlab { FromValue = 500, DiscountPct = 5 } }, new() { new PromotionProduct { ItemId = item, BuyQty = 2, GetQty = 1, IsActive = true } });
        Assert.True(saved.Success, saved.Message);
        var back = promotions.Get(saved.Id)!;
        // The first code is PR-0001, slabs are numbered from 1, and Get loads each product rule
        // with its item.
        Assert.Equal(("PR-0001", 1, "Pen"), (back.Code, back.Slabs.Single().SeqNo, back.Products.Single().Item!.ItemName));
        // The code sequence moves on only once a promotion is saved.
        Assert.Equal("PR-0002", promotions.NextCode());
        // The saved promotion is active; List(true) returns it and List(false) returns none, so
        // the flag filters instead of widening the list.
        Assert.Single(promotions.List(true));
        Assert.Empty(promotions.List(false));
    }

    [Fact]
    public void Active_promotions_give_line_and_bill_discounts_and_free_items_on_a_sale()
    {
        using var t = new TestDb();
        var rice = t.AddItem("Rice", 400, 500, 20);
        var soap = t.AddItem("Soap", 30, 45, 20);
        var promotions = t.Get<PromotionService>();
        // Each call takes NextCode at that moment, so the promotion built after the first save
        // gets PR-0002.
        Promotion Promo(string slabBasis) => new() { Code = promotions.NextCode(), Name = "Eid", SlabBasis = slabBasis, StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(5), IsActive = true };
        // An amount-based slab: bills from 1000 get 10 % off.
        Assert.True(promotions.Save(Promo("AMOUNT"), new() { new PromotionSlab { FromValue = 1000, BenefitType = "PERCENT", DiscountPct = 10 } }, new()).Success);
        // A quantity-based slab of a fixed 50 from 5 units, plus two soap rules: 20 off the line
        // and buy 5 get 1 free.
        Assert.True(promotions.Save(Promo("QTY"), new() { new PromotionSlab { FromValue = 5, BenefitType = "FIXED", DiscountAmount = 50 } }, new()
        {
            new PromotionProduct { ItemId = soap, RuleType = "DISCOUNT_AMT", DiscountAmount = 20, IsActive = true },
            new PromotionProduct { ItemId = soap, RuleType = "BUY_GET", BuyQty = 5, GetQty = 1, IsActive = true }
        }).Success);

        // As the sale page does: its lines, the promotions, then Checkout.
        var lines = new List<SaleLineRequest>
        {
            new() { ItemId = rice, Qty = 2, SaleRate = 500, Amount = 1000 },
            new() { ItemId = soap, Qty = 5, SaleRate = 45, Amount = 225 }
        };
        // ApplyToSale changes the given lines in place and can append lines, which is why the same
        // list is passed to Checkout.
        promotions.ApplyToSale(lines);
        var r = t.Get<SaleService>().Checkout(new SaleRequest { PaymentMethod = PaymentMethod.Cash, Paid = 2000, Lines = lines });
        Assert.True(r.Success, r.Message);

        // Soap 225 − 20 = 205; bill 1205: 10 % (120.50) + 50 = 170.50, shared 141.49 and 29.01.
        var sale = t.Get<SaleService>().GetSale(r.Id)!;
        // The soap discount is its own 20 plus its 29.01 share, so 225 − 49.01 = 175.99; the third
        // line is the free soap from buy 5 get 1, at rate 0 with no discount.
        Assert.Equal(
            new[] { (rice, 2m, 500m, 141.49m, 858.51m), (soap, 5m, 45m, 49.01m, 175.99m), (soap, 1m, 0m, 0m, 0m) },
            sale.Details.OrderBy(x => x.SaleDetailId).Select(x => (x.ItemId, x.Qty, x.SaleRate, x.Discount, x.Amount)));
        // 1205 − 170.50 = 1034.50.
        Assert.Equal(1034.50m, sale.GrandTotal);
    }

    [Fact]
    public void A_promotion_out_of_its_dates_or_inactive_gives_nothing()
    {
        using var t = new TestDb();
        var item = t.AddItem("Pen", 5, 10, 20);
        var promotions = t.Get<PromotionService>();
        // FromValue 0 means any bill would qualify if the promotion were live.
        var slab = new List<PromotionSlab> { new() { FromValue = 0, BenefitType = "FIXED", DiscountAmount = 5 } };
        promotions.Save(new Promotion { Code = "PR-0001", Name = "Past", StartDate = DateTime.Today.AddDays(-9), EndDate = DateTime.Today.AddDays(-1), IsActive = true }, slab, new());
        promotions.Save(new Promotion { Code = "PR-0002", Name = "Off", StartDate = DateTime.Today, EndDate = DateTime.Today, IsActive = false }, slab, new());

        var lines = new List<SaleLineRequest> { new() { ItemId = item, Qty = 3, SaleRate = 10, Amount = 30 } };
        promotions.ApplyToSale(lines);
        // Neither the expired nor the inactive promotion touches the line.
        Assert.Equal((0m, 30m), (Assert.Single(lines).Discount, lines[0].Amount));
    }

    [Fact]
    public void Loyalty_points_are_earned_redeemed_and_reversed_on_a_return()
    {
        using var t = new TestDb();
        var item = t.AddItem("Rice", 50, 100, 50);
        var loyalty = t.Get<LoyaltyService>();
        // The asserts below show one point earned per 100 of sale and 1 off per point redeemed,
        // with at least 5 points per redemption.
        Assert.True(loyalty.SaveProgram(new LoyaltyProgram { ProgramName = "Default", PointPerAmount = 100, AmountPerPoint = 1, MinimumRedeemPoint = 5, IsActive = true }).Success);
        int customer;
        // The customer is written straight to the context because only its id is needed.
        using (var db = t.Db())
        {
            var c = new Customer { CustomerName = "Rahim", Mobile = "017" };
            db.Customers.Add(c);
            db.SaveChanges();
            customer = c.CustomerId;
        }
        SaleRequest Sale(decimal qty, decimal redeem) => new()
        {
            CustomerId = customer, PaymentMethod = PaymentMethod.Cash, Paid = 0, LoyaltyPointsToRedeem = redeem,
            Lines = { new SaleLineRequest { ItemId = item, Qty = qty, SaleRate = 100, Amount = qty * 100 } }
        };
        var sales = t.Get<SaleService>();

        var first = sales.Checkout(Sale(10, 0));
        // 10 × 100 = 1000 earns 10 points.
        Assert.Equal(10m, sales.GetSale(first.Id)!.LoyaltyPointsEarned);
        Assert.Equal("Minimum 5 points to redeem.", sales.Checkout(Sale(1, 2)).Message);
        // 20 asked against a balance of 10.
        Assert.Equal("Customer does not have enough points.", sales.Checkout(Sale(1, 20)).Message);

        var second = sales.Checkout(Sale(1, 6));
        var sale = sales.GetSale(second.Id)!;
        // Redeeming 6 points takes 6 off 100, giving 94; this sale earns nothing, and the balance
        // is 10 − 6 = 4.
        Assert.Equal((6m, 94m, 0m), (sale.LoyaltyRedeemAmount, sale.GrandTotal, sale.LoyaltyPointsEarned));
        // The search "rah" finds Rahim.
        Assert.Equal(4m, loyalty.GetCustomerBalancePage("rah", 1, 25).Rows.Single().Points);
        // Returning half of the first sale takes back half of its 10 points.
        Assert.True(sales.ReturnSale(first.Id, null, new[] { (item, 5m) }).Success);
        // 4 left minus the 5 taken back leaves no positive balance, and the balance page then
        // lists no customer.
        Assert.Empty(loyalty.GetCustomerBalancePage(null, 1, 25).Rows);
    }
}
