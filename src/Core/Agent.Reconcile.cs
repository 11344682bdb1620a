namespace Dalvotor.Print;

internal sealed partial class Agent
{
    // Sends again every finished status of this device that the service has not acknowledged yet;
    // a transient failure defers that entry for a while instead of stopping the worker.
    private async Task Reconcile(Api api, CancellationToken token)
    {
        JournalEntry[] pending;
        // The snapshot is taken under the gate so the journal and deferrals are read consistently.
        // Another device's entries are never sent.
        lock (gate)
            pending = journal.Where(e => !e.Acknowledged && OwnsAttempt(e) && e.Status is ("submitted" or "failed" or "needs_attention" or "retry") &&
                (!deferredAcknowledgements.TryGetValue(e, out var until) || until <= DateTimeOffset.UtcNow)).ToArray();
        foreach (var entry in pending)
        {
            try
            {
                await api.Status(entry, token);
                // The entry is marked only after the service accepts it. Its deferral is cleared
                // in the same lock.
                lock (gate) { entry.Acknowledged = true; deferredAcknowledgements.Remove(entry); }
                SaveJournal();
            }
            catch (Exception error) when (CanDeferAcknowledgement(error, token))
            {
                storage.Log("status_ack_pending", entry.Id, error);
                // The entry waits at least 30 s before it is sent again, and the loop goes on with
                // the next entry. Errors not accepted by CanDeferAcknowledgement propagate and end
                // the pass.
                lock (gate) deferredAcknowledgements[entry] = DateTimeOffset.UtcNow.AddSeconds(30);
            }
        }
    }
}
