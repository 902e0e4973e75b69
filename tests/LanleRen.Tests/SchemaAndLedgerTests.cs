/*
 * Checks which tables InitializeDatabase creates and which rows it seeds, and that running it
 * again keeps rows edited after the first run. It also checks that SaveLedger updates an existing
 * ledger and copies its party details into HUID rows linked by LedgerId. Edits are made with raw
 * SQL through TestDatabase, so they bypass the services before initialization runs again on the
 * same file.
 */
using LanleRen.Core.Database;
using LanleRen.Core.Models;
using LanleRen.Services.Services;
using Xunit;

namespace LanleRen.Tests;

public class SchemaAndLedgerTests
{
    public SchemaAndLedgerTests() => DatabaseContext.InitializeDatabase();

    [Fact]
    public void InitializeDatabase_CreatesTablesAndSeeds_AndARerunKeepsEdits()
    {
        foreach (var table in new[] { "CloudSyncOutbox", "CompanyProfiles", "WhatsAppSettings", "AppUsers", "AppSecuritySettings", "CustomerLedgers",
                     "HuidReceivingRecords", "HuidSettings", "HuidInvoices", "CustomerLedgerTransactions", "SaleInvoices", "SaleItems", "TunchEntries",
                     "JewelryTags", "CustomerCards", "MetalExchangeEntries", "RefineryBatches", "OpeningBalances", "CurrentMasterRates", "MasterRates", "BhavBookings" })
        {
            // sqlite_master holds one row per table, so a count of 1 confirms that each named
            // table exists.
            Assert.Equal(1L, TestDatabase.Scalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@table", new { table }));
        }
        Assert.Equal(1L, TestDatabase.Scalar<long>("SELECT COUNT(*) FROM AppUsers WHERE UserName='Owner' AND Role='Owner'"));
        Assert.Equal(1L, TestDatabase.Scalar<long>("SELECT COUNT(*) FROM AppSecuritySettings WHERE Id=1"));
        Assert.Equal(5L, TestDatabase.Scalar<long>("SELECT StaffCopyDelaySeconds FROM HuidSettings WHERE Id=1"));
        Assert.Equal(1L, TestDatabase.Scalar<long>("SELECT COUNT(*) FROM CurrentMasterRates WHERE Id=1"));

        TestDatabase.Execute("UPDATE HuidSettings SET StaffCopyDelaySeconds=9 WHERE Id=1");
        TestDatabase.Execute("UPDATE CurrentMasterRates SET GoldSaleRate=73000 WHERE Id=1");
        // A manual transaction is inserted directly so the rerun can be shown not to reset its
        // Rate or FineWeight, which are read back as double.
        TestDatabase.Execute("INSERT INTO CustomerLedgerTransactions (LedgerId, TransactionDate, TokenNo, Particulars, Rate, FineWeight) VALUES (1, '2026-12-01 10:00:00', 'MANUAL-1', 'Metal Jama (Credit)', 72000, 1.5)");
        var ledgers = new LedgerService();
        int andhra = ledgers.SaveLedger(new CustomerLedger { LedgerName = "Vizag Gold House", StateName = "Andhra Pradesh", StateCode = "28" });
        int ladakh = ledgers.SaveLedger(new CustomerLedger { LedgerName = "Leh Silver Works", StateName = "Ladakh", StateCode = "37" });
        // Running initialization again must not overwrite the edited settings or rates, add a
        // second Owner user, or clear the manual transaction.
        DatabaseContext.InitializeDatabase();

        Assert.Equal((72000d, 1.5d), (TestDatabase.Scalar<double>("SELECT Rate FROM CustomerLedgerTransactions WHERE TokenNo='MANUAL-1'"), TestDatabase.Scalar<double>("SELECT FineWeight FROM CustomerLedgerTransactions WHERE TokenNo='MANUAL-1'")));
        // The rerun changes these saved state codes: the ledger saved with 28 must read back 37,
        // and the one saved with 37 must read back 38.
        Assert.Equal(("37", "38"), (ledgers.GetLedgerById(andhra)!.StateCode, ledgers.GetLedgerById(ladakh)!.StateCode));

        Assert.Equal(9L, TestDatabase.Scalar<long>("SELECT StaffCopyDelaySeconds FROM HuidSettings WHERE Id=1"));
        Assert.Equal(73000d, TestDatabase.Scalar<double>("SELECT GoldSaleRate FROM CurrentMasterRates WHERE Id=1"));
        Assert.Equal(1L, TestDatabase.Scalar<long>("SELECT COUNT(*) FROM AppUsers WHERE UserName='Owner'"));
    }

    [Fact]
    public void SaveLedger_InsertsThenUpdates_AndCarriesPartyDetailsIntoHuidRows()
    {
        var service = new LedgerService();
        var ledger = new CustomerLedger { LedgerName = "Shree Jewellers", Mobile = "9825000001", HallmarkLicenseNo = "HM-100", StateName = "Gujarat", StateCode = "24" };
        ledger.Id = service.SaveLedger(ledger);
        Assert.True(ledger.Id > 0);
        // Dapper binds @Id, @LedgerName and @HallmarkLicenseNo from the ledger's properties, so
        // these rows start with the old name and licence.
        TestDatabase.Execute("INSERT INTO HuidReceivingRecords (ReceivedAt, LedgerId, PartyName, PartyLicenseNo, Weight) VALUES ('2026-12-01 10:00:00', @Id, @LedgerName, @HallmarkLicenseNo, 12.5)", ledger);
        TestDatabase.Execute("INSERT INTO HuidInvoices (InvoiceNo, InvoiceDate, LedgerId, PartyName, PartyLicenseNo, CreatedAt) VALUES ('HINV-LEDGER-1', '2026-12-01', @Id, @LedgerName, @HallmarkLicenseNo, '2026-12-01')", ledger);

        ledger.LedgerName = "Shree Jewellers & Sons";
        ledger.HallmarkLicenseNo = "HM-200";
        ledger.Address = "Main Bazaar";
        // The update must return the same id rather than insert a new ledger.
        Assert.Equal(ledger.Id, service.SaveLedger(ledger));

        var saved = service.GetLedgerById(ledger.Id)!;
        Assert.Equal("Shree Jewellers & Sons", saved.LedgerName);
        Assert.Equal("HM-200", saved.HallmarkLicenseNo);
        Assert.Equal("Shree Jewellers & Sons|HM-200", TestDatabase.Scalar<string>("SELECT PartyName || '|' || PartyLicenseNo FROM HuidReceivingRecords WHERE LedgerId=@Id", ledger));
        // HuidInvoices also get the new address as PartyAddress; HuidReceivingRecords are checked
        // only for name and licence.
        Assert.Equal("Shree Jewellers & Sons|HM-200|Main Bazaar", TestDatabase.Scalar<string>("SELECT PartyName || '|' || PartyLicenseNo || '|' || PartyAddress FROM HuidInvoices WHERE LedgerId=@Id", ledger));
    }
}
