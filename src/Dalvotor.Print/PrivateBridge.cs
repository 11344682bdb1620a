/*
 * Runs a loopback-only end-to-end test of the private print bridge, receives buffered private
 * envelopes, and keeps a stored RSA recipient key plus pinned phone sender keys. The diagnostic
 * pairs through PairingFlow, writes pairing.json for an outside driver, publishes a test printer,
 * then polls the agent for one private job until it reaches a final state, and checks the spool
 * file and the server's job record. PrivateBuffered checks a relay descriptor against the job's
 * id, attempt and lease both before and after fetching the envelope, and writes the spool bytes
 * before acknowledging. PrivateIdentity re-reads and rewrites its state through Storage under one
 * static lock: Stage records pending pins, Complete turns them into phone pins, and Sender looks
 * those up.
 */
namespace Dalvotor.Print;

internal static class PrivateBridgeDiagnostic {
    /// <summary>
    /// The two arguments after the flag are the origin and the output directory. The anonymous
    /// object returned is the report.
    /// </summary>
    internal static async Task<object> Run(string[] args) {
        var i=Array.IndexOf(args,"--private-bridge-test");
        if(args.Length<=i+2) throw new ArgumentException("Usage: --private-bridge-test loopback-origin fresh-output-directory --report report.json");
        // The origin is normalised by ValidateOrigin and loses any trailing slash. It is then
        // validated again so the loopback check applies to the exact string given to Settings.
        var origin=Api.ValidateOrigin(args[i+1],true).ToString().TrimEnd('/');
        if(!Api.ValidateOrigin(origin,true).IsLoopback) throw new ArgumentException("Private bridge is loopback-only.");
        var directory=Path.GetFullPath(args[i+2]);
        // Refusing an existing directory keeps spool output, pairing data and state from an
        // earlier run out of this one.
        if(Directory.Exists(directory)) throw new IOException("Use a new isolated output directory.");
        Directory.CreateDirectory(directory);
        var output=Path.Combine(directory,"synthetic-windows-spooled.pdf");
        var pairingPath=Path.Combine(directory,"pairing.json");
        var settings=new Settings { IsolatedTestMode=true, Origin=origin, DeviceName="Synthetic private Windows bridge" };
        var storage=new Storage(Path.Combine(directory,"state"),true);
        using var api=new Api(settings);
        using var agent=new Agent(storage,settings,output,true);
        var coordinator=new PairingCoordinator(api,settings,storage);
        // Pairing counts as done once a device token exists. Pairing errors are logged rather than
        // thrown.
        using var flow=new PairingFlow(coordinator,() => !string.IsNullOrEmpty(settings.DeviceToken), error => storage.Log("private_bridge_pairing",null,error));
        // One eight-minute budget covers pairing and the job wait. Every delay and call below uses
        // t, so a timeout surfaces as a cancellation exception and the finally block still cleans
        // up.
        using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(8)); var t=timeout.Token;
        try {
            flow.SetVisible(true); flow.Start();
            while(flow.View.Session==null) await Task.Delay(100,t);
            var session=flow.View.Session!;
            // pairing.json is written only after a session exists. It carries the QR payload for
            // the driver and is deleted in finally.
            await File.WriteAllTextAsync(pairingPath,JsonSerializer.Serialize(new { qr_payload=PairingCoordinator.QrPayload(origin,session,true), expiresAt=session.ExpiresAt, ready=true },Product.Json),t);
            while(string.IsNullOrEmpty(settings.DeviceToken) || flow.View.Session!=null) await Task.Delay(100,t);
            await flow.Stop();
            await agent.PublishTestPrinter(api,t);
            var bootstrap=await api.GetJson<PrinterDefaultResponse>("/v1/printers/default",t);
            // spoolerExecuted is false here because no job has run yet.
            await File.WriteAllTextAsync(Path.Combine(directory,"ready.json"),JsonSerializer.Serialize(new { deviceId=settings.DeviceId, printers=bootstrap.Printers, spoolerExecuted=false, ready=true },Product.Json),t);
            var heartbeat=DateTimeOffset.UtcNow; JournalEntry? entry;
            do {
                // The test printer is republished about every 20 seconds. With roughly 1-second
                // iterations, a publish at 0s is repeated near 21s.
                if(DateTimeOffset.UtcNow-heartbeat>TimeSpan.FromSeconds(20)) { await agent.PublishTestPrinter(api,t); heartbeat=DateTimeOffset.UtcNow; }
                entry=await agent.TryRunOnePrivateTest(api,t);
                // Polling continues when there is no job, when the status is retry, or when the
                // status is needs_attention with zero resubmits. needs_attention with one or more
                // resubmits, or any other status, ends the loop.
                if(entry is null || entry.Status=="retry" || (entry.Status=="needs_attention" && entry.PrivateResubmitCount==0)) await Task.Delay(1000,t);
            } while(entry is null || entry.Status=="retry" || (entry.Status=="needs_attention" && entry.PrivateResubmitCount==0));
            // Only a submitted and acknowledged entry counts as success.
            if(entry.Status!="submitted" || !entry.Acknowledged) throw new InvalidOperationException("Private bridge result: "+entry.Status+"/"+entry.ErrorCode);
            // A spool file under 5 bytes is treated as missing.
            if(!File.Exists(output) || new FileInfo(output).Length<5) throw new IOException("Synthetic spool output is missing.");
            var remote=await api.GetJson<PrivateJobResponse>("/v2/private/agent/jobs/"+entry.Id,t);
            // Prepare parses the spool so the report can give a page count.
            using var prepared=await PdfPrinter.Prepare(output,storage.CacheDirectory,t);
            return new { ready=true, product=Product.Version, api=true, script=true, state=entry.Status, acknowledged=entry.Acknowledged, jobId=entry.Id, attemptId=entry.PrivateAttemptId, resubmits=entry.PrivateResubmitCount, remote=remote.Job.Status, verifiedPages=remote.Job.VerifiedPages, spool=output, pages=prepared.Pages.Count, bytes=new FileInfo(output).Length, spoolerExecuted=true, processAttestationReceived=false };
        } finally {
            // This Stop also covers paths that threw before the Stop inside the try block.
            await flow.Stop();
            if(File.Exists(pairingPath)) File.Delete(pairingPath);
            // The disconnect uses its own 10-second token because t may already be cancelled. A
            // failure is only logged.
            if(!string.IsNullOrEmpty(settings.DeviceToken)) try {
                using var c=new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await api.Post<JsonElement>("/v1/agent/disconnect",new { },c.Token);
            } catch { storage.Log("private_bridge_cleanup_pending"); }
        }
    }
}

