namespace Dalvotor.Print;

internal enum ApiStage
{
    Other,
    Pairing,
    Heartbeat,
    Default,
    Claim,
    Reconcile,
    Download,
    Status,
    Disconnect,
    Upload,
    Phones
}

internal interface IPairingSession
{
    PairingStart Session { get; }
    PairingStatus Latest { get; }
    bool ApprovalRequested { get; }
    string? ApprovedRequestId { get; }
    bool AutomaticApprovalAllowed { get; }
    string? BoundDeviceId { get; }

    Task<PairingStart> Start(CancellationToken token);
    Task<PairingStatus> Poll(CancellationToken token);
    Task Confirm(string requestId, bool approve, CancellationToken token);
    void Reset();
}
