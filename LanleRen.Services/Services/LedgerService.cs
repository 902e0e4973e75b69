/*
 * Stores customer ledgers and keeps a journal of ledger transactions built from metal exchange
 * records, using Dapper over connections from DatabaseContext. SaveLedger inserts or updates a
 * ledger. On update it also copies the party details onto HUID receiving records and invoices
 * linked by LedgerId. PostMetalRecord turns one exchange record into a journal row through
 * BuildMovement and skips any source entry that already has one. RefreshMetalRecord deletes that
 * row first so it can be posted again. GetCustomerSummaries and GetPassbook first backfill every
 * exchange record, then total or run the outstanding fine and cash deltas.
 */
using Dapper;
using LanleRen.Core.Database;
using LanleRen.Core.Models;
using System.Text.RegularExpressions;

namespace LanleRen.Services.Services;

public class LedgerService
{
    public List<CustomerLedger> GetAllLedgers()
    {
        using var conn = DatabaseContext.GetConnection();
        return conn.Query<CustomerLedger>("SELECT * FROM CustomerLedgers ORDER BY LedgerName ASC").ToList();
    }

    public CustomerLedger? GetLedgerById(int id)
    {
        using var conn = DatabaseContext.GetConnection();
        return conn.QueryFirstOrDefault<CustomerLedger>("SELECT * FROM CustomerLedgers WHERE Id=@id", new { id });
    }

    /// <summary>
    /// An Id of 0 means a new ledger, and the id produced by RETURNING Id is returned. Any other Id
    /// is treated as an edit and returned unchanged, even if no row matched.
    /// </summary>
    public int SaveLedger(CustomerLedger ledger)
    {
        using var conn = DatabaseContext.GetConnection();
        if (ledger.Id == 0)
        {
            return conn.ExecuteScalar<int>("""
                INSERT INTO CustomerLedgers (LedgerName,Mobile,GSTIN,HallmarkLicenseNo,Address,StateName,StateCode,ClosingBalance,BalanceType)
                VALUES (@LedgerName,@Mobile,@GSTIN,@HallmarkLicenseNo,@Address,@StateName,@StateCode,@ClosingBalance,@BalanceType) RETURNING Id
                """, ledger);
        }

        conn.Execute("""
            UPDATE CustomerLedgers SET LedgerName=@LedgerName,Mobile=@Mobile,GSTIN=@GSTIN,HallmarkLicenseNo=@HallmarkLicenseNo,
            Address=@Address,StateName=@StateName,StateCode=@StateCode,ClosingBalance=@ClosingBalance,BalanceType=@BalanceType WHERE Id=@Id
            """, ledger);
        // The insert path returns before this point, so only edits reach the linked HUID rows. The
        // invoice update also copies address, GSTIN and state code, while receiving records get
        // only the name and licence number.
        conn.Execute("UPDATE HuidReceivingRecords SET PartyName=@LedgerName, PartyLicenseNo=@HallmarkLicenseNo WHERE LedgerId=@Id", ledger);
        conn.Execute("UPDATE HuidInvoices SET PartyName=@LedgerName, PartyLicenseNo=@HallmarkLicenseNo, PartyAddress=@Address, PartyGSTIN=@GSTIN, PartyStateCode=@StateCode WHERE LedgerId=@Id", ledger);
        return ledger.Id;
    }

