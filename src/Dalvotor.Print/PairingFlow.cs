using System.Runtime.CompilerServices;

namespace Dalvotor.Print;

/// <summary>
/// Drives one pairing session from a single background loop. Step, Confirm and ResetForSettings all
/// take `operation`, so session calls never overlap; `paired` reports whether the tray already
/// holds a credential.
/// </summary>
internal sealed class PairingFlow(IPairingSession pairing, Func<bool> paired, Action<Exception> log,
    Func<DateTimeOffset>? clock = null, bool automaticApproval = true) : IDisposable
{
    /// <summary>
    /// `operation` is a one-slot lock. `wake` holds at most one pending signal, so any number of
    /// Wake calls before the loop waits collapse into one extra Step.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1, 1), wake = new(0, 1);
    private readonly CancellationTokenSource stop = new();
    private readonly Func<DateTimeOffset> now = clock ?? (() => DateTimeOffset.UtcNow);
    private Task? runner;
    /// <summary>
    /// retryConsent starts true when an approval was already requested, so a restarted flow can
    /// send the second confirmation again.
    /// </summary>
    private bool visible, busy, blocked, needsReview, retryConsent = pairing.ApprovalRequested;
    private int failures;
    private DateTimeOffset retryAt;
    private string message = UiText.Get("S235");
    public PairingView View { get; private set; } = new(null, null, UiText.Get("S235"), false, false, false, false); public event Action? Changed, Completed; public bool AdditionalPhoneRequested { get; private set; }
    public bool HasAmbiguousApproval => pairing.ApprovalRequested;

    // Settings resets are a fallback for a disconnected flow. They never interrupt
    // an active request or discard an approved phone that still needs consent.
    public bool CanReset => !busy && operation.CurrentCount > 0 && !pairing.ApprovalRequested
        && pairing.Latest?.Status != "awaiting_confirmation";
    public void Start() => runner ??= Run();
    public void SetVisible(bool value) { if (visible == value) return; visible = value; Wake(); }
    /// <summary>
    /// A full semaphore already has a wake queued; a second release would add nothing.
    /// </summary>
    public void Wake() { try { wake.Release(); } catch (SemaphoreFullException) { } }

    public bool RequestAdditionalPhone()
    {
        if (!paired()) return false;
        AdditionalPhoneRequested = true;
        Publish(); Wake();
        return true;
    }

    public void ForegroundOpened(bool foreground)
    {
        if (foreground && paired()) RequestAdditionalPhone();
    }

    public void HideAdditionalPhone() { AdditionalPhoneRequested = false; Publish(); Wake(); }
    // Unapproved revocation follows Settings directly; an approved relay may be
    // old, but its explicit second confirmation must still be able to finish.
    private bool CanEnroll => !paired() || AdditionalPhoneRequested
        || (pairing.BoundDeviceId != null && pairing.ApprovalRequested);
    /// <summary>
    /// Example: failures 1 gives 2s, 2 gives 4s, 3 gives 8s, and 6 or more gives 60s (64 capped). A
    /// larger Retry-After wins even above 60; a negative one counts as 0.
    /// </summary>
    public static TimeSpan RetryDelay(int failures, int? retryAfterSeconds = null) => TimeSpan.FromSeconds(Math.Max(
        Math.Min(60, 2 * Math.Pow(2, Math.Clamp(failures - 1, 0, 5))), Math.Max(retryAfterSeconds ?? 0, 0)));
    /// <summary>
    /// Nothing runs while paired or blocked. An unpaired flow works while visible, or hidden with
    /// an approval requested.
    /// </summary>
    public static bool ShouldWork(bool visible, bool paired, bool approvalRequested, bool blocked) =>
        !paired && !blocked && (visible || approvalRequested);
    // A time jump must not pin a waiting task far into the future.
    internal static TimeSpan WaitChunk(TimeSpan delay) => delay > TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(1) : delay;
    private void Publish()
    {
        // The pending request is shown only while it awaits confirmation and its session has not
        // expired.
        var next = new PairingView(pairing.Session,
            pairing.Latest?.Status == "awaiting_confirmation" && pairing.Session?.ExpiresAt > now()
                ? pairing.Latest : null,
            message, busy || pairing.ApprovalRequested || blocked || (retryAt > now()), needsReview,
            blocked || failures > 0, AdditionalPhoneRequested);
        // PairingView compares by value, so identical snapshots raise no Changed event.
        if (next == View) return; View = next; Changed?.Invoke();
    }

    private async Task Run()
    {
        // Step returns how long to sleep; null sleeps until Wake. Either a wake or a timeout
        // simply runs Step again.
        try { while (!stop.IsCancellationRequested) { var delay = await Step(stop.Token);
            if (delay is not null) await wake.WaitAsync(WaitChunk(delay.Value), stop.Token); else await wake.WaitAsync(stop.Token); } }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }
    internal async Task<TimeSpan?> Step(CancellationToken token)
    {
        await operation.WaitAsync(token);
        try
        {
            // The tray may lose its credential while this worker is waiting (for
            // example, through Settings' "start again" action). Abandon any open
            // session without letting an unapproved pairing repopulate a signed-out
            // config, even when Settings is hidden.
            if (pairing.BoundDeviceId is not null && !paired()) { pairing.Reset(); AdditionalPhoneRequested = needsReview = blocked = retryConsent = false; failures = 0; retryAt = default; Publish(); }
            // CanEnroll stands in for "unpaired", so an additional-phone request or a pending
            // second confirmation keeps the loop working. Blocked is passed as false so a blocked
            // flow still reaches UntilExpiry.
            if (!ShouldWork(visible, !CanEnroll, pairing.ApprovalRequested, false)) return null;
            var session = pairing.Session;
            if (session is not null && session.ExpiresAt <= now())
            {
                // An expired session with an approval requested is not reset. It is flagged for
                // review, and Retry then needs an explicit acknowledgement.
                if (pairing.ApprovalRequested) { blocked = needsReview = true; message = UiText.Get("S236"); Publish(); return null; }
                pairing.Reset(); Publish();
            }
            if (blocked) return UntilExpiry();
            // Wait out the backoff, but never past session expiry.
            if (retryAt > now()) return Min(retryAt - now(), pairing.Session?.ExpiresAt - now());
            if (pairing.Session is null)
            {
                message = UiText.Get("S237"); Publish();
                // Failures are cleared only after Start succeeds; a throw falls into the backoff
                // handling.
                await pairing.Start(token); failures = 0; message = AdditionalPhoneRequested ? UiText.Get("S238") : UiText.Get("S239"); Publish();
                return NextPoll();
            }
            var observedSession = pairing.Session;
            var result = await pairing.Poll(token);
            // A session replaced during Poll is treated as a protocol error, which blocks rather
            // than acting on a stale result.
            if (!ReferenceEquals(pairing.Session, observedSession))
                throw new InvalidDataException(UiText.Get("S240"));
            if (result.Status == "approved")
            {
                // While visible, the flow stays ready for another phone and steps again after 250
                // ms.
                failures = 0; pairing.Reset(); AdditionalPhoneRequested = visible;
                message = UiText.Get("S241"); Publish(); Completed?.Invoke();
                return visible ? TimeSpan.FromMilliseconds(250) : null;
            }
            // Automatic approval is the convenient path, not a requirement to
            // open Settings. Stop if the tray disappears or another request
            // appears; a failed attempt can retry only inside its original TTL.
            if (automaticApproval && pairing.AutomaticApprovalAllowed
                && result.Status == "awaiting_confirmation" && !pairing.ApprovalRequested
                && CanEnroll && visible && pairing.Session?.ExpiresAt > now())
            {
                // Confirm only the request id just polled, and only if it matches the one recorded
                // as Latest.
                if (string.IsNullOrWhiteSpace(result.RequestId)
                    || pairing.Latest?.RequestId != result.RequestId)
                    throw new InvalidDataException(UiText.Get("S242"));
                message = UiText.Get("S301"); Publish();
                await pairing.Confirm(result.RequestId, true, token); retryConsent = false;
            }
            // This is the second confirmation for an already approved phone; it must name exactly
            // the approved request id.
            if (result.Status == "awaiting_confirmation" && pairing.ApprovalRequested && retryConsent)
            {
                if (pairing.ApprovedRequestId is null || result.RequestId != pairing.ApprovedRequestId)
                    throw new InvalidDataException(UiText.Get("S243"));
                await pairing.Confirm(pairing.ApprovedRequestId, true, token);
                retryConsent = false;
            }
            failures = 0;
            if (result.Status == "rejected")
            {
                // Another token on the account may have rejected it. Begin a fresh
                // approval to bind this phone rather than terminating normal enrollment.
                pairing.Reset(); message = UiText.Get("S244"); retryAt = now().AddSeconds(2); Publish();
                return TimeSpan.FromSeconds(2);
            }
            message = !pairing.AutomaticApprovalAllowed && !pairing.ApprovalRequested ? UiText.Get("S245")
                : pairing.ApprovalRequested ? UiText.Get("S318") : result.Status == "awaiting_confirmation"
                    ? UiText.Get("S301") : UiText.Get("S246");
            Publish(); return NextPoll();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            // After any failure, resend consent on the next poll if an approval is outstanding.
            log(exception); retryConsent = pairing.ApprovalRequested;
            if (exception is ApiException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.Gone })
            // A vanished pending request is not proof that an already approved
            // phone should start over. Only discard an unapproved request; clearing
            // an approval would need an explicit user workflow.
            {
                if (pairing.ApprovalRequested)
                {
                    blocked = needsReview = true;
                    message = UiText.Get("S247");
                    Publish();
                    return null;
                }
                pairing.Reset();
            }
            else if (exception is ApiException { StatusCode: < HttpStatusCode.InternalServerError
                    and not HttpStatusCode.TooManyRequests }
                or InvalidDataException or ArgumentException)
            {
                // A definitive protocol/configuration rejection will repeat until the
                // request expires. Keep our unexpired session and retry only after it
                // can actually recover instead of constructing a new session every poll.
                blocked = true; message = UiText.Get("S248"); Publish(); return UntilExpiry();
            }
            // This is the transient path: server errors, 429 and other exceptions. It backs off
            // and keeps the session.
            failures++; var delay = RetryDelay(failures, (exception as ApiException)?.RetryAfterSeconds);
            retryAt = now() + delay; message = pairing.ApprovalRequested ? UiText.Get("S249") : UiText.Get("S250"); Publish();
            return delay;
        }
        finally { operation.Release(); }
    }
    /// <summary>
    /// Null when there is no session or it has expired, so the loop sleeps until Wake.
    /// </summary>
    private TimeSpan? UntilExpiry() => pairing.Session is { ExpiresAt: var expires } && expires > now()
        ? expires - now() : null;
    /// <summary>
    /// Poll at most every 1.2s and never after expiry, with a 1 ms floor. Example: 500 ms left
    /// polls in 500 ms; already expired polls in 1 ms.
    /// </summary>
    private TimeSpan NextPoll() => TimeSpan.FromMilliseconds(Math.Max(1, Math.Min(1200,
        pairing.Session is { } session ? (session.ExpiresAt - now()).TotalMilliseconds : 1200)));
    /// <summary>
    /// The limit is floored to one tick, so an expired session never yields a zero or negative
    /// wait.
    /// </summary>
    private static TimeSpan Min(TimeSpan first, TimeSpan? second) =>
        second is { } limit && TimeSpan.FromTicks(Math.Max(1, limit.Ticks)) < first
            ? TimeSpan.FromTicks(Math.Max(1, limit.Ticks)) : first;

    public async Task Confirm(string observedRequestId, bool approve)
    {
        // Clicks are ignored while hidden, already confirming, or stopping.
        if (!visible || busy || stop.IsCancellationRequested) return;
        // Busy is set before waiting for the lock, so repeat clicks are dropped and CanReset stays
        // false.
        busy = true; Publish();
        bool acquired = false;
        try
        {
            await operation.WaitAsync(stop.Token); acquired = true;
            // Re-check ONLY after waiting: the worker may have advanced this
            // same observed request to "approved" while the user clicked.
            // Throttling, backoff, expiry, revocation, and requests observed
            // asynchronously are never bypassed by the local action.
            if (!visible || blocked || retryAt > now() || pairing.ApprovalRequested
                || pairing.Session is null || pairing.Session.ExpiresAt <= now()) return;
            // A successful confirmation clears both the failure count and the backoff.
            await pairing.Confirm(observedRequestId, approve, stop.Token); failures = 0; retryAt = default;
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception exception)
        {
            log(exception); failures++; retryConsent = pairing.ApprovalRequested;
            // Back off after every failure, including revocation/expiry, instead of
            // immediately clearing the session and hammering the service.
            retryAt = now() + RetryDelay(failures, (exception as ApiException)?.RetryAfterSeconds);
            message = approve ? UiText.Get("S249") : UiText.Get("S251");
        }
        finally { busy = false; Publish(); if (acquired) operation.Release(); Wake(); }
    }
    /// <summary>
    /// Returns false when nothing was retried.
    /// </summary>
    public bool Retry(bool acknowledgeExpiredApproval = false)
    {
        // An awaiting approval still belongs to the phone. Never discard its
        // local bearer token from a simple retry; require an explicit reset.
        if (busy || (needsReview && !acknowledgeExpiredApproval)) return false;
        // Only an acknowledged review discards the session.
        if (needsReview) pairing.Reset();
        blocked = needsReview = false; Publish(); Wake(); return true;
    }
    public bool ResetForSettings()
    {
        if (!CanReset || operation.CurrentCount == 0) return false;
        pairing.Reset(); blocked = needsReview = false; retryAt = default; failures = 0;
        Publish();
        return true;
    }
    /// <summary>
    /// Wake lets a loop that is sleeping without a timeout observe the cancellation.
    /// </summary>
    public async Task Stop() { stop.Cancel(); Wake(); if (runner is not null) await runner; }
    /// <summary>
    /// Dispose cancels but does not wait for the loop; use Stop to await it.
    /// </summary>
    public void Dispose() => stop.Cancel();
}

