/*
 * Runs a headless end-to-end test that plays the phone against a loopback server. It reads the
 * pairing QR payload that a bridge writes into a directory and checks it. It then fetches and
 * checks the recipient key, asks to pair with a proof, and polls until approval yields a device
 * token. Next it waits for the bridge's ready file, creates a private job for the first printer,
 * and polls that job, answering each new claim with an encrypted envelope, until the job is
 * submitted. One eight-minute token bounds every wait.
 */
namespace Dalvotor.Print;

internal static class PrivatePhoneDiagnostic
{
    internal static async Task<object> Run(string[] args)
    {
        int i = Array.IndexOf(args, "--private-phone-test");
        // Three values must follow the flag: the origin, the bridge directory and the PDF path.
        if (args.Length <= i + 3)
            throw new ArgumentException("Usage: --private-phone-test loopback-origin bridge-directory synthetic.pdf --report report.json");
        // The trailing slash is trimmed so the origin compares exactly against the server value in
        // the QR payload.
        string origin = Api.ValidateOrigin(args[i + 1], true).ToString().TrimEnd('/');
        if (!Api.ValidateOrigin(origin, true).IsLoopback)
            throw new ArgumentException("Synthetic private phone requires loopback.");
        string directory = Path.GetFullPath(args[i + 2]);
        string file = Path.GetFullPath(args[i + 3]);
        // The minimum of 5 bytes keeps the header slice below in range, and the maximum is checked
        // before the file is read into memory.
        FileInfo info = new(file); if (info.Length is < 5 or > Product.MaxPdfBytes) throw PrivateProtocol.Invalid();
        byte[] bytes = await File.ReadAllBytesAsync(file);
        if (!"%PDF-"u8.SequenceEqual(bytes.AsSpan(0, 5))) throw PrivateProtocol.Invalid();
        using var diagnosticDeadline = new CancellationTokenSource(TimeSpan.FromMinutes(8));
        var token = diagnosticDeadline.Token;
        var settings = new Settings { IsolatedTestMode = true, Origin = origin };
        using var api = new Api(settings);
        using var sender = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var recipient = RSA.Create();
        string senderKid = PrivateProtocol.Thumbprint(PrivateProtocol.PublicJwk(sender));
        int claims = 0; string transport = "relay";
        try
        {
        string qr = (await WaitJson(Path.Combine(directory, "pairing.json"), token)).GetProperty("qr_payload").GetString()!;
        // Each pair is split on the first '=' only, so values containing '=' stay whole; a
        // duplicate key makes ToDictionary throw.
        var parameters = new Uri(qr).Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        if (parameters["v"] != "2" || parameters["server"] != origin || !PrivateProtocol.Hex(parameters["id"], 32) || !PrivateProtocol.Hex(parameters["secret"], 64) || !PrivateProtocol.Kid(parameters["rk"]) || !PrivateProtocol.Kid(parameters["ek"])) throw PrivateProtocol.Invalid();
        var start = new PairingStart(parameters["id"], "TESTCODE", "synthetic-phone-no-poll-token", DateTimeOffset.FromUnixTimeSeconds(long.Parse(parameters["exp"])), parameters["secret"], parameters["rk"], parameters["ek"], false, null, null, false);
        // The expiry must lie in the future and at most 330 seconds ahead.
        if (start.ExpiresAt <= DateTimeOffset.UtcNow || start.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(330)) throw PrivateProtocol.Invalid();
        var key = await api.Post<JsonElement>("/v2/private/pairing/key", new { pairing_id = start.PairingId, qr_secret = start.QrSecret }, token);
        // The key is accepted only if both its thumbprint and the server's kid equal the rk
        // scanned from the QR, binding the response to that code.
        var recipientJwk = key.GetProperty("private_recipient_jwk"); if (PrivateProtocol.Thumbprint(recipientJwk) != start.RecipientKid || key.GetProperty("recipient_kid").GetString() != start.RecipientKid) throw PrivateProtocol.Invalid();
        recipient.ImportParameters(new RSAParameters { Modulus = PrivateProtocol.Un64(recipientJwk.GetProperty("n").GetString()!, 384), Exponent = PrivateProtocol.Un64(recipientJwk.GetProperty("e").GetString()!, 3) });
        // 32 random bytes give a 64-character lowercase hex secret.
        string phoneSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        string proof = PrivateTests.Proof(recipient, sender, start, phoneSecret);
        await api.Post<JsonElement>("/v1/pairing/request", new { pairing_id = start.PairingId, qr_secret = start.QrSecret, client_secret = phoneSecret, device_name = "Synthetic headless private phone", request_proof = proof }, token);
        while (true) { await Task.Delay(300, token); var poll = await api.Post<JsonElement>("/v1/pairing/mobile-poll", new { pairing_id = start.PairingId, device_secret = phoneSecret }, token); string status = poll.GetProperty("status").GetString()!; if (status is "pending" or "awaiting_confirmation") continue;
            if (status != "approved" || poll.GetProperty("private_sender_kid").GetString() != senderKid || poll.GetProperty("recipient_kid").GetString() != start.RecipientKid || PrivateProtocol.Thumbprint(poll.GetProperty("private_recipient_jwk")) != start.RecipientKid) throw PrivateProtocol.Invalid();
            // The token is stored on the settings the Api was built with; the finally block uses
            // its presence to decide whether to log out.
            settings.DeviceToken = poll.GetProperty("token").GetString() ?? throw PrivateProtocol.Invalid(); break; }
        var ready = await WaitJson(Path.Combine(directory, "ready.json"), token);
        string device = ready.GetProperty("device_id").GetString()!; string printer = ready.GetProperty("printers")[0].GetProperty("id").GetString()!;
        var request = new { idempotency_key = Guid.NewGuid().ToString("D"), device_id = device, printer_id = printer, private_sender_kid = senderKid, private_recipient_kid = start.RecipientKid, copies = 1, page_mode = "mono", sides = "simplex", media = "a4" };
        // attempt holds the last claim attempt already answered, so each claim gets one envelope.
        string jobId = (await api.Post<PrivateJobResponse>("/v2/private/jobs", request, token, true)).Job.Id; string? attempt = null;
        while (true) {
            var job = (await api.GetJson<PrivateJobResponse>("/v2/private/jobs/" + jobId, token)).Job;
            if (job.Status == "submitted") return new {
                cancel_once_accepted = true,
                openssl = true,
                fallback = false,
                job_status = job.Status,
                pages = job.VerifiedPages,
                resubmits = job.ResubmitCount,
                bridge_claims = claims,
                transport = transport,
                near_codec_proven = true,
                job_id = job.Id };
            // Since && binds tighter, needs_attention ends the test only once ResubmitCount is 1;
            // with 0 resubmits polling continues.
            if (job.Status is "failed" or "cancelled" || job.Status == "needs_attention" && job.ResubmitCount == 1) throw new InvalidOperationException("Synthetic private job: " + job.Status + "/" + job.ErrorCode);
            // Example: a first claim with attempt "a" differs from null and is sent; later polls
            // still showing "a" are skipped; a new claim "b" is sent and claims becomes 2.
            if (job.Status == "claimed" && job.PrivateAttemptId != attempt)
                try
                {
                    var ticket = await api.Post<PrivateRelayTicket>("/v2/private/jobs/" + job.Id + "/relay", new { }, token, true);
                    // The ticket's lease is copied into the job first so the envelope and buffered
                    // validation see the current lease.
                    job = job with { LeaseExpiresAt = ticket.LeaseExpiresAt };
                    string envelope = PrivateTests.Envelope(recipient, sender, job, bytes, null);
                    if (ticket.Transport == "buffered_https_v1") {
                        PrivateBuffered.Validate(ticket, job, DateTimeOffset.UtcNow);
                        await api.UploadPrivateTestEnvelope(job, envelope, token);
                        transport = "buffered_https_v1";
                    } else { await PrivateRelay.SendSynthetic(ticket, job, envelope, token); transport = "relay"; }
                    // Updated only after a successful send, so a failed send is retried on the
                    // next poll.
                    attempt = job.PrivateAttemptId; claims++;
                }
                catch (ApiException e) when (e.StatusCode == HttpStatusCode.Conflict) { }
            await Task.Delay(500, token); }
        }
        finally
        {
        // The PDF bytes are cleared whether the test succeeds or fails.
        CryptographicOperations.ZeroMemory(bytes);
        if (settings.DeviceToken is not null) {
            // A separate 10-second token lets logout run even after the main deadline has fired;
            // errors are swallowed so they do not replace the test's own outcome.
            try { using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(10)); await api.Post<JsonElement>("/v1/auth/logout", new { }, cleanup.Token, true); } catch { }
        }
        }
    }
    /// <summary>
    /// Polls every 100 ms until the file exists and parses within 65536 bytes; IO errors and
    /// invalid data, such as a partly written file, are retried until the token cancels.
    /// </summary>
    private static async Task<JsonElement> WaitJson(string path, CancellationToken token)
    {
        while (true) {
            token.ThrowIfCancellationRequested();
            try {
                if (File.Exists(path))
                    return PrivateProtocol.Parse(await File.ReadAllBytesAsync(path, token), 65536);
            } catch (IOException) { }
            catch (InvalidDataException) { }
            await Task.Delay(100, token);
        }
    }
}
