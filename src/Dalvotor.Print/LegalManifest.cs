/*
 * Reads a JSON manifest describing the terms and privacy documents and turns it into a pair of
 * validated links, or into an empty pair when the manifest says nothing is published yet. Parse
 * checks the envelope, then ParseDocument checks each document's published flag, version, hash and
 * URL. Any failure throws InvalidDataException carrying the S063 text instead of returning partial
 * data. RunSelfTests drives Parse with manifests built by ManifestJson and reports each outcome
 * through the supplied assert callback.
 */
namespace Dalvotor.Print;

internal sealed record LegalDocument(string Version, Uri Url);

internal sealed record LegalDocumentsManifest(LegalDocument? Terms, LegalDocument? Privacy)
{
    /// <summary>
    /// Shared instance with both documents null, returned whenever the manifest reports ready as
    /// false, so Ready is false for it.
    /// </summary>
    internal static LegalDocumentsManifest Unpublished { get; } = new(null, null);
    internal bool Ready => Terms is not null && Privacy is not null;

    internal static LegalDocumentsManifest Parse(JsonElement manifest)
    {
        // The schema must be the JSON number 1 and ready must be a JSON boolean; a string "1" or
        // "true" fails here even though it reads the same.
        if (manifest.ValueKind != JsonValueKind.Object ||
            !manifest.TryGetProperty("schema_version", out var schema) ||
            schema.ValueKind != JsonValueKind.Number ||
            !schema.TryGetInt32(out var schemaVersion) ||
            schemaVersion != 1 ||
            !manifest.TryGetProperty("ready", out var ready) ||
            ready.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw Invalid();
        // When not ready, the document entries are never inspected, so they may be missing or
        // malformed. Otherwise terms is parsed before privacy, so a bad terms entry is the one
        // that throws.
        if (!ready.GetBoolean()) return Unpublished;
        return new LegalDocumentsManifest(ParseDocument(manifest, "terms"), ParseDocument(manifest, "privacy"));
    }

    private static LegalDocument ParseDocument(JsonElement manifest, string kind)
    {
        if (!manifest.TryGetProperty(kind, out var document) ||
            document.ValueKind != JsonValueKind.Object ||
            !document.TryGetProperty("published", out var published) ||
            published.ValueKind != JsonValueKind.True)
            throw Invalid();
        var version = ReadString(document, "version");
        var hash = ReadString(document, "sha256");
        var url = ReadString(document, "url");
        // Version is 1 to 64 characters starting with a letter or digit, and the hash must be
        // exactly 64 lowercase hex digits. The URL pattern fixes scheme, host and path prefix and
        // allows only letters, digits, dot, underscore, slash and hyphen, so ports, user info,
        // queries, fragments and percent escapes all fail. Because it ends in \z rather than $, it
        // also rejects a trailing newline. The second pattern rejects "." and ".." path segments.
        if (version is null ||
            !System.Text.RegularExpressions.Regex.IsMatch(version, "\\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\\z") ||
            hash is null ||
            !System.Text.RegularExpressions.Regex.IsMatch(hash, "\\A[a-f0-9]{64}\\z") ||
            url is null ||
            url.Length > 512 ||
            !System.Text.RegularExpressions.Regex.IsMatch(url, "\\Ahttps://vendor\\.example/print/legal/[A-Za-z0-9._/-]+\\.html\\z") ||
            System.Text.RegularExpressions.Regex.IsMatch(url, "/(?:\\.|\\.\\.)(?:/|$)") ||
            !Uri.TryCreate(url, UriKind.Absolute, out var parsed))
            throw Invalid();
        return new LegalDocument(version, parsed);
    }

    private static string? ReadString(JsonElement item, string property) =>
        item.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static InvalidDataException Invalid() =>
        new(UiText.Get("S063"));

    internal static void RunSelfTests(Action<bool, string> assert)
    {
        var published = Parse(ManifestJson());
        assert(published.Ready && published.Terms!.Version == "test-1" && published.Privacy!.Url.Host == "vendor.example", "legal_manifest_published_pair");
        var unpublished = Parse(ManifestJson(ready: false));
        assert(!unpublished.Ready && unpublished.Terms is null && unpublished.Privacy is null, "legal_manifest_unpublished_hides_links");
        ExpectInvalid(ManifestJson(schema: 2), "legal_manifest_schema_rejected");
        ExpectInvalid(JsonSerializer.SerializeToElement(new { schema_version = "1", ready = true }), "legal_manifest_schema_type_rejected");
        ExpectInvalid(ManifestJson(privacyPublished: false), "legal_manifest_partial_rejected");
        ExpectInvalid(ManifestJson(version: "bad version"), "legal_manifest_version_rejected");
        ExpectInvalid(ManifestJson(hash: "not-a-sha256"), "legal_manifest_hash_rejected");
        ExpectInvalid(JsonSerializer.SerializeToElement(new { schema_version = 1, ready = "true" }), "legal_manifest_ready_type_rejected");
        ExpectInvalid(JsonSerializer.SerializeToElement(new { schema_version = 1, ready = true }), "legal_manifest_missing_documents_rejected");
        // Each URL breaks one rule: plain http, another host, a host suffix, user info, a port, a
        // path outside /print/legal/, literal or percent-encoded dot segments, a query, a
        // fragment, and a trailing newline.
        string[] urls =
        [
            "http://vendor.example/print/legal/test.html", "https://evil.example/print/legal/test.html",
            "https://vendor.example.evil.example/print/legal/test.html", "https://vendor.example@evil.example/print/legal/test.html",
            "https://vendor.example:444/print/legal/test.html", "https://vendor.example/print/test.html",
            "https://vendor.example/print/legal/../test.html", "https://vendor.example/print/legal/./test.html",
            "https://vendor.example/print/legal/%2e%2e/test.html", "https://vendor.example/print/legal/test.html?x=1",
            "https://vendor.example/print/legal/test.html#fragment", "https://vendor.example/print/legal/test.html\n"
        ];
        for (var i = 0; i < urls.Length; i++)
            ExpectInvalid(ManifestJson(url: urls[i]), $"legal_manifest_url_rejected_{i}");
        return;
        void ExpectInvalid(JsonElement value, string name)
        {
            var rejected = false;
            try { Parse(value); } catch (InvalidDataException) { rejected = true; }
            assert(rejected, name);
        }
    }

    /// <summary>
    /// The defaults build a valid ready manifest. The url and hash arguments change only the terms
    /// entry, and version is shared by both entries. Privacy keeps a fixed URL and hash, so the URL
    /// and hash tests exercise the terms document.
    /// </summary>
    internal static JsonElement ManifestJson(
        string url = "https://vendor.example/print/legal/terms-test.html",
        bool ready = true,
        bool privacyPublished = true,
        string version = "test-1",
        string? hash = null,
        int schema = 1) => JsonSerializer.SerializeToElement(new
        {
            schema_version = schema,
            ready,
            terms = new { version, sha256 = hash ?? new string('a', 64), url, published = true },
            privacy = new { version, sha256 = new string('b', 64), url = "https://vendor.example/print/legal/privacy-test.html", published = privacyPublished }
        });
}
