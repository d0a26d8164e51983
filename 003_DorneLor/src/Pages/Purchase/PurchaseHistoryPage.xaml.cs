/*
 * Shows a date-range list of either purchases or purchase returns, with a grand total, an Excel
 * export and a slip print for the selected row. Reload reads the date pickers and report selector,
 * then fills the grid from BuildRows. Excel_Click reuses BuildRows with the export data source.
 * Print_Click looks up the full record by the selected row's Id. Reload and Error share
 * MessageText: Reload sets it grey and Error sets it red.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneLor.Printing;
using DorneLor.Ui;
using DorneLor.Windows;
using POS.Core.Entities;
using POS.Core.Enums;

namespace DorneLor.Pages.Purchase;

public partial class PurchaseHistoryPage : UserControl
{
    /// <summary>
    /// Set only at the end of the constructor, so a report selection change raised before the
    /// pickers are set does not trigger a reload.
    /// </summary>
    private readonly bool _ready;

    /// <summary>
    /// One flat shape for both report kinds. For returns, InvoiceNo holds the return number and
    /// GrnNo holds the invoice number of the linked purchase.
    /// </summary>
    public sealed class Row
    {
        public int       Id        { get; set; }
        public string    InvoiceNo { get; set; } = "";
        public string    DateText  { get; set; } = "";
        public string    Supplier  { get; set; } = "";
        public string    GrnNo     { get; set; } = "";
        public decimal   Amount    { get; set; }
        /// <summary>
        /// Formatted with the current culture, so an Amount of 1234.5 shows as "1,234.50" under an
        /// English culture.
        /// </summary>
        public string    Total     => Amount.ToString("N2");
    }

    public PurchaseHistoryPage()
    {
        InitializeComponent();
        // Defaults to the last 30 days. Reload and Excel_Click apply the same fallback if a picker
        // is cleared.
        FromBox.SelectedDate = DateTime.Today.AddDays(-30);
        ToBox.SelectedDate   = DateTime.Today;
        _ready               = true;
        Reload();
    }

    /// <summary>
    /// Index 1 means returns. Any other index, including -1 for no selection, shows purchases.
    /// </summary>
    private bool ShowReturns => ReportBox.SelectedIndex == 1;

    private void Load_Click(object sender, RoutedEventArgs e) => Reload();

    private void Report_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_ready) Reload();
    }

    private void Reload()
    {
        // A counter client syncs the catalog from the server before it reads any purchase data.
        if (Session.Config.SystemMode == SystemMode.CounterClient)
            CounterLanCatalog.SyncAllFromServer();

        var from    = FromBox.SelectedDate ?? DateTime.Today.AddDays(-30);
        var to      = ToBox.SelectedDate ?? DateTime.Today;
        var returns = ShowReturns;

        TitleText.Text = returns ? "Purchase Return History" : "Purchase History";
        NoColumn.Header = returns ? "Return No" : "Invoice";
        GrnColumn.Visibility = returns ? Visibility.Visible : Visibility.Collapsed;

        // Passing screenOnly: true reads through the Get methods; the export path uses the Export
        // methods instead.
        var rows = BuildRows(returns, from, to, screenOnly: true);
        Grid.ItemsSource    = rows;
        GrandTotalText.Text = rows.Sum(x => x.Amount).ToString("N2");
        // Preselecting the first row lets Print work without a click.
        if (rows.Count > 0) Grid.SelectedIndex = 0;
        // The grey colour replaces any red left by an earlier Error.
        MessageText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(107, 114, 128));
        MessageText.Text = rows.Count == 0
            ? (returns ? "No purchase returns in this date range." : "No purchases in this date range.")
            : "";
    }

    private List<Row> BuildRows(bool returns, DateTime from, DateTime to, bool screenOnly)
    {
        if (returns)
        {
            var src = screenOnly
                ? Session.Purchases.GetPurchaseReturns(from, to)
                : Session.Purchases.ExportPurchaseReturns(from, to);
            return src.Select(x => new Row
            {
                Id        = x.PurchaseReturnId,
                InvoiceNo = x.ReturnNo,
                DateText  = x.ReturnDate.ToString("dd-MM-yyyy",
                    System.Globalization.CultureInfo.InvariantCulture),
                Supplier  = x.Supplier?.SupplierName ?? x.Purchase?.Supplier?.SupplierName ?? "—",
                GrnNo     = x.Purchase?.InvoiceNo ?? "—",
                Amount    = x.TotalAmount
            }).ToList();
        }

        var purchases = screenOnly
            ? Session.Purchases.GetPurchases(from, to)
            : Session.Purchases.ExportPurchases(from, to);
        return purchases.Select(x => new Row
        {
            Id        = x.PurchaseId,
            InvoiceNo = x.InvoiceNo,
            DateText  = x.PurchaseDate.ToString("dd-MM-yyyy",
                System.Globalization.CultureInfo.InvariantCulture),
            Supplier  = x.Supplier?.SupplierName ?? "—",
            Amount    = x.TotalAmount
        }).ToList();
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        var from    = FromBox.SelectedDate ?? DateTime.Today.AddDays(-30);
        var to      = ToBox.SelectedDate ?? DateTime.Today;
        var returns = ShowReturns;
        // The finally block restores the cursor even if building rows or saving throws.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var rows = BuildRows(returns, from, to, screenOnly: false);
            if (rows.Count == 0)
            {
                Error(returns ? "No purchase returns to export." : "No purchases to export.");
                return;
            }

            var total  = rows.Sum(x => x.Amount);
            // For example, three rows totalling 1500 give a footer ending "3 row(s)  ·  Total
            // 1,500.00".
            var footer = $"{from:dd-MM-yyyy} to {to:dd-MM-yyyy}  ·  {rows.Count} row(s)  ·  Total {total:N2}";
            if (returns)
                ReportExcelExport.Save(
                    "Purchase Return History",
                    new[] { "Return No", "Date", "Supplier", "Against GRN", "Total" },
                    rows.Select(x => new[] { x.InvoiceNo, x.DateText, x.Supplier, x.GrnNo, x.Total }),
                    footer);
            else
                ReportExcelExport.Save(
                    "Purchase History",
                    new[] { "Invoice", "Date", "Supplier", "Total" },
                    rows.Select(x => new[] { x.InvoiceNo, x.DateText, x.Supplier, x.Total }),
                    footer);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var returns = ShowReturns;
        // This check covers both no selection and a selected item that is not a Row.
        if (Grid.SelectedItem is not Row row)
        {
            Error(returns ? "Select a return first." : "Select a GRN first.");
            return;
        }
        if (returns)
        {
            // Row holds only summary fields, so the full return is fetched again by Id for the
            // slip.
            var pr = Session.Purchases.GetPurchaseReturn(row.Id);
            if (pr == null)
            {
                Error("Return not found.");
                return;
            }
            InvoiceWindow.ShowReceipt(Window.GetWindow(this), SlipPrint.FromPurchaseReturn(pr));
            return;
        }

        var p = Session.Purchases.GetPurchase(row.Id);
        if (p == null)
        {
            Error("GRN not found.");
            return;
        }
        InvoiceWindow.ShowReceipt(Window.GetWindow(this), SlipPrint.FromPurchase(p));
    }

    /// <summary>
    /// The red message stays until the next Reload resets the colour and text.
    /// </summary>
    private void Error(string text)
    {
        MessageText.Text       = text;
        MessageText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(185, 28, 28));
    }
}
