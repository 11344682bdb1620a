// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData): AES-GCM under a random per-user key kept owner-only in the user's home.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private static readonly Lazy<byte[]> UserKey = new(() =>
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi-standin.key");
        if (!File.Exists(path))
        {
            using var stream = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
            stream.Write(RandomNumberGenerator.GetBytes(32));
        }
        return File.ReadAllBytes(path);
    });

    /// <summary>
    /// scope is ignored here, unlike Windows DPAPI, where LocalMachine binds data to the machine
    /// rather than to the user.
    /// </summary>
    public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
    {
        byte[] result = new byte[28 + userData.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, 12));
        using var aes = new AesGcm(UserKey.Value, 16);
        aes.Encrypt(result.AsSpan(0, 12), userData, result.AsSpan(28), result.AsSpan(12, 16), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is invalid.");
        byte[] result = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(UserKey.Value, 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), result, optionalEntropy);
        return result;
    }
}
