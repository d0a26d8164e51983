/*
 * Lets the user find a catalog item by typing. Each text change, unless suppressed, clears any
 * earlier pick, asks Session.Catalog for up to 20 matches and lists them with the first one
 * highlighted. Arrow keys move the highlight, Escape hides the list, and Enter or the mouse
 * handler commits a match through Pick. Pick stores the item's id, writes its display text back
 * into the box and raises ItemPicked. Clear and Pick share the _pickLock flag so their own text
 * writes do not start a new search that would wipe the pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using POS.Core.Entities;

namespace DorneLor.Controls;

/// <summary>Searchable product field — live suggestions while typing, ↑↓ to move, Enter
/// to pick, Escape to close. Fires <see cref="ItemPicked"/> when the user commits a
/// choice; callers then read <see cref="SelectedItemId"/>.</summary>
public partial class ItemSearchField : UserControl
{
    /// <summary>
    /// The default hint applies until a caller sets Hint, and each change is pushed to the inner
    /// box by OnHintChanged.
    /// </summary>
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string), typeof(ItemSearchField),
            new PropertyMetadata("Item — name, code or barcode", OnHintChanged));

    public sealed class HitRow
    {
        public int ItemId { get; set; }
        public string ItemName { get; set; } = "";
        public string ItemCode { get; set; } = "";
        public string Display { get; set; } = "";
    }

    public string Hint
    {
        get => (string)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    /// <summary>0 until the operator has picked a concrete match.</summary>
    public int SelectedItemId { get; private set; }

    public event EventHandler? ItemPicked;

    /// <summary>
    /// Set only around writes to the box made by the code itself. While it is true,
    /// Search_OnTextChanged returns at once, so SelectedItemId survives and no search runs.
    /// </summary>
    private bool _pickLock;
    /// <summary>
    /// Kept in the same order as the rows bound to Hits, so a list SelectedIndex can index straight
    /// into it.
    /// </summary>
    private List<Item> _hits = new();

    public ItemSearchField() => InitializeComponent();

    private static void OnHintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The hint goes to the inner SearchBox through the MaterialDesign HintAssist attached
        // property, and values that are not strings are ignored.
        if (d is ItemSearchField field && e.NewValue is string hint)
            HintAssist.SetHint(field.SearchBox, hint);
    }

    public void Focus() => SearchBox.Focus();

    public void Clear()
    {
        SelectedItemId = 0;
        // The lock stops the cleared text from triggering a search, so the old hits are dropped
        // here and HideHits then closes the panel.
        _pickLock = true;
        SearchBox.Clear();
        _pickLock = false;
        _hits = new List<Item>();
        HideHits();
    }

    /// <summary>Picked item id, falling back to an exact barcode/code lookup so a typed
    /// barcode alone still resolves.</summary>
    public int ResolveItemId()
    {
        if (SelectedItemId > 0) return SelectedItemId;
        var text = (SearchBox.Text ?? "").Trim();
        if (text.Length == 0) return 0;
        // Typed text with no pick is looked up exactly. No match gives 0, the same result as empty
        // text.
        return Session.Catalog.FindByBarcodeOrCode(text)?.ItemId ?? 0;
    }

    private void Search_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_pickLock) return;
        SelectedItemId = 0;                        // typed text supersedes an earlier pick
        RunSearch();
    }

    private void RunSearch()
    {
        var term = SearchBox.Text ?? "";
        if (string.IsNullOrWhiteSpace(term))
        {
            _hits = new List<Item>();
            ShowHits();
            return;
        }
        // At most 20 results, and the returned list replaces _hits wholesale.
        _hits = Session.Catalog.SearchLookup(term, 20);
        ShowHits();
    }

    private void ShowHits()
    {
        Hits.ItemsSource = _hits.Select(ToRow).ToList();
        // Highlighting row 0 means Enter right after typing picks the top match.
        Hits.SelectedIndex = _hits.Count > 0 ? 0 : -1;
        HitsPanel.Visibility = _hits.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HideHits() => HitsPanel.Visibility = Visibility.Collapsed;

    private static HitRow ToRow(Item x) => new()
    {
        ItemId = x.ItemId,
        ItemName = x.ItemName,
        ItemCode = x.ItemCode,
        Display = string.IsNullOrWhiteSpace(x.ItemCode) ? x.ItemName : $"{x.ItemName}  ·  {x.ItemCode}",
    };

    private void Search_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            // With no hits, Down reruns the search on the current text instead of moving, which
            // reopens the list if matches now exist.
            if (_hits.Count == 0) { RunSearch(); e.Handled = true; return; }
            // This reopens the list after Escape hid it, keeping the previous highlight.
            HitsPanel.Visibility = Visibility.Visible;
            // From no highlight (-1), Down goes to row 0. Otherwise it steps one row and stops at
            // the last; with 5 hits, index 4 stays 4.
            Hits.SelectedIndex = Hits.SelectedIndex < 0 ? 0 : Math.Min(Hits.SelectedIndex + 1, _hits.Count - 1);
            if (Hits.SelectedItem != null) Hits.ScrollIntoView(Hits.SelectedItem);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Up)
        {
            // With no hits, Up is left unhandled so the text box gets it.
            if (_hits.Count == 0) return;
            Hits.SelectedIndex = Math.Max(0, Hits.SelectedIndex - 1);
            if (Hits.SelectedItem != null) Hits.ScrollIntoView(Hits.SelectedItem);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            HideHits();
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter) return;

        // Enter is marked handled even when there are no hits, so it never reaches the text box or
        // parent controls.
        e.Handled = true;
        if (_hits.Count == 0) return;

        // The clamp turns a missing highlight (-1) into row 0 before indexing _hits.
        var index = Math.Clamp(Hits.SelectedIndex, 0, _hits.Count - 1);
        Pick(_hits[index]);
    }

    private void Hits_OnPick(object sender, MouseButtonEventArgs e)
    {
        // The bounds check skips clicks that leave no row highlighted.
        if (Hits.SelectedIndex >= 0 && Hits.SelectedIndex < _hits.Count)
            Pick(_hits[Hits.SelectedIndex]);
    }

    private void Pick(Item item)
    {
        SelectedItemId = item.ItemId;
        var row = ToRow(item);
        _pickLock = true;
        // Without the lock, this write would fire Search_OnTextChanged, reset SelectedItemId to 0
        // and reopen the suggestions.
        SearchBox.Text = row.Display;
        _pickLock = false;
        HideHits();
        // Raised last, so handlers see the stored id and a closed list.
        ItemPicked?.Invoke(this, EventArgs.Empty);
    }
}
