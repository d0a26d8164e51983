/*
 * A modal dialog shows one party's current due and its list of transaction cards. The static Show
 * method builds it and picks its owner window.
 */
using System.Windows;
using System.Windows.Media;
using POS.Core.Models;

namespace DorneLor.Windows;

public partial class DueHistoryWindow : Window
{
    public DueHistoryWindow(string kind, DueParty party, IReadOnlyList<DueTransactionCard> cards)
    {
        InitializeComponent();
        Title = party.Name;
        KindText.Text = kind;
        NameText.Text = party.Name;
        MobileText.Text = string.IsNullOrWhiteSpace(party.Mobile) ? "" : party.Mobile;
        DueText.Text = "Current due  ৳ " + party.Due.ToString("N2");
        // A kind starting with "Pay", matched ignoring case, gets one colour; every other kind
        // gets the other.
        DueText.Foreground = new SolidColorBrush(
            kind.StartsWith("Pay", StringComparison.OrdinalIgnoreCase)
                ? Color.FromRgb(0xB9, 0x1C, 0x1C)
                : Color.FromRgb(0x0F, 0x76, 0x6E));

        CardList.ItemsSource = cards;
        // An empty card list shows the empty-state text instead.
        EmptyText.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public static void Show(Window? owner, string kind, DueParty party,
        IReadOnlyList<DueTransactionCard> cards)
    {
        var win = new DueHistoryWindow(kind, party, cards)
        {
            Owner = owner ?? Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive)
        };
        win.ShowDialog();
    }
}
