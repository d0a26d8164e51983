/*
 * A WPF page for keeping item master data, with a searchable, paged grid of items and a form for
 * editing one item. When the page loads, it fills the lookup combo boxes, resets the form to a new
 * item and loads the first page of the grid. Picking a grid row loads that item into the form.
 * Save or Update builds an Item from the form and passes it to Session.Catalog.SaveItem; on
 * success the page refreshes the lookups, clears the form and reloads the grid. The handlers share
 * several fields: _id marks whether the form holds a new item, _page, _pageSize and _total drive
 * paging, and _imageBytes with _imageTouched decide what image is sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;

namespace DorneLor.Pages.Master
{
    public partial class ItemPage : UserControl
    {
        /// <summary>
        /// Id of the item in the form, where 0 means a new item. New_Click sets it to 0, Edit sets
        /// it to the loaded id, and Update sends it back to the catalog.
        /// </summary>
        private int _id;
        /// <summary>
        /// Total number of matching rows from the last GetItemsPage call, used by PageCount and the
        /// range text.
        /// </summary>
        private int _total;
        /// <summary>
        /// Stays false until the Loaded handler has finished, so search text changes and barcode
        /// type changes made during setup neither reload the grid nor generate codes.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Set while Reload replaces the grid rows, so a selection change caused by the new
        /// ItemsSource does not open an item in the form.
        /// </summary>
        private bool _loadingGrid;
        /// <summary>
        /// Set while combo values are assigned in code (BindLookups, Edit), so Rack_OnChanged does
        /// not rebuild the bins and BarcodeType_OnChanged does not replace the item code.
        /// </summary>
        private bool _binding;
        /// <summary>
        /// Page numbers start at 1, and the page size matches the default selected in SizeBox.
        /// </summary>
        private int _page = 1;
        private int _pageSize = 50;
        /// <summary>
        /// Every bin from the catalog, cached here so BindBins can filter them by rack without
        /// another query.
        /// </summary>
        private List<Bin> _bins = new();
        /// <summary>
        /// Image bytes to send with Save: null means no image, and ClearImage_Click stores an empty
        /// array.
        /// </summary>
        private byte[]? _imageBytes;
        /// <summary>
        /// True once the user has uploaded or cleared an image since the last load; without it,
        /// Update sends a null image.
        /// </summary>
        private bool _imageTouched;

        public ItemPage()
        {
            InitializeComponent();
            SizeBox.ItemsSource = new[] { 25, 50, 100 };
            // This selection fires Size_Changed before the page is loaded, and that handler's
            // IsLoaded guard ignores it.
            SizeBox.SelectedItem = 50;
            TypeBox.ItemsSource = new[] { ItemType.Normal, ItemType.Service };
            TypeBox.SelectedItem = ItemType.Normal;
            // Order matters: index 0 is normal and index 1 is weight, which IsWeightBarcode and
            // Edit rely on.
            BarcodeTypeBox.ItemsSource = new[] { "Normal Barcode", "Weight Barcode" };
            BarcodeTypeBox.SelectedIndex = 0;

            GenericPanel.Visibility = Session.MedicineEnabled ? Visibility.Visible : Visibility.Collapsed;
            ManufacturerPanel.Visibility = Session.MedicineEnabled ? Visibility.Visible : Visibility.Collapsed;
            BuyPanel.Visibility = Session.HideCost ? Visibility.Collapsed : Visibility.Visible;
            BuyCol.Visibility = Session.HideCost ? Visibility.Collapsed : Visibility.Visible;

            // Outside Malaysia, LHDN is free text in LhdnBox; in Malaysia, it is picked from the
            // EInvoiceService choices in LhdnCombo.
            var malaysia = EInvoiceService.IsMalaysia(Session.Config.Country);
            HintAssist.SetHint(LhdnBox, "LHDN (optional, default N/A)");
            HintAssist.SetHint(LhdnCombo, "LHDN classification");
            LhdnBox.Visibility = malaysia ? Visibility.Collapsed : Visibility.Visible;
            LhdnCombo.Visibility = malaysia ? Visibility.Visible : Visibility.Collapsed;
            if (malaysia) LhdnCombo.ItemsSource = EInvoiceService.LhdnChoices;

            // Lookups are bound first, so the combos already contain the blank id-0 row that
            // New_Click selects; _ready is set only after the grid has loaded.
            Loaded += (_, _) =>
            {
                BindLookups();
                New_Click(this, new RoutedEventArgs());
                Reload();
                _ready = true;
            };
        }

        /// <summary>
        /// Each lookup list starts with a blank row with id 0 shown as "—", so selected value 0
        /// means none, and Save turns it back into null through NullIfZero. It runs again after
        /// saves and CSV imports to pick up catalog changes.
        /// </summary>
        private void BindLookups()
        {
            _binding = true;
            CatBox.ItemsSource = WithBlank(Session.Catalog.Categories(), new Category { CategoryId = 0, Name = "—" });
            BrandBox.ItemsSource = WithBlank(Session.Catalog.Brands(), new Brand { BrandId = 0, Name = "—" });
            UnitBox.ItemsSource = WithBlank(Session.Catalog.Units(), new Unit { UnitId = 0, Name = "—" });
            GenericBox.ItemsSource = WithBlank(Session.Catalog.Generics(), new Generic { GenericId = 0, GenericName = "—" });
            ManufacturerBox.ItemsSource = WithBlank(Session.Catalog.Manufacturers(), new Manufacturer { ManufacturerId = 0, Name = "—" });
            SupplierBox.ItemsSource = WithBlank(Session.Catalog.Suppliers(), new Supplier { SupplierId = 0, SupplierName = "—" });
            RackBox.ItemsSource = WithBlank(Session.Catalog.Racks(), new Rack { RackId = 0, Name = "—" });
            _bins = Session.Catalog.Bins();
            BindBins();

            CatBox.SelectedValue = 0; BrandBox.SelectedValue = 0; UnitBox.SelectedValue = 0;
            GenericBox.SelectedValue = 0; ManufacturerBox.SelectedValue = 0; SupplierBox.SelectedValue = 0;
            RackBox.SelectedValue = 0;
            _binding = false;
        }

        /// <summary>
        /// Rack 0 shows every bin; any other rack shows only its own bins. The current bin stays
        /// selected if it is still in the list. For example, if bin 7 belongs to rack 5 and rack 3
        /// is picked, the bin falls back to 0.
        /// </summary>
        private void BindBins()
        {
            var rackId = IdOf(RackBox);
            IEnumerable<Bin> filtered = rackId > 0 ? _bins.Where(x => x.RackId == rackId) : _bins;
            var keep = IdOf(BinBox);
            var list = WithBlank(filtered, new Bin { BinId = 0, Code = "—" });
            BinBox.ItemsSource = list;
            BinBox.SelectedValue = list.Any(x => x.BinId == keep) ? keep : 0;
        }

        private void Rack_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_binding) return;
            BindBins();
        }

        private static List<T> WithBlank<T>(IEnumerable<T> rows, T blank)
        {
            var list = new List<T> { blank };
            list.AddRange(rows);
            return list;
        }

        /// <summary>
        /// Returns 0 when nothing is selected or the selected value is not an int.
        /// </summary>
        private static int IdOf(ComboBox box) => box.SelectedValue is int id ? id : 0;
        /// <summary>
        /// Both zero and negative ids become null, so the blank row is stored as no link.
        /// </summary>
        private static int? NullIfZero(int value) => value <= 0 ? null : value;

        private void Search_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_ready) return;
            // A new search always starts again from the first page.
            _page = 1;
            Reload();
        }

        private void Find_Click(object sender, RoutedEventArgs e)
        {
            _page = 1;
            Reload();
        }

        private void Search_Key(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            _page = 1;
            Reload();
        }

        private void Size_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            // If the selection is not an int, the page size falls back to 50.
            _pageSize = SizeBox.SelectedItem is int n ? n : 50;
            _page = 1;
            Reload();
        }

        private void Prev_Click(object sender, RoutedEventArgs e)
        {
            if (_page <= 1) return;
            _page--;
            Reload();
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (_page >= PageCount) return;
            _page++;
            Reload();
        }

        /// <summary>
        /// Always at least 1. For example, _total 120 with _pageSize 50 gives Ceiling(2.4) = 3;
        /// _total 0 gives 1.
        /// </summary>
        private int PageCount => Math.Max(1, (int)Math.Ceiling(_total / (double)_pageSize));

        /// <summary>
        /// The finally block resets _loadingGrid and the wait cursor even when the catalog query
        /// throws.
        /// </summary>
        private void Reload()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            _loadingGrid = true;
            try
            {
                var result = Session.Catalog.GetItemsPage(SearchBox.Text, _page, _pageSize);
                _total = result.Total;
                // The page reported by the service replaces the requested one, so the labels match
                // the rows that were actually returned.
                _page = result.Page;

                Grid.ItemsSource = result.Rows;

                // For example, page 3 with size 50 and total 120 gives start 101 and end Min(150,
                // 120) = 120, shown as "101–120 of 120".
                var start = _total == 0 ? 0 : (_page - 1) * _pageSize + 1;
                var end = Math.Min(_page * _pageSize, _total);
                RangeText.Text = _total == 0 ? "0 items" : $"{start}–{end} of {_total}";
                PageText.Text = $"Page {_page} / {PageCount}";
            }
            finally
            {
                _loadingGrid = false;
                Mouse.OverrideCursor = null;
            }
        }

        private void Grid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingGrid) return;
            if (Grid.SelectedItem is not Item item) return;
            Edit(item.ItemId);
        }

        /// <summary>
        /// Returns without change if the item no longer exists. Because _binding suppresses
        /// Rack_OnChanged, BindBins is called by hand after the rack is set, and the bin is set
        /// only after the filtered list exists.
        /// </summary>
        private void Edit(int itemId)
        {
            var item = Session.Catalog.GetItem(itemId);
            if (item == null) return;

            _binding = true;
            _id = item.ItemId;
            CodeBox.Text = item.ItemCode;
            BarcodeBox.Text = item.Barcode ?? "";
            BarcodeTypeBox.SelectedIndex = item.BarcodeType == BarcodeType.Weight ? 1 : 0;
            RefreshCodeHint();
            NameBox.Text = item.ItemName;
            TypeBox.SelectedItem = item.ItemType;
            CatBox.SelectedValue = item.CategoryId ?? 0;
            BrandBox.SelectedValue = item.BrandId ?? 0;
            UnitBox.SelectedValue = item.UnitId ?? 0;
            GenericBox.SelectedValue = item.GenericId ?? 0;
            ManufacturerBox.SelectedValue = item.ManufacturerId ?? 0;
            SupplierBox.SelectedValue = item.DefaultSupplierId ?? 0;
            RackBox.SelectedValue = item.RackId ?? 0;
            BindBins();
            BinBox.SelectedValue = item.BinId ?? 0;
            // Numbers are written in invariant culture, so Save's invariant parse reads the same
            // text back.
            BuyBox.Text = item.BuyPrice.ToString(CultureInfo.InvariantCulture);
            SaleBox.Text = item.SalePrice.ToString(CultureInfo.InvariantCulture);
            MinBox.Text = item.MinStock.ToString(CultureInfo.InvariantCulture);
            SstBox.Text = item.Sst.ToString(CultureInfo.InvariantCulture);
            SetLhdn(item.Lhdn);
            ActiveBox.IsChecked = item.IsActive;
            _imageBytes = item.Image;
            // Cleared here so an Update without a new image does not resend the stored bytes.
            _imageTouched = false;
            ShowImage(item.Image);
            MessageText.Text = "";
            _binding = false;
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            // _id is reset first, so a barcode type change fired by the next line treats the form
            // as a new item; CodeBox is then set to the next normal code in any case.
            _id = 0;
            BarcodeTypeBox.SelectedIndex = 0;
            CodeBox.Text = Session.Catalog.NextItemCode();
            BarcodeBox.Clear();
            RefreshCodeHint();
            NameBox.Clear();
            TypeBox.SelectedItem = ItemType.Normal;
            CatBox.SelectedValue = 0; BrandBox.SelectedValue = 0; UnitBox.SelectedValue = 0;
            GenericBox.SelectedValue = 0; ManufacturerBox.SelectedValue = 0; SupplierBox.SelectedValue = 0;
            RackBox.SelectedValue = 0;
            BindBins();
            BinBox.SelectedValue = 0;
            // SST defaults to "0", while the other numeric boxes are left empty and parse to zero
            // on save.
            BuyBox.Clear(); SaleBox.Clear(); MinBox.Clear(); SstBox.Text = "0";
            SetLhdn(null);
            ActiveBox.IsChecked = true;
            _imageBytes = null;
            _imageTouched = false;
            ShowImage(null);
            MessageText.Text = "";
        }

        private bool IsWeightBarcode() => BarcodeTypeBox.SelectedIndex == 1;

        private void BarcodeType_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            // During binding or setup, only the hint is updated, so loading an item never changes
            // its stored code.
            if (_binding || !_ready)
            {
                RefreshCodeHint();
                return;
            }
            // Only a new item gets a fresh code from the sequence that matches the chosen barcode
            // type; an existing item keeps its code.
            if (_id == 0)
            {
                CodeBox.Text = IsWeightBarcode()
                    ? Session.Catalog.NextWeightItemCode()
                    : Session.Catalog.NextItemCode();
            }
            RefreshCodeHint();
        }

        private void RefreshCodeHint()
        {
            CodeHint.Text = IsWeightBarcode()
                ? "5 digits. Scale barcode: 20 + item code + weight grams"
                : "";
        }

        private static bool MalaysiaLhdn() => EInvoiceService.IsMalaysia(Session.Config.Country);

        /// <summary>
        /// A blank or null value shows as "N/A" in the text box; in Malaysia,
        /// EInvoiceService.MatchLhdnChoice picks the combo entry.
        /// </summary>
        private void SetLhdn(string? value)
        {
            if (MalaysiaLhdn())
                LhdnCombo.SelectedItem = EInvoiceService.MatchLhdnChoice(value);
            else
                LhdnBox.Text = string.IsNullOrWhiteSpace(value) ? "N/A" : value;
        }

        private string ReadLhdn()
        {
            if (!MalaysiaLhdn())
                return string.IsNullOrWhiteSpace(LhdnBox.Text) ? "N/A" : LhdnBox.Text.Trim();
            // With no selection, the first LHDN choice is used before it passes through CodeOnly.
            return EInvoiceService.CodeOnly(LhdnCombo.SelectedItem as string ?? EInvoiceService.LhdnChoices[0]);
        }

        private void Save_Click(object sender, RoutedEventArgs e) => Save(update: false);
        private void Update_Click(object sender, RoutedEventArgs e) => Save(update: true);

        /// <summary>
        /// Save always creates a new item: it passes id 0 and ignores the loaded record, which
        /// stays loaded for a later Update, while Update passes _id and writes over it.
        /// </summary>
        private void Save(bool update)
        {
            // A failed parse leaves zero. NumberStyles.Any with invariant culture accepts input
            // such as "1,250.50", which becomes 1250.50. Only SST is checked for negatives and
            // clamped to 0.
            decimal.TryParse(BuyBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var buy);
            decimal.TryParse(SaleBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var sale);
            decimal.TryParse(MinBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var min);
            if (!decimal.TryParse(SstBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var sst) || sst < 0) sst = 0;
            var lhdn = ReadLhdn();

            // A blank code box is filled with the next code from the sequence that matches the
            // barcode type.
            var result = Session.Catalog.SaveItem(new Item
            {
                ItemId = update ? _id : 0,
                ItemCode = string.IsNullOrWhiteSpace(CodeBox.Text)
                    ? IsWeightBarcode()
                        ? Session.Catalog.NextWeightItemCode()
                        : Session.Catalog.NextItemCode()
                    : CodeBox.Text.Trim(),
                Barcode = BarcodeBox.Text.Trim(),
                BarcodeType = IsWeightBarcode() ? BarcodeType.Weight : BarcodeType.Normal,
                ItemName = NameBox.Text.Trim(),
                ItemType = TypeBox.SelectedItem is ItemType t ? t : ItemType.Normal,
                CategoryId = NullIfZero(IdOf(CatBox)),
                BrandId = NullIfZero(IdOf(BrandBox)),
                UnitId = NullIfZero(IdOf(UnitBox)),
                GenericId = NullIfZero(IdOf(GenericBox)),
                ManufacturerId = NullIfZero(IdOf(ManufacturerBox)),
                DefaultSupplierId = NullIfZero(IdOf(SupplierBox)),
                RackId = NullIfZero(IdOf(RackBox)),
                BinId = NullIfZero(IdOf(BinBox)),
                BuyPrice = buy,
                SalePrice = sale,
                MinStock = min,
                Sst = sst,
                Lhdn = lhdn,
                IsActive = ActiveBox.IsChecked == true,
                Image = update && !_imageTouched ? null : _imageBytes
            });

            // Green for success and red for failure. On failure the form stays filled so the user
            // can correct it.
            MessageText.Text = result.Message;
            MessageText.Foreground = new System.Windows.Media.SolidColorBrush(
                result.Success ? System.Windows.Media.Color.FromRgb(0x0F, 0x76, 0x6E)
                               : System.Windows.Media.Color.FromRgb(0xB9, 0x1C, 0x1C));
            if (!result.Success) return;

            // After success, the form resets to a new item and the grid reloads at the current
            // page.
            BindLookups();
            New_Click(this, new RoutedEventArgs());
            Reload();
        }

        private void UploadImage_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp|All files|*.*",
                Title = "Item image"
            };
            // Cancelling the dialog leaves the current image unchanged.
            if (dlg.ShowDialog() != true) return;

            try
            {
                var bytes = File.ReadAllBytes(dlg.FileName);
                // The limit is 1,048,576 bytes (1 MB); larger files are rejected before they touch
                // the stored image. Read errors land in the catch below.
                if (bytes.Length > 1_048_576)
                {
                    MessageText.Text = "Image must be 1 MB or smaller.";
                    MessageText.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0xB9, 0x1C, 0x1C));
                    return;
                }
                _imageBytes = bytes;
                _imageTouched = true;
                ShowImage(bytes);
            }
            catch (System.Exception ex)
            {
                MessageText.Text = "Image upload failed: " + ex.Message;
                MessageText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xB9, 0x1C, 0x1C));
            }
        }

        private void ClearImage_Click(object sender, RoutedEventArgs e)
        {
            // An empty array rather than null, marked as touched, so Update sends an empty image
            // instead of keeping the stored one.
            _imageBytes = System.Array.Empty<byte>();
            _imageTouched = true;
            ShowImage(null);
        }

        private void ShowImage(byte[]? bytes)
        {
            // Null or fewer than 8 bytes, which includes the empty array from ClearImage_Click,
            // shows the placeholder text instead.
            if (bytes == null || bytes.Length < 8)
            {
                Photo.Source = null;
                NoImageText.Visibility = Visibility.Visible;
                return;
            }
            try
            {
                using var stream = new MemoryStream(bytes);
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the stream can be disposed
                // when the method ends. Freeze makes the bitmap read-only.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                Photo.Source = image;
                NoImageText.Visibility = Visibility.Collapsed;
            }
            catch
            {
                Photo.Source = null;
                NoImageText.Visibility = Visibility.Visible;
            }
        }

        private void Template_Click(object sender, RoutedEventArgs e)
            => SaveCsv("item-template.csv", Session.Catalog.ItemCsvTemplate());

        private void Export_Click(object sender, RoutedEventArgs e)
            => SaveCsv("items.csv", Session.Catalog.ExportItemsCsv());

        /// <summary>
        /// Read or import errors are shown in CsvText. On success, the page rebinds the lookups,
        /// resets the form and reloads the grid, as after a save.
        /// </summary>
        private void Upload_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv", Title = "Upload item CSV" };
            if (dlg.ShowDialog() != true) return;

            try
            {
                var text = File.ReadAllText(dlg.FileName, System.Text.Encoding.UTF8);
                var result = Session.Catalog.ImportItemsFromCsv(text);
                CsvText.Text = result.Summary();
                BindLookups();
                New_Click(this, new RoutedEventArgs());
                Reload();
            }
            catch (System.Exception ex)
            {
                CsvText.Text = "CSV import failed: " + ex.Message;
            }
        }

        private void SaveCsv(string fileName, string csv)
        {
            var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = fileName, Title = "Save item CSV" };
            // Cancelling the dialog writes nothing.
            if (dlg.ShowDialog() != true) return;
            // The true argument writes a UTF-8 byte-order mark at the start of the file. A locked
            // file or read-only folder is shown in CsvText.
            try
            {
                File.WriteAllText(dlg.FileName, csv, new System.Text.UTF8Encoding(true));
            }
            catch (System.Exception ex)
            {
                CsvText.Text = "CSV save failed: " + ex.Message;
            }
        }
    }
}
