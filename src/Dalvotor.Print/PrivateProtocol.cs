/*
 * Implements the private print wire format: pairing requests and print envelopes arrive as compact
 * JWEs (RSA-OAEP-256 wrapping an AES-256-GCM key), and inside each one an ES256 JWT is checked
 * against a P-256 key. Enrollment decrypts a pairing request, verifies the self-signed proof
 * against the key that the proof carries, and returns that key. Document later decrypts a print
 * envelope, verifies its manifest with the pinned key, and binds every manifest field to a
 * PrivateJob that the caller has already checked with Validate. All parsing goes through the
 * strict helpers Un64, Parse, Str, Int and Exact, which throw the same InvalidDataException on any
 * deviation, and decrypted plaintext and content keys are zeroed after use.
 */
using System.Buffers.Text;
using System.Text;

namespace Dalvotor.Print;

internal sealed record PrivateJob(
    string Id, string IdempotencyKey, string Status, string DeviceId,
    string PrinterId, string InstallationId, string SenderKid, string RecipientKid,
    int Copies, string Color, string Duplex, string Paper, string PrivateAttemptId,
    int? VerifiedPages, string ErrorCode, string PrinterKey = "", string AttemptToken = "",
    DateTimeOffset LeaseExpiresAt = default, int ResubmitCount = 0) {
    /// <summary>
    /// Throws unless the claimed job belongs to this device and recipient and every field is well
    /// formed. Copies must be 1 to 99 and ResubmitCount 0 or 1. The lease must still be running but
    /// end no more than six minutes after now, so a lease of now plus 7 minutes is rejected.
    /// </summary>
    internal void Validate(string device, string recipient, DateTimeOffset now) {
        if (!PrivateProtocol.Hex(Id, 32) || !PrivateProtocol.Hex(DeviceId, 32) ||
            !PrivateProtocol.Hex(PrinterId, 32) || !PrivateProtocol.Hex(InstallationId, 32) ||
            !PrivateProtocol.Uuid(IdempotencyKey) || !PrivateProtocol.Uuid(PrivateAttemptId) ||
            !PrivateProtocol.Kid(SenderKid) || RecipientKid != recipient || DeviceId != device ||
            Status != "claimed" || string.IsNullOrWhiteSpace(AttemptToken) || AttemptToken.Length > 256 ||
            string.IsNullOrWhiteSpace(PrinterKey) || PrinterKey.Length > 256 || Copies is < 1 or > 99 ||
            ResubmitCount is < 0 or > 1 || Color is not ("mono" or "color") ||
            Duplex is not ("simplex" or "long_edge" or "short_edge") ||
            string.IsNullOrWhiteSpace(Paper) || Paper.Length > 64 ||
            LeaseExpiresAt <= now || LeaseExpiresAt > now.AddMinutes(6)) throw PrivateProtocol.Invalid();
    }
    /// <summary>
    /// Copies the job's print settings and takes the size from the verified bytes. DocumentId is
    /// left empty because the document comes from the decrypted envelope.
    /// </summary>
    internal ClaimedJob RenderJob(VerifiedPrivateDocument document) => new(
        Id, AttemptToken, DocumentId: "", document.Name, document.Sha256, document.Bytes.Length,
        PrinterKey, Copies, Color, Duplex, Paper, default);
}
internal sealed record PrivateClaimResponse(PrivateJob Job, int PollAfterSeconds);
internal sealed record PrivateJobResponse(PrivateJob Job);

internal sealed record PrivateAuthorization(bool Ok, bool Authorized, string Status);

internal sealed record VerifiedPrivateDocument(byte[] Bytes, string Name, string Sha256, DateTimeOffset ExpiresAt) : IDisposable {
    /// <summary>
    /// Zeroes the decrypted PDF in place, so Bytes must not be read after disposal.
    /// </summary>
    public void Dispose() => CryptographicOperations.ZeroMemory(Bytes);
}

