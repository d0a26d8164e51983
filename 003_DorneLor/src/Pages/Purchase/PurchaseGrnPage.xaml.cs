/*
 * Collects stock lines against one supplier and saves them through Session.Purchases as a GRN, or,
 * in vendor-return mode, as a return, then shows a printable slip. Typing in SearchBox fills a hit
 * list, and picking a hit asks PurchaseLineWindow for quantity, price, batch and expiry before the
 * line is added to _lines, which is the grid's source; a CSV upload can add many lines at once.
 * The supplier combo is editable and filters as you type. _supplierBusy stops the combo's own
 * events from re-entering while code rebinds it, and _ready mutes handlers during construction.
 * Saving needs stock tracking and a resolved supplier; on success the lines and invoice number are
 * cleared before the receipt is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using DorneLor.Printing;
using DorneLor.Ui;
using DorneLor.Windows;
using POS.Core.Entities;
using POS.Core.Models;

namespace DorneLor.Pages.Purchase;

public partial class PurchaseGrnPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Set once in the constructor; it picks the labels, the service call in Save_Click and the
    /// slip type.
    /// </summary>
    private readonly bool _vendorReturn;
    /// <summary>
    /// Stays false until LoadSuppliers has run, so the selection and text events raised by the
    /// first binding do not trigger searches or snapping.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set while code rewrites SupplierBox's items, selection or text; those writes raise
    /// TextChanged and SelectionChanged, whose handlers return early while it is set.
    /// </summary>
    private bool _supplierBusy;
    public PurchaseGrnPage() : this(false)
    {
    }

    /// <summary>
    /// The grid is bound to this collection, but the footer is not, so RefreshFooter must follow
    /// every change to it.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<LineView> _lines = new();
    /// <summary>
    /// Placeholder entry with id 0, always put first in the supplier list; GetSupplierId treats it,
    /// and any text equal to its name, as no supplier.
    /// </summary>
    private readonly Supplier _blank = new() { SupplierId = 0, SupplierName = "Select supplier" };
    /// <summary>
    /// Only active suppliers, loaded once in the constructor.
    /// </summary>
    private List<Supplier> _suppliers = new();
    /// <summary>
    /// Replaced rather than mutated; ShowHits must be called after each replacement to refresh the
    /// list.
    /// </summary>
    private List<Item> _hits = new();

    public PurchaseGrnPage(bool vendorReturn)
    {
        InitializeComponent();
        _vendorReturn = vendorReturn;
        TitleText.Text = vendorReturn ? "Vendor Return" : "Purchase / GRN";
        HintText.Text = "Same as Purchase / GRN. Stock goes out and this amount is deducted from supplier due.";
        HintText.Visibility = vendorReturn ? Visibility.Visible : Visibility.Collapsed;
        if (GrnCsvCard is not null)
        {
            GrnCsvCard.Visibility = vendorReturn ? Visibility.Collapsed : Visibility.Visible;
        }

        InvoiceLabel.Text = vendorReturn ? "Return No" : "Invoice No";
        SaveBtn.Content = vendorReturn ? "Save Return" : "Save GRN";
        EmptyText.Text = vendorReturn ? "Search an item to return to the vendor." : "Search an item to add a GRN line.";
        DateBox.SelectedDate = DateTime.Today;
        Grid.ItemsSource = _lines;
        // handledEventsToo is true so text changes still reach the filter even if the editable
        // combo's inner text box marks them handled.
        SupplierBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(Supplier_OnTextChanged), true);
        // Runs before _ready is set, so selecting the placeholder here does not run the change
        // handlers.
        LoadSuppliers();
        _ready = true;
        // Only a warning; Save_Click checks stock tracking again and refuses to save.
        if (!Session.StockEnabled)
        {
            Show(vendorReturn ? "Vendor return is available only when stock is tracked." : "Purchase is available only when stock is tracked.", false);
        }

        RefreshFooter();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        SearchBox.Focus();
    }

    private void GrnTemplate_Click(object sender, RoutedEventArgs e)
    {
        SaveCsv("grn-template.csv", Session.Purchases.GrnCsvTemplate());
    }

    private void GrnSupplierTemplate_Click(object sender, RoutedEventArgs e)
    {
        // May resolve from an exact typed name as well as from the selected item.
        var supplierId = GetSupplierId();
        if (supplierId <= 0)
        {
            Show("Select a supplier first.", false);
            return;
        }

        var name = _suppliers.FirstOrDefault(x => x.SupplierId == supplierId)?.SupplierName ?? "supplier";
        // Keeps letters, digits, spaces and hyphens, up to 40 of them, for the file name; "A&B
        // Traders/Ltd" becomes "AB TradersLtd", and an all-symbol name falls back to "supplier".
        var safe = new string(name.Where(ch => char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-').Take(40).ToArray()).Trim();
        if (safe.Length == 0)
        {
            safe = "supplier";
        }

        SaveCsv($"grn-{safe}.csv", Session.Purchases.ExportGrnCsvForSupplier(supplierId));
    }

    private void GrnUpload_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "CSV / Excel (*.csv)|*.csv",
            Title = "Upload GRN CSV"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Read and import failures are reported in GrnCsvText, not MessageText.
        try
        {
            var text = File.ReadAllText(dialog.FileName, Encoding.UTF8);
            var supplierId = GetSupplierId();
            // With no resolved supplier the import gets null instead of 0.
            var result = Session.Purchases.ImportGrnLinesFromCsv(text, supplierId <= 0 ? null : supplierId);
            foreach (var line in result.Lines)
            {
                // Imported lines are appended after any lines already in the grid, not put in
                // their place.
                _lines.Add(new LineView
                {
                    ItemId = line.ItemId,
                    ItemName = line.ItemName ?? $"Item #{line.ItemId}",
                    BatchNo = line.BatchNo,
                    ExpiryDate = line.ExpiryDate,
                    Qty = line.Qty,
                    BuyPrice = line.BuyPrice
                });
            }

            RefreshFooter();
            GrnCsvText.Text = result.Summary();
            // Uses the same success and failure colours as Show, chosen by whether any line was
            // added.
            GrnCsvText.Foreground = new SolidColorBrush(result.LinesAdded > 0
                ? System.Windows.Media.Color.FromRgb(0x0f, 0x76, 0x6e)
                : System.Windows.Media.Color.FromRgb(0xb9, 0x1c, 0x1c));
            if (result.LinesAdded > 0)
            {
                MessageText.Text = "";
            }
        }
        catch (Exception ex)
        {
            GrnCsvText.Text = $"CSV import failed: {ex.Message}";
            GrnCsvText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xb9, 0x1c, 0x1c));
        }
    }

    private static void SaveCsv(string fileName, string csv)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = fileName,
            Title = "Save CSV (open in Excel)"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // UTF8Encoding(true) writes a byte-order mark at the start of the file.
        File.WriteAllText(dialog.FileName, csv, new UTF8Encoding(true));
    }

    private void LoadSuppliers()
    {
        _suppliers = Session.Catalog.Suppliers().Where(x => x.IsActive).ToList();
        BindSuppliers("", false);
        // Index 0 is always the placeholder.
        SupplierBox.SelectedIndex = 0;
    }

    private void BindSuppliers(string query, bool open)
    {
        // SnapSupplier and Supplier_OnChanged set the flag themselves and call BindSuppliersCore
        // directly, because this guard would make them return at once.
        if (_supplierBusy)
        {
            return;
        }

        _supplierBusy = true;
        try
        {
            BindSuppliersCore(query, open);
        }
        finally
        {
            _supplierBusy = false;
        }
    }

    private void BindSuppliersCore(string query, bool open)
    {
        // Captured before ItemsSource is replaced, since replacing it can drop the selection and
        // the typed text.
        var keepId = (SupplierBox.SelectedItem as Supplier)?.SupplierId ?? 0;
        var typed = SupplierBox.Text;
        var q = (query ?? "").Trim();
        IEnumerable<Supplier> matches = _suppliers;
        // Text equal to the placeholder name is treated as empty, so every supplier is listed.
        if (q.Length > 0 && !q.Equals(_blank.SupplierName, StringComparison.OrdinalIgnoreCase))
        {
            matches = matches.Where(x =>
                (x.SupplierName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                || (x.SupplierCode ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                || (x.Mobile ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        var list = new List<Supplier> { _blank };
        list.AddRange(matches);
        SupplierBox.ItemsSource = list;
        // The previous supplier is reselected only if it survives the filter; otherwise selection
        // is cleared and the typed text restored so typing continues undisturbed.
        var keep = keepId > 0 ? list.FirstOrDefault(x => x.SupplierId == keepId) : null;
        if (keep is not null)
        {
            SupplierBox.SelectedItem = keep;
        }
        else
        {
            SupplierBox.SelectedItem = null;
            SupplierBox.Text = typed;
        }

        // The drop-down opens only when asked to, the query is not empty and at least one real
        // supplier matched.
        if (open && q.Length > 0 && list.Count > 1)
        {
            SupplierBox.IsDropDownOpen = true;
        }
    }

    private void Supplier_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready || _supplierBusy || EditableComboBoxKeyboard.ShouldSuppressTextFilter(SupplierBox))
        {
            return;
        }

        // Text that equals the selected item, as right after a pick, needs no refiltering.
        if (ComboSearchHelper.TextMatchesSelectedItem(SupplierBox))
        {
            return;
        }

        var q = SupplierBox.Text ?? "";
        BindSuppliers(q, q.Trim().Length > 0 && !q.Equals(_blank.SupplierName, StringComparison.OrdinalIgnoreCase));
    }

    private void Supplier_OnDropDownOpened(object? sender, EventArgs e)
    {
        if (!_ready || _supplierBusy)
        {
            return;
        }

        var typed = (SupplierBox.Text ?? "").Trim();
        // On opening, the full list comes back when nothing real is typed or a supplier already
        // resolves; otherwise the filtered list stays.
        if (typed.Length == 0
            || typed.Equals(_blank.SupplierName, StringComparison.OrdinalIgnoreCase)
            || GetSupplierId() > 0)
        {
            BindSuppliers("", false);
        }
    }

    private void Supplier_OnLostFocus(object sender, RoutedEventArgs e)
    {
        // While the drop-down is open, snapping waits for Supplier_OnDropDownClosed.
        if (SupplierBox.IsDropDownOpen)
        {
            return;
        }

        SnapSupplier();
    }

    private void Supplier_OnDropDownClosed(object? sender, EventArgs e)
    {
        SnapSupplier();
    }

    private void SnapSupplier()
    {
        if (!_ready || _supplierBusy)
        {
            return;
        }

        // The id is read before rebinding, which would otherwise lose the typed text it may depend
        // on.
        var id = GetSupplierId();
        _supplierBusy = true;
        try
        {
            BindSuppliersCore("", false);
            // A resolved id is reselected from the full list; unresolved typed text stays as text
            // with no selection, and empty or placeholder text selects the placeholder.
            if (id > 0)
            {
                SupplierBox.SelectedItem = _suppliers.FirstOrDefault(x => x.SupplierId == id) ?? _blank;
            }
            else if (string.IsNullOrWhiteSpace(SupplierBox.Text) || SupplierBox.Text.Equals(_blank.SupplierName, StringComparison.OrdinalIgnoreCase))
            {
                SupplierBox.SelectedItem = _blank;
            }
        }
        finally
        {
            _supplierBusy = false;
        }

        // Called after the busy flag is released, so the search it may start runs normally.
        OnSupplierChanged();
    }

    private void Supplier_OnChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _supplierBusy)
        {
            return;
        }

        // Changes made by arrowing through the open list are ignored; closing the list runs
        // SnapSupplier.
        if (SupplierBox.IsDropDownOpen)
        {
            return;
        }

        // After a real pick the list is rebound unfiltered, so the next opening shows every
        // supplier, and the choice is reselected by id.
        if (SupplierBox.SelectedItem is Supplier chosen && chosen.SupplierId > 0)
        {
            _supplierBusy = true;
            try
            {
                BindSuppliersCore("", false);
                SupplierBox.SelectedItem = _suppliers.FirstOrDefault(x => x.SupplierId == chosen.SupplierId);
            }
            finally
            {
                _supplierBusy = false;
            }
        }

        OnSupplierChanged();
    }

    /// <summary>
    /// A real selected supplier wins; otherwise typed text counts only if exactly one supplier has
    /// that name, ignoring case, so two suppliers both named "North Depot" give 0.
    /// </summary>
    private int GetSupplierId()
    {
        if (SupplierBox.SelectedItem is Supplier item && item.SupplierId > 0)
        {
            return item.SupplierId;
        }

        var typed = (SupplierBox.Text ?? "").Trim();
        if (typed.Length == 0 || typed.Equals(_blank.SupplierName, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        var exact = _suppliers.Where(x => string.Equals(x.SupplierName, typed, StringComparison.OrdinalIgnoreCase)).ToList();
        return exact.Count == 1 ? exact[0].SupplierId : 0;
    }

    private void OnSupplierChanged()
    {
        // Reruns an existing search so the supplier filter uses the new supplier.
        if (!string.IsNullOrWhiteSpace(SearchBox.Text))
        {
            RunSearch();
        }
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Checked and Unchecked both arrive here; only the button that is now checked acts.
        if (!_ready || sender is not RadioButton { IsChecked: true })
        {
            return;
        }

        if (SupplierItemsBox.IsChecked == true && GetSupplierId() <= 0)
        {
            _hits = new List<Item>();
            ShowHits();
            Show("Select a supplier first.", false);
            return;
        }

        MessageText.Text = "";
        RunSearch();
    }

    private void Search_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        RunSearch();
    }

    private void RunSearch()
    {
        var text = SearchBox.Text ?? "";
        if (string.IsNullOrWhiteSpace(text))
        {
            _hits = new List<Item>();
            ShowHits();
            return;
        }

        if (SupplierItemsBox.IsChecked == true && GetSupplierId() <= 0)
        {
            _hits = new List<Item>();
            ShowHits();
            Show("Select a supplier first.", false);
            return;
        }

        // null searches all items; otherwise only the chosen supplier's items.
        int? supplierId = SupplierItemsBox.IsChecked == true ? GetSupplierId() : null;
        // At most 20 hits are returned.
        _hits = Session.Catalog.SearchLookup(text, 20, supplierId);
        ShowHits();
    }

    private void ShowHits()
    {
        Hits.ItemsSource = _hits;
        // The first hit is preselected so Enter picks it at once.
        Hits.SelectedIndex = _hits.Count > 0 ? 0 : -1;
        HitsPanel.Visibility = _hits.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Search_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            // With no hits, Down reruns the search, for example after Escape cleared the list but
            // left the text.
            if (_hits.Count == 0)
            {
                RunSearch();
                e.Handled = true;
                return;
            }

            HitsPanel.Visibility = Visibility.Visible;
            // Moves one step and stops at the last hit: -1 goes to 0, and 19 of 20 hits stays at
            // 19.
            Hits.SelectedIndex = Hits.SelectedIndex < 0 ? 0 : Math.Min(Hits.SelectedIndex + 1, _hits.Count - 1);
            if (Hits.SelectedItem is not null)
            {
                Hits.ScrollIntoView(Hits.SelectedItem);
            }

            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up)
        {
            if (_hits.Count == 0)
            {
                return;
            }

            Hits.SelectedIndex = Math.Max(0, Hits.SelectedIndex - 1);
            if (Hits.SelectedItem is not null)
            {
                Hits.ScrollIntoView(Hits.SelectedItem);
            }

            e.Handled = true;
            return;
        }

        // Escape hides the hits but keeps the typed text.
        if (e.Key == Key.Escape)
        {
            _hits = new List<Item>();
            ShowHits();
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter is always swallowed here, even when there is nothing to pick.
        e.Handled = true;
        if (_hits.Count == 0)
        {
            return;
        }

        // Clamp turns a selection of -1 into the first hit.
        var index = Math.Clamp(Hits.SelectedIndex, 0, _hits.Count - 1);
        Pick(_hits[index]);
    }

    private void Hits_OnPick(object? sender, MouseButtonEventArgs e)
    {
        // Resolves the clicked element to its ListBoxItem; a click elsewhere falls back to the
        // current selection.
        if (System.Windows.Controls.ItemsControl.ContainerFromElement(Hits, e.OriginalSource as DependencyObject) is
            ListBoxItem { DataContext: Item item })
        {
            Pick(item);
            return;
        }

        if (Hits.SelectedIndex >= 0 && Hits.SelectedIndex < _hits.Count)
        {
            Pick(_hits[Hits.SelectedIndex]);
        }
    }

    private void Pick(Item item)
    {
        // Clearing the box raises TextChanged, which empties the hits as well; the explicit reset
        // follows anyway.
        SearchBox.Clear();
        _hits = new List<Item>();
        ShowHits();
        var title = _vendorReturn ? "Add to vendor return" : "Add to GRN";
        // Quantity defaults to 1 and price to the item's buy price; if the dialog is cancelled
        // nothing is added, but focus still returns to the search box.
        if (PurchaseLineWindow.TryAsk(Window.GetWindow(this), title, item.ItemName, 1m, item.BuyPrice, out var qty, out var buy, out var batchNo, out var expiry))
        {
            // A zero or negative quantity is stored as 1.
            if (qty <= 0m)
            {
                qty = 1m;
            }

            _lines.Add(new LineView
            {
                ItemId = item.ItemId,
                ItemName = item.ItemName,
                BatchNo = batchNo,
                ExpiryDate = expiry,
                Qty = qty,
                BuyPrice = buy
            });
            Grid.SelectedIndex = _lines.Count - 1;
            if (Grid.SelectedItem is not null)
            {
                Grid.ScrollIntoView(Grid.SelectedItem);
            }

            RefreshFooter();
        }

        SearchBox.Focus();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var index = Grid.SelectedIndex;
        if (index < 0 || index >= _lines.Count)
        {
            Show("Select a line to delete.", false);
            return;
        }

        // Selection stays at the same position, or moves to the new last line when the last one
        // was removed.
        _lines.RemoveAt(index);
        if (_lines.Count == 0)
        {
            Grid.SelectedIndex = -1;
        }
        else
        {
            Grid.SelectedIndex = Math.Min(index, _lines.Count - 1);
        }

        MessageText.Text = "";
        RefreshFooter();
        SearchBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!Session.StockEnabled)
        {
            Show(_vendorReturn ? "Vendor return is available only when stock is tracked." : "Purchase is available only when stock is tracked.", false);
            return;
        }

        // Save also accepts a supplier resolved only from typed text.
        var supplierId = GetSupplierId();
        if (supplierId <= 0)
        {
            Show("Select a supplier.", false);
            return;
        }

        var request = new PurchaseRequest
        {
            SupplierId = supplierId <= 0 ? null : supplierId,
            UserId = Session.CurrentUser?.UserId,
            InvoiceNo = InvoiceBox.Text,
            PurchaseDate = DateBox.SelectedDate ?? DateTime.Today,
            Lines = _lines.Select(x => new PurchaseLine { ItemId = x.ItemId, BatchNo = x.BatchNo, ExpiryDate = x.ExpiryDate, Qty = x.Qty, BuyPrice = x.BuyPrice }).ToList()
        };
        var result = _vendorReturn ? Session.Purchases.SaveVendorReturn(request) : Session.Purchases.SavePurchase(request);
        // A success message shows the reference the service returned; a failure shows its message
        // and stops.
        Show(result.Success ? "Saved " + result.Reference : result.Message, result.Success);
        if (!result.Success)
        {
            return;
        }

        var type = _vendorReturn ? "Vendor Return" : "GRN";
        // Built from _lines before they are cleared below; the slip reference falls back to the
        // invoice box text.
        var job = SlipPrint.BaseJob(
            type,
            result.Reference ?? InvoiceBox.Text,
            DateBox.SelectedDate ?? DateTime.Today,
            "Supplier",
            supplierId > 0 ? _suppliers.FirstOrDefault(x => x.SupplierId == supplierId)?.SupplierName : null,
            _lines.Select(x => new ReceiptPrintLine { ItemName = x.ItemName, Qty = x.Qty, Rate = x.BuyPrice, Amount = x.Amount }),
            saleTotals: false);
        // The form is reset before the receipt window opens, so the next entry starts empty.
        _lines.Clear();
        InvoiceBox.Clear();
        Grid.SelectedIndex = -1;
        RefreshFooter();
        InvoiceWindow.ShowReceipt(Window.GetWindow(this), job);
        SearchBox.Focus();
    }

    private void RefreshFooter()
    {
        EmptyText.Visibility = _lines.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // For lines of 3 × 12.50 and 1 × 10.00 this shows "2 line(s)" and a total of 47.50,
        // summing each line's rounded Amount.
        TotalText.Text = _lines.Count == 0 ? "" : $"{_lines.Count} line(s) · Total ৳ {_lines.Sum(x => x.Amount):N2}";
    }

    private void Show(string text, bool ok)
    {
        MessageText.Text = text;
        // The first colour marks success and the second failure; GrnUpload_Click reuses the same
        // pair.
        MessageText.Foreground = new SolidColorBrush(ok ? System.Windows.Media.Color.FromRgb(0x0f, 0x76, 0x6e) : System.Windows.Media.Color.FromRgb(0xb9, 0x1c, 0x1c));
    }

    /// <summary>
    /// One grid row; the *Text properties are read-only display forms of the stored values.
    /// </summary>
    public sealed class LineView
    {
        public int ItemId { get; set; }
        public string ItemName { get; set; } = "";
        public string? BatchNo { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal Qty { get; set; }
        public decimal BuyPrice { get; set; }
        /// <summary>
        /// Math.Round on a decimal rounds midpoints to even, so 3 × 2.345 = 7.035 becomes 7.04.
        /// </summary>
        public decimal Amount => Math.Round(Qty * BuyPrice, 2);
        public string BatchText => string.IsNullOrWhiteSpace(BatchNo) ? "—" : BatchNo!;
        /// <summary>
        /// Shows month and year only, or a dash when there is no expiry.
        /// </summary>
        public string ExpiryText => ExpiryDate?.ToString("MM/yyyy") ?? "—";
        /// <summary>
        /// Drops trailing zeros, so 2.50 shows as "2.5" and 3 as "3".
        /// </summary>
        public string QtyText => Qty.ToString("0.##");
        public string BuyText => BuyPrice.ToString("N2");
        public string AmountText => Amount.ToString("N2");
    }
}
