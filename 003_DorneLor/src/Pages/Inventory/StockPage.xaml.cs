/*
 * Lists stock rows a page at a time from Session.Stock.GetStockPage, either for all items or, when
 * the constructor flag is set, only low-stock ones. Search, page size and Prev/Next each set _page
 * and call Reload, which stores rows, total and the returned page and then updates the labels and
 * buttons. On the full list with stock enabled, a card offers opening-stock CSV actions: save a
 * template, save all items, or upload a file whose import summary is shown before the list
 * reloads. Print sends the current page's rows to a PDF report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using DorneLor.Printing;
using DorneLor.Ui;
using POS.Core.Enums;
using POS.Core.Models;

namespace DorneLor.Pages.Inventory;

public partial class StockPage : UserControl
{
    private readonly bool _low;
    private int _page = 1;
    private int _pageSize = 50;
    private int _total;
    private List<StockRow> _rows = [];

    public StockPage(bool lowOnly = false)
    {
        InitializeComponent();
        _low = lowOnly;
        TitleText.Text = lowOnly ? "Low Stock" : "Stock";
        SizeBox.ItemsSource = new[] { 25, 50, 100, 200 };
        SizeBox.SelectedItem = 50;
        // The opening-stock card appears only when stock is enabled and this is not the low-stock
        // view.
        OpeningCsvCard.Visibility = Session.StockEnabled && !lowOnly ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) =>
        {
            // On a counter client the catalog is synced from the server before every load's
            // Reload.
            if (Session.Config.SystemMode == SystemMode.CounterClient)
                CounterLanCatalog.SyncAllFromServer();
            Reload();
        };
    }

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
        if (!IsLoaded)
            return;
        // Unlike the ledger page, no item is required, so the list reloads at once.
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

    /// <summary>
    /// For example, 40 rows at 25 per page gives 2 pages, and 0 rows still gives 1.
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling(_total / (double)_pageSize));

    private void Reload()
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var page = Session.Stock.GetStockPage(
                SearchBox.Text, _page, _pageSize, lowStockOnly: _low);
            _rows = page.Rows;
            _total = page.Total;
            _page = page.Page;

            Grid.ItemsSource = _rows;
            // For example, page 2, size 25 and 40 rows give "26–40 of 40".
            var from = _total == 0 ? 0 : (_page - 1) * _pageSize + 1;
            var to = Math.Min(_page * _pageSize, _total);
            RangeText.Text = _total == 0 ? "0 items" : $"{from}–{to} of {_total}";
            PageText.Text = $"Page {_page} / {PageCount}";
            PrevBtn.IsEnabled = _page > 1;
            NextBtn.IsEnabled = _page < PageCount;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// The CSV text is built before SaveCsv opens the dialog, so it is generated even if the user
    /// cancels.
    /// </summary>
    private void OpeningTemplate_Click(object sender, RoutedEventArgs e) =>
        SaveCsv("opening-stock-template.csv", Session.Stock.OpeningStockCsvTemplate());

    private void OpeningDownloadAll_Click(object sender, RoutedEventArgs e) =>
        SaveCsv("opening-stock-all-items.csv", Session.Stock.ExportOpeningStockCsv(allItems: true));

    private void OpeningUpload_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            Title = "Upload opening stock CSV"
        };
        if (dialog.ShowDialog() != true)
            return;
        // Any exception from reading the file or from the import is shown in OpeningCsvText. The
        // list is reloaded only after a successful import call.
        try
        {
            var csv = File.ReadAllText(dialog.FileName, Encoding.UTF8);
            var result = Session.Stock.ImportOpeningStockFromCsv(csv, Session.CurrentUser?.UserId);
            OpeningCsvText.Text = result.Summary();
            Reload();
        }
        catch (Exception ex)
        {
            OpeningCsvText.Text = "CSV import failed: " + ex.Message;
        }
    }

    private void SaveCsv(string fileName, string csv)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = fileName,
            Title = "Save CSV"
        };
        // Cancelling returns without writing a file or changing the message.
        if (dialog.ShowDialog() != true)
            return;
        // UTF8Encoding(true) writes a byte-order mark, so spreadsheet programs open non-ASCII item
        // names as UTF-8. A locked file or read-only folder is shown in OpeningCsvText.
        try
        {
            File.WriteAllText(dialog.FileName, csv, new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            OpeningCsvText.Text = "CSV save failed: " + ex.Message;
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // No empty check is made here, so an empty row list is passed when nothing is loaded. The
        // numbers use ToString without a culture, so the decimal separator follows the current
        // culture, unlike the ledger page's invariant formatting.
        ReportPdf.Open(
            TitleText.Text + $" (page {_page})",
            ["Code", "Item", "Opening", "In", "Out", "Balance", "Min"],
            _rows.Select(x => new[]
            {
                x.ItemCode, x.ItemName,
                x.Opening.ToString("0.##"), x.QtyIn.ToString("0.##"),
                x.QtyOut.ToString("0.##"), x.Balance.ToString("0.##"), x.MinStock.ToString("0.##")
            }).ToList(),
            RangeText.Text);
    }
}
