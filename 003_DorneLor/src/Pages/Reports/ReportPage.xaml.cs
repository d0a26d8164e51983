/*
 * Shows one report chosen by a kind key: the constructor sets the title and runs Load once, and
 * each Load runs the matching query through Session.Reports using the picked date's day or month.
 * Load turns the results into string headers, string rows and a summary line, then copies them
 * into a DataTable for the grid. Print and Excel reuse those cached values, so an export always
 * reflects the last Load, not a date picked since.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DorneLor.Printing;
using DorneLor.Ui;

namespace DorneLor.Pages.Reports;

public partial class ReportPage : UserControl
{
    /// <summary>
    /// Fixed at construction; it picks both the title and the query branch in Load.
    /// </summary>
    private readonly string _kind;
    /// <summary>
    /// Headers, rows and summary are replaced on every Load and handed unchanged to the export
    /// handlers.
    /// </summary>
    private string[] _headers = Array.Empty<string>();
    private List<string[]> _rows = new();
    private string _summary = "";

    public ReportPage(string kind)
    {
        InitializeComponent();
        _kind = kind;
        // Any unrecognised kind gets the "Daily Sales" title.
        TitleText.Text = kind switch
        {
            "monthly-sales" => "Monthly Sales",
            "report-stock" => "Stock Report",
            "low-stock" => "Low Stock",
            "profit-loss" => "Profit & Loss",
            "item-profit" => "Item-wise Profit",
            "expiry" => "Expiry",
            "batch" => "Batch",
            _ => "Daily Sales"
        };
        // Set before Load so the first load runs for today.
        DateBox.SelectedDate = DateTime.Today;
        Load();
    }

    private void Load_Click(object sender, RoutedEventArgs e) => Load();

    private void Load()
    {
        // A cleared date picker falls back to today.
        var d = DateBox.SelectedDate ?? DateTime.Today;
        // Reset so the expiry and batch branches, which never set it, show an empty summary.
        _summary = "";

        switch (_kind)
        {
            case "profit-loss":
            {
                // Only the year and month of the picked date are used.
                var r = Session.Reports.ProfitLoss(d.Year, d.Month);
                _headers = ["Line", "Amount"];
                _rows =
                [
                    ["Period", r.Period],
                    ["Total sales", r.TotalSales.ToString("N2")],
                    ["Sales return", r.SalesReturn.ToString("N2")],
                    ["Net sales", r.NetSales.ToString("N2")],
                    ["COGS", Session.HideCost ? "—" : r.CostOfGoodsSold.ToString("N2")],
                    ["Gross profit", Session.HideCost ? "—" : r.GrossProfit.ToString("N2")],
                    ["Expenses", r.Expenses.ToString("N2")],
                    ["Net profit", Session.HideCost ? "—" : r.NetProfit.ToString("N2")]
                ];
                _summary = r.Period;
                break;
            }
            case "item-profit":
            {
                _headers = ["Item", "Qty", "Amount", "Profit"];
                // The range runs from day 1 to the last day of the picked month, e.g. a date on
                // day 15 of a 30-day month gives days 1 through 30.
                var from = new DateTime(d.Year, d.Month, 1);
                var rows = Session.Reports.ItemWiseProfit(from, from.AddMonths(1).AddDays(-1));
                _rows = rows.Select(x => new[]
                {
                    x.Item, x.Qty.ToString("0.##"), x.Amount.ToString("N2"),
                    Session.HideCost ? "—" : x.Profit.ToString("N2")
                }).ToList();
                break;
            }
            case "expiry":
                _headers = ["Item", "Batch", "Expiry", "Qty"];
                // This query ignores the picked date; its argument is fixed.
                _rows = Session.Reports.Expiry(90)
                    .Select(x => new[]
                    {
                        x.ItemName, x.BatchNo,
                        x.ExpiryDate?.ToString("dd-MM-yyyy") ?? "", x.Qty.ToString("0.##")
                    })
                    .ToList();
                break;
            case "batch":
                _headers = ["Item", "Batch", "Expiry", "Qty"];
                // Also independent of the date; a batch with no item shows an empty name.
                _rows = Session.Reports.Batches()
                    .Select(x => new[]
                    {
                        x.Item?.ItemName ?? "", x.BatchNo,
                        x.ExpiryDate?.ToString("dd-MM-yyyy") ?? "", x.Qty.ToString("0.##")
                    })
                    .ToList();
                break;
            // Every kind without its own case above, including several that have their own titles,
            // runs the daily sales query for the picked date.
            default:
                _headers = ["Invoice", "Time", "Customer", "Total", "Paid"];
                var sales = Session.Reports.DailySales(d);
                _rows = sales.Select(x => new[]
                    {
                        x.InvoiceNo, x.SaleDate.ToString("HH:mm"), x.Customer?.CustomerName ?? "",
                        x.GrandTotal.ToString("N2"), x.Paid.ToString("N2")
                    })
                    .ToList();
                // The total is summed from the unformatted GrandTotal values, not the formatted
                // strings.
                _summary = $"Invoices {sales.Count}  ·  ৳ {sales.Sum(x => x.GrandTotal):N2}";
                break;
        }

        // Columns added by name alone are string columns, matching the string cells.
        var dt = new System.Data.DataTable();
        foreach (var h in _headers)
        {
            dt.Columns.Add(h);
        }

        foreach (var row in _rows)
        {
            // Rows.Add takes object values, so each string array is cast element by element.
            dt.Rows.Add(row.Cast<object>().ToArray());
        }

        Grid.ItemsSource = dt.DefaultView;
        SummaryText.Text = _summary;
    }

    private void Print_Click(object sender, RoutedEventArgs e) =>
        ReportPdf.Open(TitleText.Text, _headers, _rows, _summary);

    private void Excel_Click(object sender, RoutedEventArgs e) =>
        ReportExcelExport.Save(TitleText.Text, _headers, _rows, _summary);
}
