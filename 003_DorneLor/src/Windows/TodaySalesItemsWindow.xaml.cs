/*
 * Lists item-wise sales for a date from rows the caller passes in, so the window itself queries
 * nothing. When Session.HideCost is set, profit values become a dash and the grid's last column is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using POS.Core;

namespace DorneLor.Windows
{
    public partial class TodaySalesItemsWindow : Window
    {
        public TodaySalesItemsWindow(DateTime date, List<(string ItemName, decimal Qty, decimal Amount, decimal Profit)> items)
        {
            InitializeComponent();
            Title = "Today's items";
            TitleText.Text = $"Item-wise sales · {date:dd-MMM-yyyy}";

            var hide = Session.HideCost;
            Grid.ItemsSource = items.Select(x => new Row
            {
                ItemName = x.ItemName,
                Qty = x.Qty.ToString("N2", CultureInfo.InvariantCulture),
                Amount = x.Amount.ToString("N2", CultureInfo.InvariantCulture),
                Profit = hide ? "—" : x.Profit.ToString("N2", CultureInfo.InvariantCulture)
            }).ToList();

            // This assumes profit is the last column defined in the XAML, so a different column
            // order would hide the wrong data.
            if (hide)
                Grid.Columns.RemoveAt(Grid.Columns.Count - 1);
        }

        private sealed class Row
        {
            public string ItemName { get; init; } = "";
            public string Qty { get; init; } = "";
            public string Amount { get; init; } = "";
            public string Profit { get; init; } = "";
        }
    }
}
