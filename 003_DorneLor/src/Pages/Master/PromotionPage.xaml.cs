/*
 * Maintains promotions in a master-detail form: a filterable list on top, and below it the
 * selected promotion's header fields, quantity or amount slabs, and per-item product rules.
 * Selecting a row loads the full promotion through Session.Promotions.Get into the form and three
 * observable collections, with the form read-only. New or Edit turns on edit mode, which gates the
 * add and remove handlers. Save commits pending grid edits, normalises each slab with
 * CoerceSlabRow, sends header, slabs and products to Session.Promotions.Save in one call, and
 * reloads the list on success. The _editId field carries the selected promotion between selection,
 * Edit and Save, and 0 means a new promotion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using POS.Core.Entities;

namespace DorneLor.Pages.Master;

public partial class PromotionPage : UserControl
{
    /// <summary>
    /// Codes shown by the slab grid's benefit column and stored in SlabRow.BenefitType;
    /// CoerceSlabRow keeps only the discount or free-item fields that match the chosen code.
    /// </summary>
    private static readonly CodeLabel[] BenefitTypeOptions =
    {
        new() { Code = "PERCENT", Label = "Percent (%)" },
        new() { Code = "FIXED", Label = "Fixed amount (৳)" },
        new() { Code = "FREE_ITEM", Label = "Free item" },
    };

    /// <summary>
    /// Backs SlabBasisCombo, whose SelectedValue is the Code string that Save writes to
    /// Promotion.SlabBasis.
    /// </summary>
    private static readonly CodeLabel[] SlabBasisOptions =
    {
        new() { Code = "AMOUNT", Label = "Bill amount (৳)" },
        new() { Code = "QTY", Label = "Total quantity" },
    };

    /// <summary>
    /// Bound once in the constructor, so later loads clear and refill these collections rather than
    /// replace them.
    /// </summary>
    private readonly ObservableCollection<PromoRow> _promoRows = new();
    private readonly ObservableCollection<SlabRow> _slabRows = new();
    private readonly ObservableCollection<ProductRow> _productRows = new();
    /// <summary>
    /// Replaced by LoadItems, so any control holding the earlier list must be re-pointed, as
    /// LoadItems does for the free-item column.
    /// </summary>
    private List<Item> _items = new();
    /// <summary>
    /// Set by grid selection and cleared by New; 0 makes Save create a promotion, and Edit refuses
    /// any value at or below 0.
    /// </summary>
    private int _editId;
    /// <summary>
    /// Checked by the slab and product add and remove handlers, so those buttons do nothing while
    /// the form is read-only.
    /// </summary>
    private bool _editMode;

    /// <summary>
    /// Display-only list row; dates and the active flag are preformatted strings, so editing always
    /// reloads the full promotion by PromotionId.
    /// </summary>
    public sealed class PromoRow
    {
        public int PromotionId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string SlabBasis { get; set; } = "";
        public string StartText { get; set; } = "";
        public string EndText { get; set; } = "";
        public int Priority { get; set; }
        public string ActiveText { get; set; } = "";
    }

    /// <summary>
    /// Editable slab grid row; a ToValue of null or 0 is saved as an open upper bound.
    /// </summary>
    public sealed class SlabRow
    {
        public decimal FromValue { get; set; }
        public decimal? ToValue { get; set; }
        public string BenefitType { get; set; } = "PERCENT";
        public decimal? DiscountPct { get; set; }
        public decimal? DiscountAmount { get; set; }
        public int? FreeItemId { get; set; }
        public decimal? FreeQty { get; set; }
    }

    /// <summary>
    /// Columns and selector defaults are set up here, but catalog items and the promotion list load
    /// on Loaded, with items first so the free-item column and item combos have data.
    /// </summary>
    public PromotionPage()
    {
        InitializeComponent();
        PromotionGrid.ItemsSource = _promoRows;
        SlabGrid.ItemsSource = _slabRows;
        ProductGrid.ItemsSource = _productRows;
        FilterActiveCombo.ItemsSource = new[] { "All", "Active", "Inactive" };
        FilterActiveCombo.SelectedIndex = 0;
        SlabBasisCombo.ItemsSource = SlabBasisOptions;
        SlabBasisCombo.DisplayMemberPath = "Label";
        SlabBasisCombo.SelectedValuePath = "Code";
        SlabBasisCombo.SelectedValue = "AMOUNT";
        RuleTypeCombo.ItemsSource = new[] { "DISCOUNT_PCT", "DISCOUNT_AMT", "FREE_QTY", "BUY_GET" };
        RuleTypeCombo.SelectedIndex = 0;
        StartDatePicker.SelectedDate = DateTime.Today;
        EndDatePicker.SelectedDate = DateTime.Today.AddMonths(1);
        SetupSlabGridColumns();
        Loaded += (_, _) =>
        {
            LoadItems();
            // Ends with SetEditMode(false), so the page opens read-only until New or Edit is
            // pressed.
            Load_Click(this, new RoutedEventArgs());
        };
    }

    /// <summary>
    /// Builds the slab grid columns in code; every binding updates on PropertyChanged, so row
    /// values change while the user types.
    /// </summary>
    private void SetupSlabGridColumns()
    {
        SlabGrid.Columns.Clear();
        SlabGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "From",
            Binding = new System.Windows.Data.Binding("FromValue") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 80,
        });
        SlabGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "To (0=open)",
            Binding = new System.Windows.Data.Binding("ToValue") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 90,
        });
        SlabGrid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "Benefit type",
            ItemsSource = BenefitTypeOptions,
            DisplayMemberPath = "Label",
            SelectedValuePath = "Code",
            SelectedValueBinding = new System.Windows.Data.Binding("BenefitType") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged, Mode = System.Windows.Data.BindingMode.TwoWay },
            Width = 150,
        });
        SlabGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Disc %",
            Binding = new System.Windows.Data.Binding("DiscountPct") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 70,
        });
        SlabGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Disc amount (৳)",
            Binding = new System.Windows.Data.Binding("DiscountAmount") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 110,
        });
        // Takes the _items list present at setup time, which is still the empty initial list;
        // LoadItems later swaps it by matching the header text.
        var freeItemCol = new DataGridComboBoxColumn
        {
            Header = "Free item",
            ItemsSource = _items,
            DisplayMemberPath = "ItemName",
            SelectedValuePath = "ItemId",
            SelectedValueBinding = new System.Windows.Data.Binding("FreeItemId") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged, Mode = System.Windows.Data.BindingMode.TwoWay },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        };
        SlabGrid.Columns.Add(freeItemCol);
        SlabGrid.Columns.Add(new DataGridTextColumn
        {
            Header = "Free qty",
            Binding = new System.Windows.Data.Binding("FreeQty") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 70,
        });
    }

    /// <summary>
    /// The catalog call's arguments are passed as they stand; the result feeds both item combos and
    /// the slab grid's free-item column.
    /// </summary>
    private void LoadItems()
    {
        _items = Session.Catalog.GetItems(null, true);
        ItemCombo.ItemsSource = _items;
        FreeItemCombo.ItemsSource = _items;
        foreach (var col in SlabGrid.Columns.OfType<DataGridComboBoxColumn>())
        {
            // The lookup depends on the header text being exactly "Free item"; renaming the header
            // in SetupSlabGridColumns would leave this column on the old list.
            if (col.Header?.ToString() == "Free item")
                col.ItemsSource = _items;
        }
    }

    private void Load_Click(object sender, RoutedEventArgs e)
    {
        // Index 1 passes true, index 2 passes false, and "All" or any other index passes null.
        bool? active = FilterActiveCombo.SelectedIndex switch
        {
            1 => true,
            2 => false,
            _ => null
        };
        var list = Session.Promotions.List(active);
        // Clearing the rows also clears the grid selection; the selection handler returns early on
        // a null item, and _editId keeps its last value.
        _promoRows.Clear();
        foreach (var p in list)
        {
            _promoRows.Add(new PromoRow
            {
                PromotionId = p.PromotionId,
                Code = p.Code,
                Name = p.Name,
                SlabBasis = p.SlabBasis,
                StartText = p.StartDate.ToString("d"),
                EndText = p.EndDate.ToString("d"),
                Priority = p.Priority,
                ActiveText = p.IsActive ? "Y" : "N"
            });
        }

        StatusText.Text = $"{list.Count} promotion(s).";
        SetEditMode(false);
    }

    /// <summary>
    /// Resets the form for a new record and fetches the next code from the promotion service;
    /// _editId 0 tells Save to create rather than update.
    /// </summary>
    private void New_Click(object sender, RoutedEventArgs e)
    {
        _editId = 0;
        CodeBox.Text = Session.Promotions.NextCode();
        NameBox.Text = "";
        RemarksBox.Text = "";
        PriorityBox.Text = "0";
        SlabBasisCombo.SelectedValue = "AMOUNT";
        StartDatePicker.SelectedDate = DateTime.Today;
        EndDatePicker.SelectedDate = DateTime.Today.AddMonths(1);
        ActiveCheck.IsChecked = true;
        _slabRows.Clear();
        _productRows.Clear();
        // Dropping the selection cannot reload an old promotion into the form, since the selection
        // handler ignores a null item.
        PromotionGrid.SelectedItem = null;
        SetEditMode(true);
    }

    /// <summary>
    /// Only unlocks the fields; the form already holds the promotion loaded when its row was
    /// selected.
    /// </summary>
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (_editId <= 0)
        {
            System.Windows.MessageBox.Show("Select a promotion.", "My shop");
            return;
        }

        SetEditMode(true);
    }

    /// <summary>
    /// Loads the whole promotion, not just the list row, because slabs, products and remarks are
    /// not in PromoRow.
    /// </summary>
    private void PromotionGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PromotionGrid.SelectedItem is not PromoRow row) return;
        _editId = row.PromotionId;
        var p = Session.Promotions.Get(_editId);
        // If the promotion is not found, _editId still holds the row's id, so Edit would unlock
        // whatever the form currently shows.
        if (p is null) return;

        CodeBox.Text = p.Code;
        NameBox.Text = p.Name;
        RemarksBox.Text = p.Remarks ?? "";
        PriorityBox.Text = p.Priority.ToString(CultureInfo.InvariantCulture);
        // Compared case-insensitively; any basis other than QTY, including null, shows as AMOUNT.
        SlabBasisCombo.SelectedValue = string.Equals(p.SlabBasis, "QTY", StringComparison.OrdinalIgnoreCase) ? "QTY" : "AMOUNT";
        StartDatePicker.SelectedDate = p.StartDate;
        EndDatePicker.SelectedDate = p.EndDate;
        ActiveCheck.IsChecked = p.IsActive;

        _slabRows.Clear();
        foreach (var s in p.Slabs)
        {
            _slabRows.Add(new SlabRow
            {
                FromValue = s.FromValue,
                ToValue = s.ToValue,
                BenefitType = s.BenefitType,
                DiscountPct = s.DiscountPct,
                DiscountAmount = s.DiscountAmount,
                FreeItemId = s.FreeItemId,
                FreeQty = s.FreeQty,
            });
        }

        _productRows.Clear();
        foreach (var pr in p.Products)
        {
            // A free-item name is looked up only for a positive GetItemId; null or 0 leaves it
            // blank.
            string getName = pr.GetItemId is { } gid and > 0
                ? _items.FirstOrDefault(x => x.ItemId == gid)?.ItemName ?? ""
                : "";
            _productRows.Add(new ProductRow
            {
                ItemId = pr.ItemId,
                ItemName = pr.Item?.ItemName ?? _items.FirstOrDefault(x => x.ItemId == pr.ItemId)?.ItemName ?? "",
                RuleType = pr.RuleType,
                BuyQty = pr.BuyQty,
                GetQty = pr.GetQty,
                GetItemId = pr.GetItemId,
                GetItemName = getName,
                DiscountPct = pr.DiscountPct,
                DiscountAmount = pr.DiscountAmount,
                MinLineQty = pr.MinLineQty,
                IsActive = pr.IsActive,
            });
        }

        // Selecting another row always returns to read-only, so unsaved edits in the form are
        // replaced by the newly loaded promotion.
        SetEditMode(false);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Commit slab grid edits before reading rows.
        SlabGrid.CommitEdit(DataGridEditingUnit.Row, true);

        // Text that does not parse, such as "high" or an empty box, saves as priority 0.
        if (!int.TryParse(PriorityBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int priority))
            priority = 0;

        var p = new Promotion
        {
            PromotionId = _editId,
            Code = CodeBox.Text.Trim(),
            Name = NameBox.Text.Trim(),
            SlabBasis = Convert.ToString(SlabBasisCombo.SelectedValue) ?? "AMOUNT",
            StartDate = StartDatePicker.SelectedDate ?? DateTime.Today,
            EndDate = EndDatePicker.SelectedDate ?? DateTime.Today,
            Priority = priority,
            Remarks = RemarksBox.Text.Trim(),
            IsActive = ActiveCheck.IsChecked == true,
        };

        // Slab rows are normalised before saving; see CoerceSlabRow.
        var slabs = _slabRows.Select(CoerceSlabRow).ToList();

        var products = _productRows.Select(p => new PromotionProduct
        {
            ItemId = p.ItemId,
            RuleType = p.RuleType,
            BuyQty = p.BuyQty,
            GetQty = p.GetQty,
            GetItemId = p.GetItemId,
            DiscountPct = p.DiscountPct,
            DiscountAmount = p.DiscountAmount,
            MinLineQty = p.MinLineQty,
            IsActive = p.IsActive,
        }).ToList();

        // Header, slabs and product rules go to the service together; on failure its message is
        // shown and the form stays in edit mode for correction.
        var r = Session.Promotions.Save(p, slabs, products);
        if (!r.Success)
        {
            System.Windows.MessageBox.Show(r.Message, "My shop");
            return;
        }

        System.Windows.MessageBox.Show("Promotion saved. Active promotions apply on POS sale for all customers.", "My shop");
        // Reloading refreshes the list and switches the form back to read-only.
        Load_Click(sender, e);
    }

    private void AddSlab_Click(object sender, RoutedEventArgs e)
    {
        if (!_editMode) return;
        // New slabs start at 0 with a percent benefit and no upper bound.
        _slabRows.Add(new SlabRow { BenefitType = "PERCENT", FromValue = 0 });
    }

    private void RemoveSlab_Click(object sender, RoutedEventArgs e)
    {
        if (!_editMode || SlabGrid.SelectedItem is not SlabRow s) return;
        _slabRows.Remove(s);
    }

    /// <summary>
    /// Builds a product rule from the entry boxes below the product grid and appends it.
    /// </summary>
    private void AddProduct_Click(object sender, RoutedEventArgs e)
    {
        if (!_editMode) return;
        if (ItemCombo.SelectedItem is not Item item)
        {
            System.Windows.MessageBox.Show("Select an item.", "My shop");
            return;
        }

        // Each TryParse leaves 0 when its text does not parse; with NumberStyles.Any and the
        // invariant culture, "1,000" reads as 1000.
        decimal.TryParse(BuyQtyBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var buyQty);
        decimal.TryParse(GetQtyBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var getQty);
        decimal.TryParse(DiscPctBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var discPct);
        decimal.TryParse(DiscAmtBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var discAmt);
        decimal.TryParse(MinQtyBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var minQty);

        // A buy quantity of 0 or less, including an empty or unreadable box, becomes 1.
        if (buyQty <= 0) buyQty = 1;
        int? freeId = null;
        string? freeName = null;
        // The free item is optional and is stored for any rule type.
        if (FreeItemCombo.SelectedItem is Item free)
        {
            freeId = free.ItemId;
            freeName = free.ItemName;
        }

        string rule = Convert.ToString(RuleTypeCombo.SelectedItem) ?? "DISCOUNT_PCT";
        // Only one rule per item and rule type is allowed; the same item can still have a
        // different rule type.
        if (_productRows.Any(x => x.ItemId == item.ItemId && x.RuleType == rule))
        {
            System.Windows.MessageBox.Show("This item and rule already exist.", "My shop");
            return;
        }

        _productRows.Add(new ProductRow
        {
            ItemId = item.ItemId,
            ItemName = item.ItemName,
            RuleType = rule,
            BuyQty = buyQty,
            GetQty = getQty,
            GetItemId = freeId,
            GetItemName = freeName ?? "",
            DiscountPct = discPct,
            DiscountAmount = discAmt,
            MinLineQty = minQty,
            IsActive = true,
        });
    }

    private void RemoveProduct_Click(object sender, RoutedEventArgs e)
    {
        if (!_editMode || ProductGrid.SelectedItem is not ProductRow row) return;
        _productRows.Remove(row);
    }

    /// <summary>
    /// Normalises a grid row into a saved slab. The benefit code is upper-cased and AMOUNT or AMT
    /// become FIXED, and a value typed into the wrong column is moved. Example: FIXED with Disc %
    /// 50 and no amount saves DiscountAmount 50; PERCENT with amount 10 and no percent saves
    /// DiscountPct 10. Fields that don't match the benefit are nulled, so an unknown code keeps its
    /// name but carries no benefit values.
    /// </summary>
    private static PromotionSlab CoerceSlabRow(SlabRow s)
    {
        string benefit = (s.BenefitType ?? "PERCENT").ToUpperInvariant();
        if (benefit == "AMOUNT" || benefit == "AMT")
            benefit = "FIXED";

        decimal? pct = s.DiscountPct;
        decimal? amt = s.DiscountAmount;

        // The move happens only when the matching field is empty or not positive and the other
        // field is positive.
        if (benefit == "FIXED" && (amt is null or <= 0) && pct is > 0)
        {
            amt = pct;
            pct = null;
        }

        if (benefit == "PERCENT" && (pct is null or <= 0) && amt is > 0)
        {
            pct = amt;
            amt = null;
        }

        return new PromotionSlab
        {
            FromValue = s.FromValue,
            ToValue = s.ToValue is > 0 ? s.ToValue : null,
            BenefitType = benefit,
            DiscountPct = benefit == "PERCENT" ? pct : null,
            DiscountAmount = benefit == "FIXED" ? amt : null,
            FreeItemId = benefit == "FREE_ITEM" ? s.FreeItemId : null,
            FreeQty = benefit == "FREE_ITEM" ? s.FreeQty : null,
        };
    }

    /// <summary>
    /// Toggles the header editors, Save and the slab grid; CodeBox is never unlocked here, and the
    /// product grid has no toggle, so it relies on the _editMode checks.
    /// </summary>
    private void SetEditMode(bool enabled)
    {
        _editMode = enabled;
        SaveButton.IsEnabled = enabled;
        NameBox.IsReadOnly = !enabled;
        RemarksBox.IsReadOnly = !enabled;
        PriorityBox.IsReadOnly = !enabled;
        SlabBasisCombo.IsEnabled = enabled;
        StartDatePicker.IsEnabled = enabled;
        EndDatePicker.IsEnabled = enabled;
        ActiveCheck.IsEnabled = enabled;
        SlabGrid.IsReadOnly = !enabled;

        // The backgrounds are set to white in both modes, so read-only fields keep the same look
        // as editable ones.
        CodeBox.Background = System.Windows.Media.Brushes.White;
        NameBox.Background = System.Windows.Media.Brushes.White;
        PriorityBox.Background = System.Windows.Media.Brushes.White;
        RemarksBox.Background = System.Windows.Media.Brushes.White;
        SlabBasisCombo.Background = System.Windows.Media.Brushes.White;
    }

    /// <summary>
    /// Code and display label pair used by combo boxes through SelectedValuePath and
    /// DisplayMemberPath.
    /// </summary>
    private sealed class CodeLabel
    {
        public string Code { get; init; } = "";
        public string Label { get; init; } = "";
    }

    /// <summary>
    /// Product-rule grid row; the defaults of BuyQty 1 and IsActive true match what
    /// AddProduct_Click fills in.
    /// </summary>
    public sealed class ProductRow
    {
        public int ItemId { get; set; }
        public string ItemName { get; set; } = "";
        public string RuleType { get; set; } = "DISCOUNT_PCT";
        public decimal BuyQty { get; set; } = 1;
        public decimal GetQty { get; set; }
        public int? GetItemId { get; set; }
        public string GetItemName { get; set; } = "";
        public decimal? DiscountPct { get; set; }
        public decimal? DiscountAmount { get; set; }
        public decimal MinLineQty { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
