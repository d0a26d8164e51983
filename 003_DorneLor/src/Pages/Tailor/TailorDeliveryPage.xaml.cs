/*
 * Lists tailor orders in a grid, narrowed by an optional status filter and a search term, and lets
 * the user print slips and move an order to its next status. Every filter click, text change,
 * Enter key or Find click re-queries Session.Tailor.Orders with the status filter, maps the
 * results to display rows and then applies the text search in memory. Row buttons carry the order
 * id in their Tag. Moving an order to Delivered is refused while it still has a due amount, and
 * the collection screen is opened instead.
 */
using POS.Core.Enums;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DorneLor.Pages.Tailor;

public partial class TailorDeliveryPage : UserControl
{
    /// <summary>
    /// Flattened, preformatted display shape for one grid row; the ids stay numeric for the
    /// handlers.
    /// </summary>
    public sealed class Row
    {
        public int TailorOrderId { get; set; }
        public int CustomerId { get; set; }
        public string OrderNo { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string? Mobile { get; set; }
        public string CategoryName { get; set; } = "";
        public int Qty { get; set; }
        public string DeliveryText { get; set; } = "";
        public string TotalText { get; set; } = "";
        public string DueText { get; set; } = "";
        public string StatusText { get; set; } = "";
        public System.Windows.Visibility NextVisibility { get; set; }
    }

    /// <summary>
    /// Null means no status filter, so all orders are listed.
    /// </summary>
    private TailorOrderStatus? _filter;

    public TailorDeliveryPage()
    {
        InitializeComponent();
        Reload();
    }

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        var tag = (sender as FrameworkElement)?.Tag as string;
        ApplyStatusFilter(tag ?? "");
    }

    /// <summary>Tag empty = All orders.</summary>
    public void ApplyStatusFilter(string tag)
    {
        // Enum.Parse is case-sensitive and throws for a tag that names no TailorOrderStatus
        // member.
        _filter = string.IsNullOrWhiteSpace(tag) ? null : Enum.Parse<TailorOrderStatus>(tag);
        Reload();
    }

    private void Find_Click(object sender, RoutedEventArgs e)
    {
        Reload();
    }

    private void Search_Key(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) Reload();
    }

    private void Search_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Each keystroke triggers a fresh query; Enter and Find repeat the same reload.
        Reload();
    }

    private void Reload()
    {
        // A whitespace-only search leaves the status-filtered list unfiltered by text.
        var term = (SearchBox.Text ?? "").Trim();
        var rows = Session.Tailor.Orders(_filter).Select(Map).ToList();
        if (term.Length > 0)
        {
            // Matching is a case-insensitive substring test on order number, customer name or
            // mobile, e.g. "ali" matches the customer "Khalid"; a missing mobile never matches.
            rows = rows.Where(r =>
                r.OrderNo.Contains(term, StringComparison.OrdinalIgnoreCase)
                || r.CustomerName.Contains(term, StringComparison.OrdinalIgnoreCase)
                || (r.Mobile ?? "").Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        Grid.ItemsSource = rows;
    }

    /// <summary>
    /// Dates show as dd-MM-yyyy with a dash when absent; Total and Due use N2 in the current
    /// culture. NextVisibility is Collapsed when EnumText.NextTailorStatus returns null for the
    /// status.
    /// </summary>
    private static Row Map(POS.Core.Entities.TailorOrderLine x) => new()
    {
        TailorOrderId = x.TailorOrderId,
        CustomerId = x.CustomerId,
        OrderNo = x.OrderNo,
        CustomerName = x.CustomerName,
        Mobile = x.Mobile,
        CategoryName = x.CategoryName,
        Qty = x.Qty,
        DeliveryText = x.DeliveryDate?.ToString("dd-MM-yyyy") ?? "—",
        TotalText = x.Total.ToString("N2"),
        DueText = x.Due.ToString("N2"),
        StatusText = EnumText.TailorStatus(x.Status),
        NextVisibility = EnumText.NextTailorStatus(x.Status) == null ? Visibility.Collapsed : Visibility.Visible
    };

    private void CustomerPrint_Click(object sender, RoutedEventArgs e)
    {
        // The two print handlers differ only in the boolean passed to Preview.
        if (Id(sender) is { } id) Printing.TailorSlipPrint.Preview(Window.GetWindow(this), id, false);
    }

    private void CuttingPrint_Click(object sender, RoutedEventArgs e)
    {
        if (Id(sender) is { } id) Printing.TailorSlipPrint.Preview(Window.GetWindow(this), id, true);
    }

    private void Advance_Click(object sender, RoutedEventArgs e)
    {
        if (Id(sender) is not { } id) return;

        // The order is re-read by id so the status and due are current rather than taken from grid
        // text; an unknown id returns silently.
        var order = Session.Tailor.GetOrder(id);
        if (order == null) return;

        var next = EnumText.NextTailorStatus(order.Status);
        // Example: an order whose next status is Delivered with 500 still due gets the message
        // and, when it has a customer, the collection screen opens with customer, order id and
        // 500; the status is left unchanged. A CustomerId of 0 gets only the message.
        if (next == TailorOrderStatus.Delivered && order.Due > 0)
        {
            MessageText.Text = $"Due ৳ {order.Due:N2}. Collect payment, then deliver.";
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            if (Window.GetWindow(this) is MainWindow mw && order.CustomerId > 0)
            {
                mw.OpenCollection(order.CustomerId, order.TailorOrderId, order.Due);
            }
            return;
        }

        // Otherwise the order is advanced one step and the grid reloads whether or not that
        // succeeded.
        var res = Session.Tailor.Advance(id);
        MessageText.Text = res.Message;
        MessageText.Foreground = new SolidColorBrush(res.Success ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
        Reload();
    }

    /// <summary>
    /// Returns null when the sender is not a FrameworkElement or its Tag is not a boxed int, so the
    /// handlers above do nothing.
    /// </summary>
    private static int? Id(object sender)
        => sender is FrameworkElement { Tag: int id } ? id : null;
}
