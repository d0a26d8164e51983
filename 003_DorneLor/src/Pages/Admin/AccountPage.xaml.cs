/*
 * Records customer collections, supplier payments or shop expenses, chosen by the kind string; any
 * value other than "collection" or "payment" behaves as expense. The constructor sets labels and
 * visibility, loads parties that have a due (non-expense modes only), fills the history grid and
 * preselects a party. The editable party combo box filters as you type; its handlers rebuild the
 * item list and restore the selection. The _partyBusy flag makes them ignore the text and
 * selection events that rebuilding itself raises. Saving sends the parsed amount to the matching
 * service, then clears the inputs, reloads history and parties, and refreshes the due label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DorneLor.Ui;
using POS.Core;
using POS.Core.Entities;
using POS.Core.Models;
using DorneLor.Printing;
using DorneLor.Windows;
using POS.Data.Services;

namespace DorneLor.Pages.Admin;

public partial class AccountPage : UserControl
{
    /// <summary>
    /// Mode key; only "collection" and "payment" are matched explicitly, so every other value falls
    /// through to the expense branches.
    /// </summary>
    private readonly string _kind;
    private readonly int? _selectPartyId;
    private readonly int? _tailorOrderId;
    /// <summary>
    /// Stays false until the constructor ends, so handlers raised while the page is being populated
    /// do nothing.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set while items are re-bound, so text and selection events caused by swapping ItemsSource or
    /// SelectedItem don't start another bind.
    /// </summary>
    private bool _partyBusy;
    /// <summary>
    /// Placeholder with Id 0, always first in the bound list; any Id of 0 means no party, and typed
    /// text equal to "Select" is treated as empty.
    /// </summary>
    private readonly PartyItem _blank = new() { Id = 0, Name = "Select" };
    private List<PartyItem> _parties = [];

    public AccountPage(string kind, int? selectPartyId = null, int? tailorOrderId = null, decimal? collectAmount = null)
    {
        InitializeComponent();
        _kind = kind;
        _selectPartyId = selectPartyId;
        _tailorOrderId = tailorOrderId;
        DateBox.SelectedDate = DateTime.Today;

        TitleText.Text = kind switch
        {
            "collection" => "Collection",
            "payment" => "Payment",
            _ => "Expense"
        };
        HintText.Text = kind switch
        {
            "collection" => "Collection = customer theke credit sale-er due asha. Only customers with due are listed.",
            "payment" => "Payment = supplier payment against GRN / purchase due. Only suppliers with due are listed.",
            _ => "Shop expense (rent, bill, salary). Select a row and Print, or double-click to print voucher."
        };

        var expense = kind == "expense";
        PartyPanel.Visibility = expense ? Visibility.Collapsed : Visibility.Visible;
        TitlePanel.Visibility = expense ? Visibility.Visible : Visibility.Collapsed;
        DueText.Visibility = expense ? Visibility.Collapsed : Visibility.Visible;
        PartyLabel.Text = kind == "payment" ? "Supplier" : "Customer";
        PartyCol.Header = expense ? "Title" : "Party";

        if (!expense)
        {
            // handledEventsToo lets this handler receive TextChanged even when the combo's inner
            // text box marks the event handled; without it, typing would not filter.
            PartyBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(Party_OnTextChanged), handledEventsToo: true);
            LoadParties();
        }

        PrintBtn.Visibility = _kind == "expense" ? Visibility.Visible : Visibility.Collapsed;
        // History and the initial party are set before _ready becomes true, so selection changes
        // here don't reach Party_OnChanged; RefreshDue is called explicitly instead.
        Reload();
        if (_kind != "expense")
            SelectInitialParty(collectAmount);
        RefreshDue();
        _ready = true;
    }

    private void SelectInitialParty(decimal? collectAmount)
    {
        if (_selectPartyId is not { } id || id <= 0)
            return;
        // A requested party with no due is not in the loaded list; EnsureParty adds it from the
        // customer catalog if it exists there.
        EnsureParty(id);
        var item = _parties.FirstOrDefault(x => x.Id == id);
        if (item is null)
            return;
        PartyBox.SelectedItem = item;
        if (collectAmount is { } amt && amt > 0)
            AmountBox.Text = amt.ToString("0.##", CultureInfo.InvariantCulture);
        if (_tailorOrderId is { } to && to > 0 && string.IsNullOrWhiteSpace(RemarksBox.Text))
            RemarksBox.Text = "Tailor due";
    }

    private void EnsureParty(int id)
    {
        if (_parties.Any(x => x.Id == id))
            return;
        var c = Session.Catalog.Customers().FirstOrDefault(x => x.CustomerId == id);
        if (c is null)
            return;
        _parties.Add(new PartyItem
        {
            Id = c.CustomerId,
            Name = c.CustomerName,
            Mobile = c.Mobile,
            Due = Session.Admin.CustomerDue(id)
        });
        // Rebinding makes the added entry appear in the combo's items.
        BindParties("", open: false);
    }

    private void LoadParties()
    {
        var raw = _kind == "collection"
            ? Session.Admin.CustomersWithDue()
            : Session.Admin.SuppliersWithDue();
        _parties = raw.Select(x => new PartyItem
        {
            Id = x.Id,
            Name = x.Name,
            Mobile = x.Mobile,
            Due = x.Due
        }).ToList();
        BindParties("", open: false);
        PartyBox.SelectedItem = _blank;
    }

    private void BindParties(string? query, bool open)
    {
        // Re-entrancy guard: a bind requested while another is running is dropped, not queued.
        if (_partyBusy) return;
        _partyBusy = true;
        try
        {
            BindPartiesCore(query, open);
        }
        finally
        {
            _partyBusy = false;
        }
    }

    private void BindPartiesCore(string? query, bool open)
    {
        // Selection and typed text are captured before ItemsSource is replaced, because replacing
        // it can clear both.
        var keep = PartyBox.SelectedItem as PartyItem;
        var keepId = keep?.Id ?? 0;
        var typed = PartyBox.Text;
        var q = (query ?? "").Trim();
        IEnumerable<PartyItem> src = _parties;
        // A query equal to "Select" counts as no filter; otherwise a party matches on name, mobile
        // or display text, ignoring case, so "017" finds a party by mobile.
        if (q.Length > 0 && !q.Equals(_blank.Name, StringComparison.OrdinalIgnoreCase))
            src = src.Where(x =>
                (x.Name ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (x.Mobile ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.Display.Contains(q, StringComparison.OrdinalIgnoreCase));

        var list = new List<PartyItem> { _blank };
        list.AddRange(src);
        PartyBox.ItemsSource = list;

        // The earlier pick is found again by Id; if filtering removed it, the selection is cleared
        // and the typed text put back so the user's input is not lost.
        var restore = keepId > 0
            ? list.FirstOrDefault(x => x.Id == keepId)
            : null;
        if (restore is not null)
            PartyBox.SelectedItem = restore;
        else
        {
            PartyBox.SelectedItem = null;
            PartyBox.Text = typed;
        }

        // The dropdown opens only when the filter leaves at least one real party besides the
        // placeholder.
        if (open && q.Length > 0 && list.Count > 1)
            PartyBox.IsDropDownOpen = true;
    }

    private void Party_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Skipped during construction, during a bind, when keyboard handling suppresses filtering,
        // or when the text already equals the selected item, so choosing an item doesn't
        // re-filter.
        if (!_ready || _partyBusy || EditableComboBoxKeyboard.ShouldSuppressTextFilter(PartyBox)) return;
        if (ComboSearchHelper.TextMatchesSelectedItem(PartyBox)) return;
        var text = PartyBox.Text ?? "";
        BindParties(text, text.Trim().Length > 0 && !text.Equals(_blank.Name, StringComparison.OrdinalIgnoreCase));
    }

    private void Party_OnDropDownOpened(object sender, EventArgs e)
    {
        if (!_ready || _partyBusy) return;
        var typed = (PartyBox.Text ?? "").Trim();
        // Opening with empty text, placeholder text or an already resolved party shows the full,
        // unfiltered list.
        if (typed.Length == 0 || typed.Equals(_blank.Name, StringComparison.OrdinalIgnoreCase) || GetPartyId() > 0)
            BindParties("", open: false);
    }

    private void Party_OnLostFocus(object sender, RoutedEventArgs e)
    {
        // Focus moving into the open dropdown must not snap the selection; DropDownClosed snaps
        // later.
        if (PartyBox.IsDropDownOpen) return;
        SnapParty();
    }

    private void Party_OnDropDownClosed(object sender, EventArgs e) => SnapParty();

    /// <summary>
    /// Resets the list to unfiltered and selects the party resolved from the text, or the
    /// placeholder when the text is blank or "Select"; unmatched text is left as typed.
    /// </summary>
    private void SnapParty()
    {
        if (!_ready || _partyBusy) return;
        var id = GetPartyId();
        _partyBusy = true;
        try
        {
            // The Core method is called directly because _partyBusy is already set here and
            // BindParties would return at once.
            BindPartiesCore("", open: false);
            if (id > 0)
                PartyBox.SelectedItem = _parties.FirstOrDefault(x => x.Id == id) ?? _blank;
            else if (string.IsNullOrWhiteSpace(PartyBox.Text) ||
                     PartyBox.Text.Equals(_blank.Name, StringComparison.OrdinalIgnoreCase))
                PartyBox.SelectedItem = _blank;
        }
        finally
        {
            _partyBusy = false;
        }

        RefreshDue();
    }

    private void Party_OnChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _partyBusy) return;
        // Highlight changes while the list is open are ignored; closing the list snaps the
        // selection instead.
        if (PartyBox.IsDropDownOpen) return;
        if (PartyBox.SelectedItem is PartyItem picked && picked.Id > 0)
        {
            _partyBusy = true;
            try
            {
                // A party picked from a filtered list is reselected by Id after the items are
                // reset to the full list.
                BindPartiesCore("", open: false);
                PartyBox.SelectedItem = _parties.FirstOrDefault(x => x.Id == picked.Id);
            }
            finally
            {
                _partyBusy = false;
            }
        }
        RefreshDue();
    }

    /// <summary>
    /// The selected item wins; otherwise the trimmed text must equal exactly one party's name or
    /// display text, ignoring case. Two parties with the same name give 0.
    /// </summary>
    private int GetPartyId()
    {
        if (PartyBox.SelectedItem is PartyItem p && p.Id > 0) return p.Id;
        var typed = (PartyBox.Text ?? "").Trim();
        if (typed.Length == 0 || typed.Equals(_blank.Name, StringComparison.OrdinalIgnoreCase)) return 0;
        var found = _parties.Where(x =>
            string.Equals(x.Name, typed, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Display, typed, StringComparison.OrdinalIgnoreCase)).ToList();
        return found.Count == 1 ? found[0].Id : 0;
    }

    private void RefreshDue()
    {
        if (_kind == "expense") { DueText.Text = ""; return; }
        var id = GetPartyId();
        if (id <= 0)
        {
            // With no parties loaded, nothing is due; with parties but none chosen, a zero due is
            // shown.
            DueText.Text = _parties.Count == 0
                ? _kind == "collection" ? "No customer dues to collect." : "No supplier dues to pay."
                : "Due: ৳ 0.00";
            return;
        }

        // The due is read fresh from the service, not from the list's cached Due.
        var due = _kind == "collection" ? Session.Admin.CustomerDue(id) : Session.Admin.SupplierDue(id);
        DueText.Text = $"Due: ৳ {due:N2}";
        // The amount is filled with the due only when the box is empty or "0", so a typed amount
        // is never overwritten.
        if (due > 0 && (string.IsNullOrWhiteSpace(AmountBox.Text) || AmountBox.Text == "0"))
            AmountBox.Text = due.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private void Reload()
    {
        if (_kind == "expense")
        {
            // Only expense rows carry ExpenseId, which printing looks up; receipt and payment rows
            // leave it 0.
            var rows = Session.Admin.Expenses().Select(x => new ExpenseRow
            {
                ExpenseId = x.ExpenseId,
                Date = x.Date.ToString("dd-MM-yyyy"),
                Party = x.Title,
                Amount = x.Amount.ToString("N2"),
                Remarks = x.Remarks ?? "—"
            }).ToList();
            Grid.ItemsSource = rows;
            EmptyText.Text = rows.Count == 0 ? "No entries yet." : "";
            return;
        }

        // Receipts and payments reuse ExpenseRow; Party shows the customer or supplier name, or
        // "—" when there is none.
        List<ExpenseRow> partyRows;
        if (_kind == "collection")
        {
            partyRows = Session.Admin.Receipts().Select(x => new ExpenseRow
            {
                Date = x.Date.ToString("dd-MM-yyyy"),
                Party = x.Customer?.CustomerName ?? "—",
                Amount = x.Amount.ToString("N2"),
                Remarks = x.Remarks ?? "—"
            }).ToList();
        }
        else
        {
            partyRows = Session.Admin.Payments().Select(x => new ExpenseRow
            {
                Date = x.Date.ToString("dd-MM-yyyy"),
                Party = x.Supplier?.SupplierName ?? "—",
                Amount = x.Amount.ToString("N2"),
                Remarks = x.Remarks ?? "—"
            }).ToList();
        }

        Grid.ItemsSource = partyRows;
        EmptyText.Text = partyRows.Count == 0 ? "No entries yet." : "";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A failed parse leaves amt at 0, and that value is passed on unchanged.
        _ = decimal.TryParse(AmountBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var amt);
        var date = DateBox.SelectedDate ?? DateTime.Today;
        var partyId = GetPartyId();
        ServiceResult result;

        if (_kind == "collection")
        {
            // Customer pays → reduce tailor due first.
            var applied = partyId > 0
                ? Session.Tailor.ApplyCollection(partyId, amt, _tailorOrderId)
                : 0m;
            // The remainder after tailor dues, rounded to 2 places and never negative. With amt
            // 1000: if 600 is applied, 400 is saved as a receipt; if all 1000 is applied, no
            // receipt is made.
            var extra = decimal.Round(Math.Max(0, amt - applied), 2);
            if (applied > 0 && extra <= 0)
            {
                result = ServiceResult.Ok($"Collected ৳ {applied:N2} against tailor due.");
            }
            else if (extra > 0)
            {
                // Only the remainder goes on the receipt, so the part already applied to tailor
                // dues is not recorded twice.
                result = Session.Admin.SaveReceipt(new Receipt
                {
                    CustomerId = partyId > 0 ? partyId : null,
                    Amount = extra,
                    Date = date,
                    Remarks = RemarksBox.Text,
                    UserId = Session.CurrentUser?.UserId
                });
            }
            else
            {
                // No parked tailor due and no partial — normal cash-in receipt.
                result = Session.Admin.SaveReceipt(new Receipt
                {
                    CustomerId = partyId > 0 ? partyId : null,
                    Amount = amt,
                    Date = date,
                    Remarks = RemarksBox.Text,
                    UserId = Session.CurrentUser?.UserId
                });
            }

            // The combined message replaces the receipt's own message only when the receipt saved
            // and both parts occurred.
            if (result.Success && applied > 0 && extra > 0)
                result = ServiceResult.Ok($"Collected ৳ {applied:N2} tailor due and ৳ {extra:N2} receipt.");
        }
        else if (_kind == "payment")
        {
            result = Session.Admin.SavePayment(new Payment
            {
                SupplierId = partyId > 0 ? partyId : null,
                Amount = amt,
                Date = date,
                Remarks = RemarksBox.Text,
                UserId = Session.CurrentUser?.UserId
            });
        }
        else
        {
            result = Session.Admin.SaveExpense(new Expense
            {
                Title = TitleBox.Text,
                Amount = amt,
                Date = date,
                Remarks = RemarksBox.Text,
                UserId = Session.CurrentUser?.UserId
            });
        }

        MessageText.Text = result.Message;
        // Teal text for success, red for failure.
        MessageText.Foreground = new SolidColorBrush(
            result.Success ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
        if (!result.Success) return;
        AmountBox.Text = "";
        RemarksBox.Text = "";
        TitleBox.Text = "";
        Reload();
        if (_kind != "expense")
        {
            var keepId = partyId;
            // Parties are reloaded because dues changed; a party whose due reached zero drops out
            // and falls back to the placeholder.
            LoadParties();
            PartyBox.SelectedItem = _parties.FirstOrDefault(x => x.Id == keepId) ?? _blank;
        }
        RefreshDue();
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click printing applies only in expense mode, the only mode whose rows carry an
        // id.
        if (_kind != "expense") return;
        PrintSelectedExpense();
    }

    private void Print_Click(object sender, RoutedEventArgs e) => PrintSelectedExpense();

    private void PrintSelectedExpense()
    {
        if (_kind != "expense") return;
        if (Grid.SelectedItem is not ExpenseRow row)
        {
            MessageText.Text = "প্রিন্টের জন্য তালিকা থেকে একটি Expense সিলেক্ট করুন।";
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            return;
        }

        // The expense is re-fetched by id, so the voucher uses stored data rather than the grid's
        // formatted strings.
        var expense = Session.Admin.GetExpense(row.ExpenseId);
        if (expense is null)
        {
            MessageText.Text = "Expense খুঁজে পাওয়া যায়নি।";
            MessageText.Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
            return;
        }

        MessageText.Text = "";
        InvoiceWindow.ShowReceipt(Window.GetWindow(this), SlipPrint.FromExpense(expense));
    }

    public sealed class PartyItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string? Mobile { get; set; }
        public decimal Due { get; set; }
        /// <summary>
        /// The placeholder shows only its name; other parties append their due, as in "Name  ·  ৳
        /// 1,250.00".
        /// </summary>
        public string Display => Id == 0 ? Name : $"{Name}  ·  ৳ {Due:N2}";
    }

    /// <summary>
    /// Row shape shared by all three grids, with values already formatted as text (dd-MM-yyyy
    /// dates, N2 amounts).
    /// </summary>
    private sealed class ExpenseRow
    {
        public int ExpenseId { get; set; }
        public string Date { get; set; } = "";
        public string Party { get; set; } = "";
        public string Amount { get; set; } = "";
        public string Remarks { get; set; } = "";
    }
}
