using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dalvotor.Print;

internal sealed record PrivateJob(
    string Id, string IdempotencyKey, string Status, string DeviceId,
    string PrinterId, string InstallationId, string SenderKid, string RecipientKid,
    int Copies, string Color, string Duplex, string Paper, string PrivateAttemptId,
    int? VerifiedPages, string ErrorCode, string PrinterKey = "", string AttemptToken = "",
    DateTimeOffset LeaseExpiresAt = default, int ResubmitCount = 0) {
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
    internal ClaimedJob RenderJob(VerifiedPrivateDocument document) => new(
        Id, AttemptToken, DocumentId: "", document.Name, document.Sha256, document.Bytes.Length,
        PrinterKey, Copies, Color, Duplex, Paper, default);
}
internal sealed record PrivateClaimResponse(PrivateJob Job, int PollAfterSeconds);
internal sealed record PrivateJobResponse(PrivateJob Job);

internal sealed record PrivateAuthorization(bool Ok, bool Authorized, string Status);
