/*
 * Shows the shop's saved setup (business type, stock rule, country, single/server/counter mode,
 * LAN and e-invoice settings) in a settings page and writes changes back through the session
 * services. The constructor copies Session.Config into the controls, then runs the mode, e-invoice
 * card, LAN panel and read-only helpers so the visible panels match the loaded values. Radio and
 * combo events re-run those same helpers as the user changes choices, reading the current
 * selection through CurrentMode. The save handlers build values from the controls, call the setup
 * or e-invoice service, and on success refresh Session settings and ask the main window to refresh
 * its pages.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;
using DorneLor.Ui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorneLor.Pages.Admin;

public partial class ConfigurationPage : UserControl
{
    public ConfigurationPage()
    {
        InitializeComponent();
        // Every control is filled from this one snapshot of the saved configuration, so the page
        // reflects what was last saved, not unsaved edits elsewhere.
        var cfg = Session.Config;
        NowText.Text = $"Now: {cfg.BusinessType.Business()}  ·  {cfg.StockMode.Stock()}  ·  {cfg.SystemMode.System()}";

        // Country
        CountryBox.ItemsSource = EInvoiceService.Countries;
        // A saved country that is not in the supported list is replaced by Bangladesh, so the
        // combo never ends up with no selection.
        CountryBox.SelectedItem = EInvoiceService.Countries.Contains(cfg.Country)
            ? cfg.Country : "Bangladesh";

        // Business type
        RadioButton bizBtn = cfg.BusinessType switch
        {
            BusinessType.RestaurantCafe => BizRestaurant,
            BusinessType.MedicineShop => BizMedicine,
            BusinessType.BothMedicineAndGrocery => BizBoth,
            BusinessType.TailorShop => BizTailor,
            BusinessType.AccessoriesShop => BizAccessories,
            _ => BizGeneral
        };
        bizBtn.IsChecked = true;

        // Stock mode
        if (cfg.StockMode == StockMode.NotAllowed) StockNotAllow.IsChecked = true;
        else StockAllow.IsChecked = true;

        // System mode
        RadioButton modeBtn = cfg.SystemMode switch
        {
            SystemMode.MainServer => ModeServer,
            SystemMode.CounterClient => ModeCounter,
            _ => ModeSingle
        };
        modeBtn.IsChecked = true;
        // Falls back first to this PC's detected IPv4 address and only then to a fixed example
        // address when detection returns null.
        ServerIpBox.Text = string.IsNullOrWhiteSpace(cfg.ServerIp) ? (LocalIp() ?? "192.168.1.100") : cfg.ServerIp;
        CounterBox.Text = string.IsNullOrWhiteSpace(cfg.CounterName) ? "Counter-01" : cfg.CounterName;
        BranchCodeBox.Text = string.IsNullOrWhiteSpace(cfg.LicenseLocationCode) ? "MAIN" : cfg.LicenseLocationCode;

        // E-Invoice (Malaysia)
        EinvoiceMsicBox.ItemsSource = EInvoiceService.MsicChoices;
        // The item sources must be set before LoadEinvoice runs, because it picks matching entries
        // out of these lists.
        EinvoiceStateBox.ItemsSource = EInvoiceService.StateChoices;
        EinvoiceSstPercentBox.ItemsSource = new[] { "0", "6", "10" };
        LoadEinvoice(cfg);

        // Order matters: ApplyCounterReadOnlyUi runs last so its counter-PC hint replaces the text
        // UpdateModeHint just wrote.
        UpdateModeHint();
        ToggleEinvoiceCard();
        UpdateLanFirewallPanel();
        RefreshLanStatusText();
        ApplyCounterReadOnlyUi();
    }

    private void ApplyCounterReadOnlyUi()
    {
        // Only a counter PC is locked down; the server IP and counter name boxes stay editable
        // because those are the only settings a counter owns.
        if (!CounterUiHelper.IsCounter) return;
        foreach (var rb in new[] { BizGeneral, BizRestaurant, BizMedicine, BizBoth, BizTailor, BizAccessories })
            CounterUiHelper.SetReadOnly(rb, true);
        CounterUiHelper.SetReadOnly(StockNotAllow, true);
        CounterUiHelper.SetReadOnly(StockAllow, true);
        CounterUiHelper.SetReadOnly(CountryBox, true);
        CounterUiHelper.SetReadOnly(ModeSingle, true);
        CounterUiHelper.SetReadOnly(ModeServer, true);
        CounterUiHelper.SetReadOnly(ModeCounter, true);
        // Disabling the whole card blocks every e-invoice field and button at once instead of
        // locking each one.
        if (EinvoiceCard != null) EinvoiceCard.IsEnabled = false;
        HintText.Text = "Counter PC — shop name, business type, stock rules and items come from the server (LAN sync). You can change server IP and counter name only. Edit shop details on the server PC.";
    }

    private void RefreshLanStatus_Click(object sender, RoutedEventArgs e) => RefreshLanStatusText();

    private void RefreshLanStatusText()
    {
        // Returns early if the text block is not yet created, so an event raised while the page is
        // still loading does nothing.
        if (LanStatusText == null) return;
        // Uses the saved mode from Session.Config, not the radio selection, so the status reflects
        // how the app is actually running until Save is pressed.
        var mode = Session.Config.SystemMode;
        if (mode is SystemMode.SingleCounter or SystemMode.MainServer)
        {
            LanStatusText.Text = LanStatusHelper.ServerLanSummary();
            LanStatusText.Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81));
        }
        else if (mode == SystemMode.CounterClient)
        {
            // Pings whatever server IP is currently typed, even if it has not been saved yet.
            LanStatusText.Text = LanStatusHelper.CounterServerPingSummary(ServerIpBox?.Text?.Trim());
            LanStatusText.Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81));
        }
        else
            LanStatusText.Text = "";
    }

    // -------- e-Invoice helpers --------
    private void LoadEinvoice(AppConfiguration c)
    {
        EinvoiceEnableBox.IsChecked = c.EInvoiceEnabled;
        // Each field prefers the saved e-invoice value and falls back to the matching company
        // detail or an empty string.
        EinvoiceNameBox.Text = c.EinvoiceCompanyName ?? Session.Company.ShopName;
        EinvoiceTinBox.Text = c.EinvoiceTin ?? "";
        EinvoiceBrnBox.Text = c.EinvoiceBrn ?? "";
        EinvoiceMsicBox.Text = EInvoiceService.MatchChoice(EInvoiceService.MsicChoices, c.EinvoiceMsic);
        EinvoiceAddressBox.Text = c.EinvoiceAddress ?? Session.Company.Address ?? "";
        EinvoiceCityBox.Text = c.EinvoiceCity ?? "";
        EinvoiceStateBox.Text = EInvoiceService.MatchChoice(EInvoiceService.StateChoices, c.EinvoiceState);
        EinvoicePostcodeBox.Text = c.EinvoicePostcode ?? "";
        EinvoicePhoneBox.Text = c.EinvoicePhone ?? Session.Company.Mobile ?? "";
        EinvoiceSstNoBox.Text = c.EinvoiceSstNo ?? "";
        EinvoiceSstBox.IsChecked = c.EinvoiceSstRegistered;
        // Only 6 and 10 are kept; any other saved rate, such as 8, shows as "0" so the selection
        // always matches one of the three list items.
        EinvoiceSstPercentBox.SelectedItem = c.EinvoiceSstPercent is 6 or 10
            ? ((int)c.EinvoiceSstPercent).ToString() : "0";
        EinvoiceClientIdBox.Text = c.EinvoiceClientId ?? "";
        // The saved secret is never put back into the password box; only this hint says whether
        // one exists.
        EinvoiceSecretHint.Text = string.IsNullOrWhiteSpace(c.EinvoiceClientSecret)
            ? "Get Client ID and Secret from the MyInvois portal. Both are required to upload invoices."
            : "Client Secret is saved. Leave blank to keep it, or type a new one to replace.";
        EinvoiceSandboxBox.IsChecked = c.EinvoiceSandbox;

        // An unrecognised saved frequency selects the four-hour option, the same default
        // SaveEinvoice_Click falls back to.
        RadioButton freqBtn = c.EinvoiceUploadFrequency switch
        {
            EInvoiceUploadFrequency.RealTime => FreqReal,
            EInvoiceUploadFrequency.EveryFourHours => Freq4h,
            EInvoiceUploadFrequency.EndOfDay => FreqEod,
            EInvoiceUploadFrequency.Weekly => Freq7d,
            _ => Freq4h
        };
        freqBtn.IsChecked = true;
    }

    private void Country_Changed(object sender, SelectionChangedEventArgs e) => ToggleEinvoiceCard();

    private void ToggleEinvoiceCard()
    {
        if (EinvoiceCard == null) return;
        // The card is shown only when the selected country is exactly "Malaysia"; any other choice
        // collapses it.
        EinvoiceCard.Visibility = (CountryBox.SelectedItem as string) == "Malaysia"
            ? Visibility.Visible : Visibility.Collapsed;
    }

    // -------- System Mode --------
    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        UpdateModeHint();
        UpdateLanFirewallPanel();
    }

    private void UpdateLanFirewallPanel()
    {
        if (LanFirewallPanel is null) return;
        // Reads the radio selection, so the panel follows the user's choice before it is saved.
        var mode = CurrentMode();
        // All three known modes show the panel; it is collapsed only for a mode value outside
        // these.
        bool lan = mode is SystemMode.SingleCounter or SystemMode.MainServer or SystemMode.CounterClient;
        LanFirewallPanel.Visibility = lan ? Visibility.Visible : Visibility.Collapsed;

        // A counter sees the counter buttons, branch code box and sync button; the server buttons
        // and hint are shown only for the other modes.
        bool onCounter = mode == SystemMode.CounterClient;
        if (LanPanelTitle != null)
            LanPanelTitle.Text = onCounter ? "Counter PC — LAN setup" : "LAN / Private network (server PC)";
        if (ServerLanButtons != null) ServerLanButtons.Visibility = onCounter ? Visibility.Collapsed : Visibility.Visible;
        if (CounterLanButtons != null) CounterLanButtons.Visibility = onCounter ? Visibility.Visible : Visibility.Collapsed;
        if (BranchCodeBox != null) BranchCodeBox.Visibility = onCounter ? Visibility.Visible : Visibility.Collapsed;
        if (SyncFromServerBtn != null) SyncFromServerBtn.Visibility = onCounter ? Visibility.Visible : Visibility.Collapsed;
        if (LanPanelHint != null) LanPanelHint.Visibility = onCounter ? Visibility.Collapsed : Visibility.Visible;
        RefreshLanStatusText();
    }

    private void CounterOpenNetwork_Click(object sender, RoutedEventArgs e)
    {
        CounterClientNetworkHelper.OpenNetworkSettings();
        // Reported as success because it only opens the settings window and cannot tell whether
        // the user changed the profile.
        SetFirewallMessage("Open Wi‑Fi/Ethernet → Properties → Network profile → Private.", ok: true);
    }

    private void CounterSetPrivate_Click(object sender, RoutedEventArgs e)
    {
        var (ok, message) = CounterClientNetworkHelper.TrySetNetworkPrivate();
        SetFirewallMessage(message, ok);
    }

    private void CounterAllowApp_Click(object sender, RoutedEventArgs e)
    {
        var (ok, message) = CounterClientNetworkHelper.AllowDorneLorOnPrivateNetwork();
        SetFirewallMessage(message, ok);
    }

    private void CounterTestServer_Click(object sender, RoutedEventArgs e)
    {
        string ip = ServerIpBox.Text?.Trim();
        // Always shown in the success colour, whatever the test result text says.
        SetFirewallMessage(CounterClientNetworkHelper.TestServerLan(ip), ok: true);
        RefreshLanStatusText();
    }

    private void SetFirewallMessage(string message, bool ok)
    {
        FirewallMessageText.Text = message;
        // The teal colour marks success and the red colour marks failure, the same pair used by
        // every result message on this page.
        FirewallMessageText.Foreground = new SolidColorBrush(
            ok ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
    }

    private void AllowLan_Click(object sender, RoutedEventArgs e)
    {
        // Out-of-range ports fall back to 5050. For example, ApiPort 0 opens 5050 and then 5000.
        // When the configured port is 5000 itself, the second rule is skipped and only the first
        // one counts.
        int port = Session.Config.ApiPort is >= 1 and <= 65535 ? Session.Config.ApiPort : LanSyncClient.DefaultLanPort;
        // Example: ApiPort 8080 opens 8080 and then 5000; the click counts as successful if either
        // rule succeeded.
        var (portOk, portMessage) = LanFirewallHelper.AllowPrivateLanPort(port);
        var (ok5000, msg5000) = port == 5000 ? (false, "") : LanFirewallHelper.AllowPrivateLanPort(5000);
        bool ok = portOk || ok5000;
        // When both rules fail only the first message is shown; when the extra 5000 rule fails, a
        // note replaces its message.
        var message = ok
            ? portMessage + (port != 5000 ? (ok5000 ? "\n" + msg5000 : "\n(Port 5000 rule skipped or failed — use 5050 if old app still on 5000.)") : "")
            : portMessage;
        FirewallMessageText.Text = message;
        FirewallMessageText.Foreground = new SolidColorBrush(
            ok ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
        // The LAN host is started only after at least one firewall rule was added.
        if (ok)
            Session.StartLanServerHostIfNeeded();
    }

    private void UpdateModeHint()
    {
        if (ServerIpBox == null) return;
        var mode = CurrentMode();
        bool counter = mode == SystemMode.CounterClient;
        // The server IP and counter name are editable only in counter mode.
        ServerIpBox.IsEnabled = counter;
        CounterBox.IsEnabled = counter;

        HintText.Text = mode switch
        {
            SystemMode.MainServer => "This PC is the main shop. Other counters will use this IP. This PC IP: " + (LocalIp() ?? "—") + ". Item/sale data stays here.",
            SystemMode.CounterClient => "This PC is a counter. Enter the Server PC IP. Live shared stock/sales needs the server app running on that PC.",
            _ => "Single PC = one computer, all data on this PC. You can change to Server later from this screen. Old items and sales stay."
        };
    }

    private SystemMode CurrentMode()
    {
        if (ModeServer.IsChecked == true) return SystemMode.MainServer;
        if (ModeCounter.IsChecked == true) return SystemMode.CounterClient;
        // With neither server nor counter checked, single-counter mode is assumed.
        return SystemMode.SingleCounter;
    }

    // -------- Save --------
    private void SyncFromServer_Click(object sender, RoutedEventArgs e)
    {
        // Pulls the shop settings and catalogue from the server; on success the local settings and
        // all pages are reloaded so they show the synced data.
        var result = CounterLanCatalog.SyncAllFromServer();
        MessageText.Text = result.Message;
        MessageText.Foreground = new SolidColorBrush(
            result.Success ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
        if (result.Success)
        {
            Session.RefreshSettings();
            if (Window.GetWindow(this) is MainWindow win)
                win.RefreshPages();
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var mode = CurrentMode();
        // Single mode skips this check; server and counter modes both need a non-blank server IP
        // before anything is saved.
        if (mode is SystemMode.MainServer or SystemMode.CounterClient &&
            string.IsNullOrWhiteSpace(ServerIpBox.Text))
        {
            MessageText.Text = "Server IP is required for Server or Counter mode.";
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            return;
        }

        var business = BizRestaurant.IsChecked == true ? BusinessType.RestaurantCafe
            : BizMedicine.IsChecked == true ? BusinessType.MedicineShop
            : BizBoth.IsChecked == true ? BusinessType.BothMedicineAndGrocery
            : BizTailor.IsChecked == true ? BusinessType.TailorShop
            : BizAccessories.IsChecked == true ? BusinessType.AccessoriesShop
            : BusinessType.GeneralGrocery;
        var stock = StockNotAllow.IsChecked == true ? StockMode.NotAllowed : StockMode.Allowed;
        var country = CountryBox.SelectedItem as string ?? "Bangladesh";

        // Only a counter takes the branch code from the box, using MAIN when it is blank; other
        // modes keep the saved code unchanged.
        string branchCode = mode == SystemMode.CounterClient
            ? (string.IsNullOrWhiteSpace(BranchCodeBox.Text) ? "MAIN" : BranchCodeBox.Text.Trim())
            : Session.Config.LicenseLocationCode;

        var result = Session.Setup.SaveInitialConfiguration(
            business, stock, mode, ServerIpBox.Text.Trim(), CounterBox.Text.Trim(), country, branchCode);
        MessageText.Text = result.Message;
        MessageText.Foreground = new SolidColorBrush(
            result.Success ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
        if (!result.Success) return;

        // Settings are reloaded before the summary and panels are refreshed so later reads of
        // Session.Config see the new mode.
        Session.RefreshSettings();
        NowText.Text = $"Now: {business.Business()}  ·  {stock.Stock()}  ·  {mode.System()}";
        ToggleEinvoiceCard();
        UpdateLanFirewallPanel();
        // A counter does not host the LAN service; single and server PCs start it if it is not
        // already running.
        if (mode is SystemMode.SingleCounter or SystemMode.MainServer)
            Session.StartLanServerHostIfNeeded();
        if (Window.GetWindow(this) is MainWindow win)
            win.RefreshPages();
    }

    private void SaveEinvoice_Click(object sender, RoutedEventArgs e)
    {
        // Mirrors LoadEinvoice: no radio checked falls back to every four hours.
        var frequency = FreqReal.IsChecked == true ? EInvoiceUploadFrequency.RealTime
            : FreqEod.IsChecked == true ? EInvoiceUploadFrequency.EndOfDay
            : Freq7d.IsChecked == true ? EInvoiceUploadFrequency.Weekly
            : EInvoiceUploadFrequency.EveryFourHours;

        // The selected item is used first, then the typed text; if parsing fails, sstPct stays 0.
        decimal.TryParse((EinvoiceSstPercentBox.SelectedItem as string) ?? EinvoiceSstPercentBox.Text, out var sstPct);

        var s = new EInvoiceSettings
        {
            Country = CountryBox.SelectedItem as string ?? "Bangladesh",
            Enabled = EinvoiceEnableBox.IsChecked == true,
            CompanyName = EinvoiceNameBox.Text,
            Tin = EinvoiceTinBox.Text,
            Brn = EinvoiceBrnBox.Text,
            Msic = EinvoiceMsicBox.Text,
            Address = EinvoiceAddressBox.Text,
            City = EinvoiceCityBox.Text,
            State = EinvoiceStateBox.Text,
            Postcode = EinvoicePostcodeBox.Text,
            Phone = EinvoicePhoneBox.Text,
            SstNo = EinvoiceSstNoBox.Text,
            SstRegistered = EinvoiceSstBox.IsChecked == true,
            SstPercent = sstPct,
            ClientId = EinvoiceClientIdBox.Text,
            ClientSecret = EinvoiceSecretBox.Password, // blank = keep saved secret
            Sandbox = EinvoiceSandboxBox.IsChecked == true,
            Frequency = frequency
        };

        var result = Session.EInvoice.SaveSettings(s);
        EinvoiceMessageText.Text = result.Message;
        EinvoiceMessageText.Foreground = new SolidColorBrush(
            result.Success ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
        if (result.Success)
        {
            Session.RefreshSettings();
            // Reloading from the refreshed config shows the values as the service stored them and
            // updates the secret hint.
            LoadEinvoice(Session.Config);
            if (Window.GetWindow(this) is MainWindow win) win.RefreshPages();
        }
    }

    private void TestEinvoice_Click(object sender, RoutedEventArgs e)
    {
        // Tests using whatever is currently typed
        var result = Session.EInvoice.TestConnection(
            EinvoiceClientIdBox.Text, EinvoiceSecretBox.Password,
            EinvoiceSandboxBox.IsChecked == true, EinvoiceTinBox.Text);
        EinvoiceMessageText.Text = result.Message;
        EinvoiceMessageText.Foreground = new SolidColorBrush(
            result.Success ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
    }

    private static string? LocalIp()
    {
        try
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            // Picks the first IPv4 address that is not loopback; IPv6 addresses are skipped, and
            // null comes back if there is none or the lookup throws.
            return host.AddressList.FirstOrDefault(x =>
                x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x))?.ToString();
        }
        catch { return null; }
    }
}
