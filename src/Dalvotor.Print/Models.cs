/*
 * Immutable records for printers, their capabilities, remote printer lists and pairing start data,
 * with no logic; PrinterInfo nests PrinterCapabilities and PrinterDefaultResponse nests
 * RemotePrinter entries.
 */
namespace Dalvotor.Print;

internal sealed record PrinterCapabilities(
  MediaSize[] MediaSizes, string[] ColorModes, string[] DuplexModes, PrinterDefaults Defaults);

/// <summary>
/// System.Text.Json skips LocalConnection, so it never appears in serialized output.
/// </summary>
internal sealed record PrinterInfo(
  string Key, string Name, bool IsDefault, bool IsVirtual, bool Online,
  PrinterCapabilities Capabilities = null,
  [property: System.Text.Json.Serialization.JsonIgnore] LanQueueConnection LocalConnection = null);

internal sealed record RemotePrinter(string Id, string Key, string Name, bool IsTalriraDefault);

internal sealed record PrinterDefaultResponse(string PrinterId, RemotePrinter[] Printers);

/// <summary>
/// Fields after ExpiresAt are optional, defaulting to null or false.
/// </summary>
internal sealed record PairingStart(
  string PairingId, string Code, string PollToken, DateTimeOffset ExpiresAt,
  string QrSecret = null,
  string RecipientKid = null,
  string EnrollmentSecret = null,
  bool ManualSupported = false,
  string ManualCode = null,
  string ManualTicket = null,
  bool ManualReady = false);
