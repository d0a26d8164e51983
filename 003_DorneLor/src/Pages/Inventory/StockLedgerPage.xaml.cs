/*
 * Shows one item's stock ledger a page at a time, filtered by the remarks text. _page, _pageSize
 * and _total hold the paging state. Every trigger (picking an item, Find, Enter in remarks, a size
 * change, Prev or Next) sets _page and calls Reload. Reload fetches a single page from
 * Session.Stock and rewrites the grid, the range and page labels, and the button states. Print
 * sends only the rows currently loaded to a PDF report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorneLor.Printing;
using POS.Core.Models;

namespace DorneLor.Pages.Inventory;

public partial class StockLedgerPage : UserControl
{
    private int _page = 1;
    private int _pageSize = 50;
    private int _total;
    private List<LedgerRow> _rows = [];

    public StockLedgerPage()
    {
        InitializeComponent();
        SizeBox.ItemsSource = new[] { 25, 50, 100, 200 };
        // This matches the initial _pageSize. Size_Changed ignores any change raised here because
        // the page is not yet loaded.
        SizeBox.SelectedItem = 50;
        ItemSearch.ItemPicked += (_, _) =>
        {
            _page = 1;
            Reload();
        };
        // Loaded runs each time the page enters the visual tree, so returning to it always starts
        // empty until an item is searched again.
        Loaded += (_, _) =>
        {
            RangeText.Text = "Select an item, then Find.";
            _rows = [];
            _total = 0;
            Grid.ItemsSource = null;
            PrevBtn.IsEnabled = false;
            NextBtn.IsEnabled = false;
            PageText.Text = "";
            ItemSearch.Focus();
        };
    }

    private void Find_Click(object sender, RoutedEventArgs e)
    {
        _page = 1;
        Reload();
    }

    private void Remarks_Key(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        _page = 1;
        Reload();
    }

    private void Size_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded)
            return;
        _pageSize = SizeBox.SelectedItem is int n ? n : 50;
        _page = 1;
        // With no item resolved, the new size is only stored and takes effect on the next search.
        if (ItemSearch.ResolveItemId() > 0)
            Reload();
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (_page <= 1)
            return;
        _page--;
        Reload();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_page >= PageCount)
            return;
        _page++;
        Reload();
    }

    /// <summary>
    /// For example, 120 entries at 50 per page gives ceil(2.4) = 3. Zero entries still gives 1, so
    /// the label reads "Page 1 / 1".
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling(_total / (double)_pageSize));

    private void Reload()
    {
        var itemId = ItemSearch.ResolveItemId();
        if (itemId <= 0)
        {
            _rows = [];
            _total = 0;
            Grid.ItemsSource = null;
            RangeText.Text = "Select an item, then Find.";
            PageText.Text = "";
            PrevBtn.IsEnabled = false;
            NextBtn.IsEnabled = false;
            return;
        }

        // The finally block restores the cursor even if GetLedgerPage throws.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var page = Session.Stock.GetLedgerPage(
                RemarksBox.Text, _page, _pageSize, itemId: itemId);
            _rows = page.Rows;
            _total = page.Total;
            // _page is overwritten with the page the result reports, so the labels and buttons
            // below use the page actually returned.
            _page = page.Page;

            Grid.ItemsSource = _rows.Select(x => new LedgerGridRow(x)).ToList();
            // For example, page 3, size 50 and 120 entries give "101–120 of 120".
            var from = _total == 0 ? 0 : (_page - 1) * _pageSize + 1;
            var to = Math.Min(_page * _pageSize, _total);
            RangeText.Text = _total == 0 ? "0 entries" : $"{from}–{to} of {_total}";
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
        // Printing needs a resolved item and at least one loaded row. Only the current page is
        // printed, and RangeText is passed as the last argument.
        if (ItemSearch.ResolveItemId() <= 0 || _rows.Count == 0)
            return;
        ReportPdf.Open(
            "Stock Ledger" + $" (page {_page})",
            ["Date", "Code", "Item", "Type", "In", "Out", "Remarks"],
            _rows.Select(x => new[]
            {
                x.Date.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture),
                x.ItemCode, x.ItemName, x.TransactionType,
                x.QtyIn.ToString("0.##", CultureInfo.InvariantCulture),
                x.QtyOut.ToString("0.##", CultureInfo.InvariantCulture),
                x.Remarks
            }).ToList(),
            RangeText.Text);
    }

    /// <summary>
    /// Preformats each row for the grid using the same invariant date and "0.##" formats as Print,
    /// so 2.50 shows as "2.5" and 3 shows as "3".
    /// </summary>
    private sealed class LedgerGridRow
    {
        public LedgerGridRow(LedgerRow row)
        {
            DateText = row.Date.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);
            ItemCode = row.ItemCode;
            ItemName = row.ItemName;
            TransactionType = row.TransactionType;
            QtyInText = row.QtyIn.ToString("0.##", CultureInfo.InvariantCulture);
            QtyOutText = row.QtyOut.ToString("0.##", CultureInfo.InvariantCulture);
            Remarks = row.Remarks;
        }

        public string DateText { get; }
        public string ItemCode { get; }
        public string ItemName { get; }
        public string TransactionType { get; }
        public string QtyInText { get; }
        public string QtyOutText { get; }
        public string Remarks { get; }
    }
}
