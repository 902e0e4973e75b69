// Stand-in for the two outside servers the program talks to: the live MCX rate feed and the WhatsApp Web connector.
// It is not the real feed or connector. The feed serves the contracts and quotes of the JSON file named by
// MCX_FEED_DATA_FILE, read on every request. The connector links the number in WHATSAPP_LINKED_NUMBER on connect,
// appends every sent message to WHATSAPP_LOG_FILE as a JSON line and stores every sent document in WHATSAPP_OUTBOX.
// Start it bound to this machine: dotnet run --project stubs -- --urls http://127.0.0.1:5187
using System.Text.Json;

var app = WebApplication.Create(args);
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var connector = new ConnectorState();

List<FeedContract> ReadContracts(string metal)
{
    var file = Environment.GetEnvironmentVariable("MCX_FEED_DATA_FILE");
    if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) return new();
    var data = JsonSerializer.Deserialize<Dictionary<string, List<FeedContract>>>(File.ReadAllText(file), json) ?? new();
    var key = data.Keys.FirstOrDefault(k => k.Equals(metal, StringComparison.OrdinalIgnoreCase));
    return key is null ? new() : data[key];
}

app.MapGet("/mcx/contracts", (string metal) =>
    ReadContracts(metal).Select(c => new { metal, c.Expiry, DisplayName = $"{metal.ToUpperInvariant()} {c.Expiry}" }));

app.MapGet("/mcx/quote", (string metal, string expiry) =>
{
    var contract = ReadContracts(metal).FirstOrDefault(c => c.Expiry.Equals(expiry, StringComparison.OrdinalIgnoreCase));
    return contract is null
        ? Results.NotFound(new { message = $"No {metal} contract expiring {expiry}." })
        : Results.Ok(new { metal, contract.Expiry, LastPrice = contract.Last, HighPrice = contract.High, LowPrice = contract.Low, UpdatedText = contract.Updated });
});

app.MapPost("/whatsapp/connect", () =>
{
    var number = new string((Environment.GetEnvironmentVariable("WHATSAPP_LINKED_NUMBER") ?? "").Where(char.IsDigit).ToArray());
    if (number.Length == 0) return Results.BadRequest(new { message = "WHATSAPP_LINKED_NUMBER is not set, so no number can be linked." });
    lock (connector) { connector.LinkedNumber = number; }
    return Results.Ok(connector.Status());
});

app.MapGet("/whatsapp/status", () => connector.Status());

app.MapPost("/whatsapp/send", (OutgoingMessage message) =>
{
    if (connector.LinkedNumber.Length == 0) return Results.Conflict(new { ok = false, reason = "WhatsApp Web is not connected." });
    var log = Environment.GetEnvironmentVariable("WHATSAPP_LOG_FILE") ?? "whatsapp-sent.log";
    lock (connector) { File.AppendAllText(log, JsonSerializer.Serialize(new { message.To, message.Text }, json) + Environment.NewLine); }
    return Results.Ok(new { ok = true, reason = $"Message sent to +{message.To}." });
});

app.MapPost("/whatsapp/send-document", (OutgoingDocument document) =>
{
    if (connector.LinkedNumber.Length == 0) return Results.Conflict(new { ok = false, reason = "WhatsApp Web is not connected." });
    var outbox = Environment.GetEnvironmentVariable("WHATSAPP_OUTBOX") ?? "whatsapp-outbox";
    Directory.CreateDirectory(outbox);
    File.WriteAllBytes(Path.Combine(outbox, document.To + "_" + Path.GetFileName(document.FileName)), Convert.FromBase64String(document.ContentBase64));
    return Results.Ok(new { ok = true, reason = $"{document.FileName} sent to +{document.To}." });
});

app.Run();

sealed record FeedContract(string Expiry, decimal Last, decimal High, decimal Low, string Updated);
sealed record OutgoingMessage(string To, string Text);
sealed record OutgoingDocument(string To, string FileName, string Caption, string ContentBase64);

sealed class ConnectorState
{
    public string LinkedNumber { get; set; } = "";
    public object Status() => LinkedNumber.Length > 0
        ? new { connected = true, linkedNumber = LinkedNumber, message = "WhatsApp Web is connected.", qrDataUrl = "" }
        : new { connected = false, linkedNumber = "", message = "WhatsApp Web is not connected. Press Connect to link a number.", qrDataUrl = "" };
}
