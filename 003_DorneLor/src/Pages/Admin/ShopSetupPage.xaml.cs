/*
 * Loads the current company settings from Session into the form when the page is built and lets
 * the admin pick one of two invoice layouts by clicking cards. On save it builds a new Company
 * from the fields and passes it to Session.Setup.SaveShop. When CounterUiHelper.IsCounter is true,
 * every field is locked, the layout cards are disabled and saving is refused. The SMS toggle is
 * shown only for tailor sessions and is written separately, after the shop save succeeds. A
 * successful save calls Session.RefreshSettings.
 */
using System.Windows;
using DorneLor.Ui;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Data.Services;

namespace DorneLor.Pages.Admin;

public partial class ShopSetupPage
{
    /// <summary>
    /// These brushes are shared by every instance of the page. SelectFormat swaps them between the
    /// two layout cards to mark the chosen one.
    /// </summary>
    private static readonly System.Windows.Media.Brush SelectedBorder = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 118, 110));
    private static readonly System.Windows.Media.Brush NormalBorder = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(209, 213, 219));

    public ShopSetupPage()
    {
        InitializeComponent();
        var c = Session.Company;
        NameBox.Text = c.ShopName;
        AddressBox.Text = c.Address ?? "";
        MobileBox.Text = c.Mobile ?? "";
        EmailBox.Text = c.Email ?? "";
        CurrencyBox.Text = c.Currency;
        // Numbers are written with invariant culture so Save_Click, which parses the VAT percent
        // the same way, reads back what it showed. For example, 7.5 appears as "7.5" and not
        // "7,5".
        DecimalsBox.Text = c.DecimalPlaces.ToString(System.Globalization.CultureInfo.InvariantCulture);
        PrefixBox.Text = c.InvoicePrefix;
        StartNoBox.Text = c.NextInvoiceNo.ToString(System.Globalization.CultureInfo.InvariantCulture);
        VatBox.IsChecked = c.VatEnabled;
        VatPercentBox.Text = c.VatPercent.ToString(System.Globalization.CultureInfo.InvariantCulture);
        DiscountBox.IsChecked = c.DiscountEnabled;
        AdjustRateBox.IsChecked = c.AllowAdjustRateOnInvoice;
        AddDescriptionBox.IsChecked = c.AddDescriptionOnInvoice;
        UpdateSaleBox.IsChecked = c.UpdateSalePriceOnInvoice;
        UpdateBuyBox.IsChecked = c.UpdateBuyPriceOnGrn;
        ThanksBox.Text = c.ThankYouMessage;
        SmsBox.IsChecked = Session.Config.SmsEnabled;
        // When the session is not a tailor session, the box is hidden and Save_Click never writes
        // its value.
        SmsBox.Visibility = Session.IsTailor ? Visibility.Visible : Visibility.Collapsed;
        // Any stored format other than ThermalHalfA4 is shown as Thermal80mm, because the page
        // offers only these two.
        SelectFormat(NormalizePosFormat(c.InvoiceFormat));
        // This runs after the fields are filled, so a counter PC still sees the current values but
        // cannot edit them.
        ApplyCounterReadOnlyUi();
    }

    private static InvoiceFormat NormalizePosFormat(InvoiceFormat format)
        => format == InvoiceFormat.ThermalHalfA4 ? InvoiceFormat.ThermalHalfA4 : InvoiceFormat.Thermal80mm;

    /// <summary>
    /// Keeps the radio buttons and card borders in step. Save_Click decides the format from
    /// Fmt3.IsChecked alone.
    /// </summary>
    private void SelectFormat(InvoiceFormat format)
    {
        var isA4Half = format == InvoiceFormat.ThermalHalfA4;
        Fmt2.IsChecked = !isA4Half;
        Fmt3.IsChecked = isA4Half;
        CardFmt2.BorderBrush = isA4Half ? NormalBorder : SelectedBorder;
        CardFmt3.BorderBrush = isA4Half ? SelectedBorder : NormalBorder;
    }

    private void SelectFmt2_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => SelectFormat(InvoiceFormat.Thermal80mm);
    private void SelectFmt3_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => SelectFormat(InvoiceFormat.ThermalHalfA4);

    /// <summary>
    /// Disabling the cards stops them receiving mouse clicks, so the SelectFmt handlers cannot
    /// change the layout on a counter PC.
    /// </summary>
    private void ApplyCounterReadOnlyUi()
    {
        if (!CounterUiHelper.IsCounter)
        {
            return;
        }

        foreach (var box in new[] { NameBox, AddressBox, MobileBox, EmailBox, CurrencyBox, DecimalsBox, PrefixBox, StartNoBox, VatPercentBox, ThanksBox })
        {
            CounterUiHelper.SetReadOnly(box, true);
        }

        foreach (var check in new[] { VatBox, DiscountBox, AdjustRateBox, AddDescriptionBox, UpdateSaleBox, UpdateBuyBox, SmsBox })
        {
            CounterUiHelper.SetReadOnly(check, true);
        }

        CardFmt2.IsEnabled = false;
        CardFmt3.IsEnabled = false;
        MessageText.Text = "Counter PC — shop setup is managed on the server. Pull latest from server via restart or wait for auto sync.";
        MessageText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128));
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Saving is refused here as well, even though the constructor already locked the inputs.
        if (CounterUiHelper.IsCounter)
        {
            MessageText.Text = "Cannot save shop setup on counter PC. Change on the server.";
            MessageText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
            return;
        }

        // A failed parse leaves 0. An empty or non-numeric start number is saved as 0, and so is
        // an unreadable VAT percent.
        _ = int.TryParse(StartNoBox.Text, out var next);
        _ = int.TryParse(DecimalsBox.Text, out var decimals);
        // NumberStyles.Any also accepts signs, thousands separators and currency symbols in the
        // VAT text.
        _ = decimal.TryParse(VatPercentBox.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var vat);
        var format = Fmt3.IsChecked == true ? InvoiceFormat.ThermalHalfA4 : InvoiceFormat.Thermal80mm;

        // Decimal places outside 0–4 are replaced by 2: "6" saves as 2, while unreadable text
        // parses to 0 and is kept as 0. Text fields are saved exactly as typed, so a cleared
        // address becomes an empty string.
        var r = Session.Setup.SaveShop(new Company
        {
            ShopName = NameBox.Text,
            Address = AddressBox.Text,
            Mobile = MobileBox.Text,
            Email = EmailBox.Text,
            Currency = CurrencyBox.Text,
            DecimalPlaces = decimals is < 0 or > 4 ? 2 : decimals,
            InvoicePrefix = PrefixBox.Text,
            NextInvoiceNo = next,
            VatEnabled = VatBox.IsChecked == true,
            VatPercent = vat,
            DiscountEnabled = DiscountBox.IsChecked == true,
            AllowAdjustRateOnInvoice = AdjustRateBox.IsChecked == true,
            AddDescriptionOnInvoice = AddDescriptionBox.IsChecked == true,
            UpdateSalePriceOnInvoice = UpdateSaleBox.IsChecked == true,
            UpdateBuyPriceOnGrn = UpdateBuyBox.IsChecked == true,
            InvoiceFormat = format,
            ThankYouMessage = ThanksBox.Text
        });

        // The SMS flag is written only after the shop save succeeds, so a failed save leaves it
        // unchanged.
        if (r.Success && Session.IsTailor)
            Session.Setup.SaveSmsEnabled(SmsBox.IsChecked == true);
        MessageText.Text = r.Message;
        MessageText.Foreground = r.Success
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 118, 110))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
        if (r.Success)
        {
            // Settings are refreshed only on success, so other screens pick up the saved values.
            Session.RefreshSettings();
        }
    }
}