// Private v1 wire: canonical base64url, duplicate-free JSON, RFC 7638 kids, ES256 JWTs inside compact JWE (RSA-OAEP-256 + A256GCM).
internal static class PrivateProtocol {
    /// <summary>
    /// Document requires the manifest to have exactly these members, no more and no fewer.
    /// </summary>
    static readonly string[] ManifestFields = { "purpose", "job_id", "private_attempt_id", "idempotency_key", "installation_id", "device_id",
        "printer_id", "recipient_kid", "sender_kid", "copies", "color", "duplex", "paper", "document_name", "document_size", "document_sha256", "expires_at" };
    internal static InvalidDataException Invalid() => new("Invalid private print data.");
    /// <summary>
    /// Only lowercase hex passes, so "ABCD" fails where "abcd" succeeds, and a null string fails
    /// the length test.
    /// </summary>
    internal static bool Hex(string s, int length) => s?.Length == length && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// The round trip through lowercase "D" format rejects braces, uppercase and other GUID
    /// spellings that TryParseExact would accept.
    /// </summary>
    internal static bool Uuid(string s) => Guid.TryParseExact(s, "D", out var g) && g.ToString("D") == s;
    /// <summary>
    /// A kid is 43 unpadded base64url characters that decode to exactly 32 bytes, the same form
    /// that Thumbprint produces from a SHA-256 hash.
    /// </summary>
    internal static bool Kid(string s) { try { return s?.Length == 43 && Un64(s, 32).Length == 32; } catch (InvalidDataException) { return false; } }
    internal static string B64(byte[] bytes) => Base64Url.EncodeToString(bytes);
    internal static byte[] Un64(string s, int max) {
        // (max*4+2)/3 is the unpadded base64url length of max bytes; for max 32 it is 130/3 = 43
        // characters, so oversized input is rejected before decoding.
        if (s is null || s.Length > (max * 4 + 2) / 3) throw Invalid();
        byte[] bytes; try { bytes = Base64Url.DecodeFromChars(s); } catch (FormatException) { throw Invalid(); }
        // Re-encoding must reproduce the input exactly, which rejects padding and nonzero unused
        // trailing bits, so each byte string has only one accepted spelling.
        return B64(bytes) == s ? bytes : throw Invalid();
    }
    internal static JsonElement Parse(byte[] json, int max) {
        if (json.Length > max) throw Invalid();
        // The root is cloned because the JsonDocument is disposed when the block ends. Unique runs
        // first because JsonDocument itself accepts repeated property names.
        try { using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 }); Unique(doc.RootElement); return doc.RootElement.Clone(); }
        catch (JsonException) { throw Invalid(); }
    }
    /// <summary>
    /// Recurses through arrays and objects and throws on any property name that repeats within one
    /// object, compared ordinally.
    /// </summary>
    static void Unique(JsonElement e) {
        if (e.ValueKind == JsonValueKind.Array) foreach (var item in e.EnumerateArray()) Unique(item);
        if (e.ValueKind != JsonValueKind.Object) return;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in e.EnumerateObject()) { if (!names.Add(p.Name)) throw Invalid(); Unique(p.Value); }
    }
    /// <summary>
    /// A JSON null or a number fails the ValueKind test, so the value must be a real string no
    /// longer than max characters.
    /// </summary>
    internal static string Str(JsonElement e, string name, int max) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { } s && s.Length <= max ? s : throw Invalid();
    /// <summary>
    /// TryGetInt64 rejects fractions and values outside the long range, so 1.5 or 1e30 throws.
    /// </summary>
    internal static long Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : throw Invalid();
    internal static void Exact(JsonElement e, string[] names) {
        // Together with Unique, a matching count and the presence of every name mean the object
        // has exactly this set of members.
        if (e.ValueKind != JsonValueKind.Object || e.EnumerateObject().Count() != names.Length || names.Any(n => !e.TryGetProperty(n, out _))) throw Invalid();
    }
    internal static JsonElement PublicJwk(RSA key) { var p = key.ExportParameters(false);
        // The members are declared in lexicographic order so that the serialized JWK matches the
        // RFC 7638 canonical member order.
        return JsonSerializer.SerializeToElement(new { e = B64(p.Exponent), kty = "RSA", n = B64(p.Modulus) }); }
    internal static JsonElement PublicJwk(ECDsa key) { var p = key.ExportParameters(false);
        return JsonSerializer.SerializeToElement(new { crv = "P-256", kty = "EC", x = B64(p.Q.X), y = B64(p.Q.Y) }); }
    /// <summary>
    /// Validates the JWK shape and returns the base64url SHA-256 of its RFC 7638 canonical JSON.
    /// Verify also calls it just to validate a key.
    /// </summary>
    internal static string Thumbprint(JsonElement jwk) {
        string canonical;
        if (Str(jwk, "kty", 8) == "RSA") {
            Exact(jwk, new[] { "e", "kty", "n" }); var n = Un64(Str(jwk, "n", 1024), 768); var e = Un64(Str(jwk, "e", 16), 8);
            // The modulus must be at least 384 bytes (3072 bits) and neither the modulus nor the
            // exponent may start with a zero byte.
            if (n.Length < 384 || n[0] == 0 || e.Length == 0 || e[0] == 0) throw Invalid();
            canonical = $"{{\"e\":\"{B64(e)}\",\"kty\":\"RSA\",\"n\":\"{B64(n)}\"}}";
        } else {
            Exact(jwk, new[] { "crv", "kty", "x", "y" });
            if (Str(jwk, "kty", 8) != "EC" || Str(jwk, "crv", 8) != "P-256" || Un64(Str(jwk, "x", 64), 32).Length != 32 || Un64(Str(jwk, "y", 64), 32).Length != 32) throw Invalid();
            // The x and y strings are reused as given, which is sound because Un64 has just proved
            // that they are canonical.
            canonical = $"{{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"{Str(jwk, "x", 64)}\",\"y\":\"{Str(jwk, "y", 64)}\"}}";
        }
        return B64(SHA256.HashData(Encoding.ASCII.GetBytes(canonical)));
    }
    internal static string Sign(object claims, ECDsa key, string typ) {
        // The header members are in declaration order, alg then typ, and the signing input is the
        // two base64url parts joined by a dot.
        var input = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", typ })) + "." + B64(JsonSerializer.SerializeToUtf8Bytes(claims));
        // .NET's SignData returns the fixed 64-byte r||s form that ES256 requires, which is the
        // length Verify demands.
        return input + "." + B64(key.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256));
    }
    internal static JsonElement Verify(string jwt, JsonElement jwk, string typ, int max) {
        // The length is checked before splitting, so an oversized token is never split or decoded.
        var parts = jwt.Length <= max ? jwt.Split('.') : throw Invalid(); if (parts.Length != 3) throw Invalid();
        var header = Parse(Un64(parts[0], 1024), 1024); Exact(header, new[] { "alg", "typ" });
        if (Str(header, "alg", 16) != "ES256" || Str(header, "typ", 64) != typ) throw Invalid();
        // The thumbprint itself is discarded; the call only rejects a malformed key before the kty
        // check limits it to EC.
        Thumbprint(jwk); if (Str(jwk, "kty", 8) != "EC") throw Invalid();
        using var key = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = Un64(Str(jwk, "x", 64), 32), Y = Un64(Str(jwk, "y", 64), 32) } });
        var signature = Un64(parts[2], 64);
        if (signature.Length != 64 || !key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, HashAlgorithmName.SHA256)) throw Invalid();
        // The payload is decoded and parsed only after the signature has verified.
        return Parse(Un64(parts[1], max), max);
    }
    internal static string Encrypt(byte[] plain, RSA recipient, string kid, string typ) {
        var header = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RSA-OAEP-256", enc = "A256GCM", kid, typ }));
        var cek = RandomNumberGenerator.GetBytes(32); var iv = RandomNumberGenerator.GetBytes(12); var cipher = new byte[plain.Length]; var tag = new byte[16];
        // The ASCII header is the GCM additional data, so altering the protected header breaks the
        // tag.
        try { using var gcm = new AesGcm(cek, 16); gcm.Encrypt(iv, plain, cipher, tag, Encoding.ASCII.GetBytes(header));
            return string.Join('.', header, B64(recipient.Encrypt(cek, RSAEncryptionPadding.OaepSHA256)), B64(iv), B64(cipher), B64(tag)); }
        finally { CryptographicOperations.ZeroMemory(cek); }
    }
    internal static byte[] Decrypt(string jwe, RSA recipient, string kid, string typ, int max) {
        var parts = jwe.Split('.'); if (parts.Length != 5) throw Invalid();
        var header = Parse(Un64(parts[0], 1024), 1024); Exact(header, new[] { "alg", "enc", "kid", "typ" });
        if (Str(header, "alg", 32) != "RSA-OAEP-256" || Str(header, "enc", 32) != "A256GCM" || Str(header, "kid", 64) != kid || Str(header, "typ", 64) != typ) throw Invalid();
        // Each part is bounded while it is decoded, and the wrapped key must be exactly one
        // modulus long, for example 384 bytes for a 3072-bit key.
        var wrapped = Un64(parts[1], recipient.KeySize / 8); var iv = Un64(parts[2], 12); var cipher = Un64(parts[3], max); var tag = Un64(parts[4], 16);
        if (wrapped.Length != recipient.KeySize / 8 || iv.Length != 12 || tag.Length != 16) throw Invalid();
        var cek = recipient.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256); var plain = new byte[cipher.Length];
        // Any failure, including a tag mismatch or a content key that is not 32 bytes, zeroes the
        // output buffer before rethrowing.
        try { if (cek.Length != 32) throw Invalid(); using var gcm = new AesGcm(cek, 16); gcm.Decrypt(iv, cipher, tag, plain, Encoding.ASCII.GetBytes(parts[0])); return plain; }
        catch { CryptographicOperations.ZeroMemory(plain); throw; }
        finally { CryptographicOperations.ZeroMemory(cek); }
    }
    /// <summary>
    /// Accepts only bytes 33 to 126, so whitespace or any non-ASCII byte inside a token is
    /// rejected.
    /// </summary>
    static string Jwt(byte[] bytes) => bytes.All(b => b is > 32 and < 127) ? Encoding.ASCII.GetString(bytes) : throw Invalid();
    // The phone's self-signed proof from the pairing request: returns its pinned public key.
    internal static JsonElement Enrollment(string enrollment, RSA recipient, string kid, PairingStart session, PairingStatus pending, DateTimeOffset now) {
        var plain = Decrypt(enrollment, recipient, kid, "qri-pair+jwe", 16384);
        try {
            var jwt = Jwt(plain); var parts = jwt.Split('.'); if (parts.Length != 3) throw Invalid();
            // The payload is read unverified only to find sender_jwk; the next line then checks
            // that the token is signed by that same key.
            var unverified = Parse(Un64(parts[1], 16384), 16384); var senderJwk = unverified.ValueKind == JsonValueKind.Object && unverified.TryGetProperty("sender_jwk", out var j) ? j : throw Invalid();
            var claims = Verify(jwt, senderJwk, "qri-pair-proof+jwt", 16384);
            Exact(claims, new[] { "typ", "request_id", "client_nonce", "recipient_kid", "enrollment_secret", "sender_jwk", "expires_at" });
            var expires = Int(claims, "expires_at");
            // The request id, recipient kid, enrollment secret (compared in constant time),
            // lowercase hex SHA-256 of the client nonce, and an expiry that equals the session's
            // and is still in the future must all match.
            if (Str(claims, "typ", 32) != "qri-pair-v1" || Str(claims, "request_id", 64) != session.PairingId || Str(claims, "recipient_kid", 64) != kid ||
                session.RecipientKid != kid || session.EnrollmentSecret is null || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Str(claims, "enrollment_secret", 64)), Encoding.ASCII.GetBytes(session.EnrollmentSecret)) ||
                Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(Str(claims, "client_nonce", 256)))) != pending.NonceHash ||
                expires != session.ExpiresAt.ToUnixTimeSeconds() || expires <= now.ToUnixTimeSeconds()) throw Invalid();
            // The key is cloned because plain is zeroed in the finally block.
            return claims.GetProperty("sender_jwk").Clone();
        } finally { CryptographicOperations.ZeroMemory(plain); }
    }
    // "QRP1" | uint32 BE manifest length | ES256 manifest JWT | PDF; the manifest pins the claimed job exactly.
    internal static VerifiedPrivateDocument Document(string envelope, RSA recipient, string kid, JsonElement sender, PrivateJob job, DateTimeOffset now) {
        // Decryption is capped at 30,000,000 ciphertext bytes.
        var plain = Decrypt(envelope, recipient, kid, "qri-print+jwe", 30_000_000);
        try {
            if (plain.Length < 8 || !plain.AsSpan(0, 4).SequenceEqual("QRP1"u8)) throw Invalid();
            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(plain.AsSpan(4));
            // The manifest may be at most 16384 bytes and must fit after the 8-byte prefix; the
            // PDF is everything after it, possibly empty.
            if (length > 16384 || length > plain.Length - 8) throw Invalid();
            var m = Verify(Jwt(plain[8..(8 + (int)length)]), sender, "qri-print-manifest+jwt", 16384); Exact(m, ManifestFields);
            var pdf = plain.AsSpan(8 + (int)length); var sha = Convert.ToHexStringLower(SHA256.HashData(pdf));
            var name = Str(m, "document_name", 255); var expires = Int(m, "expires_at");
            // The document size and lowercase hex hash must match the bytes, and the expiry must
            // equal the job's lease end. The name may not be blank, "." or "..", or contain
            // control characters or slashes.
            if (Str(m, "purpose", 32) != "qri-print-v1" || Str(m, "job_id", 64) != job.Id || Str(m, "private_attempt_id", 64) != job.PrivateAttemptId ||
                Str(m, "idempotency_key", 64) != job.IdempotencyKey || Str(m, "installation_id", 64) != job.InstallationId || Str(m, "device_id", 64) != job.DeviceId ||
                Str(m, "printer_id", 64) != job.PrinterId || Str(m, "recipient_kid", 64) != kid || job.RecipientKid != kid || Str(m, "sender_kid", 64) != job.SenderKid ||
                Int(m, "copies") != job.Copies || Str(m, "color", 16) != job.Color || Str(m, "duplex", 16) != job.Duplex || Str(m, "paper", 64) != job.Paper ||
                Int(m, "document_size") != pdf.Length || Str(m, "document_sha256", 64) != sha || expires != job.LeaseExpiresAt.ToUnixTimeSeconds() ||
                expires <= now.ToUnixTimeSeconds() || name.Trim().Length == 0 || name is "." or ".." || name.Any(c => char.IsControl(c) || c is '/' or '\\')) throw Invalid();
            // ToArray copies the PDF before plain is zeroed, and the caller owns and must dispose
            // the returned document.
            return new(pdf.ToArray(), name, sha, DateTimeOffset.FromUnixTimeSeconds(expires));
        } finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
