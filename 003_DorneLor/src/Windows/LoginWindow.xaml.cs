/*
 * Shows a sign-in window that lists active users, asks for a password only from users who have
 * one, and closes with DialogResult true after setting Session.CurrentUser. Each load of the user
 * list also refreshes the license line, and DoLogin refuses entry while the license is not active.
 * The Forgot button and the startup pending-reset check both pass their server reply to
 * HandlePasswordReset, which opens OwnerPasswordResetWindow once a reset is approved. Server calls
 * run on a worker thread, and await brings each result back to the UI thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using POS.Core.Entities;
using POS.Data.Services;
using DorneLor.Ui;

namespace DorneLor.Windows;

/// <summary>
/// User chooser + password — Windows / Excel సైన్-ఇన్ వంటిది. License ఉంటేనే ఎంటర్.
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// Display row for the user list: FullName holds the shown text, and RequiresPassword decides
    /// whether the password field appears.
    /// </summary>
    public sealed class UserRow
    {
        public int UserId { get; set; }
        public string FullName { get; set; } = "";
        public string UserName { get; set; } = "";
        public bool RequiresPassword { get; set; }
        public bool IsOwner { get; set; }
    }

    public LoginWindow()
    {
        InitializeComponent();
        VersionText.Text = AppVersion.DisplayShort();
        // The work waits for Loaded because the reset check may open a dialog owned by this
        // window, and WPF only accepts an owner window that has been shown.
        Loaded += (_, _) =>
        {
            LoadUsers();
            CheckPendingPasswordReset();
        };
    }

    private void LoadUsers()
    {
        RefreshLicense();
        // A row needs a password when LoginPassword is not blank. For the label, a user with a
        // full name and no role shows that name followed by "  ·  User", and a blank full name
        // shows only the user name, with no role.
        var list = Session.Setup.ActiveUsers()
            .Select(u => new UserRow
            {
                UserId = u.UserId,
                FullName = string.IsNullOrWhiteSpace(u.FullName) ? u.UserName : $"{u.FullName}  ·  {u.Role?.RoleName ?? "User"}",
                UserName = u.UserName,
                RequiresPassword = !string.IsNullOrWhiteSpace(u.LoginPassword),
                IsOwner = u.IsOwner
            })
            .ToList();
        UserBox.ItemsSource = list;
        // Preselecting the first row fires the selection handler, which sets the password field's
        // visibility. With an empty list nothing is selected, and DoLogin asks for a user.
        if (list.Count > 0) UserBox.SelectedIndex = 0;
        UserBox.Focus();
    }

    /// <summary>
    /// With no end date, the license line only says whether the license is active. Otherwise it
    /// shows the end date in day-month-year order and the days left, or an "ended" message once the
    /// license is inactive.
    /// </summary>
    private void RefreshLicense()
    {
        Session.RefreshSettings();
        var c = Session.Config;
        var ok = Session.Setup.IsLicenseActive();
        if (!c.LicenseValidUntil.HasValue)
        {
            LicenseText.Text = ok ? "License active." : "License not activated.";
            LicenseText.Foreground = new SolidColorBrush(ok ? Color.FromRgb(0x0F, 0x76, 0x6E) : Color.FromRgb(0xB9, 0x1C, 0x1C));
            return;
        }

        ok = Session.Setup.IsLicenseActive();
        var left = POS.Core.Licensing.LicenseKeyService.DaysRemaining(
            c.LicenseValidUntil, c.LicenseUsageDays, c.LicenseTrustedDate);
        LicenseText.Text = ok
            ? $"License valid until {c.LicenseValidUntil:dd-MM-yyyy}  ·  {left} day(s) left"
            : $"License ended {c.LicenseValidUntil:dd-MM-yyyy}. Request / Activate again.";
        LicenseText.Foreground = new SolidColorBrush(ok ? Color.FromRgb(0x0F, 0x76, 0x6E) : Color.FromRgb(0xB9, 0x1C, 0x1C));
    }

    private UserRow? Selected => UserBox.SelectedItem as UserRow;

    /// <summary>
    /// The Forgot button appears only for an owner who has a password, and only when the system
    /// mode is not CounterClient. The password and message are cleared so typed text never carries
    /// over to another user.
    /// </summary>
    private void UserBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var needs = Selected?.RequiresPassword ?? false;
        PasswordLabel.Visibility = needs ? Visibility.Visible : Visibility.Collapsed;
        PasswordBox.Visibility = needs ? Visibility.Visible : Visibility.Collapsed;
        ForgotButton.Visibility = needs && (Selected?.IsOwner ?? false)
                                  && Session.Config.SystemMode != POS.Core.Enums.SystemMode.CounterClient
            ? Visibility.Visible
            : Visibility.Collapsed;
        PasswordBox.Password = "";
        ErrorText.Text = "";
    }

    private void ShowMessage(string? text, bool ok)
    {
        ErrorText.Text = text ?? "";
        ErrorText.Foreground = new SolidColorBrush(ok ? Color.FromRgb(0x0F, 0x76, 0x6E) : Color.FromRgb(0xB9, 0x1C, 0x1C));
    }

    /// <summary>
    /// Forgot password button pressed earlier (before the app was closed).
    /// When license admin has already approved, open the new password window directly.
    /// </summary>
    private async void CheckPendingPasswordReset()
    {
        if (!Session.Config.LicensePasswordResetPending) return;
        var status = await Task.Run(() => Session.Setup.OwnerPasswordReset("status"));
        // With userAsked false, an unreachable server, a failed call and a still "requested"
        // status stay silent at startup.
        HandlePasswordReset(status, userAsked: false);
    }

    private async void Forgot_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the request runs so it cannot be sent twice.
        ForgotButton.IsEnabled = false;
        ShowMessage("Checking with license server…", ok: true);
        var result = await Task.Run(() => Session.Setup.OwnerPasswordReset("request"));
        ForgotButton.IsEnabled = true;
        HandlePasswordReset(result, userAsked: true);
    }

    /// <summary>
    /// The reply is checked in order: reachability, then success, then Status. "rejected" and
    /// "expired" show a message even from the startup check, and any other status does nothing.
    /// </summary>
    private void HandlePasswordReset(LicenseServerClient.ApiResult result, bool userAsked)
    {
        if (!result.Reached)
        {
            if (userAsked) ShowMessage("Internet is needed to reset the password. Cannot reach the license server.", ok: false);
            return;
        }

        if (!result.Success)
        {
            if (userAsked) ShowMessage(result.Message, ok: false);
            return;
        }

        switch (result.Status)
        {
            case "approved":
                // Owner can type a new password now.
                SelectOwner();
                ShowMessage("License admin approved your password reset.", ok: true);
                var win = new OwnerPasswordResetWindow { Owner = this };
                if (win.ShowDialog() == true)
                {
                    // Reloading picks up the new password state. The owner must then be selected
                    // again, because LoadUsers selects the first row.
                    LoadUsers();
                    SelectOwner();
                    ShowMessage("Password changed. Enter with the new password.", ok: true);
                    PasswordBox.Focus();
                }
                break;

            case "requested":
                if (userAsked)
                    ShowMessage($"{result.Message} Support: {"Arun Mehta"} {Session.SupportContact}".Trim(), ok: true);
                break;

            case "rejected":
                ShowMessage("License admin rejected the password reset request.", ok: false);
                break;

            case "expired":
                ShowMessage("Password reset approval expired. Click Forgot password to request again.", ok: false);
                break;
        }
    }

    /// <summary>
    /// If no row is flagged IsOwner, the current selection is kept.
    /// </summary>
    private void SelectOwner()
    {
        if (UserBox.ItemsSource is IEnumerable<UserRow> rows)
        {
            var owner = rows.FirstOrDefault(x => x.IsOwner);
            if (owner != null) UserBox.SelectedItem = owner;
        }
    }

    private void Enter_Click(object sender, RoutedEventArgs e) => DoLogin();

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Enter anywhere in the window runs DoLogin unless a control has already handled the key.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            DoLogin();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// The checks run in order: active license, a selected user, then credentials. The typed
    /// password is used only when the row needs one. A null user keeps the window open.
    /// </summary>
    private void DoLogin()
    {
        if (!Session.Setup.IsLicenseActive())
        {
            ErrorText.Text = "License date is not valid. Request / Activate first.";
            return;
        }

        var row = Selected;
        if (row == null)
        {
            ErrorText.Text = "Select a user.";
            return;
        }

        User? user = row.RequiresPassword
            ? Session.Setup.LoginById(row.UserId, PasswordBox.Password)
            : Session.Setup.LoginWithoutPassword(row.UserId);
        if (user == null)
        {
            ErrorText.Text = row.RequiresPassword
                ? "Wrong password, or license expired."
                : "Cannot enter. License expired or user is inactive.";
            return;
        }

        Session.CurrentUser = user;
        var userName = string.IsNullOrWhiteSpace(user.FullName) ? user.UserName : user.FullName;
        // The daily login note is not awaited, and any exception from it is caught and ignored, so
        // it never delays or stops sign-in.
        _ = Task.Run(() =>
        {
            try { Session.Setup.NoteDailyLogin(userName); }
            catch { }
        });
        DialogResult = true;
        Close();
    }
}
