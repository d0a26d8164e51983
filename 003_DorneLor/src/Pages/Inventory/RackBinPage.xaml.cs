/*
 * Edits either bins or racks, chosen once by the constructor flag. The grid lists the codes and
 * names of that kind, and Save creates a new active entry from the text boxes and shows the
 * message that comes back.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using POS.Core.Entities;

namespace DorneLor.Pages.Inventory;

public partial class RackBinPage : UserControl
{
    private readonly bool _bin;

    public RackBinPage(bool bin)
    {
        InitializeComponent();
        _bin = bin;
        TitleText.Text = bin ? "Bin" : "Rack";
        RackPick.Visibility = bin ? Visibility.Visible : Visibility.Collapsed;
        RackPick.ItemsSource = Session.Catalog.Racks();
        Reload();
    }

    private void Reload()
    {
        Grid.ItemsSource = _bin
            ? Session.Catalog.Bins().Select(x => new { x.Code, x.Name }).ToList()
            : Session.Catalog.Racks().Select(x => new { x.Code, x.Name }).ToList();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // `as int?` turns a missing or non-int selection into RackId 0. In rack mode the picker is
        // hidden and ignored.
        var result = _bin
            ? Session.Catalog.SaveBin(new Bin { RackId = (RackPick.SelectedValue as int?) ?? 0, Code = CodeBox.Text, Name = NameBox.Text, IsActive = true })
            : Session.Catalog.SaveRack(new Rack { Code = CodeBox.Text, Name = NameBox.Text, IsActive = true });
        MessageText.Text = result.Message;
        MessageText.Foreground = new SolidColorBrush(result.Success ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
        // The boxes are cleared and the list reloaded only on success, so a rejected entry stays
        // on screen for correction.
        if (result.Success)
        {
            CodeBox.Clear();
            NameBox.Clear();
            Reload();
        }
    }
}
