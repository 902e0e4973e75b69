/*
 * Reads MCX gold and silver contract lists and quotes from an HTTP JSON feed. It keeps the chosen
 * contracts, premiums and last prices in the LiveRateSettings row with Id 1. Each method opens and
 * disposes its own database connection or HttpClient. GetSettings turns any database failure into
 * defaults, while the save methods and feed calls let their exceptions reach the caller.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using LanleRen.Core.Database;

namespace LanleRen.WPF.Services;

public sealed class LiveContractOption
{
    public string Metal { get; init; } = "";
    public string Expiry { get; init; } = "";
    public string DisplayName { get; init; } = "";

    /// <summary>
    /// List and combo controls show DisplayName because they call ToString.
    /// </summary>
    public override string ToString() => DisplayName;
}

public sealed class LiveMetalQuote
{
    public string Metal { get; init; } = "";
    public string Expiry { get; init; } = "";
    public decimal LastPrice { get; init; }
    public decimal HighPrice { get; init; }
    public decimal LowPrice { get; init; }
    public string UpdatedText { get; init; } = "";
}

/// <summary>
/// The single LiveRateSettings row. UseLivePricing is 1 for live MCX rates plus premiums and 0 for
/// fixed / manual rates; the last prices are what the offline path shows.
/// </summary>
public sealed class LiveRateSettings
{
    public string GoldExpiry { get; set; } = "";
    public string SilverExpiry { get; set; } = "";
    public int UseLivePricing { get; set; }
    public decimal GoldLastPrice { get; set; }
    public decimal SilverLastPrice { get; set; }
    public decimal GoldPurchasePremium { get; set; }
    public decimal GoldSalePremium { get; set; }
    public decimal SilverPurchasePremium { get; set; }
    public decimal SilverSalePremium { get; set; }
}

/// <summary>
/// Reads MCX contracts and quotes as JSON from the feed at the address in the MELNORO_MCX_FEED_URL
/// environment variable, and keeps the chosen contracts, premiums and last prices in the database.
/// With no address set, every fetch fails, so callers fall back to the last saved prices.
/// </summary>
public sealed class LiveMcxRateService
{
    /// <summary>
    /// Web defaults match camelCase JSON property names to these properties without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A database error or a missing row gives default settings: empty expiries, zero prices and
    /// premiums, and UseLivePricing 0.
    /// </summary>
    public LiveRateSettings GetSettings()
    {
        try
        {
            using var conn = DatabaseContext.GetConnection();
            return conn.QueryFirstOrDefault<LiveRateSettings>("SELECT * FROM LiveRateSettings WHERE Id=1") ?? new LiveRateSettings();
        }
        catch
        {
            return new LiveRateSettings();
        }
    }

    /// <summary>
    /// Only the two expiry columns change; if no row has Id 1, nothing is updated and no error is
    /// raised.
    /// </summary>
    public void SaveSelection(string goldExpiry, string silverExpiry)
    {
        using var conn = DatabaseContext.GetConnection();
        conn.Execute("UPDATE LiveRateSettings SET GoldExpiry=@goldExpiry, SilverExpiry=@silverExpiry WHERE Id=1", new { goldExpiry, silverExpiry });
    }

    /// <summary>
    /// Every column except the two last prices is written; those are changed only by SaveQuote.
    /// </summary>
    public void SaveSettings(LiveRateSettings settings)
    {
        using var conn = DatabaseContext.GetConnection();
        conn.Execute("UPDATE LiveRateSettings SET GoldExpiry=@GoldExpiry, SilverExpiry=@SilverExpiry, UseLivePricing=@UseLivePricing, GoldPurchasePremium=@GoldPurchasePremium, GoldSalePremium=@GoldSalePremium, SilverPurchasePremium=@SilverPurchasePremium, SilverSalePremium=@SilverSalePremium WHERE Id=1", settings);
    }

    public void SaveQuote(LiveMetalQuote quote)
    {
        using var conn = DatabaseContext.GetConnection();
        // Any metal other than "Silver" in any case, including "gold", an empty string or another
        // metal, updates GoldLastPrice.
        conn.Execute(IsSilver(quote.Metal)
            ? "UPDATE LiveRateSettings SET SilverLastPrice=@LastPrice WHERE Id=1"
            : "UPDATE LiveRateSettings SET GoldLastPrice=@LastPrice WHERE Id=1", new { quote.LastPrice });
    }

    public async Task<List<LiveContractOption>> LoadContractsAsync(string metal)
    {
        using var client = CreateClient();
        // A JSON null body gives an empty list; HTTP or parse errors propagate.
        return await client.GetFromJsonAsync<List<LiveContractOption>>("contracts?metal=" + Uri.EscapeDataString(metal), Json) ?? new List<LiveContractOption>();
    }

    public async Task<LiveMetalQuote> GetQuoteAsync(string metal, string expiry)
    {
        using var client = CreateClient();
        // A null expiry is sent as an empty parameter, and a JSON null body becomes an exception
        // rather than a null quote.
        return await client.GetFromJsonAsync<LiveMetalQuote>($"quote?metal={Uri.EscapeDataString(metal)}&expiry={Uri.EscapeDataString(expiry ?? string.Empty)}", Json)
            ?? throw new InvalidOperationException($"The MCX feed sent no {metal} quote.");
    }

    private static bool IsSilver(string metal) => string.Equals(metal, "Silver", StringComparison.OrdinalIgnoreCase);

    private static HttpClient CreateClient()
    {
        var address = Environment.GetEnvironmentVariable("MELNORO_MCX_FEED_URL");
        if (string.IsNullOrWhiteSpace(address))
            throw new InvalidOperationException("The live MCX feed address is not set (MELNORO_MCX_FEED_URL).");
        return new HttpClient { BaseAddress = new Uri(address.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(15) };
    }
}
