/*
 * Shows the audit log entries in a grid, loaded once at construction.
 */
using System.Windows.Controls;
using POS.Core;

namespace DorneLor.Pages.Admin;

public partial class AuditPage : UserControl
{
    public AuditPage()
    {
        InitializeComponent();
        Grid.ItemsSource = Session.Admin.AuditLogs();
    }
}
