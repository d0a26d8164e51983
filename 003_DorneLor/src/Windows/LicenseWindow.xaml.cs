/*
 * Runs the licence dialog, which fills the shop name and mobile from saved settings, shows this
 * PC's MAC address and offers a Later button only when the caller asks for it. The constructor
 * reloads settings, starts the LAN server host when needed, and then changes the layout by system
 * mode. In counter-client mode the shop fields are locked and filled from the server, and
 * requesting a licence is switched off. Activate_Click closes the dialog with DialogResult true
 * after a successful run, and Later closes it with false.
 */
using System;
using System.Windows;
using System.Windows.Media;
using DorneLor.Ui;
using POS.Core.Enums;
using POS.Core.Models;

namespace DorneLor.Windows
{
    public partial class LicenseWindow
    {
        public LicenseWindow(bool allowLater = false)
        {
            InitializeComponent();
            // Settings are reloaded first, so every Session.Config read below sees the latest
            // saved values.
            Session.RefreshSettings();
            SupportName.Text = "Alex Morgan";
            SupportPhone.Text = Session.SupportContact;
            NameBox.Text = Session.Config.LicenseName ?? "";
            MobileBox.Text = Session.Config.LicenseMobile ?? "";
            MacText.Text = "This PC: " + POS.Core.Licensing.DeviceIdentity.Mac();
            LaterButton.Visibility = allowLater ? Visibility.Visible : Visibility.Collapsed;

            Session.StartLanServerHostIfNeeded();
            // The hint is shown only when StartLanServerHostIfNeeded left a non-blank one, and
            // only in SingleCounter or MainServer mode.
            if (!string.IsNullOrWhiteSpace(Session.LanStartHint) &&
                (Session.Config.SystemMode == SystemMode.SingleCounter || Session.Config.SystemMode == SystemMode.MainServer))
            {
                IntroText.Text = Session.LanStartHint + "\n\n" + IntroText.Text;
            }

            // For a counter client the shop identity comes from the server, so name and mobile
            // become read-only and Request is disabled, which leaves Activate as the only
            // licensing action.
            if (Session.Config.SystemMode == SystemMode.CounterClient)
            {
                if (CounterLanSetupPanel != null) CounterLanSetupPanel.Visibility = Visibility.Visible;
                CounterLanHint.Text = "Optional: Allow DorneLor on Private network, then Test server (lanEngine 3) before Activate.";
                DetailsTitle.Text = "1. Shop (from server)";
                IntroText.Text = "Counter PC — connect to server, then click Activate. Shop name and mobile load automatically from the server.";
                NameBox.IsReadOnly = true;
                MobileBox.IsReadOnly = true;
                NameBox.Background = new SolidColorBrush(Color.FromRgb(243, 244, 246));
                MobileBox.Background = new SolidColorBrush(Color.FromRgb(243, 244, 246));
                RequestButton.IsEnabled = false;
                var net = LanStatusHelper.CounterServerPingSummary(null);
                // The ping summary is placed above the setup guidance rather than replacing it.
                if (!string.IsNullOrWhiteSpace(net)) CounterLanHint.Text = net + "\n\n" + CounterLanHint.Text;
                // This runs last, so server values overwrite the config values loaded earlier in
                // the constructor.
                TryLoadShopFromServer();
            }
        }

        /// <summary>
        /// On success only fields with non-blank server values are overwritten. On failure the
        /// fields are refilled from config and any server message is shown in the failure colour.
        /// </summary>
        private void TryLoadShopFromServer()
        {
            var info = CounterLicenseActivate.TryFetchShopFromServer();
            if (info.Success)
            {
                if (!string.IsNullOrWhiteSpace(info.Name))
                    NameBox.Text = info.Name;
                if (!string.IsNullOrWhiteSpace(info.Mobile))
                    MobileBox.Text = info.Mobile;
                MessageText.Text = "Shop details loaded from server. Click Activate.";
                MessageText.Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110));
                return;
            }

            // Fall back to the saved shop details.
            if (!string.IsNullOrWhiteSpace(Session.Config.LicenseMobile))
                MobileBox.Text = Session.Config.LicenseMobile;
            if (!string.IsNullOrWhiteSpace(Session.Config.LicenseName))
                NameBox.Text = Session.Config.LicenseName;
            // With a blank message, MessageText keeps whatever it showed before.
            if (!string.IsNullOrWhiteSpace(info.Message))
            {
                MessageText.Text = info.Message;
                MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            }
        }

        private void Request_Click(object sender, RoutedEventArgs e)
        {
            // If the shop-switch confirmation is declined, nothing is requested and the message
            // area stays unchanged.
            if (!ShopSwitchConfirm.ConfirmIfNeeded(MobileBox.Text))
                return;
            var result = Session.Setup.RequestLicense(NameBox.Text, MobileBox.Text, true);
            MessageText.Text = result.Message;
            MessageText.Foreground = new SolidColorBrush(result.Success
                ? Color.FromRgb(15, 118, 110)
                : Color.FromRgb(185, 28, 28));
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            var mobile = MobileBox.Text;
            var counter = Session.Config.SystemMode == SystemMode.CounterClient;
            // Counter clients skip the shop-switch confirmation, and they pass false as Run's
            // third argument while other modes pass true.
            if (!counter && !ShopSwitchConfirm.ConfirmIfNeeded(mobile))
                return;

            var result = DorneLor.Ui.CounterLicenseActivate.Run(NameBox.Text, mobile, !counter);
            MessageText.Text = TrimLicenseMessage(result.Message);
            MessageText.Foreground = new SolidColorBrush(result.Success
                ? Color.FromRgb(15, 118, 110)
                : Color.FromRgb(185, 28, 28));

            if (!result.Success)
                return;

            // Settings and the current user are refreshed before DialogResult is set, so the
            // caller sees the activated state as soon as ShowDialog returns.
            Session.RefreshSettings();
            Session.CurrentUser = Session.Setup.GetOwner();
            DialogResult = true;
            Close();
        }

        private void CounterAllowApp_Click(object sender, RoutedEventArgs e)
        {
            var (ok, msg) = DorneLor.Ui.CounterClientNetworkHelper.AllowDorneLorOnPrivateNetwork();
            CounterLanHint.Text = msg;
            CounterLanHint.Foreground = new SolidColorBrush(ok
                ? Color.FromRgb(15, 118, 110)
                : Color.FromRgb(185, 28, 28));
        }

        private void CounterTestServer_Click(object sender, RoutedEventArgs e)
        {
            // The result text is always shown in the success colour, whatever the test reports.
            CounterLanHint.Text = DorneLor.Ui.CounterClientNetworkHelper.TestServerLan(Session.Config.ServerIp);
            CounterLanHint.Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110));
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Null or whitespace gives an empty string, and other text is trimmed. A 500-character
        /// message becomes its first 420 characters plus "…", 421 in all.
        /// </summary>
        private static string TrimLicenseMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "";
            message = message.Trim();
            return message.Length <= 420 ? message : message.Substring(0, 420) + "…";
        }
    }
}
