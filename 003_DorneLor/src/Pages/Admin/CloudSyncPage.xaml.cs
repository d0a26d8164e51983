/*
 * Shows the shop's cloud backup status and lets a user upload local data, download the cloud copy,
 * or save the auto-upload schedule. RefreshStatus asks Setup to refresh the online-sync state from
 * the server and reloads settings, then fills every label from Session.Config. Upload and restore
 * run Session.CloudSync on a worker thread and share one SyncService flag, so one is refused while
 * the other holds it. The flag is released in finally even if the call throws.
 */
using DorneLor.Ui;
using POS.Core.Models;
using POS.Data.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorneLor.Pages.Admin;

public partial class CloudSyncPage : UserControl
{
    public CloudSyncPage()
    {
        InitializeComponent();
        LoadAutoSettings();
        RefreshStatus();
    }

    private void LoadAutoSettings()
    {
        AutoUploadBox.IsChecked = Session.Config.CloudAutoUploadEnabled;
        // A stored auto-upload user wins. Otherwise the logged-in user's name is shown, or the box
        // is left empty when nobody is logged in.
        var storedUser = Session.Config.CloudAutoUploadUserName?.Trim();
        AutoUserBox.Text = !string.IsNullOrWhiteSpace(storedUser)
            ? storedUser
            : Session.CurrentUser?.UserName ?? "";
        var minutes = Session.Config.CloudAutoUploadIntervalMinutes;
        // Selects the item whose Tag equals the stored minutes. With no match, for example 10,
        // nothing is selected, and SaveAuto_Click then falls back to 15.
        for (var i = 0; i < IntervalBox.Items.Count; i++)
        {
            if (IntervalBox.Items[i] is System.Windows.Controls.ComboBoxItem item
                && int.TryParse(item.Tag as string, out var tag)
                && tag == minutes)
            {
                IntervalBox.SelectedIndex = i;
                return;
            }
        }
    }

    private void RefreshStatus()
    {
        // The server refresh and RefreshSettings both run before any Config read, so the labels
        // below show the refreshed values.
        Session.Setup.RefreshOnlineSyncFromServer(true);
        Session.RefreshSettings();
        if (Session.Config.LicenseOnlineSyncEnabled)
        {
            OnlineSyncText.Text = "Mode: ONLINE — upload/restore enabled for this shop.";
            OnlineSyncText.Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110));
        }
        else
        {
            OnlineSyncText.Text = "Mode: OFFLINE — activate a valid license; cloud backup turns on automatically when you open POS.";
            OnlineSyncText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
        }

        if (string.IsNullOrWhiteSpace(Session.Config.LicenseMobile))
        {
            // Replaces the mode text but keeps the colour already chosen above.
            OnlineSyncText.Text = "Activate license first.";
        }

        LicenseMobileText.Text = "License mobile: " + (Session.Config.LicenseMobile ?? "—");
        LastUploadText.Text = Session.Config.CloudLastUploadAt.HasValue
            ? $"Last upload (UTC): {Session.Config.CloudLastUploadAt.Value:yyyy-MM-dd HH:mm}"
            : "Last upload: never";
        LastRestoreText.Text = Session.Config.CloudLastRestoreAt.HasValue
            ? $"Last restore (UTC): {Session.Config.CloudLastRestoreAt.Value:yyyy-MM-dd HH:mm}"
            : "Last restore: never";
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        if (Session.CurrentUser is null)
        {
            ShowMsg(MessageText, "Login required.", false);
            return;
        }

        // When the flag is already held, the click returns without touching it, so only the holder
        // releases it in finally.
        if (!SyncService.TryBeginBackgroundUpload())
        {
            ShowMsg(MessageText, "Upload already running — please wait.", false);
            return;
        }

        // Control values and Session state are read here on the UI thread, because WPF controls
        // cannot be touched from the Task.Run worker.
        var pwd = UploadPasswordBox.Password;
        var forceFull = ForceReuploadBox.IsChecked == true;
        var user = Session.CurrentUser;
        var config = Session.Config;
        if (sender is Button btn)
        {
            btn.IsEnabled = false;
        }

        ShowMsg(MessageText, "Uploading… POS stays usable.", true);
        ServiceResult result;
        try
        {
            result = await Task.Run(() => Session.CloudSync.Upload(pwd, user, config, forceFull));
        }
        finally
        {
            SyncService.EndBackgroundUpload();
            if (sender is Button done)
            {
                done.IsEnabled = true;
            }
        }

        ShowMsg(MessageText, result.Message, result.Success);
        if (result.Success)
        {
            UploadPasswordBox.Clear();
            Session.RefreshSettings();
            // Status is refreshed only on success, so the last-upload time updates after a good
            // upload.
            RefreshStatus();
        }
    }

    private void SaveAuto_Click(object sender, RoutedEventArgs e)
    {
        bool enabled = AutoUploadBox.IsChecked == true;
        int minutes = 15;
        if (IntervalBox.SelectedItem is ComboBoxItem item && item.Tag is string tag)
        {
            int.TryParse(tag, out minutes);
        }

        var userName = Session.Config.CloudAutoUploadUserName?.Trim();
        if (string.IsNullOrWhiteSpace(userName))
        {
            // The typed user name is used only when no name is stored and nobody is logged in, so
            // a stored name always overrides the box.
            userName = Session.CurrentUser?.UserName?.Trim() ?? AutoUserBox.Text.Trim();
        }

        if (string.IsNullOrWhiteSpace(userName))
        {
            ShowMsg(AutoMessageText, "Login as Admin to set auto upload user.", false);
            return;
        }

        AutoUserBox.Text = userName;
        var result = Session.CloudSync.SaveAutoUpload(
            enabled,
            minutes,
            userName,
            string.IsNullOrWhiteSpace(AutoPasswordBox.Password) ? null : AutoPasswordBox.Password);
        ShowMsg(AutoMessageText, result.Message, result.Success);
        if (result.Success)
        {
            AutoPasswordBox.Clear();
            Session.RefreshSettings();
            MainWindow.RequestCloudSyncTimerRefresh();
        }
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (!Dialogs.Confirm("Download from cloud?\n\nLocal data on this PC will be replaced with the cloud copy."))
        {
            return;
        }

        // Restore takes the same flag as upload, so a download cannot start while an upload is
        // running, and an upload cannot start during a download.
        if (!SyncService.TryBeginBackgroundUpload())
        {
            ShowMsg(MessageText, "Cloud sync already running — please wait.", false);
            return;
        }

        var pwd = RestorePasswordBox.Password;
        var config = Session.Config;
        if (sender is Button btn)
        {
            btn.IsEnabled = false;
        }

        ShowMsg(MessageText, "Downloading… POS stays usable.", true);
        ServiceResult result;
        try
        {
            result = await Task.Run(() => Session.CloudSync.Restore(pwd, config));
        }
        finally
        {
            SyncService.EndBackgroundUpload();
            if (sender is Button done)
            {
                done.IsEnabled = true;
            }
        }

        ShowMsg(MessageText, result.Message, result.Success);
        if (result.Success)
        {
            RestorePasswordBox.Clear();
            Session.RefreshSettings();
            RefreshStatus();
        }
    }

    private static void ShowMsg(TextBlock target, string message, bool success)
    {
        target.Text = message;
        target.Foreground = new SolidColorBrush(success
            ? Color.FromRgb(15, 118, 110)
            : Color.FromRgb(185, 28, 28));
    }
}
