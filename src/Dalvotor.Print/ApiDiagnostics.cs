/*
 * Backend error details are normalised before they reach callers. ApiException runs its backend
 * error code through a fixed allow-list, so only recognised codes are kept and any other string
 * becomes null. ApiStage values map to short lowercase labels for diagnostics.
 */
namespace Dalvotor.Print;

internal static class ApiDiagnostics
{
    /// <summary>
    /// The comparison is ordinal, so matching is case-sensitive and culture-free: "Buffer_Busy" is
    /// not treated as "buffer_busy".
    /// </summary>
    private static readonly HashSet<string> KnownCodes = new(StringComparer.Ordinal)
    {
        "unauthorized","not_found","not_configured","server_error","maintenance","rate_limited","https_required",
        "json_required","body_too_large","invalid_json","invalid_field","invalid_device","invalid_printers","printer_not_found",
        "attempt_required","attempt_not_found","attempt_not_active","document_expired","document_corrupt","invalid_status","invalid_transition",
        "unsupported_print_options","pairing_expired","pairing_not_found","pairing_claimed","pairing_rejected","pairing_decided",
        "request_mismatch","request_session_expired","device_limit","quota_exceeded","document_page_mismatch","receiver_not_ready",
        "private_key_changed","private_pairing_required","private_transport_unavailable","privacy_mode_required","grant_revoked",
        "invalid_envelope","transfer_interrupted","invalid_pdf","envelope_not_ready","buffer_busy","buffer_unavailable","buffer_capacity"
    };

    /// <summary>
    /// Null and unlisted codes both return null. Callers therefore cannot tell a missing code from
    /// an unrecognised one, and only listed strings are passed on.
    /// </summary>
    public static string? ControlledCode(string? code) => code is not null && KnownCodes.Contains(code) ? code : null;

    /// <summary>
    /// Any stage without its own arm, including ApiStage.Other, falls through to "other".
    /// </summary>
    public static string StageLabel(ApiStage stage) => stage switch
    {
        ApiStage.Pairing => "pairing", ApiStage.Heartbeat => "heartbeat", ApiStage.Default => "default", ApiStage.Claim => "claim",
        ApiStage.Reconcile => "reconcile", ApiStage.Download => "download", ApiStage.Status => "status",
        ApiStage.Disconnect => "disconnect", ApiStage.Upload => "upload", ApiStage.Phones => "phones", _ => "other",
    };
}

internal sealed class ApiException(HttpStatusCode statusCode, string message, ApiStage stage = ApiStage.Other,
    string? backendErrorCode = null, int? retryAfterSeconds = null) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public ApiStage Stage { get; } = stage;
    /// <summary>
    /// The code is filtered at construction, so this property only ever holds an allow-listed code
    /// or null.
    /// </summary>
    public string? BackendErrorCode { get; } = ApiDiagnostics.ControlledCode(backendErrorCode);
    public int? RetryAfterSeconds { get; } = retryAfterSeconds;
}
