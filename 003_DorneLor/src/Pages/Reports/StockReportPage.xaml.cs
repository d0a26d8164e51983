/*
 * Lists stock one page at a time, either all items or only low-stock items. A search, filter or
 * page-size change resets to page 1 and calls Reload, which fetches a single page from
 * Session.Stock and takes the page number, rows and total from the result. The first query runs on
 * Loaded, and the IsLoaded guards keep handlers from querying while the page is still being built.
 * Print sends only the rows of the current page, while Excel fetches every matching row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneLor.Printing;
using DorneLor.Ui;
using POS.Core.Models;

namespace DorneLor.Pages.Reports;

public partial class StockReportPage : UserControl
{
    /// <summary>
    /// Low-only mode hides the in-stock checkbox and is passed to both stock queries.
    /// </summary>
    private readonly bool _lowOnly;

    private static readonly string[] ExcelHeaders =
        ["Code", "Item", "Opening", "In", "Out", "Balance", "Min"];

    private int _page = 1;
    private int _pageSize = 50;
    /// <summary>
    /// Total matching rows from the last query; PageCount and the range text depend on it.
    /// </summary>
    private int _total;
    private List<StockRow> _rows = new();

    public StockReportPage(bool lowOnly = false)
    {
        InitializeComponent();
        _lowOnly = lowOnly;
        TitleText.Text = lowOnly ? "Low Stock" : "Stock Report";
        InStockOnlyBox.Visibility = lowOnly ? Visibility.Collapsed : Visibility.Visible;
        SizeBox.ItemsSource = new[] { 25, 50, 100, 200 };
        // Setting this can raise Size_Changed before the control is loaded; that handler's
        // IsLoaded check skips it.
        SizeBox.SelectedItem = 50;
        Loaded += (_, _) => Reload();
    }

    /// <summary>
    /// In low-only mode the in-stock filter is always off, whatever the hidden box holds.
    /// </summary>
    private bool InStockOnly => !_lowOnly && InStockOnlyBox.IsChecked == true;

    private void Find_Click(object sender, RoutedEventArgs e)
    {
        _page = 1;
        Reload();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        _page = 1;
        Reload();
    }

    private void Search_Key(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        _page = 1;
        Reload();
    }

    private void Size_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        // A selection that is not an int falls back to 50.
        _pageSize = SizeBox.SelectedItem is int n ? n : 50;
        _page = 1;
        Reload();
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (_page <= 1)
        {
            return;
        }

        _page--;
        Reload();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_page >= PageCount)
        {
            return;
        }

        _page++;
        Reload();
    }

    /// <summary>
    /// For example, 120 rows at 50 per page gives the ceiling of 2.4, which is 3 pages; zero rows
    /// still count as 1 page.
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling(_total / (double)_pageSize));

    private void Reload()
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var result = Session.Stock.GetStockPage(
                SearchBox.Text, _page, _pageSize, null, null, _lowOnly, InStockOnly);
            _rows = result.Rows;
            _total = result.Total;
            // The page number comes back from the result, so the page the service returned is the
            // one displayed.
            _page = result.Page;

            Grid.ItemsSource = _rows;
            // For example, page 3 at 50 per page with 120 rows shows 101–120.
            var from = _total == 0 ? 0 : (_page - 1) * _pageSize + 1;
            var to = Math.Min(_page * _pageSize, _total);
            RangeText.Text = _total == 0
                ? "0 items"
                : $"{from}–{to} of {_total}" + (InStockOnly ? " (in stock only)" : "");
            PageText.Text = $"Page {_page} / {PageCount}";
            PrevBtn.IsEnabled = _page > 1;
            NextBtn.IsEnabled = _page < PageCount;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Only the rows currently shown are printed, and the page number is added to the title.
        ReportPdf.Open(TitleText.Text + $" (page {_page})",
            ExcelHeaders,
            _rows.Select(RowToStrings).ToList(),
            RangeText.Text);
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Ignores paging and fetches every row for the current search and filters.
            var all = Session.Stock.GetAllStockRows(SearchBox.Text, _lowOnly, InStockOnly);
            var note = InStockOnly
                ? $"In stock only — {all.Count} item(s)."
                : _lowOnly
                    ? $"Low stock — {all.Count} item(s)."
                    : $"All items — {all.Count} row(s).";
            ReportExcelExport.Save(TitleText.Text, ExcelHeaders, all.Select(RowToStrings), note);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Cells follow the same order as ExcelHeaders, and quantities show at most two decimals with
    /// trailing zeros dropped.
    /// </summary>
    private static string[] RowToStrings(StockRow x) =>
    [
        x.ItemCode, x.ItemName, x.Opening.ToString("0.##"), x.QtyIn.ToString("0.##"),
        x.QtyOut.ToString("0.##"), x.Balance.ToString("0.##"), x.MinStock.ToString("0.##")
    ];
}
