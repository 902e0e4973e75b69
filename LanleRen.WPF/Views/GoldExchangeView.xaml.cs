/*
 * Drives a WPF counter screen that turns raw weight and tunch percent into fine gold or silver,
 * prices the gap between fine yielded and fine paid at the master purchase or sale rate, and also
 * records fine-weight sales and purchases plus metal and cash credit or debit entries. Entries
 * from each form become GoldExchangeRecord rows saved through MetalExchangeService by
 * PersistRecord and appended to the gold or silver collection. CalculateLiveStockAndCash then
 * rebuilds cash in hand and raw and fine stock from the opening balances plus those collections.
 * TextChanged handlers feed PerformCalculation and CalculateExchange, and the _isCalculating flag
 * stops their own writes from looping back. Master rates are shared with the database
 * (CurrentMasterRates, plus one MasterRates row per hour) and with live rate pushes, token numbers
 * form one daily sequence across both metals, and the license edition gates reverse cash entry and
 * WhatsApp messages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Dapper;
using LanleRen.Core.Models;
using LanleRen.Services.Services;
using LanleRen.WPF.Dialogs;
using LanleRen.WPF.Services;

namespace LanleRen.WPF.Views
{
    public partial class GoldExchangeView : UserControl
    {
        /// <summary>
        /// Ledgers in the same order as the display strings bound to every customer combo, so a
        /// combo's SelectedIndex indexes straight into this list; LoadCustomerLedgers may put a
        /// Cash Customer entry at index 0.
        /// </summary>
        private List<CustomerLedger> _ledgers = new();
        /// <summary>
        /// Set from the exchange combo's selection and by LoadRecordForEdit; SaveExchange_Click
        /// takes the stored customer name and the WhatsApp target from it, falling back to Cash
        /// Customer when it is null.
        /// </summary>
        private CustomerLedger? _selectedCustomer;
        /// <summary>
        /// Re-entry guard: set while a calculation writes into text boxes, so the TextChanged
        /// handlers those writes raise return early instead of recalculating or marking the value
        /// as typed by the user.
        /// </summary>
        private bool _isCalculating = false;
        /// <summary>
        /// Day key (yyyyMMdd) of the last token reset; it starts empty, so the first
        /// EnsureDailyTokenReset call always resets the counters.
        /// </summary>
        private string _lastDateString = "";
        /// <summary>
        /// True when the toggle shows silver; it picks which rate strings, record list and divisor
        /// (per 1 kg instead of per 10 g) the calculations and saves use.
        /// </summary>
        private bool _isSilverMode = false;
        private MetalExchangeService _exchangeService = new MetalExchangeService();
        private readonly WhatsAppSettingsService _whatsAppSettingsService = new WhatsAppSettingsService();
        /// <summary>
        /// Raised while LoadWhatsAppPreference sets the check boxes, so WhatsAppPreference_Changed
        /// does not save those programmatic changes back.
        /// </summary>
        private bool _loadingWhatsAppPreference = false;
        /// <summary>
        /// Record loaded from the register for editing; while it is set, PersistRecord updates that
        /// entry instead of inserting a new one. Clear_Click and a completed update set it back to
        /// null.
        /// </summary>
        private GoldExchangeRecord? _editingRecord;

        /// <summary>
        /// Opening balances from the newest OpeningBalances row. The live figures are these plus
        /// the movements of every loaded record, and SetStockBalances_Click rewrites the cash and
        /// fine values.
        /// </summary>
        private decimal _openingCash;
        private decimal _openingFineGold;
        private decimal _openingFineSilver;
        private decimal _openingRawGold;
        private decimal _openingRawGoldFine;
        private decimal _openingRawSilver;
        private decimal _openingRawSilverFine;

        /// <summary>
        /// Last results of CalculateLiveStockAndCash, kept so the stock adjustment dialog can start
        /// from the figures on screen.
        /// </summary>
        private decimal _currentLiveCash;
        private decimal _currentLiveFineGold;
        private decimal _currentLiveFineSilver;

        /// <summary>
        /// Override flags, set when the user types into fine paid, the exchange rate, the sale rate
        /// or the purchase rate. While a flag is set, the calculations and rate pushes leave that
        /// box alone. Clear_Click and the sale and purchase saves clear them again, and
        /// LoadRecordForEdit sets the rate flags.
        /// </summary>
        private bool _userOverrodeFinePaid = false;
        private bool _userOverrodeGoldRate = false;
        private bool _userOverrodeSaleRate = false;
        private bool _userOverrodePurchaseRate = false;

        // 🗃️ SQL-BACKED MASTER DAILY TOKEN REGISTERS
        public ObservableCollection<GoldExchangeRecord> GoldExchangeRecords { get; set; } = new ObservableCollection<GoldExchangeRecord>();
        /// <summary>
        /// Gold records go to GoldExchangeRecords and silver ones here. Both collections are handed
        /// to the register, refinery and bank statement windows, so those windows work on the same
        /// objects this view totals.
        /// </summary>
        public ObservableCollection<GoldExchangeRecord> SilverExchangeRecords { get; set; } = new ObservableCollection<GoldExchangeRecord>();

        // 🎯 SHARED LIVE MASTER RATE VARIABLES
        private string _lastGoldPurchaseRate = "71500.00";
        /// <summary>
        /// Rate strings per metal: gold rates are per 10 g and silver rates per 1 kg. The defaults
        /// stand until the database or a live push supplies a positive value, and the master boxes
        /// for the active metal read from and write back to these.
        /// </summary>
        private string _lastGoldSaleRate = "73500.00";
        private string _lastSilverPurchaseRate = "88000.00";
        private string _lastSilverSaleRate = "91000.00";
        /// <summary>
        /// Per-metal counters: EnsureDailyTokenReset resets them, the load sets them from record
        /// counts and PersistRecord bumps them. The token shown comes from GetNextMasterTokenNo,
        /// which reads the saved tokens instead.
        /// </summary>
        private int _dailyTokenCounterGold = 1;
        private int _dailyTokenCounterSilver = 1;
        /// <summary>
        /// Current sub mode in upper case (EXCHANGE, SALEPURCHASE or CREDITDEBIT).
        /// CommodityToggle_Click passes it back to UpdateSubModeUI to refresh the header and the
        /// focus.
        /// </summary>
        private string _activeSubMode = "EXCHANGE";
        /// <summary>
        /// Ticks every minute once StartHourlyRateSnapshots runs. Each tick saves the current rates
        /// and adds at most one MasterRates row per clock hour.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _hourlyRateSnapshotTimer = new();

        /// <summary>
        /// Order matters. EnsureDailyTokenReset runs before the load, so the counters the load sets
        /// survive the first reset. The records load before GenerateNextToken reads them. The load
        /// fills the master rate boxes before the sale and purchase rate boxes copy them.
        /// </summary>
        public GoldExchangeView()
        {
            InitializeComponent();
            ApplyEditionCalculationPermissions();
            LoadWhatsAppPreference();
            ApplyWhatsAppEditionPermissions();
            EnsureDailyTokenReset();
            LoadSavedRecordsFromDb();
            
            // Set default raw values for editable fields
            if (TxtSaleRate != null && TxtMasterSaleRate != null) TxtSaleRate.Text = TxtMasterSaleRate.Text;
            if (TxtPurchaseRate != null && TxtMasterPurchaseRate != null) TxtPurchaseRate.Text = TxtMasterPurchaseRate.Text;
            
            GenerateNextToken();
            LoadCustomerLedgers();
            UpdateSubModeUI("EXCHANGE");
            ApplyLiveRateEditLock();
            // Starts last, so the first snapshot already holds the rates the load chose.
            StartHourlyRateSnapshots();
        }

        /// <summary>
        /// Each WhatsApp check box is enabled only when the license allows WhatsApp; otherwise it
        /// is disabled and relabelled as locked.
        /// </summary>
        private void ApplyWhatsAppEditionPermissions()
        {
            var enabled = Core.Security.ModuleLicenseConfig.IsWhatsAppEnabled;
            SetWhatsAppToggleState(ChkExchangeWhatsApp, enabled);
            SetWhatsAppToggleState(ChkMetalCreditWhatsApp, enabled);
            SetWhatsAppToggleState(ChkCashCreditWhatsApp, enabled);
        }

        /// <summary>
        /// A null box is skipped. An enabled box keeps its current label, so this method never
        /// restores a label it replaced earlier.
        /// </summary>
        private static void SetWhatsAppToggleState(CheckBox? checkBox, bool enabled)
        {
            if (checkBox is null) return;
            checkBox.IsEnabled = enabled;
            if (!enabled)
            {
                checkBox.Content = "🔒 WhatsApp Message (Pro Edition)";
            }
        }

        /// <summary>
        /// Reads the saved default and applies it to the three WhatsApp boxes. The flag is cleared
        /// in finally, so a failing settings read cannot leave preference saving switched off.
        /// </summary>
        private void LoadWhatsAppPreference()
        {
            _loadingWhatsAppPreference = true;
            try
            {
                var enabled = _whatsAppSettingsService.Get().SendMessageByDefault;
                if (ChkExchangeWhatsApp != null) ChkExchangeWhatsApp.IsChecked = enabled;
                if (ChkMetalCreditWhatsApp != null) ChkMetalCreditWhatsApp.IsChecked = enabled;
                if (ChkCashCreditWhatsApp != null) ChkCashCreditWhatsApp.IsChecked = enabled;
            }
            finally
            {
                _loadingWhatsAppPreference = false;
            }
        }

        /// <summary>
        /// Whichever box changed sets the shared default, and reloading copies it to the other two
        /// boxes; the loading flag keeps those copies from saving again. Changes made while
        /// loading, while WhatsApp is unlicensed, or from a sender that is not a CheckBox are
        /// ignored.
        /// </summary>
        private void WhatsAppPreference_Changed(object sender, RoutedEventArgs e)
        {
            if (!Core.Security.ModuleLicenseConfig.IsWhatsAppEnabled || _loadingWhatsAppPreference || sender is not CheckBox checkBox) return;
            var settings = _whatsAppSettingsService.Get();
            settings.SendMessageByDefault = checkBox.IsChecked == true;
            _whatsAppSettingsService.Save(settings);
            LoadWhatsAppPreference();
        }

        /// <summary>
        /// Sends a summary of an entry, with the customer's closing balances, when its box was
        /// ticked, WhatsApp is licensed and a customer is known. Callers discard the returned task,
        /// so the save finishes without waiting, and a failed send only shows a toast.
        /// </summary>
        private async System.Threading.Tasks.Task SendWhatsAppEntryMessageAsync(CustomerLedger? customer, string transaction, string details, bool selected)
        {
            if (!selected || !Core.Security.ModuleLicenseConfig.IsWhatsAppEnabled || customer is null) return;
            // Keeps only the digits, so a mobile typed with spaces or a leading + still counts.
            // Fewer than ten digits, or the mobile that LoadCustomerLedgers gives its added Cash
            // Customer entry, means no message is sent.
            var mobile = new string((customer.Mobile ?? string.Empty).Where(char.IsDigit).ToArray());
            if (mobile.Length < 10 || mobile == "9999999999") return;
            var company = new CompanyService().GetCompanyProfile();
            // Falls back to a fixed name when no company profile or company name is stored.
            var companyName = string.IsNullOrWhiteSpace(company?.CompanyName) ? "Kestrel Assay Systems" : company.CompanyName;
            // Balances come from the ledger summaries matched on LedgerId; when this customer has
            // no summary, the message shows zero balances.
            var closing = new LedgerService().GetCustomerSummaries().FirstOrDefault(x => x.LedgerId == customer.Id);
            var closingBalance = closing is null
                ? "Gold: 0.000 g Cr\nSilver: 0.000 g Cr\nCash: Rs. 0.00 Cr"
                : $"Gold: {closing.FineGoldBalanceText}\nSilver: {closing.FineSilverBalanceText}\nCash: {closing.CashBalanceText}";
            var message = $"Namaste {customer.LedgerName},\n\n{details}\n\nTransaction: {transaction}\nDate: {DateTime.Now:dd-MM-yyyy hh:mm tt}\n\nClosing Balance\n{closingBalance}\n\n- {companyName}";
            var (success, error) = await new WhatsAppWebConnectorService().SendAsync(mobile, message);
            if (!success)
            {
                // The send is awaited, and Dispatcher.Invoke puts the failure toast on the UI
                // thread whichever thread the continuation resumes on.
                Dispatcher.Invoke(() => NotificationToast.ShowToast(Window.GetWindow(this), "WhatsApp not sent", error));
            }
        }

        /// <summary>
        /// Maps a combo display string back to a ledger. 'Name (mobile)' matches on the name
        /// followed by ' (', and a bare name matches exactly, both ignoring case. The ' (' keeps
        /// 'Gold House (…)' from matching a ledger named 'Gold'. No match returns null, and no
        /// WhatsApp message is then sent.
        /// </summary>
        private CustomerLedger? FindCustomer(string displayName)
        {
            return _ledgers.FirstOrDefault(x =>
                displayName.StartsWith(x.LedgerName + " (", StringComparison.OrdinalIgnoreCase) ||
                displayName.Equals(x.LedgerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reverse cash entry, where typing a total derives fine paid, is open to every edition
        /// except Basic.
        /// </summary>
        private bool IsReverseCashCalculationAllowed => LanleRen.Core.Security.ModuleLicenseConfig.CurrentEdition != LanleRen.Core.Security.SoftwareEdition.Basic;

        /// <summary>
        /// In Basic the total cash box is read-only and only shows the computed total. The tooltip
        /// and colour tell the user which mode applies.
        /// </summary>
        private void ApplyEditionCalculationPermissions()
        {
            if (TxtTotalPaidCash == null) return;
            var reverseAllowed = IsReverseCashCalculationAllowed;
            TxtTotalPaidCash.IsReadOnly = !reverseAllowed;
            TxtTotalPaidCash.ToolTip = reverseAllowed
                ? "Enter cash for purchase reverse calculation. Prefix with + (example: +30000) to sell extra gold at Sale Rate."
                : "Basic Edition: Total Cash is calculated automatically from fine weight and rate.";
            TxtTotalPaidCash.Foreground = reverseAllowed ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0284C7")) : new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#475569"));
        }

        /// <summary>
        /// Reloads opening balances, master rates and both record lists, then sets the token
        /// counters and the live totals. Any failure shows one error box and keeps whatever was
        /// loaded before the failing step.
        /// </summary>
        private void LoadSavedRecordsFromDb()
        {
            try
            {
                GoldExchangeRecords.Clear();
                SilverExchangeRecords.Clear();

                using var conn = LanleRen.Core.Database.DatabaseContext.GetConnection();

                // Load opening balances
                var ob = conn.QueryFirstOrDefault<LanleRen.Core.Models.OpeningBalance>("SELECT * FROM OpeningBalances ORDER BY Id DESC LIMIT 1");
                // Only the newest OpeningBalances row counts, because SetStockBalances_Click
                // appends a row for each adjustment. With no row, the openings stay zero.
                if (ob != null)
                {
                    _openingCash = ob.CashBalance;
                    _openingFineGold = ob.FineGoldStock;
                    _openingFineSilver = ob.FineSilverStock;
                    _openingRawGold = ob.RawGoldStock;
                    _openingRawGoldFine = ob.RawGoldFine;
                    _openingRawSilver = ob.RawSilverStock;
                    _openingRawSilverFine = ob.RawSilverFine;
                }

                // Load rates securely via dedicated state table
                var rateRow = conn.QueryFirstOrDefault<LanleRen.Core.Models.MasterRate>("SELECT GoldPurchaseRate, GoldSaleRate, SilverPurchaseRate, SilverSaleRate, UpdatedDate FROM CurrentMasterRates WHERE Id=1");
                // Row 1 of CurrentMasterRates is preferred; the newest MasterRates snapshot
                // supplies the rates only when that row is absent.
                if (rateRow == null) rateRow = conn.QueryFirstOrDefault<LanleRen.Core.Models.MasterRate>("SELECT * FROM MasterRates ORDER BY Id DESC LIMIT 1");
                if (rateRow != null)
                {
                    // A stored rate of zero or less is ignored and the current string kept, so a
                    // rate saved as 0 from unparseable text does not wipe the rate.
                    if (rateRow.GoldPurchaseRate > 0) _lastGoldPurchaseRate = rateRow.GoldPurchaseRate.ToString("F2");
                    if (rateRow.GoldSaleRate > 0) _lastGoldSaleRate = rateRow.GoldSaleRate.ToString("F2");
                    if (rateRow.SilverPurchaseRate > 0) _lastSilverPurchaseRate = rateRow.SilverPurchaseRate.ToString("F2");
                    if (rateRow.SilverSaleRate > 0) _lastSilverSaleRate = rateRow.SilverSaleRate.ToString("F2");
                }

                // Shows the rates of whichever metal is active, which is gold during construction.
                if (TxtMasterPurchaseRate != null)
                    TxtMasterPurchaseRate.Text = _isSilverMode ? _lastSilverPurchaseRate : _lastGoldPurchaseRate;
                if (TxtMasterSaleRate != null)
                    TxtMasterSaleRate.Text = _isSilverMode ? _lastSilverSaleRate : _lastGoldSaleRate;

                // Load exchange records via MetalExchangeService
                var goldRecords = _exchangeService.GetAllRecords(isSilver: false);
                foreach (var rec in goldRecords)
                {
                    GoldExchangeRecords.Add(rec);
                }

                var silverRecords = _exchangeService.GetAllRecords(isSilver: true);
                foreach (var rec in silverRecords)
                {
                    SilverExchangeRecords.Add(rec);
                }

                // Each counter becomes its list's count + 1. The count covers every record
                // GetAllRecords returned, whatever its date.
                if (GoldExchangeRecords.Count > 0)
                {
                    _dailyTokenCounterGold = GoldExchangeRecords.Count + 1;
                }
                if (SilverExchangeRecords.Count > 0)
                {
                    _dailyTokenCounterSilver = SilverExchangeRecords.Count + 1;
                }

                // Runs after both lists are filled, because the live totals are summed from them.
                CalculateLiveStockAndCash();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Saved balances, rates and records could not be loaded: " + ex.Message, "Load Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds cash, raw stock and fine stock from the openings plus every record in both
        /// lists, keeps the cash and fine results for the stock dialog, and writes all seven
        /// figures to the screen. An exception is swallowed and leaves the previous figures on
        /// screen.
        /// </summary>
        private void CalculateLiveStockAndCash()
        {
            try
            {
                decimal liveCash = _openingCash;
                decimal liveRawGold = _openingRawGold;
                decimal liveRawGoldFine = _openingRawGoldFine;
                decimal liveFineGold = _openingFineGold;

                decimal liveRawSilver = _openingRawSilver;
                decimal liveRawSilverFine = _openingRawSilverFine;
                decimal liveFineSilver = _openingFineSilver;

                if (GoldExchangeRecords != null)
                {
                    foreach (var rec in GoldExchangeRecords)
                    {
                        // An undispatched exchange holds the customer's raw metal: its raw weight
                        // and fine yield count as raw stock until a refinery dispatch flags the
                        // token.
                        if (!rec.IsDispatchedToRefinery && rec.TransactionType == "Exchange")
                        {
                            liveRawGold += rec.RawWeight;
                            liveRawGoldFine += rec.FineGold;
                        }
                        // Fine stock rises by FineGold for purchases and metal jama and falls by
                        // the fine paid out for sales, metal udhar and exchanges. Other types,
                        // such as cash entries and refinery batches, leave it alone. Example:
                        // opening 100 g, a 5 g purchase and an exchange paying 9.16 g give 95.84
                        // g.
                        if (rec.TransactionType == "Purchase" || rec.TransactionType == "Metal Jama (Credit)")
                        {
                            liveFineGold += rec.FineGold;
                        }
                        else if (rec.TransactionType == "Sale" || rec.TransactionType == "Metal Udhar (Debit)" || rec.TransactionType == "Exchange")
                        {
                            liveFineGold -= Math.Abs(rec.FinePaid);
                        }

                        // Cash counts only TotalPaidCash, the cash part, so bank amounts never
                        // touch cash in hand. Cash udhar is saved as a negative amount, and
                        // Math.Abs turns it into a subtraction. Example: opening 50,000, a
                        // purchase paying 10,000 in cash and a cash udhar of 2,000 leave 38,000.
                        if (rec.TransactionType == "Purchase")
                            liveCash -= rec.TotalPaidCash;
                        else if (rec.TransactionType == "Sale" || rec.TransactionType == "Cash Jama (Credit)")
                            liveCash += rec.TotalPaidCash;
                        else if (rec.TransactionType == "Cash Udhar (Debit)")
                            liveCash -= Math.Abs(rec.TotalPaidCash);
                        else if (rec.TransactionType == "Exchange")
                        {
                            // A tie goes to the else branch: with fine paid equal to fine yield,
                            // the total counts as paid out. That total is normally 0, because
                            // PerformCalculation prices a zero gap as 0 and floors the purchase
                            // total at zero.
                            if (rec.FinePaid > rec.FineGold)
                                liveCash += rec.TotalPaidCash; // We gave extra gold -> we RECEIVE cash from Sale
                            else
                                liveCash -= rec.TotalPaidCash; // We extracted fine gold -> we GIVE cash for Purchase
                        }
                    }
                }

                if (SilverExchangeRecords != null)
                {
                    foreach (var rec in SilverExchangeRecords)
                    {
                        // Same rules as the gold loop. Silver records keep their fine silver in
                        // the FineGold field, and their cash goes into the same cash in hand.
                        if (!rec.IsDispatchedToRefinery && rec.TransactionType == "Exchange")
                        {
                            liveRawSilver += rec.RawWeight;
                            liveRawSilverFine += rec.FineGold;
                        }
                        if (rec.TransactionType == "Purchase" || rec.TransactionType == "Metal Jama (Credit)")
                        {
                            liveFineSilver += rec.FineGold;
                        }
                        else if (rec.TransactionType == "Sale" || rec.TransactionType == "Metal Udhar (Debit)" || rec.TransactionType == "Exchange")
                        {
                            liveFineSilver -= Math.Abs(rec.FinePaid);
                        }

                        if (rec.TransactionType == "Purchase")
                            liveCash -= rec.TotalPaidCash;
                        else if (rec.TransactionType == "Sale" || rec.TransactionType == "Cash Jama (Credit)")
                            liveCash += rec.TotalPaidCash;
                        else if (rec.TransactionType == "Cash Udhar (Debit)")
                            liveCash -= Math.Abs(rec.TotalPaidCash);
                        else if (rec.TransactionType == "Exchange")
                        {
                            if (rec.FinePaid > rec.FineGold)
                                liveCash += rec.TotalPaidCash;
                            else
                                liveCash -= rec.TotalPaidCash;
                        }
                    }
                }

                _currentLiveCash = liveCash;
                _currentLiveFineGold = liveFineGold;
                _currentLiveFineSilver = liveFineSilver;

                if (TxtLiveCashInHand != null)
                    TxtLiveCashInHand.Text = $"₹ {liveCash:N2}";

                if (TxtLiveRawGoldStock != null)
                    TxtLiveRawGoldStock.Text = $"{liveRawGold:F3} g";

                if (TxtLiveRawGoldFine != null)
                    TxtLiveRawGoldFine.Text = $"{liveRawGoldFine:F3} g";

                if (TxtLiveGoldStock != null)
                    TxtLiveGoldStock.Text = $"{liveFineGold:F3} g";

                if (TxtLiveRawSilverStock != null)
                    TxtLiveRawSilverStock.Text = $"{liveRawSilver:F3} g";

                if (TxtLiveRawSilverFine != null)
                    TxtLiveRawSilverFine.Text = $"{liveRawSilverFine:F3} g";

                if (TxtLiveSilverStock != null)
                    TxtLiveSilverStock.Text = $"{liveFineSilver:F3} g";
            }
            catch { }
        }

        /// <summary>
        /// Resets both counters to 1 when the calendar day differs from the last day seen.
        /// </summary>
        private void EnsureDailyTokenReset()
        {
            var today = DateTime.Now.ToString("yyyyMMdd");
            if (_lastDateString != today)
            {
                _lastDateString = today;
                _dailyTokenCounterGold = 1;
                _dailyTokenCounterSilver = 1;
            }
        }

        /// <summary>
        /// The next token is one more than the highest number among today's gold and silver tokens,
        /// so both metals share one daily sequence, padded to three digits. Only records whose
        /// EntryDate is today count. Example: gold 001 and 004 plus silver 002 today give 005. With
        /// no tokens today it gives 001, and from 1000 on tokens print with four digits.
        /// </summary>
        private string GetNextMasterTokenNo()
        {
            EnsureDailyTokenReset();
            var goldToday = GoldExchangeRecords?.Where(r => r.EntryDate.Date == DateTime.Today) ?? Enumerable.Empty<GoldExchangeRecord>();
            var silverToday = SilverExchangeRecords?.Where(r => r.EntryDate.Date == DateTime.Today) ?? Enumerable.Empty<GoldExchangeRecord>();

            int goldMax = goldToday.Select(r => ExtractTokenNumber(r.TokenNo)).DefaultIfEmpty(0).Max();
            int silverMax = silverToday.Select(r => ExtractTokenNumber(r.TokenNo)).DefaultIfEmpty(0).Max();

            int nextTokenNumber = Math.Max(goldMax, silverMax) + 1;
            return $"{nextTokenNumber:D3}";
        }

        /// <summary>
        /// Reads the first run of digits anywhere in the token, so 'T-012' gives 12. Blank tokens,
        /// tokens starting with MELT- in any case, tokens without digits and digit runs too large
        /// for an int all give 0, so they never raise the next token.
        /// </summary>
        private int ExtractTokenNumber(string tokenNo)
        {
            if (string.IsNullOrWhiteSpace(tokenNo))
                return 0;

            if (tokenNo.StartsWith("MELT-", StringComparison.OrdinalIgnoreCase))
                return 0;

            var digitsMatch = System.Text.RegularExpressions.Regex.Match(tokenNo, @"\d+");
            if (!digitsMatch.Success)
                return 0;

            return int.TryParse(digitsMatch.Value, out var value) ? value : 0;
        }

        private void GenerateNextToken()
        {
            if (TxtTokenNo != null) TxtTokenNo.Text = GetNextMasterTokenNo();
        }

        // 🔄 TAB SWITCHER LOGIC
        private void SubMode_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the mode name; a null ToString falls back to EXCHANGE.
            if (sender is Button btn && btn.Tag != null)
            {
                var mode = btn.Tag.ToString() ?? "EXCHANGE";
                UpdateSubModeUI(mode);
            }
        }

        /// <summary>
        /// Hides every panel and greys every button, then shows only the ones for the mode; a mode
        /// outside the three cases leaves everything hidden. Focus moves are posted at Input
        /// priority, so they run after the newly visible panel can take focus.
        /// </summary>
        private void UpdateSubModeUI(string mode)
        {
            _activeSubMode = mode.ToUpper();

            // Toggle visibility of panels
            if (PanelSubModeExchange != null) PanelSubModeExchange.Visibility = Visibility.Collapsed;
            if (PanelSubModeSalePurchase != null) PanelSubModeSalePurchase.Visibility = Visibility.Collapsed;
            if (PanelSubModeCreditDebit != null) PanelSubModeCreditDebit.Visibility = Visibility.Collapsed;

            var inactiveBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249)); // #F1F5F9
            var activeBg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(191, 219, 254)); // #BFDBFE

            if (BtnSubModeExchange != null) BtnSubModeExchange.Background = inactiveBg;
            if (BtnSubModeSalePurchase != null) BtnSubModeSalePurchase.Background = inactiveBg;
            if (BtnSubModeCreditDebit != null) BtnSubModeCreditDebit.Background = inactiveBg;

            switch (_activeSubMode)
            {
                case "EXCHANGE":
                    if (PanelSubModeExchange != null) PanelSubModeExchange.Visibility = Visibility.Visible;
                    if (BtnSubModeExchange != null) BtnSubModeExchange.Background = activeBg;
                    if (TxtSectionHeaderTitle != null) TxtSectionHeaderTitle.Text = _isSilverMode ? "⚪ SILVER TUNCH EXCHANGE CENTER" : "🪙 GOLD TUNCH EXCHANGE CENTER";
                    FocusCustomerLedger();
                    break;

                case "SALEPURCHASE":
                    if (PanelSubModeSalePurchase != null) PanelSubModeSalePurchase.Visibility = Visibility.Visible;
                    if (BtnSubModeSalePurchase != null) BtnSubModeSalePurchase.Background = activeBg;
                    if (TxtSectionHeaderTitle != null) TxtSectionHeaderTitle.Text = _isSilverMode ? "⚪ SILVER CASH & BANK SALE / PURCHASE" : "🪙 GOLD CASH & BANK SALE / PURCHASE";
                    
                    // Recalculate sale/purchase defaults on show
                    CalculateSaleMath();
                    CalculatePurchaseMath();

                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                    {
                        if (CmbSaleCustomer != null)
                        {
                            CmbSaleCustomer.Focus();
                        }
                    }));
                    break;

                case "CREDITDEBIT":
                    if (PanelSubModeCreditDebit != null) PanelSubModeCreditDebit.Visibility = Visibility.Visible;
                    if (BtnSubModeCreditDebit != null) BtnSubModeCreditDebit.Background = activeBg;
                    if (TxtSectionHeaderTitle != null) TxtSectionHeaderTitle.Text = "📝 CUSTOMER METAL & CASH CREDIT / DEBIT (UDHARI)";
                    
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                    {
                        if (CmbMetalCreditCustomer != null)
                        {
                            CmbMetalCreditCustomer.Focus();
                        }
                    }));
                    break;
            }
        }

        // 🔄 COMMODITY LIVE TOGGLE
        private void CommodityToggle_Click(object sender, RoutedEventArgs e)
        {
            // LoadRecordForEdit calls this with null arguments after setting the toggle, so the
            // metal is read from IsChecked rather than from the click.
            if (BtnCommodityToggle == null || LblMasterPurchaseRate == null) return;
            _isSilverMode = BtnCommodityToggle.IsChecked == true;

            GenerateNextToken();

            // Writing the master rate boxes raises their TextChanged handlers, which store the
            // same text back into the active metal's rate strings and refresh the forms.
            if (_isSilverMode)
            {
                LblMasterPurchaseRate.Text = "Silver Purchase Rate (₹ / 1kg) *";
                LblMasterSaleRate.Text = "Silver Sale Rate (₹ / 1kg) *";
                TxtMasterPurchaseRate.Text = _lastSilverPurchaseRate;
                TxtMasterSaleRate.Text = _lastSilverSaleRate;

                LblFormTitle.Text = "⚪ NEW SILVER ENTRY";
                LblRawWeight.Text = "1. Purana Chandi / Raw Silver (g) *";
                LblFineGoldYield.Text = "3. Fine Silver Yield (Rounded 3 Decimals)";
                LblFinePaid.Text = "4. Fine Silver Paid / Given (g) [Auto / Edit]";
                LblFormRate.Text = "5. Rate (₹ / 1kg) *";

                if (LblSaleRate != null) LblSaleRate.Text = "Sale Rate (₹ / 1kg) *";
                if (LblPurchaseRate != null) LblPurchaseRate.Text = "Purchase Rate (₹ / 1kg) *";
                if (LblMetalCreditTitle != null) LblMetalCreditTitle.Text = "⚖️ SILVER CREDIT / DEBIT (FINE WEIGHT)";
                if (LblMetalFineWeight != null) LblMetalFineWeight.Text = "Fine Silver Weight (g) *";
            }
            else
            {
                LblMasterPurchaseRate.Text = "Gold Purchase Rate (₹ / 10g) *";
                LblMasterSaleRate.Text = "Gold Sale Rate (₹ / 10g) *";
                TxtMasterPurchaseRate.Text = _lastGoldPurchaseRate;
                TxtMasterSaleRate.Text = _lastGoldSaleRate;

                LblFormTitle.Text = "🪙 NEW GOLD ENTRY";
                LblRawWeight.Text = "1. Purana Sona / Raw Weight (g) *";
                LblFineGoldYield.Text = "3. Fine Gold Yield (Rounded 3 Decimals)";
                LblFinePaid.Text = "4. Fine Gold Paid / Given (g) [Auto / Edit]";
                LblFormRate.Text = "5. Rate (₹ / 10g) *";

                if (LblSaleRate != null) LblSaleRate.Text = "Sale Rate (₹ / 10g) *";
                if (LblPurchaseRate != null) LblPurchaseRate.Text = "Purchase Rate (₹ / 10g) *";
                if (LblMetalCreditTitle != null) LblMetalCreditTitle.Text = "⚖️ GOLD CREDIT / DEBIT (FINE WEIGHT)";
                if (LblMetalFineWeight != null) LblMetalFineWeight.Text = "Fine Gold Weight (g) *";
            }

            // These copies ignore the override flags, so switching metal replaces any typed
            // exchange, sale or purchase rate. For the exchange rate, CalculateExchange then puts
            // in the active master rate unless the override flag is set.
            TxtGoldRate.Text = TxtMasterPurchaseRate.Text;
            if (TxtSaleRate != null) TxtSaleRate.Text = TxtMasterSaleRate.Text;
            if (TxtPurchaseRate != null) TxtPurchaseRate.Text = TxtMasterPurchaseRate.Text;

            CalculateExchange();
            CalculateSaleMath();
            CalculatePurchaseMath();
            // Re-applies the current sub mode, so the header shows the new metal and focus returns
            // to that form.
            UpdateSubModeUI(_activeSubMode);
        }

        /// <summary>
        /// Loads every ledger, puts a Cash Customer ledger first when none by that name exists, and
        /// binds 'Name (mobile)' strings to all five customer combos. Errors are swallowed, leaving
        /// the previous list and bindings.
        /// </summary>
        private void LoadCustomerLedgers()
        {
            try
            {
                var svc = new LedgerService();
                _ledgers = svc.GetAllLedgers();
                
                if (!_ledgers.Any(x => x.LedgerName.Equals("Cash Customer", StringComparison.OrdinalIgnoreCase)))
                {
                    // This entry exists only in memory, and its mobile is the one the WhatsApp
                    // sender skips.
                    _ledgers.Insert(0, new CustomerLedger { LedgerName = "Cash Customer", Mobile = "9999999999", ClosingBalance = 0, BalanceType = "Cr" });
                }

                var displayItems = _ledgers.Select(x => x.LedgerName + " (" + x.Mobile + ")").ToList();

                if (CmbCustomerLedger != null) CmbCustomerLedger.ItemsSource = displayItems;
                if (CmbSaleCustomer != null) CmbSaleCustomer.ItemsSource = displayItems;
                if (CmbPurchaseCustomer != null) CmbPurchaseCustomer.ItemsSource = displayItems;
                if (CmbMetalCreditCustomer != null) CmbMetalCreditCustomer.ItemsSource = displayItems;
                if (CmbCashCreditCustomer != null) CmbCashCreditCustomer.ItemsSource = displayItems;

                ResetAllCustomerDropdownsToCashCustomer();
            }
            catch { }
        }

        /// <summary>
        /// Selects index 0 in every combo that has items. That is the Cash Customer entry only when
        /// LoadCustomerLedgers inserted it; otherwise it is the first ledger the service listed.
        /// </summary>
        private void ResetAllCustomerDropdownsToCashCustomer()
        {
            if (CmbCustomerLedger != null && CmbCustomerLedger.Items.Count > 0) CmbCustomerLedger.SelectedIndex = 0;
            if (CmbSaleCustomer != null && CmbSaleCustomer.Items.Count > 0) CmbSaleCustomer.SelectedIndex = 0;
            if (CmbPurchaseCustomer != null && CmbPurchaseCustomer.Items.Count > 0) CmbPurchaseCustomer.SelectedIndex = 0;
            if (CmbMetalCreditCustomer != null && CmbMetalCreditCustomer.Items.Count > 0) CmbMetalCreditCustomer.SelectedIndex = 0;
            if (CmbCashCreditCustomer != null && CmbCashCreditCustomer.Items.Count > 0) CmbCashCreditCustomer.SelectedIndex = 0;
        }

        /// <summary>
        /// Relies on the display list and _ledgers sharing one order. A cleared selection (index
        /// -1) keeps the previous customer.
        /// </summary>
        private void CmbCustomerLedger_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbCustomerLedger.SelectedIndex >= 0 && CmbCustomerLedger.SelectedIndex < _ledgers.Count)
            {
                _selectedCustomer = _ledgers[CmbCustomerLedger.SelectedIndex];
            }
        }

        /// <summary>
        /// Enter in a plain text box moves focus to the next control and selects its text. Text
        /// boxes inside a combo and the exchange form's own fields are skipped and the event stays
        /// unhandled, so their own Enter handling decides what happens.
        /// </summary>
        private void ExchangeView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if (e.OriginalSource is not TextBox tb) return;

            if (FindParent<ComboBox>(tb) != null)
            {
                return;
            }

            if (tb == TxtMasterPurchaseRate || tb == TxtMasterSaleRate || tb == TxtRawWeight ||
                tb == TxtTunchPercent || tb == TxtFinePaid || tb == TxtGoldRate || tb == TxtCharges ||
                tb == TxtTotalPaidCash || tb == TxtExchangeBankAmount)
            {
                return;
            }

            e.Handled = true;
            tb.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));

            // Posted at Input priority, so the select-all applies to the box that has just
            // received focus.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                if (System.Windows.Input.Keyboard.FocusedElement is TextBox focused)
                {
                    focused.SelectAll();
                }
            }));
        }

        /// <summary>
        /// Enter in a customer combo commits a choice and jumps to that form's first field. The
        /// item is chosen in this order: the highlighted dropdown row under keyboard focus, the
        /// list view's current item, the current selection, the first item starting with the typed
        /// text (ignoring case), then the first item. Example: typing 'ra' with nothing highlighted
        /// or selected picks the first entry beginning 'Ra'.
        /// </summary>
        private void CustomerCombo_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not ComboBox combo || e.Key != Key.Enter) return;

            object? selectedItem = null;
            if (System.Windows.Input.Keyboard.FocusedElement is DependencyObject focusedElement && ItemsControl.ContainerFromElement(combo, focusedElement) is ComboBoxItem container)
            {
                selectedItem = combo.ItemContainerGenerator.ItemFromContainer(container);
            }

            if (selectedItem is null && CollectionViewSource.GetDefaultView(combo.ItemsSource) is { } view && view.CurrentItem is not null && combo.Items.Contains(view.CurrentItem))
            {
                selectedItem = view.CurrentItem;
            }
            selectedItem ??= combo.SelectedItem;
            if (selectedItem is null && !string.IsNullOrWhiteSpace(combo.Text))
            {
                selectedItem = combo.Items.Cast<object?>().FirstOrDefault(item => item?.ToString()?.StartsWith(combo.Text, StringComparison.OrdinalIgnoreCase) == true);
            }
            selectedItem ??= combo.Items.Count > 0 ? combo.Items[0] : null;
            if (selectedItem != null) combo.SelectedItem = selectedItem;
            combo.IsDropDownOpen = false;
            e.Handled = true;

            // Each combo leads to its own first input. Any other combo, the cash credit one
            // included, goes to the cash amount.
            UIElement? target = combo == CmbCustomerLedger ? TxtRawWeight :
                                combo == CmbSaleCustomer ? TxtSaleFineWeight :
                                combo == CmbPurchaseCustomer ? TxtPurchaseFineWeight :
                                combo == CmbMetalCreditCustomer ? TxtMetalCreditWeight :
                                TxtCashCreditAmount;

            if (target != null)
            {
                target.Focus();
                if (target is TextBox tb)
                {
                    tb.SelectAll();
                }
            }
        }

        /// <summary>
        /// After a ledger is created, all combos are reloaded and reset, and then the exchange
        /// combo selects the new ledger by its display string.
        /// </summary>
        private void NewLedger_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new LedgerDialog(null);
            var owner = Window.GetWindow(this);
            if (owner != null) dlg.Owner = owner;
            if (dlg.ShowDialog() == true)
            {
                LoadCustomerLedgers();
                CmbCustomerLedger.SelectedItem = dlg.LedgerInstance.LedgerName + " (" + dlg.LedgerInstance.Mobile + ")";
            }
        }

        /// <summary>
        /// Needs a selected exchange customer. After saving, the edited ledger is reselected the
        /// same way as a new one.
        /// </summary>
        private void AlterLedger_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCustomer == null) return;
            var dlg = new LedgerDialog(_selectedCustomer);
            var owner = Window.GetWindow(this);
            if (owner != null) dlg.Owner = owner;
            if (dlg.ShowDialog() == true)
            {
                LoadCustomerLedgers();
                CmbCustomerLedger.SelectedItem = dlg.LedgerInstance.LedgerName + " (" + dlg.LedgerInstance.Mobile + ")";
            }
        }

        /// <summary>
        /// Selecting the whole text on focus lets typing replace the old value.
        /// </summary>
        private void FormInput_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                tb.SelectAll();
            }
        }

        // 🕶️ Uniform 3-decimal formatting on focus exit
        private void WeightInput_LostFocus(object sender, RoutedEventArgs e)
        {
            // Text that does not parse is left as typed. Valid text is rewritten with three
            // decimals, which raises the box's TextChanged handlers again.
            if (sender is TextBox tb)
            {
                if (decimal.TryParse(tb.Text, out var val))
                {
                    tb.Text = val.ToString("F3");
                }
            }
        }

        /// <summary>
        /// The first click into an unfocused box focuses it and selects everything. Marking the
        /// click handled stops the mouse from placing the caret and clearing that selection. Clicks
        /// in a box that already has focus behave normally.
        /// </summary>
        private void FormInput_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox tb && !tb.IsKeyboardFocusWithin)
            {
                tb.Focus();
                tb.SelectAll();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Each time the view loads, the exchange form is cleared, which also drops any pending
        /// edit, and focus goes to the customer combo.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Clear_Click(null, null);
            FocusCustomerLedger();
        }

        /// <summary>
        /// Posted at ContextIdle, so it runs after loading and layout work; both Focus and
        /// Keyboard.Focus are called on the combo.
        /// </summary>
        public void FocusCustomerLedger()
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
            {
                if (CmbCustomerLedger != null)
                {
                    CmbCustomerLedger.Focus();
                    System.Windows.Input.Keyboard.Focus(CmbCustomerLedger);
                }
            }));
        }

        /// <summary>
        /// Enter walks the exchange fields in a fixed order: raw weight, tunch, fine paid, rate,
        /// charges, total cash. Boxes outside that chain move on to the next control in tab order.
        /// </summary>
        private void FormInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                UIElement? target = null;
                if (sender == TxtRawWeight) target = TxtTunchPercent;
                else if (sender == TxtTunchPercent) target = TxtFinePaid;
                else if (sender == TxtFinePaid) target = TxtGoldRate;
                else if (sender == TxtGoldRate) target = TxtCharges;
                else if (sender == TxtCharges) target = TxtTotalPaidCash;

                if (target != null)
                {
                    target.Focus();
                    if (target is TextBox tbTarget)
                    {
                        tbTarget.SelectAll();
                    }
                }
                else if (sender is UIElement current)
                {
                    current.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
                }
            }
        }

        /// <summary>
        /// Set while a positive reverse cash total is typed; CalculateExchange then keeps the typed
        /// total instead of overwriting it. Typing in fine paid clears it.
        /// </summary>
        private bool _reverseCashInputActive = false;
        /// <summary>
        /// Set while the total cash text begins with '+'. It makes the reverse calculation work in
        /// sale mode at the master sale rate. Clear_Click clears it.
        /// </summary>
        private bool _reverseSaleModeRequested = false;

        /// <summary>
        /// Starts a reverse sale entry by replacing the box's text with '+' and putting the caret
        /// after it. A check posted at ApplicationIdle writes the prefix again if the focused box
        /// has become blank or 0.00 in the meantime.
        /// </summary>
        private void SetReverseSalePrefix()
        {
            if (TxtTotalPaidCash == null) return;
            _reverseSaleModeRequested = true;
            TxtTotalPaidCash.Text = "+";
            TxtTotalPaidCash.CaretIndex = 1;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                if (TxtTotalPaidCash != null && TxtTotalPaidCash.IsKeyboardFocusWithin)
                {
                    if (string.IsNullOrWhiteSpace(TxtTotalPaidCash.Text) || TxtTotalPaidCash.Text == "0.00")
                    {
                        TxtTotalPaidCash.Text = "+";
                        TxtTotalPaidCash.CaretIndex = 1;
                    }
                }
            }));
        }

        /// <summary>
        /// A typed '+' is swallowed and SetReverseSalePrefix writes the prefix itself. The key
        /// handler below treats the plus keys the same way.
        /// </summary>
        private void TxtTotalPaidCash_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.Text == "+")
            {
                SetReverseSalePrefix();
                e.Handled = true;
            }
        }

        private void TxtTotalPaidCash_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Add || e.Key == Key.OemPlus)
            {
                SetReverseSalePrefix();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // With the bank split visible, Enter goes to the bank amount first; otherwise it
                // saves the exchange at once.
                if (ChkExchangeIncludeBank != null && ChkExchangeIncludeBank.IsChecked == true && TxtExchangeBankAmount != null && TxtExchangeBankAmount.IsVisible)
                {
                    TxtExchangeBankAmount.Focus();
                    TxtExchangeBankAmount.SelectAll();
                }
                else
                {
                    SaveExchange_Click(sender, e);
                }
            }
        }

        private void TxtExchangeBankAmount_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                SaveExchange_Click(sender, e);
            }
        }

        /// <summary>
        /// Rounds to two decimals, rounding up only when the part beyond the second decimal is at
        /// least 0.006. Example: 12.345 gives 1234.5 + 0.4 = 1234.9, truncated to 12.34, while
        /// 12.346 gives 1235.0, which is 12.35; 9.16 stays 9.16.
        /// </summary>
        private static decimal RoundFineYield(decimal value)
        {
            return Math.Truncate((value * 100m) + 0.4m) / 100m;
        }

        /// <summary>
        /// Reads the exchange form and returns fine yield, fine paid, the rate used, the priced gap
        /// and the total after charges. If any box is null it returns a default result. It writes
        /// to the master boxes when a master rate is zero, and to the exchange rate box when that
        /// rate is not overridden.
        /// </summary>
        private GoldExchangeCalculationResult PerformCalculation()
        {
            if (TxtRawWeight == null || TxtTunchPercent == null || TxtMasterPurchaseRate == null || TxtMasterSaleRate == null || TxtGoldRate == null || TxtFinePaid == null || TxtCharges == null)
            {
                return new GoldExchangeCalculationResult();
            }

            decimal.TryParse(TxtRawWeight.Text, out var raw);
            decimal.TryParse(TxtTunchPercent.Text, out var tunch);

            decimal.TryParse(TxtMasterPurchaseRate.Text, out var pRate);
            decimal.TryParse(TxtMasterSaleRate.Text, out var sRate);

            // A zero or unparseable master rate falls back to the stored rate string and then to a
            // built-in value, and the box is rewritten so the screen shows the rate actually used.
            if (pRate == 0)
            {
                decimal.TryParse(_isSilverMode ? _lastSilverPurchaseRate : _lastGoldPurchaseRate, out pRate);
                if (pRate == 0) pRate = _isSilverMode ? 88000m : 140500m;
                if (TxtMasterPurchaseRate != null) TxtMasterPurchaseRate.Text = pRate.ToString("F2");
            }
            if (sRate == 0)
            {
                decimal.TryParse(_isSilverMode ? _lastSilverSaleRate : _lastGoldSaleRate, out sRate);
                if (sRate == 0) sRate = _isSilverMode ? 91000m : 141400m;
                if (TxtMasterSaleRate != null) TxtMasterSaleRate.Text = sRate.ToString("F2");
            }

            // Gold rates are per 10 g and silver rates per 1 kg, so dividing by 10 or 1000 gives a
            // rate per gram.
            decimal divisor = _isSilverMode ? 1000m : 10m;
            decimal fine = RoundFineYield(raw * tunch / 100m);

            // When CalculateExchange calls this method the guard is already set, so this write is
            // skipped; that method writes the same text itself.
            if (!_isCalculating)
            {
                _isCalculating = true;
                if (TxtFineGold != null) TxtFineGold.Text = $"{fine:F3} g";
                _isCalculating = false;
            }

            decimal.TryParse(TxtFinePaid.Text, out var paid);
            // Paying out more fine than was yielded means the shop sells the extra, so the sale
            // rate applies; paying out equal or less is a purchase at the purchase rate.
            bool isSaleMode = paid > fine;
            decimal activeRateMaster = isSaleMode ? sRate : pRate;

            decimal.TryParse(TxtGoldRate.Text, out decimal exchangeRate);
            // Unless the user typed a rate, the rate box follows the mode, so crossing between
            // purchase and sale swaps the rate automatically.
            if (TxtGoldRate != null && !_userOverrodeGoldRate)
            {
                TxtGoldRate.Text = activeRateMaster.ToString("F2");
                exchangeRate = activeRateMaster;
            }

            decimal ratePerGram = exchangeRate / divisor;
            // Only the gap between fine yield and fine paid is priced. Example: yield 9.16 g, paid
            // 8.00 g, gold at 71,500 per 10 g is 7,150 per g, so the amount is 1.16 x 7,150 =
            // 8,294.
            decimal amount = Math.Abs(fine - paid) * ratePerGram;

            decimal.TryParse(TxtCharges.Text, out var charges);
            // In a sale, charges are added to what the customer pays; in a purchase they are taken
            // off what the shop pays, floored at zero. Example: 8,294 with 100 charges gives 8,194
            // as a purchase and 8,394 as a sale.
            decimal total = isSaleMode ? amount + charges : Math.Max(0, amount - charges);

            return new GoldExchangeCalculationResult
            {
                RawWeight = raw,
                TunchPercent = tunch,
                FineGold = fine,
                FinePaid = paid,
                PurchaseRateMaster = pRate,
                SaleRateMaster = sRate,
                ActiveRateMaster = exchangeRate,
                Amount = amount,
                Charges = charges,
                TotalPaidCash = total,
                IsSaleMode = isSaleMode,
                IsSilverMode = _isSilverMode
            };
        }

        /// <summary>
        /// Recomputes the exchange form and its labels in one guarded pass. With preserveTotalCash,
        /// or while a reverse entry is active in an edition that allows it, the typed total cash
        /// stays and drives the cash and bank split; otherwise the computed total replaces it.
        /// </summary>
        private void CalculateExchange(bool preserveTotalCash = false)
        {
            if (_isCalculating) return;
            _isCalculating = true;
            try
            {
                var result = PerformCalculation();

                if (TxtFineGold != null) TxtFineGold.Text = $"{result.FineGold:F3} g";
                if (TxtAmount != null) TxtAmount.Text = $"₹ {result.Amount:N2}";

                bool keepReverseCash = preserveTotalCash || ((_reverseCashInputActive || _reverseSaleModeRequested) && IsReverseCashCalculationAllowed);
                if (TxtTotalPaidCash != null && !keepReverseCash)
                {
                    TxtTotalPaidCash.Text = result.TotalPaidCash.ToString("F2");
                }

                decimal effectiveCash = result.TotalPaidCash;
                if (keepReverseCash && TxtTotalPaidCash != null)
                {
                    // The '+' prefix is stripped before parsing. If the text still does not parse,
                    // the computed total is used for the split.
                    var rawText = (TxtTotalPaidCash.Text ?? string.Empty).Trim().TrimStart('+');
                    if (decimal.TryParse(rawText, out var parsedCash))
                    {
                        effectiveCash = parsedCash;
                    }
                }
                CalculateExchangePaymentSplit(effectiveCash);

                string metalName = _isSilverMode ? "Silver" : "Gold";
                // A positive difference is extra fine sold to the customer and a negative one is
                // fine bought from them; the labels and colours follow that sign. Example: yield
                // 9.160 g and paid 10.000 g show 0.840 g (Sale).
                decimal diff = result.FinePaid - result.FineGold;

                if (LblExtraGoldTitle != null)
                {
                    if (diff > 0)
                    {
                        LblExtraGoldTitle.Text = $"Sale {metalName} (g)";
                        LblExtraGoldTitle.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#047857"));
                    }
                    else if (diff < 0)
                    {
                        LblExtraGoldTitle.Text = $"Purchase {metalName} (g)";
                        LblExtraGoldTitle.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B91C1C"));
                    }
                    else
                    {
                        LblExtraGoldTitle.Text = $"Sale / Pur {metalName} (g)";
                        LblExtraGoldTitle.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#475569"));
                    }
                }

                if (TxtExtraGoldDisplay != null)
                {
                    if (diff > 0)
                    {
                        TxtExtraGoldDisplay.Text = $"{diff:F3} g (Sale)";
                        TxtExtraGoldDisplay.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#047857"));
                    }
                    else if (diff < 0)
                    {
                        TxtExtraGoldDisplay.Text = $"{Math.Abs(diff):F3} g (Pur)";
                        TxtExtraGoldDisplay.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B91C1C"));
                    }
                    else
                    {
                        TxtExtraGoldDisplay.Text = "0.000 g";
                        TxtExtraGoldDisplay.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0F172A"));
                    }
                }

                if (LblFinePaid != null)
                {
                    LblFinePaid.Text = result.IsSaleMode
                        ? $"4. Fine {metalName} Return (Extra {result.FinePaid - result.FineGold:F3}g -> SALE MODE)"
                        : $"4. Fine {metalName} Paid / Given (g) [Auto / Edit]";
                    LblFinePaid.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(result.IsSaleMode ? "#D97706" : "#1E293B"));
                }
            }
            finally
            {
                _isCalculating = false;
            }
        }

        /// <summary>
        /// A change made while the rate box has keyboard focus counts as typed and pins the rate.
        /// Writes made during a calculation return at the guard.
        /// </summary>
        private void TxtGoldRate_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isCalculating) return;
            if (TxtGoldRate != null && TxtGoldRate.IsKeyboardFocusWithin)
            {
                _userOverrodeGoldRate = true;
            }
            CalculateExchange();
        }

        /// <summary>
        /// Until fine paid is overridden, it mirrors the fine yield, so a new exchange starts by
        /// returning equal fine at a zero amount. Example: raw 10.000 g at 91.60% gives 9.16 g,
        /// written to fine paid as 9.160. The guard stops that write from marking fine paid as
        /// typed.
        /// </summary>
        private void RawWeight_Tunch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isCalculating) return;
            if (!_userOverrodeFinePaid && TxtRawWeight != null && TxtTunchPercent != null && TxtFinePaid != null)
            {
                decimal.TryParse(TxtRawWeight.Text, out var raw);
                decimal.TryParse(TxtTunchPercent.Text, out var tunch);
                decimal fine = RoundFineYield(raw * tunch / 100m);

                _isCalculating = true;
                TxtFinePaid.Text = fine.ToString("F3");
                _isCalculating = false;
            }
            CalculateExchange();
        }

        /// <summary>
        /// Typing in fine paid pins it against raw weight and tunch edits and ends reverse cash
        /// entry, so the total cash follows fine paid again.
        /// </summary>
        private void TxtFinePaid_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isCalculating) return;
            if (TxtFinePaid != null && TxtFinePaid.IsKeyboardFocusWithin)
            {
                _userOverrodeFinePaid = true;
                _reverseCashInputActive = false;
            }
            CalculateExchange();
        }

        /// <summary>
        /// Walks up the visual tree from the child to the nearest T, or null when there is none.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = System.Windows.Media.VisualTreeHelper.GetParent(child);
            while (parent != null && parent is not T)
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            return parent as T;
        }

        private void CalculateExchange_TextChanged(object sender, TextChangedEventArgs e)
        {
            CalculateExchange();
        }

        /// <summary>
        /// Live pricing (UseLivePricing = 1) makes both master rate boxes read-only and greys them,
        /// and the tooltip points the user to the premium or mode settings. Otherwise the boxes are
        /// editable.
        /// </summary>
        public void ApplyLiveRateEditLock()
        {
            var licenseConfig = new LanleRen.WPF.Services.LiveMcxRateService();
            var settings = licenseConfig.GetSettings();
            bool isLiveMode = settings.UseLivePricing == 1;

            foreach (var textBox in new[] { TxtMasterPurchaseRate, TxtMasterSaleRate })
            {
                if (textBox != null)
                {
                    textBox.IsReadOnly = isLiveMode;
                    textBox.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(isLiveMode ? "#E2E8F0" : "#FFFFFF"));
                    textBox.ToolTip = isLiveMode ? "Live MCX mode is active. Change premium or switch to Fixed / Manual mode in Live Rate Settings." : "Fixed / Manual mode: enter your flat rate.";
                }
            }
        }

        /// <summary>
        /// Each rate is the passed value plus its configured premium. Example: gold 71,000 with a
        /// 500 purchase premium stores 71500.00. Both metals update at once, the active metal's
        /// values go into the master boxes, the form rates follow unless overridden, and then the
        /// rates are saved and every form recalculates.
        /// </summary>
        public void ApplyLiveMcxRates(decimal goldMcx, decimal silverMcx, LanleRen.WPF.Services.LiveRateSettings settings)
        {
            _lastGoldPurchaseRate = (goldMcx + settings.GoldPurchasePremium).ToString("F2");
            _lastGoldSaleRate = (goldMcx + settings.GoldSalePremium).ToString("F2");
            _lastSilverPurchaseRate = (silverMcx + settings.SilverPurchasePremium).ToString("F2");
            _lastSilverSaleRate = (silverMcx + settings.SilverSalePremium).ToString("F2");

            // Writing the master boxes runs their TextChanged handlers. The boxes are not focused
            // at that point, so those handlers do not save; the explicit save below does.
            if (TxtMasterPurchaseRate != null)
                TxtMasterPurchaseRate.Text = _isSilverMode ? _lastSilverPurchaseRate : _lastGoldPurchaseRate;
            if (TxtMasterSaleRate != null)
                TxtMasterSaleRate.Text = _isSilverMode ? _lastSilverSaleRate : _lastGoldSaleRate;

            if (TxtGoldRate != null && !_userOverrodeGoldRate)
                TxtGoldRate.Text = TxtMasterPurchaseRate?.Text ?? _lastGoldPurchaseRate;
            if (TxtPurchaseRate != null && !_userOverrodePurchaseRate)
                TxtPurchaseRate.Text = TxtMasterPurchaseRate?.Text ?? _lastGoldPurchaseRate;
            if (TxtSaleRate != null && !_userOverrodeSaleRate)
                TxtSaleRate.Text = TxtMasterSaleRate?.Text ?? _lastGoldSaleRate;

            SaveCurrentMasterRatesToDb();
            CalculateExchange();
            CalculateSaleMath();
            CalculatePurchaseMath();
        }

        /// <summary>
        /// Updates row 1 of CurrentMasterRates from the four rate strings, and a string that does
        /// not parse is written as 0. If row 1 does not exist the update changes nothing, and
        /// errors are ignored.
        /// </summary>
        private void SaveCurrentMasterRatesToDb()
        {
            try
            {
                decimal.TryParse(_lastGoldPurchaseRate, out var gp);
                decimal.TryParse(_lastGoldSaleRate, out var gs);
                decimal.TryParse(_lastSilverPurchaseRate, out var sp);
                decimal.TryParse(_lastSilverSaleRate, out var ss);

                using var conn = LanleRen.Core.Database.DatabaseContext.GetConnection();
                conn.Execute("UPDATE CurrentMasterRates SET GoldPurchaseRate=@GoldPurchaseRate, GoldSaleRate=@GoldSaleRate, SilverPurchaseRate=@SilverPurchaseRate, SilverSaleRate=@SilverSaleRate, UpdatedDate=@UpdatedDate WHERE Id=1",
                    new
                    {
                        GoldPurchaseRate = gp,
                        GoldSaleRate = gs,
                        SilverPurchaseRate = sp,
                        SilverSaleRate = ss,
                        UpdatedDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    });
            }
            catch { }
        }

        /// <summary>
        /// Clears MasterRates once per database, takes a snapshot at once, then checks every
        /// minute. The per-hour key limits it to one row per clock hour.
        /// </summary>
        private void StartHourlyRateSnapshots()
        {
            ResetLegacyRateHistoryOnce();
            CaptureHourlyRateSnapshot();
            _hourlyRateSnapshotTimer.Interval = TimeSpan.FromMinutes(1);
            _hourlyRateSnapshotTimer.Tick += (_, _) => CaptureHourlyRateSnapshot();
            _hourlyRateSnapshotTimer.Start();
        }

        /// <summary>
        /// A single-row table, with Id forced to 1, records whether the MasterRates wipe has run.
        /// INSERT OR IGNORE creates that row only the first time, so the delete runs once and later
        /// starts skip it.
        /// </summary>
        private void ResetLegacyRateHistoryOnce()
        {
            try
            {
                using var conn = LanleRen.Core.Database.DatabaseContext.GetConnection();
                conn.Execute("CREATE TABLE IF NOT EXISTS RateHistoryMigration (Id INTEGER PRIMARY KEY CHECK(Id=1), Completed INTEGER NOT NULL DEFAULT 0);");
                conn.Execute("INSERT OR IGNORE INTO RateHistoryMigration (Id, Completed) VALUES (1, 0);");

                var completed = conn.ExecuteScalar<long>("SELECT Completed FROM RateHistoryMigration WHERE Id=1");
                if (completed == 0)
                {
                    conn.Execute("DELETE FROM MasterRates;");
                    conn.Execute("UPDATE RateHistoryMigration SET Completed=1 WHERE Id=1;");
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves the current rates, then inserts a MasterRates row keyed to the start of the hour
        /// when none exists yet. Example: ticks at 10:05 and 10:47 both use 10:00:00, so only the
        /// first inserts, and 11:00 starts a new row.
        /// </summary>
        private void CaptureHourlyRateSnapshot()
        {
            try
            {
                SaveCurrentMasterRatesToDb();

                decimal.TryParse(_lastGoldPurchaseRate, out var gp);
                decimal.TryParse(_lastGoldSaleRate, out var gs);
                decimal.TryParse(_lastSilverPurchaseRate, out var sp);
                decimal.TryParse(_lastSilverSaleRate, out var ss);

                var hour = DateTime.Now.ToString("yyyy-MM-dd HH:00:00");
                using var conn = LanleRen.Core.Database.DatabaseContext.GetConnection();

                var exists = conn.ExecuteScalar<long>("SELECT COUNT(*) FROM MasterRates WHERE UpdatedDate=@hour", new { hour });
                if (exists == 0)
                {
                    conn.Execute("INSERT INTO MasterRates (GoldPurchaseRate, GoldSaleRate, SilverPurchaseRate, SilverSaleRate, UpdatedDate) VALUES (@gpRate, @gsRate, @spRate, @ssRate, @hour)",
                        new { gpRate = gp, gsRate = gs, spRate = sp, ssRate = ss, hour });
                }
            }
            catch { }
        }

        /// <summary>
        /// Stores the rate for the active metal and copies it into the purchase form, unless a
        /// purchase rate was typed there. Only typing saves to the database; code changes such as
        /// the metal toggle or live rates do not write here.
        /// </summary>
        private void TxtMasterPurchaseRate_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TxtMasterPurchaseRate != null)
            {
                // Stores the raw text even if it does not parse; PerformCalculation falls back
                // when the rate is zero or unparseable.
                if (_isSilverMode) _lastSilverPurchaseRate = TxtMasterPurchaseRate.Text;
                else _lastGoldPurchaseRate = TxtMasterPurchaseRate.Text;
                
                // Sync default rates in secondary forms
                if (TxtPurchaseRate != null && !_userOverrodePurchaseRate) TxtPurchaseRate.Text = TxtMasterPurchaseRate.Text;

                if (TxtMasterPurchaseRate.IsKeyboardFocusWithin)
                {
                    SaveCurrentMasterRatesToDb();
                }
            }
            CalculateExchange();
            CalculatePurchaseMath();
        }

        /// <summary>
        /// Works like the purchase handler, for the sale rate. It stores the text for the active
        /// metal, copies it into the sale form unless the sale rate was typed there, saves to the
        /// database only when the user typed it, and recalculates the exchange and sale forms.
        /// </summary>
        private void TxtMasterSaleRate_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TxtMasterSaleRate != null)
            {
                if (_isSilverMode) _lastSilverSaleRate = TxtMasterSaleRate.Text;
                else _lastGoldSaleRate = TxtMasterSaleRate.Text;

                // Sync default rates in secondary forms
                if (TxtSaleRate != null && !_userOverrodeSaleRate) TxtSaleRate.Text = TxtMasterSaleRate.Text;

                if (TxtMasterSaleRate.IsKeyboardFocusWithin)
                {
                    SaveCurrentMasterRatesToDb();
                }
            }
            CalculateExchange();
            CalculateSaleMath();
        }

        /// <summary>
        /// Reverse calculation: the typed total cash decides fine paid. Without '+', the cash is
        /// what the shop pays for fine kept back, at the form rate; with '+', it is what the
        /// customer pays for extra fine, at the master sale rate. In Basic edition it only
        /// recalculates. The guard keeps the fine paid write from counting as typed.
        /// </summary>
        private void TxtTotalPaidCash_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isCalculating || TxtTotalPaidCash == null || TxtFinePaid == null) return;
            if (!IsReverseCashCalculationAllowed)
            {
                CalculateExchange();
                return;
            }

            _isCalculating = true;
            try
            {
                var inputText = TxtTotalPaidCash.Text?.Trim() ?? string.Empty;
                _reverseSaleModeRequested = inputText.StartsWith("+");
                bool forceSaleMode = _reverseSaleModeRequested;
                var cleanText = inputText.TrimStart('+');
                decimal.TryParse(cleanText, out var enteredCash);
                // Zero or unparseable cash turns reverse mode off, so the next calculation can
                // overwrite the box again.
                _reverseCashInputActive = enteredCash > 0;

                decimal.TryParse(TxtRawWeight.Text, out decimal raw);
                decimal.TryParse(TxtTunchPercent.Text, out decimal tunch);
                decimal.TryParse(TxtGoldRate.Text, out decimal rate);
                decimal.TryParse(TxtCharges.Text, out decimal charges);

                // With '+', the master sale rate replaces the form rate, even if the form rate was
                // typed.
                if (forceSaleMode && TxtMasterSaleRate != null && decimal.TryParse(TxtMasterSaleRate.Text, out decimal masterSaleRate))
                {
                    rate = masterSaleRate;
                }

                decimal divisor = _isSilverMode ? 1000m : 10m;
                decimal ratePerGram = rate / divisor;
                decimal fine = RoundFineYield(raw * tunch / 100m);

                if (!forceSaleMode && ratePerGram > 0 && enteredCash > 0)
                {
                    // A purchase can pay at most the value of the whole fine yield less charges; a
                    // larger entry is cut down and the box rewritten. Example: a 9.16 g yield at
                    // 7,150 per g with 100 charges caps the cash at 65,394.
                    decimal maxPayable = Math.Max(0, fine * ratePerGram - charges);
                    if (enteredCash > maxPayable)
                    {
                        enteredCash = maxPayable;
                        TxtTotalPaidCash.Text = enteredCash.ToString("F2");
                        TxtTotalPaidCash.ToolTip = $"Maximum payable for available fine metal: Rs. {maxPayable:N2}";
                    }
                }

                if (ratePerGram > 0 && enteredCash <= 0)
                {
                    // A lone '+' or a blank box resets fine paid to the yield, the starting point
                    // for a new reverse entry.
                    if (inputText == "+" || string.IsNullOrWhiteSpace(inputText))
                    {
                        TxtFinePaid.Text = fine.ToString("F3");
                    }
                }

                if (ratePerGram > 0 && enteredCash > 0)
                {
                    // Charges come off the customer's payment in a sale and go on top of the
                    // shop's payment in a purchase, as in PerformCalculation. Purchase example:
                    // 8,194 cash + 100 = 8,294, / 7,150 = 1.160 g, so fine paid is 9.160 - 1.160 =
                    // 8.000. Sale example: '+7150' at 7,350 per g with no charges gives 0.973 g
                    // extra, added to the yield.
                    decimal metalValue = forceSaleMode ? (enteredCash - charges) : (enteredCash + charges);
                    if (metalValue < 0) metalValue = 0;
                    // Fine is rounded to three decimals with halves away from zero, unlike the
                    // two-decimal RoundFineYield used for the yield.
                    decimal requiredFine = Math.Round(metalValue / ratePerGram, 3, MidpointRounding.AwayFromZero);
                    decimal newFinePaid = forceSaleMode ? fine + requiredFine : fine - requiredFine;
                    // Asking for more fine than the yield in a purchase would make fine paid
                    // negative, so it stops at zero.
                    if (newFinePaid < 0) newFinePaid = 0;
                    TxtFinePaid.Text = newFinePaid.ToString("F3");
                }
            }
            finally
            {
                _isCalculating = false;
                // The recalculation runs after the guard is cleared and keeps the typed total.
                CalculateExchange(true);
            }
        }

        /// <summary>
        /// On leaving the box, the total is kept when reverse entry is allowed, so a typed total is
        /// not replaced by the computed one.
        /// </summary>
        private void TxtTotalPaidCash_LostFocus(object sender, RoutedEventArgs e)
        {
            CalculateExchange(preserveTotalCash: IsReverseCashCalculationAllowed);
        }

        /// <summary>
        /// Splits a total into bank and cash parts. With bank ticked, cash is the total less the
        /// typed bank amount, floored at zero; without it, bank is forced to 0.00 and everything
        /// goes to cash. Example: total 8,194 with bank 5,000 leaves cash 3,194, and bank 9,000
        /// leaves cash 0.00.
        /// </summary>
        private void CalculateExchangePaymentSplit(decimal totalAmount)
        {
            if (ChkExchangeIncludeBank == null || TxtExchangeBankAmount == null || TxtExchangeCashAmount == null) return;
            if (ChkExchangeIncludeBank.IsChecked == true)
            {
                decimal.TryParse(TxtExchangeBankAmount.Text, out decimal bank);
                decimal cash = totalAmount - bank;
                if (cash < 0) cash = 0;
                TxtExchangeCashAmount.Text = cash.ToString("F2");
            }
            else
            {
                TxtExchangeBankAmount.Text = "0.00";
                TxtExchangeCashAmount.Text = totalAmount.ToString("F2");
            }
        }

        /// <summary>
        /// Shows or hides the split grid and re-splits the total computed by PerformCalculation,
        /// not a reverse-typed total.
        /// </summary>
        private void ExchangeBankCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (GridExchangePaymentSplit != null)
                GridExchangePaymentSplit.Visibility = ChkExchangeIncludeBank.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            var result = PerformCalculation();
            CalculateExchangePaymentSplit(result.TotalPaidCash);
        }

        private void TxtExchangeBankAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            var result = PerformCalculation();
            CalculateExchangePaymentSplit(result.TotalPaidCash);
        }

        // 🔄 Sale Math Engine
        private void CalculateSaleMath()
        {
            // Prices a fine weight at the sale rate per 10 g or per 1 kg, then splits the total
            // into cash and bank. Example: 5.000 g of gold at 73,500 is 7,350 per g, giving
            // 36,750.00; 250.000 g of silver at 91,000 per kg gives 22,750.00.
            if (TxtSaleFineWeight == null || TxtSaleRate == null || TxtSaleTotalAmount == null) return;

            decimal.TryParse(TxtSaleFineWeight.Text, out decimal weight);
            decimal.TryParse(TxtSaleRate.Text, out decimal rate);
            decimal divisor = _isSilverMode ? 1000m : 10m;

            decimal totalAmt = weight * (rate / divisor);
            TxtSaleTotalAmount.Text = $"₹ {totalAmt:N2}";

            CalculateSalePaymentSplit(totalAmt);
        }

        /// <summary>
        /// Same split rule as the exchange form: the typed bank amount when ticked, with cash the
        /// rest floored at zero; unticked means all cash.
        /// </summary>
        private void CalculateSalePaymentSplit(decimal totalAmount)
        {
            if (ChkSaleIncludeBank == null || TxtSaleBankAmount == null || TxtSaleCashAmount == null) return;

            if (ChkSaleIncludeBank.IsChecked == true)
            {
                decimal.TryParse(TxtSaleBankAmount.Text, out decimal bank);
                decimal cash = totalAmount - bank;
                if (cash < 0) cash = 0;
                TxtSaleCashAmount.Text = cash.ToString("F2");
            }
            else
            {
                TxtSaleBankAmount.Text = "0.00";
                TxtSaleCashAmount.Text = totalAmount.ToString("F2");
            }
        }

        /// <summary>
        /// Typing in the sale rate box pins it against master rate copies until a sale is saved.
        /// </summary>
        private void SaleMath_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender == TxtSaleRate && TxtSaleRate != null && TxtSaleRate.IsKeyboardFocusWithin)
            {
                _userOverrodeSaleRate = true;
            }
            CalculateSaleMath();
        }

        /// <summary>
        /// Re-splits when the bank amount changes, without rewriting the total display.
        /// </summary>
        private void TxtSaleBankAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            decimal.TryParse(TxtSaleFineWeight.Text, out decimal weight);
            decimal.TryParse(TxtSaleRate.Text, out decimal rate);
            decimal divisor = _isSilverMode ? 1000m : 10m;
            decimal totalAmt = weight * (rate / divisor);
            CalculateSalePaymentSplit(totalAmt);
        }

        private void SaleBankCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (GridSalePaymentSplit != null)
                GridSalePaymentSplit.Visibility = ChkSaleIncludeBank.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            CalculateSaleMath();
        }

        /// <summary>
        /// Saves a fine-weight sale whose raw weight, fine yield and fine paid all equal the weight
        /// at 100% tunch, so the live totals take the weight out of fine stock. The customer is the
        /// combo's 'Name (mobile)' text, or Cash Customer when nothing is selected. TotalPaidCash
        /// holds only the cash part, BankAmount the bank part, and Amount their sum.
        /// </summary>
        private void SaveSaleEntry_Click(object sender, RoutedEventArgs e)
        {
            var customerName = CmbSaleCustomer?.SelectedItem?.ToString() ?? "Cash Customer";
            var metalName = _isSilverMode ? "Silver" : "Gold";

            decimal.TryParse(TxtSaleFineWeight.Text, out decimal weight);
            // Cash and bank are read from the split boxes, so they reflect the last
            // CalculateSaleMath run rather than a fresh computation.
            decimal.TryParse(TxtSaleCashAmount.Text, out decimal cash);
            decimal.TryParse(TxtSaleBankAmount.Text, out decimal bank);

            if (weight <= 0)
            {
                NotificationToast.ShowToast(Window.GetWindow(this), "Empty Entry Warning! ⚠️", "Please enter valid Fine Weight before saving.");
                if (TxtSaleFineWeight != null) { TxtSaleFineWeight.Focus(); TxtSaleFineWeight.SelectAll(); }
                return;
            }

            decimal.TryParse(TxtSaleRate.Text, out decimal rate);

            var rec = new GoldExchangeRecord
            {
                TokenNo = GetNextMasterTokenNo(),
                CustomerName = customerName,
                TransactionType = "Sale",
                RawWeight = weight,
                TunchPercent = 100m,
                FineGold = weight,
                FinePaid = weight,
                GoldRate = rate,
                Amount = cash + bank,
                Charges = 0,
                TotalPaidCash = cash,
                BankAmount = bank,
                PaymentMode = ChkSaleIncludeBank?.IsChecked == true ? "Cash+Bank" : "Cash",
                EntryDate = DateTime.Today,
                EntryTime = DateTime.Now
            };

            // PersistRecord inserts the sale, or updates it when a sale was loaded for edit.
            if (!PersistRecord(rec))
            {
                NotificationToast.ShowToast(Window.GetWindow(this), "Save Failed", "Entry could not be saved.");
                return;
            }
            CalculateLiveStockAndCash();

            NotificationToast.ShowToast(Window.GetWindow(this), "Saved Successfully! ✅", $"{metalName} Sale entry recorded for {customerName}.");

            _userOverrodeSaleRate = false;

            // Reset fields
            _userOverrodeSaleRate = false;
            if (TxtSaleFineWeight != null) TxtSaleFineWeight.Text = "0.000";
            if (TxtSaleBankAmount != null) TxtSaleBankAmount.Text = "0.00";
            // Every customer combo returns to index 0, not only the sale combo.
            ResetAllCustomerDropdownsToCashCustomer();
            CalculateSaleMath();

            if (CmbSaleCustomer != null)
            {
                CmbSaleCustomer.Focus();
            }
        }

        // 🔄 Purchase Math Engine
        private void CalculatePurchaseMath()
        {
            // Same pricing as the sale form, at the purchase rate.
            if (TxtPurchaseFineWeight == null || TxtPurchaseRate == null || TxtPurchaseTotalAmount == null) return;

            decimal.TryParse(TxtPurchaseFineWeight.Text, out decimal weight);
            decimal.TryParse(TxtPurchaseRate.Text, out decimal rate);
            decimal divisor = _isSilverMode ? 1000m : 10m;

            decimal totalAmt = weight * (rate / divisor);
            TxtPurchaseTotalAmount.Text = $"₹ {totalAmt:N2}";

            CalculatePurchasePaymentSplit(totalAmt);
        }

        private void CalculatePurchasePaymentSplit(decimal totalAmount)
        {
            if (ChkPurchaseIncludeBank == null || TxtPurchaseBankAmount == null || TxtPurchaseCashAmount == null) return;

            if (ChkPurchaseIncludeBank.IsChecked == true)
            {
                decimal.TryParse(TxtPurchaseBankAmount.Text, out decimal bank);
                decimal cash = totalAmount - bank;
                if (cash < 0) cash = 0;
                TxtPurchaseCashAmount.Text = cash.ToString("F2");
            }
            else
            {
                TxtPurchaseBankAmount.Text = "0.00";
                TxtPurchaseCashAmount.Text = totalAmount.ToString("F2");
            }
        }

        /// <summary>
        /// Typing in the purchase rate box pins it against master rate copies until a purchase is
        /// saved.
        /// </summary>
        private void PurchaseMath_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender == TxtPurchaseRate && TxtPurchaseRate != null && TxtPurchaseRate.IsKeyboardFocusWithin)
            {
                _userOverrodePurchaseRate = true;
            }
            CalculatePurchaseMath();
        }

        private void TxtPurchaseBankAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            decimal.TryParse(TxtPurchaseFineWeight.Text, out decimal weight);
            decimal.TryParse(TxtPurchaseRate.Text, out decimal rate);
            decimal divisor = _isSilverMode ? 1000m : 10m;
            decimal totalAmt = weight * (rate / divisor);
            CalculatePurchasePaymentSplit(totalAmt);
        }

        private void PurchaseBankCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (GridPurchasePaymentSplit != null)
                GridPurchasePaymentSplit.Visibility = ChkPurchaseIncludeBank.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            CalculatePurchaseMath();
        }

        /// <summary>
        /// Saves a purchase the same way SaveSaleEntry_Click saves a sale. In the live totals a
        /// purchase adds the weight to fine stock and takes the cash part out of cash in hand.
        /// </summary>
        private void SavePurchaseEntry_Click(object sender, RoutedEventArgs e)
        {
            var customerName = CmbPurchaseCustomer?.SelectedItem?.ToString() ?? "Cash Customer";
            var metalName = _isSilverMode ? "Silver" : "Gold";

            decimal.TryParse(TxtPurchaseFineWeight.Text, out decimal weight);
            decimal.TryParse(TxtPurchaseCashAmount.Text, out decimal cash);
            decimal.TryParse(TxtPurchaseBankAmount.Text, out decimal bank);

            if (weight <= 0)
            {
                NotificationToast.ShowToast(Window.GetWindow(this), "Empty Entry Warning! ⚠️", "Please enter valid Fine Weight before saving.");
                if (TxtPurchaseFineWeight != null) { TxtPurchaseFineWeight.Focus(); TxtPurchaseFineWeight.SelectAll(); }
                return;
            }

            decimal.TryParse(TxtPurchaseRate.Text, out decimal rate);

            var rec = new GoldExchangeRecord
            {
                TokenNo = GetNextMasterTokenNo(),
                CustomerName = customerName,
                TransactionType = "Purchase",
                RawWeight = weight,
                TunchPercent = 100m,
                FineGold = weight,
                FinePaid = weight,
                GoldRate = rate,
                Amount = cash + bank,
                Charges = 0,
                TotalPaidCash = cash,
                BankAmount = bank,
                PaymentMode = ChkPurchaseIncludeBank?.IsChecked == true ? "Cash+Bank" : "Cash",
                EntryDate = DateTime.Today,
                EntryTime = DateTime.Now
            };

            if (!PersistRecord(rec))
            {
                NotificationToast.ShowToast(Window.GetWindow(this), "Save Failed", "Entry could not be saved.");
                return;
            }
            CalculateLiveStockAndCash();

            NotificationToast.ShowToast(Window.GetWindow(this), "Saved Successfully! ✅", $"{metalName} Purchase entry recorded for {customerName}.");

            _userOverrodePurchaseRate = false;

            _userOverrodePurchaseRate = false;
            // Reset fields
            if (TxtPurchaseFineWeight != null) TxtPurchaseFineWeight.Text = "0.000";
            if (TxtPurchaseBankAmount != null) TxtPurchaseBankAmount.Text = "0.00";
            ResetAllCustomerDropdownsToCashCustomer();
            CalculatePurchaseMath();

            if (CmbPurchaseCustomer != null)
            {
                CmbPurchaseCustomer.Focus();
            }
        }

        // 🔄 Metal Credit/Debit Logic
        private void ProcessMetalCreditEntry(bool isJama)
        {
            // Metal jama and udhar share this path, and with no selection the name becomes
            // Customer Account. When a handler name is typed, the WhatsApp text ends with ' |
            // Received By: ' for a jama or ' | Handed Over To: ' for an udhar, followed by that
            // name.
            var customerName = CmbMetalCreditCustomer?.SelectedItem?.ToString() ?? "Customer Account";
            var metalName = _isSilverMode ? "Silver" : "Gold";
            decimal.TryParse(TxtMetalCreditWeight.Text, out decimal weight);
            var action = isJama ? "RECEIVED (JAMA)" : "GIVEN (UDHAR)";
            var handler = TxtMetalHandledBy?.Text?.Trim() ?? string.Empty;
            var handlerSuffix = string.IsNullOrWhiteSpace(handler) ? string.Empty : $" | {(isJama ? "Received By" : "Handed Over To")}: {handler}";

            if (weight <= 0)
            {
                NotificationToast.ShowToast(Window.GetWindow(this), "Empty Entry Warning! ⚠️", "Please enter valid Fine Metal Weight before saving.");
                if (TxtMetalCreditWeight != null) { TxtMetalCreditWeight.Focus(); TxtMetalCreditWeight.SelectAll(); }
                return;
            }

            // The weight fills raw weight, yield and paid alike. A jama adds FineGold to fine
            // stock and an udhar subtracts FinePaid, while cash in hand is untouched because no
            // cash branch matches these types.
            var rec = new GoldExchangeRecord
            {
                TokenNo = GetNextMasterTokenNo(),
                CustomerName = customerName,
                HandledBy = handler,
                TransactionType = isJama ? "Metal Jama (Credit)" : "Metal Udhar (Debit)",
                RawWeight = weight,
                TunchPercent = 100m,
                FineGold = weight,
                FinePaid = weight,
                GoldRate = 0,
                Amount = 0,
                Charges = 0,
                TotalPaidCash = 0,
                PaymentMode = "Udhari"
            };

            if (!PersistRecord(rec))
            {
                NotificationToast.ShowToast(Window.GetWindow(this), "Save Failed", "Entry could not be saved.");
                return;
            }
            CalculateLiveStockAndCash();

            // The ledger is looked up from the display string only after the save succeeds; no
            // match means no message.
            var ledger = FindCustomer(customerName);
            _ = SendWhatsAppEntryMessageAsync(ledger, $"Metal {action}",
                $"Fine {metalName}: {weight:F3} g{handlerSuffix}", ChkMetalCreditWhatsApp?.IsChecked == true);

            NotificationToast.ShowToast(Window.GetWindow(this), "Saved Successfully! ✅", $"Fine {metalName} {action} entry saved for {customerName}.");

            if (TxtMetalCreditWeight != null) TxtMetalCreditWeight.Text = "0.000";
            if (TxtMetalHandledBy != null) TxtMetalHandledBy.Text = string.Empty;
            ResetAllCustomerDropdownsToCashCustomer();

            if (CmbMetalCreditCustomer != null)
            {
                CmbMetalCreditCustomer.Focus();
            }
        }

        private void MetalJama_Click(object sender, RoutedEventArgs e) => ProcessMetalCreditEntry(true);
        private void MetalUdhar_Click(object sender, RoutedEventArgs e) => ProcessMetalCreditEntry(false);

        // 🔄 Cash Credit/Debit Logic
        private void ProcessCashCreditEntry(bool isJama)
        {
            // Cash jama and udhar share this path. The amount is stored positive in Amount and
            // signed in TotalPaidCash, positive for jama and negative for udhar. Example: an udhar
            // of 2,000 saves -2,000 and lowers cash in hand by 2,000.
            var customerName = CmbCashCreditCustomer?.SelectedItem?.ToString() ?? "Customer Account";
            decimal.TryParse(TxtCashCreditAmount.Text, out decimal amt);
            var action = isJama ? "RECEIVED (JAMA)" : "PAID (UDHAR)";
            var handler = TxtCashHandledBy?.Text?.Trim() ?? string.Empty;
            var handlerSuffix = string.IsNullOrWhiteSpace(handler) ? string.Empty : $" | {(isJama ? "Received By" : "Handed Over To")}: {handler}";

            if (amt <= 0)
            {
                NotificationToast.ShowToast(Window.GetWindow(this), "Empty Entry Warning! ⚠️", "Please enter valid Cash Amount before saving.");
                if (TxtCashCreditAmount != null) { TxtCashCreditAmount.Focus(); TxtCashCreditAmount.SelectAll(); }
                return;
            }

            var rec = new GoldExchangeRecord
            {
                TokenNo = GetNextMasterTokenNo(),
                CustomerName = customerName,
                HandledBy = handler,
                TransactionType = isJama ? "Cash Jama (Credit)" : "Cash Udhar (Debit)",
                RawWeight = 0,
                TunchPercent = 0,
                FineGold = 0,
                FinePaid = 0,
                GoldRate = 0,
                Amount = amt,
                Charges = 0,
                TotalPaidCash = isJama ? amt : -amt,
                PaymentMode = "Cash"
            };

            if (!PersistRecord(rec))
            {
                NotificationToast.ShowToast(Window.GetWindow(this), "Save Failed", "Entry could not be saved.");
                return;
            }
            CalculateLiveStockAndCash();

            var ledger = FindCustomer(customerName);
            _ = SendWhatsAppEntryMessageAsync(ledger, $"Cash {action}",
                $"Cash {action}: Rs. {amt:N2}{handlerSuffix}", ChkCashCreditWhatsApp?.IsChecked == true);

            NotificationToast.ShowToast(Window.GetWindow(this), "Saved Successfully! ✅", $"Cash {action} entry saved for {customerName}.");

            if (TxtCashCreditAmount != null) TxtCashCreditAmount.Text = "0.00";
            if (TxtCashHandledBy != null) TxtCashHandledBy.Text = string.Empty;
            ResetAllCustomerDropdownsToCashCustomer();

            if (CmbCashCreditCustomer != null)
            {
                CmbCashCreditCustomer.Focus();
            }
        }

        private void CashJama_Click(object sender, RoutedEventArgs e) => ProcessCashCreditEntry(true);
        private void CashUdhar_Click(object sender, RoutedEventArgs e) => ProcessCashCreditEntry(false);

        /// <summary>
        /// Clears the manual overrides so fine paid and the rate follow the calculation again, and
        /// the rate restarts from the master purchase rate. Writing 0.00 to total cash also ends
        /// reverse mode through its TextChanged handler. A token loaded for edit is let go, so the
        /// next save creates a new entry.
        /// </summary>
        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            _editingRecord = null;
            _userOverrodeFinePaid = false;
            _userOverrodeGoldRate = false;
            // The override flags are cleared before these writes, so the raw weight change copies
            // the zero yield into fine paid, as for a fresh entry.
            if (TxtRawWeight != null) TxtRawWeight.Text = "0.000";
            if (TxtTunchPercent != null) TxtTunchPercent.Text = "0.00";
            if (TxtFineGold != null) TxtFineGold.Text = "0.000 g";
            if (TxtFinePaid != null) TxtFinePaid.Text = "0.000";
            if (TxtCharges != null) TxtCharges.Text = "0.00";
            if (TxtAmount != null) TxtAmount.Text = "₹ 0.00";
            _reverseSaleModeRequested = false;
            if (TxtTotalPaidCash != null) TxtTotalPaidCash.Text = "0.00";
            if (ChkExchangeIncludeBank != null) ChkExchangeIncludeBank.IsChecked = false;
            if (TxtExchangeBankAmount != null) TxtExchangeBankAmount.Text = "0.00";
            if (TxtExchangeCashAmount != null) TxtExchangeCashAmount.Text = "0.00";
            if (TxtGoldRate != null && TxtMasterPurchaseRate != null) TxtGoldRate.Text = TxtMasterPurchaseRate.Text;
            CalculateExchange();
        }

        /// <summary>
        /// Prints the last record in the active metal's list, which is the most recently appended
        /// entry of any type; an empty list prints nothing. Cash received or paid follows the same
        /// fine paid against yield rule as the live totals, and the final amount adds the bank part
        /// to the cash part. Printer errors show a toast.
        /// </summary>
        private void PrintToken_Click(object sender, RoutedEventArgs e)
        {
            var record = (_isSilverMode ? SilverExchangeRecords : GoldExchangeRecords).LastOrDefault();
            if (record == null)
            {
                return;
            }

            var metalName = _isSilverMode ? "SILVER" : "GOLD";
            var company = new CompanyService().GetCompanyProfile();
            // Blank profile fields fall back to fixed text.
            var centerName = string.IsNullOrWhiteSpace(company?.CompanyName) ? "KESTREL ASSAY" : company!.CompanyName;
            var owner = string.IsNullOrWhiteSpace(company?.OwnerName) ? "Center Owner" : company!.OwnerName;
            var address = company?.Address ?? string.Empty;
            var mobile = company?.Mobile ?? string.Empty;
            var isSaleMode = record.FinePaid > record.FineGold;
            var mainCashLabel = isSaleMode ? "Cash Received" : "Cash Paid";
            var bankLine = record.BankAmount > 0
                ? $"{(isSaleMode ? "Bank Received" : "Bank Paid")}: Rs. {record.BankAmount:N2}\n"
                : string.Empty;
            var grandTotal = record.TotalPaidCash + record.BankAmount;

            var text =
                $"{centerName}\nOwner: {owner}\n{address}\nMobile: {mobile}\n" +
                $"--------------------------------\n{metalName} TOKEN RECEIPT\n--------------------------------\n" +
                $"Token: {record.TokenNo}\nDate: {record.EntryTime:dd-MM-yyyy hh:mm tt}\n" +
                $"Customer: {record.CustomerName}\nRaw Wt: {record.RawWeight:F3} g\nTunch: {record.TunchPercent:F2}%\n" +
                $"Fine Yield: {record.FineGold:F3} g\nFine Paid: {record.FinePaid:F3} g\n" +
                $"Metal Amount: Rs. {record.Amount:N2}\nCharges: Rs. {record.Charges:N2}\n{mainCashLabel}: Rs. {record.TotalPaidCash:N2}\n" +
                bankLine +
                $"--------------------------------\nFINAL AMOUNT: Rs. {grandTotal:N2}\n--------------------------------\n";
            try
            {
                Services.DefaultPrinterService.PrintText("Kestrel " + metalName + " Token " + record.TokenNo, text);
            }
            catch (Exception ex)
            {
                NotificationToast.ShowToast(Window.GetWindow(this), "Printer Error", ex.Message);
            }
        }

        /// <summary>
        /// Saves the exchange form; raw weight and tunch must both be positive. The cash stored is,
        /// in rising priority, the computed total, the parsed total cash box, and, with bank
        /// ticked, the cash part of the split. The bank amount counts only when bank is ticked.
        /// </summary>
        private void SaveExchange_Click(object sender, RoutedEventArgs e)
        {
            bool isEditMode = _editingRecord != null;
            var result = PerformCalculation();

            if (result.RawWeight <= 0 || result.TunchPercent <= 0)
            {
                NotificationToast.ShowToast(Window.GetWindow(this), "Empty Entry Warning! ⚠️", "Please enter valid Raw Weight & Tunch % before saving.");
                if (TxtRawWeight != null) { TxtRawWeight.Focus(); TxtRawWeight.SelectAll(); }
                return;
            }

            var metalName = _isSilverMode ? "Silver" : "Gold";
            // The stored name is the bare ledger name from _selectedCustomer, while the other
            // forms store the combo's display text.
            var customerName = _selectedCustomer?.LedgerName ?? "Cash Customer";
            var paymentMode = ChkExchangeIncludeBank?.IsChecked == true ? "Bank / Online" : "Cash";
            decimal cashAmount = result.TotalPaidCash;
            if (TxtTotalPaidCash != null && decimal.TryParse(TxtTotalPaidCash.Text, out var manualCash))
            {
                cashAmount = manualCash;
            }
            if (ChkExchangeIncludeBank?.IsChecked == true && TxtExchangeCashAmount != null && decimal.TryParse(TxtExchangeCashAmount.Text, out var splitCash))
            {
                cashAmount = splitCash;
            }
            decimal bankAmount = 0;
            if (ChkExchangeIncludeBank?.IsChecked == true && TxtExchangeBankAmount != null)
            {
                decimal.TryParse(TxtExchangeBankAmount.Text, out bankAmount);
            }

            // GoldRate takes the rate actually used, which may be a typed one. In edit mode
            // PersistRecord replaces the Id, token and dates with those of the record being
            // edited.
            var rec = new GoldExchangeRecord
            {
                TokenNo = TxtTokenNo.Text,
                CustomerName = customerName,
                TransactionType = "Exchange",
                RawWeight = result.RawWeight,
                TunchPercent = result.TunchPercent,
                FineGold = result.FineGold,
                FinePaid = result.FinePaid,
                GoldRate = result.ActiveRateMaster,
                Amount = result.Amount,
                Charges = result.Charges,
                TotalPaidCash = cashAmount,
                BankAmount = bankAmount,
                PaymentMode = paymentMode,
                IsDispatchedToRefinery = false,
                EntryDate = DateTime.Today,
                EntryTime = DateTime.Now
            };

            if (!PersistRecord(rec))
            {
                NotificationToast.ShowToast(Window.GetWindow(this), "Save Failed", "Entry could not be saved.");
                return;
            }
            CalculateLiveStockAndCash();

            var bankSuffix = rec.BankAmount > 0
                ? $" | {(rec.FinePaid > rec.FineGold ? "Bank received" : "Bank paid")}: Rs. {rec.BankAmount:N2}"
                : string.Empty;
            _ = SendWhatsAppEntryMessageAsync(_selectedCustomer, "Metal Exchange",
                $"{metalName} exchange completed. Raw: {rec.RawWeight:F3} g | Tunch: {rec.TunchPercent:F2}% | Fine yield: {rec.FineGold:F3} g | Fine paid/given: {rec.FinePaid:F3} g | Cash: Rs. {rec.TotalPaidCash:N2}{bankSuffix}",
                ChkExchangeWhatsApp?.IsChecked == true);

            NotificationToast.ShowToast(Window.GetWindow(this), "Saved Successfully! ✅", $"{metalName} Exchange token {rec.TokenNo} saved to register.");

            // Auto-print runs only for new entries: after an edit, the last list item need not be
            // the record that was just updated.
            if (!isEditMode && ChkAutoPrint?.IsChecked == true)
            {
                PrintToken_Click(sender, e);
            }

            // The next token is shown, then the form is cleared and every combo reset.
            GenerateNextToken();
            Clear_Click(sender, e);
            ResetAllCustomerDropdownsToCashCustomer();

            if (CmbCustomerLedger != null)
            {
                CmbCustomerLedger.Focus();
            }
        }

        /// <summary>
        /// Marks the chosen exchange tokens as dispatched, in memory and in the database, which
        /// takes them out of raw stock, and stores the batch in RefineryBatches. The batch row
        /// has negative weights and type "Refinery Dispatch", which the live totals do not match,
        /// so it moves no figure there.
        /// </summary>
        private void DispatchRefineryBatch_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new RefineryBatchDispatchDialog(GoldExchangeRecords, SilverExchangeRecords, _isSilverMode)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                // The dialog chooses the metal, which may differ from the active toggle, and the
                // batch row goes into that metal's list.
                bool isSilver = dialog.IsSilver;
                var sourceRecords = isSilver ? SilverExchangeRecords : GoldExchangeRecords;

                foreach (var rec in dialog.SelectedRecords)
                {
                    rec.IsDispatchedToRefinery = true;
                    // Each token is flagged in memory first and then in storage, by token number.
                    _exchangeService.MarkTokenAsDispatched(rec.TokenNo, isSilver);
                }

                var batchRecord = new GoldExchangeRecord
                {
                    TokenNo = dialog.BatchNo,
                    CustomerName = "IN-HOUSE REFINERY DISPATCH",
                    TransactionType = "Refinery Dispatch",
                    RawWeight = -dialog.DispatchedRawWeight,
                    TunchPercent = 100m,
                    FineGold = -dialog.DispatchedFineWeight,
                    FinePaid = 0,
                    GoldRate = 0,
                    Amount = 0,
                    Charges = 0,
                    TotalPaidCash = 0,
                    PaymentMode = "In-House Melting"
                };
                // The batch row is saved straight through the service rather than PersistRecord,
                // so edit mode and the token display are not involved.
                _exchangeService.SaveRecord(batchRecord, isSilver);
                // The batch itself is stored too, so the Refinery / Melting report lists it.
                new RefineryService().SaveRefineryBatch(new RefineryBatch
                {
                    BatchNo = dialog.BatchNo,
                    RefineryName = "IN-HOUSE REFINERY",
                    DispatchedRawWeight = dialog.DispatchedRawWeight,
                    ExpectedFineWeight = dialog.DispatchedFineWeight,
                    Status = "IN REFINERY",
                    IsSilver = isSilver
                });
                sourceRecords.Add(batchRecord);
                CalculateLiveStockAndCash();
            }
        }

        /// <summary>
        /// The register receives the live collections and the openings. Its RecordsUpdated event
        /// recalculates the totals, and its edit requests load the chosen record into these forms.
        /// </summary>
        private void OpenRegister_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new MetalExchangeRegisterWindow(GoldExchangeRecords, SilverExchangeRecords, _isSilverMode,
                _openingCash, _openingFineGold, _openingFineSilver) { Owner = Window.GetWindow(this) };
            dialog.RecordsUpdated += () => CalculateLiveStockAndCash();
            dialog.EditRequested += LoadRecordForEdit;
            dialog.ShowDialog();
        }

        private void OpenBankStatement_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new BankStatementWindow(GoldExchangeRecords, SilverExchangeRecords)
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Loads a record into the form for its type and arms edit mode, so the next save on that
        /// form updates this record. The metal toggle is set first, so labels and rates match the
        /// record's metal.
        /// </summary>
        private void LoadRecordForEdit(GoldExchangeRecord record)
        {
            _editingRecord = record;
            if (BtnCommodityToggle != null)
            {
                BtnCommodityToggle.IsChecked = record.IsSilver;
                CommodityToggle_Click(null, null);
            }

            // Finds the ledger by name, as FindCustomer does, and then by LedgerId. If neither
            // matches, the combos are asked to select the stored name as it is.
            var ledger = _ledgers.FirstOrDefault(x => record.CustomerName.StartsWith(x.LedgerName + " (", StringComparison.OrdinalIgnoreCase) || record.CustomerName.Equals(x.LedgerName, StringComparison.OrdinalIgnoreCase))
                         ?? (record.LedgerId > 0 ? _ledgers.FirstOrDefault(x => x.Id == record.LedgerId) : null);
            var display = ledger != null ? ledger.LedgerName + " (" + ledger.Mobile + ")" : record.CustomerName;
            void SelectCustomer(ComboBox? box)
            {
                if (box != null) box.SelectedItem = display;
            }

            switch (record.TransactionType)
            {
                case "Sale":
                    UpdateSubModeUI("SALEPURCHASE");
                    SelectCustomer(CmbSaleCustomer);
                    // Sale and purchase put the stored rate into the form with the override flag
                    // set, so master rate changes leave it alone.
                    TxtSaleFineWeight.Text = record.FinePaid.ToString("F3");
                    _userOverrodeSaleRate = true;
                    TxtSaleRate.Text = record.GoldRate.ToString("F2");
                    ChkSaleIncludeBank.IsChecked = record.BankAmount > 0;
                    TxtSaleBankAmount.Text = record.BankAmount.ToString("F2");
                    CalculateSaleMath();
                    break;
                case "Purchase":
                    UpdateSubModeUI("SALEPURCHASE");
                    SelectCustomer(CmbPurchaseCustomer);
                    TxtPurchaseFineWeight.Text = record.FineGold.ToString("F3");
                    _userOverrodePurchaseRate = true;
                    TxtPurchaseRate.Text = record.GoldRate.ToString("F2");
                    ChkPurchaseIncludeBank.IsChecked = record.BankAmount > 0;
                    TxtPurchaseBankAmount.Text = record.BankAmount.ToString("F2");
                    CalculatePurchaseMath();
                    break;
                case "Metal Jama (Credit)":
                case "Metal Udhar (Debit)":
                    UpdateSubModeUI("CREDITDEBIT");
                    SelectCustomer(CmbMetalCreditCustomer);
                    // Metal entries load only the weight; the jama or udhar button pressed on
                    // saving decides the type.
                    TxtMetalCreditWeight.Text = record.FineGold.ToString("F3");
                    break;
                case "Cash Jama (Credit)":
                case "Cash Udhar (Debit)":
                    UpdateSubModeUI("CREDITDEBIT");
                    SelectCustomer(CmbCashCreditCustomer);
                    // Cash entries load the amount without sign; the save path signs it again from
                    // the jama or udhar button.
                    TxtCashCreditAmount.Text = Math.Abs(record.TotalPaidCash).ToString("F2");
                    break;
                default:
                    UpdateSubModeUI("EXCHANGE");
                    SelectCustomer(CmbCustomerLedger);
                    _selectedCustomer = ledger;
                    // Raw weight and tunch go in before fine paid, because their handler copies
                    // the yield into fine paid; writing fine paid last keeps the stored value.
                    // When reverse entry is allowed, writing a positive total cash afterwards runs
                    // the reverse calculation, which derives fine paid from that cash.
                    TxtRawWeight.Text = record.RawWeight.ToString("F3");
                    TxtTunchPercent.Text = record.TunchPercent.ToString("F2");
                    TxtFinePaid.Text = record.FinePaid.ToString("F3");
                    // The stored rate counts as typed, so recalculation keeps it instead of the
                    // current master rate.
                    _userOverrodeGoldRate = true;
                    TxtGoldRate.Text = record.GoldRate.ToString("F2");
                    TxtCharges.Text = record.Charges.ToString("F2");
                    ChkExchangeIncludeBank.IsChecked = record.BankAmount > 0;
                    TxtExchangeBankAmount.Text = record.BankAmount.ToString("F2");
                    TxtTotalPaidCash.Text = record.TotalPaidCash.ToString("F2");
                    CalculateExchange(true);
                    break;
            }

            NotificationToast.ShowToast(Window.GetWindow(this), "Editing Token", $"Token {record.TokenNo} loaded in its original {record.TransactionType} form. Save updates this entry only.");
        }

        /// <summary>
        /// A new record is saved under the current metal and, only once the service gave it an Id,
        /// appended to that metal's list. The header then shows the next free token, since any
        /// entry type may have taken the one it showed.
        /// </summary>
        private bool PersistRecord(GoldExchangeRecord record)
        {
            if (_editingRecord == null)
            {
                // A result of zero or less returns before anything is appended; the Id check below
                // decides only the return value.
                if (_exchangeService.SaveRecord(record, _isSilverMode) <= 0) return false;
                if (_isSilverMode)
                {
                    SilverExchangeRecords.Add(record);
                    _dailyTokenCounterSilver++;
                }
                else
                {
                    GoldExchangeRecords.Add(record);
                    _dailyTokenCounterGold++;
                }
                GenerateNextToken();
                return record.Id > 0;
            }

            // On update, the identity fields come from the record loaded for edit, so the form
            // cannot change the token, ledger link, metal or dates. That record is then replaced
            // in its list by position.
            record.Id = _editingRecord.Id;
            record.TokenNo = _editingRecord.TokenNo;
            record.LedgerId = _editingRecord.LedgerId;
            record.IsSilver = _editingRecord.IsSilver;
            record.EntryDate = _editingRecord.EntryDate;
            record.EntryTime = _editingRecord.EntryTime;

            if (!_exchangeService.UpdateRecord(record))
                return false;

            var records = record.IsSilver ? SilverExchangeRecords : GoldExchangeRecords;
            var index = records.IndexOf(_editingRecord);
            if (index >= 0)
                records[index] = record;
            // Edit mode ends after one successful update; a failed update returns earlier and
            // keeps the record loaded.
            _editingRecord = null;
            return true;
        }

        /// <summary>
        /// Sets the opening balances so the live figures equal what the user enters. After the
        /// stock password dialog returns true, the adjustment dialog starts from the current live
        /// values, the record movements are summed from zero, and each opening becomes the entered
        /// value minus the movements. Example: cash movements of -20,000 and an entered 100,000
        /// give an opening of 120,000, so live cash shows 100,000.
        /// </summary>
        private void SetStockBalances_Click(object sender, RoutedEventArgs e)
        {
            var authDlg = new StockPasswordDialog { Owner = Window.GetWindow(this) };
            if (authDlg.ShowDialog() != true) return;

            var liveDlg = new OpeningStockAdjustmentDialog(
                _currentLiveCash, _currentLiveFineGold, _currentLiveFineSilver,
                _openingRawGold, _openingRawGoldFine, _openingRawSilver, _openingRawSilverFine);
            liveDlg.Owner = Window.GetWindow(this);

            if (liveDlg.ShowDialog() == true)
            {
                decimal liveCash = 0m, liveFineGold = 0m, liveFineSilver = 0m;

                // Same movement rules as CalculateLiveStockAndCash, without the raw stock part,
                // because the raw openings are kept as they are.
                if (GoldExchangeRecords != null)
                {
                    foreach (var rec in GoldExchangeRecords)
                    {

                        if (rec.TransactionType == "Purchase" || rec.TransactionType == "Metal Jama (Credit)")
                        {
                            liveFineGold += rec.FineGold;
                        }
                        else if (rec.TransactionType == "Sale" || rec.TransactionType == "Metal Udhar (Debit)" || rec.TransactionType == "Exchange")
                        {
                            liveFineGold -= Math.Abs(rec.FinePaid);
                        }

                        if (rec.TransactionType == "Purchase")
                            liveCash -= rec.TotalPaidCash;
                        else if (rec.TransactionType == "Sale" || rec.TransactionType == "Cash Jama (Credit)")
                            liveCash += rec.TotalPaidCash;
                        else if (rec.TransactionType == "Cash Udhar (Debit)")
                            liveCash -= Math.Abs(rec.TotalPaidCash);
                        else if (rec.TransactionType == "Exchange")
                        {
                            if (rec.FinePaid > rec.FineGold) liveCash += rec.TotalPaidCash;
                            else liveCash -= rec.TotalPaidCash;
                        }
                    }
                }

                if (SilverExchangeRecords != null)
                {
                    foreach (var rec in SilverExchangeRecords)
                    {

                        if (rec.TransactionType == "Purchase" || rec.TransactionType == "Metal Jama (Credit)")
                        {
                            liveFineSilver += rec.FineGold;
                        }
                        else if (rec.TransactionType == "Sale" || rec.TransactionType == "Metal Udhar (Debit)" || rec.TransactionType == "Exchange")
                        {
                            liveFineSilver -= Math.Abs(rec.FinePaid);
                        }

                        if (rec.TransactionType == "Purchase")
                            liveCash -= rec.TotalPaidCash;
                        else if (rec.TransactionType == "Sale" || rec.TransactionType == "Cash Jama (Credit)")
                            liveCash += rec.TotalPaidCash;
                        else if (rec.TransactionType == "Cash Udhar (Debit)")
                            liveCash -= Math.Abs(rec.TotalPaidCash);
                        else if (rec.TransactionType == "Exchange")
                        {
                            if (rec.FinePaid > rec.FineGold) liveCash += rec.TotalPaidCash;
                            else liveCash -= rec.TotalPaidCash;
                        }
                    }
                }

                _openingCash = liveDlg.CashBalance - liveCash;
                _openingFineGold = liveDlg.FineGoldStock - liveFineGold;
                _openingFineSilver = liveDlg.FineSilverStock - liveFineSilver;

                try
                {
                    using var conn = LanleRen.Core.Database.DatabaseContext.GetConnection();
                    // Inserts a new row, because loading takes the highest Id, so the latest
                    // adjustment wins. Raw stock columns keep the current raw opening stock.
                    conn.Execute(@"
                            INSERT INTO OpeningBalances (BalanceDate, CashBalance, FineGoldStock, FineSilverStock, RawGoldStock, RawGoldFine, RawSilverStock, RawSilverFine)
                            VALUES (@BalanceDate, @CashBalance, @FineGoldStock, @FineSilverStock, @RawGoldStock, @RawGoldFine, @RawSilverStock, @RawSilverFine)",
                        new { BalanceDate = DateTime.Now.ToString("yyyy-MM-dd"), CashBalance = _openingCash, FineGoldStock = _openingFineGold, FineSilverStock = _openingFineSilver, RawGoldStock = _openingRawGold, RawGoldFine = _openingRawGoldFine, RawSilverStock = _openingRawSilver, RawSilverFine = _openingRawSilverFine });
                }
                catch (Exception ex)
                {
                    // On failure the new openings still apply in memory for this session, and the
                    // totals below are recalculated either way.
                    NotificationToast.ShowToast(Window.GetWindow(this), "Save Failed", "Opening balances could not be saved: " + ex.Message);
                }

                CalculateLiveStockAndCash();
            }
        }
    }
}
