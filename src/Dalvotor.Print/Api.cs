/*
 * Wraps every HTTP call to the service. Each request rebuilds its URL from the validated origin in
 * the settings, attaches the device token when asked, and passes the response through Check, which
 * turns any non-success status into an ApiException carrying the stage, a code and a retry delay.
 * Bodies are read through a size cap and then deserialized. A phone list fetched through GetJson
 * is kept in a static slot shared by all instances and tagged with the token that fetched it, so
 * TryGetCachedDevices hands it back only while that token is current.
 */
namespace Dalvotor.Print;

/// <summary>
/// Labels the protocol step of a request. Check passes it into ApiException and uses
/// ApiDiagnostics.StageLabel to name the step in the error message.
/// </summary>
internal enum ApiStage
{
    Other,
    Pairing,
    Heartbeat,
    Default,
    Claim,
    Reconcile,
    Download,
    Status,
    Disconnect,
    Upload,
    Phones
}

internal interface IPairingSession
{
    PairingStart Session { get; }
    PairingStatus Latest { get; }
    bool ApprovalRequested { get; }
    string? ApprovedRequestId { get; }
    bool AutomaticApprovalAllowed { get; }
    string? BoundDeviceId { get; }

    Task<PairingStart> Start(CancellationToken token);
    Task<PairingStatus> Poll(CancellationToken token);
    Task Confirm(string requestId, bool approve, CancellationToken token);
    void Reset();
}

/// <summary>
/// The id and name pair that TryGetCachedDevices builds from each phone in the cached list page.
/// </summary>
internal sealed record CachedDevice(string DeviceId, string PhoneName);
internal sealed record CachedDevices(CachedDevice[] OnlineDevices);

