/*
 * Client for the device portal's JSON API. Each public call builds a key-sorted body and posts it
 * through SendAsync, which returns the parsed reply or throws AgentApiException. RegisterAsync is
 * sent unsigned and carries the device's public key. Every other call is signed with the device
 * identity and fails before any network traffic while DeviceId is blank. The records at the end
 * map the portal's snake_case reply fields.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mirador.DeviceAgent;

internal sealed class AgentApi : IDisposable
{
    /// <summary>
    /// Web defaults make property matching case-insensitive; the records pin exact wire names with
    /// JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private const string AgentVersion = "0.2.0-windows-enrollment";
    private readonly DeviceIdentity identity;
    private readonly HttpClient http;
    public string DeviceId { get; set; }

    public AgentApi(string server, DeviceIdentity identity, string deviceId)
    {
        this.identity = identity;
        DeviceId = deviceId;
        // Trimming and re-adding the slash leaves exactly one trailing slash. A non-absolute
        // server string throws here. Each request times out after 20 seconds.
        http = new HttpClient { BaseAddress = new Uri(server.TrimEnd('/') + "/", UriKind.Absolute), Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalsaRel/" + AgentVersion + " Windows");
    }

    /// <summary>
    /// The only call sent with signed set to false, so it works before any DeviceId is known.
    /// SortedDictionary serializes its keys in sorted order.
    /// </summary>
    public Task<RegistrationResponse> RegisterAsync() => SendAsync<RegistrationResponse>("/api/device/register", new SortedDictionary<string, object>
    {
        ["agent_version"] = AgentVersion,
        ["boot_id"] = DeviceMetadata.BootId,
        ["computer_name"] = DeviceMetadata.ComputerName,
        ["device_type"] = DeviceMetadata.DeviceType,
        ["key_algorithm"] = "ECDSA_P256_SHA256",
        ["model_name"] = DeviceMetadata.ModelName,
        ["network_transport"] = DeviceMetadata.NetworkTransport,
        ["os_version"] = DeviceMetadata.OsVersion,
        ["platform"] = "Windows",
        ["public_key"] = identity.PublicKeyPem,
    }, false);

    public Task<EnrollmentRequestResponse> RequestVerificationAsync(string email) => SendAsync<EnrollmentRequestResponse>("/api/device/enrollment/request", new SortedDictionary<string, object>
    {
        ["email"] = email,
    }, true);

    public Task<EnrollmentVerificationResponse> VerifyEnrollmentAsync(string code) => SendAsync<EnrollmentVerificationResponse>("/api/device/enrollment/verify", new SortedDictionary<string, object>
    {
        ["code"] = code,
    }, true);

    public Task<EnrollmentVerificationResponse> RecoverEnrollmentAsync(string code) => SendAsync<EnrollmentVerificationResponse>("/api/device/enrollment/recover", new SortedDictionary<string, object>
    {
        ["code"] = code,
    }, true);

    /// <summary>
    /// The idle time and command acknowledgement are passed through unchanged, alongside the same
    /// device metadata that registration sends.
    /// </summary>
    public Task<HeartbeatResponse> HeartbeatAsync(string state, int idleSeconds, string commandAck) => SendAsync<HeartbeatResponse>("/api/device/heartbeat", new SortedDictionary<string, object>
    {
        ["agent_version"] = AgentVersion,
        ["boot_id"] = DeviceMetadata.BootId,
        ["command_ack"] = commandAck,
        ["computer_name"] = DeviceMetadata.ComputerName,
        ["idle_seconds"] = idleSeconds,
        ["network_transport"] = DeviceMetadata.NetworkTransport,
        ["os_version"] = DeviceMetadata.OsVersion,
        ["state"] = state,
    }, true);

    public Task<LaunchResponse> LaunchAsync() => SendAsync<LaunchResponse>("/api/device/launch", new SortedDictionary<string, object>
    {
        ["boot_id"] = DeviceMetadata.BootId,
    }, true);

    /// <summary>
    /// The reply is discarded, but it must still parse as a string-to-string map. A body such as
    /// {"ok":true} fails to parse and raises the unreadable-response error.
    /// </summary>
    public async Task ActionAsync(string action) => await SendAsync<Dictionary<string, string>>("/api/device/action", new SortedDictionary<string, object>
    {
        ["action"] = action,
    }, true);

    private async Task<T> SendAsync<T>(string path, SortedDictionary<string, object> body, bool signed)
    {
        // The body is serialized once, so the bytes hashed for the signature are exactly the bytes
        // sent.
        var content = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new ByteArrayContent(content) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        if (signed)
        {
            // Checked before building headers, so an unregistered device never reaches the network
            // on a signed call.
            if (string.IsNullOrWhiteSpace(DeviceId)) throw new AgentApiException("This computer has not been registered.");
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var nonce = Guid.NewGuid().ToString("N");
            // Lowercase hex SHA-256 of the body: 64 characters.
            var digest = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
            // Fields are joined by newlines. The path is the relative string passed in, not the
            // resolved URL, so the portal must rebuild the same message from the same values.
            var signingMessage = $"POST\n{path}\n{timestamp}\n{nonce}\n{digest}";
            // The signature covers the method, path, time, fresh nonce and body hash together, so
            // changing any of them invalidates it.
            var signature = Convert.ToBase64String(identity.Sign(Encoding.UTF8.GetBytes(signingMessage)));
            request.Headers.Add("X-Device-ID", DeviceId);
            request.Headers.Add("X-Device-Timestamp", timestamp.ToString());
            request.Headers.Add("X-Device-Nonce", nonce);
            request.Headers.Add("X-Device-Signature", signature);
        }
        using var response = await http.SendAsync(request);
        var data = await response.Content.ReadAsByteArrayAsync();
        // The portal's own "message" is preferred when the error body parses. Otherwise the status
        // code is shown; for example, 403 yields "Portal rejected the request (403)."
        if (!response.IsSuccessStatusCode) throw new AgentApiException(TryDeserialize<ErrorResponse>(data)?.Message ?? $"Portal rejected the request ({(int)response.StatusCode}).");
        var payload = TryDeserialize<T>(data);
        // A null result covers both a body that is not valid JSON and a literal JSON null.
        if (payload is null) throw new AgentApiException("The portal returned an unreadable response.");
        return payload;
    }

    private static T? TryDeserialize<T>(byte[] data)
    {
        // Only JsonException is swallowed, and that includes an empty body. Other exceptions
        // propagate to the caller.
        try { return JsonSerializer.Deserialize<T>(data, JsonOptions); }
        catch (JsonException) { return default; }
    }

    /// <summary>
    /// Disposing ends use of the shared HttpClient; no call may follow.
    /// </summary>
    public void Dispose() => http.Dispose();
}

/// <summary>
/// Its messages are written to be shown to the user as they stand.
/// </summary>
internal sealed class AgentApiException(string message) : Exception(message);
/// <summary>
/// Replies bind through the record constructors; fields absent from the JSON arrive as null or 0.
/// </summary>
internal sealed record RegistrationResponse([property: JsonPropertyName("device_id")] string DeviceId, [property: JsonPropertyName("status")] string Status, [property: JsonPropertyName("activation_code")] string ActivationCode, [property: JsonPropertyName("activation_expires_at")] string ActivationExpiresAt);
internal sealed record EnrollmentRequestResponse([property: JsonPropertyName("status")] string Status, [property: JsonPropertyName("destination")] string Destination, [property: JsonPropertyName("message")] string Message, [property: JsonPropertyName("expires_in_seconds")] int ExpiresInSeconds);
internal sealed record EnrollmentVerificationResponse([property: JsonPropertyName("status")] string Status, [property: JsonPropertyName("message")] string Message, [property: JsonPropertyName("requested_staff")] string RequestedStaff);
internal sealed record HeartbeatResponse([property: JsonPropertyName("status")] string Status, [property: JsonPropertyName("command")] string Command, [property: JsonPropertyName("current_employee")] string CurrentEmployee, [property: JsonPropertyName("idle_warning_seconds")] int IdleWarningSeconds, [property: JsonPropertyName("idle_lock_seconds")] int IdleLockSeconds);
internal sealed record LaunchResponse([property: JsonPropertyName("launch_url")] string LaunchUrl);
internal sealed record ErrorResponse([property: JsonPropertyName("message")] string Message);
