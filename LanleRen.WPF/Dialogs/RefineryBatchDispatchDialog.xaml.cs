/*
 * Lets the user pick raw gold or silver exchange deposits for one refinery melt batch, then hands
 * the picked records and their summed weights back to the caller. Toggling the metal rebuilds the
 * batch number, the title and the list of selectable entries from the matching record set. Each
 * list entry wraps a record with a change-notifying selection flag, and a selection change
 * recomputes the raw and fine totals shown in two text blocks. Confirming needs at least one pick
 * and an accepted stock password, then reads the totals back from those text blocks into the
 * public result properties. A print button sends a short slip with the same totals to the default
 * printer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanleRen.Core.Models;
using LanleRen.WPF.Services;

namespace LanleRen.WPF.Dialogs
{
    /// <summary>
    /// Wraps one record for the grid. IsSelected raises PropertyChanged only when the value
    /// actually changes, so setting the same value again triggers no recalculation.
    /// </summary>
    public class SelectableVaultEntry : INotifyPropertyChanged
    {
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public GoldExchangeRecord Record { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public partial class RefineryBatchDispatchDialog : Window
    {
        private IEnumerable<GoldExchangeRecord> _goldRecords;
        private IEnumerable<GoldExchangeRecord> _silverRecords;
        private bool _isSilver;
        private ObservableCollection<SelectableVaultEntry> _vaultEntries = new ObservableCollection<SelectableVaultEntry>();

        /// <summary>
        /// The caller reads these results after a true DialogResult. The two dispatched weights
        /// come from the displayed totals, and confirming sets ActualRefinedOutput to zero.
        /// </summary>
        public string BatchNo { get; private set; } = string.Empty;
        public List<GoldExchangeRecord> SelectedRecords { get; private set; } = new List<GoldExchangeRecord>();
        public decimal DispatchedRawWeight { get; private set; }
        public decimal DispatchedFineWeight { get; private set; }
        public decimal ActualRefinedOutput { get; private set; }
        public decimal NetProfitLossGrams { get; private set; }
        public decimal NetProfitLossAmount { get; private set; }
        public bool IsSilver => _isSilver;

        public RefineryBatchDispatchDialog(IEnumerable<GoldExchangeRecord> goldRecords, IEnumerable<GoldExchangeRecord> silverRecords, bool isSilver = false)
        {
            InitializeComponent();
            _goldRecords = goldRecords;
            _silverRecords = silverRecords;
            _isSilver = isSilver;

            if (_isSilver)
            {
                if (BtnRefineryCommodityToggle != null) BtnRefineryCommodityToggle.IsChecked = true;
            }
            else
            {
                if (BtnRefineryCommodityToggle != null) BtnRefineryCommodityToggle.IsChecked = false;
            }

            LoadMetalVaultEntries();
        }

        private void RefineryMetalMode_Changed(object sender, RoutedEventArgs e)
        {
            // The guard makes the handler do nothing if it fires before the toggle field is
            // assigned.
            if (BtnRefineryCommodityToggle == null) return;
            _isSilver = BtnRefineryCommodityToggle.IsChecked == true;
            LoadMetalVaultEntries();
        }

        private void LoadMetalVaultEntries()
        {
            string prefix = _isSilver ? "MELT-SILVER" : "MELT-GOLD";
            // The batch number is rebuilt on every mode switch with second precision
            // (prefix-yyyyMMdd-HHmmss), so batches of the same metal in one minute stay apart.
            BatchNo = $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}";
            if (TxtBatchNo != null) TxtBatchNo.Text = BatchNo;
            if (TxtTitle != null)
            {
                TxtTitle.Text = _isSilver
                    ? "🔥 IN-HOUSE SILVER REFINERY BATCH DISPATCH & PROFIT/LOSS"
                    : "🔥 IN-HOUSE GOLD REFINERY BATCH DISPATCH & PROFIT/LOSS";
            }

            // Clearing drops all earlier picks, so a metal switch starts with nothing selected and
            // both totals at zero.
            _vaultEntries.Clear();

            // Populate Raw entries from the records of the selected metal
            var recordsToUse = _isSilver ? _silverRecords : _goldRecords;
            if (recordsToUse != null)
            {
                foreach (var r in recordsToUse)
                {
                    // Include only un-dispatched raw Exchange deposits with positive RawWeight
                    if (r.RawWeight > 0 && !r.IsDispatchedToRefinery && r.TransactionType == "Exchange")
                    {
                        var entry = new SelectableVaultEntry { IsSelected = false, Record = r };
                        // Subscribing here lets a selection change made through the grid update
                        // the totals.
                        entry.PropertyChanged += Entry_PropertyChanged;
                        _vaultEntries.Add(entry);
                    }
                }
            }

            if (DgVaultEntries != null) DgVaultEntries.ItemsSource = _vaultEntries;
            RecalculateSelectedTotals();
        }

        private void Entry_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SelectableVaultEntry.IsSelected))
            {
                RecalculateSelectedTotals();
            }
        }

        private void Checkbox_Click(object sender, RoutedEventArgs e)
        {
            RecalculateSelectedTotals();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle: if every entry is selected, all are cleared; otherwise all are
            // selected. On an empty list All is true, so nothing changes. Each changed entry also
            // recalculates through Entry_PropertyChanged.
            bool allSelected = _vaultEntries.All(x => x.IsSelected);
            foreach (var v in _vaultEntries)
            {
                v.IsSelected = !allSelected;
            }
            RecalculateSelectedTotals();
        }

        /// <summary>
        /// Sums RawWeight and FineGold over the selected entries and shows them with three
        /// decimals. For example, picks of 10.5 g raw / 9.2 g fine and 4.25 g raw / 4.0 g fine show
        /// 14.750 g and 13.200 g.
        /// </summary>
        private void RecalculateSelectedTotals()
        {
            decimal totalSelectedRaw = 0;
            decimal totalSelectedFine = 0;

            foreach (var v in _vaultEntries)
            {
                if (v.IsSelected)
                {
                    totalSelectedRaw += v.Record.RawWeight;
                    totalSelectedFine += v.Record.FineGold;
                }
            }

            TxtSelectedRawTotal.Text = $"{totalSelectedRaw:F3} g";
            TxtSelectedFineTotal.Text = $"{totalSelectedFine:F3} g";
        }

        private void ConfirmDispatch_Click(object sender, RoutedEventArgs e)
        {
            SelectedRecords = _vaultEntries.Where(x => x.IsSelected).Select(x => x.Record).ToList();
            if (SelectedRecords.Count == 0)
            {
                MessageBox.Show("Please select at least one Raw Entry to melt/refine in this batch.",
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Request the stock password for verification
            var passwordDialog = new StockPasswordDialog { Owner = Window.GetWindow(this) };
            if (passwordDialog.ShowDialog() != true)
            {
                return; // Aborted or incorrect password
            }

            // The totals are recovered by stripping the g unit from the displayed text, so they
            // carry the display's three-decimal rounding: 14.750 g parses to 14.750. Text that
            // fails to parse gives zero.
            decimal.TryParse(TxtSelectedRawTotal.Text.Replace("g", "").Trim(), out decimal rawSum);
            decimal.TryParse(TxtSelectedFineTotal.Text.Replace("g", "").Trim(), out decimal fineSum);

            DispatchedRawWeight = rawSum;
            DispatchedFineWeight = fineSum;
            ActualRefinedOutput = 0m;

            // Universal non-blocking transient premium toast notification (Self-healing auto-close in 1.8 seconds)
            NotificationToast.ShowToast(this.Owner, "Raw Batch Dispatched! 🔥", $"Batch {BatchNo} ({rawSum:F3}g Raw / {fineSum:F3}g Expected Fine) dispatched for refining. Tokens deducted from Vault.");

            DialogResult = true;
        }

        private void PrintSlip_Click(object sender, RoutedEventArgs e)
        {
            string metalLabel = _isSilver ? "SILVER" : "GOLD";
            // The slip reads the displayed totals, so it reflects the current selection even
            // before a dispatch is confirmed.
            var content = $"LANLEREN\nIN-HOUSE {metalLabel} REFINERY SLIP\n" +
                          $"------------------------------\nBatch: {BatchNo}\n" +
                          $"Expected Raw: {TxtSelectedRawTotal.Text}\n" +
                          $"Expected Fine: {TxtSelectedFineTotal.Text}\n" +
                          $"------------------------------\n";
            try
            {
                // A printing failure is shown as a toast carrying the exception message, and the
                // dialog stays open.
                DefaultPrinterService.PrintText($"Melnoro Refinery {BatchNo}", content);
                NotificationToast.ShowToast(this.Owner, "Slip Printed", $"Batch {BatchNo} sent to the default printer.");
            }
            catch (Exception ex)
            {
                NotificationToast.ShowToast(this.Owner, "Printer Error", ex.Message);
            }
        }

        private void FormInput_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox txt) txt.SelectAll();
        }

        private void WeightInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox txt && decimal.TryParse(txt.Text, out decimal val))
            {
                txt.Text = val.ToString("F3");
            }
        }

        private void FormInput_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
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
                e.Handled = true;
                if (sender is UIElement element)
                {
                    element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
            }
        }
    }
}
