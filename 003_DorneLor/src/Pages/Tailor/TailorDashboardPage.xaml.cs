/*
 * Shows counts and money totals for tailor orders, recomputed from Session.Tailor.Orders() each
 * time the control loads. Orders count as open while their status is not Delivered; the status
 * counts, due-today and overdue figures use only open orders, while the money totals cover every
 * order. Clicking a tile opens the delivery page, optionally with the tile's tag, or the payments
 * page.
 */
using POS.Core.Enums;
using POS.Core.Entities;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DorneLor.Pages.Tailor;

public partial class TailorDashboardPage : System.Windows.Controls.UserControl
{
    public TailorDashboardPage()
    {
        InitializeComponent();
        // Running on Loaded rather than once in the constructor recomputes the figures whenever
        // the page is shown again.
        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        var all = Session.Tailor.Orders();
        var today = DateTime.Today;
        var open = all.Where(x => x.Status != TailorOrderStatus.Delivered).ToList();
        OpenText.Text = open.Count.ToString(CultureInfo.InvariantCulture);
        PendingText.Text = open.Count(x => x.Status == TailorOrderStatus.Pending).ToString(CultureInfo.InvariantCulture);
        CuttingText.Text = open.Count(x => x.Status == TailorOrderStatus.Cutting).ToString(CultureInfo.InvariantCulture);
        SewingText.Text = open.Count(x => x.Status == TailorOrderStatus.Sewing).ToString(CultureInfo.InvariantCulture);
        ReadyText.Text = open.Count(x => x.Status == TailorOrderStatus.Ready).ToString(CultureInfo.InvariantCulture);
        // Only the date part is compared, so a delivery at 09:00 today counts as due today and one
        // at 17:00 yesterday as overdue; orders with no delivery date count in neither.
        DueTodayText.Text = open.Count(x => x.DeliveryDate?.Date == today).ToString(CultureInfo.InvariantCulture);
        OverdueText.Text = open.Count(x => x.DeliveryDate is { } d && d.Date < today).ToString(CultureInfo.InvariantCulture);
        // Due includes delivered orders; the tile rounds to whole units (1250.75 shows "1,251")
        // while the money line keeps two decimals and, being an interpolated string, formats in
        // the current culture.
        var due = all.Sum(x => x.Due);
        TotalDueText.Text = due.ToString("N0", CultureInfo.InvariantCulture);
        MoneyLine.Text = $"All orders: sales ৳ {all.Sum(x => x.Total):N2} · advance ৳ {all.Sum(x => x.Advance):N2} · due ৳ {due:N2}";
    }

    private void OpenDelivery_Click(object sender, MouseButtonEventArgs e)
    {
        if (Window.GetWindow(this) as MainWindow is not { } mw)
        {
            return;
        }
        // A missing or blank tag is passed as null rather than as an empty string.
        var tag = (sender as FrameworkElement)?.Tag as string;
        mw.OpenTailorDelivery(string.IsNullOrWhiteSpace(tag) ? null : tag);
    }

    private void OpenPayments_Click(object sender, MouseButtonEventArgs e)
    {
        if (Window.GetWindow(this) as MainWindow is { } mw)
        {
            mw.Open("TAILOR", "tailor-payments");
        }
    }
}
