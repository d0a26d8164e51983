/*
 * Modal dialog for one stock-in line. TryAsk opens it with a starting quantity and buy price. On
 * OK it returns the entered quantity, buy price, batch and expiry; on cancel it returns the
 * starting values with no batch or expiry. Enter moves focus from quantity to buy price, then
 * batch, then expiry, and from expiry it confirms.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace DorneLor.Windows;

/// <summary>
/// GRN / Stock In — Qty, Buy price, Batch, Expiry. Enter flows field to field.
/// </summary>
public partial class PurchaseLineWindow : Window
{
    public decimal Qty { get; private set; }
    public decimal BuyPrice { get; private set; }
    public string? BatchNo { get; private set; }
    public DateTime? ExpiryDate { get; private set; }

    public PurchaseLineWindow(string title, string itemName, decimal qty, decimal buy)
    {
        InitializeComponent();
        TinyText.Text = title;
        ItemNameText.Text = itemName;
        // Values are shown with at most two decimals in invariant form, the same form that
        // Ok_Click parses. For example, 2.346 shows as "2.35" and 3 shows as "3".
        QtyBox.Text = qty.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        BuyBox.Text = buy.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        ExpiryBox.SelectedDate = null;
        Loaded += (_, _) =>
        {
            QtyBox.Focus();
            QtyBox.SelectAll();
        };
    }

    /// <summary>Returns false when user cancels.</summary>
    public static bool TryAsk(Window owner, string title, string itemName,
        decimal qty, decimal buy, out decimal outQty, out decimal outBuy,
        out string? batch, out DateTime? expiry)
    {
        var win = new PurchaseLineWindow(title, itemName, qty, buy) { Owner = owner };
        if (win.ShowDialog() == true)
        {
            outQty = win.Qty;
            outBuy = win.BuyPrice;
            batch = win.BatchNo;
            expiry = win.ExpiryDate;
            return true;
        }
        outQty = qty;
        outBuy = buy;
        batch = null;
        expiry = null;
        return false;
    }

    private void Qty_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter handled keeps the box from acting on the key as well.
        e.Handled = true;
        BuyBox.Focus();
        BuyBox.SelectAll();
    }

    private void Buy_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        BatchBox.Focus();
        BatchBox.SelectAll();
    }

    private void Batch_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        ExpiryBox.Focus();
    }

    private void Expiry_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // The picker takes typed text into SelectedDate on its own Enter, which this handler
        // stops, so the text is taken here: blank clears it and a date replaces it.
        if (string.IsNullOrWhiteSpace(ExpiryBox.Text)) ExpiryBox.SelectedDate = null;
        else if (DateTime.TryParse(ExpiryBox.Text, out var typed)) ExpiryBox.SelectedDate = typed;
        Ok_Click(sender, e);
    }

    /// <summary>
    /// Bad input never blocks the dialog. A quantity that does not parse, or is zero or less,
    /// becomes 1, and a buy price that does not parse, or is negative, becomes 0. NumberStyles.Any
    /// with the invariant culture reads "1,000" as 1000 and "1,5" as 15.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!decimal.TryParse(QtyBox.Text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var qty) || qty <= 0)
            qty = 1m;
        if (!decimal.TryParse(BuyBox.Text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var buy) || buy < 0)
            buy = 0m;
        Qty = qty;
        BuyPrice = buy;
        // A blank batch is stored as null; otherwise the trimmed text is stored.
        BatchNo = string.IsNullOrWhiteSpace(BatchBox.Text) ? null : BatchBox.Text.Trim();
        ExpiryDate = ExpiryBox.SelectedDate;
        // Setting DialogResult closes the modal window, and ShowDialog then returns true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
