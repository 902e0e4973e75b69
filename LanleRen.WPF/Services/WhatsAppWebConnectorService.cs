using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace LanleRen.WPF.Services;

public sealed class WhatsAppConnectorStatus
{
    public bool Connected { get; init; }
    /// <summary>
    /// Digits only, without the "+".
    /// </summary>
    public string LinkedNumber { get; init; } = "";
    public string Message { get; init; } = "";
    /// <summary>
    /// A data URL or plain base64 PNG of the QR code to scan, or empty.
    /// </summary>
    public string QrDataUrl { get; init; } = "";
}

/// <summary>
/// Talks JSON over HTTP to the WhatsApp Web connector running on this PC, at the address in the
/// MELNORO_WHATSAPP_CONNECTOR_URL environment variable. It holds no state, so callers create one
/// for each call. Only ConnectAsync throws; the status and the sends report failures as values,
/// because they run unawaited or on a timer.
/// </summary>
public sealed class WhatsAppWebConnectorService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task ConnectAsync()
    {
        using var client = CreateClient();
        using var response = await client.PostAsync("connect", null);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(await ReadReasonAsync(response));
    }

    public async Task<WhatsAppConnectorStatus> GetStatusAsync()
    {
        try
        {
            using var client = CreateClient();
            return await client.GetFromJsonAsync<WhatsAppConnectorStatus>("status", Json) ?? new WhatsAppConnectorStatus { Message = "WhatsApp Web connector sent no status." };
        }
        catch (Exception ex)
        {
            return new WhatsAppConnectorStatus { Message = "WhatsApp Web connector is not reachable: " + ex.Message };
        }
    }

    public Task<(bool, string)> SendAsync(string mobile, string text)
        => PostAsync("send", () => new { To = Digits(mobile), Text = text });

    public Task<(bool, string)> SendDocumentAsync(string mobile, string pdfPath, string caption)
        => PostAsync("send-document", () => new { To = Digits(mobile), FileName = Path.GetFileName(pdfPath), Caption = caption, ContentBase64 = Convert.ToBase64String(File.ReadAllBytes(pdfPath)) });

    private static async Task<(bool, string)> PostAsync(string path, Func<object> body)
    {
        try
        {
            using var client = CreateClient();
            using var response = await client.PostAsJsonAsync(path, body(), Json);
            var result = await response.Content.ReadFromJsonAsync<SendResult>(Json);
            return (response.IsSuccessStatusCode && result?.Ok == true, result?.Reason ?? response.ReasonPhrase ?? "WhatsApp Web connector refused the message.");
        }
        catch (Exception ex)
        {
            return (false, "WhatsApp Web connector is not reachable: " + ex.Message);
        }
    }

    private static async Task<string> ReadReasonAsync(HttpResponseMessage response)
    {
        try
        {
            var result = await response.Content.ReadFromJsonAsync<SendResult>(Json);
            if (!string.IsNullOrWhiteSpace(result?.Message)) return result.Message;
        }
        catch (JsonException) { }
        return $"WhatsApp Web connector answered {(int)response.StatusCode} {response.ReasonPhrase}.";
    }

    private static string Digits(string mobile) => new((mobile ?? string.Empty).Where(char.IsDigit).ToArray());

    private static HttpClient CreateClient()
    {
        var address = Environment.GetEnvironmentVariable("MELNORO_WHATSAPP_CONNECTOR_URL");
        if (string.IsNullOrWhiteSpace(address))
            throw new InvalidOperationException("The WhatsApp Web connector address is not set (MELNORO_WHATSAPP_CONNECTOR_URL).");
        return new HttpClient { BaseAddress = new Uri(address.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    private sealed class SendResult
    {
        public bool Ok { get; set; }
        public string? Reason { get; set; }
        public string? Message { get; set; }
    }
}