    /// <summary>
    /// Entries with a non-positive source id are ignored. Without a LedgerId, the first ledger in
    /// name order whose normalized name matches CustomerName is used. When nothing matches, nothing
    /// is posted.
    /// </summary>
    public void PostMetalRecord(GoldExchangeRecord record, int sourceMetalEntryId)
    {
        if (sourceMetalEntryId <= 0)
            return;

        var ledger = record.LedgerId > 0
            ? GetLedgerById(record.LedgerId)
            : GetAllLedgers().FirstOrDefault(x => SameLedgerName(x.LedgerName, record.CustomerName));
        if (ledger == null)
            return;

        var movement = BuildMovement(record);

        using var conn = DatabaseContext.GetConnection();
        // One journal row per source entry: this check makes repeated calls harmless, which
        // BackfillHistoricalRecords depends on.
        if (conn.ExecuteScalar<long>("SELECT COUNT(*) FROM CustomerLedgerTransactions WHERE SourceMetalEntryId=@sourceMetalEntryId", new { sourceMetalEntryId }) > 0)
            return;

        conn.Execute("""
            INSERT INTO CustomerLedgerTransactions (LedgerId,SourceMetalEntryId,TransactionDate,TokenNo,Particulars,IsSilver,IsSettled,Rate,FineWeight,FineDr,FineCr,CashReceived,CashPaid,BankReceived,BankPaid,OutstandingFineDelta,OutstandingCashDelta)
            VALUES (@LedgerId,@SourceMetalEntryId,@TransactionDate,@TokenNo,@Particulars,@IsSilver,@IsSettled,@Rate,@FineWeight,@FineDr,@FineCr,@CashReceived,@CashPaid,@BankReceived,@BankPaid,@OutstandingFineDelta,@OutstandingCashDelta)
            """,
            new
            {
                LedgerId = ledger.Id,
                SourceMetalEntryId = sourceMetalEntryId,
                TransactionDate = (record.EntryTime == default ? record.EntryDate : record.EntryTime).ToString("yyyy-MM-dd HH:mm:ss"),
                record.TokenNo,
                Particulars = record.TransactionType,
                Rate = record.GoldRate,
                FineWeight = Math.Abs(record.FinePaid == 0 ? record.FineGold : record.FinePaid),
                IsSilver = record.IsSilver ? 1 : 0,
                IsSettled = movement.IsSettled ? 1 : 0,
                movement.FineDr,
                movement.FineCr,
                movement.CashReceived,
                movement.CashPaid,
                movement.BankReceived,
                movement.BankPaid,
                movement.OutstandingFineDelta,
                movement.OutstandingCashDelta
            });
    }

    /// <summary>
    /// PostMetalRecord skips entries that already have a row, so the old row is deleted first. If
    /// the record no longer matches a ledger, the row is removed and nothing replaces it.
    /// </summary>
    public void RefreshMetalRecord(GoldExchangeRecord record)
    {
        if (record.Id <= 0)
            return;

        using var conn = DatabaseContext.GetConnection();
        conn.Execute("DELETE FROM CustomerLedgerTransactions WHERE SourceMetalEntryId=@id", new { id = record.Id });
        PostMetalRecord(record, record.Id);
    }

    /// <summary>
    /// Posts every record from both GetAllRecords calls. Because of the duplicate check, only
    /// records with no journal row yet are inserted, but every record is still looked up on each
    /// call.
    /// </summary>
    private void BackfillHistoricalRecords()
    {
        var metalService = new MetalExchangeService();
        foreach (var record in metalService.GetAllRecords(false).Concat(metalService.GetAllRecords(true)))
            PostMetalRecord(record, record.Id);
    }

    public List<CustomerLedgerSummary> GetCustomerSummaries()
    {
        BackfillHistoricalRecords();
        using var conn = DatabaseContext.GetConnection();
        var totals = new Dictionary<int, JournalTotal>();
        // Fine deltas are split into gold and silver by IsSilver, while cash is summed over both
        // metals. COALESCE turns an empty sum into 0.
        foreach (var row in conn.Query("SELECT LedgerId, COALESCE(SUM(CASE WHEN IsSilver=0 THEN OutstandingFineDelta ELSE 0 END),0) GoldFine, COALESCE(SUM(CASE WHEN IsSilver=1 THEN OutstandingFineDelta ELSE 0 END),0) SilverFine, COALESCE(SUM(OutstandingCashDelta),0) Cash FROM CustomerLedgerTransactions GROUP BY LedgerId"))
        {
            // Dapper's untyped rows implement IDictionary, so columns are read by their aliases.
            var d = (IDictionary<string, object>)row;
            var id = Convert.ToInt32(d["LedgerId"]);
            totals[id] = new JournalTotal
            {
                GoldFine = Convert.ToDecimal(d["GoldFine"]),
                SilverFine = Convert.ToDecimal(d["SilverFine"]),
                Cash = Convert.ToDecimal(d["Cash"])
            };
        }

        return GetAllLedgers().Select(l =>
        {
            // A ledger with no journal rows leaves t null, which gives zero balances.
            totals.TryGetValue(l.Id, out var t);
            return new CustomerLedgerSummary
            {
                LedgerId = l.Id,
                LedgerName = l.LedgerName,
                Mobile = l.Mobile,
                FineGoldBalance = t?.GoldFine ?? 0,
                FineSilverBalance = t?.SilverFine ?? 0,
                CashBalance = t?.Cash ?? 0
            };
        }).OrderBy(x => x.LedgerName).ToList();
    }

