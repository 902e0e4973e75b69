using System.Net.Http;
using System.Text.Json;

namespace LanleRen.WPF.Services;

public sealed class LiveContractOption
{
    public string Metal { get; init; } = "";
    public string Expiry { get; init; } = "";
    public string DisplayName { get; init; } = "";

    /// <summary>
    /// A ComboBox bound to these objects shows DisplayName without needing an item template.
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
