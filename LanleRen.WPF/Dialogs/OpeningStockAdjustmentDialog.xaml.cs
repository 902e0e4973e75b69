/*
 * Lets the user enter the day's opening cash and fine gold and fine silver stock. It writes these
 * as one new OpeningBalances row, together with raw gold and silver figures that are set only by
 * the constructor. The constructor stores every starting value in the public properties and shows
 * cash with two decimals and the two fine weights with three. Shared focus handlers select a box's
 * whole text on entry and turn Enter into a move to the next control. Saving parses the three
 * boxes and writes the row through Dapper; only if that succeeds does it show a toast and set
 * DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dapper;
using LanleRen.Core.Database;

namespace LanleRen.WPF.Dialogs
{
    public partial class OpeningStockAdjustmentDialog : Window
    {
        /// <summary>
        /// The caller reads these after the dialog closes. Save overwrites cash and the two fine
        /// stocks, while the four raw values keep their constructor values.
        /// </summary>
        public decimal CashBalance { get; private set; }
        public decimal FineGoldStock { get; private set; }
        public decimal FineSilverStock { get; private set; }
        public decimal RawGoldStock { get; private set; }
        public decimal RawGoldFine { get; private set; }
        public decimal RawSilverStock { get; private set; }
        public decimal RawSilverFine { get; private set; }

        public OpeningStockAdjustmentDialog(decimal cash = 0, decimal fineGold = 0, decimal fineSilver = 0, decimal rawGold = 0, decimal rawGoldFine = 0, decimal rawSilver = 0, decimal rawSilverFine = 0)
        {
            InitializeComponent();
            CashBalance = cash;
            FineGoldStock = fineGold;
            FineSilverStock = fineSilver;
            RawGoldStock = rawGold;
            RawGoldFine = rawGoldFine;
            RawSilverStock = rawSilver;
            RawSilverFine = rawSilverFine;

            TxtCashBalance.Text = cash.ToString("F2");
            TxtFineGoldStock.Text = fineGold.ToString("F3");
            TxtFineSilverStock.Text = fineSilver.ToString("F3");
        }

        private void FormInput_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox txt) txt.SelectAll();
        }

        private void WeightInput_LostFocus(object sender, RoutedEventArgs e)
        {
            // Text that does not parse is left as typed. A parsed value is rewritten with three
            // decimals, so 12.5 becomes 12.500.
            if (sender is TextBox txt && decimal.TryParse(txt.Text, out decimal val))
            {
                txt.Text = val.ToString("F3");
            }
        }

        private void FormInput_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a click into a box that does not yet have focus is consumed. It focuses the box
            // and selects all, and marking it handled stops the box's own click handling from
            // replacing that selection with a caret.
            if (sender is TextBox txt && !txt.IsKeyboardFocusWithin)
            {
                txt.Focus();
                txt.SelectAll();
                e.Handled = true;
            }
        }

        private void FormInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking Enter handled stops the textbox and any later handler from acting on it,
                // and focus moves to the next tab stop instead.
                e.Handled = true;
                if (sender is UIElement element)
                {
                    element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
            }
        }

        private void SaveBalances_Click(object sender, RoutedEventArgs e)
        {
            // A box that fails to parse yields zero, and zero is then saved as that balance.
            decimal.TryParse(TxtCashBalance.Text, out decimal cash);
            decimal.TryParse(TxtFineGoldStock.Text, out decimal fineGold);
            decimal.TryParse(TxtFineSilverStock.Text, out decimal fineSilver);

            // The properties are set before the insert, so after a failed save they already hold
            // the new values even though no row was stored.
            CashBalance = cash;
            FineGoldStock = fineGold;
            FineSilverStock = fineSilver;

            try
            {
                using var conn = DatabaseContext.GetConnection();
                string sql = @"
                    INSERT INTO OpeningBalances (BalanceDate, CashBalance, FineGoldStock, FineSilverStock, RawGoldStock, RawGoldFine, RawSilverStock, RawSilverFine)
                    VALUES (@BalanceDate, @CashBalance, @FineGoldStock, @FineSilverStock, @RawGoldStock, @RawGoldFine, @RawSilverStock, @RawSilverFine)";
                // BalanceDate is today's local date as yyyy-MM-dd text. Each save inserts another
                // row and does not update an existing one.
                conn.Execute(sql, new
                {
                    BalanceDate = DateTime.Now.ToString("yyyy-MM-dd"),
                    CashBalance = cash,
                    FineGoldStock = fineGold,
                    FineSilverStock = fineSilver,
                    RawGoldStock = RawGoldStock,
                    RawGoldFine = RawGoldFine,
                    RawSilverStock = RawSilverStock,
                    RawSilverFine = RawSilverFine
                });
            }
            catch (Exception ex)
            {
                // Nothing was stored, so the dialog stays open to retry or cancel.
                MessageBox.Show("Opening balances could not be saved: " + ex.Message, "Save Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Universal non-blocking transient premium toast notification (Self-healing auto-close in 1.8 seconds)
            NotificationToast.ShowToast(this.Owner, "Opening Balances Saved! ⚙️", "Daily opening cash & fine metal stock balances updated.");

            // Setting DialogResult closes a modally shown dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
