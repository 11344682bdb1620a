/*
 * Holds fixed application settings: version and display names, a PDF size cap, shared JSON
 * serializer options, and a per-user data folder under local application data.
 */
namespace Dalvotor.Print;

internal static class Product
{
    public const string Version = "1.0.1", DefaultOrigin = "https://pairing.example";
    public const string DisplayName = "Remote print - QR inteligente";
    public const string StartupRegistryName = "TALRIRA Print";
    /// <summary>
    /// 20 × 1024 × 1024 gives 20,971,520 bytes.
    /// </summary>
    public const long MaxPdfBytes = 20L * 1024 * 1024;
    /// <summary>
    /// Writes lower snake_case names and reads them regardless of case.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    public static string DefaultDataDirectory => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "DALVOTOR Print");
}
