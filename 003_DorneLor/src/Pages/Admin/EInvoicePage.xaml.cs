/*
 * Lists e-invoice records filtered by date range, status and free-text search. The same filtered
 * list can be exported to CSV or Excel, each sale can open a tax-invoice PDF, and the page can
 * trigger an upload unless it was built in report-only mode. Load, both exports and SelectedStatus
 * read the filter controls at call time, so those controls are the page's only filter state. The
 * upload result and any PDF or save errors appear in MessageText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using DorneLor.Printing;
using POS.Core.Enums;
using POS.Core.Models;

namespace DorneLor.Pages.Admin;

public partial class EInvoicePage : UserControl
{
    private readonly bool _reportOnly;
    /// <summary>
    /// The order must match the StatusBox items, because SelectedStatus maps the selected index
    /// back into this list. The null value stands for no status filter.
    /// </summary>
    private readonly List<(string Text, EInvoiceStatus? Value)> _statuses = new()
    {
        ("All", null),
        ("Pending", EInvoiceStatus.Pending),
        ("Uploaded", EInvoiceStatus.Uploaded),
        ("Failed", EInvoiceStatus.Failed),
        ("Rejected", EInvoiceStatus.Rejected),
    };

    public EInvoicePage() : this(false)
    {
    }

    public EInvoicePage(bool reportOnly)
    {
        InitializeComponent();
        _reportOnly = reportOnly;
        // The default range runs from the first day of the current month to today, e.g. the 1st to
        // the 17th when the page is opened on the 17th.
        FromBox.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        ToBox.SelectedDate = DateTime.Today;
        StatusBox.ItemsSource = _statuses.Select(x => x.Text).ToList();
        StatusBox.SelectedIndex = 0;

        TitleText.Text = reportOnly ? "E-Invoice Master List" : "E-Invoice";
        // Report-only mode hides the upload button and swaps the upload settings hint for a
        // listing hint.
        UploadButton.Visibility = reportOnly ? Visibility.Collapsed : Visibility.Visible;
        var env = Session.Config.EinvoiceSandbox ? "Sandbox / test" : "Live";
        HintText.Text = reportOnly
            ? "View and download e-invoice submissions. Filter by date, status or invoice / buyer."
            : $"MyInvois {env}  ·  B2C buyer General Public (EI00000000010)  ·  "
              + EnumText.EInvoiceFrequency(Session.Config.EinvoiceUploadFrequency);
        Load();
    }

    private void Show_Click(object sender, RoutedEventArgs e) => Load();

    private void Search_Key(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Load();
    }

    private void Upload_Click(object sender, RoutedEventArgs e)
    {
        var result = Session.EInvoice.UploadNow();
        MessageText.Text = result.Message;
        MessageText.Foreground = new SolidColorBrush(result.Success
            ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
        // The grid is reloaded after every upload attempt, whether it succeeded or failed.
        Load();
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
        => SaveFile("e-invoice.csv", "CSV (*.csv)|*.csv",
            Session.EInvoice.ExportCsv(FromBox.SelectedDate, ToBox.SelectedDate, SelectedStatus(), SearchBox.Text));

    private void ExportExcel_Click(object sender, RoutedEventArgs e)
        => SaveFile("e-invoice.xls", "Excel (*.xls)|*.xls",
            Session.EInvoice.ExportExcel(FromBox.SelectedDate, ToBox.SelectedDate, SelectedStatus(), SearchBox.Text));

    private void Load()
    {
        var rows = Session.EInvoice.List(FromBox.SelectedDate, ToBox.SelectedDate, SelectedStatus(), SearchBox.Text);
        Grid.ItemsSource = rows;
        if (_reportOnly)
        {
            // Only report-only mode writes the count here. In upload mode the message set by
            // Upload_Click is therefore not overwritten by the Load that follows it.
            MessageText.Text = $"{rows.Count} invoice(s)";
        }
    }

    /// <summary>
    /// An index of -1 (nothing selected) or one past the list end yields null, the same as choosing
    /// All.
    /// </summary>
    private EInvoiceStatus? SelectedStatus()
        => StatusBox.SelectedIndex >= 0 && StatusBox.SelectedIndex < _statuses.Count
            ? _statuses[StatusBox.SelectedIndex].Value
            : null;

    private void Pdf_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag carries the sale id. A button without a Tag does nothing.
        if (sender is not Button button || button.Tag == null) return;
        var saleId = Convert.ToInt32(button.Tag);
        try
        {
            var model = Session.EInvoice.GetPrintModel(saleId);
            // A null model means no invoice was found for that sale id, and it is reported in red
            // instead of opening a PDF.
            if (model == null)
            {
                MessageText.Text = "Invoice not found.";
                MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                return;
            }
            TaxInvoicePdf.Open(model);
        }
        catch (Exception ex)
        {
            MessageText.Text = "PDF failed: " + ex.Message;
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
        }
    }

    private void SaveFile(string name, string filter, string content)
    {
        var dialog = new SaveFileDialog { Filter = filter, FileName = name, Title = "Save e-invoice list" };
        // A cancelled dialog writes nothing and leaves the current message as it was.
        if (dialog.ShowDialog() != true) return;
        // UTF8Encoding(true) writes a byte-order mark, so spreadsheet readers detect UTF-8 text.
        // A file locked by another program or a read-only folder is shown on the page.
        try
        {
            System.IO.File.WriteAllText(dialog.FileName, content, new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            MessageText.Text = "Save failed: " + ex.Message;
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            return;
        }
        MessageText.Text = "Saved: " + dialog.FileName;
        MessageText.Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110));
    }
}
