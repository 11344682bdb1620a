// Stand-in for the vendor's print service: pairing, devices, phones, private jobs, relay and buffered envelopes, LAN hints, legal manifest; loopback only, state in memory.
// Start: dotnet run --project stubs/service -- PORT [--buffered]   (--buffered: envelopes go through buffered HTTPS instead of the relay WebSocket)
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

int port = int.Parse(args[0]); bool buffered = args.Contains("--buffered");
var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var gate = new object();
var pairings = new Dictionary<string, Pairing>(); var devices = new List<Device>(); var phones = new List<Phone>(); var jobs = new List<Job>();
var tickets = new Dictionary<string, Ticket>(); var relays = new Dictionary<string, Relay>(); var manual = new Dictionary<string, string>(); var lanHints = new List<LanHint>();
var legal = new Dictionary<string, string> { ["terms"] = "Terms of the loopback stand-in service.", ["privacy"] = "The stand-in keeps everything in memory and forgets it at exit." };

string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
string Secret() => System.Buffers.Text.Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
bool Same(string a, string b) => a != null && b != null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
string Thumbprint(JsonElement jwk) => System.Buffers.Text.Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(
    $"{{\"e\":\"{jwk.GetProperty("e").GetString()}\",\"kty\":\"RSA\",\"n\":\"{jwk.GetProperty("n").GetString()}\"}}")));
DateTimeOffset Now() => DateTimeOffset.UtcNow;
T Must<T>(T value, int status, string code) => value ?? throw new Fail(status, code);

Pairing PairingOf(Call c, string secretName, Func<Pairing, string> secret)
{
    var p = Must(pairings.GetValueOrDefault(c.S("pairing_id") ?? ""), 404, "pairing_not_found");
    if (!Same(c.S(secretName), secret(p))) throw new Fail(403, "unauthorized");
    return p.ExpiresAt > Now() || p.Status == "approved" ? p : throw new Fail(410, "pairing_expired");
}
Device DeviceOf(Call c) => Must(devices.FirstOrDefault(d => Same(d.Token, c.Bearer)), 401, "unauthorized");
Phone PhoneOf(Call c) { var p = Must(phones.FirstOrDefault(p => Same(p.Token, c.Bearer)), 401, "unauthorized"); p.LastSeenAt = Now(); return p; }
Job PhoneJob(Call c) { var phone = PhoneOf(c); return Must(jobs.FirstOrDefault(j => j.Id == c.Id && j.InstallationId == phone.InstallationId), 404, "not_found"); }
Job AgentJob(Call c, bool attempt = true)
{
    var device = DeviceOf(c); var job = Must(jobs.FirstOrDefault(j => j.Id == c.Id && j.DeviceId == device.Id), 404, "not_found");
    if (attempt && (!Same(c.S("attempt_token"), job.AttemptToken) || c.S("private_attempt_id") != job.PrivateAttemptId || job.LeaseExpiresAt <= Now()))
        throw new Fail(409, "attempt_not_active");
    return job;
}
object Descriptor(Job job, bool sender)
{
    var expires = Min(Now().AddSeconds(90), job.LeaseExpiresAt);
    if (buffered) return new { relay_url = (string)null, ticket = (string)null, job_id = job.Id, private_attempt_id = job.PrivateAttemptId, expires_at = expires, lease_expires_at = job.LeaseExpiresAt, transport = "buffered_https_v1" };
    var ticket = Secret(); tickets[ticket] = new(job.PrivateAttemptId, sender, expires);
    return new { relay_url = $"ws://127.0.0.1:{port}/v1/relay", ticket, job_id = job.Id, private_attempt_id = job.PrivateAttemptId, expires_at = expires, lease_expires_at = job.LeaseExpiresAt };
}
static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;
object Status(Pairing p, bool phone) => p.Status switch
{
    "awaiting_confirmation" when !phone => new { p.Status, request_id = p.RequestId, mobile_name = p.MobileName, confirmation_code = p.Code, expires_at = p.ExpiresAt,
        private_enrollment = p.Proof, nonce_hash = p.NonceHash, private_recipient_kid = p.RecipientKid },
    "approved" when !phone => new { p.Status, device_id = p.Device.Id, device_token = p.BoundDevice ? null : p.Device.Token, request_id = p.RequestId, mobile_name = p.MobileName,
        reuse_existing_device = p.BoundDevice, installation_id = p.Phone.InstallationId, private_sender_kid = p.Phone.SenderKid, private_recipient_jwk = p.RecipientJwk, recipient_kid = p.RecipientKid },
    "approved" => new { p.Status, token = p.Phone.Token, device_id = p.Device.Id, installation_id = p.Phone.InstallationId, private_sender_kid = p.Phone.SenderKid,
        private_recipient_jwk = p.RecipientJwk, recipient_kid = p.RecipientKid },
    _ => new { p.Status }
};
object Ok() => new { ok = true };

