/*
 * Posts JSON bodies to the license server under one origin and turns each answer into a
 * LicenseReply or an exception. Most calls build a body with Body (license identity) or Remote
 * (token), add their own fields, and send it through PostAsync, which reads the answer up to 64
 * KiB and passes status and text to Interpret. Interpret turns a 200 with a readable JSON object
 * into a reply. A 5xx status, or a body without an error string, becomes
 * LicenseUnreachableException; any other status with an error string becomes LicenseApiException.
 * The four-argument PresenceAsync sends its own request to v1/presence, decodes a device grant and
 * then reuses Interpret on the same text.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelbeNor.Core.Licensing;

/// <summary>
/// The license server client. The default handler refuses any redirect, because a
/// moved origin is indistinguishable from an interception.
/// <para>
/// Transport failures surface as <see cref="LicenseUnreachableException"/>, an answer
/// the server genuinely gave as a <see cref="LicenseApiException"/>. The caller must
/// hold on the first kind of failure and lock out only on the second, which is the
/// whole point of the requirement that a network fault cannot lock a member out.
/// </para>
/// </summary>
public sealed class HttpLicenseApi : ILicenseApi, IRemoteProApi, IDisposable
{
    public const string DefaultOrigin = "https://license-server.example";

    /// <summary>
    /// Both PostAsync and the four-argument PresenceAsync treat an answer over this many bytes as
    /// unreachable, never as a server refusal.
    /// </summary>
    private const int MaxResponseBytes = 65536;

    private readonly HttpClient _http;
    private readonly Uri _origin;

    /// <summary>
    /// Cookies are off, so no state carries between calls. The 20-second overall timeout is set by
    /// the other constructor.
    /// </summary>
    public HttpLicenseApi() : this(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(8),
        UseCookies = false,
    })
    { }

    public HttpLicenseApi(HttpMessageHandler handler, string origin = DefaultOrigin)
    {
        _origin = new Uri(origin.TrimEnd('/') + "/", UriKind.Absolute);
        // The client owns and disposes the handler. When the 20-second timeout expires it surfaces
        // as TaskCanceledException, which PostAsync maps to unreachable because the caller's token
        // was not cancelled.
        _http = new HttpClient(handler, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(20) };
    }

    public Task<LicenseReply> ActivateAsync(
        LicenseIdentity identity, string? deviceName, long? replaceRef,
        CancellationToken cancellationToken = default)
    {
        var body = Body(identity);
        // Blank names and an absent replaceRef are left out of the body entirely, rather than
        // being sent as empty or null fields.
        if (!string.IsNullOrWhiteSpace(deviceName)) body["deviceName"] = deviceName;
        if (replaceRef is not null) body["replaceRef"] = replaceRef.Value;
        return PostAsync("v1/activate", body, cancellationToken);
    }

    public Task<LicenseReply> CheckAsync(
        LicenseIdentity identity, CancellationToken cancellationToken = default)
        => PostAsync("v1/check", Body(identity), cancellationToken);

    public Task<LicenseReply> RemoveDeviceAsync(
        LicenseIdentity identity, long deviceRef, CancellationToken cancellationToken = default)
    {
        var body = Body(identity);
        body["ref"] = deviceRef;
        return PostAsync("v1/devices/remove", body, cancellationToken);
    }

    public Task<LicenseReply> RenameDeviceAsync(
        LicenseIdentity identity, long deviceRef, string name, CancellationToken cancellationToken = default)
    {
        var body = Body(identity);
        body["ref"] = deviceRef;
        body["name"] = name;
        return PostAsync("v1/devices/rename", body, cancellationToken);
    }

    /// <summary>Set once the server answered that this code carries no Remote Pro.</summary>
    public bool RemoteProUnavailable { get; set; }

    // ---- Remote Pro ------------------------------------------------------

    /// <summary>A 200 is the server taking the ping; a refusal throws like any other call.</summary>
    public async Task<bool> PingAsync(string? token, CancellationToken cancellationToken = default)
    {
        // The reply is discarded. Any non-200 throws inside Interpret, so reaching the return
        // means the server answered 200 with a JSON object.
        await PostAsync("v1/remote/ping", Remote(token), cancellationToken).ConfigureAwait(false);
        return true;
    }

    public Task ActiveDeviceAsync(string? token, RemoteProDeviceInfo device, CancellationToken cancellationToken = default)
    {
        var body = Remote(token);
        body["displayName"] = device.DisplayName;
        body["platform"] = device.Platform;
        body["deviceRef"] = device.DeviceRef;
        body["sharedKey"] = device.SharedKey;
        return PostAsync("v1/remote/device", body, cancellationToken);
    }

    public Task ActiveDevicesAsync(string? token, CancellationToken cancellationToken = default)
        => PostAsync("v1/remote/devices", Remote(token), cancellationToken);

    public Task ServerPathsAsync(string? token, bool theaterOnly = false, CancellationToken cancellationToken = default)
    {
        var body = Remote(token);
        body["theaterOnly"] = theaterOnly;
        return PostAsync("v1/remote/paths", body, cancellationToken);
    }

    /// <summary>The Remote Pro presence of this installation, unlike the device-grant call below.</summary>
    public Task PresenceAsync(string? token, string installationSecret, CancellationToken cancellationToken = default)
    {
        var body = Remote(token);
        body["installSecret"] = installationSecret;
        return PostAsync("v1/remote/presence", body, cancellationToken);
    }

    /// <summary>
    /// A null token is still written, as "token": null.
    /// </summary>
    private static JsonObject Remote(string? token) => new() { ["token"] = token };

    /// <summary>Releases the underlying HTTP handler and its connection pool.</summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Unlike PostAsync, any status other than 200 is thrown as unreachable, including a 4xx
    /// carrying an error string. There is no catch here, so transport exceptions reach the caller
    /// as they are.
    /// </summary>
    public async Task<RemoteProReply> PresenceAsync(string deviceId, string installationSecret, string deviceName, string appVersion, CancellationToken cancellationToken = default)
    {
        using var content = new StringContent(new JsonObject { ["deviceId"] = deviceId, ["installSecret"] = installationSecret, ["deviceName"] = deviceName, ["platform"] = "windows", ["appVersion"] = appVersion }.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync(new Uri(_origin, "v1/presence"), content, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK) throw new LicenseUnreachableException("Device discovery is unavailable.", null);
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using (stream)
        using (var limited = new MemoryStream())
        {
            var buffer = new byte[4096]; int count;
            // Reads in 4096-byte chunks and throws once the running total would pass 65536 bytes,
            // so an oversized body is never fully buffered.
            while ((count = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0) { if (limited.Length + count > MaxResponseBytes) throw new LicenseUnreachableException("Device discovery response is too large.", null); limited.Write(buffer, 0, count); }
            var text = Encoding.UTF8.GetString(limited.ToArray());
            // A missing "grant" property or a non-string grant throws from GetProperty or
            // GetString, not as LicenseUnreachableException.
            using var parsed = JsonDocument.Parse(text); var root = parsed.RootElement;
            var grant = root.GetProperty("grant").GetString();
            // The pattern only matches non-null strings, so grant! is not null here; these grants
            // carry no code and no license.
            if (grant is "none" or "revoked") return new RemoteProReply(grant!, null, null);
            if (grant != "pro") throw new LicenseUnreachableException("Invalid device grant response.", null);
            // For example, "selvetia-a4kz-7m2q-ef8v-hj9w" becomes "A4KZ7M2QEF8VHJ9W". Anything
            // that is not a valid code yields null.
            var code = LicenseCode.Normalize(root.GetProperty("claimCode").GetString());
            if (code is null) throw new LicenseUnreachableException("Invalid device grant code.", null);
            // The same text is parsed again as a 200 answer, so the token and device data come
            // from this body.
            return new RemoteProReply(grant, code, Interpret((int)HttpStatusCode.OK, text));
        }
    }

    // ---- transport -------------------------------------------------------

    private static JsonObject Body(LicenseIdentity identity) => new()
    {
        ["code"] = identity.Code,
        ["deviceId"] = identity.DeviceId,
        ["platform"] = identity.Platform,
        ["appVersion"] = identity.AppVersion,
    };

    private async Task<LicenseReply> PostAsync(
        string path, JsonObject body, CancellationToken cancellationToken)
    {
        // Declared outside the try so both are still assigned after it; the catch always throws.
        HttpResponseMessage response;
        string text;
        try
        {
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            // The response is disposed at the end of the try; only its StatusCode is read
            // afterwards.
            using var response1 = await _http.PostAsync(new Uri(_origin, path), content, cancellationToken).ConfigureAwait(false);
            response = response1;
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // The limit is checked on bytes already read. An oversized answer counts as a network
            // fault, so it cannot cause a lockout.
            if (bytes.Length > MaxResponseBytes)
                throw new LicenseUnreachableException("The license server answer was too large.");
            text = Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                   || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // HttpRequestException, IOException, and a TaskCanceledException not caused by the
            // caller's token (such as the client timeout) become unreachable. A cancellation the
            // caller requested propagates unchanged.
            throw new LicenseUnreachableException("The license server could not be reached.", ex);
        }

        // Every status goes through the mapping. For example, a refused redirect (3xx) with an
        // error string becomes LicenseApiException, and without one it becomes unreachable.
        return Interpret((int)response.StatusCode, text);
    }

    /// <summary>
    /// Interprets an answer by its status and body. This is public and pure so the exact
    /// mapping from an HTTP status to a result can be proven without a live server.
    /// </summary>
    public static LicenseReply Interpret(int status, string text)
    {
        JsonObject? node;
        // Invalid JSON, nesting deeper than 24 levels, or a root that is not an object (array,
        // string) all leave node null.
        try { node = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { MaxDepth = 24 }) as JsonObject; }
        catch (JsonException) { node = null; }

        // Only exactly 200 counts as success; a 201 or 204 takes the error path.
        if (status == 200)
        {
            if (node is null)
                throw new LicenseUnreachableException("The license server answer could not be read.");
            try
            {
                // Str and Int return null on a missing field or the wrong JSON type. For example,
                // "swapsLeft": "3" gives null.
                string? token = Str(node, "token");
                JsonObject? deviceNode = node["device"] as JsonObject;
                // The device's ref is required, since Ref throws FormatException, which is caught
                // below. Its name defaults to "", and it is always marked current.
                var device = deviceNode is null ? null : new LicenseDevice(
                    Ref(deviceNode["ref"]), Str(deviceNode, "name") ?? "", "", null, true);
                var listed = node["devices"] is JsonArray array ? Devices(array) : null;
                // removedSelf is true only for a JSON boolean true; the string "true" or a missing
                // field gives false.
                return new LicenseReply(token, device, listed, Int(node, "swapsLeft"), Int(node, "maxDevices"),
                    node["removedSelf"] is JsonValue removed
                    && removed.TryGetValue<bool>(out var removedFlag) && removedFlag);
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException or JsonException)
            {
                // A malformed 200 answer counts as a transport fault, so the caller holds instead
                // of locking out.
                throw new LicenseUnreachableException("The license server answer could not be read.", ex);
            }
        }

        string? error = node is null ? null : Str(node, "error");
        // Examples: 503 with {"error":"x"} is unreachable, 403 with {"error":"revoked"} is a
        // LicenseApiException, and 404 with an HTML body (node null) is unreachable.
        if (status >= 500 || error is null)
            throw new LicenseUnreachableException(
                $"The license server answered {status.ToString(CultureInfo.InvariantCulture)}.");

        IReadOnlyList<LicenseDevice>? devices = null;
        // node is not null here because error came from it. A malformed device list becomes null,
        // and the error is still thrown.
        try { devices = node!["devices"] is JsonArray a ? Devices(a) : null; }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException) { /* malformed list is ignored */ }
        // When no message is sent, the error code doubles as the message.
        throw new LicenseApiException(status, error, Str(node!, "message") ?? error, devices, Int(node!, "swapsLeft"));
    }

    /// <summary>
    /// Entries that are not objects are dropped. Every object must carry a ref, or FormatException
    /// escapes to the caller.
    /// </summary>
    private static List<LicenseDevice> Devices(JsonArray devices) => devices
        .OfType<JsonObject>()
        .Select(d =>
        {
            long refValue = Ref(d["ref"]);
            string name = Str(d, "name") ?? "";
            string platform = Str(d, "platform") ?? "";
            // A timestamp without an offset is read as UTC; a missing or unparsable lastSeen gives
            // null.
            DateTimeOffset? seen = DateTimeOffset.TryParse(
                Str(d, "lastSeen"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : (DateTimeOffset?)null;
            bool current = d["current"] is JsonValue c && c.TryGetValue<bool>(out var flag) && flag;
            return new LicenseDevice(refValue, name, platform, seen, current);
        })
        .ToList();

    /// <summary>
    /// Accepts a JSON number that fits in a long, or a string of plain digits. NumberStyles.None
    /// rejects signs and spaces, so "42" gives 42 while "-42" or " 42" throws.
    /// </summary>
    private static long Ref(JsonNode? node)
    {
        if (node is JsonValue value)
        {
            if (value.TryGetValue<long>(out var exact)) return exact;
            if (value.TryGetValue<string>(out var text)
                && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
        }
        throw new FormatException("A device has no ref.");
    }

    private static string? Str(JsonObject node, string name)
        => node[name] is JsonValue value && value.TryGetValue<string>(out var result) ? result : null;

    /// <summary>
    /// A fractional number or one outside the int range gives null.
    /// </summary>
    private static int? Int(JsonObject node, string name)
        => node[name] is JsonValue value && value.TryGetValue<int>(out var result) ? result : null;
}
