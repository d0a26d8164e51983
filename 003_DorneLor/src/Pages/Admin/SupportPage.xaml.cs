/*
 * Shows the app version label and offers a manual update check. When
 * ClickOnceUpdate.CheckNowInteractive returns false, the application shuts down.
 */
using System.Windows;
using System.Windows.Controls;
using DorneLor.Ui;

namespace DorneLor.Pages.Admin;

public partial class SupportPage
{
    public SupportPage()
    {
        InitializeComponent();
        VersionText.Text = AppVersion.DisplayLabel();
    }

    private void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (!ClickOnceUpdate.CheckNowInteractive())
        {
            Application.Current.Shutdown();
        }
    }
}