internal static class PrivateBuffered {
    internal const string Transport="buffered_https_v1";

    /// <summary>
    /// The descriptor must name the buffered transport with no relay URL or ticket, match the job's
    /// id, attempt and lease, and be unexpired. Its expiry must not pass the lease, and the lease
    /// may be at most 6 minutes ahead. For example, a lease at now+5min with expiry at now+4min
    /// passes, while a lease at now+7min fails.
    /// </summary>
    internal static void Validate(PrivateRelayTicket descriptor,PrivateJob job,DateTimeOffset now) {
        if(descriptor.Transport!=Transport
            || descriptor.RelayUrl is not null || descriptor.Ticket is not null
            || descriptor.JobId!=job.Id || descriptor.PrivateAttemptId!=job.PrivateAttemptId
            || descriptor.ExpiresAt<=now || descriptor.ExpiresAt>descriptor.LeaseExpiresAt
            || descriptor.LeaseExpiresAt!=job.LeaseExpiresAt
            || descriptor.LeaseExpiresAt>now.AddMinutes(6))
            throw PrivateProtocol.Invalid();
    }

    // Poll the API until the envelope is ready, the descriptor expires, or
    // cancellation; the wait between not-ready responses follows the server's
    // retry hint, clamped to 2..125 seconds.
    internal static async Task<string> Receive(Api api,PrivateRelayTicket descriptor,PrivateJob job,CancellationToken token) {
        Validate(descriptor,job,DateTimeOffset.UtcNow);
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);
        // The deadline is the smaller of 125 seconds and the time left before expiry. An expiry 40
        // seconds away gives a 40-second deadline.
        var remaining=Math.Min(125,(descriptor.ExpiresAt-DateTimeOffset.UtcNow).TotalSeconds);
        if(remaining<=0) throw PrivateProtocol.Invalid();
        deadline.CancelAfter(TimeSpan.FromSeconds(remaining));
        while(true) try {
            var envelope=await api.GetPrivateEnvelope(job,deadline.Token);
            // Validating again after the fetch rejects an envelope that arrived after the
            // descriptor expired.
            Validate(descriptor,job,DateTimeOffset.UtcNow);
            return envelope;
        } catch(ApiException e) when(e.StatusCode==HttpStatusCode.Conflict && e.BackendErrorCode=="envelope_not_ready") {
            // A missing hint becomes 2 seconds, and 300 is clamped to 125. The delay observes the
            // deadline, so the wait ends by cancellation once the deadline passes. Any other
            // ApiException propagates.
            await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(e.RetryAfterSeconds ?? 2,2,125)),deadline.Token);
        }
    }

    // Write-then-acknowledge: the acknowledgement runs strictly after the
    // spool file is durable.
    internal static async Task StoreAndAcknowledge(
        byte[] pdf,string path,
        Func<CancellationToken,Task> acknowledge,
        CancellationToken token) {
        // CreateNew throws if the path exists, so an existing spool file is never overwritten.
        await using(var file=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough|FileOptions.Asynchronous)) {
            await file.WriteAsync(pdf,token);
            await file.FlushAsync(token);
            // Flush(true) forces operating-system buffers to disk before the acknowledgement.
            file.Flush(flushToDisk:true);
        }
        // Cancellation after the write skips the acknowledgement and leaves the file in place.
        token.ThrowIfCancellationRequested();
        await acknowledge(token);
    }
}

