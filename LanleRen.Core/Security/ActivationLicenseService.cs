/*
 * Activates and re-checks the license for the current machine against a remote license function,
 * and stores the result as a JSON LicensePayload in a registry slot derived from the machine code.
 * TryActivate sends the typed code, builds a payload from the server's reply and saves it.
 * TryLoadActiveLicense reads that payload back, checks the device and expiry, re-verifies online,
 * and falls back to an offline grace period when the server cannot be reached. Each success ends
 * in ApplyEdition, which pushes the edition, data mode and tenant into the static
 * ModuleLicenseConfig and CloudAccessConfig settings.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanleRen.Core.Security;

public static class ActivationLicenseService
{
    /// <summary>
    /// Name of the server function that PostToServer appends to the base URL after /functions/v1/.
    /// </summary>
    private const string FunctionName = "license";
    /// <summary>
    /// How long a stored license keeps loading without reaching the server, counted from
    /// LastServerVerificationUtc.
    /// </summary>
    private static readonly TimeSpan OfflineVerificationGrace = TimeSpan.FromDays(15);
    /// <summary>
    /// The URL and key are kept as character codes XORed with 88 and are turned back into text by
    /// Decode only when read.
    /// </summary>
    private static readonly int[] UrlData = Encode("https://license-project.example");
    private static readonly int[] AnonKeyData = Encode("YOUR_ANON_KEY");
    
    /// <summary>
    /// Trailing slashes are trimmed so that the endpoint built in PostToServer has a single slash
    /// before "functions".
    /// </summary>
    public static string SupabaseUrl => Decode(UrlData).TrimEnd('/');
    public static string SupabaseAnonKey => Decode(AnonKeyData);
    /// <summary>
    /// Decode reverses Encode, because XOR with the same value twice restores each character code.
    /// </summary>
    private static string Decode(int[] data) => new string(Array.ConvertAll(data, x => (char)(x ^ 88)));
    private static int[] Encode(string value) => Array.ConvertAll(value.ToCharArray(), x => x ^ 88);

    /// <summary>
    /// The machine code is the hardware id itself; it is sent to the server, stored in the payload
    /// and used to pick the registry slot.
    /// </summary>
    public static string GetMachineCode() => HardwareIdProvider.GetHardwareId();

    /// <summary>
    /// Strips spaces and upper-cases the code, so "ab cd" becomes "ABCD". Success requires a
    /// reachable server, an accepting reply and a parseable yyyy-MM-dd expiry. On any failure,
    /// payload stays null and nothing is stored; on success, the payload is saved and applied and
    /// error is empty.
    /// </summary>
    public static bool TryActivate(string activationCode, out LicensePayload? payload, out string error)
    {
        payload = null;
        var normalizedCode = (activationCode ?? string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(normalizedCode))
        {
            error = "Please enter activation code.";
            return false;
        }

        var machineCode = GetMachineCode();
        // No expiry is sent because none is known yet; the expiry comes from the server's reply.
        var server = VerifyWithServer(machineCode, null, normalizedCode);
        if (!server.Reachable)
        {
            error = "License server is unreachable. Internet is required for activation.";
            return false;
        }

        if (!server.Valid)
        {
            error = string.IsNullOrWhiteSpace(server.Reason) ? "License server rejected activation." : server.Reason;
            return false;
        }

        if (!TryParseExpiry(server.ExpiryDate, out var expiry))
        {
            error = "Server returned an invalid expiry date.";
            return false;
        }

        var now = DateTime.UtcNow;
        // If the server sends no edition or data mode, they fall back to Pro and Offline.
        // CustomerName is left empty, and IssuedOn is local time while both stamps are UTC.
        payload = new LicensePayload
        {
            HardwareId = machineCode,
            CustomerName = string.Empty,
            LicenseKey = normalizedCode,
            ExpiryDate = expiry,
            IsActive = true,
            Edition = string.IsNullOrWhiteSpace(server.Edition) ? "Pro" : server.Edition,
            DataMode = string.IsNullOrWhiteSpace(server.DataMode) ? "Offline" : server.DataMode,
            TenantId = server.TenantId,
            IssuedOn = DateTime.Now,
            LastServerVerificationUtc = now,
            LastSeenUtc = now
        };
        // The same hardware id always yields the same slot, so TryLoadActiveLicense finds this
        // entry on the same machine.
        RegistryLicenseManager.SaveLicenseToRegistry(GetDynamicRegistrySlot(payload.HardwareId), JsonSerializer.Serialize(payload));
        ApplyEdition(payload);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Succeeds only for a stored, active, unexpired license recorded for this machine. It then
    /// defers to the server, and when the server cannot be reached it applies the offline rules.
    /// Each success rewrites the stored payload and applies its edition.
    /// </summary>
    public static bool TryLoadActiveLicense(out LicensePayload? payload, out string error)
    {
        payload = null;
        error = string.Empty;
        var machineCode = GetMachineCode();
        var rawJson = RegistryLicenseManager.ReadLicenseFromRegistry(GetDynamicRegistrySlot(machineCode));
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            error = "Software is not activated on this device.";
            return false;
        }

        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(rawJson);
        }
        catch
        {
            error = "Saved activation data is invalid.";
            return false;
        }

        // A null payload, an inactive flag and another machine's id all give the same
        // different-device message.
        if (payload is null || !payload.IsActive || !string.Equals(payload.HardwareId, machineCode, StringComparison.Ordinal))
        {
            error = "This activation belongs to a different device.";
            return false;
        }
        // Compares whole dates, so a license that expires today still loads until local midnight.
        if (payload.ExpiryDate.Date < DateTime.Today)
        {
            error = $"License expired on {payload.ExpiryDate:dd MMM yyyy}.";
            return false;
        }

        // Re-verification sends the stored expiry as yyyy-MM-dd together with the stored license
        // key.
        var server = VerifyWithServer(machineCode, payload.ExpiryDate.ToString("yyyy-MM-dd"), payload.LicenseKey);
        var now = DateTime.UtcNow;
        if (!server.Reachable)
        {
            // A payload that was never verified online still has default timestamps and cannot use
            // the offline path.
            if (payload.LastServerVerificationUtc == default)
            {
                error = "Please connect to the internet once to verify this license.";
                return false;
            }

            // Allows five minutes of backward clock drift: if last seen at 10:00 UTC, now 09:54
            // fails and now 09:56 passes.
            if (payload.LastSeenUtc != default && now < payload.LastSeenUtc.AddMinutes(-5))
            {
                error = "System date/time was changed. Please connect to the internet for license verification.";
                return false;
            }

            // Example: last verified at midnight on day 1, offline loads keep working until
            // midnight on day 16 and fail after it.
            if (now - payload.LastServerVerificationUtc > OfflineVerificationGrace)
            {
                error = "Offline verification period is over. Please connect to the internet once to continue.";
                return false;
            }

            // Moving LastSeenUtc forward on each offline load lets the backward-clock check above
            // catch a rolled-back date next time.
            payload.LastSeenUtc = now;
            RegistryLicenseManager.SaveLicenseToRegistry(GetDynamicRegistrySlot(machineCode), JsonSerializer.Serialize(payload));
            ApplyEdition(payload);
            return true;
        }

        // An online rejection overrides a stored license that is otherwise still in date.
        if (!server.Valid)
        {
            error = string.IsNullOrWhiteSpace(server.Reason) ? "License server rejected activation." : server.Reason;
            return false;
        }

        if (!TryParseExpiry(server.ExpiryDate, out var serverExpiry))
        {
            error = "License server returned an invalid expiry date.";
            return false;
        }

        // The server's expiry replaces the stored one, so a date changed on the server takes
        // effect on the next online load.
        payload.ExpiryDate = serverExpiry;
        payload.LastServerVerificationUtc = now;
        payload.LastSeenUtc = now;
        // An empty server field keeps the stored value instead of clearing it, whereas TryActivate
        // substitutes defaults.
        if (!string.IsNullOrWhiteSpace(server.Edition))
        {
            payload.Edition = server.Edition;
        }

        if (!string.IsNullOrWhiteSpace(server.DataMode))
        {
            payload.DataMode = server.DataMode;
        }

        if (!string.IsNullOrWhiteSpace(server.TenantId))
        {
            payload.TenantId = server.TenantId;
        }

        RegistryLicenseManager.SaveLicenseToRegistry(GetDynamicRegistrySlot(machineCode), JsonSerializer.Serialize(payload));
        ApplyEdition(payload);
        return true;
    }

    /// <summary>
    /// Sends a generate request with each argument trimmed; null arguments are sent as null.
    /// Returns the ServerResult as is and stores nothing locally.
    /// </summary>
    public static ServerResult IssueLicense(string masterKey, string hardwareId, string customerName, string expiryDate, string edition, string dataMode = "Offline", string tenantId = "")
    {
        return PostToServer("generate", new
        {
            master_key = masterKey?.Trim(),
            hardware_id = hardwareId?.Trim(),
            customer_name = customerName?.Trim(),
            expiry_date = expiryDate?.Trim(),
            edition = edition?.Trim(),
            data_mode = dataMode?.Trim(),
            tenant_id  = tenantId?.Trim()
        });
    }

    /// <summary>
    /// Sends a verify request carrying the machine code, the stored expiry (or null) and the
    /// activation code.
    /// </summary>
    private static ServerResult VerifyWithServer(string hardwareId, string? expiryDate, string activationCode)
    {
        return PostToServer("verify", new
        {
            hardware_id = hardwareId,
            expiry_date = expiryDate,
            activation_code = activationCode
        });
    }

    /// <summary>
    /// The payload object is serialized and read back, so that whichever of the eight known fields
    /// it has go into one flat body with the action name; any field it lacks is sent as null. A
    /// reply counts as valid only with a success status and a true "valid" or "ok".
    /// HttpRequestException, TaskCanceledException (including the timeout) and JsonException give
    /// an unreachable result, so a non-JSON reply body also reads as unreachable; other exceptions
    /// reach the caller.
    /// </summary>
    private static ServerResult PostToServer(string action, object payload)
    {
        try
        {
            var endpoint = SupabaseUrl + "/functions/v1/" + FunctionName;
            var key = SupabaseAnonKey;
            // A new client is made for each call with a 15-second limit, and Send blocks the
            // calling thread until the reply or the timeout.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            using var payloadDocument = JsonDocument.Parse(JsonSerializer.Serialize(payload));
            using var requestDocument = JsonDocument.Parse(JsonSerializer.Serialize(new
            {
                action,
                hardware_id = payloadDocument.RootElement.TryGetProperty("hardware_id", out var hardwareElement) ? hardwareElement.GetString() : null,
                expiry_date = payloadDocument.RootElement.TryGetProperty("expiry_date", out var expiryElement) ? expiryElement.GetString() : null,
                activation_code = payloadDocument.RootElement.TryGetProperty("activation_code", out var activationElement) ? activationElement.GetString() : null,
                master_key = payloadDocument.RootElement.TryGetProperty("master_key", out var masterElement) ? masterElement.GetString() : null,
                customer_name = payloadDocument.RootElement.TryGetProperty("customer_name", out var customerElement) ? customerElement.GetString() : null,
                edition = payloadDocument.RootElement.TryGetProperty("edition", out var editionElement) ? editionElement.GetString() : null,
                data_mode = payloadDocument.RootElement.TryGetProperty("data_mode", out var dataModeElement) ? dataModeElement.GetString() : null,
                tenant_id = payloadDocument.RootElement.TryGetProperty("tenant_id", out var tenantElement) ? tenantElement.GetString() : null
            }));
            request.Content = new StringContent(requestDocument.RootElement.GetRawText(), Encoding.UTF8, "application/json");
            // The same key goes into both the bearer Authorization header and the apikey header.
            request.Headers.Add("Authorization", "Bearer " + key);
            request.Headers.Add("apikey", key);
            using var response = client.Send(request);
            var raw = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            // Uses "reason" when present, otherwise "detail", otherwise empty text.
            var reason = root.TryGetProperty("reason", out var reasonElement) ? reasonElement.GetString() ?? string.Empty : root.TryGetProperty("detail", out var detailElement) ? detailElement.GetString() ?? string.Empty : string.Empty;
            var expiry = root.TryGetProperty("expiry_date", out var expiryResponse) ? expiryResponse.GetString() ?? string.Empty : string.Empty;
            var machineCode = root.TryGetProperty("activation_code", out var codeElement) ? codeElement.GetString() ?? string.Empty : string.Empty;
            var edition = root.TryGetProperty("edition", out var editionResponse) ? editionResponse.GetString() ?? string.Empty : string.Empty;
            var dataMode = root.TryGetProperty("data_mode", out var dataModeResponse) ? dataModeResponse.GetString() ?? string.Empty : string.Empty;
            var tenantId = root.TryGetProperty("tenant_id", out var tenantResponse) ? tenantResponse.GetString() ?? string.Empty : string.Empty;
            var valid = response.IsSuccessStatusCode && ((root.TryGetProperty("valid", out var validElement) && validElement.ValueKind == JsonValueKind.True) || (root.TryGetProperty("ok", out var okElement) && okElement.ValueKind == JsonValueKind.True));
            return new ServerResult { Reachable = true, Valid = valid, Reason = reason, ExpiryDate = expiry, ActivationCode = machineCode, Edition = edition, DataMode = dataMode, TenantId = tenantId };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new ServerResult { Reachable = false, Valid = false, Reason = "License server is unreachable." };
        }
    }

    /// <summary>
    /// Parsing ignores case. An edition that does not parse falls back to Pro, and a data mode that
    /// does not parse falls back to Offline. A tenant that is not a GUID clears TenantId, which
    /// keeps CloudAccessConfig.IsCloudEnabled false.
    /// </summary>
    private static void ApplyEdition(LicensePayload payload)
    {
        ModuleLicenseConfig.CurrentEdition = Enum.TryParse<SoftwareEdition>(payload.Edition, true, out var edition) ? edition : SoftwareEdition.Pro;
        CloudAccessConfig.CurrentDataMode = Enum.TryParse<DataMode>(payload.DataMode, true, out var mode) ? mode : DataMode.Offline;
        CloudAccessConfig.TenantId = Guid.TryParse(payload.TenantId, out var tenantId) ? tenantId : null;
    }
    /// <summary>
    /// Takes the first 32 hex digits of the SHA-256 of the hardware id and writes them in braces as
    /// groups of 8-4-4-4-12. The result is a GUID-shaped key name that is the same for the same id.
    /// </summary>
    private static string GetDynamicRegistrySlot(string hardwareId)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hardwareId))).ToLowerInvariant();
        return $"{{{hash[..8]}-{hash.Substring(8, 4)}-{hash.Substring(12, 4)}-{hash.Substring(16, 4)}-{hash.Substring(20, 12)}}}";
    }

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form; null or empty input returns false.
    /// </summary>
    private static bool TryParseExpiry(string value, out DateTime expiry)
    {
        return DateTime.TryParseExact(value, "yyyy-MM-dd", null, DateTimeStyles.None, out expiry);
    }
}


/// <summary>
/// Flat result of one server call. Reachable is false when the call failed or the reply was not
/// JSON, and Valid is then also false.
/// </summary>
public sealed class ServerResult
{
    public bool Reachable { get; init; }
    public bool Valid { get; init; }
    public string Reason { get; init; } = string.Empty;
    public string ExpiryDate { get; init; } = string.Empty;
    public string ActivationCode { get; init; } = string.Empty;
    public string Edition { get; init; } = string.Empty;
    public string DataMode { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
}
