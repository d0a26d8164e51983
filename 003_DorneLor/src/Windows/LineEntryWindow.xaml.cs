/*
 * Runs a modal dialog for entering a line item's quantity, rate and optional note. TryAsk builds
 * and shows it, then returns the entered values on OK, or on cancel hands back the values it was
 * given with a null note. Enter moves from quantity to rate (when rate changes are allowed), then
 * to the note (when shown), then confirms. Ok_Click validates the input and keeps the dialog open
 * until the quantity is positive.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using DorneLor.Ui;

namespace DorneLor.Windows
{
    public partial class LineEntryWindow
    {
        private readonly bool _canAdjustRate;
        private readonly bool _showDescription;
        /// <summary>
        /// This is the incoming rate, used in place of any typed rate when rate changes are off.
        /// </summary>
        private readonly decimal _masterRate;

        public decimal Qty { get; private set; }
        public decimal Rate { get; private set; }
        /// <summary>Per-line note; null when blank.</summary>
        public string LineDescription { get; private set; }

        public LineEntryWindow(string itemName, decimal qty, decimal rate, bool canAdjustRate, bool showDescription)
        {
            InitializeComponent();
            _masterRate = rate;
            _canAdjustRate = canAdjustRate;
            _showDescription = showDescription;
            ItemNameText.Text = itemName;
            // "0.##" with the invariant culture shows 2.50 as "2.5" and 3 as "3", matching the
            // invariant parsing in Ok_Click.
            QtyBox.Text = qty.ToString("0.##", CultureInfo.InvariantCulture);
            RateBox.Text = rate.ToString("0.##", CultureInfo.InvariantCulture);
            RateBox.IsReadOnly = !canAdjustRate;
            RateBox.IsEnabled = canAdjustRate;
            if (!canAdjustRate)
                RateBox.ToolTip = "Master sale price (rate change is off in shop setup).";
            DescriptionPanel.Visibility = showDescription ? Visibility.Visible : Visibility.Collapsed;

            // Focus waits for Loaded, so the starting quantity is selected and the first keystroke
            // replaces it.
            Loaded += (_, _) =>
            {
                QtyBox.Focus();
                QtyBox.SelectAll();
            };
        }

        /// <summary>
        /// Returns false with the input values echoed and a null note when the dialog is cancelled
        /// or closed without OK.
        /// </summary>
        public static bool TryAsk(Window owner, string itemName, decimal qty, decimal rate, bool canAdjustRate, bool showDescription,
            out decimal outQty, out decimal outRate, out string lineDescription)
        {
            var win = new LineEntryWindow(itemName, qty, rate, canAdjustRate, showDescription) { Owner = owner };
            if (win.ShowDialog() == true)
            {
                outQty = win.Qty;
                outRate = win.Rate;
                lineDescription = win.LineDescription;
                return true;
            }

            outQty = qty;
            outRate = rate;
            lineDescription = null;
            return false;
        }

        private void PriceCalculate_Click(object sender, RoutedEventArgs e)
        {
            // If the calculator is cancelled, both boxes keep their current text.
            if (!UnitPriceCalculatorWindow.TryCalculate(this, out var qty, out var unitPrice))
                return;

            QtyBox.Text = qty.ToString("0.##", CultureInfo.InvariantCulture);
            // With rate changes off, the calculator's unit price is discarded and the master rate
            // is shown again.
            if (_canAdjustRate)
                RateBox.Text = unitPrice.ToString("0.##", CultureInfo.InvariantCulture);
            else
                RateBox.Text = _masterRate.ToString("0.##", CultureInfo.InvariantCulture);

            QtyBox.Focus();
            QtyBox.SelectAll();
        }

        private void Qty_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            // Marking Enter handled stops it from reaching the default button or the text box
            // itself.
            e.Handled = true;
            if (_canAdjustRate)
            {
                RateBox.Focus();
                RateBox.SelectAll();
            }
            else if (_showDescription)
            {
                DescriptionBox.Focus();
                DescriptionBox.SelectAll();
            }
            else
            {
                // KeyEventArgs derives from RoutedEventArgs, so the key event can be passed
                // straight to Ok_Click.
                Ok_Click(sender, e);
            }
        }

        private void Rate_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            e.Handled = true;
            if (_showDescription)
            {
                DescriptionBox.Focus();
                DescriptionBox.SelectAll();
            }
            else
            {
                Ok_Click(sender, e);
            }
        }

        private void Description_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            e.Handled = true;
            Ok_Click(sender, e);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // NumberStyles.Any also accepts group separators, so "1,250" parses as 1250. A zero,
            // negative or unparseable quantity refocuses the box and leaves the dialog open.
            if (!decimal.TryParse(QtyBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
            {
                QtyBox.Focus();
                QtyBox.SelectAll();
                return;
            }

            decimal rate;
            if (_canAdjustRate)
            {
                // An unparseable or negative rate quietly becomes 0, so a zero rate is accepted.
                if (!decimal.TryParse(RateBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out rate) || rate < 0)
                    rate = 0;
            }
            else
            {
                rate = _masterRate;
            }

            Qty = qty;
            Rate = rate;
            // When the note panel is hidden, the note is always null.
            LineDescription = NormalizeDescription(_showDescription ? DescriptionBox.Text : null);
            // Setting DialogResult ends ShowDialog, which is how TryAsk gets its true result.
            DialogResult = true;
        }

        private static string NormalizeDescription(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            var t = text.Trim();
            // A 130-character note keeps its first 100 characters, with no ellipsis added.
            return t.Length <= 100 ? t : t.Substring(0, 100);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