/// <summary>
/// Persisted state holds the base64 PKCS#8 key, its kid, pending pins and paired phones.
/// </summary>
internal sealed class PrivateIdentityState {
    public string PrivateKey { get; set; }="";
    public string RecipientKid { get; set; }="";
    public List<PendingPrivatePin> Pending { get; set; }=new();
    public List<PrivatePhonePin> Phones { get; set; }=new();
}
/// <summary>
/// A pending pin is keyed by pairing and request id.
/// </summary>
internal sealed record PendingPrivatePin(string PairingId,string RequestId,string SenderKid,JsonElement SenderJwk,DateTimeOffset ExpiresAt);
/// <summary>
/// A phone pin is keyed by device and installation id.
/// </summary>
internal sealed record PrivatePhonePin(string DeviceId,string InstallationId,string SenderKid,JsonElement SenderJwk);
internal sealed class PrivateIdentity:IDisposable {
    private readonly Storage storage;
    internal RSA Key { get; }
    internal JsonElement PublicJwk { get; }
    internal string Kid { get; }
    internal PrivateIdentity(Storage storage,Settings settings) {
        this.storage=storage;
        lock(Sync) {
            var state=storage.ReadPrivate<PrivateIdentityState>();
            if(state is null) {
                // A configured kid without stored state means the state was
                // deleted or reset while the config survived — fail closed
                // instead of re-pairing anonymously.
                if(settings.PrivacyRecipientKid is not null) throw PrivateProtocol.Invalid();
                // A 3072-bit key is generated, and its kid is the thumbprint of its public JWK.
                using var generated=RSA.Create(3072);
                // The raw private key bytes are zeroed once they are base64-encoded.
                var pkcs8=generated.ExportPkcs8PrivateKey();
                try {
                    state=new PrivateIdentityState { PrivateKey=Convert.ToBase64String(pkcs8), RecipientKid=PrivateProtocol.Thumbprint(PrivateProtocol.PublicJwk(generated)) };
                    storage.WritePrivate(state);
                } finally { CryptographicOperations.ZeroMemory(pkcs8); }
            }
            Key=RSA.Create();
            try {
                var pkcs8=Convert.FromBase64String(state.PrivateKey);
                // The bytes read must equal the buffer length, so trailing data is rejected.
                try { Key.ImportPkcs8PrivateKey(pkcs8,out var read); if(read!=pkcs8.Length) throw PrivateProtocol.Invalid(); } finally { CryptographicOperations.ZeroMemory(pkcs8); }
                PublicJwk=PrivateProtocol.PublicJwk(Key); Kid=PrivateProtocol.Thumbprint(PublicJwk);
                // Both the stored kid and any configured kid must match the loaded key.
                if(state.RecipientKid!=Kid || (settings.PrivacyRecipientKid is not null && settings.PrivacyRecipientKid!=Kid)) throw PrivateProtocol.Invalid();
                // The pin is recorded once and only ever enforced after that:
                // once pinned, no response can change it, and an unconfigured
                // later request cannot silently remove the binding either.
                if(settings.PrivacyRecipientKid is null) { settings.PrivacyRecipientKid=Kid; storage.SaveSettings(settings); }
            } catch { Key.Dispose(); throw; }
        }
    }
    /// <summary>
    /// State is re-read on each call. A kid mismatch means the stored state no longer belongs to
    /// this key.
    /// </summary>
    private PrivateIdentityState Load() {
        var state=storage.ReadPrivate<PrivateIdentityState>() ?? throw PrivateProtocol.Invalid();
        if(state.RecipientKid!=Kid) throw PrivateProtocol.Invalid();
        return state;
    }
    internal void Stage(PairingStart session,PairingStatus status) {
        // Both ids must pass PrivateProtocol.Hex with 32.
        if(!PrivateProtocol.Hex(session.PairingId,32) || !PrivateProtocol.Hex(status.RequestId,32) || status.PrivateEnrollment is null) throw PrivateProtocol.Invalid();
        // Enrollment runs outside the lock and yields the phone's sender JWK.
        var senderJwk=PrivateProtocol.Enrollment(status.PrivateEnrollment,Key,Kid,session,status,DateTimeOffset.UtcNow);
        var pin=new PendingPrivatePin(session.PairingId,status.RequestId,PrivateProtocol.Thumbprint(senderJwk),senderJwk,session.ExpiresAt);
        lock(Sync) {
            // Repeating the same pairing and request with the same sender kid adds nothing. A
            // different kid is rejected.
            var state=Load(); var existing=state.Pending.SingleOrDefault(p=>p.PairingId==pin.PairingId && p.RequestId==pin.RequestId);
            if(existing is not null && existing.SenderKid!=pin.SenderKid) throw PrivateProtocol.Invalid();
            // Pins that expired more than a day ago are pruned before the cap is checked.
            state.Pending.RemoveAll(p=>p.ExpiresAt<DateTimeOffset.UtcNow.AddDays(-1));
            // At most 64 pending pins are kept; a 65th new pin is rejected.
            if(existing is null) { if(state.Pending.Count>=64) throw PrivateProtocol.Invalid(); state.Pending.Add(pin); }
            storage.WritePrivate(state);
        }
    }
    internal string PendingKid(string pairingId,string requestId) {
        lock(Sync) return Load().Pending.SingleOrDefault(p=>p.PairingId==pairingId && p.RequestId==requestId)?.SenderKid ?? throw PrivateProtocol.Invalid();
    }
    internal void KeepPendingSession(string pairingId) {
        // Drops unfinished local sessions of other pairings, but never the pin
        // of the given session, so its completion proof can still be verified.
        lock(Sync) { var state=Load();
            if(state.Pending.RemoveAll(p=>p.PairingId!=pairingId)>0) storage.WritePrivate(state); }
    }
    internal void Complete(string pairingId,string requestId,PairingStatus result) {
        // The result must echo the request id, and its recipient JWK must hash to this key's kid.
        if(result.RequestId!=requestId || !PrivateProtocol.Hex(result.InstallationId,32) || !PrivateProtocol.Hex(result.DeviceId,32)
            || result.RecipientKid!=Kid || result.PrivateRecipientJwk is not { } recipient || PrivateProtocol.Thumbprint(recipient)!=Kid)
            throw PrivateProtocol.Invalid();
        lock(Sync) { var state=Load(); var pin=state.Pending.SingleOrDefault(p=>p.PairingId==pairingId && p.RequestId==requestId) ?? throw PrivateProtocol.Invalid();
            if(pin.SenderKid!=result.PrivateSenderKid) throw PrivateProtocol.Invalid();
            var phone=state.Phones.SingleOrDefault(p=>p.DeviceId==result.DeviceId && p.InstallationId==result.InstallationId);
            // A known phone with a different sender kid is rejected. The same kid adds nothing but
            // still rewrites state.
            if(phone is not null && phone.SenderKid!=pin.SenderKid) throw PrivateProtocol.Invalid();
            if(phone is null) state.Phones.Add(new(result.DeviceId,result.InstallationId,pin.SenderKid,pin.SenderJwk)); storage.WritePrivate(state); }
    }
    internal JsonElement Sender(string deviceId,string installationId,string senderKid) {
        lock(Sync) { var phone=Load().Phones.SingleOrDefault(p=>p.DeviceId==deviceId && p.InstallationId==installationId && p.SenderKid==senderKid) ?? throw PrivateProtocol.Invalid();
            // The thumbprint is recomputed from the stored JWK. Clone returns an element that does
            // not depend on the loaded state document.
            return PrivateProtocol.Thumbprint(phone.SenderJwk)==senderKid ? phone.SenderJwk.Clone() : throw PrivateProtocol.Invalid(); }
    }
    /// <summary>
    /// State is rewritten even when no phone matched.
    /// </summary>
    internal void Revoke(string deviceId,string installationId) { lock(Sync) { var state=Load(); state.Phones.RemoveAll(p=>p.DeviceId==deviceId && p.InstallationId==installationId); storage.WritePrivate(state); } }
    /// <summary>
    /// Being static, this lock is shared by every instance.
    /// </summary>
    private static readonly object Sync=new();
    public void Dispose()=>Key.Dispose();
}
