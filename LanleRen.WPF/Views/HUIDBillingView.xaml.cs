/*
 * Lets staff log jewellery lots received for HUID hallmarking, mark them delivered, print slips
 * and send WhatsApp notices, all from one WPF view. The Enter key moves focus from party to type,
 * weight, purity, brought-by and remarks, then saves. Saving and delivery write straight to the
 * HuidReceivingRecords table through Dapper, then call LoadRecords, which refills the grid and the
 * summary totals. Printing and messaging read their templates and delays from the HuidSettings row
 * with Id 1. The WhatsApp send and the delayed staff-copy print are started and not awaited, so
 * the form is reset before they finish.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dapper;
using LanleRen.Core.Database;
using LanleRen.Core.Models;
using LanleRen.Services.Services;
using LanleRen.WPF.Dialogs;
using LanleRen.WPF.Services;

namespace LanleRen.WPF.Views;

public partial class HUIDBillingView : UserControl
{
    private readonly LedgerService _ledgerService = new();

    public HUIDBillingView()
    {
        InitializeComponent();
        // Runs on every Loaded event, so each time the view is shown again the party lists are
        // refetched, the date range goes back to today and the grid is requeried.
        Loaded += (_, _) => { LoadParties(); LoadPartyFilter(); SetToday(); LoadRecords(); };
    }

    /// <summary>
    /// Keeps the current party selection across a refresh by matching on Id after the new list is
    /// set, so it does not rely on the new list holding the same object instances.
    /// </summary>
    private void LoadParties()
    {
        var id = (CmbParty.SelectedItem as CustomerLedger)?.Id;
        CmbParty.ItemsSource = _ledgerService.GetAllLedgers();
        if (id.HasValue) CmbParty.SelectedItem = CmbParty.ItemsSource.Cast<CustomerLedger>().FirstOrDefault(x => x.Id == id.Value);
    }
    private void LoadPartyFilter()
    {
        CmbPartyFilter.ItemsSource = _ledgerService.GetAllLedgers();
    }
    private void PartyFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadRecords();
    private void PartyFilter_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        LoadRecords();
        e.Handled = true;
    }
    /// <summary>
    /// Shows the chosen party's hallmark licence number, which SaveReceiving later copies into the
    /// record from this text box.
    /// </summary>
    private void Party_SelectionChanged(object sender, SelectionChangedEventArgs e) => TxtPartyLicense.Text = (CmbParty.SelectedItem as CustomerLedger)?.HallmarkLicenseNo ?? string.Empty;
    private void Party_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || CmbParty.SelectedItem == null) return;
        CmbJewelleryType.Focus();
        CmbJewelleryType.IsDropDownOpen = true;
        e.Handled = true;
    }
    private void JewelleryType_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadPurityOptions();

    /// <summary>
    /// Silver types get fineness values and every other type gets karat values. The old purity
    /// stays selected when it exists in the new list. For example, moving from one silver type to
    /// another keeps "925", but moving from gold to silver with "22K 916" selected finds no match,
    /// so the index becomes -1 and the typed text is cleared.
    /// </summary>
    private void LoadPurityOptions()
    {
        bool silver = SelectedText(CmbJewelleryType).StartsWith("Silver", StringComparison.OrdinalIgnoreCase);
        string[] values = silver
            ? new[] { "990", "970", "925", "835", "800", "958" }
            : new[] { "9K 375", "14K 585", "18K 750", "20K 833", "22K 916", "24K 995" };
        var previous = SelectedText(CmbPurity);
        CmbPurity.Items.Clear();
        foreach (var value in values) CmbPurity.Items.Add(new ComboBoxItem { Content = value });
        var selectedIndex = Array.FindIndex(values, value => value.Equals(previous, StringComparison.OrdinalIgnoreCase));
        CmbPurity.SelectedIndex = selectedIndex;
        if (selectedIndex < 0) CmbPurity.Text = string.Empty;
    }

    private void JewelleryType_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // If the user typed instead of picking, item 1 is chosen when the text starts with
        // "silver" and item 0 otherwise, so a purity list always exists before focus moves on.
        if (CmbJewelleryType.SelectedItem == null)
            CmbJewelleryType.SelectedIndex = CmbJewelleryType.Text.StartsWith("silver", StringComparison.OrdinalIgnoreCase)
                ? 1 : 0;
        LoadPurityOptions();
        TxtWeight.Focus();
        e.Handled = true;
    }

    private void Weight_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        CmbPurity.Focus();
        CmbPurity.IsDropDownOpen = true;
        e.Handled = true;
    }

    private void Purity_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter with nothing picked takes the first purity, so the save check on purity passes.
        if (CmbPurity.SelectedItem == null && CmbPurity.Items.Count > 0)
            CmbPurity.SelectedIndex = 0;
        TxtBroughtBy.Focus();
        e.Handled = true;
    }

    private void BroughtBy_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        TxtRemarks.Focus();
        e.Handled = true;
    }

    private void Remarks_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter in the last field saves through the same handler as the button, so both paths run
        // the same validation.
        SaveReceiving_Click(sender, new RoutedEventArgs());
        e.Handled = true;
    }
    private void AddParty_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new LedgerDialog { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            LoadParties();
            // The dialog's LedgerInstance Id is used to select the party that was just created or
            // edited in the reloaded list.
            CmbParty.SelectedItem = CmbParty.ItemsSource.Cast<CustomerLedger>().FirstOrDefault(x => x.Id == dialog.LedgerInstance.Id);
        }
    }
    private void EditParty_Click(object sender, RoutedEventArgs e)
    {
        if (CmbParty.SelectedItem is not CustomerLedger ledger)
        {
            MessageBox.Show("Select a party first.");
            return;
        }
        var dialog = new LedgerDialog(ledger) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
        {
            LoadParties();
            CmbParty.SelectedItem = CmbParty.ItemsSource.Cast<CustomerLedger>().FirstOrDefault(x => x.Id == dialog.LedgerInstance.Id);
        }
    }
    private void PrintReceivingPreference_Changed(object sender, RoutedEventArgs e)
    {
        // Can fire while InitializeComponent is still creating elements, before the button exists.
        if (BtnSaveReceiving == null) return;
        BtnSaveReceiving.Content = ChkPrintReceiving?.IsChecked == true ? "Save & Print" : "Save Receiving";
    }

    private void RefreshParties_Click(object sender, RoutedEventArgs e) => LoadParties();

    private void PrintSettings_Click(object sender, RoutedEventArgs e)
    {
        // The settings dialog opens only after the password dialog returns true.
        var password = new StockPasswordDialog { Owner = Window.GetWindow(this) };
        if (password.ShowDialog() == true)
        {
            var dialog = new HuidPrintSettingsDialog { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
        }
    }

    private void SaveReceiving_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in the order party, type, weight, purity, brought-by. The first one that
        // fails shows a message and stops the save. Weight must parse in the current culture and
        // be above zero.
        if (CmbParty.SelectedItem is not CustomerLedger party)
        {
            MessageBox.Show("Select a party.", "HUID Receiving");
            return;
        }
        if (string.IsNullOrWhiteSpace(SelectedText(CmbJewelleryType)))
        {
            MessageBox.Show("Select jewellery type.", "HUID Receiving");
            return;
        }
        if (!decimal.TryParse(TxtWeight.Text, out var weight) || weight <= 0)
        {
            MessageBox.Show("Enter valid weight.", "HUID Receiving");
            return;
        }
        if (string.IsNullOrWhiteSpace(SelectedText(CmbPurity)))
        {
            MessageBox.Show("Select purity.", "HUID Receiving");
            return;
        }
        if (string.IsNullOrWhiteSpace(TxtBroughtBy.Text))
        {
            MessageBox.Show("Enter brought by name.", "HUID Receiving");
            return;
        }

        var item = new HuidReceivingRow
        {
            ReceivedAt = DateTime.Now,
            LedgerId = party.Id,
            PartyName = party.LedgerName,
            PartyLicenseNo = TxtPartyLicense.Text.Trim(),
            JewelleryType = SelectedText(CmbJewelleryType),
            Weight = weight,
            Purity = SelectedText(CmbPurity),
            BroughtBy = TxtBroughtBy.Text.Trim(),
            Remarks = TxtRemarks.Text.Trim(),
            DeliveryStatus = "Pending"
        };

        using var conn = DatabaseContext.GetConnection();
        // The INSERT and the SELECT of last_insert_rowid() run as one command on one connection,
        // so the returned value is the new row's Id. ReceivedAt is stored as "yyyy-MM-dd HH:mm:ss"
        // text so that LoadRecords can compare it with datetime().
        item.Id = conn.ExecuteScalar<int>(
            @"INSERT INTO HuidReceivingRecords (ReceivedAt,LedgerId,PartyName,PartyLicenseNo,JewelleryType,Weight,Purity,BroughtBy,Remarks,DeliveryStatus)
              VALUES (@ReceivedAt,@LedgerId,@PartyName,@PartyLicenseNo,@JewelleryType,@Weight,@Purity,@BroughtBy,@Remarks,@DeliveryStatus);
              SELECT last_insert_rowid();",
            new
            {
                ReceivedAt = item.ReceivedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                item.LedgerId,
                item.PartyName,
                item.PartyLicenseNo,
                item.JewelleryType,
                item.Weight,
                item.Purity,
                item.BroughtBy,
                item.Remarks,
                item.DeliveryStatus
            });

        // The customer copy prints at once. The staff copy is printed later by a task that is not
        // awaited, so the save goes on during its delay.
        if (ChkPrintReceiving?.IsChecked == true)
        {
            PrintSlip(item, "CUSTOMER COPY");
            _ = PrintStaffCopyAfterDelayAsync(item);
        }
        // When no template value is found, the built-in text is used. Its placeholders are filled
        // in SendWhatsAppMessageAsync.
        var template = conn.QueryFirstOrDefault<string>("SELECT ReceivingWhatsAppTemplate FROM HuidSettings WHERE Id=1")
            ?? "Namaste {PartyName},\n\nAapka HUID ka saman receive ho gaya hai.\nType: {JewelleryType}\nWeight: {Weight} g\nPurity: {Purity}\n\n- {CenterName}";
        _ = SendWhatsAppMessageAsync(party, template, item);
        // Clears every input, including the party, so the next lot starts fresh. Focus goes back
        // to the party box to restart the Enter-key sequence.
        TxtWeight.Clear(); CmbPurity.SelectedIndex = -1; CmbPurity.Text = ""; TxtBroughtBy.Clear(); TxtRemarks.Clear();
        CmbParty.SelectedIndex = -1; CmbParty.Text = ""; TxtPartyLicense.Clear();
        CmbJewelleryType.SelectedIndex = -1; CmbJewelleryType.Text = "";
        LoadRecords();
        CmbParty.Focus();
    }

    private void MarkDelivered_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the grid row. Rows that are already delivered are
        // ignored.
        if (sender is not Button { DataContext: HuidReceivingRow row } || row.IsDelivered) return;
        var dlg = new DeliveredToDialog { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;

        using var conn = DatabaseContext.GetConnection();
        var deliveredAt = DateTime.Now;
        conn.Execute("UPDATE HuidReceivingRecords SET DeliveryStatus='Delivered', DeliveredAt=@at, DeliveredTo=@to WHERE Id=@id",
            new { id = row.Id, at = deliveredAt.ToString("yyyy-MM-dd HH:mm:ss"), to = dlg.DeliveredTo });
        // The in-memory row is updated before PrintSlip, so the delivery slip shows "Delivered"
        // and the receiver's name. LoadRecords then swaps in fresh rows from the database.
        row.DeliveryStatus = "Delivered"; row.DeliveredTo = dlg.DeliveredTo; row.DeliveredAt = deliveredAt;
        if (dlg.ShouldPrintSlip) PrintSlip(row, "DELIVERY COPY");
        LoadRecords();

        // The party is found by LedgerId among all ledgers. If none matches, no delivery message
        // is sent.
        var party = _ledgerService.GetAllLedgers().FirstOrDefault(x => x.Id == row.LedgerId);
        if (party != null)
        {
            var template = conn.QueryFirstOrDefault<string>("SELECT DeliveryWhatsAppTemplate FROM HuidSettings WHERE Id=1")
                ?? "Namaste {PartyName},\n\nAapka HUID ka saman deliver kar diya gaya hai.\nWeight: {Weight} g\nDelivered To: {DeliveredTo}\n\n- {CenterName}";
            _ = SendWhatsAppMessageAsync(party, template, row);
        }
    }

    private async Task SendWhatsAppMessageAsync(CustomerLedger? party, string template, HuidReceivingRow r)
    {
        // Returns with no message when the WhatsApp module is off or there is no party.
        if (!LanleRen.Core.Security.ModuleLicenseConfig.IsWhatsAppEnabled ||
            party == null) return;
        // Keeps only the digits. For example, "+91 98765-43210" becomes "919876543210". A number
        // with fewer than 10 digits, or equal to the one fixed value, is skipped.
        var mobile = new string((party.Mobile ?? string.Empty).Where(char.IsDigit).ToArray());
        if (mobile.Length < 10 || mobile == "9999999999") return;

        var company = new CompanyService().GetCompanyProfile();
        var centerName = !string.IsNullOrWhiteSpace(company?.CompanyName) ? company.CompanyName : "Sample Assay Centre";

        // Plain string replacement. A placeholder the template does not contain is simply not
        // used. {Weight} gets three decimals, so 12.5 becomes "12.500". {DateTime} always uses
        // ReceivedAt, even in delivery messages.
        var msg = template
            .Replace("{PartyName}", r.PartyName)
            .Replace("{CustomerName}", r.PartyName)
            .Replace("{JewelleryType}", r.JewelleryType)
            .Replace("{Weight}", r.Weight.ToString("N3"))
            .Replace("{Purity}", r.Purity)
            .Replace("{BroughtBy}", r.BroughtBy)
            .Replace("{DeliveredTo}", r.DeliveredTo)
            .Replace("{DateTime}", r.ReceivedAt.ToString("dd-MM-yyyy hh:mm tt"))
            .Replace("{CenterName}", centerName);

        var (ok, reason) = await new WhatsAppWebConnectorService().SendAsync(mobile, msg);
        if (!ok)
        {
            // Only a failed send is reported, as a toast on the UI thread showing the reason
            // returned by the connector.
            Dispatcher.Invoke(() => NotificationToast.ShowToast(Window.GetWindow(this), "WhatsApp not sent", reason));
        }
    }

    private void SetToday()
    {
        DpFrom.SelectedDate = DateTime.Today;
        DpTo.SelectedDate = DateTime.Today;
    }
    private void TodayFilter_Click(object sender, RoutedEventArgs e) { SetToday(); LoadRecords(); }
    private void ApplyFilter_Click(object sender, RoutedEventArgs e) => LoadRecords();
    private void LoadRecords()
    {
        // Builds a half-open window. With both pickers on day D, rows from D 00:00:00 up to, but
        // not including, D+1 00:00:00 match. An empty From picker means no lower bound, and an
        // empty To picker means today.
        var from = DpFrom.SelectedDate?.Date ?? DateTime.MinValue.Date;
        var to = (DpTo.SelectedDate?.Date ?? DateTime.Today).AddDays(1);
        using var conn = DatabaseContext.GetConnection();
        // A party picked from the list gives its exact name. Otherwise the typed text is used. An
        // empty value turns the party condition off through "@party = ''".
        var partyName = ((CmbPartyFilter?.SelectedItem as CustomerLedger)?.LedgerName ?? CmbPartyFilter?.Text?.Trim() ?? string.Empty);
        var fromText = from.ToString("yyyy-MM-dd HH:mm:ss");
        var toText = to.ToString("yyyy-MM-dd HH:mm:ss");
        // SQLite's datetime() returns the same "yyyy-MM-dd HH:mm:ss" form as fromText and toText,
        // so comparing the text gives chronological order. Newest rows come first.
        GridReceivings.ItemsSource = conn.Query<HuidReceivingRow>(
            @"SELECT * FROM HuidReceivingRecords WHERE datetime(ReceivedAt)>=@from AND datetime(ReceivedAt)<@to AND (@party = '' OR PartyName LIKE @match) ORDER BY Id DESC",
            new
            {
                from = fromText,
                to = toText,
                party = partyName,
                match = $"%{partyName}%"
            }).ToList();

        // This total covers every party in the date range, whatever the party filter says.
        var total = conn.QueryFirstOrDefault(
            @"SELECT COUNT(*) AS Lots, COALESCE(SUM(Weight), 0) AS Weight FROM HuidReceivingRecords
              WHERE datetime(ReceivedAt)>=@from AND datetime(ReceivedAt)<@to",
            new { from = fromText, to = toText });
        long totalLots = Convert.ToInt64(total?.Lots ?? 0);
        decimal totalWeight = Convert.ToDecimal(total?.Weight ?? 0m);
        if (TxtReceivingTotal != null) TxtReceivingTotal.Text = $"{totalLots} {(totalLots == 1 ? "Lot" : "Lots")} • {totalWeight:N3} g";
        // The label reads "today" only when the window is exactly today through midnight tonight.
        if (TxtReceivingSummaryLabel != null)
            TxtReceivingSummaryLabel.Text = from.Date == DateTime.Today && to.Date == DateTime.Today.AddDays(1)
                ? "TODAY'S RECEIVING" : "DATE RANGE RECEIVING";
        if (string.IsNullOrWhiteSpace(partyName))
        {
            if (TxtPartyPendingTotal != null) TxtPartyPendingTotal.Text = "Select a party";
        }
        else
        {
            // Pending counts lots from all dates whose status is not 'Delivered', and matches
            // PartyName exactly. The grid, by contrast, uses LIKE.
            var pending = conn.QueryFirstOrDefault(
                "SELECT COUNT(*) AS Lots, COALESCE(SUM(Weight), 0) AS Weight FROM HuidReceivingRecords WHERE PartyName=@party AND DeliveryStatus <> 'Delivered'",
                new { party = partyName });
            long pendingLots = Convert.ToInt64(pending?.Lots ?? 0);
            decimal pendingWeight = Convert.ToDecimal(pending?.Weight ?? 0m);
            if (TxtPartyPendingTotal != null)
                TxtPartyPendingTotal.Text = pendingLots == 0
                    ? "0.000 g • No Pending Lot"
                    : $"{pendingWeight:N3} g • {pendingLots} {(pendingLots == 1 ? "Lot" : "Lots")}";
        }
    }

    /// <summary>
    /// Returns the content of a picked ComboBoxItem, or the trimmed typed text when nothing is
    /// picked.
    /// </summary>
    private static string SelectedText(ComboBox combo) =>
        (combo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? combo.Text.Trim();

    private async Task PrintStaffCopyAfterDelayAsync(HuidReceivingRow item)
    {
        using var conn = DatabaseContext.GetConnection();
        // A delay of zero or less prints the staff copy at once. Otherwise the slip follows after
        // that many seconds.
        var delay = conn.ExecuteScalar<int>("SELECT StaffCopyDelaySeconds FROM HuidSettings WHERE Id=1");
        if (delay > 0) await Task.Delay(TimeSpan.FromSeconds(delay));
        PrintSlip(item, "STAFF COPY");
    }
    /// <summary>
    /// Builds a fixed-width text slip. The "Delivered To" line appears only when a receiver is set.
    /// </summary>
    private static void PrintSlip(HuidReceivingRow r, string copy)
    {
        var text = $"HUID DEPARTMENT\n{copy}\n------------------------------\nDate: {r.ReceivedAt:dd-MM-yyyy hh:mm tt}\nParty: {r.PartyName}\nLicense: {r.PartyLicenseNo}\nType: {r.JewelleryType}\nWeight: {r.Weight:N3} g\nPurity: {r.Purity}\nBrought By: {r.BroughtBy}\nStatus: {r.DeliveryStatus}{(string.IsNullOrWhiteSpace(r.DeliveredTo) ? "" : "\nDelivered To: " + r.DeliveredTo)}\n------------------------------\n";
        try
        {
            DefaultPrinterService.PrintText("HUID " + copy, text);
        }
        catch (Exception ex) { MessageBox.Show("Slip saved but could not print: " + ex.Message, "Printer"); }
    }

    /// <summary>
    /// Dapper fills this from SELECT * by matching column names to property names. The grid binds
    /// to it, and MarkDelivered reads it as a button's DataContext.
    /// </summary>
    private sealed class HuidReceivingRow
    {
        public int Id { get; set; }
        public int LedgerId { get; set; }
        public DateTime ReceivedAt { get; set; }
        public string PartyName { get; set; } = "";
        public string PartyLicenseNo { get; set; } = "";
        public string JewelleryType { get; set; } = "";
        public decimal Weight { get; set; }
        public string Purity { get; set; } = "";
        public string BroughtBy { get; set; } = "";
        public string Remarks { get; set; } = "";
        public string DeliveryStatus { get; set; } = "Pending";
        public string DeliveredTo { get; set; } = "";
        public DateTime? DeliveredAt { get; set; }
        /// <summary>
        /// Compares case-insensitively, so a stored "delivered" also counts as delivered.
        /// </summary>
        public bool IsDelivered => string.Equals(DeliveryStatus, "Delivered", StringComparison.OrdinalIgnoreCase);
    }
}
