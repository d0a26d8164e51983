/*
 * Shows the expense entries for one day in a read-only grid with a total, defaulting to today with
 * the time part dropped. The constructor fetches the rows once from Session.Reports and sums their
 * raw amounts. It then turns each row into display strings.
 */
using System;
using System.Linq;
using System.Windows;
using POS.Core.Models;

namespace DorneLor.Windows
{
    public partial class TodayExpensesWindow : Window
    {
        public TodayExpensesWindow(DateTime? date = null)
        {
            InitializeComponent();

            var day = (date ?? DateTime.Today).Date;
            TitleText.Text = $"Today's expenses · {day:dd-MMM-yyyy}";

            var rows = Session.Reports.GetTodayExpenseRows(day);
            var total = rows.Sum(x => x.Amount);

            TotalText.Text = $"Total ৳ {total:N2}";
            Grid.ItemsSource = rows.Select(x => new Row
            {
                Date = x.Date.ToString("dd-MM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                Title = x.Title,
                Amount = x.Amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture),
                Remarks = string.IsNullOrWhiteSpace(x.Remarks) ? "—" : x.Remarks
            }).ToList();

            // An empty list leaves the grid blank, so this message explains why; otherwise the
            // message is hidden and cleared.
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Text = rows.Count == 0 ? "No expense entries for this date." : "";
        }

        /// <summary>
        /// Display-only projection where every value is preformatted text. Numbers use the
        /// invariant culture, and a blank remark shows as a dash.
        /// </summary>
        private sealed class Row
        {
            public string Date { get; init; } = "";
            public string Title { get; init; } = "";
            public string Amount { get; init; } = "";
            public string Remarks { get; init; } = "";
        }
    }
}
