/*
 * Collects the first-run setup: business type, whether stock is allowed, the system mode (single
 * PC, main server or counter client), branch code and name, server IP and counter name. The
 * constructor fills the controls from Session.Config with defaults for blank values, then calls
 * ModeChanged so the enabled and visible state matches the selected mode. ModeChanged runs again
 * on every mode change and switches which fields can be edited. Save_Click reads the radio buttons
 * back into enums and passes everything to Session.Setup.SaveInitialConfiguration. The counter
 * buttons call CounterClientNetworkHelper and show its result in the counter setup message.
 */
using DorneLor.Ui;
using System.Windows;
using POS.Core.Enums;
using POS.Shared;
using POS.Core.Interfaces.Services;
using DorneLor.Printing;



namespace DorneLor.Windows;

public partial class InitialConfigWindow : Window
{
    public InitialConfigWindow()
    {
        InitializeComponent();
        var cfg = Session.Config;
        (cfg.BusinessType switch
        {
            BusinessType.RestaurantCafe => BizRestaurant,
            BusinessType.BothMedicineAndGrocery => BizBoth,
            BusinessType.MedicineShop => BizMedicine,
            BusinessType.TailorShop => BizTailor,
            BusinessType.AccessoriesShop => BizAccessories,
            _ => BizGeneral
        }).IsChecked = true;
        (cfg.StockMode == StockMode.NotAllowed ? StockNotAllow : StockAllow).IsChecked = true;
        // Before the first save the stored SystemMode is ignored and Single PC is preselected.
        var mode = cfg.Initialized ? cfg.SystemMode : SystemMode.SingleCounter;
        (mode switch
        {
            SystemMode.MainServer => ModeServer,
            SystemMode.CounterClient => ModeCounter,
            _ => ModeSingle
        }).IsChecked = true;
        // Blank or whitespace values fall back to fixed defaults, while a null branch name becomes
        // empty text.
        LocationCodeBox.Text = string.IsNullOrWhiteSpace(cfg.LicenseLocationCode) ? "MAIN" : cfg.LicenseLocationCode;
        LocationNameBox.Text = cfg.LicenseLocationName ?? "";
        // When no server IP is stored, this PC's own IPv4 address is suggested, and the literal is
        // used only if that lookup returns null.
        ServerIpBox.Text = !string.IsNullOrWhiteSpace(cfg.ServerIp) ? cfg.ServerIp! : LocalIp() ?? "192.168.1.100";
        CounterBox.Text = string.IsNullOrWhiteSpace(cfg.CounterName) ? "Counter-01" : cfg.CounterName;
        // Applies the enable and visibility rules to the initial selection, because setting
        // IsChecked above does not run the handler while ServerIpBox is still null.
        ModeChanged(this, new RoutedEventArgs());
    }

