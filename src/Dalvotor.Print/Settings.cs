/*
 * Holds the app's JSON-serialized settings, including device identity and token, shared-printer
 * choices, and any pairing still in progress. JsonIgnore keeps test-only state out of the
 * serialized form.
 */
using System.Text.Json.Serialization;

namespace Dalvotor.Print;

/// <summary>
/// Snapshot of an unfinished pairing; the optional members default to null or false when they are
/// omitted.
/// </summary>
internal sealed record PairingRecovery(
    string Origin, PairingStart Session, PairingStatus Latest, bool ApprovalRequested,
    string? ApprovedRequestId = null, bool AutomaticApprovalAllowed = false,
    string? BoundDeviceId = null);

internal sealed class Settings
{
    // Test isolation is not user configuration.
    [JsonIgnore] public bool IsolatedTestMode { get; set; }
    public string Origin { get; set; } = Product.DefaultOrigin;
    public string Language { get; set; }
    public string DeviceId { get; set; }
    public string DeviceToken { get; set; }
    public string DeviceName { get; set; } = Environment.MachineName;
    public bool StartWithWindows { get; set; }
    public bool RequiresRePairAfterDomainChange { get; set; }
    /// <summary>
    /// Starts empty rather than null, so a missing key simply means there is no stored choice for
    /// that printer.
    /// </summary>
    public Dictionary<string, bool> SharedPrinters { get; set; } = new();
    public bool PrinterDefaultsInitialized { get; set; }
    public string PendingDefaultPrinterKey { get; set; }
    public string PairedPhoneName { get; set; }
    public PairingRecovery PendingPairing { get; set; }
    public string PrivacyRecipientKid { get; set; }
}
