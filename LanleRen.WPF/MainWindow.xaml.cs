/*
 * Hosts the application shell: a sidebar that swaps cached views into MainContentFrame, a header
 * with the company name and a one-second clock, and an edition-gated panel of gold and silver
 * rates refreshed every 30 seconds. The constructor sets up the database, applies edition locks
 * and loads the header. When live rates are licensed, it also starts the first refresh and the
 * timer, then shows the dashboard. NavigateTo is shared by sidebar clicks, the Ctrl+F1 to Ctrl+F8
 * shortcuts and the customer summary's back action; unless it returns early, it ends by repainting
 * the sidebar highlight. Each rate refresh stores its quotes through LiveMcxRateService so that a
 * later failed refresh can fall back to the last saved prices.
 */
using System.Linq;

namespace LanleRen.WPF
{
    /// <summary>
    /// MAIN WINDOW
    /// Navigation sidebar with active label selection, live metal rates and a live header clock.
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Each of these views is created on its first visit and the same instance is shown again
        /// on later visits; only the customer summary is rebuilt every time it opens.
        /// </summary>
        private Views.DashboardView? _dashboardView;
        private Views.HUIDBillingView? _billingView;
        private Views.GoldExchangeView? _goldExchangeView;
        private Views.CustomersView? _customersView;
        private Views.LedgerMasterView? _ledgerMasterView;
        private Views.CustomerSummaryView? _customerSummaryView;
        private Views.ReportView? _reportView;
        /// <summary>
        /// One service instance serves settings, contract lists, quotes and the saved fallback
        /// prices for every refresh.
        /// </summary>
        private readonly Services.LiveMcxRateService _liveRateService = new Services.LiveMcxRateService();
        /// <summary>
        /// Set while a refresh is awaiting its quotes; a timer tick or settings save that arrives
        /// meanwhile returns at once instead of starting a second request.
        /// </summary>
        private bool _isRefreshingLiveRates;
        /// <summary>
        /// The click count and the time of the last click together detect five quick clicks on the
        /// edition badge.
        /// </summary>
        private int _editionBadgeClickCount;
        private System.DateTime _lastEditionBadgeClickUtc;
        /// <summary>
        /// Tracks the target state of the sidebar animation rather than its measured width, so each
        /// click flips the target between 0 and 240.
        /// </summary>
        private bool _isSidebarCollapsed;
        /// <summary>
        /// Kept in a field so that a later StartHeaderLiveClock call can stop the clock that is
        /// already running.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _headerClockTimer;

        public MainWindow()
        {
            // Runs first so the named XAML elements used by the calls below exist.
            InitializeComponent();
            
            // Initialize the local database
            Core.Database.DatabaseContext.InitializeDatabase();
            // Edition locks are applied before any page is shown, so MainContentFrame has no
            // content yet and the redirect checks at the end of ApplyEditionPermissions do nothing
            // here.
            ApplyEditionPermissions();
            LoadHeaderCompanyProfile();
            
            if (Core.Security.ModuleLicenseConfig.IsLiveMcxEnabled)
            {
                // The constructor does not wait for this first refresh and carries on while the
                // quote requests run; the timer then repeats the refresh every 30 seconds.
                RefreshLiveRatesAsync();
                StartLiveRateRefreshTimer();
            }

            // The dashboard is always the starting page.
            NavigateTo("DASHBOARD");
        }