    private void ModeChanged(object sender, RoutedEventArgs e)
    {
        // The handler can run while the window is still being built and its elements are not yet
        // assigned, so it waits until ServerIpBox exists.
        if (ServerIpBox == null) 
            return;

        bool isCounter = ModeCounter.IsChecked == true;
        bool isServer = ModeServer.IsChecked == true;

        ServerIpBox.IsEnabled = isCounter;
        CounterBox.IsEnabled = isCounter;
        // The branch name can be edited only in server mode, and the branch code in every mode.
        LocationNameBox.IsEnabled = isServer;
        LocationCodeBox.IsEnabled = true;
        if (CounterSetupPanel != null)
            CounterSetupPanel.Visibility = isCounter ? Visibility.Visible : Visibility.Collapsed;

        // A counter takes its business type and stock settings from the server, so those panels
        // are disabled for counters.
        if (BusinessTypePanel != null)
            BusinessTypePanel.IsEnabled = !isCounter;
        if (StockPanel != null)
            StockPanel.IsEnabled = !isCounter;
        if (StockSectionTitle != null)
            StockSectionTitle.Opacity = isCounter ? 0.5 : 1;
        HintText.Text = isCounter
            ? "Counter: branch code (MAIN), server IP, counter name. Shop name, business type, items load from server after save (server POS must be running)."
            : isServer
                ? "Server: first branch use MAIN. 2nd shop PC = new branch code (e.g. BR2) + name. This PC IP: " + (LocalIp() ?? "—") + " — enter it on counter PCs."
                : "Single PC = one branch (MAIN), same as server with one counter.";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in a fixed order, and if no listed button is checked the result is
        // GeneralGrocery, the same fallback the constructor uses.
        var bt = (BizRestaurant.IsChecked == true ? BusinessType.RestaurantCafe
            : BizMedicine.IsChecked == true ? BusinessType.MedicineShop
            : BizBoth.IsChecked == true ? BusinessType.BothMedicineAndGrocery
            : BizTailor.IsChecked == true ? BusinessType.TailorShop
            : BizAccessories.IsChecked == true ? BusinessType.AccessoriesShop
            : BusinessType.GeneralGrocery);
        var stock = StockNotAllow.IsChecked == true ? StockMode.NotAllowed : StockMode.Allowed;
        var mode = ModeServer.IsChecked == true ? SystemMode.MainServer
            : ModeCounter.IsChecked == true ? SystemMode.CounterClient
            : SystemMode.SingleCounter;
        // The text boxes are passed as typed, without trimming, and server IP and counter name are
        // sent even when their boxes are disabled.
        var r = Session.Setup.SaveInitialConfiguration(bt, stock, mode, ServerIpBox.Text, CounterBox.Text, null,
            LocationCodeBox.Text, LocationNameBox.Text);
        MessageText.Text = r.Message;
        MessageText.Foreground = new System.Windows.Media.SolidColorBrush(r.Success
            ? System.Windows.Media.Color.FromRgb(15, 118, 110)
            : System.Windows.Media.Color.FromRgb(185, 28, 28));
        // Only a successful save reloads the session settings and closes the dialog with true; on
        // failure the window stays open showing the message.
        if (r.Success)
        {
            Session.RefreshSettings();
            DialogResult = true;
            Close();
        }
    }

    private void CounterOpenNetwork_Click(object sender, RoutedEventArgs e)
    {
        CounterClientNetworkHelper.OpenNetworkSettings();
        // Opening the settings page gives no result to check, so an instruction is shown in the
        // success colour.
        SetCounterSetupMessage("Set network profile to Private.", true);
    }

    private void CounterSetPrivate_Click(object sender, RoutedEventArgs e)
    {
        var (ok, text) = CounterClientNetworkHelper.TrySetNetworkPrivate();
        SetCounterSetupMessage(text, ok);
    }

    private void CounterAllowApp_Click(object sender, RoutedEventArgs e)
    {
        var (ok, text) = CounterClientNetworkHelper.AllowDorneLorOnPrivateNetwork();
        SetCounterSetupMessage(text, ok);
    }

    private void CounterTestServer_Click(object sender, RoutedEventArgs e)
    {
        SetCounterSetupMessage(CounterClientNetworkHelper.TestServerLan(ServerIpBox.Text), true);
    }

    private void SetCounterSetupMessage(string message, bool ok)
    {
        // The counter setup message element may not exist yet, and then nothing is shown.
        if (CounterSetupMessage == null)
            return;
        CounterSetupMessage.Text = message;
        CounterSetupMessage.Foreground = new System.Windows.Media.SolidColorBrush(ok
            ? System.Windows.Media.Color.FromRgb(15, 118, 110)
            : System.Windows.Media.Color.FromRgb(185, 28, 28));
    }

    private static string? LocalIp()
    {
        // First IPv4 address of this PC.
        try
        {
            // Any DNS failure is swallowed and null is returned, so callers fall back to their own
            // default text.
            return System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList
                .FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.ToString();
        }
        catch { return null; }
    }
}
