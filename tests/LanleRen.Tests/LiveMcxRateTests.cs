/*
 * Checks the live-rate service against a feed driven by a JSON data file. It also checks that the
 * service's settings store keeps the contract selection, the quotes and the premiums across reads.
 */
using System.Net.Http;
using LanleRen.Core.Database;
using LanleRen.WPF.Services;
using Xunit;

namespace LanleRen.Tests;

public class LiveMcxRateTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the database is initialised before every one.
    /// </summary>
    public LiveMcxRateTests() => DatabaseContext.InitializeDatabase();

    [Fact]
    public async Task Feed_GivesTheDataFilesContractsAndQuotes_AndFailsForAnUnknownContract()
    {
        // The feed reads this file on each request, so writing it before the calls is enough. Each
        // metal name maps to its list of contracts.
        File.WriteAllText(StandInEnvironment.Get("MCX_FEED_DATA_FILE"), """
            {
              "Gold": [
                { "expiry": "05FEB2027", "last": 78250.5, "high": 78400, "low": 77910, "updated": "13-12-2026 15:29:58" },
                { "expiry": "03APR2027", "last": 78900, "high": 79010, "low": 78500, "updated": "13-12-2026 15:29:40" }
              ],
              "Silver": [
                { "expiry": "05MAR2027", "last": 92500, "high": 93010, "low": 91800, "updated": "13-12-2026 15:29:51" }
              ]
            }
            """);
        var service = new LiveMcxRateService();

        // Contracts come back in the order they appear in the file.
        Assert.Equal(new[] { "05FEB2027", "03APR2027" }, (await service.LoadContractsAsync("Gold")).Select(c => c.Expiry));
        Assert.Equal("05MAR2027", Assert.Single(await service.LoadContractsAsync("Silver")).Expiry);

        var gold = await service.GetQuoteAsync("Gold", "03APR2027");
        Assert.Equal((78900m, 79010m, 78500m, "13-12-2026 15:29:40"), (gold.LastPrice, gold.HighPrice, gold.LowPrice, gold.UpdatedText));
        var silver = await service.GetQuoteAsync("Silver", "05MAR2027");
        Assert.Equal(("Silver", 92500m, 93010m, 91800m), (silver.Metal, silver.LastPrice, silver.HighPrice, silver.LowPrice));

        // An expiry the feed does not know surfaces as an HttpRequestException from GetQuoteAsync,
        // not as an empty quote.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.GetQuoteAsync("Gold", "01JAN2020"));
    }

    [Fact]
    public void Settings_StartFixedAndEmpty_ThenKeepSelectionQuotesAndPremiums()
    {
        var service = new LiveMcxRateService();
        var fresh = service.GetSettings();
        // Expects a database with no saved settings, which gives fixed mode and empty expiries.
        Assert.Equal((0, "", ""), (fresh.UseLivePricing, fresh.GoldExpiry, fresh.SilverExpiry));

        service.SaveSelection("05FEB2027", "05MAR2027");
        service.SaveQuote(new LiveMetalQuote { Metal = "Gold", Expiry = "05FEB2027", LastPrice = 78250.5m });
        service.SaveQuote(new LiveMetalQuote { Metal = "Silver", Expiry = "05MAR2027", LastPrice = 92500m });
        var saved = service.GetSettings();
        // SaveSelection and SaveQuote each write their own part, and GetSettings reads both back
        // together.
        Assert.Equal(("05FEB2027", "05MAR2027", 78250.5m, 92500m), (saved.GoldExpiry, saved.SilverExpiry, saved.GoldLastPrice, saved.SilverLastPrice));

        saved.UseLivePricing = 1;
        saved.GoldPurchasePremium = 500m;
        saved.SilverSalePremium = 750m;
        service.SaveSettings(saved);
        var live = service.GetSettings();
        // SaveSettings changes the mode and premiums without losing the last price written by
        // SaveQuote.
        Assert.Equal((1, 500m, 750m, 78250.5m), (live.UseLivePricing, live.GoldPurchasePremium, live.SilverSalePremium, live.GoldLastPrice));
    }
}
