/*
 * Previews and prints a tailoring order as either a customer copy or a cutting copy, choosing the
 * route by whether A4 mode is active. On receipt paper, the customer copy goes through the generic
 * receipt job that CustomerJob builds. On receipt paper, the cutting copy previews in the slip
 * window and prints as raw ESC/POS bytes. In A4 mode, both copies preview in the slip window and
 * print as a PNG image. The id overload looks the order up through the session's tailor service,
 * then follows the same routing.
 */
using System.Windows;
using DorneLor.Ui;
using DorneLor.Windows;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Printing;

namespace DorneLor.Printing;

public static class TailorSlipPrint
{
    public static void Preview(Window owner, int orderId, bool cutting)
    {
        var order = Session.Tailor.GetOrder(orderId);
        if (order == null)
        {
            Dialogs.Warn("Order not found.");
            return;
        }

        Preview(owner, order, cutting);
    }

    public static void Preview(Window owner, TailorOrderDetail order, bool cutting)
    {
        // Only the customer copy on receipt paper uses the receipt window; a cutting copy or any
        // A4 setup opens the slip window.
        if (!cutting && !ReceiptPrint.IsA4())
        {
            InvoiceWindow.ShowReceipt(owner, CustomerJob(order));
            return;
        }

        new TailorSlipWindow(order, cutting) { Owner = owner }.ShowDialog();
    }

    public static void Print(TailorOrderDetail order, bool cutting)
    {
        if (ReceiptPrint.IsA4())
        {
            A4Print.Image(TailorA4.Png(order, cutting), cutting ? "Cutting copy" : "Customer copy");
            return;
        }

        if (cutting)
            ReceiptPrint.PrintRaw(EscPosTailor.Build(Session.Company, order, cutting: true, ReceiptPrint.PaperMm()));
        else
            ReceiptPrint.Print(CustomerJob(order));
    }

    /// <summary>
    /// Turns one order into a single-line receipt with no discount, VAT or change: the grand total
    /// equals the order total and the advance is shown as paid.
    /// </summary>
    public static ReceiptPrintJob CustomerJob(TailorOrderDetail o)
    {
        var company = Session.Company;
        // The first active printer sets the name and width; with no active printer the name is
        // null, and any size other than Mm58 gives 80 mm.
        var printer = Session.Admin.Printers().FirstOrDefault(x => x.IsActive);
        // The quantity is clamped to at least 1, so an order with qty 0 prints as 1 while its
        // amount stays o.Total.
        var qty = Math.Max(1, o.Qty);
        return new ReceiptPrintJob
        {
            PrinterName = printer?.PrinterName,
            PaperMm = printer?.PaperSize == PaperSizeMm.Mm58 ? 58 : 80,
            ShopName = company.ShopName,
            Address = company.Address,
            Mobile = company.Mobile,
            Email = company.Email,
            DocTitle = "Invoice",
            InvoiceNo = o.OrderNo,
            SaleDate = o.CreatedAt,
            CustomerName = o.CustomerName,
            DeliveryDate = o.DeliveryDate,
            ThankYou = string.IsNullOrWhiteSpace(company.ThankYouMessage) ? "Thank You!" : company.ThankYouMessage,
            ShowSaleTotals = true,
            SubTotal = o.Total,
            Discount = 0m,
            Vat = 0m,
            GrandTotal = o.Total,
            Paid = o.Advance,
            Change = 0m,
            Lines =
            [
                new ReceiptPrintLine
                {
                    ItemName = string.IsNullOrWhiteSpace(o.CategoryName) ? "Item" : o.CategoryName,
                    Qty = qty,
                    Rate = o.UnitPrice,
                    Amount = o.Total
                }
            ]
        };
    }
}
