/*
 * Records a manual stock adjustment for the item resolved by ItemSearch. Quantity, the in/out
 * checkbox, remarks and the current user id go to Session.Stock.Adjust, whose message and success
 * flag drive the status text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorneLor.Pages.Inventory;

public partial class StockAdjustPage : UserControl
{
    public StockAdjustPage()
    {
        InitializeComponent();
        Loaded += (_, _) => ItemSearch.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var id = ItemSearch.ResolveItemId();
        if (id <= 0)
        {
            MessageText.Text = "Select an item.";
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            return;
        }
        // The TryParse result is ignored, so text that does not parse leaves qty at 0, and that 0
        // is still passed to Adjust.
        decimal.TryParse(QtyBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var qty);
        var result = Session.Stock.Adjust(id, qty, incoming: IncBox.IsChecked == true, RemarksBox.Text, Session.CurrentUser?.UserId);
        MessageText.Text = result.Message;
        MessageText.Foreground = new SolidColorBrush(result.Success ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
        // Only the remarks are cleared, so the item and quantity stay in place for a repeat entry.
        if (result.Success)
            RemarksBox.Clear();
    }
}
