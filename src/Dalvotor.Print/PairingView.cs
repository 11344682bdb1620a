/*
 * Snapshot of pairing view state: session, request, message and flags.
 */
namespace Dalvotor.Print;

internal sealed record PairingView(
    PairingStart? Session,
    PairingStatus? Request,
    string Message,
    bool Busy,
    bool NeedsReview,
    bool RetryAvailable,
    bool AddingPhone = false);
