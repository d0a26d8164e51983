/*
 * Lets the user request and activate a license and record a bKash payment for it. The constructor
 * reloads settings, fills the name and mobile from config, and shows this PC's MAC and the license
 * status. It then sets the sync-mode hint and loads payment details from the license server, which
 * may replace the default number, note and fees. The period radio buttons set `_period` and
 * prefill the amount, which `Pay_Click` later submits. A successful `Activate_Click` reloads
 * settings, then redraws the status and the hint.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorneLor.Ui;
using POS.Core.Enums;
using POS.Data.Services;

namespace DorneLor.Pages.Admin;

public partial class LicensePage : UserControl
{
    /// <summary>
    /// Fallback number, shown and copied whenever the server's payment info is null or has a blank
    /// number.
    /// </summary>
    string _bkash = "01700000000";
    /// <summary>
    /// Fees come from the server; zero means unknown, so the labels show only the days and the
    /// amount box is not prefilled.
    /// </summary>
    int _monthFee;
    int _yearFee;
    /// <summary>
    /// Period sent with a payment, either "Month" or "Year"; only `Period_Changed` changes it.
    /// </summary>
    string _period = "Month";

    public LicensePage()
    {
        InitializeComponent();
        Session.RefreshSettings();
        NameBox.Text = Session.Config.LicenseName ?? "";
        MobileBox.Text = Session.Config.LicenseMobile ?? "";
        MacText.Text = "This PC: " + POS.Core.Licensing.DeviceIdentity.Mac();
        StatusText.Text = Session.Config.LicenseValidUntil == null
            ? "No license yet. Request / Activate first."
            : Session.LicenseBar();
        RefreshOnlineSyncHint();
        NoteText.Text = "Note: Please provide the full bKash Transaction ID (TrxID). Incomplete or incorrect TrxIDs, or those that do not match our payment records, may result in the cancellation of your registration.";
        LoadPaymentInfo();
    }

    /// <summary>
    /// Counter PCs get a LAN hint and return before any server call. Other PCs refresh the
    /// online-sync state first. Without a license mobile, the OFFLINE text stays and the admin
    /// module is not refreshed.
    /// </summary>
    void RefreshOnlineSyncHint()
    {
        // Counter never talks to the cloud — uses LAN to shop server instead.
        if (Session.Config.SystemMode == SystemMode.CounterClient)
        {
            OnlineSyncHintText.Text =
                $"Counter PC — Activate uses server at {Session.Config.ServerIp ?? "?"}:{Session.Config.ApiPort} (LAN), not admin.license-server.example. " +
                $"Same mobile + branch {Session.Config.LicenseLocationCode}.";
            OnlineSyncHintText.Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110));
            return;
        }

        Session.Setup.RefreshOnlineSyncFromServer(true);
        // Re-read the settings so the check below sees the `LicenseOnlineSyncEnabled` value that
        // the sync refresh just stored.
        Session.RefreshSettings();

        OnlineSyncHintText.Text = "Mode: OFFLINE — activate license first; cloud backup enables automatically when you open POS.";

        if (string.IsNullOrWhiteSpace(Session.Config.LicenseMobile))
            return;

        if (Session.Config.LicenseOnlineSyncEnabled)
        {
            OnlineSyncHintText.Text = "Mode: ONLINE — Admin → Cloud sync is available for backup.";
            OnlineSyncHintText.Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110));
        }
        else
            OnlineSyncHintText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));

        // Reached only when a license mobile exists, so an open admin module can show the new sync
        // state.
        MainWindow.Instance?.RefreshAdminModuleIfOpen();
    }

    void LoadPaymentInfo()
    {
        // On null, the fallback number, the original note and zero fees stay, and `SetQr` is not
        // called.
        var info = LicenseServerClient.PaymentInfoOrNull();
        if (info != null)
        {
            if (!string.IsNullOrWhiteSpace(info.BkashNumber)) _bkash = info.BkashNumber;
            if (!string.IsNullOrWhiteSpace(info.Note)) NoteText.Text = "Note: " + info.Note;
            _monthFee = info.MonthFee;
            _yearFee = info.YearFee;
            SetQr(info.QrPngBase64);
        }
        BkashText.Text = _bkash;
        // For example, `_monthFee` 500 gives "30 days · ৳500".
        MonthFeeText.Text = _monthFee > 0 ? $"30 days · ৳{_monthFee}" : "30 days";
        YearFeeText.Text = _yearFee > 0 ? $"365 days · ৳{_yearFee}" : "365 days";
        // The prefill uses the month fee because `_period` starts as "Month".
        if (_monthFee > 0)
            AmountBox.Text = _monthFee.ToString(CultureInfo.InvariantCulture);
    }

    void SetQr(string? base64)
    {
        // Blank or undecodable base64 hides the image and shows the QR-missing placeholder
        // instead.
        if (string.IsNullOrWhiteSpace(base64))
        {
            QrImage.Visibility = Visibility.Collapsed;
            QrMissing.Visibility = Visibility.Visible;
            return;
        }
        try
        {
            var bytes = Convert.FromBase64String(base64);
            var bmp = new BitmapImage();
            using var ms = new MemoryStream(bytes);
            bmp.BeginInit();
            // OnLoad reads the whole stream inside `EndInit`, so disposing the `MemoryStream` when
            // the method ends is fine. `Freeze` then makes the bitmap read-only.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            QrImage.Source = bmp;
            QrImage.Visibility = Visibility.Visible;
            QrMissing.Visibility = Visibility.Collapsed;
        }
        catch
        {
            QrImage.Visibility = Visibility.Collapsed;
            QrMissing.Visibility = Visibility.Visible;
        }
    }

    void Period_Changed(object sender, RoutedEventArgs e)
    {
        // Skips the event when it fires during `InitializeComponent`, before `AmountBox` is
        // assigned.
        if (AmountBox == null) return;
        _period = PeriodYear.IsChecked == true ? "Year" : "Month";
        var fee = _period == "Year" ? _yearFee : _monthFee;
        // A zero fee for the chosen period leaves whatever amount the user typed.
        if (fee > 0)
            AmountBox.Text = fee.ToString(CultureInfo.InvariantCulture);
    }

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_bkash);
        ShowPay("bKash number copied.", true);
    }

    void Pay_Click(object sender, RoutedEventArgs e)
    {
        // The payment is keyed to the saved license mobile, not the text currently in `MobileBox`.
        var mobile = Session.Config.LicenseMobile;
        if (string.IsNullOrWhiteSpace(mobile))
        { ShowPay("Request / Activate license first.", false); return; }
        // A failed parse leaves amount at 0, which the next check rejects. NumberStyles.Any
        // accepts grouping, so "1,500" parses as 1500.
        decimal.TryParse(AmountBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount);
        if (amount <= 0)
        { ShowPay("Enter the amount you paid.", false); return; }

        var res = LicenseServerClient.SubmitPayment(mobile, TrxBox.Text, SenderBox.Text,
            POS.Core.Licensing.DeviceIdentity.Mac(), _period, amount);
        // A null result is reported as an unreachable server. Otherwise the server's message is
        // shown, falling back to generic text.
        if (res == null) { ShowPay("Cannot reach license server.", false); return; }
        ShowPay(res.Message ?? (res.Success ? "Payment saved." : "Payment failed."), res.Success);
    }

    void Request_Click(object sender, RoutedEventArgs e)
    {
        // Stops here if the user cancels the shop-switch prompt.
        if (!ShopSwitchConfirm.ConfirmIfNeeded(MobileBox.Text)) return;
        var r = Session.Setup.RequestLicense(NameBox.Text, MobileBox.Text, true);
        Show(r.Message, r.Success);
    }

    void Activate_Click(object sender, RoutedEventArgs e)
    {
        var mobile = MobileBox.Text;
        // Counter clients skip the shop-switch confirmation and pass false to `Run`.
        var shopSwitch = Session.Config.SystemMode != SystemMode.CounterClient;
        if (shopSwitch && !ShopSwitchConfirm.ConfirmIfNeeded(mobile)) return;

        var r = CounterLicenseActivate.Run(NameBox.Text, mobile, shopSwitch);
        Show(r.Message, r.Success);
        if (!r.Success) return;
        // Settings are reloaded so `LicenseBar` reflects the newly activated validity.
        Session.RefreshSettings();
        StatusText.Text = Session.LicenseBar();
        RefreshOnlineSyncHint();
    }

    void ShowPay(string message, bool ok)
    {
        PayMessage.Text = message;
        PayMessage.Foreground = new SolidColorBrush(ok ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
    }

    void Show(string message, bool ok)
    {
        MessageText.Text = message;
        MessageText.Foreground = new SolidColorBrush(ok ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
    }
}
