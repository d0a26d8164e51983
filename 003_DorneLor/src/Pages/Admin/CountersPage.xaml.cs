/*
 * Lists counters in a grid, loads a double-clicked row into the edit boxes, and sends the boxes
 * back through Session.Admin.SaveCounter. A successful save clears the form and refreshes the
 * grid, and the field _id carries which counter the form is editing between these handlers.
 */
using System.Windows;
using System.Windows.Controls;
using POS.Core.Entities;

namespace DorneLor.Pages.Admin;

// Counter master: id, name, active.
public partial class CountersPage : UserControl
{
    /// <summary>
    /// Id of the counter being edited: zero at start and after New, the row's id after a
    /// double-click, and sent unchanged as CounterId on save.
    /// </summary>
    private int _id;

    public CountersPage()
    {
        InitializeComponent();
        Reload();
    }

    private void Reload()
    {
        // Copies each counter into a Row so the grid can bind to ActiveText as well as the raw
        // fields.
        Grid.ItemsSource = Session.Admin.Counters().ConvertAll(
            x => new Row { CounterId = x.CounterId, CounterName = x.CounterName, IsActive = x.IsActive });
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        _id = 0;
        NameBox.Text = "";
        ActiveBox.IsChecked = true;
        MessageText.Text = "";
    }

    private void Grid_OnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is not Row row)
        {
            return;
        }
        _id = row.CounterId;
        NameBox.Text = row.CounterName;
        ActiveBox.IsChecked = row.IsActive;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var result = Session.Admin.SaveCounter(new Counter
        {
            CounterId = _id,
            CounterName = NameBox.Text,
            IsActive = ActiveBox.IsChecked == true,
        });
        MessageText.Text = result.Message;
        MessageText.Foreground = new System.Windows.Media.SolidColorBrush(result.Success
            ? System.Windows.Media.Color.FromRgb(15, 118, 110)
            : System.Windows.Media.Color.FromRgb(185, 28, 28));
        if (result.Success)
        {
            // The form is reset before Reload, so after a save it is back to a blank name, active
            // and id zero while the grid shows the change.
            New_Click(sender, e);
            Reload();
        }
    }

    public sealed class Row
    {
        public int CounterId { get; set; }
        public string CounterName { get; set; } = "";
        public bool IsActive { get; set; }
        public string ActiveText => IsActive ? "Yes" : "No";
    }
}
