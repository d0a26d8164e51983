/*
 * Shows a preview of a ReceiptPrintJob in a modal window, built in one of two ways. In A4 mode the
 * job is rendered into page bitmaps listed in A4Pages, and the receipt panel is hidden. Otherwise
 * the receipt panel's text fields are filled from the job: optional fields are hidden when blank,
 * amounts use two decimals, and either Due or Change is shown, with a QR image when one is
 * produced. The Print button sends the same stored job to ReceiptPrint.Print and shows any
 * exception as a warning.
 */
using System.Windows;
using POS.Core.Models;
using DorneLor.Printing;



namespace DorneLor.Windows;

public partial class InvoiceWindow : Window
{
    /// <summary>
    /// Kept so Print_Click prints exactly the job being previewed.
    /// </summary>
    private readonly ReceiptPrintJob _job;

    public InvoiceWindow(ReceiptPrintJob job)
    {
        InitializeComponent();
        _job = job;

        if (ReceiptPrint.IsA4())
        {
            Title = string.IsNullOrWhiteSpace(job.DocTitle) ? "Invoice" : job.DocTitle;
            Width = 680;
            Height = 900;
            ResizeMode = ResizeMode.CanResize;
            // Each page from ReceiptA4.Pages is turned into a bitmap, and the list is built once
            // so the binding has a fixed collection.
            A4Pages.ItemsSource = ReceiptA4.Pages(job).Select(A4Print.ToBitmap).ToList();
            A4Pages.Visibility = Visibility.Visible;
            ReceiptPanel.Visibility = Visibility.Collapsed;
            // Returns early, so in A4 mode none of the receipt panel fields below are set.
            return;
        }

        ShopText.Text = job.ShopName;
        AddressText.Text = job.Address ?? "";
        AddressText.Visibility = string.IsNullOrWhiteSpace(job.Address) ? Visibility.Collapsed : Visibility.Visible;
        MobileText.Text = string.IsNullOrWhiteSpace(job.Mobile) ? "" : "Mobile: " + job.Mobile;
        MobileText.Visibility = string.IsNullOrWhiteSpace(job.Mobile) ? Visibility.Collapsed : Visibility.Visible;
        EmailText.Text = job.Email ?? "";
        EmailText.Visibility = string.IsNullOrWhiteSpace(job.Email) ? Visibility.Collapsed : Visibility.Visible;
        InvoiceText.Text = (string.IsNullOrWhiteSpace(job.DocTitle) ? "Invoice" : job.DocTitle) + ": " + job.InvoiceNo;
        Title = string.IsNullOrWhiteSpace(job.DocTitle) ? "Invoice" : job.DocTitle;
        // Prints day-month-year with a 12-hour clock and an AM/PM marker.
        DateText.Text = job.SaleDate.ToString("dd-MM-yyyy hh:mm tt");
        var party = string.IsNullOrWhiteSpace(job.PartyLabel) ? "Customer" : job.PartyLabel;
        CustomerText.Text = string.IsNullOrWhiteSpace(job.CustomerName) ? "" : party + ": " + job.CustomerName;
        CustomerText.Visibility = string.IsNullOrWhiteSpace(job.CustomerName) ? Visibility.Collapsed : Visibility.Visible;
        // Without a delivery date the delivery line is left untouched.
        if (job.DeliveryDate.HasValue)
        {
            DeliveryText.Text = "Delivery date: " + job.DeliveryDate.Value.ToString("dd-MM-yyyy");
            DeliveryText.Visibility = Visibility.Visible;
        }
        LinesBox.ItemsSource = job.Lines;

        // N2 uses the current culture with two decimals and group separators; for example 1234.5
        // shows as 1,234.50 in an en-US culture.
        SubText.Text = job.SubTotal.ToString("N2");
        DiscountText.Text = job.Discount.ToString("N2");
        VatText.Text = job.Vat.ToString("N2");
        TotalText.Text = job.GrandTotal.ToString("N2");
        PaidText.Text = job.Paid.ToString("N2");
        // A positive Due replaces the Change row, so Due 40 reads "Due 40.00"; with Due 0 the
        // Change row is shown even when Change is also 0.
        if (job.Due > 0)
        {
            ChangeLabel.Text = "Due";
            ChangeText.Text = job.Due.ToString("N2");
        }
        else
        {
            ChangeLabel.Text = "Change";
            ChangeText.Text = job.Change.ToString("N2");
        }

        // When ShowSaleTotals is false the discount, VAT, paid and change rows are hidden, but the
        // subtotal and total stay visible.
        var totalsVis = job.ShowSaleTotals ? Visibility.Visible : Visibility.Collapsed;
        DiscountLabel.Visibility = totalsVis;
        DiscountText.Visibility = totalsVis;
        VatLabel.Visibility = totalsVis;
        VatText.Visibility = totalsVis;
        PaidLabel.Visibility = totalsVis;
        PaidText.Visibility = totalsVis;
        ChangeLabel.Visibility = totalsVis;
        ChangeText.Visibility = totalsVis;

        ThanksText.Text = string.IsNullOrWhiteSpace(job.ThankYou) ? "Thank you" : job.ThankYou;

        var qrB64 = POS.Printing.EscPosReceipt.QrPngBase64(job);
        // A null or blank QR result leaves the image hidden.
        if (!string.IsNullOrWhiteSpace(qrB64))
        {
            var bytes = Convert.FromBase64String(qrB64);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            using var ms = new System.IO.MemoryStream(bytes);
            bmp.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the image stays valid after the
            // memory stream is disposed at the end of this block; Freeze makes the bitmap
            // read-only.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            QrImage.Source = bmp;
            QrImage.Visibility = Visibility.Visible;
        }
    }

    public static void ShowReceipt(Window? owner, ReceiptPrintJob job)
    {
        // Owner may be null, and ShowDialog blocks the caller until the preview is closed.
        new InvoiceWindow(job) { Owner = owner }.ShowDialog();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ReceiptPrint.Print(_job);
        }
        catch (Exception ex)
        {
            DorneLor.Ui.Dialogs.Warn(ex.Message);
        }
    }
}
