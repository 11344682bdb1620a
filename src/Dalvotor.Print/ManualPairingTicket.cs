/*
 * Creates and checks 12-character manual pairing codes, and uses a code to encrypt a pairing QR
 * string into a JSON ticket. Every path normalizes the code first, so spacing, hyphens or letter
 * case never change the display form, the lookup hash or the derived key. Seal stretches the code
 * with PBKDF2 into an AES-GCM key, encrypts the QR text, and emits the salt, the IV and the
 * ciphertext with its tag. The test class pins these outputs to fixed vectors.
 */
using System.Text;

namespace Dalvotor.Print;

/// <summary>
/// Manual ticket v1: Web Crypto PBKDF2-SHA256(210000) -> AES-256-GCM. AAD,
/// lengths, and conversions are exact cross-platform inputs.
/// </summary>
internal static class ManualPairingTicket
{
    /// <summary>
    /// With 32 symbols, each character carries 5 bits, so a 12-character code holds 60 bits.
    /// </summary>
    internal const int CodeLength = 12, Iterations = 210000;
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    internal static string NewCode() => new(Enumerable.Range(0, CodeLength)
        .Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray());
    internal static string Normalize(string code)
    {
        // Whitespace and hyphens are removed and the letters are upper-cased, so "abcd-efgh 7284"
        // becomes "ABCDEFGH7284". Any other symbol, such as I, O, 0 or 1, fails the alphabet check
        // below.
        var clean = string.Concat(code.Where(c => !char.IsWhiteSpace(c) && c != '-')).ToUpperInvariant();
        if (clean.Length != CodeLength || clean.Any(c => !Alphabet.Contains(c))) throw PrivateProtocol.Invalid();
        return clean;
    }
    internal static string Display(string code) =>
        string.Join(" ", Normalize(code).Chunk(4).Select(c => new string(c)));
    /// <summary>
    /// Because the code is normalized before hashing, different spellings of one code give the same
    /// 64-character lowercase hex value.
    /// </summary>
    internal static string Lookup(string code) => Convert.ToHexStringLower(SHA256.HashData(
        Encoding.ASCII.GetBytes("qri-manual-v1:" + Normalize(code))));

    private static readonly byte[] Aad = Encoding.ASCII.GetBytes("QRI-MANUAL-PAIR-V1");

    internal static string Seal(string code, string qr, byte[]? salt = null, byte[]? iv = null)
    {
        int qrBytes = Encoding.UTF8.GetByteCount(qr);
        // Both bounds are inclusive and are counted in UTF-8 bytes, not characters.
        if (qrBytes is < 80 or > 2048) throw PrivateProtocol.Invalid();
        salt ??= RandomNumberGenerator.GetBytes(16);
        iv ??= RandomNumberGenerator.GetBytes(12);
        // A caller-supplied salt must be 16 bytes and an IV 12 bytes; random values are generated
        // only when the argument is null.
        if (salt.Length != 16 || iv.Length != 12) throw PrivateProtocol.Invalid();
        var key = Rfc2898DeriveBytes.Pbkdf2(Normalize(code), salt, Iterations, HashAlgorithmName.SHA256, 32);
        try
        {
            var plaintext = Encoding.UTF8.GetBytes(qr);
            var ciphertext = new byte[plaintext.Length];
            var tag = new byte[16];
            using var gcm = new AesGcm(key, 16);
            gcm.Encrypt(iv, plaintext, ciphertext, tag, Aad);
            // The 16-byte tag follows the ciphertext, which is the layout Web Crypto AES-GCM
            // decryption expects. For example, a 100-byte QR string packs to 116 bytes.
            var packed = new byte[ciphertext.Length + 16];
            ciphertext.CopyTo(packed.AsSpan()); tag.CopyTo(packed.AsSpan(ciphertext.Length));
            return JsonSerializer.Serialize(new { v = 1, salt = PrivateProtocol.B64(salt), iv = PrivateProtocol.B64(iv), ciphertext = PrivateProtocol.B64(packed) });
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}

/// <summary>
/// The salt and IV are fixed only in this test; production sealing always uses
/// fresh CSPRNG bytes.
/// </summary>
internal static class ManualTicketTests
{
    internal static void Run(Action<bool, string> check)
    {
        // Fixed inputs make the sealed output deterministic, so it can be compared byte for byte
        // with a known ciphertext.
        byte[] salt = Convert.FromHexString("000102030405060708090A0B0C0D0E0F"),
               iv = Convert.FromHexString("101112131415161718191A1B");
        using var sealedTicket = JsonDocument.Parse(ManualPairingTicket.Seal("ABCDEFGH7284", """
qri-print://pair?v=2&server=https%3A%2F%2Fqri.ro&id=aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa&secret=cccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccc&rk=AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA&ek=AQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQE&exp=1893456000
""", salt, iv));
        check(sealedTicket.RootElement.GetProperty("ciphertext").GetString() ==
            "34dz2AfbzQwdJko91LF-1UboDUKAl-ZRirj1YOhGYT-k9MOfzq0nYPObmbly4mg9sYZ9TXY8DBGMjCaTgO2ZzonaSMHZZ-ZoXH120-BFkqnnfzx5_Yjfx5CKan7-TkaDrRZDaL_PUmiW2qBPV2AoMVNS-V3G70FQCBafvNJPGnHRQIp_pXp9TXzSBElShRngkwKYx1ggb5IbctNO_SkcFmyhYsuJOuFgyMTrVdvL61FqvoByfT8FJ3ynuEsLDENu23BLeh0arIfdBdJ8mTCZjeziu_qiHkX5hJLAftIyhbToBPDcDZGRBoxvPAcJ4cv1sgKFvYc1QCaSAPnANisTGNox2I7EsdJ_xUqEik61LTmzmaf9ZY6Axu8", "manual_ticket_matches_independent_openssl_vector");
        check(ManualPairingTicket.Lookup("ABCDEFGH7284") ==
            "3f26410f39fa9966a91bc40eaf383c194caa3c11225c000372f2280126667079",
            "manual_lookup_matches_cross_platform_vector");
        check(ManualPairingTicket.Display("abcd-efgh 7284") == "ABCD EFGH 7284",
            "manual_code_groups_and_normalizes_without_changing_secret");
        bool legacyRejected = false;
        try { ManualPairingTicket.Normalize("ABCD7284"); }
        catch (InvalidDataException) { legacyRejected = true; }
        check(legacyRejected, "manual_legacy_eight_character_code_cannot_bypass_private_enrollment");
    }
}