    public List<LedgerPassbookEntry> GetPassbook(CustomerLedger ledger, DateTime? fromDate = null, DateTime? toDate = null)
    {
        BackfillHistoricalRecords();
        using var conn = DatabaseContext.GetConnection();
        var records = conn.Query<JournalRow>("SELECT * FROM CustomerLedgerTransactions WHERE LedgerId=@id ORDER BY TransactionDate,Id", new { id = ledger.Id }).ToList();
        // Only these transaction types appear in the passbook. Exchange rows and unknown types are
        // left out.
        records = records.Where(x => x.Particulars is "Sale" or "Purchase" or "Cash Jama (Credit)" or "Cash Udhar (Debit)" or "Metal Jama (Credit)" or "Metal Udhar (Debit)" or "HUID Invoice Payment").ToList();
        // The date bounds compare calendar days only. While a bound is set, rows whose
        // TransactionDate cannot be parsed are dropped.
        if (fromDate.HasValue) records = records.Where(x => DateTime.TryParse(x.TransactionDate, out var d) && d.Date >= fromDate.Value.Date).ToList();
        if (toDate.HasValue) records = records.Where(x => DateTime.TryParse(x.TransactionDate, out var d) && d.Date <= toDate.Value.Date).ToList();

        // Running balances start at zero after filtering, so a passbook with fromDate does not
        // carry earlier history. The lambda mutates these totals and relies on the rows being
        // enumerated once, in order, by ToList.
        decimal gold = 0, silver = 0, cash = 0;
        return records.Select(row =>
        {
            if (row.IsSilver == 1) silver += row.OutstandingFineDelta; else gold += row.OutstandingFineDelta;
            cash += row.OutstandingCashDelta;
            return new LedgerPassbookEntry
            {
                DateTime = DateTime.TryParse(row.TransactionDate, out var date) ? date : DateTime.Today,
                TokenNo = row.TokenNo ?? "",
                Particulars = FormatParticulars(row.Particulars, row.IsSilver == 1, row.Rate),
                FineWeight = row.FineWeight,
                Rate = row.Rate,
                Metal = row.IsSilver == 1 ? "Silver" : "Gold",
                Status = row.IsSettled == 1 ? "Settled" : "Outstanding",
                FineGoldDr = row.FineDr,
                FineGoldCr = row.FineCr,
                CashDr = row.CashPaid,
                CashCr = row.CashReceived,
                BankDr = row.BankPaid,
                BankCr = row.BankReceived,
                RunningFineGold = gold,
                RunningFineSilver = silver,
                RunningCash = cash
            };
        }).ToList();
    }

