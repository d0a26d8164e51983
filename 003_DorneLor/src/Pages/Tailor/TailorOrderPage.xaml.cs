/*
 * Builds a new tailor order from the form and passes it to Session.Tailor.SaveOrder, together with
 * the measurement fields and options loaded for the selected category. Choosing a category
 * replaces those two lists and the default price. The constructor fills the pickers and takes
 * Session.PendingTailorCategoryId just once. After a successful save, the new order id enables the
 * two slip buttons, the customer slip is previewed through TailorSlipPrint, and the category part
 * of the form is reloaded for the next order.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorneLor.Printing;
using POS.Core.Entities;

namespace DorneLor.Pages.Tailor;

/// <summary>New tailor order: customer, category measurements and options, quantity, delivery date, advance.</summary>
public partial class TailorOrderPage : UserControl
{
    /// <summary>
    /// Replaced, not cleared, on each category change. The same list object is bound to FieldsList
    /// and handed to SaveOrder, so it carries whatever the rows hold at save time.
    /// </summary>
    private List<TailorFieldRow> _fields = new();
    private List<TailorOptionRow> _options = new();
    /// <summary>
    /// Stays 0 until a save succeeds; both slip buttons print from this id.
    /// </summary>
    private int _savedOrderId;

    public TailorOrderPage()
    {
        InitializeComponent();
        CustomerBox.ItemsSource = Session.Catalog.Customers();
        var categories = Session.Tailor.Categories(true);
        CategoryBox.ItemsSource = categories;
        DeliveryBox.SelectedDate = DateTime.Today.AddDays(7);
        // A category chosen on the category page opens here already selected.
        var pending = Session.PendingTailorCategoryId;
        // Cleared here so the preselection is used once only. With no matching id, or no pending
        // id, the first category is selected; with no categories, nothing is selected.
        Session.PendingTailorCategoryId = null;
        // Changing SelectedItem raises Category_OnChanged, which loads the chosen category's
        // fields, options and price.
        CategoryBox.SelectedItem = categories.FirstOrDefault(x => x.TailorCategoryId == pending) ?? categories.FirstOrDefault();
    }

    private void Category_OnChanged(object sender, SelectionChangedEventArgs e)
    {
        // With nothing selected, dto is null, so both lists become empty and the price shows 0.
        var dto = CategoryBox.SelectedItem is TailorCategory c ? Session.Tailor.GetCategory(c.TailorCategoryId) : null;
        _fields = dto?.Fields ?? new();
        _options = dto?.Options ?? new();
        FieldsList.ItemsSource = _fields;
        OptionsList.ItemsSource = _options;
        // Uses "0.##" with the invariant culture, so 150.5 shows as "150.5" and 150 as "150", in
        // the same culture that Number reads it back with.
        PriceBox.Text = (dto?.Price ?? 0).ToString("0.##", CultureInfo.InvariantCulture);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A quantity that does not parse becomes 0, and so do amounts that do not parse; the
        // result's Success and Message decide what the user sees.
        var order = new TailorOrder
        {
            CustomerId = (CustomerBox.SelectedItem as Customer)?.CustomerId,
            TailorCategoryId = (CategoryBox.SelectedItem as TailorCategory)?.TailorCategoryId ?? 0,
            Qty = int.TryParse(QtyBox.Text, out var qty) ? qty : 0,
            UnitPrice = Number(PriceBox.Text),
            DeliveryDate = DeliveryBox.SelectedDate,
            Advance = Number(AdvanceBox.Text),
            Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
            CreatedBy = Session.CurrentUser?.UserId,
        };
        var result = Session.Tailor.SaveOrder(order, _fields, _options);
        MessageText.Text = result.Success ? $"{result.Message} {result.Reference}" : result.Message;
        MessageText.Foreground = new SolidColorBrush(result.Success ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
        if (!result.Success) return;
        _savedOrderId = result.Id;
        CustomerSlipBtn.IsEnabled = CuttingSlipBtn.IsEnabled = true;
        TailorSlipPrint.Preview(Window.GetWindow(this), _savedOrderId, cutting: false);
        // Calling the handler directly reloads the current category, so its field and option rows
        // and the price start afresh. The customer, quantity and delivery date are kept.
        Category_OnChanged(CategoryBox, null!);
        AdvanceBox.Text = "0";
        NotesBox.Text = "";
    }

    private void CustomerSlip_Click(object sender, RoutedEventArgs e) =>
        TailorSlipPrint.Preview(Window.GetWindow(this), _savedOrderId, cutting: false);

    private void CuttingSlip_Click(object sender, RoutedEventArgs e) =>
        TailorSlipPrint.Preview(Window.GetWindow(this), _savedOrderId, cutting: true);

    /// <summary>
    /// NumberStyles.Any with the invariant culture reads "1,200.50" as 1200.50. Text that does not
    /// parse, including an empty box, gives 0.
    /// </summary>
    private static decimal Number(string text) =>
        decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
