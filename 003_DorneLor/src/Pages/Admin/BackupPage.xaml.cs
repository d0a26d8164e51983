/*
 * Lets an admin copy the local database to a folder, replace it with a chosen file, or wipe it.
 * Each action is handed to Session.Admin, and the returned message is shown through Show, which
 * colours it by the result's success flag. Restore and wipe go ahead only after the user passes
 * every confirmation step in turn, and wipe also needs a logged-in user.
 */
using Microsoft.Win32;
using DorneLor.Ui;
using POS.Core.Models;
using POS.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorneLor.Pages.Admin;

public partial class BackupPage : UserControl
{
    public BackupPage()
    {
        InitializeComponent();
        DbText.Text = "Database: " + PosPaths.DatabaseFile;
        // Uses a fixed folder when the configured path is blank or whitespace. The box is read
        // again when Backup is clicked, so an edited folder applies to that backup.
        FolderBox.Text = string.IsNullOrWhiteSpace(Session.Config.BackupPath) ? @"D:\POS Backup" : Session.Config.BackupPath;
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        var result = Session.Admin.Backup(FolderBox.Text);
        Show(result.Message, result.Success);
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "SQLite database (*.db)|*.db|All files (*.*)|*.*" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (!Dialogs.Confirm("This replaces the current database. Continue?"))
        {
            return;
        }

        var result = Session.Admin.Restore(dialog.FileName);
        Show(result.Message, result.Success);
    }

    private void WipeLocal_Click(object sender, RoutedEventArgs e)
    {
        if (Session.CurrentUser is null)
        {
            Dialogs.Warn("Login required.");
            return;
        }

        if (!Dialogs.Confirm("Delete ALL local business data on this PC?\n\nSales, stock, items, customers, and accounts will be removed. This cannot be undone."))
        {
            return;
        }

        var confirm = AdminConfirmDialog.Prompt(
            Window.GetWindow(this),
            "Confirm delete local data",
            "Enter the shop license mobile (admin) and your login password to continue.");
        // A null result means the credential dialog was cancelled, so nothing is wiped.
        if (confirm is null)
        {
            return;
        }

        ServiceResult result = Session.Admin.WipeLocalDatabase(
            Session.CurrentUser,
            confirm.LicenseMobile,
            confirm.Password);
        Show(result.Message, result.Success);
        if (result.Success)
        {
            // Refreshes Session's settings only after a successful wipe, because the data they
            // were read from has been removed.
            Session.RefreshSettings();
        }
    }

    private void Show(string message, bool ok)
    {
        MessageText.Text = message;
        MessageText.Foreground = new SolidColorBrush(ok
            ? Color.FromRgb(15, 118, 110)
            : Color.FromRgb(185, 28, 28));
    }
}
