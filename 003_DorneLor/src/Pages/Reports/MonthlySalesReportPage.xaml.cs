/*
 * Lists one month's sales invoices a page at a time, with paging buttons, a page-size picker, a
 * summary line and PDF and Excel output. The handlers set _page and _pageSize and call Reload,
 * which fetches the page from Session.Reports, maps it to SaleRow items for the grid and refreshes
 * the range, page and summary text. The PDF takes the rows and summary from the last Reload, while
 * the Excel export loads every invoice of the month independently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneLor.Printing;
using DorneLor.Ui;

namespace DorneLor.Pages.Reports;

public partial class MonthlySalesReportPage : UserControl
{
    /// <summary>
    /// Column titles for both outputs; the arrays built in Print_Click and ToStrings follow this
    /// order.
    /// </summary>
    private static readonly string[] Headers =
        ["Invoice", "Date", "Customer", "Total"];

    private int _page = 1;
    private int _pageSize = 50;
    private int _total;
    private decimal _monthTotal;
    /// <summary>
    /// Rows of the page last loaded, kept so Print_Click can print exactly what the grid shows.
    /// </summary>
    private List<SaleRow> _rows = [];

    public MonthlySalesReportPage()
    {
        InitializeComponent();
        MonthBox.SelectedDate = DateTime.Today;
        SizeBox.ItemsSource = new[] { 25, 50, 100, 200 };
        SizeBox.SelectedItem = 50;
        Loaded += (_, _) => Reload();
    }

    /// <summary>
    /// With no date picked, today's year and month are used.
    /// </summary>
    private (int Year, int Month) SelectedMonth()
    {
        var date = MonthBox.SelectedDate ?? DateTime.Today;
        return (date.Year, date.Month);
    }

    private void Load_Click(object sender, RoutedEventArgs e)
    {
        _page = 1;
        Reload();
    }

    private void Size_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The constructor's SelectedItem assignment can raise this before loading; the Loaded
        // handler does the first reload instead.
        if (!IsLoaded) return;
        // A new page size resets to page 1, since the old page number may lie past the new page
        // count.
        _pageSize = SizeBox.SelectedItem is int n ? n : 50;
        _page = 1;
        Reload();
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (_page <= 1) return;
        _page--;
        Reload();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_page >= PageCount) return;
        _page++;
        Reload();
    }

    /// <summary>
    /// Ceiling of total over page size, at least 1: 101 invoices at 25 per page give 5 pages.
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling(_total / (double)_pageSize));

    private void Reload()
    {
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var (year, month) = SelectedMonth();
            var result = Session.Reports.GetMonthlySalesPage(year, month, _page, _pageSize, 500);
            _total = result.Total;
            _monthTotal = result.MonthTotal;
            // Taking the page back from the result keeps the buttons and labels in step with what
            // was fetched.
            _page = result.Page;

            _rows = result.Rows.Select(MapRow).ToList();
            Grid.ItemsSource = _rows;

            // With 0 invoices from is 0 and the range label shows "0 invoices" instead.
            int from = _total == 0 ? 0 : (_page - 1) * _pageSize + 1;
            int to = Math.Min(_page * _pageSize, _total);
            RangeText.Text = _total == 0 ? "0 invoices" : $"{from}–{to} of {_total}";
            PageText.Text = $"Page {_page} / {PageCount}";
            PrevBtn.IsEnabled = _page > 1;
            NextBtn.IsEnabled = _page < PageCount;

            var monthName = new DateTime(year, month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);
            SummaryText.Text = $"Period: {monthName}  ·  Invoices {_total}  ·  Total ৳ {_monthTotal:N2}";
        }
        finally
        {
            // Cleared in finally so a failed fetch does not leave the wait cursor on.
            Mouse.OverrideCursor = null;
        }
    }

    private static SaleRow MapRow(POS.Core.Models.MonthlySalesRow x) => new()
    {
        InvoiceNo = x.InvoiceNo,
        DateText = x.SaleDate.ToString("dd-MM-yyyy"),
        CustomerName = x.CustomerName,
        TotalText = x.GrandTotal.ToString("N2", CultureInfo.InvariantCulture),
    };

    private static string[] ToStrings(POS.Core.Models.MonthlySalesRow x) =>
    [
        x.InvoiceNo, x.SaleDate.ToString("dd-MM-yyyy"), x.CustomerName,
        x.GrandTotal.ToString("N2", CultureInfo.InvariantCulture),
    ];

    private void Print_Click(object sender, RoutedEventArgs e) =>
        ReportPdf.Open(
            $"Monthly Sales (page {_page})",
            Headers,
            _rows.Select(r => new[] { r.InvoiceNo, r.DateText, r.CustomerName, r.TotalText }).ToList(),
            SummaryText.Text);

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var (year, month) = SelectedMonth();
            var all = Session.Reports.GetAllMonthlySalesRows(year, month);
            var monthName = new DateTime(year, month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);
            // Totals all fetched invoices, because the month total from Reload is not used here.
            var total = all.Sum(x => x.GrandTotal);
            var summary = $"Period: {monthName}  ·  Invoices {all.Count}  ·  Total ৳ {total:N2}";
            ReportExcelExport.Save("Monthly Sales", Headers, all.Select(ToStrings), summary);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Grid row holding the invoice fields as display text; TotalText is the grand total formatted
    /// with two decimals.
    /// </summary>
    private sealed class SaleRow
    {
        public string InvoiceNo { get; init; } = "";
        public string DateText { get; init; } = "";
        public string CustomerName { get; init; } = "";
        public string TotalText { get; init; } = "";
    }
}
