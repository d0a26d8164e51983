/*
 * Shows tailor payment totals and one row per order from a single Session.Tailor.Payments()
 * summary. The same rows are projected twice: once as string arrays kept for Excel export, and
 * once as grid items that carry ids for the collect button. Collecting re-reads the order and
 * hands its current due amount to MainWindow.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using POS.Core.Entities;
using POS.Core.Enums;
namespace DorneLor.Pages.Tailor
{
    public partial class TailorPaymentsPage : UserControl
    {
        /// <summary>
        /// Column titles for export; each array in _rows must list its nine values in this same
        /// order.
        /// </summary>
        private readonly string[] _headers =
            { "Order", "Date", "Customer", "Mobile", "Category", "Status", "Total", "Advance", "Due" };
        private System.Collections.Generic.List<string[]> _rows = new System.Collections.Generic.List<string[]>();
        public TailorPaymentsPage()
        {
            InitializeComponent();
            TailorPaymentSummary d = Session.Tailor.Payments();
            OrdersText.Text = d.OrderCount.ToString();
            TotalText.Text = "\u09F3 " + d.Total.ToString("N2");
            AdvanceText.Text = "\u09F3 " + d.Advance.ToString("N2");
            DueText.Text = "\u09F3 " + d.Due.ToString("N2");
            // A missing mobile becomes an empty cell here, while the grid item below keeps the
            // null.
            _rows = d.Rows.Select(x => new[]
            {
                x.OrderNo,
                x.CreatedAt.ToString("dd-MM-yyyy"),
                x.CustomerName,
                x.Mobile ?? "",
                x.CategoryName,
                EnumText.TailorStatus(x.Status),
                x.Total.ToString("N2"),
                x.Advance.ToString("N2"),
                x.Due.ToString("N2")
            }).ToList();
            // ShowCollect hides the collect button for orders with nothing due, e.g. a Due of 0 or
            // a negative amount.
            Grid.ItemsSource = d.Rows.Select(x => new
            {
                TailorOrderId = x.TailorOrderId,
                CustomerId = x.CustomerId,
                OrderNo = x.OrderNo,
                CreatedAt = x.CreatedAt.ToString("dd-MM-yyyy"),
                CustomerName = x.CustomerName,
                Mobile = x.Mobile,
                CategoryName = x.CategoryName,
                Status = EnumText.TailorStatus(x.Status),
                Total = x.Total.ToString("N2"),
                Advance = x.Advance.ToString("N2"),
                Due = x.Due.ToString("N2"),
                DueValue = x.Due,
                ShowCollect = x.Due > 0 ? Visibility.Visible : Visibility.Collapsed
            }).ToList();
        }
        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // The footer is built from the summary texts on screen, so it carries the formatted
            // totals but not the advance.
            string footer = "Orders " + OrdersText.Text + "  ·  Total " + TotalText.Text + "  ·  Due " + DueText.Text;
            DorneLor.Ui.ReportExcelExport.Save("Tailor Payment Reports", _headers, _rows, footer);
        }
        private void Collect_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.Tag is int id)) return;
            TailorOrderDetail d = Session.Tailor.GetOrder(id);
            // Uses the due from a fresh read rather than the grid's value, and stops if the order
            // is not found or nothing is owed.
            if (d == null || d.Due <= 0) return;
            if (Window.GetWindow(this) is MainWindow w)
                w.OpenCollection(d.CustomerId, d.TailorOrderId, d.Due);
        }
    }
}
