/*
 * Shows a register of gold or silver exchange records in a grid, one metal at a time, with running
 * cash and fine-metal balances, date, text and type filters, a slip preview, CSV export and a
 * password-gated edit request. The owner passes in both record collections and the opening
 * balances. Every toggle, filter or search change goes through ApplyFilterAndBind, which
 * recomputes balances over the whole selected collection and rebinds the grid to a filtered,
 * newest-first list. Export and reprint read that bound list or its selected row, so they reflect
 * the current filter. Changes are reported back through RecordsUpdated and EditRequested.
 */
using LanleRen.Core.Models;
using LanleRen.Services.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LanleRen.WPF.Dialogs
{
    public partial class MetalExchangeRegisterWindow : Window
    {
        /// <summary>
        /// The collections are the caller's own objects, and ApplyFilterAndBind writes running
        /// balances onto their records, so the caller sees those values too.
        /// </summary>
        private ObservableCollection<GoldExchangeRecord> _goldRecords;
        private ObservableCollection<GoldExchangeRecord> _silverRecords;
        /// <summary>
        /// Chooses which collection, which opening stock and which header texts ApplyFilterAndBind
        /// uses.
        /// </summary>
        private bool _isSilverMode;
        /// <summary>
        /// Opening balances seed the running totals. Cash is shared by both metals, while only the
        /// stock matching the current mode is used.
        /// </summary>
        private decimal _openingCash;
        private decimal _openingFineGold;
        private decimal _openingFineSilver;
        private readonly MetalExchangeService _exchangeService = new MetalExchangeService();
        /// <summary>
        /// Gates SaveEdited_Click: while it is false, the save handler returns without doing
        /// anything.
        /// </summary>
        private bool _editMode;
        /// <summary>
        /// Raised after a successful save and before the grid is rebound, so subscribers can
        /// refresh their own views of the same records.
        /// </summary>
        public event Action RecordsUpdated;
        /// <summary>
        /// Hands the selected record to the subscriber after the password check. The window then
        /// closes, so the edit itself happens outside this window.
        /// </summary>
        public event Action<GoldExchangeRecord> EditRequested;

        public MetalExchangeRegisterWindow(
            ObservableCollection<GoldExchangeRecord> goldRecords,
            ObservableCollection<GoldExchangeRecord> silverRecords,
            bool startInSilverMode = false,
            decimal openingCash = 0m,
            decimal openingFineGold = 0m,
            decimal openingFineSilver = 0m)
        {
            InitializeComponent();
            
            // Null collections become empty ones so later code can read them without checks.
            _goldRecords = goldRecords ?? new ObservableCollection<GoldExchangeRecord>();
            _silverRecords = silverRecords ?? new ObservableCollection<GoldExchangeRecord>();
            _isSilverMode = startInSilverMode;
            _openingCash = openingCash;
            _openingFineGold = openingFineGold;
            _openingFineSilver = openingFineSilver;
            
            // Setting IsChecked from code raises no Click, so the button is put in step with
            // _isSilverMode here and the grid is bound by the explicit call at the end.
            if (BtnRegisterCommodityToggle != null)
            {
                BtnRegisterCommodityToggle.IsChecked = _isSilverMode;
            }
            
            // Both bounds default to today, so the register opens showing only today's entries.
            if (DpFromDate != null)
            {
                DpFromDate.SelectedDate = DateTime.Today;
            }
            if (DpToDate != null)
            {
                DpToDate.SelectedDate = DateTime.Today;
            }
            
            ApplyFilterAndBind();
        }

        private void RegisterCommodityToggle_Click(object sender, RoutedEventArgs e)
        {
            if (BtnRegisterCommodityToggle == null) return;
            // IsChecked is a nullable bool and only true selects silver, so an indeterminate state
            // falls back to gold.
            _isSilverMode = BtnRegisterCommodityToggle.IsChecked == true;
            ApplyFilterAndBind();
        }

        private void DateFilter_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilterAndBind();
        }

        private void PresetToday_Click(object sender, RoutedEventArgs e)
        {
            // Presets only set the pickers. The grid refreshes through the pickers' date-change
            // handling, not through a direct call here.
            if (DpFromDate != null) DpFromDate.SelectedDate = DateTime.Today;
            if (DpToDate != null) DpToDate.SelectedDate = DateTime.Today;
        }

        private void PresetThisMonth_Click(object sender, RoutedEventArgs e)
        {
            var today = DateTime.Today;
            // From the first day of the current month through today, inclusive; on the 17th, for
            // example, the range covers days 1 to 17.
            if (DpFromDate != null) DpFromDate.SelectedDate = new DateTime(today.Year, today.Month, 1);
            if (DpToDate != null) DpToDate.SelectedDate = today;
        }

        private void PresetAllTime_Click(object sender, RoutedEventArgs e)
        {
            // Null bounds switch the date filter off in ApplyFilterAndBind, so every entry of the
            // current metal is shown.
            if (DpFromDate != null) DpFromDate.SelectedDate = null;
            if (DpToDate != null) DpToDate.SelectedDate = null;
        }

        private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilterAndBind();
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilterAndBind();
        }

        private void ApplyFilterAndBind()
        {
            var coll = _isSilverMode ? _silverRecords : _goldRecords;
            // Handlers such as TextChanged or SelectionChanged can fire during
            // InitializeComponent, before the collections and later named controls are assigned.
            // This check and the null-checks on controls make such early calls harmless.
            if (coll == null) return;

            // Calculate running balances across the register history
            decimal runningCash = _openingCash;
            // Balances are rebuilt from the openings on every call over the whole collection,
            // ignoring the filters, so a row's closing values stay the same whichever subset is
            // displayed.
            decimal runningStock = _isSilverMode ? _openingFineSilver : _openingFineGold;
            
            // Sort register by entry time ascending to calculate running balance
            var sortedRecords = coll.OrderBy(x => x.EntryTime).ThenBy(x => x.TokenNo).ToList();
            // TokenNo breaks ties between entries with equal EntryTime, so the running order, and
            // thus each row's balances, is repeatable.
            foreach (var entry in sortedRecords)
            {
                // Update Stock
                if (entry.TransactionType == "Purchase" || entry.TransactionType == "Metal Jama (Credit)")
                {
                    // Incoming metal adds FineGold, while outgoing entries subtract the absolute
                    // FinePaid, so a negative stored FinePaid still reduces stock. Example:
                    // opening 50 g, a purchase of 10 g fine gives 60 g, then a sale with FinePaid
                    // 4 (or -4) gives 56 g.
                    runningStock += entry.FineGold;
                }
                else if (entry.TransactionType == "Sale" || entry.TransactionType == "Metal Udhar (Debit)")
                {
                    runningStock -= Math.Abs(entry.FinePaid);
                }
                else if (entry.TransactionType == "Exchange")
                {
                    // An exchange subtracts only FinePaid; its FineGold yield is not added to
                    // stock here.
                    runningStock -= Math.Abs(entry.FinePaid);
                }

                // Update Cash
                if (entry.TransactionType == "Purchase")
                {
                    // Example: opening cash 1000, a purchase with TotalPaidCash 200 leaves 800,
                    // then a sale of 300 brings it to 1100. Purchase and sale use the signed
                    // value, while a cash udhar uses its absolute value.
                    runningCash -= entry.TotalPaidCash;
                }
                else if (entry.TransactionType == "Sale" || entry.TransactionType == "Cash Jama (Credit)")
                {
                    runningCash += entry.TotalPaidCash;
                }
                else if (entry.TransactionType == "Cash Udhar (Debit)")
                {
                    runningCash -= Math.Abs(entry.TotalPaidCash);
                }
                else if (entry.TransactionType == "Exchange")
                {
                    // The exchange direction is decided by weight: if more fine metal is paid than
                    // yielded, cash comes in, and equal or less pays cash out. For example,
                    // FinePaid 12 g against FineGold 10 g adds TotalPaidCash, while 10 g against
                    // 10 g subtracts it.
                    if (entry.FinePaid > entry.FineGold)
                    {
                        runningCash += entry.TotalPaidCash;
                    }
                    else
                    {
                        runningCash -= entry.TotalPaidCash;
                    }
                }

                // Types not matched above leave both balances unchanged but still receive the
                // carried-forward values.
                entry.RunningCashBalance = runningCash;
                entry.RunningMetalStock = runningStock;
            }

            // Lowercased so the later Contains checks ignore case. A missing box or empty text
            // yields an empty query, which matches everything.
            string query = TxtSearch?.Text?.Trim().ToLower() ?? "";
            // The category is the selected ComboBoxItem's text. A selection that is not a
            // ComboBoxItem gives an empty string and so no type filter.
            string selectedCategory = (CmbTransactionTypeFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";

            // Only the date parts are compared and both bounds are inclusive, so a To date of the
            // 5th keeps entries dated the 5th at any time of day.
            DateTime? fromDate = DpFromDate?.SelectedDate?.Date;
            DateTime? toDate = DpToDate?.SelectedDate?.Date;

            var filtered = coll.Where(x =>
            {
                if (fromDate != null && x.EntryDate.Date < fromDate.Value) return false;
                if (toDate != null && x.EntryDate.Date > toDate.Value) return false;

                // Search matches token number or customer name as substrings, and null fields
                // count as no match rather than throwing.
                bool matchesSearch = string.IsNullOrEmpty(query) ||
                                     (x.TokenNo?.ToLower().Contains(query) ?? false) ||
                                     (x.CustomerName?.ToLower().Contains(query) ?? false);
                if (!matchesSearch) return false;

                // Categories are matched by substring in this order and the first hit wins. Text
                // matching none of them shows all types.
                if (selectedCategory.Contains("Raw Metal Exchange"))
                    return x.TransactionType == "Exchange";
                else if (selectedCategory.Contains("Fine Metal Sale"))
                    return x.TransactionType == "Sale";
                else if (selectedCategory.Contains("Fine Metal Purchase"))
                    return x.TransactionType == "Purchase";
                else if (selectedCategory.Contains("Cash Received"))
                    return x.TransactionType == "Cash Jama (Credit)";
                else if (selectedCategory.Contains("Cash Paid"))
                    return x.TransactionType == "Cash Udhar (Debit)";
                else if (selectedCategory.Contains("Metal Received"))
                    return x.TransactionType == "Metal Jama (Credit)";
                else if (selectedCategory.Contains("Metal Given"))
                    return x.TransactionType == "Metal Udhar (Debit)";

                return true;
            }).OrderByDescending(x => x.EntryTime).ThenByDescending(x => x.TokenNo).ToList();

            // Rows appear newest first, the reverse of the balance order, with token number
            // descending as the tie-breaker. ItemsSource is a List, which ExportExcel_Click relies
            // on when it reads the grid back.
            GridExchangeRegister.ItemsSource = filtered;

            // Update column headers dynamically
            if (ColRateHeader != null)
            {
                // Headers follow the mode: silver rates are per kilogram and gold rates per ten
                // grams.
                ColRateHeader.Header = _isSilverMode ? "Rate (₹/1kg)" : "Rate (₹/10g)";
            }
            if (ColClosingStockHeader != null)
            {
                ColClosingStockHeader.Header = _isSilverMode ? "⚪ Closing Silver Stock (g)" : "🪙 Closing Gold Stock (g)";
            }
        }

        private void EditSelected_Click(object sender, RoutedEventArgs e)
        {
            if (!(GridExchangeRegister.SelectedItem is GoldExchangeRecord selected))
            {
                MessageBox.Show("Select the entry you want to correct first.", "Select Entry", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Owner makes the password prompt modal over this window. Any result other than true
            // cancels without raising EditRequested.
            var passwordDialog = new StockPasswordDialog { Owner = this };
            if (passwordDialog.ShowDialog() != true) return;

            EditRequested?.Invoke(selected);
            Close();
        }

        private void SaveEdited_Click(object sender, RoutedEventArgs e)
        {
            if (!_editMode || !(GridExchangeRegister.SelectedItem is GoldExchangeRecord selected)) return;

            // Committing the cell and then the row pushes any value still being typed into the
            // bound record, so validation and the update see the edited values.
            GridExchangeRegister.CommitEdit(DataGridEditingUnit.Cell, true);
            GridExchangeRegister.CommitEdit(DataGridEditingUnit.Row, true);

            // Blank customer names and negative numbers are refused, while zero is allowed. Fields
            // edited before a rejected or failed save stay on the record in memory.
            if (string.IsNullOrWhiteSpace(selected.CustomerName) || selected.RawWeight < 0 || selected.FineGold < 0 ||
                selected.FinePaid < 0 || selected.GoldRate < 0 || selected.TotalPaidCash < 0 || selected.BankAmount < 0)
            {
                MessageBox.Show("Enter valid non-negative weights and amounts before saving.", "Invalid Entry", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A false result leaves the grid in edit mode so the user can retry.
            if (!_exchangeService.UpdateRecord(selected))
            {
                MessageBox.Show("The entry could not be updated. No change was saved.", "Update Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Edit mode is left only after the service accepts the change. The grid goes back to
            // read-only and the Edit button replaces Save.
            _editMode = false;
            GridExchangeRegister.IsReadOnly = true;
            BtnEditSelected.Visibility = Visibility.Visible;
            BtnSaveEdited.Visibility = Visibility.Collapsed;
            RecordsUpdated?.Invoke();
            // Rebinding after RecordsUpdated recomputes running balances with the saved values.
            ApplyFilterAndBind();
            MessageBox.Show("Entry updated successfully. Stock, cash and customer closing balance have been recalculated.", "Entry Updated", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ReprintSlip_Click(object sender, RoutedEventArgs e)
        {
            if (GridExchangeRegister.SelectedItem is GoldExchangeRecord selectedToken)
            {
                var companyService = new CompanyService();
                var profile = companyService.GetCompanyProfile();
                // Each profile field falls back to a fixed text when the profile is null or the
                // field is blank.
                string centerName = !string.IsNullOrWhiteSpace(profile?.CompanyName) ? profile.CompanyName : "Sample Testing Lab";
                string centerOwner = !string.IsNullOrWhiteSpace(profile?.OwnerName) ? profile.OwnerName : "Center Owner";
                string licenseNo = !string.IsNullOrWhiteSpace(profile?.HallmarkLicenseNo) ? profile.HallmarkLicenseNo : "HM-LIC-2026";

                string commodity = selectedToken.IsSilver ? "SILVER" : "GOLD";
                // The cash and bank direction uses the same FinePaid-over-FineGold rule as the
                // exchange cash balance, and a cash jama, which moves no metal, is received.
                bool isIncomeCash = selectedToken.FinePaid > selectedToken.FineGold || selectedToken.TransactionType == "Cash Jama (Credit)";
                string cashLabel = isIncomeCash ? "CASH RECEIVED" : "CASH PAID";
                // The bank line appears only for a positive BankAmount and uses the same
                // received/paid direction as the cash line. The -14 alignment pads both labels so
                // their colons line up.
                string bankLabel = selectedToken.BankAmount > 0 ? $"{(isIncomeCash ? "BANK RECEIVED" : "BANK PAID"),-14}: Rs. {selectedToken.BankAmount:N2}\n" : string.Empty;
                // The final amount adds cash and bank regardless of direction; for example, 500
                // cash plus 1500 bank prints 2000.
                decimal totalNetReceived = selectedToken.TotalPaidCash + selectedToken.BankAmount;

                string receiptContent =
                    $"========================================\n" +
                    $"     {centerName.ToUpper()}\n" +
                    $"     Prop / Owner: {centerOwner}\n" +
                    $"     Hallmark Lic: {licenseNo}\n" +
                    $"========================================\n" +
                    $"           {commodity} TOKEN RECEIPT SLIP          \n" +
                    $"========================================\n" +
                    $"TOKEN NO   : {selectedToken.TokenNo}\n" +
                    $"DATE & TIME: {selectedToken.EntryDateDisplay}  {selectedToken.EntryTimeDisplay}\n" +
                    $"CUSTOMER   : {selectedToken.CustomerName}\n" +
                    $"TYPE       : {selectedToken.TransactionType}\n" +
                    $"----------------------------------------\n" +
                    $"Raw Weight : {selectedToken.RawWeight:F3} g\n" +
                    $"Tunch %    : {selectedToken.TunchPercent:F2}%\n" +
                    $"Fine Yield : {selectedToken.FineGold:F3} g\n" +
                    $"Fine Paid  : {selectedToken.FinePaid:F3} g\n" +
                    $"Rate Used  : ₹ {selectedToken.GoldRate:N2}\n" +
                    $"Metal Amt  : ₹ {selectedToken.Amount:N2}\n" +
                    $"Charges    : ₹ {selectedToken.Charges:N2}\n" +
                    $"{cashLabel,-14}: ₹ {selectedToken.TotalPaidCash:N2}\n" +
                    bankLabel +
                    $"----------------------------------------\n" +
                    $"FINAL AMOUNT: ₹ {totalNetReceived:N2}\n" +
                    $"----------------------------------------\n" +
                    $"Authorized Sign: _______________________\n" +
                    $"               ({centerOwner})\n" +
                    $"========================================\n";

                // The slip is shown in a message box, not sent to a printer.
                MessageBox.Show(receiptContent, $"{commodity} Token Receipt Slip", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Please select a token entry from the table to reprint receipt slip.", "Select Record", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private string GetFullTransactionDescription(GoldExchangeRecord rec)
        {
            // Cash types drop the metal name because they move no metal, and unknown types get the
            // metal name in front of the raw type text.
            string c = rec.IsSilver ? "Silver" : "Gold";
            switch (rec.TransactionType)
            {
                case "Exchange": return $"{c} Exchange";
                case "Sale": return $"{c} Sale";
                case "Purchase": return $"{c} Purchase";
                case "Cash Jama (Credit)": return $"Cash Jama";
                case "Cash Udhar (Debit)": return $"Cash Udhar";
                case "Metal Jama (Credit)": return $"{c} Jama";
                case "Metal Udhar (Debit)": return $"{c} Udhar";
                default: return $"{c} {rec.TransactionType}";
            }
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Exports exactly the rows currently displayed, in display order. An empty filter
            // result or a non-List source stops here.
            if (!(GridExchangeRegister.ItemsSource is System.Collections.Generic.List<GoldExchangeRecord> list) || list.Count == 0)
            {
                MessageBox.Show("No records available to export.", "Export Report", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string commodity = _isSilverMode ? "Silver" : "Gold";
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel CSV File (*.csv)|*.csv",
                FileName = $"{commodity}_Register_Report_{DateTime.Now:yyyyMMdd}.csv"
            };

            if (sfd.ShowDialog() == true)
            {
                try
                {
                    var csv = new System.Text.StringBuilder();
                    csv.AppendLine("\"CONTOSO LEDGER SUITE - REGISTER REPORT\"");
                    csv.AppendLine($"\"Metal: {commodity}\",\"Export Date: {DateTime.Now:dd-MM-yyyy hh:mm tt}\"");
                    csv.AppendLine();
                    // The header has 19 columns, in the same order as each data line below.
                    csv.AppendLine("Token No,Time,Date,Metal,Transaction Type,Customer Name,Raw Wt (g),Tunch (%),Fine Yield (g),Fine Paid (g),Sale Fine (g),Purchase Fine (g),Rate,Sale Amount,Purchase Amount,Charges,Net Entry Cash,Closing Cash,Closing Metal Stock (g)");

                    foreach (var rec in list)
                    {
                        string c = rec.IsSilver ? "Silver" : "Gold";
                        string typeDesc = GetFullTransactionDescription(rec);

                        // Text fields are quoted and numbers are written unquoted with fixed
                        // decimals. The closing cash and stock are the running balances computed
                        // during binding.
                        string line = $"\"{rec.TokenNo}\",\"{rec.EntryTimeDisplay}\",\"{rec.EntryDateDisplay}\",\"{c}\",\"{typeDesc}\",\"{rec.CustomerName}\","
                                    + $"{rec.RawWeight:F3},{rec.TunchPercent:F2},{rec.FineGold:F3},{rec.FinePaid:F3},{rec.SaleFineWeight:F3},{rec.PurchaseFineWeight:F3},{rec.GoldRate:F2},{rec.SaleAmount:F2},{rec.PurchaseAmount:F2},{rec.Charges:F2},{rec.TotalPaidCash:F2},{rec.RunningCashBalance:F2},{rec.RunningMetalStock:F3}";
                        csv.AppendLine(line);
                    }

                    csv.AppendLine();
                    // TOTALS sits in the first column, and nine commas put the absolute Fine Paid
                    // sum in column 10, under Fine Paid. The Sale Fine and Purchase Fine sums
                    // follow in columns 11 and 12, and seven trailing commas pad the row to 19
                    // columns.
                    csv.AppendLine("TOTALS,,,,,,,,," + list.Sum(x => Math.Abs(x.FinePaid)).ToString("F3") + "," + list.Sum(x => x.SaleFineWeight).ToString("F3") + "," + list.Sum(x => x.PurchaseFineWeight).ToString("F3") + ",,,,,,,");

                    // Encoding.UTF8 writes a byte order mark. Any I/O error is reported by the
                    // catch below and leaves the window open.
                    System.IO.File.WriteAllText(sfd.FileName, csv.ToString(), System.Text.Encoding.UTF8);

                    MessageBox.Show($"Metal Register Report exported successfully to Excel CSV format!\n\nFile: {sfd.FileName}", "Export Completed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to export report: " + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
