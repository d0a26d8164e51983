/*
 * Builds thermal slip print jobs for purchases, purchase returns, sale returns and expenses. Each
 * From method turns its entity's detail rows into ReceiptPrintLine values and passes them to
 * BaseJob with a title, document number, date and party. BaseJob reads shop details and the first
 * active printer from Session and sums the line amounts into the totals. Session.Company is used
 * without a null check, so it must be set before any call.
 */
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace DorneLor.Printing;

/// <summary>
/// Map purchase / purchase-return / sale-return / expense entities to thermal slip jobs.
/// </summary>
public static class SlipPrint
{
    /// <summary>Merge shop info and active printer row into a slip job.</summary>
    public static ReceiptPrintJob BaseJob(
        string docTitle,
        string invoiceNo,
        DateTime date,
        string partyLabel,
        string partyName,
        IEnumerable<ReceiptPrintLine> lines,
        bool saleTotals = false)
    {
        var c = Session.Company;
        // If no printer is active, PrinterName stays null and the paper width falls back to 80 mm,
        // because a null size never equals Mm58.
        var pr = Session.Admin.Printers().FirstOrDefault(x => x.IsActive);
        // Materialising the lines lets the sequence be enumerated once and reused for both the sum
        // and Lines.
        var list = lines.ToList();
        // SubTotal and GrandTotal both get this plain sum, with no discount or tax applied. For
        // example, amounts 100 and 50 give 150 for each.
        var sum = list.Sum(x => x.Amount);
        return new ReceiptPrintJob
        {
            PrinterName = pr?.PrinterName,
            PaperMm = pr?.PaperSize == PaperSizeMm.Mm58 ? 58 : 80,
            ShopName = c.ShopName,
            Address = c.Address,
            Mobile = c.Mobile,
            Email = c.Email,
            DocTitle = docTitle,
            InvoiceNo = invoiceNo,
            SaleDate = date,
            PartyLabel = partyLabel,
            CustomerName = partyName,
            ThankYou = c.ThankYouMessage,
            ShowSaleTotals = saleTotals,
            SubTotal = sum,
            GrandTotal = sum,
            Lines = list,
        };
    }

    /// <summary>
    /// Rate shows the buy price. An unloaded item prints as "Item", and a missing supplier leaves
    /// the party name null.
    /// </summary>
    public static ReceiptPrintJob FromPurchase(Purchase purchase) =>
        BaseJob("GRN",
            purchase.InvoiceNo,
            purchase.PurchaseDate,
            "Supplier",
            purchase.Supplier?.SupplierName,
            purchase.Details.Select(x => new ReceiptPrintLine
            {
                ItemName = x.Item?.ItemName ?? "Item",
                Qty = x.Qty,
                Rate = x.BuyPrice,
                Amount = x.Amount,
            }));

    /// <summary>
    /// When the return has no supplier of its own, the original purchase's supplier is used.
    /// </summary>
    public static ReceiptPrintJob FromPurchaseReturn(PurchaseReturn ret) =>
        BaseJob("Purchase Return",
            ret.ReturnNo,
            ret.ReturnDate,
            "Supplier",
            ret.Supplier?.SupplierName ?? ret.Purchase?.Supplier?.SupplierName,
            ret.Details.Select(x => new ReceiptPrintLine
            {
                ItemName = x.Item?.ItemName ?? "Item",
                Qty = x.Qty,
                Rate = x.Rate,
                Amount = x.Amount,
            }));

    /// <summary>
    /// The customer comes through the linked sale, so it is null if the sale or customer is not
    /// loaded.
    /// </summary>
    public static ReceiptPrintJob FromSaleReturn(SaleReturn ret) =>
        BaseJob("Sales Return",
            ret.ReturnNo,
            ret.ReturnDate,
            "Customer",
            ret.Sale?.Customer?.CustomerName,
            ret.Details.Select(x => new ReceiptPrintLine
            {
                ItemName = x.Item?.ItemName ?? "Item",
                Qty = x.Qty,
                Rate = x.Rate,
                Amount = x.Amount,
            }));

    public static ReceiptPrintJob FromExpense(Expense expense)
    {
        // The number is the expense id zero-padded to six digits, so id 42 becomes EXP-000042.
        var j = BaseJob(
            "Expense",
            $"EXP-{expense.ExpenseId:D6}",
            expense.Date,
            "Title",
            expense.Title,
            new[]
            {
                new ReceiptPrintLine
                {
                    // An expense prints as one line with quantity 1. Blank remarks are dropped and
                    // other remarks are trimmed.
                    ItemName = expense.Title,
                    LineDescription = string.IsNullOrWhiteSpace(expense.Remarks) ? null : expense.Remarks.Trim(),
                    Qty = 1,
                    Rate = expense.Amount,
                    Amount = expense.Amount,
                },
            },
            false);
        j.ShowSaleTotals = false;
        return j;
    }
}
