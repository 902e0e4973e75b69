/*
 * Merges the two metals' records into one time-ordered list, turns each record into a display row,
 * and sums the two amount columns for the footer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LanleRen.Core.Models;

namespace LanleRen.WPF.Dialogs;

/// <summary>
/// Read-only list of the gold and silver entries that moved money through the bank, with the
/// received and paid totals. A Sale, or an Exchange where more fine metal was paid out than
/// received, is Bank Received; every other entry is Bank Paid, as in LedgerService.BuildMovement.
/// </summary>
public sealed class BankStatementWindow : Window
{
    public BankStatementWindow(IEnumerable<GoldExchangeRecord> goldRecords, IEnumerable<GoldExchangeRecord> silverRecords)
    {
        Title = "Bank Statement"; Width = 900; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Entries with no bank amount are dropped. Gold and silver interleave by EntryTime rather
        // than one metal following the other.
        var rows = goldRecords.Concat(silverRecords).Where(r => r.BankAmount != 0).OrderBy(r => r.EntryTime).Select(r => new BankStatementRow(r)).ToList();
        var grid = new DataGrid { ItemsSource = rows, IsReadOnly = true, AutoGenerateColumns = false, Margin = new Thickness(0, 10, 0, 10) };
        foreach (var (header, path) in new[] { ("Date & Time", nameof(BankStatementRow.DateTimeText)), ("Token", nameof(BankStatementRow.TokenNo)), ("Customer", nameof(BankStatementRow.Customer)),
                     ("Metal", nameof(BankStatementRow.Metal)), ("Type", nameof(BankStatementRow.TransactionType)), ("Bank Received", nameof(BankStatementRow.BankReceivedText)), ("Bank Paid", nameof(BankStatementRow.BankPaidText)) })
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        // The totals add the decimal amounts, not the formatted texts, so the "-" shown for zero
        // never enters a sum.
        var totals = new TextBlock { FontWeight = FontWeights.Bold, FontSize = 14, Text = $"Total Bank Received: Rs. {rows.Sum(r => r.BankReceived):N2}     Total Bank Paid: Rs. {rows.Sum(r => r.BankPaid):N2}" };
        var root = new DockPanel { Margin = new Thickness(16) };
        var title = new TextBlock { Text = "BANK STATEMENT", FontSize = 19, FontWeight = FontWeights.Bold };
        DockPanel.SetDock(title, Dock.Top); DockPanel.SetDock(totals, Dock.Bottom);
        // A DockPanel fills the remaining space with its last child, so the grid is added after
        // the docked title and totals.
        root.Children.Add(title); root.Children.Add(totals); root.Children.Add(grid);
        Content = root;
    }

    public sealed class BankStatementRow
    {
        public BankStatementRow(GoldExchangeRecord record)
        {
            // For example, an Exchange with FineGold 5 and FinePaid 7 counts as received, while
            // one with FineGold 8 and FinePaid 7 counts as paid.
            bool received = record.TransactionType == "Sale" || (record.TransactionType == "Exchange" && record.FinePaid > record.FineGold);
            DateTimeText = record.EntryTime.ToString("dd-MM-yyyy hh:mm tt");
            TokenNo = record.TokenNo;
            Customer = record.CustomerDisplay;
            Metal = record.IsSilver ? "Silver" : "Gold";
            TransactionType = record.TransactionType;
            // The sign of BankAmount is ignored and the column alone carries the direction.
            // Because zero amounts were filtered out, exactly one of the two amounts is nonzero in
            // each row.
            BankReceived = received ? Math.Abs(record.BankAmount) : 0;
            BankPaid = received ? 0 : Math.Abs(record.BankAmount);
        }

        public string DateTimeText { get; }
        public string TokenNo { get; }
        public string Customer { get; }
        public string Metal { get; }
        public string TransactionType { get; }
        public decimal BankReceived { get; }
        public decimal BankPaid { get; }
        /// <summary>
        /// Zero shows as a dash, so each row reads as one-sided.
        /// </summary>
        public string BankReceivedText => BankReceived == 0 ? "-" : $"Rs. {BankReceived:N2}";
        public string BankPaidText => BankPaid == 0 ? "-" : $"Rs. {BankPaid:N2}";
    }
}
