/*
 * Defines an immutable positional record describing a pairing's status, device identity and token.
 */
namespace Dalvotor.Print;

/// <summary>
/// Only the first three values are required; the others default to null, or false for
/// ReuseExistingDevice.
/// </summary>
internal sealed record PairingStatus(
    string Status,
    string DeviceId,
    string DeviceToken,
    string? RequestId = null,
    string? MobileName = null,
    string? ConfirmationCode = null,
    DateTimeOffset? ExpiresAt = null,
    bool ReuseExistingDevice = false,
    string? PrivateEnrollment = null,
    string? NonceHash = null,
    string? PrivateRecipientKid = null,
    string? InstallationId = null,
    string? PrivateSenderKid = null,
    JsonElement? PrivateRecipientJwk = null,
    string? RecipientKid = null
);