        /// <summary>
        /// The DispatcherTimer ticks on the UI thread, so the refresh it triggers can update labels
        /// directly; overlapping ticks are skipped by the flag check in RefreshLiveRatesAsync.
        /// </summary>
        private void StartLiveRateRefreshTimer()
        {
            if (!Core.Security.ModuleLicenseConfig.IsLiveMcxEnabled)
            {
                return;
            }

            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = System.TimeSpan.FromSeconds(30)
            };
            timer.Tick += async (_, _) => await RefreshLiveRatesAsync();
            timer.Start();
        }

        /// <summary>
        /// Fetches gold and silver quotes, saves them, fills the rate panel and, when live pricing
        /// is on, pushes the prices into the exchange view. On any failure it shows the last saved
        /// prices in an offline state instead.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshLiveRatesAsync()
        {
            // The flag is checked and then set with no await in between, and all callers run on
            // the UI thread, so two callers cannot both get past this point.
            if (!Core.Security.ModuleLicenseConfig.IsLiveMcxEnabled || _isRefreshingLiveRates)
            {
                return;
            }

            try
            {
                _isRefreshingLiveRates = true;
                Services.LiveRateSettings settings = _liveRateService.GetSettings();
                // If either expiry was never chosen, the first contract listed for each metal is
                // saved, overwriting both expiries, and settings are read again. An empty contract
                // list saves an empty expiry, which is passed to GetQuoteAsync unchanged.
                if (string.IsNullOrWhiteSpace(settings.GoldExpiry) || string.IsNullOrWhiteSpace(settings.SilverExpiry))
                {
                    var goldContracts = await _liveRateService.LoadContractsAsync("Gold");
                    var silverContracts = await _liveRateService.LoadContractsAsync("Silver");
                    _liveRateService.SaveSelection(goldContracts.FirstOrDefault()?.Expiry ?? string.Empty, silverContracts.FirstOrDefault()?.Expiry ?? string.Empty);
                    settings = _liveRateService.GetSettings();
                }

                // Both requests start before either is awaited, so they run at the same time; if
                // either fails, WhenAll throws and neither quote is saved.
                var goldTask = _liveRateService.GetQuoteAsync("Gold", settings.GoldExpiry);
                var silverTask = _liveRateService.GetQuoteAsync("Silver", settings.SilverExpiry);
                await System.Threading.Tasks.Task.WhenAll(goldTask, silverTask);

                // Both tasks have already completed at this point, so these awaits only unwrap
                // their results.
                var gold = await goldTask;
                var silver = await silverTask;
                // The saved quotes are what the catch block shows when a later refresh fails.
                _liveRateService.SaveQuote(gold);
                _liveRateService.SaveQuote(silver);

                // The prices reach the exchange view only when UseLivePricing is 1 and that view
                // has been opened at least once; otherwise the view keeps its own rates.
                if (settings.UseLivePricing == 1)
                {
                    _goldExchangeView?.ApplyLiveMcxRates(gold.LastPrice, silver.LastPrice, settings);
                }

                // N0 rounds to whole rupees and uses the current culture's group separators; for
                // example, a last price of 72345.6 shows as Rs 72,346 / 10g under an English
                // culture.
                if (TxtMcxGoldRate != null) TxtMcxGoldRate.Text = $"Rs {gold.LastPrice:N0} / 10g";
                if (TxtMcxSilverRate != null) TxtMcxSilverRate.Text = $"Rs {silver.LastPrice:N0} / kg";
                if (TxtMcxGoldHigh != null) TxtMcxGoldHigh.Text = $"High: Rs {gold.HighPrice:N0}";
                if (TxtMcxGoldLow != null) TxtMcxGoldLow.Text = $"Low: Rs {gold.LowPrice:N0}";
                if (TxtMcxSilverHigh != null) TxtMcxSilverHigh.Text = $"High: Rs {silver.HighPrice:N0}";
                if (TxtMcxSilverLow != null) TxtMcxSilverLow.Text = $"Low: Rs {silver.LowPrice:N0}";

                if (TxtMcxRateStatus != null)
                {
                    // A green status marks a successful fetch, stamped with the local time in
                    // 12-hour format with seconds.
                    TxtMcxRateStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(16, 185, 129));
                    TxtMcxRateStatus.Text = $"LIVE - Checked {System.DateTime.Now:hh:mm:ss tt}";
                    if (TxtMcxMarketTick != null)
                    {
                        // Only the gold quote's update text is shown as the market tick.
                        TxtMcxMarketTick.Text = "Market tick: " + gold.UpdatedText;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Every failure overwrites wpf_error.txt in the process's current directory with
                // the full exception text.
                System.IO.File.WriteAllText("wpf_error.txt", ex.ToString());
                // Falls back to the prices stored by the last successful SaveQuote; a stored price
                // of zero or less shows Error/Blocked instead. The High and Low labels keep
                // whatever they already showed.
                Services.LiveRateSettings saved = _liveRateService.GetSettings();
                if (TxtMcxGoldRate != null)
                {
                    TxtMcxGoldRate.Text = saved.GoldLastPrice > 0 ? $"Rs {saved.GoldLastPrice:N0} / 10g" : "Error/Blocked";
                }
                if (TxtMcxSilverRate != null)
                {
                    TxtMcxSilverRate.Text = saved.SilverLastPrice > 0 ? $"Rs {saved.SilverLastPrice:N0} / kg" : "Error/Blocked";
                }
                if (TxtMcxRateStatus != null)
                {
                    // A red status with OFFLINE marks a failed fetch.
                    TxtMcxRateStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(248, 113, 113));
                    TxtMcxRateStatus.Text = $"OFFLINE - Checked {System.DateTime.Now:hh:mm:ss tt}";
                    if (TxtMcxMarketTick != null)
                    {
                        TxtMcxMarketTick.Text = "Last saved rate shown";
                    }
                }
            }
            finally
            {
                // The flag is cleared after both success and failure, so the next tick can run.
                _isRefreshingLiveRates = false;
            }
        }

        /// <summary>
        /// Asks for the stock password before opening rate settings. Once the settings are
        /// confirmed, it reapplies the exchange view's edit lock and refetches rates at once, so
        /// the new choice shows without waiting for the timer.
        /// </summary>
        private async void LiveRateSettings_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!Core.Security.ModuleLicenseConfig.IsLiveMcxEnabled)
            {
                System.Windows.MessageBox.Show("Live MCX Rates are available in PRO Edition only. Please upgrade your license.", "PRO Edition Feature", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var passwordDialog = new Dialogs.StockPasswordDialog { Owner = this };
            if (passwordDialog.ShowDialog() != true)
            {
                return;
            }

            var dialog = new Dialogs.LiveMcxRateSettingsDialog { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                _goldExchangeView?.ApplyLiveRateEditLock();
                await RefreshLiveRatesAsync();
            }
        }

        private void ToggleSidebar_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Without the sidebar border there is nothing to animate; the collapsed flag is left
            // unchanged.
            if (BorderSidebar == null) return;
            
            _isSidebarCollapsed = !_isSidebarCollapsed;
            double targetWidth = _isSidebarCollapsed ? 0 : 240;
            
            // With no From value, the animation starts at the current animated width, so a click
            // during a slide reverses it smoothly; the end value is then held over any locally set
            // Width.
            var animation = new System.Windows.Media.Animation.DoubleAnimation
            {
                To = targetWidth,
                Duration = System.TimeSpan.FromMilliseconds(300),
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            
            BorderSidebar.BeginAnimation(System.Windows.Controls.Border.WidthProperty, animation);
        }

        /// <summary>
        /// Shows the profile's company and owner names in the header, using defaults when the
        /// profile is null or a name is blank, and then restarts the clock. At startup the
        /// dashboard does not exist yet; it reads the company info itself when NavigateTo first
        /// shows it. Any exception is swallowed, which also skips starting the clock.
        /// </summary>
        private void LoadHeaderCompanyProfile()
        {
            try
            {
                LanleRen.Services.Services.CompanyService companyService = new LanleRen.Services.Services.CompanyService();
                LanleRen.Core.Models.CompanyProfile? profile = companyService.GetCompanyProfile();
                string companyName = !string.IsNullOrWhiteSpace(profile?.CompanyName) ? profile.CompanyName : "LanleRen Center";
                if (TxtHeaderCompanyName != null) TxtHeaderCompanyName.Text = companyName;
                if (TxtHeaderOwnerName != null) TxtHeaderOwnerName.Text = !string.IsNullOrWhiteSpace(profile?.OwnerName) ? profile.OwnerName : "Center Owner";

                // Broadcast to Dashboard View instantly
                _dashboardView?.RefreshCompanyInfo();

                StartHeaderLiveClock();
            }
            catch { }
        }

        private void FooterWebsite_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Shell execute hands the link to the system's default handler; marking the event
            // handled stops it from routing further.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void HeaderWhatsAppSettings_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // WhatsApp settings open only when the license enables WhatsApp; otherwise an
            // information box explains the lock.
            if (!Core.Security.ModuleLicenseConfig.IsWhatsAppEnabled)
            {
                System.Windows.MessageBox.Show("WhatsApp messaging is available in PRO Edition only.", "PRO Edition Feature", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var dialog = new Dialogs.WhatsAppSettingsDialog { Owner = this };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Opens the profile editor on the saved profile, or on a new empty one when none exists;
        /// the header reloads only when the editor returns true.
        /// </summary>
        private void HeaderProfile_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            LanleRen.Services.Services.CompanyService companyService = new LanleRen.Services.Services.CompanyService();
            LanleRen.Core.Models.CompanyProfile profile = companyService.GetCompanyProfile() ?? new LanleRen.Core.Models.CompanyProfile();
            var profileWindow = new CompanyCreationWindow(profile) { Owner = this };
            if (profileWindow.ShowDialog() == true)
            {
                LoadHeaderCompanyProfile();
            }
        }

        private void StartHeaderLiveClock()
        {
            if (TxtHeaderDate != null)
            {
                // The time is written once straight away so the header is not blank during the
                // first second.
                TxtHeaderDate.Text = System.DateTime.Now.ToString("dd-MMM-yyyy  🕒 hh:mm:ss tt");
            }

            // A reload replaces the running clock instead of starting another beside it.
            _headerClockTimer?.Stop();
            // The field and the local variable refer to the same new timer, which lets the next
            // call stop this one.
            System.Windows.Threading.DispatcherTimer timer = _headerClockTimer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = System.TimeSpan.FromSeconds(1);
            timer.Tick += (s, e) => 
            {
                if (TxtHeaderDate != null)
                {
                    TxtHeaderDate.Text = System.DateTime.Now.ToString("dd-MMM-yyyy  🕒 hh:mm:ss tt");
                }
            };
            timer.Start();
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The bitwise test also matches Ctrl with Shift or Alt held. PreviewKeyDown runs
            // before the focused control sees the key, and setting Handled keeps the key from
            // reaching that control.
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                // Ctrl+F1 to Ctrl+F8 map to the sidebar items in order; any other key passes
                // through untouched.
                switch (e.Key)
                {
                    case System.Windows.Input.Key.F1: 
                        NavigateTo("DASHBOARD"); 
                        e.Handled = true; 
                        break;
                    case System.Windows.Input.Key.F2: 
                        NavigateTo("BILLING"); 
                        e.Handled = true; 
                        break;
                    case System.Windows.Input.Key.F3: 
                        NavigateTo("CUSTOMERS"); 
                        e.Handled = true; 
                        break;
                    case System.Windows.Input.Key.F4: 
                        NavigateTo("LEDGER"); 
                        e.Handled = true; 
                        break;
                    case System.Windows.Input.Key.F5: 
                        NavigateTo("REPORTS"); 
                        e.Handled = true; 
                        break;
                    case System.Windows.Input.Key.F6: 
                        NavigateTo("GOLD_EXCHANGE"); 
                        e.Handled = true; 
                        break;
                    case System.Windows.Input.Key.F7: 
                        NavigateTo("TAGS"); 
                        e.Handled = true; 
                        break;
                    case System.Windows.Input.Key.F8: 
                        NavigateTo("CARDS"); 
                        e.Handled = true; 
                        break;
                }
            }
        }

        /// <summary>
        /// Sets the badge text, enables or greys sidebar items according to the license flags, and
        /// then leaves the current page if the edition no longer allows it.
        /// </summary>
        private void ApplyEditionPermissions()
        {
            var edition = Core.Security.ModuleLicenseConfig.CurrentEdition;
            bool isPro = edition == Core.Security.SoftwareEdition.Pro;

            if (TxtEditionBadge != null)
            {
                // Any edition other than Basic or Standard is labelled PRO.
                TxtEditionBadge.Text = edition switch
                {
                    Core.Security.SoftwareEdition.Basic => "BASIC EDITION",
                    Core.Security.SoftwareEdition.Standard => "STANDARD EDITION",
                    _ => "PRO EDITION"
                };
            }

            // The billing button and its label follow IsHuidEnabled; when locked, the label reads
            // Locked - HUID Department in slate grey (#64748B) instead of near-white (#F8FAFC).
            bool canBill = Core.Security.ModuleLicenseConfig.IsHuidEnabled;
            if (BtnNavBilling != null)
            {
                BtnNavBilling.IsEnabled = canBill;
            }
            if (TxtNavBillingLabel != null)
            {
                TxtNavBillingLabel.Text = canBill ? "HUID Department" : "Locked - HUID Department";
                TxtNavBillingLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                    canBill ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F8FAFC")
                    : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#64748B"));
            }

            // The live-rate panel and its settings button depend on the edition being exactly Pro.
            if (PanelLiveMcxRates != null)
            {
                PanelLiveMcxRates.Visibility = isPro ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
            if (BtnLiveRateSettings != null)
            {
                BtnLiveRateSettings.IsEnabled = isPro;
            }

            // The exchange button follows IsExchangeEnabled, but its label text and colour are the
            // same in every case.
            bool canSell = Core.Security.ModuleLicenseConfig.IsExchangeEnabled;
            if (BtnNavTunch != null)
            {
                BtnNavTunch.IsEnabled = canSell;
            }
            if (TxtNavTunchLabel != null)
            {
                TxtNavTunchLabel.Text = "Metal Exchange";
                TxtNavTunchLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F8FAFC"));
            }

            bool canTag = true;
            if (BtnNavTags != null)
            {
                BtnNavTags.IsEnabled = canTag;
            }
            if (TxtNavTagsLabel != null)
            {
                TxtNavTagsLabel.Text = "Tag / Barcode";
                TxtNavTagsLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                    canTag ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F8FAFC")
                    : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#64748B"));
            }

            bool canCard = true;
            if (BtnNavCards != null)
            {
                BtnNavCards.IsEnabled = canCard;
            }
            if (TxtNavCardsLabel != null)
            {
                TxtNavCardsLabel.Text = "Guarantee Card";
                TxtNavCardsLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                    canCard ? (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F8FAFC")
                    : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#64748B"));
            }

            // The frame's current content is matched by view type; at most one redirect runs
            // because the frame holds one page.
            if (MainContentFrame?.Content is Views.HUIDBillingView && !canBill)
            {
                NavigateTo("DASHBOARD");
            }
            else if (MainContentFrame?.Content is Views.TagPrinterView && !canTag)
            {
                NavigateTo("DASHBOARD");
            }
            else if (MainContentFrame?.Content is Views.CardGeneratorView && !canCard)
            {
                NavigateTo("DASHBOARD");
            }
        }

        /// <summary>
        /// Clears all eight sidebar buttons, then marks the one matching viewName with a dark blue
        /// fill and a 4-pixel gold left border. GOLD_EXCHANGE and TUNCH share a button, and an
        /// unknown name leaves no button marked.
        /// </summary>
        private void UpdateActiveNavHighlight(string viewName)
        {
            var inactiveBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
            var activeBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 58, 138)); // #1E3A8A
            var goldBorder = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11)); // #F59E0B

            System.Windows.Controls.Button[] buttons = new[] { BtnNavDashboard, BtnNavBilling, BtnNavCustomers, BtnNavLedger, BtnNavReports, BtnNavTunch, BtnNavTags, BtnNavCards };
            foreach (var btn in buttons)
            {
                if (btn != null)
                {
                    btn.Background = inactiveBrush;
                    btn.BorderBrush = inactiveBrush;
                    btn.BorderThickness = new System.Windows.Thickness(0);
                }
            }

            // Upper-casing makes the match ignore case, the same way NavigateTo does.
            System.Windows.Controls.Button? activeBtn = viewName.ToUpper() switch
            {
                "DASHBOARD" => BtnNavDashboard,
                "BILLING" => BtnNavBilling,
                "CUSTOMERS" => BtnNavCustomers,
                "LEDGER" => BtnNavLedger,
                "REPORTS" => BtnNavReports,
                "GOLD_EXCHANGE" or "TUNCH" => BtnNavTunch,
                "TAGS" => BtnNavTags,
                "CARDS" => BtnNavCards,
                _ => null
            };

            if (activeBtn != null)
            {
                activeBtn.Background = activeBrush;
                activeBtn.BorderBrush = goldBorder;
                activeBtn.BorderThickness = new System.Windows.Thickness(4, 0, 0, 0);
            }
        }

        /// <summary>
        /// Shows the requested page, creating its view on first use, sets the page title and
        /// updates the highlight; page names are matched without regard to case.
        /// </summary>
        public void NavigateTo(string targetView)
        {
            // Without the frame, nothing changes, not even the highlight.
            if (MainContentFrame == null) return;

            switch (targetView.ToUpper())
            {
                case "DASHBOARD":
                    if (_dashboardView == null)
                    {
                        _dashboardView = new Views.DashboardView();
                    }
                    // Dashboard, customers and ledger reload their data on every visit; billing,
                    // reports and exchange are shown as they were left.
                    _dashboardView.RefreshCompanyInfo();
                    MainContentFrame.Content = _dashboardView;
                    if (TxtPageTitle != null) TxtPageTitle.Text = "EXECUTIVE DASHBOARD (Ctrl+F1)";
                    break;
                case "BILLING":
                    // When billing is locked, a message appears and the method returns before the
                    // highlight changes, so the previous page stays marked.
                    if (!Core.Security.ModuleLicenseConfig.IsBillingEnabled)
                    {
                        System.Windows.MessageBox.Show("HUID Department is available in PRO Edition only. Please upgrade your license.", "Edition Lock", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        return;
                    }
                    if (_billingView == null)
                    {
                        _billingView = new Views.HUIDBillingView();
                    }
                    MainContentFrame.Content = _billingView;
                    if (TxtPageTitle != null) TxtPageTitle.Text = "HUID DEPARTMENT (Ctrl+F2)";
                    break;
                case "REPORTS":
                    if (_reportView == null)
                    {
                        _reportView = new Views.ReportView();
                    }
                    MainContentFrame.Content = _reportView;
                    if (TxtPageTitle != null) TxtPageTitle.Text = "REPORTS & ANALYTICS (Ctrl+F5)";
                    break;
                case "CUSTOMERS":
                    if (_customersView == null)
                    {
                        // The customers view receives OpenCustomerSummary as the callback it uses
                        // to open a ledger.
                        _customersView = new Views.CustomersView(OpenCustomerSummary);
                    }
                    _customersView.RefreshData();
                    MainContentFrame.Content = _customersView;
                    if (TxtPageTitle != null) TxtPageTitle.Text = "CUSTOMERS & BALANCES (Ctrl+F3)";
                    break;
                case "LEDGER":
                    if (_ledgerMasterView == null)
                    {
                        _ledgerMasterView = new Views.LedgerMasterView();
                    }
                    _ledgerMasterView.RefreshData();
                    MainContentFrame.Content = _ledgerMasterView;
                    if (TxtPageTitle != null) TxtPageTitle.Text = "LEDGER MASTER (Ctrl+F4)";
                    break;
                case "GOLD_EXCHANGE":
                case "TUNCH":
                    if (_goldExchangeView == null)
                    {
                        _goldExchangeView = new Views.GoldExchangeView();
                    }
                    MainContentFrame.Content = _goldExchangeView;
                    // Focus is requested only after the view has become the frame's content.
                    _goldExchangeView.FocusCustomerLedger();
                    if (TxtPageTitle != null) TxtPageTitle.Text = "METAL EXCHANGE (DAILY TOKEN) (Ctrl+F6)";
                    break;
                case "TAGS":
                    // Tags and cards only show a toast and return, leaving the current page and
                    // highlight unchanged.
                    Dialogs.NotificationToast.ShowToast(this, "Under Construction", "Tag / Barcode is currently under construction.");
                    return;
                case "CARDS":
                    Dialogs.NotificationToast.ShowToast(this, "Under Construction", "Guarantee Card is currently under construction.");
                    return;
            }

            // A name that matches no case also reaches this line: the frame keeps its page, but
            // every highlight is cleared.
            UpdateActiveNavHighlight(targetView);
        }

        /// <summary>
        /// Builds a new summary for each ledger. Its back action goes through NavigateTo, which
        /// reloads the customer list, and the Customers button stays highlighted while the summary
        /// is open.
        /// </summary>
        private void OpenCustomerSummary(Core.Models.CustomerLedger ledger)
        {
            _customerSummaryView = new Views.CustomerSummaryView(ledger, () => NavigateTo("CUSTOMERS"));
            MainContentFrame.Content = _customerSummaryView;
            if (TxtPageTitle != null) TxtPageTitle.Text = $"CUSTOMER SUMMARY — {ledger.LedgerName}";
            UpdateActiveNavHighlight("CUSTOMERS");
        }

        /// <summary>
        /// Each sidebar click handler forwards a fixed page name to NavigateTo.
        /// </summary>
        private void NavDashboard_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigateTo("DASHBOARD");
        }

        private void NavBilling_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigateTo("BILLING");
        }

        private void NavCustomers_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigateTo("CUSTOMERS");
        }

        private void NavLedger_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigateTo("LEDGER");
        }

        private void NavReports_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigateTo("REPORTS");
        }

        private void NavTunch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigateTo("GOLD_EXCHANGE");
        }

        private void NavTags_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigateTo("TAGS");
        }

        private void NavCards_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NavigateTo("CARDS");
        }

        /// <summary>
        /// In the Pro edition, five clicks on the badge with no gap longer than 2 seconds open
        /// master settings. For example, clicks at 0, 1.5, 3, 4.8 and 6 seconds reach five; a
        /// 2.5-second pause before the fourth click resets the count, so that click counts as the
        /// first again.
        /// </summary>
        private void EditionBadge_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var edition = Core.Security.ModuleLicenseConfig.CurrentEdition;
            if (edition != Core.Security.SoftwareEdition.Pro)
            {
                return;
            }

            var now = System.DateTime.UtcNow;
            // On the first click the stored time is still DateTime.MinValue, so the gap is huge
            // and counting starts again from zero; a gap of exactly 2 seconds does not reset.
            if ((now - _lastEditionBadgeClickUtc).TotalSeconds > 2)
            {
                _editionBadgeClickCount = 0;
            }

            _lastEditionBadgeClickUtc = now;
            _editionBadgeClickCount++;

            if (_editionBadgeClickCount < 5)
            {
                return;
            }

            // The count is reset before the dialog opens, so reaching settings again takes five
            // fresh clicks.
            _editionBadgeClickCount = 0;
            NavMasterSettings_Click(sender, new System.Windows.RoutedEventArgs());
        }

        /// <summary>
        /// The HUID print settings dialog opens only after the stock password dialog returns true;
        /// the settings dialog's own result is not used.
        /// </summary>
        private void NavMasterSettings_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var passwordDialog = new Dialogs.StockPasswordDialog { Owner = this };
            if (passwordDialog.ShowDialog() != true)
            {
                return;
            }

            var dialog = new Dialogs.HuidPrintSettingsDialog
            {
                Owner = this
            };

            dialog.ShowDialog();
        }
    }
}