    /// <summary>
    /// Adds the metal to generic metal entries. For example, "Metal Jama (Credit)" on a silver row
    /// becomes "Silver - Metal Jama (Credit)", while text already naming Gold or Silver is kept as
    /// is.
    /// </summary>
    private static string FormatParticulars(string? particulars, bool isSilver, decimal rate)
    {
        var text = particulars ?? "";
        if (text.StartsWith("Metal ", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("Gold", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("Silver", StringComparison.OrdinalIgnoreCase))
        {
            return $"{(isSilver ? "Silver" : "Gold")} - {text}";
        }
        return text;
    }

    private static Movement BuildMovement(GoldExchangeRecord r)
    {
        // Amounts are made positive here, and the direction comes from which Movement slot
        // receives them.
        var cash = Math.Abs(r.TotalPaidCash);
        var bank = Math.Abs(r.BankAmount);
        // When no bank amount is recorded but the payment mode mentions Bank, Sale and Purchase
        // infer it as Amount minus cash, floored at 0. For example, Amount 10000 and cash 4000
        // give bank 6000.
        if (bank == 0 && r.PaymentMode.Contains("Bank", StringComparison.OrdinalIgnoreCase))
        {
            if (r.TransactionType is "Sale" or "Purchase")
                bank = Math.Max(0, Math.Abs(r.Amount) - cash);
        }
        // Jama entries add positive outstanding deltas and Udhar entries add negative ones. Sale,
        // Purchase, Exchange and unknown types are marked settled with zero outstanding. An
        // Exchange counts as received when FinePaid exceeds FineGold and as paid otherwise.
        return r.TransactionType switch
        {
            "Metal Jama (Credit)" => new(0, Math.Abs(r.FineGold), 0, 0, 0, 0, Math.Abs(r.FineGold), 0, false),
            "Metal Udhar (Debit)" => new(Math.Abs(r.FinePaid == 0 ? r.FineGold : r.FinePaid), 0, 0, 0, 0, 0, -Math.Abs(r.FinePaid == 0 ? r.FineGold : r.FinePaid), 0, false),
            "Cash Jama (Credit)" => new(0, 0, cash, 0, 0, 0, 0, cash, false),
            "Cash Udhar (Debit)" => new(0, 0, 0, cash, 0, 0, 0, -cash, false),
            "Sale" => new(0, 0, cash, 0, bank, 0, 0, 0, true),
            "Purchase" => new(0, 0, 0, cash, 0, bank, 0, 0, true),
            "Exchange" => r.FinePaid > r.FineGold
                ? new(0, 0, cash, 0, bank, 0, 0, 0, true)
                : new(0, 0, 0, cash, 0, bank, 0, 0, true),
            _ => new(0, 0, 0, 0, 0, 0, 0, 0, true)
        };
    }

    private static bool SameLedgerName(string ledger, string recordName)
    {
        return string.Equals(Normalize(ledger), Normalize(recordName), StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string name)
    {
        // Removes a trailing parenthesised run of six or more digits, then collapses whitespace.
        // For example, "Shop  A (123456)" becomes "Shop A".
        return Regex.Replace(Regex.Replace(name ?? "", @"\s*\(\d{6,}\)\s*$", ""), @"\s+", " ").Trim();
    }

    /// <summary>
    /// The positional order here matches every constructor call in BuildMovement.
    /// </summary>
    private sealed record Movement(decimal FineDr, decimal FineCr, decimal CashReceived, decimal CashPaid, decimal BankReceived, decimal BankPaid, decimal OutstandingFineDelta, decimal OutstandingCashDelta, bool IsSettled);
    private sealed class JournalTotal { public int LedgerId { get; set; } public decimal GoldFine { get; set; } public decimal SilverFine { get; set; } public decimal Cash { get; set; } }
    /// <summary>
    /// IsSilver and IsSettled are read as long because they are stored as 0/1 integers.
    /// TransactionDate stays text and is parsed in GetPassbook.
    /// </summary>
    private sealed class JournalRow { public int Id { get; set; } public string TransactionDate { get; set; } = ""; public string? TokenNo { get; set; } public string? Particulars { get; set; } public long IsSilver { get; set; } public long IsSettled { get; set; } public decimal Rate { get; set; } public decimal FineWeight { get; set; } public decimal FineDr { get; set; } public decimal FineCr { get; set; } public decimal CashReceived { get; set; } public decimal CashPaid { get; set; } public decimal BankReceived { get; set; } public decimal BankPaid { get; set; } public decimal OutstandingFineDelta { get; set; } public decimal OutstandingCashDelta { get; set; } }
}
