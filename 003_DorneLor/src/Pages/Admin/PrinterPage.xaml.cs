/*
 * Edits one receipt-printer record. The constructor lists installed printers and loads the active
 * saved printer, or else the first one. It maps paper size to combo index 0=80mm, 1=58mm, 2=210mm.
 * Saving writes back an active USB printer under the same id. A test print saves first, then
 * prints an A4 or receipt sample.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorneLor.Printing;
using POS.Core.Entities;
using POS.Core.Enums;

namespace DorneLor.Pages.Admin;

public partial class PrinterPage : UserControl
{
    /// <summary>
    /// Stays 0 when no printer was saved, and `Save_Click` then sends PrinterId 0.
    /// </summary>
    int _id;

    public PrinterPage()
    {
        InitializeComponent();
        PrinterBox.ItemsSource = DirectPrint.InstalledPrinters();
        var p = Session.Admin.Printers().FirstOrDefault(x => x.IsActive) ?? Session.Admin.Printers().FirstOrDefault();
        if (p != null)
        {
            _id = p.PrinterId;
            PrinterBox.Text = p.PrinterName;
            AutoBox.IsChecked = p.AutoPrint;
            // Any size other than 58mm or 210mm shows as index 0 (80mm), matching the default in
            // `Save_Click`.
            PaperBox.SelectedIndex = p.PaperSize switch { PaperSizeMm.Mm58 => 1, PaperSizeMm.Mm210 => 2, _ => 0 };
        }
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        var r = Session.Admin.SavePrinter(new Printer
        {
            PrinterId = _id,
            PrinterName = PrinterBox.Text,
            PrinterType = PrinterConnectionType.USB,
            PaperSize = PaperBox.SelectedIndex switch { 1 => PaperSizeMm.Mm58, 2 => PaperSizeMm.Mm210, _ => PaperSizeMm.Mm80 },
            AutoPrint = AutoBox.IsChecked == true,
            IsActive = true
        });
        MessageText.Text = r.Message;
        MessageText.Foreground = new SolidColorBrush(r.Success ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
    }

    void Test_Click(object sender, RoutedEventArgs e)
    {
        // Saving always runs first, and the test print runs even if the save failed. The save
        // message is then replaced by the test result or exception text.
        Save_Click(sender, e);
        try
        {
            // A4 (index 2) is a full A4 layout; everything else is a 58/80mm receipt.
            if (PaperBox.SelectedIndex == 2) A4Print.Test(PrinterBox.Text);
            else ReceiptPrint.Test(PrinterBox.Text);
            MessageText.Text = "Test print sent to the printer.";
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110));
        }
        catch (Exception ex) { MessageText.Text = ex.Message; MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28)); }
    }
}
