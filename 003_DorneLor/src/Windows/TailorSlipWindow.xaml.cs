/*
 * Previews a tailor slip for one order, either as a rendered A4 image or as roll-printer text
 * sized to the paper width, depending on ReceiptPrint.IsA4. The cutting flag sets the title and
 * the slip content.
 */
using System.Windows;
using DorneLor.Printing;
using DorneLor.Ui;
using POS.Core.Entities;
using POS.Printing;

namespace DorneLor.Windows;

/// <summary>Preview of a tailor slip before printing (A4 image or roll-printer text).</summary>
public partial class TailorSlipWindow : Window
{
    private readonly TailorOrderDetail _order;
    private readonly bool _cutting;

    public TailorSlipWindow(TailorOrderDetail order, bool cutting)
    {
        InitializeComponent();
        _order = order;
        _cutting = cutting;
        Title = cutting ? "Cutting copy" : "Customer copy";
        if (ReceiptPrint.IsA4())
        {
            Width = 680;
            Height = 900;
            SlipImage.Source = A4Print.ToBitmap(TailorA4.Png(order, cutting));
            SlipImage.Visibility = Visibility.Visible;
        }
        else
        {
            Width = 420;
            Height = 640;
            SlipText.Text = EscPosTailor.PreviewText(Session.Company, order, cutting, ReceiptPrint.PaperMm());
            SlipText.Visibility = Visibility.Visible;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Printing uses the same order and cutting flag. An exception is shown as a warning, and
        // the preview stays open.
        try { TailorSlipPrint.Print(_order, _cutting); }
        catch (System.Exception ex) { Dialogs.Warn(ex.Message); }
    }
}
