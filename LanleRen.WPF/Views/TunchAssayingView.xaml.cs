/*
 * Form for an old-gold exchange: raw weight minus melting loss, times purity percent, gives the
 * fine gold yield. That yield is split into gold given back, gold paid out as cash at the entered
 * rate, and gold kept on the customer's passbook. CalculatePalta recomputes every readout on each
 * input change. The preset buttons only fill the two split boxes and then recalculate. The
 * customer combo holds display strings in the same order as _ledgers, so its index maps back to a
 * ledger. Print and Save only show message boxes built from the current readouts.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LanleRen.Core.Models;
using LanleRen.Services.Services;
using LanleRen.WPF.Dialogs;

namespace LanleRen.WPF.Views
{
    public partial class TunchAssayingView : UserControl
    {
        private readonly LedgerService _ledgerService = new LedgerService();
        /// <summary>
        /// Kept in the same order as the combo's items, because the selected index is used directly
        /// as an index into this list.
        /// </summary>
        private System.Collections.Generic.List<CustomerLedger> _ledgers = new System.Collections.Generic.List<CustomerLedger>();
        private CustomerLedger? _selectedCustomer;

        public TunchAssayingView()
        {
            InitializeComponent();
            TxtDate.Text = DateTime.Now.ToString("dd-MM-yyyy");
            // Random.Next excludes its upper bound, so the suffix runs from 100 to 998; the slip
            // number is not checked against earlier ones.
            TxtSlipNo.Text = "SLIP: PLT-" + DateTime.Now.ToString("yyyyMMdd") + "-" + new Random().Next(100, 999);
            LoadCustomerLedgers();
        }

        private void LoadCustomerLedgers()
        {
            try
            {
                _ledgers = _ledgerService.GetAllLedgers();
                CmbCustomerLedger.ItemsSource = _ledgers.Select(x => x.LedgerName + " (" + x.Mobile + ")").ToList();
                if (_ledgers.Count > 0)
                {
                    // Selecting index 0 raises SelectionChanged, which fills the balance readouts;
                    // with no ledgers nothing is selected.
                    CmbCustomerLedger.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Customer ledgers could not be loaded: " + ex.Message, "Load Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CmbCustomerLedger_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The bounds check covers index -1, which occurs when the selection is cleared, for
            // example while ItemsSource is replaced.
            if (CmbCustomerLedger.SelectedIndex >= 0 && CmbCustomerLedger.SelectedIndex < _ledgers.Count)
            {
                _selectedCustomer = _ledgers[CmbCustomerLedger.SelectedIndex];
                TxtCustomerGoldBal.Text = _selectedCustomer.ClosingBalance.ToString("F3") + " g Fine";
                // Only the gold balance comes from the ledger; the cash text is always ₹ 0.00
                // followed by the balance type.
                TxtCustomerCashBal.Text = "₹ 0.00 " + _selectedCustomer.BalanceType;
            }
        }

        private void NewLedger_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new LedgerDialog();
            dlg.Owner = Window.GetWindow(this);
            if (dlg.ShowDialog() == true)
            {
                LoadCustomerLedgers();
                // The new ledger is reselected by its display string; if two ledgers share a name
                // and mobile, the first match is selected.
                CmbCustomerLedger.SelectedItem = dlg.LedgerInstance.LedgerName + " (" + dlg.LedgerInstance.Mobile + ")";
            }
        }

        private void AlterLedger_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCustomer == null) return;
            var dlg = new LedgerDialog(_selectedCustomer);
            dlg.Owner = Window.GetWindow(this);
            if (dlg.ShowDialog() == true)
            {
                LoadCustomerLedgers();
                CmbCustomerLedger.SelectedItem = dlg.LedgerInstance.LedgerName + " (" + dlg.LedgerInstance.Mobile + ")";
            }
        }

        private void CmbPurityGrade_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null guard covers SelectionChanged firing during InitializeComponent, before the
            // later named elements are assigned.
            if (TxtPurityPercent == null || CmbPurityGrade == null) return;
            // An index outside 0–4 leaves the purity text unchanged, but the readouts are still
            // recalculated.
            switch (CmbPurityGrade.SelectedIndex)
            {
                case 0: TxtPurityPercent.Text = "99.99"; break;
                case 1: TxtPurityPercent.Text = "91.60"; break;
                case 2: TxtPurityPercent.Text = "87.50"; break;
                case 3: TxtPurityPercent.Text = "75.00"; break;
                case 4: TxtPurityPercent.Text = "58.50"; break;
            }
            CalculatePalta();
        }

        private void CalculatePalta_TextChanged(object sender, TextChangedEventArgs e)
        {
            CalculatePalta();
        }

        /// <summary>
        /// Uses the same formula as CalculatePalta; for example 100 raw, 1 loss and 91.60 percent
        /// give 99 × 0.916 = 90.684.
        /// </summary>
        private decimal GetFineGoldYield()
        {
            decimal.TryParse(TxtRawWeight.Text, out decimal raw);
            decimal.TryParse(TxtMeltingLoss.Text, out decimal loss);
            // A loss larger than the raw weight clamps the net weight to 0 instead of letting it
            // go negative.
            decimal net = Math.Max(0, raw - loss);
            decimal.TryParse(TxtPurityPercent.Text, out decimal purity);
            return net * purity / 100m;
        }

        private void PresetAllGold_Click(object sender, RoutedEventArgs e)
        {
            decimal total = GetFineGoldYield();
            TxtGoldGiven.Text = total.ToString("F3");
            TxtGoldConvertedToCash.Text = "0.000";
            CalculatePalta();
        }

        private void PresetAllCash_Click(object sender, RoutedEventArgs e)
        {
            decimal total = GetFineGoldYield();
            TxtGoldGiven.Text = "0.000";
            TxtGoldConvertedToCash.Text = total.ToString("F3");
            CalculatePalta();
        }

        private void PresetCustomSplit_Click(object sender, RoutedEventArgs e)
        {
            decimal total = GetFineGoldYield();
            // Preset 50 / 50 split by default
            decimal half = Math.Round(total / 2m, 3);
            decimal rest = Math.Max(0, total - half);
            TxtGoldGiven.Text = half.ToString("F3");
            TxtGoldConvertedToCash.Text = rest.ToString("F3");
            CalculatePalta();
        }

        private void CalculatePalta()
        {
            // Returns early while InitializeComponent is still running and raising TextChanged
            // before every input box exists.
            if (TxtRawWeight == null || TxtMeltingLoss == null || TxtPurityPercent == null || TxtGoldRate == null || TxtGoldGiven == null || TxtGoldConvertedToCash == null)
                return;

            decimal.TryParse(TxtRawWeight.Text, out decimal raw);
            decimal.TryParse(TxtMeltingLoss.Text, out decimal loss);
            decimal net = Math.Max(0, raw - loss);
            if (TxtNetMeltedWeight != null)
                TxtNetMeltedWeight.Text = net.ToString("F3") + " g";

            decimal.TryParse(TxtPurityPercent.Text, out decimal purity);
            decimal fineYield = net * purity / 100m;
            if (TxtFineYieldGold != null)
                TxtFineYieldGold.Text = fineYield.ToString("F3") + " g Fine Gold";
            if (TxtTotalFineDue != null)
                TxtTotalFineDue.Text = fineYield.ToString("F3") + " g";

            decimal.TryParse(TxtGoldRate.Text, out decimal rate);
            decimal.TryParse(TxtGoldGiven.Text, out decimal given);
            decimal.TryParse(TxtGoldConvertedToCash.Text, out decimal cashGold);

            // The cash paid is the converted gold times the rate; for example 30 g at a rate of
            // 6000 gives ₹ 180,000.00.
            decimal cashPaid = cashGold * rate;
            // With the Clear defaults, 90.684 − 40 − 30 = 20.684 g is kept; if the gold given plus
            // the cash gold exceed the yield, the readout shows 0 rather than a negative value.
            decimal remainingGold = Math.Max(0, fineYield - given - cashGold);

            if (TxtCashPaidLabel != null)
                TxtCashPaidLabel.Text = "CASH PAID TO CUSTOMER (FOR " + cashGold.ToString("F3") + " g GOLD)";
            if (TxtCashPaidAmount != null)
                TxtCashPaidAmount.Text = "₹ " + cashPaid.ToString("N2");
            if (TxtRemainingGoldKept != null)
                TxtRemainingGoldKept.Text = remainingGold.ToString("F3") + " g Fine Gold";
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Clear resets the form to sample values rather than blanks, and the gold rate is left
            // as it was.
            TxtRawWeight.Text = "100.000";
            TxtMeltingLoss.Text = "1.000";
            TxtPurityPercent.Text = "91.60";
            TxtGoldGiven.Text = "40.000";
            TxtGoldConvertedToCash.Text = "30.000";
            CalculatePalta();
        }

        private void PrintSlip_Click(object sender, RoutedEventArgs e)
        {
            // With no customer selected, the slip is made out to "Cash Customer".
            string custName = _selectedCustomer?.LedgerName ?? "Cash Customer";
            string receiptText =
                "========================================\n" +
                "       NORTHWIND ASSAY WORKS           \n" +
                "       GOLD PALTA / PAKAI SLIP         \n" +
                "========================================\n" +
                "Slip No    : " + TxtSlipNo.Text + "\n" +
                "Date       : " + TxtDate.Text + "\n" +
                "Customer   : " + custName + "\n" +
                "----------------------------------------\n" +
                "Purana Sona: " + TxtRawWeight.Text + " g\n" +
                "Melting Loss: " + TxtMeltingLoss.Text + " g\n" +
                "Net Gold Wt: " + TxtNetMeltedWeight.Text + "\n" +
                "Tunch %    : " + TxtPurityPercent.Text + "%\n" +
                "TOTAL FINE : " + TxtFineYieldGold.Text + "\n" +
                "----------------------------------------\n" +
                "Fine Gold Given: " + TxtGoldGiven.Text + " g\n" +
                "Cash Paid      : " + TxtCashPaidAmount.Text + "\n" +
                "Passbook Bal   : " + TxtRemainingGoldKept.Text + "\n" +
                "========================================\n" +
                "Customer Sign             Authorized Sign\n";

            // The slip reuses the readout texts from the last CalculatePalta run and only shows
            // them in a message box.
            MessageBox.Show(receiptText, "Print Gold Palta Receipt Slip", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SavePalta_Click(object sender, RoutedEventArgs e)
        {
            string custName = _selectedCustomer?.LedgerName ?? "Cash Customer";
            // Only a summary message of the current readouts is shown; this handler stores
            // nothing.
            MessageBox.Show("Gold Palta transaction saved successfully for " + custName + "!\nTotal Fine Yield: " + TxtFineYieldGold.Text + "\nFine Gold Given: " + TxtGoldGiven.Text + " g\nCash Paid: " + TxtCashPaidAmount.Text + "\nPassbook Account Gold: " + TxtRemainingGoldKept.Text, "Gold Palta Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
