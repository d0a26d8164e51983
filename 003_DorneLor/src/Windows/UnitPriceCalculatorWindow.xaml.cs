/*
 * Dialog that divides a box price by a piece count to get a per-piece price, with a preview
 * updated as the user types. TryCalculate shows it modally and copies PieceCount and PricePerPiece
 * out only when DialogResult ends true. Use_Click sets both properties just before that result.
 * TryCompute holds the validation shared by the live preview and the final check.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace DorneLor.Windows
{
    public partial class UnitPriceCalculatorWindow : Window
    {
        public decimal PieceCount { get; private set; }
        public decimal PricePerPiece { get; private set; }

        public UnitPriceCalculatorWindow()
        {
            InitializeComponent();
            BoxPriceBox.TextChanged += (_, _) => RefreshPerPiece();
            PcsBox.TextChanged += (_, _) => RefreshPerPiece();
            Loaded += (_, _) =>
            {
                BoxPriceBox.Focus();
                BoxPriceBox.SelectAll();
            };
        }

        public static bool TryCalculate(Window owner, out decimal pieceCount, out decimal pricePerPiece)
        {
            var win = new UnitPriceCalculatorWindow { Owner = owner };
            if (win.ShowDialog() == true)
            {
                pieceCount = win.PieceCount;
                pricePerPiece = win.PricePerPiece;
                return true;
            }
            pieceCount = 0;
            pricePerPiece = 0;
            return false;
        }

        private void RefreshPerPiece()
        {
            if (TryCompute(out var unit))
                PerPieceText.Text = unit.ToString("0.##", CultureInfo.InvariantCulture);
            else
                PerPieceText.Text = "—";
        }

        /// <summary>
        /// A box price of zero is allowed, but the piece count must be positive, which rules out
        /// dividing by zero. For example, 100 over 3 gives 33.333…, which rounds to 33.33, and 1
        /// over 8 gives 0.125, which rounds away from zero to 0.13.
        /// </summary>
        private bool TryCompute(out decimal perPiece)
        {
            perPiece = 0;
            if (!decimal.TryParse(BoxPriceBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var boxPrice)
                || boxPrice < 0)
                return false;
            if (!decimal.TryParse(PcsBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var pcs)
                || pcs <= 0)
                return false;
            perPiece = Math.Round(boxPrice / pcs, 2, MidpointRounding.AwayFromZero);
            return true;
        }

        /// <summary>
        /// Enter in the price box moves on to the piece count; Enter from any other sender runs the
        /// same path as the Use button.
        /// </summary>
        private void Field_OnEnter(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            e.Handled = true;
            if (sender == BoxPriceBox)
            {
                PcsBox.Focus();
                PcsBox.SelectAll();
            }
            else
                Use_Click(sender, e);
        }

        private void Use_Click(object sender, RoutedEventArgs e)
        {
            // The piece count is checked first so focus lands on the field that is actually wrong;
            // a TryCompute failure after this can only come from the box price.
            if (!decimal.TryParse(PcsBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var pcs) || pcs <= 0)
            {
                PcsBox.Focus();
                PcsBox.SelectAll();
                return;
            }

            if (!TryCompute(out var perPiece))
            {
                BoxPriceBox.Focus();
                BoxPriceBox.SelectAll();
                return;
            }

            PieceCount = pcs;
            PricePerPiece = perPiece;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
