/*
 * Exercises MetalExchangeService and LedgerService together on the shared database. The tests
 * cover saving and updating entries for each metal, how entries post to customer ledgers, and how
 * summaries and the passbook net and run balances. Entries come from the Entry helper, go in
 * through the service, and are read back through the ledger side or by direct SQL.
 */
using LanleRen.Core.Database;
using LanleRen.Core.Models;
using LanleRen.Services.Services;
using Xunit;

namespace LanleRen.Tests;

public class MetalExchangeTests
{
    private readonly MetalExchangeService _service = new();
    private readonly LedgerService _ledgers = new();

    public MetalExchangeTests() => DatabaseContext.InitializeDatabase();

    /// <summary>
    /// Sets only what the tests vary. EntryDate is the day of EntryTime, and both default to now
    /// when no time is given.
    /// </summary>
    private static GoldExchangeRecord Entry(string token, string customer, string type, decimal fineGold = 0, decimal finePaid = 0, decimal cash = 0, DateTime? when = null, int ledgerId = 0) => new()
    {
        TokenNo = token,
        CustomerName = customer,
        LedgerId = ledgerId,
        TransactionType = type,
        FineGold = fineGold,
        FinePaid = finePaid,
        TotalPaidCash = cash,
        EntryDate = (when ?? DateTime.Now).Date,
        EntryTime = when ?? DateTime.Now
    };

    [Fact]
    public void Register_KeepsMetalsApart_UpdatesAndReposts_AndDispatchesByToken()
    {
        int ledgerId = _ledgers.SaveLedger(new CustomerLedger { LedgerName = "Register Party" });
        int goldId = _service.SaveRecord(Entry("REG-1", "Register Party", "Metal Jama (Credit)", fineGold: 5m, ledgerId: ledgerId), isSilver: false);
        // The same token is saved once for each metal. isSilver chooses which set the entry joins,
        // so each list must show only its own entry.
        int silverId = _service.SaveRecord(Entry("REG-1", "Register Party", "Metal Jama (Credit)", fineGold: 200m, ledgerId: ledgerId), isSilver: true);

        var gold = _service.GetAllRecords(false);
        var silver = _service.GetAllRecords(isSilver: true);
        Assert.Contains(gold, r => r.Id == goldId && r.FineGold == 5m && !r.IsSilver);
        Assert.DoesNotContain(gold, r => r.Id == silverId);
        Assert.Contains(silver, r => r.Id == silverId && r.IsSilver);
        Assert.DoesNotContain(silver, r => r.Id == goldId);

        var edited = gold.Single(r => r.Id == goldId);
        edited.TransactionType = "Metal Udhar (Debit)";
        edited.FineGold = 0;
        edited.FinePaid = 3m;
        Assert.True(_service.UpdateRecord(edited));
        Assert.Equal(3m, _service.GetAllRecords(false).Single(r => r.Id == goldId).FinePaid);
        // Updating reposts the entry. Its single ledger row now carries the new type and a fine
        // delta of -3.0 for the 3 fine paid out, and the count check shows no old row was kept
        // beside it.
        Assert.Equal("Metal Udhar (Debit)|-3.0", TestDatabase.Scalar<string>("SELECT Particulars || '|' || OutstandingFineDelta FROM CustomerLedgerTransactions WHERE SourceMetalEntryId=@goldId", new { goldId }));
        Assert.Equal(1L, TestDatabase.Scalar<long>("SELECT COUNT(*) FROM CustomerLedgerTransactions WHERE SourceMetalEntryId=@goldId", new { goldId }));
        // An entry that was never saved has Id 0 and matches nothing, so UpdateRecord returns
        // false.
        Assert.False(_service.UpdateRecord(Entry("REG-X", "Nobody", "Sale")));

        var unposted = Entry("REG-2", "Register Party", "Sale", finePaid: 1m, ledgerId: ledgerId);
        // With PaymentMode null, SaveRecord returns 0, leaves the Id at 0 and writes no row.
        unposted.PaymentMode = null!;
        Assert.Equal(0, _service.SaveRecord(unposted));
        Assert.Equal(0, unposted.Id);
        Assert.Equal(0L, TestDatabase.Scalar<long>("SELECT COUNT(*) FROM MetalExchangeEntries WHERE TokenNo='REG-2'"));

        // Dispatch marks entries by token and metal, so the silver entry sharing the token stays
        // undispatched.
        _service.MarkTokenAsDispatched("REG-1", isSilver: false);
        Assert.True(_service.GetAllRecords(false).Single(r => r.Id == goldId).IsDispatchedToRefinery);
        Assert.False(_service.GetAllRecords(true).Single(r => r.Id == silverId).IsDispatchedToRefinery);
    }

