/*
 * Lets the user create and edit tailor categories (name, price, active flag) in a form beside a
 * grid of all categories, and sends saves through Session.Tailor.SaveCategory before refreshing
 * the grid. The _id field ties the form to one category: 0 means a new, unsaved one, and a
 * positive value is set by a successful first save or by double-clicking a grid row.
 * Measurement-field setup is opened by storing a category id in Session.PendingTailorCategoryId
 * and asking the main window to open the setup page.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DorneLor.Pages.Tailor;

public partial class TailorCategoryPage : UserControl
{
    private int _id;

    public TailorCategoryPage()
    {
        InitializeComponent();
        ReloadGrid();
    }

    private void ReloadGrid()
    {
        // Rows are anonymous objects with price preformatted as invariant N2 text and the flag as
        // "Yes"/"No"; the double-click handler reads these properties back by name, so renaming
        // one here breaks it.
        Grid.ItemsSource = Session.Tailor.Categories(false)
            .Select(x => new { x.TailorCategoryId, x.Name, PriceText = x.Price.ToString("N2", CultureInfo.InvariantCulture), ActiveText = x.IsActive ? "Yes" : "No" })
            .ToList();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A blank price is saved as 0; other text that does not parse is refused.
        // NumberStyles.Any lets "1,250.00" read as 1250.
        if (!decimal.TryParse(PriceBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var price)
            && !string.IsNullOrWhiteSpace(PriceBox.Text))
        {
            MessageText.Text = "Enter a valid price.";
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            return;
        }
        var res = Session.Tailor.SaveCategory(_id, NameBox.Text, price, ActiveBox.IsChecked == true);
        MessageText.Text = res.Message;
        // Success shows green, failure shows the same red as the validation message above.
        MessageText.Foreground = new SolidColorBrush(res.Success ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
        // On failure the form keeps its values, _id stays as it was and the grid is not reloaded.
        if (!res.Success) return;
        // After the first successful save of a new category its returned id is adopted, so a
        // second Save passes that id and Setup can open it.
        if (_id <= 0 && res.Id > 0) _id = res.Id;
        ReloadGrid();
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Resetting _id to 0 makes the next Save a new category; Active starts checked.
        _id = 0;
        NameBox.Text = "";
        PriceBox.Text = "";
        ActiveBox.IsChecked = true;
        MessageText.Text = "";
        NameBox.Focus();
    }

    private void Setup_Click(object sender, RoutedEventArgs e)
    {
        // A category still at id 0 has no id to hand to the setup page.
        if (_id <= 0)
        {
            MessageText.Text = "Save the category first, then open measurement fields.";
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            return;
        }
        OpenSetup(_id);
    }

    private void SetupRow_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its category id in Tag; this opens setup without touching _id
        // or the form. A Tag that is not an int does nothing.
        if (sender is FrameworkElement { Tag: int id }) OpenSetup(id);
    }

    private void Grid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem == null) return;
        // SelectedItem is from the dynamic list; we rebuild the entity fields from the
        // row values we already know for this anonymous shape.
        var l = Grid.SelectedItem;
        // GetProperty returns null for a name missing from the anonymous row, and the
        // null-forgiving access then throws, so these names must match ReloadGrid.
        var idProp = l.GetType().GetProperty("TailorCategoryId")!.GetValue(l)!;
        var name = l.GetType().GetProperty("Name")!.GetValue(l)!.ToString()!;
        var price = l.GetType().GetProperty("PriceText")!.GetValue(l)!.ToString()!;
        var active = l.GetType().GetProperty("ActiveText")!.GetValue(l)!.ToString()!;
        _id = (int)idProp;
        NameBox.Text = name;
        // Price comes back as the invariant N2 grid text, e.g. "1,250.00", and Save parses it
        // back with the same culture.
        PriceBox.Text = price;
        // Any text other than "Yes" leaves the box unchecked.
        ActiveBox.IsChecked = active == "Yes";
    }

    private static void OpenSetup(int categoryId)
    {
        // The id is left in shared Session state for the next page to pick up; if the main window
        // is not a MainWindow, it is stored but nothing opens.
        Session.PendingTailorCategoryId = categoryId;
        if (Application.Current.MainWindow is MainWindow main)
        {
            main.Open("TAILOR", "tailor-setup");
        }
    }
}
