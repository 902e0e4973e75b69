/*
 * Creates or edits a CustomerLedger in a WPF window. The constructor fills the state list first,
 * then either copies an existing ledger into the form or starts a new one. A searchable state
 * picker filters a collection view shown in a popup, and it updates _selectedState only when the
 * user confirms a row. On save, the form values are written onto LedgerInstance and passed to
 * LedgerService.SaveLedger, and the returned id is stored before the dialog closes with
 * DialogResult true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using LanleRen.Core.Models;
using LanleRen.Services.Services;

namespace LanleRen.WPF.Dialogs
{
    public partial class LedgerDialog : Window
    {
        /// <summary>
        /// This is the state that gets saved. It changes only on load, Tab or a mouse click in the
        /// list, so text typed without confirming keeps the previous state.
        /// </summary>
        private StateItem _selectedState;
        /// <summary>
        /// Kept so the text handler can swap its Filter and call Refresh without looking the view
        /// up again.
        /// </summary>
        private System.ComponentModel.ICollectionView _statesView;

        /// <summary>
        /// When an existing ledger is passed in, that same object is edited in place, so the
        /// caller's instance holds the new values after a save.
        /// </summary>
        public CustomerLedger LedgerInstance { get; private set; }
        private readonly LedgerService _ledgerService = new LedgerService();

        public LedgerDialog(CustomerLedger existingLedger = null)
        {
            InitializeComponent();
            // Must run before LoadExistingData, which replaces the default state chosen here with
            // the ledger's own state.
            PopulateStates();

            if (existingLedger != null)
            {
                LedgerInstance = existingLedger;
                TxtDialogTitle.Text = $"Alter / Edit Customer Ledger ({existingLedger.LedgerName})";
                LoadExistingData(existingLedger);
            }
            else
            {
                LedgerInstance = new CustomerLedger();
                TxtDialogTitle.Text = "Create New Customer Ledger (F2)";
            }
        }

        private void PopulateStates()
        {
            // Cache the ICollectionView so we don't recreate it on every keystroke
            _statesView = CollectionViewSource.GetDefaultView(StatesMaster.AllStates);
            // GetDefaultView returns the view WPF shares for this collection, so the Filter set
            // while typing applies wherever that default view is bound.
            LstStates.ItemsSource = _statesView;

            // Default selection: Gujarat (24)
            _selectedState = StatesMaster.AllStates.FirstOrDefault(x => x.StateCode == "24");
            if (_selectedState != null)
            {
                TxtStateSearch.Text = _selectedState.DisplayName;
            }
        }

        private void LoadExistingData(CustomerLedger ledger)
        {
            TxtName.Text = ledger.LedgerName;
            TxtMobile.Text = ledger.Mobile;
            TxtGSTIN.Text = ledger.GSTIN;
            TxtPartyLicense.Text = ledger.HallmarkLicenseNo;
            TxtAddress.Text = ledger.Address;
            // F2 gives two decimals, for example 1500 becomes "1500.00".
            TxtBalance.Text = ledger.ClosingBalance.ToString("F2");
            // Only the exact value "Cr" selects index 1; null or any other value shows index 0.
            CmbBalanceType.SelectedIndex = (ledger.BalanceType == "Cr" ? 1 : 0);

            // If the stored code is missing or unknown, the default state from PopulateStates
            // stays selected.
            if (!string.IsNullOrEmpty(ledger.StateCode))
            {
                _selectedState = StatesMaster.AllStates.FirstOrDefault(x => x.StateCode == ledger.StateCode);
                if (_selectedState != null)
                {
                    TxtStateSearch.Text = _selectedState.DisplayName;
                }
            }
        }

        // ── STATE AUTOCOMPLETE DROPDOWN EVENTS ──────────────────────────────

        private void TxtStateSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            // Select all text when tabbing in for easy replacement
            TxtStateSearch.SelectAll();
            PopupStates.IsOpen = true;
        }

        /// <summary>
        /// Marking the click handled stops the caret landing at the click point, so the select-all
        /// survives. Focusing the box also opens the popup through GotFocus.
        /// </summary>
        private void TxtStateSearch_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!TxtStateSearch.IsKeyboardFocusWithin)
            {
                TxtStateSearch.Focus();
                TxtStateSearch.SelectAll();
                e.Handled = true;
            }
        }

        private void TxtStateSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Skips text set while the box is unfocused, such as the assignments in the
            // constructor, so the list is not filtered by them.
            if (!TxtStateSearch.IsFocused || _statesView == null) return;

            string filter = TxtStateSearch.Text;
            if (string.IsNullOrWhiteSpace(filter))
            {
                _statesView.Filter = null;
            }
            else
            {
                // Each keystroke builds a new predicate that captures the current text.
                _statesView.Filter = item =>
                {
                    if (item is StateItem s)
                        return IsWordPrefixMatch(s, filter);
                    return false;
                };
            }

            _statesView.Refresh();

            if (LstStates.HasItems)
            {
                // Highlights the first match so Tab confirms it without any arrow key.
                LstStates.SelectedIndex = 0;
            }

            PopupStates.IsOpen = true;
        }

        private void TxtStateSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                // Stops at the last row. The key is marked handled so the caret in the text box
                // does not move.
                if (LstStates.SelectedIndex < LstStates.Items.Count - 1)
                {
                    LstStates.SelectedIndex++;
                    LstStates.ScrollIntoView(LstStates.SelectedItem);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (LstStates.SelectedIndex > 0)
                {
                    LstStates.SelectedIndex--;
                    LstStates.ScrollIntoView(LstStates.SelectedItem);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Tab)
            {
                // If no row is highlighted, for example after a filter with no matches, nothing is
                // confirmed and _selectedState is left as it was.
                ConfirmStateSelection();
                e.Handled = true;
                // Move focus on to the next control
                var tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                (Keyboard.FocusedElement as UIElement)?.MoveFocus(tRequest);
            }
            else if (e.Key == Key.Enter)
            {
                // Enter only closes the popup and does not confirm the highlighted row.
                PopupStates.IsOpen = false;
                e.Handled = true;
            }
        }

        private void ConfirmStateSelection()
        {
            if (LstStates.SelectedItem is StateItem s)
            {
                _selectedState = s;
                TxtStateSearch.Text = s.DisplayName;
                PopupStates.IsOpen = false;
            }
        }

        private void LstStates_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ConfirmStateSelection();
        }

        /// <summary>
        /// Tries the whole name, then the code, then each word. For example "nadu" matches "Tamil
        /// Nadu" only at the word step, and "2" matches code "24".
        /// </summary>
        private bool IsWordPrefixMatch(StateItem state, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;

            // 1. Match the complete full state name
            if (state.StateName.StartsWith(filter, StringComparison.OrdinalIgnoreCase))
                return true;

            // 2. Match state code
            if (state.StateCode.StartsWith(filter, StringComparison.OrdinalIgnoreCase))
                return true;

            // 3. Match prefix of any individual word inside state name
            var words = state.StateName.Split(new[] { ' ', '&', '-', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
            // Splitting on & - ( ) and spaces lets a word after a symbol match, for example "diu"
            // in "Daman & Diu".
            return words.Any(w => w.StartsWith(filter, StringComparison.OrdinalIgnoreCase));
        }

        // ── SAVE SUBMISSION ─────────────────────────────────────────────────

        private void SaveLedger_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(TxtName.Text))
                {
                    MessageBox.Show("Please enter Customer / Jeweller Name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Falls back to code "24". First throws if that code is absent, and the catch
                // below reports it.
                var state = _selectedState ?? StatesMaster.AllStates.First(x => x.StateCode == "24");
                
                // A failed parse leaves closingBalance at 0, so "abc" saves as 0.00. The text is
                // read with the current culture.
                decimal.TryParse(TxtBalance.Text, out decimal closingBalance);

                LedgerInstance.LedgerName = TxtName.Text.Trim();
                LedgerInstance.Mobile = TxtMobile.Text.Trim();
                LedgerInstance.GSTIN = TxtGSTIN.Text.Trim();
                LedgerInstance.HallmarkLicenseNo = TxtPartyLicense.Text.Trim();
                LedgerInstance.Address = TxtAddress.Text.Trim();
                LedgerInstance.StateName = state.StateName;
                LedgerInstance.StateCode = state.StateCode;
                LedgerInstance.ClosingBalance = closingBalance;
                // Reads the visible text of the selected ComboBoxItem, or uses "Dr" if nothing
                // usable is selected.
                LedgerInstance.BalanceType = (CmbBalanceType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Dr";

                int id = _ledgerService.SaveLedger(LedgerInstance);
                // The id from SaveLedger is copied back so the caller can read it from
                // LedgerInstance.
                LedgerInstance.Id = id;

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any failure above keeps the dialog open with the entered values so the user can
                // retry.
                MessageBox.Show($"Error saving ledger: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
