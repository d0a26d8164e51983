/*
 * Serves three sale lists from one page, chosen by a mode string: "held", "return", and any other
 * value as history. `Reload` picks a status filter and date range from the mode, queries
 * `Session.Sales`, and maps each sale to a `Row` of preformatted strings, with paid and due
 * amounts taken from `HeldPaidDue`. The action button acts by mode. In held mode it opens the sale
 * in the main window. In return mode it returns every line of the selected invoice and shows the
 * return slip. In history mode it refreshes. Printing reloads the sale by id and turns it into a
 * receipt job with `ToSaleJob`.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DorneLor.Printing;
using DorneLor.Ui;
using DorneLor.Windows;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace DorneLor.Pages.Sale;

public partial class SalesListPage : UserControl
{
    private readonly string _mode;

    public SalesListPage(string mode)
    {
        InitializeComponent();
        _mode = mode;
        // Any mode other than "held" or "return" gets the history title and a Refresh button, but
        // `Reload` only syncs from the server when the mode is exactly "history".
        TitleText.Text = mode switch { "held" => "Held Sales", "return" => "Sales Return", _ => "Sales History" };
        ActionBtn.Content = mode switch { "held" => "Complete Selected", "return" => "Return Selected invoice", _ => "Refresh" };
        FromBox.SelectedDate = DateTime.Today;
        ToBox.SelectedDate = DateTime.Today;
        // Held sales are listed without a date filter, so the pickers are hidden and `Reload`
        // passes null dates.
        if (mode == "held")
        {
            FromBox.Visibility = Visibility.Collapsed;
            ToBox.Visibility = Visibility.Collapsed;
        }
        Reload();
    }

    private void Load_Click(object sender, RoutedEventArgs e) => Reload();

    private void Reload()
    {
        // In counter-client mode, history first pulls catalog data from the server before querying
        // sales.
        if (_mode == "history" && Session.Config.SystemMode == SystemMode.CounterClient)
            CounterLanCatalog.SyncAllFromServer();

        // Held mode lists only sales on hold, return mode lists only completed sales, and history
        // passes null so every status is listed.
        var status = _mode == "held"
            ? (SaleStatus?)SaleStatus.Hold
            : _mode == "return"
                ? SaleStatus.Complete
                : null;
        var from = _mode == "held" ? (DateTime?)null : FromBox.SelectedDate;
        var to = _mode == "held" ? (DateTime?)null : ToBox.SelectedDate;
        Grid.ItemsSource = Session.Sales.GetSales(from, to, status)
            .Select(x =>
            {
                var amounts = HeldPaidDue(x);
                return new Row
                {
                    SaleId = x.SaleId,
                    InvoiceNo = x.InvoiceNo,
                    DateText = x.SaleDate.ToString("dd-MM-yyyy HH:mm"),
                    Customer = x.Customer?.CustomerName ?? "Walk-in",
                    Total = x.GrandTotal.ToString("N2"),
                    Paid = amounts.paid.ToString("N2"),
                    Due = amounts.due.ToString("N2"),
                    Status = x.Status.ToString()
                };
            })
            .ToList();
    }

    /// <summary>
    /// For a held sale, a payment that already covers the grand total is shown as nothing paid.
    /// Example: held total 500 and paid 500 gives paid 0 and due 500. Held total 500 and paid 200
    /// gives 200 and 300. A non-held sale with total 500 and paid 600 gives paid 600 and due 0. A
    /// held sale with a zero total keeps its paid amount.
    /// </summary>
    private static (decimal paid, decimal due) HeldPaidDue(POS.Core.Entities.Sale sale)
    {
        if (sale.Status != SaleStatus.Hold)
            return (sale.Paid, Math.Max(0m, sale.GrandTotal - sale.Paid));

        var paid = sale.Paid;
        if (sale.GrandTotal > 0 && paid >= sale.GrandTotal)
            paid = 0m;

        return (paid, Math.Max(0m, sale.GrandTotal - paid));
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element to its `DataGridRow` and selects it, so
    /// the context-menu print acts on the row under the cursor.
    /// </summary>
    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        while (source != null && source is not DataGridRow)
            source = VisualTreeHelper.GetParent(source);

        if (source is DataGridRow row)
        {
            row.IsSelected = true;
            Grid.SelectedItem = row.Item;
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        PrintSelected();
    }

    private void ContextPrint_Click(object sender, RoutedEventArgs e)
    {
        PrintSelected();
    }

    private void PrintSelected()
    {
        // Rows hold only display strings, so the full sale is fetched again by id before building
        // the receipt.
        if (Grid.SelectedItem is not Row row)
        {
            MessageText.Text = "Select an invoice first.";
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            return;
        }

        var sale = Session.Sales.GetSale(row.SaleId);
        if (sale == null)
        {
            MessageText.Text = "Invoice not found.";
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            return;
        }

        MessageText.Text = "";
        InvoiceWindow.ShowReceipt(Window.GetWindow(this), ToSaleJob(sale));
    }

    private void Action_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Row row)
        {
            // With nothing selected, history mode simply refreshes instead of showing an error.
            if (_mode == "history")
            {
                Reload();
                return;
            }

            MessageText.Text = _mode == "held" ? "Select a held sale first." : "Select an invoice first.";
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            return;
        }

        ServiceResult result;
        if (_mode == "held")
        {
            // Rechecks that the sale still exists and is still on hold before opening it, and
            // refreshes the list when it is not.
            var held = Session.Sales.GetSale(row.SaleId);
            if (held == null || held.Status != SaleStatus.Hold)
            {
                MessageText.Text = "Held sale not found.";
                MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                Reload();
                return;
            }

            // Held mode ends here: the main window takes over the sale, and this page shows no
            // message and does not reload.
            if (Window.GetWindow(this) is MainWindow main)
                main.OpenHeldSale(row.SaleId);
            return;
        }

        // History mode produces a fixed success result, so it shows "Loaded." and reaches the
        // final `Reload`.
        result = _mode == "return" ? ReturnAll(row.SaleId) : new ServiceResult { Success = true, Message = "Loaded." };

        MessageText.Text = result.Message;
        MessageText.Foreground = new SolidColorBrush(result.Success ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
        if (!result.Success)
            return;

        // On a successful return, `result.Id` is the id of the new sale return, used to load and
        // show its slip.
        if (_mode == "return" && result.Id > 0)
        {
            var ret = Session.Sales.GetSaleReturn(result.Id);
            if (ret != null)
                InvoiceWindow.ShowReceipt(Window.GetWindow(this), SlipPrint.FromSaleReturn(ret));
        }

        Reload();
    }

    private ServiceResult ReturnAll(int saleId)
    {
        var sale = Session.Sales.GetSale(saleId);
        if (sale == null)
            return ServiceResult.Fail("Sale not found.");

        // Returns the full quantity of every detail line, so the whole invoice is reversed.
        var lines = sale.Details.Select(x => (x.ItemId, x.Qty)).ToList();
        return Session.Sales.ReturnSale(saleId, Session.CurrentUser?.UserId, lines);
    }

    internal static ReceiptPrintJob ToSaleJob(POS.Core.Entities.Sale sale)
    {
        var company = Session.Company;
        // The first active printer is used. With none, `PrinterName` is null and the paper width
        // is 80, because a null paper size is not `Mm58`. Paid and due come from `HeldPaidDue`,
        // and change is forced to 0 whenever anything is still due.
        var printer = Session.Admin.Printers().FirstOrDefault(x => x.IsActive);
        var amounts = HeldPaidDue(sale);
        var paid = amounts.paid;
        var due = amounts.due;
        var isHeld = sale.Status == SaleStatus.Hold;
        return new ReceiptPrintJob
        {
            PrinterName = printer?.PrinterName,
            PaperMm = printer?.PaperSize == PaperSizeMm.Mm58 ? 58 : 80,
            ShopName = company.ShopName,
            Address = company.Address,
            Mobile = company.Mobile,
            Email = company.Email,
            DocTitle = isHeld ? "Held Invoice" : "Invoice",
            InvoiceNo = sale.InvoiceNo,
            SaleDate = sale.SaleDate,
            CustomerName = sale.Customer?.CustomerName,
            PaymentMethod = sale.PaymentMethod.ToString(),
            ThankYou = company.ThankYouMessage,
            SubTotal = sale.SubTotal,
            Discount = sale.Discount,
            Vat = sale.Vat,
            GrandTotal = sale.GrandTotal,
            Paid = paid,
            Due = due,
            Change = due > 0m ? 0m : sale.ChangeAmount,
            Lines = sale.Details.Select(x => new ReceiptPrintLine
            {
                ItemName = x.Item?.ItemName ?? "Item",
                LineDescription = x.LineDescription,
                Qty = x.Qty,
                Rate = x.SaleRate,
                Amount = x.Amount
            }).ToList()
        };
    }

    /// <summary>
    /// Values are formatted strings, so the grid sorts these columns as text.
    /// </summary>
    public sealed class Row
    {
        public int SaleId { get; set; }
        public string InvoiceNo { get; set; } = "";
        public string DateText { get; set; } = "";
        public string Customer { get; set; } = "";
        public string Total { get; set; } = "";
        public string Paid { get; set; } = "";
        public string Due { get; set; } = "";
        public string Status { get; set; } = "";
    }
}
