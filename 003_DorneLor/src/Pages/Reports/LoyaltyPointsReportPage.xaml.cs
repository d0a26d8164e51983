/*
 * Shows a searchable, paged grid of customer loyalty point balances. Every trigger (search button,
 * Enter in the search box, page-size change, previous and next) first updates `_page` or
 * `_pageSize` and then calls `Reload`. `Reload` fetches one page from `Session.Loyalty`, takes the
 * total and page number from the result, and redraws the grid, range text, page label and button
 * states. `_page`, `_pageSize` and `_total` are the only state shared between handlers.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorneLor.Pages.Reports;

public partial class LoyaltyPointsReportPage : UserControl
{
    private int _page = 1;
    private int _pageSize = 50;
    private int _total;

    public LoyaltyPointsReportPage()
    {
        InitializeComponent();
        SizeBox.ItemsSource = new[] { 25, 50, 100, 200 };
        SizeBox.SelectedItem = 50;
        Loaded += (_, _) => Reload();
    }

    /// <summary>
    /// Never below 1, so an empty result still reads "Page 1 / 1"; for example 120 rows at 50 per
    /// page gives ceiling(2.4) = 3.
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling(_total / (double)_pageSize));

    private void Find_Click(object sender, RoutedEventArgs e)
    {
        _page = 1;
        Reload();
    }

    private void Search_Key(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        _page = 1;
        Reload();
    }

    private void Size_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Before the control is loaded, a selection change only returns, so the first fetch
        // happens once, from the `Loaded` handler.
        if (!IsLoaded)
            return;
        // Falls back to 50 when the selected item is not an int.
        _pageSize = SizeBox.SelectedItem is int n ? n : 50;
        _page = 1;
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

    private void Reload()
    {
        var result = Session.Loyalty.GetCustomerBalancePage(SearchBox.Text, _page, _pageSize);
        _total = result.Total;
        // The page number is taken from the result rather than kept as requested, so the labels
        // and buttons follow the page the service actually returned.
        _page = result.Page;

        Grid.ItemsSource = result.Rows.Select(x => new Row
        {
            CustomerName = x.CustomerName,
            Mobile = x.Mobile,
            Points = x.Points
        }).ToList();

        // Example: page 3, size 50, total 120 gives from = 101 and to = min(150, 120) = 120.
        var from = _total == 0 ? 0 : (_page - 1) * _pageSize + 1;
        var to = Math.Min(_page * _pageSize, _total);
        RangeText.Text = _total == 0 ? "No customers with points." : $"Showing {from}–{to} of {_total}";
        PageText.Text = $"Page {_page} / {PageCount}";
        PrevBtn.IsEnabled = _page > 1;
        NextBtn.IsEnabled = _page < PageCount;
    }

    private sealed class Row
    {
        public string CustomerName { get; init; } = "";
        public string Mobile { get; init; } = "";
        public decimal Points { get; init; }

        public string PointsText => Points.ToString("N2", CultureInfo.InvariantCulture);
    }
}
