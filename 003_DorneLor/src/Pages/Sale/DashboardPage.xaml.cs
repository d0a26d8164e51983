/*
 * Fills a dashboard of sales, expense, stock, licence and cash figures from one
 * Session.Reports.Dashboard() snapshot taken in the constructor, so the numbers stay as they were
 * when the page was built. Clicking a tile either opens a modal detail window owned by the host
 * window or asks the MainWindow to switch to an accounts view.
 */
using System.Windows;
using System.Windows.Controls;
using DorneLor.Windows;

namespace DorneLor.Pages.Sale
{
    public partial class DashboardPage : UserControl
    {
        public DashboardPage()
        {
            InitializeComponent();
            var d = Session.Reports.Dashboard();
            // Money tiles use N2, which groups thousands and keeps two decimals in the current
            // culture, e.g. 1234.5 shows as 1,234.50 under an English culture.
            TodaySales.Text = "৳ " + d.TodaySales.ToString("N2");
            TodayExpenses.Text = "৳ " + d.TodayExpenses.ToString("N2");
            TodayInv.Text = d.TodayInvoices.ToString();
            MonthSales.Text = "৳ " + d.MonthSales.ToString("N2");
            // When Session.HideCost is set the profit tile shows a dash, so the profit figure is
            // not revealed.
            MonthProfit.Text = Session.HideCost
                ? "—"
                : "৳ " + d.MonthProfitAfterExpense.ToString("N2");
            Items.Text = d.ActiveItems.ToString();
            Low.Text = d.LowStockCount.ToString();
            Exp.Text = d.ExpiringCount.ToString();
            Lic.Text = d.LicenseDaysLeft.ToString();
            Receivable.Text = "৳ " + d.Receivable.ToString("N2");
            Payable.Text = "৳ " + d.Payable.ToString("N2");
            CashInHand.Text = "৳ " + d.CashInHand.ToString("N2");
            CashSub.Text = $"Opening ৳ {d.CashOpening:N2} + Today ৳ {d.CashTodayNet:N2}";
        }

        private void TodaySales_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var w = new DailyCashBookWindow { Owner = Window.GetWindow(this) };
            w.ShowDialog();
        }

        private void TodayExpenses_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var w = new TodayExpensesWindow
            {
                Owner = Window.GetWindow(this)
            };
            w.ShowDialog();
        }

        private void CashInHand_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var w = new DailyCashBookWindow { Owner = Window.GetWindow(this) };
            w.ShowDialog();
        }

        private void Receivable_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Navigation only happens when the page is hosted in MainWindow; in any other window
            // the click does nothing.
            if (Window.GetWindow(this) is MainWindow w) w.Open("ACCOUNTS", "receivable");
        }

        private void Payable_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow w) w.Open("ACCOUNTS", "payable");
        }
    }
}
