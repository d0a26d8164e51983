/*
 * Records manual cash-in and cash-out entries and shows today's cash-in-hand figures above a list
 * of past entries. Reload takes a snapshot and the manual movements from Session.Cash, maps them
 * to display-only Row objects and binds them to the grid. Save_Click checks the amount and saves
 * through the same service. It reloads and clears the inputs only when the save succeeds, so a
 * failed save keeps what the user typed.
 */
using DorneLor.Ui;
using POS.Core.Enums;
using POS.Data.Services;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorneLor.Pages.Admin;

public partial class CashInOutPage : UserControl
{
    public CashInOutPage()
    {
        InitializeComponent();
        DateBox.SelectedDate = DateTime.Today;
        Reload();
    }

    private void Reload()
    {
        CashService.CashSnapshot snapshot = Session.Cash.GetTodaySnapshot();
        HandText.Text = $"হাতে নগদ (আজ): ৳ {snapshot.CashInHand:N2}   ·   Opening ৳ {snapshot.Opening:N2}   ·   Today net ৳ {snapshot.TodayNet:N2}";
        // The 200 is passed straight to the service, and a null remark is shown as a dash.
        var rows = Session.Cash.ListManualMovements(200)
            .Select(x => new Row
            {
                Date = x.MovementDate.ToString("dd-MM-yyyy HH:mm"),
                Type = x.Kind == CashMovementKind.CashIn ? "Cash In" : "Cash Out",
                Amount = x.Amount.ToString("N2"),
                Remarks = x.Remarks ?? "—"
            })
            .ToList();
        Grid.ItemsSource = rows;
        EmptyText.Text = rows.Count == 0 ? "No cash in/out entries yet." : "";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Invariant culture with NumberStyles.Any reads a comma as the group separator and a dot
        // as the decimal point, so "1,250.50" parses as 1250.50.
        if (!decimal.TryParse(AmountBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount))
        {
            ShowMessage("Enter a valid amount.", false);
            return;
        }

        // Index 0 is the first ComboBox item, Cash In, and any other index is saved as cash out.
        bool isIn = TypeBox.SelectedIndex == 0;
        // A cleared date picker falls back to today.
        var date = DateBox.SelectedDate ?? DateTime.Today;
        var result = Session.Cash.SaveManualMovement(isIn, amount, date, RemarksBox.Text, Session.CurrentUser?.UserId);
        ShowMessage(result.Message, result.Success);
        if (!result.Success)
        {
            return;
        }

        AmountBox.Text = "";
        RemarksBox.Text = "";
        Reload();
    }

    private void ShowMessage(string text, bool ok)
    {
        MessageText.Text = text;
        MessageText.Foreground = new SolidColorBrush(ok ? Color.FromRgb(15, 118, 110) : Color.FromRgb(185, 28, 28));
    }

    private sealed class Row
    {
        public string Date { get; set; } = "";
        public string Type { get; set; } = "";
        public string Amount { get; set; } = "";
        public string Remarks { get; set; } = "";
    }
}
