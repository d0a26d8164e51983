/*
 * Shows one month's expense entries a page at a time, with paging controls, a summary line and PDF
 * and Excel output. Each control handler changes _page or _pageSize and then calls Reload, which
 * fetches that page from Session.Reports and rebuilds the grid, labels, buttons and summary from
 * the result. Printing reuses the rows already on screen, while the Excel export fetches and
 * totals the whole month itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using DorneLor.Printing;
using DorneLor.Ui;

namespace DorneLor.Pages.Reports;

public partial class MonthlyExpenseReportPage : UserControl
{
    /// <summary>
    /// Column titles shared by the PDF and Excel output; their order matches the string arrays
    /// built in Print_Click and ToStrings.
    /// </summary>
    private static readonly string[] Headers =
        ["Ref", "Date", "Title", "Remarks", "Amount"];

    /// <summary>
    /// Grid row with the date and amount already formatted as text, so the grid and the printout
    /// show the same strings.
    /// </summary>
    private sealed class ExpenseRow
    {
        public string RefNo { get; init; } = "";
        public string DateText { get; init; } = "";
        public string Title { get; init; } = "";
        public string Remarks { get; init; } = "";
        public string AmountText { get; init; } = "";
    }

    private int _page = 1;
    private int _pageSize = 50;
    /// <summary>
    /// Count and amount for the whole month as last returned by Reload, not just for the visible
    /// page.
    /// </summary>
    private int _total;
    private decimal _monthTotal;
    private List<ExpenseRow> _rows = [];

    public MonthlyExpenseReportPage()
    {
        InitializeComponent();
        MonthBox.SelectedDate = DateTime.Today;
        SizeBox.ItemsSource = new[] { 25, 50, 100, 200 };
        SizeBox.SelectedItem = 50;
        Loaded += (_, _) => Reload();
    }

    /// <summary>
    /// A cleared picker falls back to today, so the current month is loaded.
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
        // The constructor's SelectedItem assignment can raise this event; the guard leaves the
        // first load to the Loaded handler.
        if (!IsLoaded) return;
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
    /// Rounds up and never drops below 1: 120 entries at 50 per page give 3 pages, and 0 entries
    /// give 1.
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling(_total / (double)_pageSize));

    private void Reload()
    {
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var (year, month) = SelectedMonth();
            var result = Session.Reports.GetMonthlyExpensePage(year, month, _page, _pageSize, 500);
            _total = result.Total;
            _monthTotal = result.MonthTotal;
            // The page returned by the call replaces _page, so the labels and buttons below show
            // that page.
            _page = result.Page;

            _rows = result.Rows.Select(MapRow).ToList();
            Grid.ItemsSource = _rows;

            // Page 3 at 50 per page with 120 entries gives from 101 and to 120.
            int from = _total == 0 ? 0 : (_page - 1) * _pageSize + 1;
            int to = Math.Min(_page * _pageSize, _total);
            RangeText.Text = _total == 0 ? "0 entries" : $"{from}–{to} of {_total}";
            PageText.Text = $"Page {_page} / {PageCount}";
            PrevBtn.IsEnabled = _page > 1;
            NextBtn.IsEnabled = _page < PageCount;

            var monthName = new DateTime(year, month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);
            SummaryText.Text = $"Period: {monthName}  ·  Entries {_total}  ·  Total ৳ {_monthTotal:N2}";
        }
        finally
        {
            // Runs even if the fetch throws, so the wait cursor is not left on.
            Mouse.OverrideCursor = null;
        }
    }

    private static ExpenseRow MapRow(POS.Core.Models.MonthlyExpenseRow x) => new()
    {
        RefNo = x.RefNo,
        DateText = x.ExpenseDate.ToString("dd-MM-yyyy"),
        Title = x.Title,
        Remarks = string.IsNullOrWhiteSpace(x.Remarks) ? "—" : x.Remarks!,
        AmountText = x.Amount.ToString("N2", CultureInfo.InvariantCulture),
    };

    private static string[] ToStrings(POS.Core.Models.MonthlyExpenseRow x) =>
    [
        x.RefNo, x.ExpenseDate.ToString("dd-MM-yyyy"), x.Title,
        x.Remarks, x.Amount.ToString("N2", CultureInfo.InvariantCulture),
    ];

    /// <summary>
    /// Uses _rows and the summary on screen, so the PDF holds only the current page.
    /// </summary>
    private void Print_Click(object sender, RoutedEventArgs e) =>
        ReportPdf.Open(
            $"Monthly Expense (page {_page})",
            Headers,
            _rows.Select(r => new[] { r.RefNo, r.DateText, r.Title, r.Remarks, r.AmountText }).ToList(),
            SummaryText.Text);

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var (year, month) = SelectedMonth();
            var all = Session.Reports.GetAllMonthlyExpenseRows(year, month);
            var monthName = new DateTime(year, month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);
            // Totals the fetched rows here because this export does not go through Reload.
            var total = all.Sum(x => x.Amount);
            var summary = $"Period: {monthName}  ·  Entries {all.Count}  ·  Total ৳ {total:N2}";
            ReportExcelExport.Save("Monthly Expense", Headers, all.Select(ToStrings), summary);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }
}
