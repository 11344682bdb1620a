namespace Dalvotor.Print;

internal sealed record LanHintItem(string RequestId, string InstallationId, string Envelope);
internal sealed record LanHintPage(LanHintItem[] Requests, string Cursor, int PollAfterSeconds);

internal sealed partial class Agent
{
    // Answers the phones' encrypted LAN-hint requests in the background; the worker loop never waits for it.
    private void StartLanHints(CancellationToken token)
    {
        // Skips the run while an earlier run is still going, before the scheduled time, or when no
        // privacy recipient key id is configured.
        if (lanHintWork is { IsCompleted: false } || Environment.TickCount64 < nextLanHintsAt || settings.PrivacyRecipientKid is null) return;
        // This 15 s wait is provisional: a fetched page replaces it with the service's poll hint,
        // so a failed fetch is retried after 15 s.
        nextLanHintsAt = Environment.TickCount64 + 15_000;
        lanHintWork = Task.Run(() => AnswerLanHints(token), token);
    }

    internal static string AnswerLanHint(LanHintItem item, string deviceId, RSA key, string kid, Func<string, JsonElement> sender, LanSharedProfile[] profiles, long now)
    {
        using var request = LanHintsCrypto.Open(item.Envelope, item.RequestId, deviceId, item.InstallationId, key, kid, sender, now);
        return LanHintsCrypto.Seal(request, key, profiles, now);
    }

    private async Task AnswerLanHints(CancellationToken token)
    {
        try
        {
            using var api = new Api(settings);
            var page = await api.GetJson<LanHintPage>("/v2/private/agent/lan-hints" + (lanHintCursor is null ? "" : "?cursor=" + Uri.EscapeDataString(lanHintCursor)), token);
            lanHintCursor = page.Cursor;
            // The service hint is clamped to 5–300 s. For example, 0 gives 5 000 ms and 900 gives
            // 300 000 ms.
            nextLanHintsAt = Environment.TickCount64 + Math.Clamp(page.PollAfterSeconds, 5, 300) * 1000L;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Completed requests are remembered for 120 s after they are answered. Dropping
            // expired ones lets a repeated request be answered again.
            foreach (var old in completedLanHints.Where(c => c.Value.ExpiresAt < now).Select(c => c.Key).ToArray()) completedLanHints.Remove(old);
            foreach (var old in rejectedLanHints.Where(r => r.Value < DateTimeOffset.UtcNow).Select(r => r.Key).ToArray()) rejectedLanHints.Remove(old);
            if (page.Requests is not { Length: > 0 }) return;
            PrinterInfo[] shared;
            lock (gate) shared = BuildSharedInventory(PrinterList, settings.SharedPrinters);
            var cacheKey = string.Join('\n', shared.Select(p => p.Key + "|" + p.LocalConnection?.Address + "|" + p.LocalConnection?.IppUri));
            // Printers are probed again only when the shared inventory or its addresses change, or
            // when the cached profiles are older than 5 minutes.
            if (cacheKey != lanHintCacheKey || DateTimeOffset.UtcNow - lanHintCacheAt > TimeSpan.FromMinutes(5))
            {
                lanHintCache = await LanIppProbe.Profiles(shared, token);
                lanHintCacheKey = cacheKey; lanHintCacheAt = DateTimeOffset.UtcNow;
            }
            using var identity = new PrivateIdentity(storage, settings);
            var deviceId = settings.DeviceId!;
            // At most 16 requests are handled per run. The rest wait for the next poll.
            foreach (var item in page.Requests.Take(16))
            {
                // A request answered against the current profiles is skipped. If the cache key
                // changes, it is answered again with the new profiles.
                if (rejectedLanHints.ContainsKey(item.RequestId) || completedLanHints.TryGetValue(item.RequestId, out var done) && done.CacheKey == lanHintCacheKey) continue;
                string answer;
                try { answer = AnswerLanHint(item, deviceId, identity.Key, identity.Kid, kid => identity.Sender(deviceId, item.InstallationId, kid), lanHintCache, now); }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // A request that cannot be opened or sealed is not tried again for 10 minutes.
                    rejectedLanHints[item.RequestId] = DateTimeOffset.UtcNow.AddMinutes(10);
                    storage.Log("lan_hint_rejected", error: error);
                    continue;
                }
                await api.Post<JsonElement>($"/v2/private/agent/lan-hints/{Uri.EscapeDataString(item.RequestId)}/answer", new { response = answer }, token);
                // This is recorded only after the post succeeds. A failed post leaves the request
                // unanswered for the next poll.
                completedLanHints[item.RequestId] = (now + 120, item.InstallationId, lanHintCacheKey);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) { storage.Log("lan_hints_failed", error: error); }
    }
}
