/*
 * Shows the parties with an outstanding balance and the sum of their dues in the page's accent
 * colour. The constructor flag picks the supplier side or the customer side. Clicking a party
 * fetches its three most recent transactions and opens them in a history window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorneLor.Windows;
using POS.Core.Models;

namespace DorneLor.Pages.Admin;

public partial class DuePage : UserControl
{
    /// <summary>
    /// Fixed at construction, so Party_Click queries the same side that filled the list.
    /// </summary>
    private readonly bool _payable;

    // payable == true -> supplier payments; false -> customer receivables.
    public DuePage(bool payable = false)
    {
        InitializeComponent();
        _payable = payable;
        var parties = payable ? Session.Admin.SuppliersWithDue() : Session.Admin.CustomersWithDue();
        var total = parties.Sum(x => x.Due);
        var accent = new SolidColorBrush(payable
            ? System.Windows.Media.Color.FromRgb(185, 28, 28)
            : System.Windows.Media.Color.FromRgb(15, 118, 110));
        TitleText.Text = payable ? "Payable" : "Receivable";
        TitleText.Foreground = accent;
        HintText.Text = payable
            ? "Suppliers you owe. Click a name for the last 3 purchases."
            : "Customers who owe you. Click a name for the last 3 bills.";
        TotalLabel.Text = payable ? "Total payable" : "Total receivable";
        // N2 formats in the current culture with group separators and two decimals, e.g. 12345.5
        // shows as ৳ 12,345.50 under en-US.
        TotalText.Text = "৳ " + total.ToString("N2");
        TotalText.Foreground = accent;
        PartyList.ItemsSource = parties;
    }

    private void Party_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (PartyList.SelectedItem is not DueParty party)
        {
            return;
        }
        // The 3 here matches the "last 3" promised in the hint text.
        var recent = _payable
            ? Session.Admin.RecentSupplierTransactions(party.Id, 3)
            : Session.Admin.RecentCustomerTransactions(party.Id, 3);
        DueHistoryWindow.Show(
            Window.GetWindow(this),
            _payable ? "Payable" : "Receivable",
            party,
            recent);
    }
}
