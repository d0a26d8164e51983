/*
 * Shows the cash book for one day. The constructor fetches the report once, fills the header from
 * its totals, and fills the grid with rows whose amounts are already formatted as text. The Items
 * button opens item-wise profit for the same day.
 */
using System.Windows;
using System.Windows.Controls;
using POS.Core;
using POS.Core.Models;

namespace DorneLor.Windows;

public partial class DailyCashBookWindow : Window
{
    private readonly DateTime _date;

    public DailyCashBookWindow(DateTime? date = null)
    {
        InitializeComponent();
        // Dropping the time part means both the cash book query and the profit query use the same
        // calendar day.
        _date = (date ?? DateTime.Today).Date;
        var report = Session.Cash.GetDailyCashBook(_date);

        TitleText.Text = $"Daily cash book · {_date:dd-MMM-yyyy} · {report.BranchCode}";
        SubText.Text =
            $"Invoices: {report.SalesByTender.InvoiceCount} · " +
            $"Sales total ৳ {report.SalesByTender.Total:N2} · " +
            $"Cash in hand ৳ {report.CashInHand:N2}";

        // ToList fixes the rows once, so the grid does not re-run the projection.
        Grid.ItemsSource = report.Lines.Select(x => new LineVm
        {
            Section = x.Section,
            Label = x.Label,
            AmountDisplay = FormatAmount(x.Amount),
            IsTotal = x.IsTotal
        }).ToList();
    }

    /// <summary>
    /// Uses the invariant culture, so 1234.5 shows as "1,234.50". The header totals use the current
    /// culture instead.
    /// </summary>
    private static string FormatAmount(decimal amount) =>
        amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    private void Items_Click(object sender, RoutedEventArgs e)
    {
        // Passing the date as both the start and the end limits the profit list to that single
        // day.
        var lines = Session.Reports.ItemWiseProfit(_date, _date);
        new TodaySalesItemsWindow(_date, lines) { Owner = this }.ShowDialog();
    }

    private sealed class LineVm
    {
        public string Section { get; init; } = "";
        public string Label { get; init; } = "";
        public string AmountDisplay { get; init; } = "";
        public bool IsTotal { get; init; }
    }
}