// The route table: method, path, handler (run under the state lock; Call carries the JSON body, raw body and bearer).
var routes = new List<(string Method, string Path, Func<Call, object> Handle)>
{
    ("POST", "/v1/pairing/start", c =>
    {
        var bound = c.Bearer is null ? null : DeviceOf(c); var jwk = c.Body.GetProperty("sender_public_jwk").Clone();
        var p = new Pairing { Id = Hex(16), QrSecret = Hex(32), PollToken = Secret(), ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(Now().AddMinutes(5).ToUnixTimeSeconds()),
            RecipientJwk = jwk, RecipientKid = Thumbprint(jwk), Label = c.S("label"), Device = bound, BoundDevice = bound is not null };
        pairings[p.Id] = p; Console.WriteLine($"pairing {p.Id} started by '{p.Label}'{(bound is null ? "" : " (device " + bound.Id + ")")}");
        return new { pairing_id = p.Id, code = Hex(4).ToUpperInvariant(), poll_token = p.PollToken, expires_at = p.ExpiresAt, qr_secret = p.QrSecret, manual_supported = true };
    }),
    ("POST", "/v2/private/pairing/manual/publish", c =>
    {
        var p = PairingOf(c, "poll_token", p => p.PollToken); manual[Must(c.S("lookup"), 400, "invalid_field")] = Must(c.S("ticket"), 400, "invalid_field");
        Console.WriteLine($"pairing {p.Id}: manual ticket published"); return Ok();
    }),
    ("POST", "/v1/pairing/poll", c => Status(PairingOf(c, "poll_token", p => p.PollToken), false)),
    ("POST", "/v2/private/pairing/key", c => { var p = PairingOf(c, "qr_secret", p => p.QrSecret); return new { private_recipient_jwk = p.RecipientJwk, recipient_kid = p.RecipientKid }; }),
    ("POST", "/v1/pairing/request", c =>
    {
        var p = PairingOf(c, "qr_secret", p => p.QrSecret);
        if (p.Status != "pending") throw new Fail(409, "pairing_claimed");
        p.Status = "awaiting_confirmation"; p.RequestId = Hex(16); p.Code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        p.MobileName = Must(c.S("mobile_name") ?? c.S("device_name"), 400, "invalid_field"); p.Proof = Must(c.S("proof") ?? c.S("request_proof"), 400, "invalid_field");
        p.NonceHash = Sha(Must(c.S("mobile_nonce") ?? c.S("client_secret"), 400, "invalid_field"));
        Console.WriteLine($"pairing {p.Id}: request {p.RequestId} from phone '{p.MobileName}'"); return new { ok = true, request_id = p.RequestId };
    }),
    ("POST", "/v1/pairing/confirm", c =>
    {
        var p = PairingOf(c, "poll_token", p => p.PollToken);
        if (p.Status != "awaiting_confirmation" || c.S("request_id") != p.RequestId) throw new Fail(409, "request_mismatch");
        if (!c.Body.GetProperty("approve").GetBoolean()) { p.Status = "rejected"; Console.WriteLine($"pairing {p.Id}: rejected"); return Ok(); }
        if (p.Device is null) { devices.Add(p.Device = new Device { Id = Hex(16), Token = Secret(), Name = p.Label, RecipientKid = p.RecipientKid }); Console.WriteLine($"device {p.Device.Id} '{p.Label}' paired"); }
        phones.Add(p.Phone = new Phone { InstallationId = Hex(16), Token = Secret(), Name = p.MobileName, DeviceId = p.Device.Id, SenderKid = Must(c.S("private_sender_kid"), 400, "invalid_field"), CreatedAt = Now(), LastSeenAt = Now() });
        p.Status = "approved"; Console.WriteLine($"phone {p.Phone.InstallationId} '{p.MobileName}' linked to device {p.Device.Id}"); return Ok();
    }),
    ("POST", "/v1/pairing/mobile-poll", c =>
    {
        var p = Must(pairings.GetValueOrDefault(c.S("pairing_id") ?? ""), 404, "pairing_not_found");
        if (p.NonceHash is null || !Same(Sha(c.S("mobile_nonce") ?? c.S("device_secret") ?? ""), p.NonceHash)) throw new Fail(403, "request_mismatch");
        return Status(p, true);
    }),
    ("POST", "/v1/agent/heartbeat", c =>
    {
        var device = DeviceOf(c); var seen = new List<Printer>();
        foreach (var item in c.Body.GetProperty("printers").EnumerateArray())
        {
            string key = item.GetProperty("key").GetString(), name = item.GetProperty("name").GetString();
            var printer = device.Printers.FirstOrDefault(p => p.Key == key) ?? new Printer(Hex(16), key, name);
            if (!device.Printers.Contains(printer)) Console.WriteLine($"printer {printer.Id} '{name}' on device {device.Id}");
            seen.Add(printer with { Name = name });
        }
        device.Printers = seen; if (!seen.Any(p => p.Id == device.DefaultPrinterId)) device.DefaultPrinterId = null; return Ok();
    }),
    ("GET", "/v1/printers/default", c =>
    {
        var device = DeviceOf(c);
        return new { printer_id = device.DefaultPrinterId, printers = device.Printers.Select(p => new { p.Id, p.Key, p.Name, is_talrira_default = p.Id == device.DefaultPrinterId }) };
    }),
    ("POST", "/v1/printers/default", c =>
    {
        var device = DeviceOf(c); device.DefaultPrinterId = Must(device.Printers.FirstOrDefault(p => p.Id == c.S("printer_id")), 404, "printer_not_found").Id;
        Console.WriteLine($"device {device.Id}: default printer {device.DefaultPrinterId}"); return Ok();
    }),
    ("POST", "/v1/agent/disconnect", c =>
    {
        var device = DeviceOf(c); devices.Remove(device);
        Console.WriteLine($"device {device.Id} disconnected"); return Ok();
    }),
    ("GET", "/v1/agent/phones", c =>
    {
        var device = DeviceOf(c); var own = phones.Where(p => p.DeviceId == device.Id).OrderBy(p => p.CreatedAt).ToArray();
        int offset = int.Parse(c.Http.Request.Query["offset"].FirstOrDefault() ?? "0");
        return new { phones = own.Skip(offset).Take(100).Select(p => new { id = p.InstallationId, p.Name, p.CreatedAt, p.LastSeenAt }), total = own.Length, offset, limit = 100 };
    }),
    ("POST", "/v1/agent/phones/{id}/revoke", c =>
    {
        var device = DeviceOf(c); var phone = Must(phones.FirstOrDefault(p => p.DeviceId == device.Id && p.InstallationId == c.Id), 404, "not_found");
        phones.Remove(phone); Console.WriteLine($"phone {phone.InstallationId} revoked by device {device.Id}"); return Ok();
    }),
    ("POST", "/v1/auth/logout", c => { var phone = PhoneOf(c); phones.Remove(phone); Console.WriteLine($"phone {phone.InstallationId} logged out"); return Ok(); }),
    ("POST", "/v2/private/jobs", c =>
    {
        var phone = PhoneOf(c); var device = Must(devices.FirstOrDefault(d => d.Id == phone.DeviceId), 403, "grant_revoked");
        if (jobs.FirstOrDefault(j => j.InstallationId == phone.InstallationId && j.IdempotencyKey == c.S("idempotency_key")) is { } known) return new { job = known.ForPhone() };
        if (c.S("device_id") != device.Id || c.S("private_sender_kid") != phone.SenderKid || c.S("private_recipient_kid") != device.RecipientKid) throw new Fail(403, "private_pairing_required");
        var printer = Must(device.Printers.FirstOrDefault(p => p.Id == c.S("printer_id")), 404, "printer_not_found");
        var job = new Job { Id = Hex(16), IdempotencyKey = Must(c.S("idempotency_key"), 400, "invalid_field"), Status = "queued", DeviceId = device.Id, PrinterId = printer.Id, PrinterKey = printer.Key,
            InstallationId = phone.InstallationId, SenderKid = phone.SenderKid, RecipientKid = device.RecipientKid, Copies = c.Body.GetProperty("copies").GetInt32(),
            Color = c.S("page_mode"), Duplex = c.S("sides"), Paper = c.S("media") };
        jobs.Add(job); Console.WriteLine($"job {job.Id} from phone {phone.InstallationId} for printer {printer.Id}"); return new { job = job.ForPhone() };
    }),
    ("GET", "/v2/private/jobs/{id}", c => new { job = PhoneJob(c).ForPhone() }),
    ("POST", "/v2/private/jobs/{id}/relay", c =>
    {
        var job = PhoneJob(c); return job.Status == "claimed" && job.LeaseExpiresAt > Now() ? Descriptor(job, true) : throw new Fail(409, "receiver_not_ready");
    }),
    ("PUT", "/v2/private/jobs/{id}/envelope", c =>
    {
        var job = PhoneJob(c);
        if (job.Status != "claimed" || c.Http.Request.Query["private_attempt_id"] != job.PrivateAttemptId || c.Raw.Length == 0) throw new Fail(409, "attempt_not_active");
        job.Envelope = c.Raw; Console.WriteLine($"job {job.Id}: envelope buffered ({c.Raw.Length} bytes)"); return Ok();
    }),
    ("POST", "/v2/private/agent/claim", c =>
    {
        var device = DeviceOf(c);
        var job = jobs.FirstOrDefault(j => j.DeviceId == device.Id && (j.Status is "queued" or "retry" || j.Status == "claimed" && j.LeaseExpiresAt <= Now()));
        if (job is null) return new { job = (Job)null, poll_after_seconds = 2 };
        job.Status = "claimed"; job.PrivateAttemptId = Guid.NewGuid().ToString("D"); job.AttemptToken = Secret(); job.LeaseExpiresAt = Now().AddMinutes(5); job.Envelope = null;
        Console.WriteLine($"job {job.Id} claimed by device {device.Id}, attempt {job.PrivateAttemptId}"); return new { job, poll_after_seconds = 2 };
    }),
    ("GET", "/v2/private/agent/jobs/{id}", c => new { job = AgentJob(c, false) }),
    ("POST", "/v2/private/agent/jobs/{id}/relay", c => Descriptor(AgentJob(c), false)),
    ("POST", "/v2/private/agent/jobs/{id}/envelope", c =>
    {
        var job = AgentJob(c);
        if (job.Envelope is null) { c.Http.Response.Headers.RetryAfter = "2"; throw new Fail(409, "envelope_not_ready"); }
        return Results.Bytes(job.Envelope, "application/jose");
    }),
    ("POST", "/v2/private/agent/jobs/{id}/envelope/ack", c => { var job = AgentJob(c); job.Envelope = null; Console.WriteLine($"job {job.Id}: envelope acknowledged"); return Ok(); }),
    ("POST", "/v2/private/agent/jobs/{id}/authorize", c =>
    {
        var job = AgentJob(c); if (job.Status != "claimed") throw new Fail(409, "invalid_transition");
        job.Status = "spooling"; job.VerifiedPages = c.Body.GetProperty("verified_pages").GetInt32();
        Console.WriteLine($"job {job.Id}: authorized, {job.VerifiedPages} page(s)"); return new { ok = true, authorized = true, status = job.Status };
    }),
    ("POST", "/v2/private/agent/jobs/{id}/status", c =>
    {
        var job = AgentJob(c, false);
        if (!Same(c.S("attempt_token"), job.AttemptToken) || c.S("private_attempt_id") != job.PrivateAttemptId) throw new Fail(409, "attempt_not_active");
        job.Status = c.S("status") is "submitted" or "failed" or "retry" or "needs_attention" ? c.S("status") : throw new Fail(400, "invalid_status");
        job.ErrorCode = c.S("error_code"); Console.WriteLine($"job {job.Id}: {job.Status}{(job.ErrorCode is null ? "" : " (" + job.ErrorCode + ")")}"); return Ok();
    }),
    // LAN hints: the phone leaves a sealed request for its computer and later reads the sealed answer; the service reads neither.
    ("POST", "/v2/private/lan-hints", c =>
    {
        var phone = PhoneOf(c); var hint = new LanHint { RequestId = Must(c.S("request_id"), 400, "invalid_field"), DeviceId = phone.DeviceId, InstallationId = phone.InstallationId,
            Envelope = Must(c.S("envelope"), 400, "invalid_field"), ExpiresAt = Now().AddMinutes(2) };
        lanHints.RemoveAll(h => h.ExpiresAt <= Now() || h.RequestId == hint.RequestId); lanHints.Add(hint);
        Console.WriteLine($"lan hint {hint.RequestId} from phone {phone.InstallationId}"); return Ok();
    }),
    ("GET", "/v2/private/lan-hints/{id}", c =>
    {
        var phone = PhoneOf(c); var hint = Must(lanHints.FirstOrDefault(h => h.RequestId == c.Id && h.InstallationId == phone.InstallationId), 404, "not_found");
        return new { status = hint.Response is null ? "pending" : "answered", response = hint.Response };
    }),
    ("GET", "/v2/private/agent/lan-hints", c =>
    {
        var device = DeviceOf(c);
        return new { requests = lanHints.Where(h => h.DeviceId == device.Id && h.Response is null && h.ExpiresAt > Now()).Take(16)
            .Select(h => new { request_id = h.RequestId, installation_id = h.InstallationId, envelope = h.Envelope }), cursor = (string)null, poll_after_seconds = 10 };
    }),
    ("POST", "/v2/private/agent/lan-hints/{id}/answer", c =>
    {
        var device = DeviceOf(c); var hint = Must(lanHints.FirstOrDefault(h => h.RequestId == c.Id && h.DeviceId == device.Id), 404, "not_found");
        hint.Response = Must(c.S("response"), 400, "invalid_field"); Console.WriteLine($"lan hint {hint.RequestId} answered by device {device.Id}"); return Ok();
    }),
    ("GET", "/v1/legal/manifest", c => new
    {
        schema_version = 1, ready = true,
        terms = new { version = "standin-1", sha256 = Sha(legal["terms"]), url = "https://vendor.example/print/legal/terms.html", published = true },
        privacy = new { version = "standin-1", sha256 = Sha(legal["privacy"]), url = "https://vendor.example/print/legal/privacy.html", published = true }
    }),
};

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
app.Use(async (http, next) =>
{
    try { await next(http); }
    catch (Fail fail) { http.Response.StatusCode = fail.Status; await http.Response.WriteAsJsonAsync(new { error = fail.Message }); }
});
foreach (var (method, path, handle) in routes)
    app.MapMethods(path, [method], async (HttpContext http) =>
    {
        using var buffer = new MemoryStream(); await http.Request.Body.CopyToAsync(buffer);
        var raw = buffer.ToArray(); var body = http.Request.HasJsonContentType() && raw.Length > 0 ? JsonSerializer.Deserialize<JsonElement>(raw) : default;
        var bearer = http.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : null;
        object result; lock (gate) result = handle(new Call(http, body, raw, bearer));
        return result as IResult ?? Results.Json(result, json);
    });
