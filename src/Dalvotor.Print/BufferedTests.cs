/*
 * Self-test for the buffered private path: it covers envelope receipt with a retry hint,
 * acknowledgement after a durable spool, a UTF-8 metadata round trip, cutoffs for oversized and
 * stalled bodies, and status reconciliation. A scripted loopback Server answers each accepted
 * connection with the next queued Response and records what it received. Most checks assert on
 * request counts and positions, so the queued responses must match the order of the calls made.
 * Run wraps the assert callback so that a thrown exception can name the last check reached.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;

namespace Dalvotor.Print;

internal static partial class BufferedTests
{
    /// <summary>
    /// Each assertion first goes to the caller's assert, then its name is stored in phase. A
    /// failure is rethrown with that name and the exception type name only, and the original
    /// exception is kept as the inner exception.
    /// </summary>
    internal static async Task Run(string directory, Action<bool, string> assert)
    {
        var phase = "start";
        try { await RunCore(directory, (ok, name) => { assert(ok, name); phase = name; }); }
        catch (Exception error) { throw new InvalidOperationException($"Buffered self-test after {phase} failed ({error.GetType().Name}).", error); }
    }

    private static async Task RunCore(string directory, Action<bool, string> assert)
    {
        var job = PrivateTests.Job("synthetic-recipient", "synthetic-sender"); var pdf = "%PDF-1.4 synthetic"u8.ToArray();
        // The ticket expires two minutes ahead. The stalled-body check later replaces only
        // ExpiresAt through a with expression.
        var descriptor = new PrivateRelayTicket(null, null, job.Id, job.PrivateAttemptId, DateTimeOffset.UtcNow.AddMinutes(2), job.LeaseExpiresAt, PrivateBuffered.Transport);
        // The four responses are used in this order: a 409 not-ready reply with a 3-second
        // Retry-After header, the envelope, the ack reply, then a buffer_busy conflict. Extra is
        // inserted raw into the response header block, so it carries its own CRLF.
        using var server = new Server(new Response(409, "{\"error\":\"envelope_not_ready\"}", "application/json", "Retry-After: 3\r\n"), new Response(200, "synthetic.jwe.envelope", "application/jose"),
            Json(200, "{\"ok\":true}"), Json(409, "{\"error\":\"buffer_busy\"}"));
        using var api = server.Api();
        var waited = Stopwatch.StartNew();
        var envelope = await PrivateBuffered.Receive(api, descriptor, job, server.Token);
        assert(waited.Elapsed >= TimeSpan.FromSeconds(3), "buffered_not_ready_waits_the_service_retry_hint");
        // Exactly two requests mean one wait and one successful fetch, both for the same envelope
        // target with the device bearer token.
        assert(envelope == "synthetic.jwe.envelope" && server.Requests.Count == 2 && server.Requests.All(r => r.Target == $"/v2/private/agent/jobs/{job.Id}/envelope"
            && r.Headers["Authorization"] == "Bearer synthetic-device"), "buffered_waits_until_ready_then_returns_envelope_unread");
        var spool = Path.Combine(directory, "spool.pdf"); var durable = false;
        // The callback reads the spool file when the ack is about to be sent. durable is true only
        // if the bytes were already on disk before acknowledgement.
        await PrivateBuffered.StoreAndAcknowledge(pdf, spool, t => { durable = File.ReadAllBytes(spool).SequenceEqual(pdf); return api.AcknowledgePrivateEnvelope(job, t); }, server.Token);
        assert(durable && server.Requests[2].Target.EndsWith("/envelope/ack") && Encoding.UTF8.GetString(server.Requests[2].Body).Contains(job.AttemptToken), "buffered_acknowledges_after_durable_spool");
        string? code = null;
        // The fourth queued response is a 409 with a different code. A total of four requests
        // shows that Receive fails at once instead of waiting and retrying.
        try { await PrivateBuffered.Receive(api, descriptor, job, server.Token); } catch (ApiException e) { code = e.BackendErrorCode; }
        assert(code == "buffer_busy" && server.Requests.Count == 4, "buffered_other_conflict_fails_without_retry");

        // The name mixes accented Latin, a middle dot and CJK characters, so any non-UTF-8 step in
        // either direction would alter it.
        string name = "Imprimantă · 印刷";
        using (var metadata = new Server(Json(200, $"{{\"device_name\":\"{name}\"}}")))
        using (var metadataApi = metadata.Api())
        {
            // The fixture's converter writes the same JSON as raw bytes, and the server echoes it
            // back, so both directions can be compared with one string.
            var answer = await metadataApi.Post<JsonElement>("/v1/agent/heartbeat", new Utf8MetadataFixture(), metadata.Token);
            assert(Encoding.UTF8.GetString(metadata.Requests[0].Body) == $"{{\"device_name\":\"{name}\"}}" && metadata.Requests[0].Headers["Content-Type"].Contains("charset=utf-8")
                && answer.GetProperty("device_name").GetString() == name, "buffered_utf8_metadata_arrives_intact_both_ways");
        }
        // This builds an Api whose in-process Handler returns a body of the given length. It
        // reports the exception Receive throws, or null if it returns. The 10-second guard caps
        // each call.
        async Task<Exception?> Body(long length, DateTimeOffset expires)
        {
            using var synthetic = new Api(new Settings { Origin = "http://127.0.0.1:9", IsolatedTestMode = true, DeviceToken = "synthetic-device" },
                new Handler(() => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new SyntheticStream(length)) }));
            using var guard = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try { await PrivateBuffered.Receive(synthetic, descriptor with { ExpiresAt = expires }, job, guard.Token); return null; } catch (Exception e) { return e; }
        }
        // A 30,000,001-byte body must end in InvalidDataException, not a returned envelope.
        assert(await Body(30_000_001, descriptor.ExpiresAt) is InvalidDataException, "buffered_oversized_envelope_cut_off");
        var stalled = Stopwatch.StartNew();
        // A length of -1 makes the body stall forever. Cancellation must come from the 2-second
        // ticket expiry, and an elapsed time under 10 seconds shows it was not the guard token
        // that fired.
        assert(await Body(-1, DateTimeOffset.UtcNow.AddSeconds(2)) is OperationCanceledException && stalled.Elapsed < TimeSpan.FromSeconds(10), "buffered_stalled_envelope_cut_off_at_descriptor_expiry");

        await ReconcileTests(directory, assert);
    }

    // Finished statuses of this device that the service has not acknowledged are sent again; a transient failure only defers its entry.
    private static async Task ReconcileTests(string directory, Action<bool, string> assert)
    {
        // One 503 is followed by three 200 replies. The assertions show that only the first two
        // are consumed.
        using var server = new Server(Json(503, "{\"error\":\"unavailable\"}"), Json(200, "{\"ok\":true}"), Json(200, "{\"ok\":true}"), Json(200, "{\"ok\":true}"));
        var storage = new Storage(Path.Combine(directory, "reconcile"), true);
        var settings = new Settings { Origin = server.Origin, IsolatedTestMode = true, DeviceToken = "synthetic-device", DeviceId = "this-device" };
        // Each entry gets a fresh random PrivateAttemptId and an attempt token derived from its
        // id.
        JournalEntry Entry(string id, string device, string status) => new() { Id = id, DeviceId = device, Status = status, AttemptToken = "token-" + id, IsPrivate = true, PrivateAttemptId = Guid.NewGuid().ToString("D") };
        // There are two entries for this device and one for another device. The 503 is meant to
        // hit "deferred" and the 200 to hit "finished".
        storage.SaveJournal([Entry("deferred", "this-device", "submitted"), Entry("foreign", "other-device", "failed"), Entry("finished", "this-device", "failed")]);
        using var agent = new Agent(storage, settings);
        // After two passes there are only two requests in total. The second pass therefore sends
        // neither the acknowledged entry nor the one deferred by the 503.
        await agent.ReconcileDiagnostic();
        await agent.ReconcileDiagnostic();
        var journal = storage.LoadJournal().ToDictionary(e => e.Id);
        assert(server.Requests.Count == 2 && server.Requests[1].Target == "/v2/private/agent/jobs/finished/status" && JsonDocument.Parse(server.Requests[1].Body).RootElement.GetProperty("status").GetString() == "failed"
            && journal["finished"].Acknowledged, "reconcile_sends_own_unacknowledged_status_and_marks_it");
        assert(server.Requests.All(r => !r.Target.Contains("foreign")) && !journal["foreign"].Acknowledged, "reconcile_skips_other_device_entries");
        assert(server.Requests[0].Target == "/v2/private/agent/jobs/deferred/status" && !journal["deferred"].Acknowledged, "reconcile_transient_failure_defers_entry_and_continues");
    }

    /// <summary>
    /// Every request gets a fresh result from answer, whatever its method or target.
    /// </summary>
    private sealed class Handler(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(answer());
    }

    private static Response Json(int status, string body) => new(status, body, "application/json");

    /// <summary>
    /// The converter writes pre-encoded UTF-8 bytes with WriteRawValue, so the serializer's default
    /// escaping of non-ASCII characters cannot change what goes on the wire.
    /// </summary>
    [JsonConverter(typeof(Utf8MetadataFixtureConverter))]
    private sealed class Utf8MetadataFixture;

    private sealed class Utf8MetadataFixtureConverter : JsonConverter<Utf8MetadataFixture>
    {
        /// <summary>
        /// The fixture is only ever serialized, so reading is refused.
        /// </summary>
        public override Utf8MetadataFixture Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => throw new NotSupportedException();

        public override void Write(Utf8JsonWriter writer, Utf8MetadataFixture value, JsonSerializerOptions options) => writer.WriteRawValue("{\"device_name\":\"Imprimantă · 印刷\"}"u8);
    }

    private sealed record Response(int Status, string Body, string Type = "application/octet-stream", string Extra = "");
    private sealed record Request(string Method, string Target, Dictionary<string, string> Headers, byte[] Body);

    /// <summary>
    /// Each queued response serves exactly one connection, and that connection is closed after the
    /// reply. Once the queue is used up, no further connections are accepted.
    /// </summary>
    private sealed class Server : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port. The chosen port is read back into
        /// Origin.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// The 15-second lifetime cancels pending accepts and reads, so a test that stops sending
        /// cannot hang.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new(TimeSpan.FromSeconds(15));
        internal string Origin { get; }
        internal CancellationToken Token => lifetime.Token;
        /// <summary>
        /// The background task appends to this list. Tests read it only after the awaited client
        /// call that produced each request.
        /// </summary>
        internal readonly List<Request> Requests = [];
        internal Task Completion { get; }
        internal Api Api() => new(new Settings { Origin = Origin, IsolatedTestMode = true, DeviceToken = "synthetic-device" });

        internal Server(params Response[] responses)
        {
            listener.Start(); Origin = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            Completion = Task.Run(async () =>
            {
                try
                {
                    foreach (var response in responses)
                    {
                        using var connection = await listener.AcceptTcpClientAsync(Token);
                        await using var stream = connection.GetStream();
                        using var headerBytes = new MemoryStream();
                        var one = new byte[1];
                        // Headers are read one byte at a time until CRLF CRLF, so no body bytes
                        // are consumed. The loop gives up at 32 KiB or when the connection closes
                        // early.
                        do
                        {
                            if (await stream.ReadAsync(one, Token) == 0 || headerBytes.Length >= 32 * 1024) throw new IOException("synthetic request");
                            headerBytes.WriteByte(one[0]);
                        } while (!Encoding.ASCII.GetString(headerBytes.GetBuffer(), 0, (int)headerBytes.Length).EndsWith("\r\n\r\n", StringComparison.Ordinal));
                        var lines = Encoding.ASCII.GetString(headerBytes.GetBuffer(), 0, (int)headerBytes.Length).Split("\r\n"); var first = lines[0].Split(' ');
                        // Header names are matched case-insensitively and split at the first colon
                        // only. Lines without a colon, such as the blank terminator, are skipped.
                        var headers = lines.Skip(1).Where(l => l.Contains(':')).Select(l => l.Split(':', 2)).ToDictionary(p => p[0], p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
                        // Without Content-Length, and not chunked, the body is taken as empty.
                        var count = headers.TryGetValue("Content-Length", out var rawLength) ? int.Parse(rawLength) : 0;
                        var chunked = headers.GetValueOrDefault("Transfer-Encoding") == "chunked";
                        using var receivedBody = new MemoryStream();
                        // For Content-Length the loop runs once. For chunked bodies each pass
                        // reads a hex size line, so "1a" reads 26 bytes. The total is capped at 64
                        // KiB.
                        do
                        {
                            if (chunked) count = Convert.ToInt32(await ReadLine(stream, Token), 16);
                            if (count < 0 || receivedBody.Length + count > 64 * 1024) throw new IOException("synthetic request bound");
                            // A zero-size chunk ends the body, and the line read after it consumes
                            // the final empty line.
                            if (count == 0) { if (chunked) await ReadLine(stream, Token); break; }
                        var chunk = new byte[count]; await stream.ReadExactlyAsync(chunk, Token); receivedBody.Write(chunk);
                            if (chunked) await ReadLine(stream, Token);
                        } while (chunked);
                        // The request is recorded before the reply is written, so a client that
                        // has its response already sees its request in Requests.
                        Requests.Add(new(first[0], first[1], headers, receivedBody.ToArray()));
                        var encoded = Encoding.UTF8.GetBytes(response.Body);
                        // Content-Length counts UTF-8 bytes, not characters, so non-ASCII bodies
                        // are framed correctly.
                        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {response.Status} Synthetic\r\nContent-Type: {response.Type}\r\nContent-Length: {encoded.Length}\r\n{response.Extra}Connection: close\r\n\r\n"), Token);
                        await stream.WriteAsync(encoded, Token);
                        await stream.FlushAsync(Token);
                    }
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            });
        }

        /// <summary>
        /// Reads up to and including LF, at most 128 bytes, and returns the text with trailing CR
        /// and LF removed.
        /// </summary>
        private static async Task<string> ReadLine(Stream stream, CancellationToken token)
        {
            using MemoryStream bytes = new(); var one = new byte[1];
            do { if (await stream.ReadAsync(one, token) == 0 || bytes.Length >= 128) throw new IOException("synthetic chunk framing"); bytes.WriteByte(one[0]); } while (one[0] != '\n');
            return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r', '\n');
        }
        /// <summary>
        /// Cancelling and stopping the listener first releases any pending accept. Waiting on
        /// Completion then surfaces background faults, and the token source is disposed only after
        /// the task no longer uses it.
        /// </summary>
        public void Dispose() { lifetime.Cancel(); listener.Stop(); Completion.GetAwaiter().GetResult(); lifetime.Dispose(); }
    }

    /// <summary>
    /// A negative remaining count makes every read wait until cancellation. Otherwise the stream
    /// yields 'A' bytes until the count is used up. For example, with 5 left and a 16-byte buffer,
    /// one read returns 5 and the next returns 0, which is end of stream.
    /// </summary>
    private sealed class SyntheticStream(long remaining) : Stream
    {
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (remaining < 0) { await Task.Delay(-1, cancellationToken); return 0; }
            var count = (int)Math.Min(buffer.Length, remaining); buffer.Span[..count].Fill((byte)'A'); remaining -= count; return count;
        }
        /// <summary>
        /// Only the asynchronous Memory overload of ReadAsync is implemented, and the synchronous
        /// read path throws.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Flush() => throw new NotSupportedException(); public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException(); public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
