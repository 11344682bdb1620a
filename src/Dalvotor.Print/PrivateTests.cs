/*
 * Self-checks for the private print path. Each run generates throwaway RSA-3072 recipient and
 * P-256 sender keys. From them it builds pairing sessions, encrypted enrollment proofs, signed
 * manifests and encrypted document envelopes through PrivateProtocol. It then checks that the
 * genuine fixture is accepted and that each variant altered in one respect is rejected. Run drives
 * the sequence and reports every outcome through the caller's assert callback under a distinct
 * label, then hands the same directory to the identity and recovery checks. Export writes an
 * interop vector that Run reads back, and Import re-verifies such a vector end to end.
 */
using System.Buffers.Binary;
using System.Text;

namespace Dalvotor.Print;

// Private v1 cryptographic/manifest/storage tests. Test-only generated keys are used; no value here is a
// production key, relay origin authorization, or cloud control action.
static class PrivateTests
{
    /// <summary>
    /// The expiry is five minutes ahead, so enrollment checked six minutes later must fail. Without
    /// a kid argument, a placeholder kid is used. Every call draws a fresh random 32-byte
    /// enrollment secret, so two sessions never share one.
    /// </summary>
    internal static PairingStart Session(string? kid = null) => new(new string('a', 32), "TESTCODE", new string('b', 64),
        DateTimeOffset.UtcNow.AddMinutes(5), new string('c', 64), kid ?? PrivateProtocol.B64(new byte[32]),
        PrivateProtocol.B64(RandomNumberGenerator.GetBytes(32)), false, null, null, false);
    /// <summary>
    /// Signs the pairing proof with the sender key as a compact JWT typed qri-pair-proof+jwt. The
    /// ASCII bytes of that JWT are then encrypted to the recipient RSA key under the recipient kid
    /// as a qri-pair+jwe. Enrollment later decrypts this and compares each bound field against the
    /// session and the pending status.
    /// </summary>
    internal static string Proof(RSA recipient, ECDsa sender, PairingStart session, string nonce)
    {
        // The proof ties the request id, client nonce, recipient kid and QR enrollment secret to
        // the sender's public JWK. Changing any of these in the session passed to Enrollment must
        // make verification fail. The expiry is carried as Unix seconds.
        var proof = new { typ = "qri-pair-v1", request_id = session.PairingId, client_nonce = nonce,
            recipient_kid = session.RecipientKid, enrollment_secret = session.EnrollmentSecret,
            sender_jwk = PrivateProtocol.PublicJwk(sender), expires_at = session.ExpiresAt.ToUnixTimeSeconds() };
        return PrivateProtocol.Encrypt(Encoding.ASCII.GetBytes(PrivateProtocol.Sign(proof, sender, "qri-pair-proof+jwt")),
            recipient, session.RecipientKid, "qri-pair+jwe");
    }
    /// <summary>
    /// Mimics a server status awaiting confirmation. It carries the encrypted proof and the
    /// lowercase hex SHA-256 of the client nonce, which Enrollment compares against the nonce
    /// inside the proof.
    /// </summary>
    internal static PairingStatus Pending(RSA rsa, ECDsa sender, PairingStart session)
    {
        // This is the same 64-character nonce that Export writes as client_nonce, so Import can
        // recompute a matching hash.
        var nonce = new string('e', 64);
        return new PairingStatus("awaiting_confirmation", null, null, new string('d', 32), "Synthetic phone", "004281", null, false,
            Proof(rsa, sender, session, nonce), Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(nonce))).ToLowerInvariant(), session.RecipientKid);
    }
    /// <summary>
    /// Builds a claimed job with one mono, simplex, A4 copy. It gets fresh GUID attempt and
    /// idempotency identifiers, a lease five minutes ahead and a resubmit count of zero. The
    /// receiver argument is the recipient kid and the sender argument is the pinned sender kid.
    /// </summary>
    internal static PrivateJob Job(string receiver, string sender) => new(new string('1', 32), Guid.NewGuid().ToString("D"), "claimed",
        new string('2', 32), new string('3', 32), new string('4', 32), sender, receiver, 1,
        "mono", "simplex", "a4", Guid.NewGuid().ToString("D"), null, null, "synthetic-printer", "synthetic-attempt-token",
        DateTimeOffset.UtcNow.AddMinutes(5), 0);
    /// <summary>
    /// Copies every job field that Document is expected to bind, adds the document name, byte
    /// length and lowercase hex SHA-256 of the PDF, and sets expires_at to the lease expiry in Unix
    /// seconds. The result is a mutable dictionary, so callers can overwrite single entries to
    /// build invalid manifests.
    /// </summary>
    internal static Dictionary<string, object> Manifest(PrivateJob job, byte[] pdf) => new()
    {
        ["purpose"] = "qri-print-v1", ["job_id"] = job.Id, ["private_attempt_id"] = job.PrivateAttemptId,
        ["idempotency_key"] = job.IdempotencyKey, ["installation_id"] = job.InstallationId, ["device_id"] = job.DeviceId,
        ["printer_id"] = job.PrinterId, ["recipient_kid"] = job.RecipientKid, ["sender_kid"] = job.SenderKid,
        ["copies"] = job.Copies, ["color"] = job.Color, ["duplex"] = job.Duplex, ["paper"] = job.Paper,
        ["document_name"] = "SYNTHETIC private.pdf", ["document_size"] = pdf.Length,
        ["document_sha256"] = Convert.ToHexString(SHA256.HashData(pdf)).ToLowerInvariant(), ["expires_at"] = job.LeaseExpiresAt.ToUnixTimeSeconds()
    };
    /// <summary>
    /// Signs the manifest, or the override when one is given, as qri-print-manifest+jwt. The
    /// plaintext frame is the ASCII magic QRP1, then a 4-byte big-endian JWT length, then the JWT,
    /// then the PDF. Example: a 500-byte JWT and a 40-byte PDF give a 548-byte buffer, with the
    /// length at offsets 4–7, the JWT at 8–507 and the PDF from 508.
    /// </summary>
    internal static string Envelope(RSA rsa, ECDsa sender, PrivateJob job, byte[] pdf, Dictionary<string, object>? manifest = null)
    {
        var jwt = Encoding.ASCII.GetBytes(PrivateProtocol.Sign(manifest ?? Manifest(job, pdf), sender, "qri-print-manifest+jwt"));
        var plain = new byte[8 + jwt.Length + pdf.Length]; "QRP1"u8.CopyTo(plain);
        BinaryPrimitives.WriteUInt32BigEndian(plain.AsSpan(4), (uint)jwt.Length);
        jwt.CopyTo(plain, 8); pdf.CopyTo(plain, 8 + jwt.Length);
        // The finally block wipes the plaintext frame whether Encrypt returns or throws, so this
        // array does not keep the PDF and manifest after the call.
        try { return PrivateProtocol.Encrypt(plain, rsa, job.RecipientKid, "qri-print+jwe"); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    internal static void Run(string directory, Action<bool, string> assert)
    {
        // The manual ticket checks run first with the same assert callback. If one of them throws,
        // the private checks never run.
        ManualTicketTests.Run(assert);
        // The key is 3072 bits because Thumbprint refuses a 2048-bit RSA key, as checked further
        // down.
        using var rsa = RSA.Create(3072);
        using var sender = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var recipientJwk = PrivateProtocol.PublicJwk(rsa); var senderJwk = PrivateProtocol.PublicJwk(sender);
        // Each kid is the thumbprint of a public JWK, and Kid must accept both as canonically
        // formatted.
        var kid = PrivateProtocol.Thumbprint(recipientJwk); var senderKid = PrivateProtocol.Thumbprint(senderJwk);
        assert(PrivateProtocol.Kid(kid) && PrivateProtocol.Kid(senderKid), "private_rfc7638_keys_have_canonical_thumbprints");
        // Only InvalidDataException, CryptographicException and FormatException count as a
        // rejection. An action that returns normally records a failed assertion. Any other
        // exception escapes and aborts Run.
        void Reject(Action action, string name) { var rejected = false; try { action(); } catch (Exception ex) when (ex is InvalidDataException or CryptographicException or FormatException) { rejected = true; } assert(rejected, "private_" + name); }
        // A repeated member name must fail parsing both at the top level and inside a nested
        // object. The second argument is the size bound passed to Parse.
        Reject(() => PrivateProtocol.Parse("{\"a\":1,\"a\":2}"u8.ToArray(), 100), "duplicate_json_rejected");
        Reject(() => PrivateProtocol.Parse("{\"a\":{\"k\":1,\"k\":2}}"u8.ToArray(), 100), "nested_duplicate_json_rejected");
        // Base64 must be unpadded and canonical. "AQ==" carries padding. "AR" decodes to one byte
        // but leaves nonzero bits in its last character, since R is 010001 and only 01 is used.
        Reject(() => PrivateProtocol.Un64("AQ==", 32), "padded_base64_rejected");
        Reject(() => PrivateProtocol.Un64("AR", 32), "noncanonical_base64_rejected");
        // This JWK copies the sender's public coordinates but adds a private member d, and
        // Thumbprint must refuse it rather than ignore the extra member.
        var maliciousKey = JsonSerializer.SerializeToElement(new { kty = "EC", crv = "P-256", x = senderJwk.GetProperty("x").GetString(), y = senderJwk.GetProperty("y").GetString(), d = "secret" });
        Reject(() => PrivateProtocol.Thumbprint(maliciousKey), "private_jwk_members_rejected");
        using var weak = RSA.Create(2048); Reject(() => PrivateProtocol.Thumbprint(PrivateProtocol.PublicJwk(weak)), "rsa2048_rejected");
        var session = Session(kid);
        var pending = Pending(rsa, sender, session);
        // Decrypting and verifying the proof yields the sender's public JWK. Its thumbprint must
        // equal the sender kid computed directly from the key.
        var enrollment = PrivateProtocol.Enrollment(pending.PrivateEnrollment, rsa, kid, session, pending, DateTimeOffset.UtcNow);
        assert(PrivateProtocol.Thumbprint(enrollment) == senderKid, "private_enrollment_decrypts_and_verifies_self_signature");
        // Each of the next four calls changes exactly one input: the enrollment secret, the nonce
        // hash, the pairing id, or a clock six minutes on, which is past the session's five-minute
        // expiry.
        Reject(() => PrivateProtocol.Enrollment(pending.PrivateEnrollment, rsa, kid, session with { EnrollmentSecret = PrivateProtocol.B64(new byte[32]) }, pending, DateTimeOffset.UtcNow), "enrollment_requires_qr_only_secret");
        Reject(() => PrivateProtocol.Enrollment(pending.PrivateEnrollment, rsa, kid, session, pending with { NonceHash = new string('0', 64) }, DateTimeOffset.UtcNow), "enrollment_requires_server_nonce_hash");
        Reject(() => PrivateProtocol.Enrollment(pending.PrivateEnrollment, rsa, kid, session with { PairingId = new string('9', 32) }, pending, DateTimeOffset.UtcNow), "enrollment_bound_to_pairing");
        Reject(() => PrivateProtocol.Enrollment(pending.PrivateEnrollment, rsa, kid, session, pending, DateTimeOffset.UtcNow.AddMinutes(6)), "enrollment_expiry_enforced");
        // The QR payload is built once here and inspected below.
        var qr = PairingCoordinator.QrPayload("https://vendor.example", session, false);
        // ManualPairingCode shows nothing unless ManualReady is set with a code. A ready code is
        // grouped in fours, so "ABCDEFGH7284" becomes "ABCD EFGH 7284".
        assert(MainForm.ManualPairingCode(session) == "" && MainForm.ManualPairingCode(null) == "", "private_ui_hides_nonfunctional_legacy_manual_code");
        assert(MainForm.ManualPairingCode(session with { ManualReady = true, ManualCode = "ABCDEFGH7284" }) == "ABCD EFGH 7284", "private_ui_shows_only_ready_encrypted_code");
        // A session with neither recipient kid nor enrollment secret is treated as legacy and
        // shows the plain code after the "Cod: " prefix.
        assert(MainForm.ManualPairingCode(session with { RecipientKid = null, EnrollmentSecret = null }) == "Cod: TESTCODE", "legacy_only_manual_code_remains_separate_from_private_pairing");
        // The version 2 QR must pin the recipient kid as rk and carry the enrollment secret as ek,
        // while the poll token never appears in it.
        assert(qr.Contains("v=2&") && qr.Contains("&rk=" + kid) && qr.Contains("&ek=" + session.EnrollmentSecret) && !qr.Contains(session.PollToken), "private_qrv2_pins_key_and_separate_secret_not_poll_credential");
        // Without an enrollment secret, QrPayload must throw instead of emitting a payload without
        // ek.
        Reject(() => PairingCoordinator.QrPayload("https://vendor.example", session with { EnrollmentSecret = null }, false), "legacy_qr_cannot_silently_downgrade");
        var job = Job(kid, senderKid);
        var pdf = "%PDF-1.4\nSYNTHETIC CRYPTO FIXTURE ONLY\n%%EOF"u8.ToArray();
        // The pinned template hash is compared by Matches. Only this exact hash with both count
        // arguments equal to 1 qualifies; a count of 2 or an all-zero hash does not.
        const string pinnedWelcomeSha = "4ac8355532f2de445f3389e4e6a5506d0977ea023f8eb391dfdca2a87fd9af5d";
        assert(WelcomeTestPage.Matches(pinnedWelcomeSha, 1, 1) && !WelcomeTestPage.Matches(pinnedWelcomeSha, 2, 1) &&
            !WelcomeTestPage.Matches(pinnedWelcomeSha, 1, 2) && !WelcomeTestPage.Matches(new string('0', 64), 1, 1),
            "welcome_quota_exemption_only_exact_single_template");
        // An ordinary PDF must get exactly four authorization entries, namely attempt token,
        // attempt id, verified pages and copies, and no template hash.
        var ordinaryAuth = WelcomeTestPage.Authorization(job, pdf, 1);
        assert(!ordinaryAuth.ContainsKey("welcome_template_sha256") && ordinaryAuth.Count == 4 && (string)ordinaryAuth["attempt_token"] == job.AttemptToken &&
            (string)ordinaryAuth["private_attempt_id"] == job.PrivateAttemptId && (int)ordinaryAuth["verified_pages"] == 1 && (int)ordinaryAuth["copies"] == job.Copies,
            "welcome_ordinary_pdf_keeps_exact_authorization_without_exemption_or_document_metadata");
        var encrypted = Envelope(rsa, sender, job, pdf);
        // The using block disposes the verified document as soon as its bytes and name have been
        // compared.
        using (var verified = PrivateProtocol.Document(encrypted, rsa, kid, senderJwk, job, DateTimeOffset.UtcNow)) assert(verified.Bytes.SequenceEqual(pdf) && verified.Name == "SYNTHETIC private.pdf", "private_jwe_binary_frame_and_pinned_manifest_roundtrip");
        // In a compact JWE the fifth dot-separated field is the authentication tag. Replacing it
        // with 16 zero bytes must make AES-GCM decryption fail.
        var parts = encrypted.Split('.'); parts[4] = PrivateProtocol.B64(new byte[16]);
        Reject(() => PrivateProtocol.Document(string.Join('.', parts), rsa, kid, senderJwk, job, DateTimeOffset.UtcNow), "tampered_gcm_tag_rejected");
        // Each alternate job differs from the sealed manifest in exactly one bound field. Document
        // must therefore reject all ten even though the envelope itself is intact.
        PrivateJob[] alternates = { job with { Id = new string('a', 32) }, job with { PrivateAttemptId = Guid.NewGuid().ToString("D") }, job with { IdempotencyKey = Guid.NewGuid().ToString("D") },
            job with { InstallationId = new string('a', 32) }, job with { DeviceId = new string('a', 32) }, job with { PrinterId = new string('a', 32) },
            job with { Copies = 2 }, job with { Color = "color" }, job with { Duplex = "short_edge" }, job with { Paper = "letter" } };
        // A random six-character suffix keeps the label distinct for each alternate.
        foreach (var alternate in alternates) Reject(() => PrivateProtocol.Document(encrypted, rsa, kid, senderJwk, alternate, DateTimeOffset.UtcNow), "manifest_binds_metadata_" + Guid.NewGuid().ToString("N")[..6]);
        // Six minutes on, the clock is past the five-minute lease the manifest was sealed with.
        Reject(() => PrivateProtocol.Document(encrypted, rsa, kid, senderJwk, job, DateTimeOffset.UtcNow.AddMinutes(6)), "document_expired_before_authorization_rejected");
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The envelope was signed by the original sender, so verifying it against another P-256
        // key must fail.
        Reject(() => PrivateProtocol.Document(encrypted, rsa, kid, PrivateProtocol.PublicJwk(other), job, DateTimeOffset.UtcNow), "unpinned_sender_rejected");
        // Each dictionary holds exactly one override. The label relies on this through Single,
        // which would throw if a dictionary held zero or several keys.
        Dictionary<string, object>[] invalidManifests =
        {
            new() { ["document_size"] = pdf.Length + 1 }, new() { ["document_sha256"] = new string('0', 64) },
            new() { ["document_name"] = "../name.pdf" }, new() { ["document_name"] = "evil\nname.pdf" },
            new() { ["expires_at"] = job.LeaseExpiresAt.ToUnixTimeSeconds() + 1 }, new() { ["unapproved_field"] = "value" }
        };
        // Each bad envelope is correctly encrypted and signed by the pinned sender, so only the
        // manifest content checks can reject it.
        foreach (var changes in invalidManifests) { var m = Manifest(job, pdf); foreach (var change in changes) m[change.Key] = change.Value; var bad = Envelope(rsa, sender, job, pdf, m); Reject(() => PrivateProtocol.Document(bad, rsa, kid, senderJwk, job, DateTimeOffset.UtcNow), "manifest_strict_" + changes.Keys.Single()); }
        // The first header uses RSA-OAEP instead of RSA-OAEP-256. The second is otherwise valid
        // but adds a zip member. The two JSON lengths differ, which keeps the labels unique.
        string[] badHeaders = { "{\"alg\":\"RSA-OAEP\",\"enc\":\"A256GCM\",\"kid\":\"" + kid + "\",\"typ\":\"qri-print+jwe\"}",
            "{\"alg\":\"RSA-OAEP-256\",\"enc\":\"A256GCM\",\"kid\":\"" + kid + "\",\"typ\":\"qri-print+jwe\",\"zip\":\"DEF\"}" };
        // Field 0 of the compact JWE is the protected header, and here it is replaced with the
        // altered JSON.
        foreach (var headerJson in badHeaders) { var fields=encrypted.Split('.');fields[0]=PrivateProtocol.B64(Encoding.UTF8.GetBytes(headerJson));Reject(() => PrivateProtocol.Document(string.Join('.', fields), rsa, kid, senderJwk, job, DateTimeOffset.UtcNow), "header_allowlist_" + headerJson.Length); }
        // Relay ticket is short-lived; the validated private attempt lease alone defines the PDF bound below.
        var ticket = new PrivateRelayTicket("wss://relay.vendor.example/v1/relay", "synthetic-ticket", job.Id, job.PrivateAttemptId,
            DateTimeOffset.UtcNow.AddSeconds(60), job.LeaseExpiresAt);
        // Validate returns the relay URI, and with isolated mode off its host must be the fixed
        // relay host.
        assert(PrivateRelay.Validate(ticket, job, false, DateTimeOffset.UtcNow).Host == "relay.vendor.example", "private_relay_fixed_production_origin");
        // The rejected URLs use, in turn, a different host, a non-default port, a query string,
        // plain ws to loopback with isolated mode off, and user info.
        string[] badRelays = { "wss://attacker.invalid/v1/relay", "wss://relay.vendor.example:444/v1/relay", "wss://relay.vendor.example/v1/relay?token=secret", "ws://127.0.0.1:9999/v1/relay", "wss://user@relay.vendor.example/v1/relay" };
        foreach (var bad in badRelays) Reject(() => PrivateRelay.Validate(ticket with { RelayUrl = bad }, job, false, DateTimeOffset.UtcNow), "relay_untrusted_url_" + bad.Length);
        // The same loopback ws URL is accepted only when the isolated-mode argument is true.
        assert(PrivateRelay.Validate(ticket with { RelayUrl = "ws://127.0.0.1:9999/v1/relay" }, job, true, DateTimeOffset.UtcNow).IsLoopback, "private_relay_loopback_only_explicit_isolated_mode");
        Reject(() => PrivateRelay.Validate(ticket with { PrivateAttemptId = Guid.NewGuid().ToString("D") }, job, false, DateTimeOffset.UtcNow), "relay_ticket_attempt_binding");
        // A ticket expiry three minutes out is refused, while the 60-second expiry above passes.
        Reject(() => PrivateRelay.Validate(ticket with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(3) }, job, false, DateTimeOffset.UtcNow), "relay_ticket_lifetime_bound");
        // The ticket's lease must not extend past the job's lease, and a default (unset) lease is
        // refused outright.
        Reject(() => PrivateRelay.Validate(ticket with { LeaseExpiresAt = job.LeaseExpiresAt.AddSeconds(1) }, job, false, DateTimeOffset.UtcNow), "relay_claim_lease_binding");
        Reject(() => PrivateRelay.Validate(ticket with { LeaseExpiresAt = default }, job, false, DateTimeOffset.UtcNow), "relay_requires_explicit_attempt_lease");
        // The manifest expiry must come from the attempt lease, which here lies after the ticket
        // expiry.
        assert(ticket.ExpiresAt < ticket.LeaseExpiresAt && Manifest(job, pdf)["expires_at"].Equals(ticket.LeaseExpiresAt.ToUnixTimeSeconds()),
            "private_manifest_uses_attempt_lease_not_short_relay_ticket");
        // Export throws if the file already exists, so Run needs a directory without a previous
        // vector.
        var vectorPath = Path.Combine(directory, "private-interop-vector.json"); Export(vectorPath);
        var pinned = JsonDocument.Parse(File.ReadAllBytes(vectorPath)).RootElement.GetProperty("pinned_sender");
        // The exported pinned sender must hash to the kid stored beside it.
        assert(PrivateProtocol.Thumbprint(pinned.GetProperty("jwk")) == pinned.GetProperty("kid").GetString(), "private_interop_vector_pins_sender_key_under_its_kid");
        IdentityTests(directory, assert, Reject);
        RecoveryTests(directory, job, assert);
    }

    // DPAPI identity store
    static void IdentityTests(string directory, Action<bool, string> assert, Action<Action, string> reject)
    {
        // The storage directory is per test. Settings start in isolated mode, and PrivateIdentity
        // writes the recipient kid into stored settings.
        var storage = new Storage(Path.Combine(directory, "private-identity"), true); var settings = new Settings{IsolatedTestMode=true};
        string privateKid;
        using (var identity = new PrivateIdentity(storage, settings))
        {
            privateKid = identity.Kid; var marker = storage.LoadSettings().PrivacyRecipientKid;
            // The key file is read as UTF-8 and must not contain the text PRIVATE, so key material
            // must not appear there as plain labelled text.
            assert(marker == privateKid && !Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(storage.DirectoryPath, "private-identity.dpapi"))).Contains("PRIVATE"), "private_identity_and_key_marker_persist_dpapi");
            using var sender = ECDsa.Create(ECCurve.NamedCurves.nistP256); var session = Session(privateKid); var pending = Pending(identity.Key, sender, session);
            // Stage stores the sender pin from the pending proof before any approval, so the pin
            // is durable even if approval arrives after a restart.
            identity.Stage(session, pending); var senderKid = PrivateProtocol.Thumbprint(PrivateProtocol.PublicJwk(sender));
            assert(identity.PendingKid(session.PairingId, pending.RequestId) == senderKid, "private_sender_pin_durable_before_approval");
            var approved = new PairingStatus("approved", new string('2', 32), "synthetic-token", pending.RequestId, null, null, null, false, null, null, null, new string('4', 32), senderKid, identity.PublicJwk, privateKid);
            // Complete runs twice with the same approval. A second call must not fail or duplicate
            // the mapping, which is then looked up by device, installation and sender kid.
            identity.Complete(session.PairingId, pending.RequestId, approved); identity.Complete(session.PairingId, pending.RequestId, approved);
            assert(PrivateProtocol.Thumbprint(identity.Sender(approved.DeviceId, approved.InstallationId, senderKid)) == senderKid, "private_approved_mapping_idempotent_and_installation_scoped");
            // Pair many phones now; cleanup must not touch approved mappings and must retain the pin of the active pairing session.
            var store = storage.ReadPrivate<PrivateIdentityState>();
            for (var i = 0; i < 70; i++) store.Pending.Add(new PendingPrivatePin(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), senderKid, PrivateProtocol.PublicJwk(sender), session.ExpiresAt));
            storage.WritePrivate(store); identity.KeepPendingSession(session.PairingId);
            var cleaned = storage.ReadPrivate<PrivateIdentityState>();
            assert(cleaned.Pending.Count == 1 && cleaned.Pending[0].PairingId == session.PairingId && cleaned.Phones.Count == 1, "private_pending_cleanup_preserves_active_recovery_and_unlimited_phone_pins");
            // A lookup under another device id with the same installation and kid must fail, as
            // must completing with a mismatched sender kid.
            reject(() => identity.Sender(new string('9', 32), approved.InstallationId, senderKid), "sender_pin_never_crosses_device");
            reject(() => identity.Complete(session.PairingId, pending.RequestId, approved with { PrivateSenderKid = privateKid }), "approved_key_mismatch_rejected");
            identity.Revoke(approved.DeviceId, approved.InstallationId);
            // After Revoke, the pin for that device and installation can no longer be used.
            reject(() => identity.Sender(approved.DeviceId, approved.InstallationId, senderKid), "revoked_phone_pin_not_usable");
        }
        // Reloading with the persisted settings must load the same key, so the kid stays
        // unchanged.
        using (var reloaded = new PrivateIdentity(storage, storage.LoadSettings())) assert(reloaded.Kid == privateKid, "private_key_survives_restart_without_rotation");
        var keyFile = Path.Combine(storage.DirectoryPath, "private-identity.dpapi"); File.Delete(keyFile);
        // With the key file deleted but the kid marker still in settings, construction must throw.
        // Afterwards the file must still be absent, so no new key was silently generated.
        reject(() => { using var missing = new PrivateIdentity(storage, storage.LoadSettings()); }, "key_marker_missing_file_fails_closed");
        assert(!File.Exists(keyFile), "private_missing_key_never_regenerated");
    }

    static void RecoveryTests(string directory, PrivateJob job, Action<bool, string> assert)
    {
        // Each status gets its own storage directory. Constructing the Agent recovers the journal:
        // submitted stays submitted, the three statuses after the permission request become
        // needs_attention, and receiving and prepared become retry.
        foreach (var status in new[] { "receiving", "prepared", "permission_requested", "spooling", "submitted" })
        {
            var storage = new Storage(Path.Combine(directory, "private-recovery-" + status), true);
            var needsPermission = status is "permission_requested" or "spooling" or "submitted";
            var persisted = new JournalEntry { DeviceId = job.DeviceId, IsPrivate = true, Id = job.Id, AttemptToken = job.AttemptToken,
                PrivateAttemptId = job.PrivateAttemptId, Status = status, PermissionRequested = needsPermission };
            storage.SaveJournal([persisted]);
            using var agent = new Agent(storage, new Settings { IsolatedTestMode = true, DeviceId = job.DeviceId }, null, false);
            var retry = storage.LoadJournal().Single();
            assert(retry.Status == (status == "submitted" ? "submitted" : needsPermission ? "needs_attention" : "retry"), "private_restart_boundary_" + status);
            // The same attempt id is never received again, whatever the status.
            assert(!Agent.PrivateMayReceive(new[] { retry }, job), "private_same_attempt_never_replays_" + status);
            // A new attempt id is allowed only when no permission was requested. With a server
            // resubmit count of 1 it is allowed for every status except submitted.
            assert(Agent.PrivateMayReceive(new[] { retry }, job with { PrivateAttemptId = Guid.NewGuid().ToString("D") }) == !needsPermission,
                "private_new_attempt_only_before_permission_" + status);
            assert(Agent.PrivateMayReceive(new[] { retry }, job with { PrivateAttemptId = Guid.NewGuid().ToString("D"), ResubmitCount = 1 }) == (status != "submitted"),
                "private_one_uncertain_resubmission_requires_server_count_" + status);
        }
        // Both entries share the job id and have requested permission; one has already been
        // resubmitted once.
        var retried = new JournalEntry { IsPrivate = true, Id = job.Id, PrivateAttemptId = Guid.NewGuid().ToString("D"), PermissionRequested = true, PrivateResubmitCount = 0, Status = "needs_attention" };
        var repeated = new JournalEntry { IsPrivate = true, Id = job.Id, PrivateAttemptId = Guid.NewGuid().ToString("D"), PermissionRequested = true, PrivateResubmitCount = 1, Status = "needs_attention" };
        // Once an entry with a resubmit count of 1 exists, even a fresh attempt with a server
        // count of 1 is refused.
        assert(!Agent.PrivateMayReceive(new[] { retried, repeated }, job with { ResubmitCount = 1 }), "private_third_submission_forbidden_even_new_attempt");
        assert(!Agent.PrivateMayReceive(new[] { repeated }, job with { ResubmitCount = 1 }), "private_retried_permission_tombstone_alone_blocks_repeat");
        retried.DeviceId = job.DeviceId; retried.Status = "submitted";
        // A known submission is reported only for a submitted entry of the same device when the
        // job carries a resubmit count of 1 and verified pages. A count of 0 or null pages gives
        // false.
        assert(Agent.PrivateHasKnownSubmission(new[] { retried }, job with { ResubmitCount = 1, VerifiedPages = 2 }), "private_known_submitted_recovery_ack_skips_second_go");
        var duplicate = job with { ResubmitCount = 0, VerifiedPages = 2 };
        assert(!Agent.PrivateHasKnownSubmission(new[] { retried }, duplicate) && !Agent.PrivateHasKnownSubmission(new[] { retried }, job with { ResubmitCount = 1, VerifiedPages = null }),
            "private_known_success_ack_only_charged_recovery_claim");
    }
    /// <summary>
    /// Runs AuthorizeAndSubmit once for each boundary, injecting a failure at that point, and
    /// records the save, authorize and GO events in order. It then checks how many GO calls
    /// happened and that a second call on the same entry is refused.
    /// </summary>
    internal static async Task PermissionTests(Action<bool, string> assert)
    {
        var boundaries = new[] { "permission_save", "lost_authorize", "invalid_authorize", "spooling_save", "submit", "submitted_save", "complete" };
        foreach (var boundary in boundaries)
        {
            var entry = new JournalEntry { IsPrivate = true, Status = "prepared" };
            var events = new List<string>();
            var go = 0;
            try
            {
                // The save callback logs the status at each save and throws at the chosen status
                // to simulate a crash. Authorize either throws as a lost reply or returns an
                // authorization whose second flag is false for the invalid case.
                await Agent.AuthorizeAndSubmit(entry, 2,
                    () => { events.Add(entry.Status); if (boundary == "permission_save" && entry.Status == "permission_requested" ||
                        boundary == "spooling_save" && entry.Status == "spooling" || boundary == "submitted_save" && entry.Status == "submitted") throw new IOException("synthetic crash"); },
                    () => { events.Add("authorize"); if (boundary == "lost_authorize") throw new IOException("synthetic lost reply");
                        return Task.FromResult(new PrivateAuthorization(true, boundary != "invalid_authorize", "spooling")); },
                    () => { go++; events.Add("GO"); if (boundary == "submit") throw new IOException("synthetic uncertain OS handoff"); return Task.CompletedTask; },
                    CancellationToken.None);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException) { }
            // GO is reached only when both authorize and the spooling save succeed, which is true
            // for the submit, submitted_save and complete boundaries.
            var reachesGo = boundary is "submit" or "submitted_save" or "complete";
            assert(go == (reachesGo ? 1 : 0), "private_permission_boundary_go_count_" + boundary);
            // The first save must record permission_requested before authorize is called,
            // whichever boundary failed.
            assert(events[0] == "permission_requested" && entry.PermissionRequested, "private_permission_saved_before_http_" + boundary);
            if (reachesGo) assert(events.IndexOf("authorize") < events.IndexOf("spooling") && events.IndexOf("spooling") < events.IndexOf("GO"), "private_go_only_after_exact_permission_reply_" + boundary);
            var replayRejected = false;
            // Replaying the same entry must throw InvalidDataException without calling GO again,
            // so each attempt reaches GO at most once.
            try { await Agent.AuthorizeAndSubmit(entry, 2, () => { }, () => Task.FromResult(new PrivateAuthorization(true, true, "spooling")), () => { go++; return Task.CompletedTask; }, CancellationToken.None); }
            catch (InvalidDataException) { replayRejected = true; }
            assert(replayRejected && go == (reachesGo ? 1 : 0), "private_same_attempt_never_replays_after_boundary_" + boundary);
        }
        // Page counts of 0 and 201 must be refused before authorize is called, while 2 pages pass
        // in the loop above.
        foreach (var pages in new[] { 0, 201 })
        {
            var requests = 0; var rejected = false;
            try { await Agent.AuthorizeAndSubmit(new JournalEntry { Status = "prepared" }, pages, () => { }, () => { requests++; return Task.FromResult(new PrivateAuthorization(true, true, "spooling")); }, () => Task.CompletedTask, CancellationToken.None); }
            catch (InvalidDataException) { rejected = true; }
            assert(rejected && requests == 0, "private_local_page_bound_precedes_quota_request_" + pages);
        }
    }
    /// <summary>
    /// Writes a JSON vector with freshly generated keys. It includes both private keys as base64
    /// PKCS#8 marked synthetic_only, plus the QR payload, session, pending status, job, encrypted
    /// enrollment and document envelope. Nothing is written if the target already exists.
    /// </summary>
    internal static object Export(string path)
    {
        // The full path is resolved first, so the existence check and the returned path refer to
        // the same absolute file.
        path = Path.GetFullPath(path);
        if (File.Exists(path)) throw new IOException("Synthetic vector output already exists.");
        using var recipient = RSA.Create(3072); using var sender = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var recipientJwk = PrivateProtocol.PublicJwk(recipient); var kid = PrivateProtocol.Thumbprint(recipientJwk);
        var senderJwk = PrivateProtocol.PublicJwk(sender); var session = Session(kid); var pending = Pending(recipient, sender, session);
        var job = Job(kid, PrivateProtocol.Thumbprint(senderJwk));
        var pdf = "%PDF-1.4\nSYNTHETIC INTEROP ONLY\n%%EOF"u8.ToArray();
        var vector = new { synthetic_only = true, recipient_private_pkcs8 = Convert.ToBase64String(recipient.ExportPkcs8PrivateKey()),
            sender_private_pkcs8 = Convert.ToBase64String(sender.ExportPkcs8PrivateKey()), recipient_jwk = recipientJwk,
            recipient_kid = kid, sender_jwk = senderJwk, sender_kid = job.SenderKid, qr_payload = PairingCoordinator.QrPayload("https://vendor.example", session, false),
            client_nonce = new string('e', 64), session, pending, job, print_metadata = new { job.IdempotencyKey, document_name = "SYNTHETIC private.pdf",
                document_sha256 = Convert.ToHexString(SHA256.HashData(pdf)).ToLowerInvariant(), target = new { device_id = job.DeviceId, printer_id = job.PrinterId },
                options = new { settings = new { copies = job.Copies, paper = job.Paper, color = job.Color, duplex = job.Duplex } } }, pinned_sender = new { installation_id = job.InstallationId, phone_fingerprint = kid, kid = job.SenderKid, jwk = senderJwk },
            enrollment = pending.PrivateEnrollment, document_envelope = Envelope(recipient, sender, job, pdf), pdf_base64 = Convert.ToBase64String(pdf), expires_at = job.LeaseExpiresAt.ToUnixTimeSeconds() };
        // Returns a small status object rather than the vector, which holds private keys.
        File.WriteAllText(path, JsonSerializer.Serialize(vector, Product.Json)); return new { ok = true, path, synthetic_only = true };
    }
    /// <summary>
    /// Rebuilds the session from the QR query and recomputes the nonce hash. It then decrypts the
    /// enrollment to obtain the sender JWK and uses that JWK as the pin when opening the document
    /// envelope. It succeeds only if the decrypted bytes equal pdf_base64. Because it checks
    /// against the current time, the vector must be imported within the five-minute session and
    /// lease windows.
    /// </summary>
    internal static object Import(string path)
    {
        // The file length is checked before anything is read, so files over 1,000,000 bytes are
        // refused without loading them.
        if (new FileInfo(path).Length > 1_000_000) throw PrivateProtocol.Invalid();
        var root = PrivateProtocol.Parse(File.ReadAllBytes(path), 1_000_000);
        using var recipient = RSA.Create();
        recipient.ImportPkcs8PrivateKey(Convert.FromBase64String(root.GetProperty("recipient_private_pkcs8").GetString()!), out _);
        // Each query pair is split at its first '=' and the value is unescaped. A repeated
        // parameter name makes ToDictionary throw, and a pair without '=' fails on the missing
        // value.
        var qr = new Uri(root.GetProperty("qr_payload").GetString()!); var q = qr.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        var session = new PairingStart(q["id"], "TESTCODE", "test-only", DateTimeOffset.FromUnixTimeSeconds(long.Parse(q["exp"])), q["secret"], q["rk"], q["ek"], false, null, null, false);
        var nonce = root.GetProperty("client_nonce").GetString()!;
        var pending = new PairingStatus("awaiting_confirmation", null, null, new string('d', 32), "Synthetic fixture", "123456",
            null, false, root.GetProperty("enrollment").GetString()!, Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(nonce))).ToLowerInvariant(), session.RecipientKid);
        // The deserialized job's lease is replaced with the vector's expires_at in Unix seconds,
        // matching the expiry the manifest was sealed with.
        var job = JsonSerializer.Deserialize<PrivateJob>(root.GetProperty("job"), Product.Json)! with { LeaseExpiresAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("expires_at").GetInt64()) };
        var enrollment = PrivateProtocol.Enrollment(root.GetProperty("enrollment").GetString()!, recipient, session.RecipientKid, session, pending, DateTimeOffset.UtcNow);
        using var doc = PrivateProtocol.Document(root.GetProperty("document_envelope").GetString()!, recipient, session.RecipientKid, enrollment, job, DateTimeOffset.UtcNow);
        if (!doc.Bytes.SequenceEqual(Convert.FromBase64String(root.GetProperty("pdf_base64").GetString()!))) throw PrivateProtocol.Invalid();
        return new { ok = true, qr = true, welcome_exemption = true, private_print = true, pdf_bytes = doc.Bytes.Length };
    }
}