// The relay: the computer (receiver) and the phone (sender) each connect with their ticket; the envelope passes through unread.
app.Map("/v1/relay", async (HttpContext http) =>
{
    Relay relay; Ticket ticket;
    lock (gate)
    {
        var bearer = http.Request.Headers.Authorization.ToString();
        if (!http.WebSockets.IsWebSocketRequest || !bearer.StartsWith("Bearer ") || !tickets.Remove(bearer[7..], out ticket) || ticket.ExpiresAt <= Now())
        { http.Response.StatusCode = 401; return; }
        relay = relays.TryGetValue(ticket.Attempt, out var known) ? known : relays[ticket.Attempt] = new Relay();
    }
    using var socket = await http.WebSockets.AcceptWebSocketAsync();
    using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(3)); var token = deadline.Token; var buffer = new byte[65536];
    if (!ticket.Sender)
    {
        relay.Receiver.TrySetResult(socket);
        await relay.Done.Task.WaitAsync(token);
        try { await socket.ReceiveAsync(buffer, token).WaitAsync(TimeSpan.FromSeconds(2)); } catch (Exception) { }
        return;
    }
    try
    {
        var receiver = await relay.Receiver.Task.WaitAsync(TimeSpan.FromSeconds(60), token);
        var ready = "{\"type\":\"ready\"}"u8.ToArray();
        await receiver.SendAsync(ready, WebSocketMessageType.Text, true, token); await socket.SendAsync(ready, WebSocketMessageType.Text, true, token);
        long bytes = 0;
        while (true)
        {
            var part = await socket.ReceiveAsync(buffer, token);
            if (part.MessageType == WebSocketMessageType.Close) break;
            await receiver.SendAsync(buffer.AsMemory(0, part.Count), part.MessageType, part.EndOfMessage, token); bytes += part.Count;
            if (part.MessageType == WebSocketMessageType.Text && part.EndOfMessage) break;
        }
        Console.WriteLine($"attempt {ticket.Attempt}: relayed {bytes} bytes");
        await receiver.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "complete", token);
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "complete", token);
        try { await socket.ReceiveAsync(buffer, token).WaitAsync(TimeSpan.FromSeconds(2)); } catch (Exception) { }
    }
    finally { relay.Done.TrySetResult(); lock (gate) relays.Remove(ticket.Attempt); }
});
Console.WriteLine($"stand-in service on http://127.0.0.1:{port} ({(buffered ? "buffered_https_v1" : "relay")} transport)");
app.Run();