// A single-token WinForms update gate; never queue an update per redraw message.
internal sealed class UiUpdateGate
{
    private int queued; private string? snapshot;
    /// <summary>
    /// Only the caller that flips 0 to 1 gets true; later callers get false until Drain.
    /// </summary>
    public bool Queue() => Interlocked.Exchange(ref queued, 1) == 0;
    public void Drain() => Interlocked.Exchange(ref queued, 0);
    public bool Changed(string next)
    {
        // The first non-null value always counts as a change.
        if (snapshot == next) return false;
        snapshot = next;
        return true;
    }
    public static bool ShouldRender(bool visible, bool minimized) => visible && !minimized;
}

// One completion notification per observed task.
internal sealed class ProbeCompletionNotifications(Action notify)
{
    /// <summary>
    /// Tasks are keyed by reference without being kept alive by this table.
    /// </summary>
    private readonly ConditionalWeakTable<Task, object> observed = [];
    private readonly object gate = new();
    public void Observe(Task work)
    {
        lock (gate) { if (observed.TryGetValue(work, out _)) return; observed.Add(work, new object()); }
        // Notification runs on the thread pool once the task ends, whether it succeeded, faulted
        // or was cancelled.
        _ = work.ContinueWith(_ => notify(), CancellationToken.None,
            TaskContinuationOptions.None, TaskScheduler.Default);
    }
}

// Collapses commands and reloads to one outstanding task.
internal sealed class CoalescedRefresh(Func<Task> refresh, Action<Exception> failed) : IDisposable
{
    private readonly object gate = new();
    private bool running, requested, disposed;
    /// <summary>
    /// At most one Run loop exists; a request made while it runs is folded into one more pass.
    /// </summary>
    public void Request() { lock (gate) { if (disposed) return; requested = true; if (running) return; running = true; _ = Task.Run(Run); } }
    private async Task Run()
    {
        while (true)
        {
            // The flag is cleared before refreshing, so a request arriving during the refresh
            // triggers exactly one further pass.
            lock (gate) { if (disposed || !requested) { running = false; break; } requested = false; }
            // A failed refresh is reported and does not stop later passes.
            try { await refresh(); } catch (Exception exception) { failed(exception); }
        }
    }
    /// <summary>
    /// Dispose stops further passes but does not cancel a refresh already running.
    /// </summary>
    public void Dispose() { lock (gate) { disposed = true; requested = false; } }
}
