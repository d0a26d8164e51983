using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DorneLor.Printing;
using DorneLor.Windows;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace DorneLor.Pages.Sale;

/// <summary>Counter sale: item lines, customer, discount, loyalty points, tender; save, hold or complete a held sale.</summary>
public partial class SalePosPage : UserControl
{
    public sealed class Line
    {
        public int ItemId { get; set; }
        public int? ItemBatchId { get; set; }
        public string ItemName { get; set; } = "";
        public string? LineDescription { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal Amount => Math.Round(Qty * Rate, 2);
    }

    private readonly ObservableCollection<Line> _lines = new();
    private readonly List<Customer> _customers;
    private int? _heldSaleId;

    public SalePosPage()
    {
        InitializeComponent();
        LinesGrid.ItemsSource = _lines;
        _customers = Session.Catalog.Customers();
        CustomerBox.ItemsSource = _customers;
        PayBox.ItemsSource = Enum.GetValues<PaymentMethod>();
        PayBox.SelectedItem = PaymentMethod.Cash;
        DiscountPanel.Visibility = Session.Company.DiscountEnabled ? Visibility.Visible : Visibility.Collapsed;
        PointsPanel.Visibility = Session.Loyalty.GetLatestProgram()?.IsActive == true ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) => SearchField.Focus();
        Refresh();
    }

    public void FocusPaid()
    {
        PaidBox.Focus();
        PaidBox.SelectAll();
    }

    /// <summary>Puts a held sale's lines back on the page; saving then completes that sale.</summary>
    public void LoadHeld(int saleId)
    {
        var sale = Session.Sales.GetSale(saleId);
        if (sale == null || sale.Status != SaleStatus.Hold)
        {
            Show("Held sale not found.", false);
            return;
        }
        Clear();
        _heldSaleId = saleId;
        TitleText.Text = "Sale — held " + sale.InvoiceNo;
        foreach (var d in sale.Details)
            _lines.Add(new Line { ItemId = d.ItemId, ItemBatchId = d.ItemBatchId, ItemName = d.Item?.ItemName ?? "Item", LineDescription = d.LineDescription, Qty = d.Qty, Rate = d.SaleRate });
        CustomerBox.SelectedItem = _customers.FirstOrDefault(x => x.CustomerId == sale.CustomerId);
        PayBox.SelectedItem = sale.PaymentMethod;
        DiscountBox.Text = sale.Discount.ToString("0.##", CultureInfo.InvariantCulture);
        PaidBox.Text = sale.Paid.ToString("0.##", CultureInfo.InvariantCulture);
        Refresh();
    }

    private void Item_Picked(object? sender, EventArgs e) => AddItem(SearchField.ResolveItemId());

    private void Add_Click(object sender, RoutedEventArgs e) => AddItem(SearchField.ResolveItemId());

    private void AddItem(int itemId)
    {
        var item = itemId > 0 ? Session.Catalog.GetItem(itemId) : null;
        if (item == null)
        {
            Show("Item not found.", false);
            return;
        }
        var line = new Line { ItemId = item.ItemId, ItemName = item.ItemName, Qty = 1, Rate = item.SalePrice };
        if (!AskLine(line)) return;
        _lines.Add(line);
        SearchField.Clear();
        SearchField.Focus();
        Refresh();
    }

    private bool AskLine(Line line)
    {
        var company = Session.Company;
        if (!LineEntryWindow.TryAsk(Window.GetWindow(this), line.ItemName, line.Qty, line.Rate,
                company.AllowAdjustRateOnInvoice, company.AddDescriptionOnInvoice, out var qty, out var rate, out var note))
            return false;
        line.Qty = qty;
        line.Rate = rate;
        line.LineDescription = note;
        return true;
    }

    private void Line_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LinesGrid.SelectedItem is Line line && AskLine(line))
            Refresh();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (LinesGrid.SelectedItem is Line line)
            _lines.Remove(line);
        Refresh();
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => Clear();

    private void Paid_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Save(SaleStatus.Complete);
    }

    private void Save_Click(object sender, RoutedEventArgs e) => Save(SaleStatus.Complete);

    private void Hold_Click(object sender, RoutedEventArgs e) => Save(SaleStatus.Hold);

    private void Save(SaleStatus status)
    {
        var request = new SaleRequest
        {
            HeldSaleId = _heldSaleId,
            CustomerId = (CustomerBox.SelectedItem as Customer)?.CustomerId,
            UserId = Session.CurrentUser?.UserId,
            Discount = Number(DiscountBox.Text),
            Paid = Number(PaidBox.Text),
            PaymentMethod = PayBox.SelectedItem is PaymentMethod method ? method : PaymentMethod.Cash,
            Status = status,
            LoyaltyPointsToRedeem = Number(PointsBox.Text),
            Lines = SaleLines(status == SaleStatus.Complete),
        };
        var result = Session.Sales.Checkout(request);
        if (!result.Success)
        {
            Show(result.Message, false);
            return;
        }
        Clear();
        Show(result.Message, true);
        var sale = status == SaleStatus.Complete ? Session.Sales.GetSale(result.Id) : null;
        if (sale != null)
            PrintReceipt(sale);
    }

    /// <summary>Auto-print sends the receipt straight to the configured printer; otherwise it is previewed.</summary>
    private void PrintReceipt(POS.Core.Entities.Sale sale)
    {
        var job = SalesListPage.ToSaleJob(sale);
        if (!ReceiptPrint.AutoPrintEnabled())
        {
            InvoiceWindow.ShowReceipt(Window.GetWindow(this), job);
            return;
        }
        try
        {
            ReceiptPrint.Print(job);
        }
        catch (Exception ex)
        {
            Show(ex.Message, false);
        }
    }

    /// <summary>
    /// The page's lines for Checkout. On a completed sale the active promotions are applied: line
    /// and bill discounts on the lines, free items as lines at rate 0. A held sale keeps the plain
    /// lines, so that it gets the promotions when it is recalled and saved.
    /// </summary>
    private List<SaleLineRequest> SaleLines(bool promotions)
    {
        var lines = _lines.Select(x => new SaleLineRequest
        {
            ItemId = x.ItemId,
            ItemBatchId = x.ItemBatchId,
            Qty = x.Qty,
            SaleRate = x.Rate,
            Amount = x.Amount,
            LineDescription = x.LineDescription,
        }).ToList();
        if (promotions) Session.Promotions.ApplyToSale(lines);
        return lines;
    }

    private void Clear()
    {
        _heldSaleId = null;
        _lines.Clear();
        TitleText.Text = "Sale";
        CustomerBox.SelectedItem = null;
        PayBox.SelectedItem = PaymentMethod.Cash;
        DiscountBox.Text = PointsBox.Text = PaidBox.Text = "0";
        SearchField.Clear();
        Refresh();
    }

    private void Refresh()
    {
        LinesGrid.Items.Refresh();
        var lines = SaleLines(true);
        TotalText.Text = $"Sub total {Session.Company.Currency} {lines.Sum(x => x.Amount):N2}  ·  promotion {lines.Sum(x => x.Discount):N2}  ·  {lines.Count} line(s)";
    }

    private void Show(string message, bool ok)
    {
        MessageText.Text = message;
        MessageText.Foreground = new SolidColorBrush(ok ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
    }

    private static decimal Number(string text) =>
        decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : 0;
}
