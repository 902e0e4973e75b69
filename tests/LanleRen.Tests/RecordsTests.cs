/*
 * Saves records through the billing, card, tag, refinery, company and WhatsApp settings services,
 * then reads them back through the same services. xUnit builds a new class instance for each test,
 * so the constructor runs InitializeDatabase before every test. The database file is shared, and
 * rows from other tests remain in it, so list checks keep only the ids the test just received.
 * Several tests save the same object twice to show that the second save updates its row instead of
 * adding another.
 */
using LanleRen.Core.Database;
using LanleRen.Core.Models;
using LanleRen.Services.Services;
using Xunit;

namespace LanleRen.Tests;

public class RecordsTests
{
    public RecordsTests() => DatabaseContext.InitializeDatabase();

    [Fact]
    public void SaveInvoice_WithTwoItems_IsListedWithBothItems()
    {
        var service = new BillingService();
        var invoice = new SaleInvoice { InvoiceNumber = "INV-2026-001", CustomerName = "Walk-in", GrandTotal = 9000m };
        invoice.Items.Add(new SaleItem { ItemName = "Ring", HUIDCode = "AB12CD", NetWeight = 4.2m, PurityPercentage = 91.6m, FineWeight = 3.847m, RatePerGram = 7300m, MakingCharges = 500m, TotalAmount = 4500m });
        // The test supplies FineWeight itself rather than having it computed; it equals net weight
        // times purity, for example 10 × 75% = 7.5.
        invoice.Items.Add(new SaleItem { ItemName = "Chain", HUIDCode = "EF34GH", NetWeight = 10m, PurityPercentage = 75m, FineWeight = 7.5m, TotalAmount = 4500m });

        int id = service.SaveInvoice(invoice);

        var saved = service.GetAllInvoices().Single(i => i.Id == id);
        Assert.Equal("INV-2026-001", saved.InvoiceNumber);
        Assert.Equal(9000m, saved.GrandTotal);
        // Items must come back in the order they were added, and decimals such as 3.847 must
        // round-trip unchanged.
        Assert.Equal(new[] { "Ring", "Chain" }, saved.Items.Select(i => i.ItemName));
        Assert.Equal(3.847m, saved.Items[0].FineWeight);
        Assert.Equal(7300m, saved.Items[0].RatePerGram);
        Assert.Equal(75m, saved.Items[1].PurityPercentage);

        invoice.GrandTotal = 4500m;
        invoice.Items.RemoveAt(1);
        // Saving the same invoice object again must return the original id. With the second item
        // removed and GrandTotal lowered from 9000 to 4500, the stored invoice is rewritten rather
        // than duplicated.
        Assert.Equal(id, service.SaveInvoice(invoice));
        var edited = Assert.Single(service.GetAllInvoices(), i => i.InvoiceNumber == "INV-2026-001");
        Assert.Equal(4500m, edited.GrandTotal);
        // Only one item remains, so the removed Chain row must be gone from the stored items, not
        // kept beside Ring.
        Assert.Equal("Ring", Assert.Single(edited.Items).ItemName);
    }

    [Fact]
    public void CardsTagsAndTunchEntries_AreListedNewestFirst()
    {
        var cards = new CardService();
        int firstCard = cards.SaveCard(new CustomerCard { CardNumber = "GC-1", CustomerName = "Asha" });
        int secondCard = cards.SaveCard(new CustomerCard { CardNumber = "GC-2", CustomerName = "Bela" });
        // Cards from other tests may also be listed, so only the two new ids are compared, and the
        // newer one must come first.
        Assert.Equal(new[] { secondCard, firstCard }, cards.GetAllCards().Select(c => c.Id).Where(i => i == firstCard || i == secondCard));
        // Index 0 of the full list must be the card saved last, so the ordering is newest first
        // across all rows.
        Assert.Equal("GC-2", cards.GetAllCards()[0].CardNumber);

        var tags = new TagPrinterService();
        int firstTag = tags.SaveTag(new JewelryTag { ItemCode = "T-1", ItemName = "Bangle", GrossWeight = 20m });
        int secondTag = tags.SaveTag(new JewelryTag { ItemCode = "T-2", ItemName = "Pendant", GrossWeight = 3m });
        Assert.Equal(new[] { secondTag, firstTag }, tags.GetAllTags().Select(t => t.Id).Where(i => i == firstTag || i == secondTag));
        Assert.Equal("Pendant", tags.GetAllTags()[0].ItemName);

        var refinery = new RefineryService();
        int firstSlip = refinery.SaveTunchEntry(new TunchEntry { TunchSlipNo = "TS-1", CustomerName = "Asha", PurityPercentage = 91.6m });
        int secondSlip = refinery.SaveTunchEntry(new TunchEntry { TunchSlipNo = "TS-2", CustomerName = "Bela", PurityPercentage = 99.5m });
        var slips = refinery.GetAllTunchEntries();
        Assert.Equal(new[] { secondSlip, firstSlip }, slips.Select(t => t.Id).Where(i => i == firstSlip || i == secondSlip));
        Assert.Equal(99.5m, slips[0].PurityPercentage);
    }

    [Fact]
    public void CompanyProfile_InsertThenUpdateSameRow()
    {
        var service = new CompanyService();
        var profile = new CompanyProfile { CompanyName = "Assay Centre", HallmarkLicenseNo = "AHC-1" };
        profile.Id = service.SaveCompanyProfile(profile);
        Assert.True(profile.Id > 0);

        profile.CompanyName = "Assay & Hallmark Centre";
        profile.BankIFSCCode = "SBIN0000001";
        Assert.Equal(profile.Id, service.SaveCompanyProfile(profile));

        var saved = service.GetCompanyProfile()!;
        Assert.Equal(profile.Id, saved.Id);
        Assert.Equal("Assay & Hallmark Centre", saved.CompanyName);
        Assert.Equal("SBIN0000001", saved.BankIFSCCode);
        // The whole table may hold only one row, so the second save must update the row found by
        // Id instead of inserting a new one.
        Assert.Equal(1L, TestDatabase.Scalar<long>("SELECT COUNT(*) FROM CompanyProfiles"));
    }

    [Fact]
    public void WhatsAppSettings_GetSeededRow_ThenSaveAndReadBack()
    {
        var service = new WhatsAppSettingsService();
        // Get returns the row with Id 1 that initialization seeds, with sending on by default and
        // a not-connected status.
        var seeded = service.Get();
        Assert.Equal(1, seeded.Id);
        Assert.True(seeded.SendMessageByDefault);
        Assert.Equal("WhatsApp Web connector is not connected.", seeded.LastStatus);

        seeded.SendMessageByDefault = false;
        seeded.IsConnected = true;
        seeded.LinkedNumber = "919825000001";
        seeded.LastStatus = "Connected";
        service.Save(seeded);

        var saved = service.Get();
        Assert.False(saved.SendMessageByDefault);
        Assert.True(saved.IsConnected);
        Assert.Equal("919825000001", saved.LinkedNumber);
    }
}