sealed class Fail(int status, string code) : Exception(code) { public int Status => status; }
sealed record Call(HttpContext Http, JsonElement Body, byte[] Raw, string Bearer)
{
    public string S(string name) => Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    public string Id => Http.Request.RouteValues["id"] as string;
}
sealed class Pairing
{
    public string Id, QrSecret, PollToken, Label, Status = "pending", RequestId, Code, MobileName, Proof, NonceHash, RecipientKid;
    public DateTimeOffset ExpiresAt; public JsonElement RecipientJwk; public bool BoundDevice; public Device Device; public Phone Phone;
}
sealed class Device { public string Id, Token, Name, RecipientKid, DefaultPrinterId; public List<Printer> Printers = []; }
sealed record Printer(string Id, string Key, string Name);
sealed class Phone { public string InstallationId, Token, Name, DeviceId, SenderKid; public DateTimeOffset CreatedAt, LastSeenAt; }
sealed record Ticket(string Attempt, bool Sender, DateTimeOffset ExpiresAt);
sealed class LanHint { public string RequestId, DeviceId, InstallationId, Envelope, Response; public DateTimeOffset ExpiresAt; }
sealed class Relay
{
    public readonly TaskCompletionSource<WebSocket> Receiver = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
}
sealed record Job
{
    public string Id { get; set; } public string IdempotencyKey { get; set; } public string Status { get; set; } public string DeviceId { get; set; }
    public string PrinterId { get; set; } public string InstallationId { get; set; } public string SenderKid { get; set; } public string RecipientKid { get; set; }
    public int Copies { get; set; } public string Color { get; set; } public string Duplex { get; set; } public string Paper { get; set; }
    public string PrivateAttemptId { get; set; } public int? VerifiedPages { get; set; } public string ErrorCode { get; set; } public string PrinterKey { get; set; }
    public string AttemptToken { get; set; } public DateTimeOffset LeaseExpiresAt { get; set; } public int ResubmitCount { get; set; }
    [JsonIgnore] public byte[] Envelope { get; set; }
    public Job ForPhone() => this with { AttemptToken = null, PrinterKey = null, Envelope = null };
}