// Every call to the vendor's service: JSON through Product.Json, the device token as bearer when authenticated.
internal sealed class Api(Settings settings, HttpMessageHandler? handler = null) : IDisposable
{
    /// <summary>
    /// Static, so it is shared by every Api instance. It holds the last phone list page with the
    /// token that read it and the UTC time it was read. In the default value Page is null, which
    /// TryGetCachedDevices treats as no cache.
    /// </summary>
    private static (string Token, PhoneListResponse Page, DateTimeOffset At) devices;
    /// <summary>
    /// Redirects and proxies are turned off on the default handler. A caller can supply its own
    /// handler instead, and Dispose releases it together with the client.
    /// </summary>
    private readonly HttpClient http = new(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false });

    internal static Uri ValidateOrigin(string origin, bool isolatedTest) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
        uri.AbsolutePath == "/" && (uri.Scheme == Uri.UriSchemeHttps || isolatedTest && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
            ? uri : throw new ArgumentException("The service origin must be https (plain http only for an isolated loopback test).");

    internal static string Endpoint(string origin, string path, int? offset = null) => origin.TrimEnd('/') + path +
        (offset is int start ? "?limit=100&offset=" + start.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");

    internal static async Task Check(HttpResponseMessage response, ApiStage stage, CancellationToken token)
    {
        if (response.IsSuccessStatusCode) return;
        string? code = null;
        // The error body is capped at 64 KiB. Bad JSON, a missing "error" property, a non-string
        // value or an oversized body all leave the code null, so the HTTP failure is still the
        // error that gets reported.
        try { using var error = JsonDocument.Parse(await Read(response.Content, 65536, token)); code = error.RootElement.GetProperty("error").GetString(); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException or InvalidDataException) { }
        // Retry-After is either a delta or a date, and a date becomes the seconds from now. A past
        // date goes negative and is clamped to 0 below, and a delta of 2.3 s rounds up to 3.
        var retry = response.Headers.RetryAfter is not { } after ? null
            : after.Delta?.TotalSeconds ?? (after.Date - DateTimeOffset.UtcNow)?.TotalSeconds;
        code = ApiDiagnostics.ControlledCode(code);
        throw new ApiException(response.StatusCode, $"The service refused the request (HTTP {(int)response.StatusCode}, {ApiDiagnostics.StageLabel(stage)}{(code is null ? "" : ", " + code)}).",
            stage, code, retry is double seconds ? (int)Math.Clamp(Math.Ceiling(seconds), 0, int.MaxValue) : null);
    }

    private static async Task<byte[]> Read(HttpContent content, long limit, CancellationToken token)
    {
        await using var stream = await content.ReadAsStreamAsync(token);
        using var bytes = new MemoryStream(); var chunk = new byte[81920];
        // The check runs before each chunk is written, so no more than the limit is ever buffered.
        // With a limit of 65536, a chunk that would bring the total to 65537 throws.
        for (int n; (n = await stream.ReadAsync(chunk, token)) > 0; bytes.Write(chunk, 0, n))
            if (bytes.Length + n > limit) throw new InvalidDataException("The service answer is too large.");
        return bytes.ToArray();
    }

    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, HttpContent? content, CancellationToken token,
        bool authenticated = true, ApiStage stage = ApiStage.Other, int? offset = null)
    {
        // The origin is validated again on each request, so a change to the settings applies to
        // the next call. GetLeftPart(Authority) drops any path, leaving only scheme, host and port
        // in front of the path.
        using var request = new HttpRequestMessage(method, Endpoint(ValidateOrigin(settings.Origin, settings.IsolatedTestMode).GetLeftPart(UriPartial.Authority), path, offset)) { Content = content };
        // Without a token the request goes out without an Authorization header, even when
        // authenticated is true.
        if (authenticated && !string.IsNullOrEmpty(settings.DeviceToken)) request.Headers.Authorization = new("Bearer", settings.DeviceToken);
        // ResponseHeadersRead leaves the body unread here, so it is consumed later through Read
        // and its size caps.
        var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // A failed response is disposed here. A successful one belongs to the caller, which
        // disposes it with using.
        try { await Check(response, stage, token); return response; } catch { response.Dispose(); throw; }
    }

    private static ByteArrayContent Json(object body) =>
        new(JsonSerializer.SerializeToUtf8Bytes(body, Product.Json)) { Headers = { ContentType = new("application/json") { CharSet = "utf-8" } } };

    private static async Task<T> Parse<T>(HttpResponseMessage response, CancellationToken token) =>
        JsonSerializer.Deserialize<T>(await Read(response.Content, 4 * 1024 * 1024, token), Product.Json) ?? throw new InvalidDataException("The service answer is empty.");

    internal async Task<T> Post<T>(string path, object body, CancellationToken token, bool authenticated = true, ApiStage stage = ApiStage.Other)
    {
        using var response = await Send(HttpMethod.Post, path, Json(body), token, authenticated, stage);
        return await Parse<T>(response, token);
    }

    internal async Task<T> GetJson<T>(string path, CancellationToken token, int? offset = null)
    {
        using var response = await Send(HttpMethod.Get, path, null, token, offset: offset);
        var result = await Parse<T>(response, token);
        // Any phone list page replaces the cached one, whatever its offset, tagged with the
        // current token and time.
        if (result is PhoneListResponse page) devices = (settings.DeviceToken, page, DateTimeOffset.UtcNow);
        return result;
    }

    // The linked phones of the last list read with this device's credential.
    internal bool TryGetCachedDevices(out CachedDevices? cached, out DateTimeOffset at)
    {
        // The shared tuple is copied to a local once, and both the check and the reads use that
        // copy. A token mismatch returns false with cached null and at left at its default.
        var last = devices; bool own = last.Page is not null && last.Token == settings.DeviceToken;
        cached = own ? new(last.Page.Phones.Select(p => new CachedDevice(p.Id, p.Name)).ToArray()) : null; at = own ? last.At : default;
        return own;
    }

    /// <summary>
    /// The anonymous property names are serialized as written and become the snake_case fields the
    /// service receives.
    /// </summary>
    private static object Attempt(string attemptToken, string privateAttemptId) => new { attempt_token = attemptToken, private_attempt_id = privateAttemptId };

    internal async Task Status(JournalEntry entry, CancellationToken token)
    {
        // Private entries post to the v2 path and the others to v1. The id is escaped before it
        // goes into the path.
        using var _ = await Send(HttpMethod.Post, (entry.IsPrivate ? "/v2/private/agent/jobs/" : "/v1/agent/jobs/") + Uri.EscapeDataString(entry.Id) + "/status",
            Json(new { attempt_token = entry.AttemptToken, private_attempt_id = entry.PrivateAttemptId, status = entry.Status, error_code = entry.ErrorCode }), token, stage: ApiStage.Status);
    }

    internal async Task Download(ClaimedJob job, string file, CancellationToken token)
    {
        using var response = await Send(HttpMethod.Post, $"/v1/agent/jobs/{Uri.EscapeDataString(job.Id)}/document", Json(new { attempt_token = job.AttemptToken }), token, stage: ApiStage.Download);
        // The whole document is buffered, up to Product.MaxPdfBytes, before it overwrites the
        // target file.
        await File.WriteAllBytesAsync(file, await Read(response.Content, Product.MaxPdfBytes, token), token);
    }

    internal async Task<string> GetPrivateEnvelope(PrivateJob job, CancellationToken token)
    {
        using var response = await Send(HttpMethod.Post, $"/v2/private/agent/jobs/{job.Id}/envelope", Json(Attempt(job.AttemptToken, job.PrivateAttemptId)), token, stage: ApiStage.Download);
        var envelope = await Read(response.Content, 30_000_000, token);
        // The answer is capped at 30,000,000 bytes, and every byte must lie in 33–126, which is
        // printable ASCII without the space. Anything else raises PrivateProtocol.Invalid.
        return envelope.All(b => b is > 32 and < 127) ? System.Text.Encoding.ASCII.GetString(envelope) : throw PrivateProtocol.Invalid();
    }

    internal async Task AcknowledgePrivateEnvelope(PrivateJob job, CancellationToken token)
    {
        // Sends the same attempt fields as the fetch and ignores the answer body.
        using var _ = await Send(HttpMethod.Post, $"/v2/private/agent/jobs/{job.Id}/envelope/ack", Json(Attempt(job.AttemptToken, job.PrivateAttemptId)), token, stage: ApiStage.Download);
    }

    // The synthetic phone's half of the buffered transport: the envelope goes up as it is, never read by the service.
    internal async Task UploadPrivateTestEnvelope(PrivateJob job, string envelope, CancellationToken token)
    {
        // The attempt id travels escaped in the query string. The body is sent as ASCII with the
        // application/jose media type.
        using var _ = await Send(HttpMethod.Put, $"/v2/private/jobs/{job.Id}/envelope?private_attempt_id={Uri.EscapeDataString(job.PrivateAttemptId)}",
            new StringContent(envelope, System.Text.Encoding.ASCII, "application/jose"), token, stage: ApiStage.Upload);
    }

    public void Dispose() => http.Dispose();
}