    [Fact]
    public void CustomerSummaries_MatchNamesWithMobileSuffix_AndNetJamaAgainstUdhar()
    {
        var ledger = new CustomerLedger { LedgerName = "Summary Customer", Mobile = "9876543210" };
        ledger.Id = _ledgers.SaveLedger(ledger);
        // No ledgerId is given. The entries name the ledger with its mobile number in brackets,
        // and the summary still credits them to that ledger.
        const string name = "Summary Customer (9876543210)";
        _service.SaveRecord(Entry("SUM-1", name, "Metal Jama (Credit)", fineGold: 10m));
        _service.SaveRecord(Entry("SUM-2", name, "Metal Udhar (Debit)", finePaid: 4m));
        _service.SaveRecord(Entry("SUM-3", name, "Cash Jama (Credit)", cash: 5000m));
        _service.SaveRecord(Entry("SUM-4", name, "Cash Udhar (Debit)", cash: 2000m));

        var summary = _ledgers.GetCustomerSummaries().Single(s => s.LedgerId == ledger.Id);
        // Fine nets 10 credited less 4 debited, giving 6. Cash nets 5000 less 2000, giving 3000.
        // No silver was entered, so the silver balance is 0.
        Assert.Equal(6m, summary.FineGoldBalance);
        Assert.Equal(0m, summary.FineSilverBalance);
        Assert.Equal(3000m, summary.CashBalance);
    }

    [Fact]
    public void Passbook_RunsBalances_LeavesOutExchanges_AndHonoursDates()
    {
        var ledger = new CustomerLedger { LedgerName = "Passbook Party" };
        ledger.Id = _ledgers.SaveLedger(ledger);
        _service.SaveRecord(Entry("PB-1", ledger.LedgerName, "Metal Jama (Credit)", fineGold: 10m, when: new DateTime(2026, 1, 10, 11, 0, 0), ledgerId: ledger.Id));
        _service.SaveRecord(Entry("PB-2", ledger.LedgerName, "Exchange", fineGold: 8m, finePaid: 7m, cash: 300m, when: new DateTime(2026, 1, 12, 11, 0, 0), ledgerId: ledger.Id));
        _service.SaveRecord(Entry("PB-3", ledger.LedgerName, "Cash Jama (Credit)", cash: 1000m, when: new DateTime(2026, 1, 15, 11, 0, 0), ledgerId: ledger.Id));
        _service.SaveRecord(Entry("PB-4", ledger.LedgerName, "Metal Udhar (Debit)", finePaid: 3m, when: new DateTime(2026, 1, 20, 11, 0, 0), ledgerId: ledger.Id));

        var all = _ledgers.GetPassbook(ledger);
        // The Exchange is left out. Fine runs 10, stays at 10 on the cash entry, then falls to 7
        // after 3 is paid out; cash runs 0, 1000, 1000.
        Assert.Equal(new[] { "PB-1", "PB-3", "PB-4" }, all.Select(e => e.TokenNo));
        Assert.Equal(new[] { 10m, 10m, 7m }, all.Select(e => e.RunningFineGold));
        Assert.Equal(new[] { 0m, 1000m, 1000m }, all.Select(e => e.RunningCash));
        Assert.Equal("Gold - Metal Jama (Credit)", all[0].Particulars);

        var window = _ledgers.GetPassbook(ledger, new DateTime(2026, 1, 11), new DateTime(2026, 1, 19));
        // The date range holds only the cash entry, and balances start from zero inside the range,
        // so fine shows 0 rather than the earlier 10.
        var only = Assert.Single(window);
        Assert.Equal("PB-3", only.TokenNo);
        Assert.Equal(0m, only.RunningFineGold);
        Assert.Equal(1000m, only.RunningCash);
    }
}
