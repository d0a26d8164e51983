/*
 * Edits a tailor category's price, fields and options. Selecting an entry in the category list
 * loads its details into two observable collections bound to the grids, and _categoryId remembers
 * which category those collections belong to. Row buttons add, reorder or delete entries in place.
 * Save sends a snapshot of the price, title and both lists to Session.Tailor.SaveSetup, then
 * reloads the list while keeping the same category selected. A category id left in
 * Session.PendingTailorCategoryId is selected once the page has loaded.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace DorneLor.Pages.Tailor
{
    public partial class TailorSetupPage : UserControl
    {
        /// <summary>
        /// Id of the category whose details are shown; it is 0 until a category loads, and it is
        /// the id that Save sends.
        /// </summary>
        private int _categoryId;
        private readonly ObservableCollection<TailorFieldRow> _fields = new();
        private readonly ObservableCollection<TailorOptionRow> _options = new();

        public TailorSetupPage()
        {
            InitializeComponent();
            FieldGrid.ItemsSource = _fields;
            OptionGrid.ItemsSource = _options;
            RefreshCategoryList();
            Loaded += (_, _) => SelectPendingCategory();
        }

        private void RefreshCategoryList()
        {
            // Remembered before ItemsSource is replaced, so the same category can be selected
            // again by id after a reload, e.g. after Save.
            int keep = _categoryId;
            CategoryList.ItemsSource = Session.Tailor.Categories(false);
            if (keep > 0)
            {
                for (int i = 0; i < CategoryList.Items.Count; i++)
                    if (CategoryList.Items[i] is TailorCategory c && c.TailorCategoryId == keep)
                    {
                        CategoryList.SelectedIndex = i;
                        return;
                    }
            }
            // Falls back to the first entry when the kept id is absent or none was kept; on first
            // load this selection runs the selection handler that fills the editor.
            if (CategoryList.Items.Count > 0 && CategoryList.SelectedIndex < 0) CategoryList.SelectedIndex = 0;
        }

        private void SelectPendingCategory()
        {
            int id = Session.PendingTailorCategoryId ?? 0;
            if (id <= 0) return;
            // The pending id is cleared before selecting, so it is applied only once even if
            // Loaded fires again; if the id is not in the list, the earlier selection stays.
            Session.PendingTailorCategoryId = null;
            RefreshCategoryList();
            for (int i = 0; i < CategoryList.Items.Count; i++)
                if (CategoryList.Items[i] is TailorCategory c && c.TailorCategoryId == id)
                {
                    CategoryList.SelectedIndex = i;
                    return;
                }
        }

        private void CategoryList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(CategoryList.SelectedItem is TailorCategory cat)) return;
            TailorCategoryDto d = Session.Tailor.GetCategory(cat.TailorCategoryId);
            // If the details cannot be read, the editor and _categoryId keep showing the previous
            // category.
            if (d == null) return;
            _categoryId = d.TailorCategoryId;
            CatTitle.Text = d.Name;
            // Formatted in the same invariant culture that Save parses with, and without group
            // separators, e.g. 1250.50 shows as 1250.5 and 1250 as 1250.
            PriceBox.Text = d.Price.ToString("0.##", CultureInfo.InvariantCulture);
            _fields.Clear();
            foreach (TailorFieldRow f in d.Fields) _fields.Add(f);
            _options.Clear();
            foreach (TailorOptionRow o in d.Options) _options.Add(o);
            MessageText.Text = "";
        }

        private void AddField_Click(object sender, RoutedEventArgs e)
        {
            _fields.Add(new TailorFieldRow { FieldType = TailorFieldType.Measurement });
        }

        private void AddOption_Click(object sender, RoutedEventArgs e)
        {
            _options.Add(new TailorOptionRow());
        }

        private void FieldUp_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is TailorFieldRow row) Move(_fields, row, -1);
        }

        private void FieldDown_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is TailorFieldRow row) Move(_fields, row, 1);
        }

        private void FieldDelete_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is TailorFieldRow row) _fields.Remove(row);
        }

        private void OptionUp_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is TailorOptionRow row) Move(_options, row, -1);
        }

        private void OptionDown_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is TailorOptionRow row) Move(_options, row, 1);
        }

        private void OptionDelete_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is TailorOptionRow row) _options.Remove(row);
        }

        /// <summary>
        /// Shifts a row by delta places and ignores moves past the edges, e.g. with three rows, Up
        /// on the first gives j = -1 and Down on the last gives j = 3, so nothing changes; rows not
        /// in the list are also ignored.
        /// </summary>
        private static void Move<T>(ObservableCollection<T> list, T row, int delta)
        {
            int i = list.IndexOf(row);
            if (i < 0) return;
            int j = i + delta;
            if (j < 0 || j >= list.Count) return;
            list.Move(i, j);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            decimal price;
            // Invariant culture with NumberStyles.Any, so "1,250.50" gives 1250.50; a blank box is
            // price 0, and other text that does not parse is refused.
            if (!decimal.TryParse(PriceBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out price)
                && !string.IsNullOrWhiteSpace(PriceBox.Text))
            {
                MessageText.Text = "Enter a valid price.";
                MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                return;
            }
            var dto = new TailorCategoryDto
            {
                TailorCategoryId = _categoryId,
                Name = CatTitle.Text,
                Price = price,
                Fields = _fields.ToList(),
                Options = _options.ToList()
            };
            ServiceResult r = Session.Tailor.SaveSetup(dto);
            MessageText.Text = r.Message;
            MessageText.Foreground = new SolidColorBrush(r.Success
                ? Color.FromRgb(15, 118, 110)
                : Color.FromRgb(185, 28, 28));
            // On success the list reloads with the same category kept selected.
            if (r.Success) RefreshCategoryList();
        }
    }
}
