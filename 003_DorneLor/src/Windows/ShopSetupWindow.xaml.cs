/*
 * Edits the shop name, address, mobile and email, starting from Session.Company. It saves them
 * through Session.Setup.SaveShop and shows the returned message in the success or error colour.
 */
using System.Windows;
using POS.Core.Entities;

namespace DorneLor.Windows;

/// <summary>Shop / bill-0 ప్రారంభ సెటప్ — మొదటి రన్ లేదా Settings నుండి.</summary>
public partial class ShopSetupWindow : Window
{
    public ShopSetupWindow(bool firstRun = false)
    {
        InitializeComponent();
        // A null address, mobile or email is shown as empty text.
        var c = Session.Company;
        NameBox.Text = c.ShopName;
        AddressBox.Text = c.Address ?? "";
        MobileBox.Text = c.Mobile ?? "";
        EmailBox.Text = c.Email ?? "";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var cur = Session.Company;
        // Every other Company field is copied from the current company, so saving the contact
        // fields leaves the invoice, tax, discount and price settings as they were. Empty boxes
        // are saved as empty strings.
        var model = new Company
        {
            ShopName = NameBox.Text,
            Address = AddressBox.Text,
            Mobile = MobileBox.Text,
            Email = EmailBox.Text,
            Currency = cur.Currency,
            DecimalPlaces = cur.DecimalPlaces,
            InvoicePrefix = cur.InvoicePrefix,
            NextInvoiceNo = cur.NextInvoiceNo,
            VatEnabled = cur.VatEnabled,
            VatPercent = cur.VatPercent,
            DiscountEnabled = cur.DiscountEnabled,
            AllowAdjustRateOnInvoice = cur.AllowAdjustRateOnInvoice,
            UpdateSalePriceOnInvoice = cur.UpdateSalePriceOnInvoice,
            UpdateBuyPriceOnGrn = cur.UpdateBuyPriceOnGrn,
            InvoiceFormat = cur.InvoiceFormat,
            ThankYouMessage = cur.ThankYouMessage
        };
        var r = Session.Setup.SaveShop(model);
        MessageText.Text = r.Message;
        MessageText.Foreground = new System.Windows.Media.SolidColorBrush(
            r.Success ? System.Windows.Media.Color.FromRgb(0x0F, 0x76, 0x6E)
                      : System.Windows.Media.Color.FromRgb(0xB9, 0x1C, 0x1C));
        // On failure the window stays open with the message. Settings are refreshed and the dialog
        // closes only after a successful save.
        if (!r.Success) return;
        Session.RefreshSettings();
        DialogResult = true;
        Close();
    }
}
