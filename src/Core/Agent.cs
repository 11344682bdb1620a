/*
 * Runs a print agent that keeps the local printer inventory, publishes the shared subset to the
 * backend and, on a background loop, claims print jobs, downloads or receives them, prepares them
 * and submits them to the local spooler. A journal of job attempts, persisted through Storage
 * after each status change, records how far every attempt got, so the constructor can reclassify
 * attempts cut short by a restart and status reports can be retried. The gate lock guards the
 * journal, printer list and settings changes, while three semaphores serialize inventory
 * enumeration, default-printer synchronization and phone listing. Start needs a device token; Stop
 * cancels the loop, whereas StopForUpdate lets the current iteration finish. Observers learn of
 * changes through the Changed event, which is raised outside the locks.
 */
namespace Dalvotor.Print;

internal sealed partial class Agent : IDisposable
{
    /// <summary>
    /// Monitor lock for the journal, PrinterList, settings writes and the worker fields. Where
    /// settings is also locked, gate is always taken first, which keeps the nested locks in one
    /// order.
    /// </summary>
    private readonly object gate = new();
    private readonly Storage storage;
    private readonly Settings settings;
    /// <summary>
    /// Serializes the heartbeat publish and default sync in Run with SetDefault and
    /// SynchronizeDiagnosticDefault, so a user's default choice and the periodic publish never
    /// interleave their server calls.
    /// </summary>
    private readonly SemaphoreSlim printerSync = new(1, 1);
    /// <summary>
    /// Lets only one RefreshPrinters enumeration run at a time, whether it comes from Run, a test
    /// helper or the snapshot-change hook.
    /// </summary>
    private readonly SemaphoreSlim inventorySync = new(1, 1);
    /// <summary>
    /// Lets only one RefreshPhones page request run at a time.
    /// </summary>
    private readonly SemaphoreSlim phoneSync = new(1, 1);
    /// <summary>
    /// Runs RefreshPrinters whenever the system printer snapshot reports a change and logs failures
    /// as inventory_failed; hooked in the constructor and unhooked in Dispose.
    /// </summary>
    private readonly CoalescedRefresh printerRefresh;
    private bool disposed;
    /// <summary>
    /// Set by ConfigureDiagnosticPrinters so HasInventorySnapshot passes without a real system
    /// enumeration.
    /// </summary>
    private bool syntheticInventory;
    /// <summary>
    /// In-memory attempt journal loaded at construction; each mutation is followed by SaveJournal,
    /// which writes the whole list.
    /// </summary>
    private readonly List<JournalEntry> journal;
    /// <summary>
    /// When non-null, only the PDF printer counts as allowed and the path is passed to
    /// PrintProcessBoundary.PrepareAsync.
    /// </summary>
    private readonly string? testOutput;
    private readonly Dictionary<JournalEntry, DateTimeOffset> deferredAcknowledgements = new();
    private readonly bool testSystemPrinter;
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// Time of the last claimed private job; Run compares it with now to choose a 2, 5 or 15 second
    /// idle poll delay.
    /// </summary>
    private DateTimeOffset lastActive = DateTimeOffset.UtcNow;
    private Task? loop;
    /// <summary>
    /// Written with Volatile under gate by StopForUpdate and read without the lock by Start and
    /// Run. It is never reset, so once set the worker cannot be restarted by this instance.
    /// </summary>
    private int updateStopRequested;
    public event Action? Changed;
    /// <summary>
    /// User-facing status text; it is changed through UpdateState, which raises Changed only when
    /// the text differs.
    /// </summary>
    public string State { get; private set; } = UiText.Get("S001");
    public string? ConnectionIssue { get; private set; }
    /// <summary>
    /// True only while a worker task exists and has not completed.
    /// </summary>
    public bool Running => loop is { IsCompleted: false };
    public bool Busy { get; private set; }
    public bool Paused { get; private set; }
    public string? QriDefaultKey { get; private set; }
    public string? QriDefaultId { get; private set; }
    /// <summary>
    /// A locally pending choice wins over the default reported by the server until
    /// SyncPendingDefault confirms and clears it.
    /// </summary>
    public string? SelectedDefaultKey => settings.PendingDefaultPrinterKey ?? QriDefaultKey;
    public bool DefaultSelectionPending => settings.PendingDefaultPrinterKey != null;
    public List<PrinterInfo> PrinterList { get; private set; } = new();
    public RemotePrinter[] RemotePrinters { get; private set; } = Array.Empty<RemotePrinter>();
    public LinkedPhone[] Phones { get; private set; } = Array.Empty<LinkedPhone>();
    /// <summary>
    /// Null until a phone page is accepted, and reset to null by ForgetCredentials.
    /// </summary>
    public int? PhoneCount { get; private set; }
    public int PhoneOffset { get; private set; }
    public string? PhonesIssue { get; private set; }
    private LanSharedProfile[] lanHintCache = Array.Empty<LanSharedProfile>();
    private DateTimeOffset lanHintCacheAt = DateTimeOffset.MinValue;
    private readonly Dictionary<string, (long ExpiresAt, string InstallationId, string CacheKey)> completedLanHints = new();
    private readonly Dictionary<string, DateTimeOffset> rejectedLanHints = new();
    private Task? lanHintWork;
    private long nextLanHintsAt;
    private string? lanHintCacheKey;
    private string? lanHintCursor;
    /// <summary>
    /// Throws before touching storage when the synthetic system printer is requested without test
    /// output, isolated mode and a loopback origin, all three together.
    /// </summary>
    public Agent(Storage storage, Settings settings, string? testOutput = null, bool testSystemPrinter = false)
    {
        this.storage = storage; this.settings = settings; this.testOutput = testOutput;
        if (testSystemPrinter &&
            (testOutput is null || !settings.IsolatedTestMode || !Api.ValidateOrigin(settings.Origin, true).IsLoopback))
            throw new InvalidOperationException("Synthetic system printer requires loopback and test output.");
        this.testSystemPrinter = testSystemPrinter;
        journal = storage.LoadJournal();
        // Entries still in an in-flight status at startup were left by a process that ended
        // mid-job. A private entry that never asked for permission becomes retry with
        // transfer_interrupted; any other one may already have printed, so it becomes
        // needs_attention, with submission_uncertain for private entries and no code for others.
        foreach (var e in journal.Where(e => e.Status is "claimed" or "spooling" or "receiving" or "prepared" or "permission_requested"))
        {
            e.Status = e.IsPrivate && !e.PermissionRequested ? "retry" : "needs_attention";
            e.ErrorCode = e.IsPrivate
                ? e.PermissionRequested ? "submission_uncertain" : "transfer_interrupted"
                : null;
            e.ErrorMessage = e.Status == "retry" ? UiText.Get("S002") : UiText.Get("S003");
            // Clearing Acknowledged marks the rewritten status as not yet reported, and the fresh
            // UpdatedAt moves it to the top of History.
            e.Acknowledged = false; e.UpdatedAt = DateTimeOffset.UtcNow;
        }
        SaveJournal();
        storage.ClearCache();
        printerRefresh = new CoalescedRefresh(
            RefreshPrinters,
            error => storage.Log("inventory_failed", error: error));
        // The refresh runs on every snapshot change from now on; Dispose removes this handler so a
        // disposed agent is not refreshed.
        Printers.SnapshotChanged += printerRefresh.Request;
    }

    public JournalEntry[] History
    {
        // Copies the 100 most recently updated entries under the lock, so callers enumerate a
        // snapshot that later journal writes cannot disturb.
        get { lock (gate) return journal.OrderByDescending(e => e.UpdatedAt).Take(100).ToArray(); }
    }

    internal DashboardEntry[] DashboardHistory
    {
        get
        {
            // Projects every journal entry in stored order, unsorted and uncapped, to the fields
            // the dashboard needs.
            lock (gate) return journal
                .Select(e => new DashboardEntry(e.DeviceId, e.Id, e.Status, e.UpdatedAt))
                .ToArray();
        }
    }

    /// <summary>
    /// Enumerates printers on the thread pool outside gate so slow driver queries do not block
    /// other gate users. disposed is checked both before and after the await because Dispose can
    /// run while enumeration is in progress.
    /// </summary>
    public async Task RefreshPrinters()
    {
        await inventorySync.WaitAsync();
        try
        {
            lock (gate) if (disposed) return;
            var printers = await Task.Run(Printers.Enumerate);
            bool changed;
            lock (gate)
            {
                if (disposed) return;
                // Changed is raised only when the new list differs element by element from the
                // previous one.
                changed = !PrinterList.SequenceEqual(printers);
                PrinterList = printers;
                var wasInitialized = settings.PrinterDefaultsInitialized;
                // Copied to an array so the comparison below still sees the pairs from before
                // Initialize, even if Initialize edits the dictionary in place. Settings are saved
                // only when the initialized flag or these pairs changed.
                var previousChoices = settings.SharedPrinters.ToArray();
                PrinterSelection.Initialize(settings, printers);
                if (wasInitialized != settings.PrinterDefaultsInitialized ||
                    !previousChoices.SequenceEqual(settings.SharedPrinters))
                    storage.SaveSettings(settings);
            }
            // Raised outside the lock so handlers can call back into the agent without re-entering
            // gate.
            if (changed) Changed?.Invoke();
        }
        finally
        {
            inventorySync.Release();
        }
    }

    public bool IsShared(string key) { lock (gate) return settings.SharedPrinters.GetValueOrDefault(key); }
    /// <summary>
    /// False whenever no device id is set, so entries cannot be matched to a cleared pairing;
    /// otherwise the entry's device id must equal the current one.
    /// </summary>
    internal bool OwnsAttempt(JournalEntry entry) => !string.IsNullOrWhiteSpace(settings.DeviceId) && entry.DeviceId == settings.DeviceId;
    /// <summary>
    /// Only 401 counts as revoked credentials; 403 and every other status leave the pairing in
    /// place here.
    /// </summary>
    internal static bool InvalidatesCredentials(HttpStatusCode statusCode) =>
        statusCode == HttpStatusCode.Unauthorized;
    internal void MarkConnectionHealthy()
    {
        // Does nothing when no issue is recorded, so healthy polls do not raise Changed on every
        // iteration.
        if (ConnectionIssue is null) return;
        ConnectionIssue = null;
        Changed?.Invoke();
    }
    /// <summary>
    /// Returns false after a 401, once the credentials have been forgotten, which tells Run to
    /// leave its loop and DisconnectSequence not to restart. Any other error keeps the credentials,
    /// shows the API message or generic text, and returns true.
    /// </summary>
    internal bool RecordConnectionFailure(Exception error)
    {
        if (error is ApiException { StatusCode: var status } && InvalidatesCredentials(status))
        {
            storage.Log("authorization_revoked", error: error);
            ForgetCredentials();
            UpdateState(error.Message);
            return false;
        }
        storage.Log("poll_failed", error: error);
        ConnectionIssue = error is ApiException ? error.Message : UiText.Get("S004");
        UpdateState(ConnectionIssue);
        return true;
    }

    private bool IsAllowedPrinter(PrinterInfo printer)
    {
        // In test-output mode only the PDF printer named here qualifies; otherwise a printer must
        // be non-virtual and have probed capabilities.
        return testOutput is not null
            ? printer.Name == "Microsoft Print to PDF"
            : !printer.IsVirtual && printer.Capabilities is not null;
    }

    /// <summary>
    /// Polls the inventory every 500 ms for up to 60 seconds until exactly one allowed printer is
    /// online with capabilities, then shares only that printer, unshares every other one, and posts
    /// a heartbeat directly instead of going through BuildSharedInventory.
    /// </summary>
    internal async Task PublishTestPrinter(Api api, CancellationToken token)
    {
        if (testOutput is null) throw new InvalidOperationException("Test output is required.");
        var deadline = DateTimeOffset.UtcNow.AddSeconds(60);
        PrinterInfo[] printers;
        while (true)
        {
            await RefreshPrinters();
            printers = PrinterList.Where(IsAllowedPrinter).ToArray();
            if (printers.Length == 1 && printers[0].Capabilities is not null && printers[0].Online) break;
            if (DateTimeOffset.UtcNow >= deadline) throw new InvalidOperationException("Microsoft Print to PDF must be installed and its driver probe available for integration testing.");
            await Task.Delay(TimeSpan.FromMilliseconds(500), token);
        }
        foreach (var printer in PrinterList) SetShared(printer.Key, printer.Name == "Microsoft Print to PDF");
        if (printers.Length != 1) throw new InvalidOperationException("Microsoft Print to PDF must be installed for integration testing.");
        // In synthetic system-printer mode the PDF printer is re-published as a non-virtual
        // default printer limited to A4, mono and simplex, reusing its reported A4 media entry;
        // SingleOrDefault also throws if that entry appears more than once.
        if (testSystemPrinter)
        {
            var discoveryDeadline = DateTimeOffset.UtcNow.AddSeconds(30);
            while (printers[0].Capabilities is null && DateTimeOffset.UtcNow < discoveryDeadline)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500), token);
                await RefreshPrinters();
                printers = PrinterList.Where(IsAllowedPrinter).ToArray();
            }
            var pdfMedia = printers[0].Capabilities?.MediaSizes.SingleOrDefault(m => m.Id == "a4") ??
                throw new InvalidOperationException("Microsoft PDF must report A4 for the synthetic system-printer fixture.");
            printers =
            [
                printers[0] with
                {
                    Name = "Test A4 mono (Microsoft PDF)", IsVirtual = false, IsDefault = true,
                    Capabilities = new PrinterCapabilities([pdfMedia], ["mono"], ["simplex"],
                        new PrinterDefaults("a4", "mono", "simplex"))
                }
            ];
        }
        await api.Post<JsonElement>("/v1/agent/heartbeat", new { agent_version = Product.Version, printers }, token);
    }

    internal async Task<JournalEntry> RunOneTest(Api api, CancellationToken token)
    {
        // Same as TryRunOneTest, but an empty queue becomes an exception.
        return await TryRunOneTest(api, token) ?? throw new InvalidOperationException("The synthetic queue returned no job.");
    }

    /// <summary>
    /// Claims one job from the v1 queue and processes it. The result is the most recently updated
    /// journal entry with that job id among the 100 History returns.
    /// </summary>
    internal async Task<JournalEntry?> TryRunOneTest(Api api, CancellationToken token)
    {
        if (testOutput is null) throw new InvalidOperationException("Test output is required.");
        PrintProcessBoundary.EnsureHealthy();
        var response = await api.Post<ClaimResponse>("/v1/agent/claim", new { }, token);
        if (response.Job is null) return null; await Process(api, response.Job, token);
        return History.First(e => e.Id == response.Job.Id);
    }

    public void SetShared(string key, bool enabled)
    {
        lock (gate)
        lock (settings)
        {
            // Returns early only when the key already exists with the same value; a missing key
            // set to false is still written, so the choice becomes explicit.
            if (settings.SharedPrinters.GetValueOrDefault(key) == enabled && settings.SharedPrinters.ContainsKey(key)) return;
            settings.SharedPrinters[key] = enabled;
            // Unsharing the printer that is waiting to become default drops that pending default,
            // so an unshared printer is never pushed as the default.
            if (!enabled && settings.PendingDefaultPrinterKey == key) settings.PendingDefaultPrinterKey = null;
            storage.SaveSettings(settings);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Validates every requested change first, then applies them to settings as one unit and
    /// restores the previous values if saving fails.
    /// </summary>
    internal void SavePrinterSelection(IReadOnlyDictionary<string, bool> choices, string? preferredKey)
    {
        lock (gate)
        lock (settings)
        {
            // A first-time save is refused when nothing is shared yet and no listed printer can be
            // chosen.
            if (!settings.PrinterDefaultsInitialized && settings.SharedPrinters.Count == 0 &&
                !PrinterList.Any(PrinterSelection.CanChoose))
                throw new InvalidOperationException(UiText.Get("S005"));
            // Only printers that are newly enabled must pass CanChoose; printers already shared
            // may stay shared even if currently unavailable.
            foreach (var choice in choices.Where(c => c.Value && !settings.SharedPrinters.GetValueOrDefault(c.Key)))
            {
                var candidate = PrinterList.SingleOrDefault(p => p.Key == choice.Key);
                if (!PrinterSelection.CanChoose(candidate))
                    throw new InvalidOperationException(UiText.Get("S006"));
            }
            if (preferredKey is not null)
            {
                var preferred = PrinterList.SingleOrDefault(p => p.Key == preferredKey);
                // The preferred printer must be enabled within this choices map itself; a printer
                // shared earlier but absent from choices is rejected.
                if (!choices.GetValueOrDefault(preferredKey) || !PrinterSelection.CanChoose(preferred))
                    throw new InvalidOperationException(UiText.Get("S007"));
            }
            var previousChoices = settings.SharedPrinters;
            var previousDefault = settings.PendingDefaultPrinterKey;
            var previousInitialized = settings.PrinterDefaultsInitialized;
            try
            {
                // A new dictionary is built, so the original one, still held in previousChoices,
                // stays untouched for the rollback.
                var next = new Dictionary<string, bool>(previousChoices);
                foreach (var choice in choices) next[choice.Key] = choice.Value;
                settings.SharedPrinters = next;
                // The pending default is dropped when the new map no longer shares its printer.
                if (previousDefault is not null && !next.GetValueOrDefault(previousDefault))
                    settings.PendingDefaultPrinterKey = null;
                // A pending value is recorded only when it differs from the current selection.
                // Example: with server default "A" and nothing pending, preferred "A" records
                // nothing, while preferred "B" makes "B" pending.
                if (preferredKey is not null && preferredKey != SelectedDefaultKey)
                    settings.PendingDefaultPrinterKey = preferredKey;
                // Any non-empty choices map marks defaults as initialized; an empty one keeps the
                // earlier flag.
                settings.PrinterDefaultsInitialized = previousInitialized || choices.Count > 0;
                storage.SaveSettings(settings);
            }
            catch
            {
                // If SaveSettings throws, the in-memory settings return to the values that are
                // still on disk.
                settings.SharedPrinters = previousChoices;
                settings.PendingDefaultPrinterKey = previousDefault;
                settings.PrinterDefaultsInitialized = previousInitialized;
                throw;
            }
        }
        Changed?.Invoke();
    }

    public void SetPaused(bool paused)
    {
        // Run checks Paused once per iteration after Reconcile, so a job already being processed
        // is not interrupted.
        Paused = paused;
        UpdateState(paused ? UiText.Get("S008") : UiText.Get("S327"));
    }
    public void Start()
    {
        CancellationTokenSource current;
        lock (gate)
        {
            // Refused after an update stop, while a worker is running, or without a device token.
            // Checking and creating under gate keeps two concurrent callers from starting two
            // loops.
            if (Volatile.Read(in updateStopRequested) != 0 ||
                !CanStartWorker(Running, settings.DeviceToken))
                return;
            // The previous source belongs to a completed loop, because Running was false, so it
            // can be disposed before it is replaced.
            cancellation?.Dispose(); cancellation = new(); current = cancellation;
            loop = Task.Run(() => Run(current.Token));
        }
    }
    internal static bool CanStartWorker(bool running, string? credential) =>
        !running && !string.IsNullOrEmpty(credential);
    public async Task Stop()
    {
        // Does nothing if the worker was never started. Run returns on cancellation of its own
        // token instead of throwing, so awaiting the loop normally completes quietly.
        if (cancellation is null) return;
        cancellation.Cancel(); if (loop is not null) await loop; UpdateState(UiText.Get("S328"));
    }

    /// <summary>
    /// Unlike Stop, this never cancels the token. The flag makes Run exit at its next check, so a
    /// transfer or spool already in progress can finish. Setting it under gate orders it against
    /// Start, which then refuses to launch a new worker.
    /// </summary>
    internal async Task StopForUpdate()
    {
        Task? work;
        lock (gate)
        {
            Volatile.Write(ref updateStopRequested, 1);
            work = loop;
        }
        if (work is not null) await work;
        UpdateState(UiText.Get("S329"));
    }

    /// <summary>
    /// Stops the worker, asks the backend to revoke this device within 30 seconds, then clears
    /// local credentials. If the revoke fails, RecordConnectionFailure either forgets the
    /// credentials (401) or keeps them and restarts the worker; the error still reaches the caller.
    /// </summary>
    public Task Disconnect() => DisconnectSequence(Stop, async () =>
    {
        using var api = new Api(settings);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await api.Post<JsonElement>("/v1/agent/disconnect", new { }, timeout.Token);
    }, () =>
    {
        ForgetCredentials();
        UpdateState(UiText.Get("S330"));
    }, RecordConnectionFailure, Start);

    internal static async Task DisconnectSequence(
        Func<Task> stop,
        Func<Task> revoke,
        Action forget,
        Func<Exception, bool> retainAndRecover,
        Action restart)
    {
        // forget runs only after a successful revoke; on failure the exception is always rethrown,
        // after restart when retainAndRecover returned true.
        await stop();
        try { await revoke(); }
        catch (Exception error)
        {
            if (retainAndRecover(error)) restart();
            throw;
        }
        forget();
    }

    private void ForgetCredentials()
    {
        // Clears the pairing and every cached server-derived value, then persists; the journal is
        // left as it is.
        settings.DeviceToken = null; settings.DeviceId = null;
        settings.PairedPhoneName = null; settings.PendingPairing = null; QriDefaultKey = null; QriDefaultId = null;
        RemotePrinters = [];
        Phones = Array.Empty<LinkedPhone>();
        PhoneCount = null;
        PhoneOffset = 0;
        PhonesIssue = null;
        ConnectionIssue = null;
        storage.SaveSettings(settings);
    }

    private async Task Run(CancellationToken token)
    {
        using var api = new Api(settings);
        // Consecutive failure count used for the backoff below; reset after each successful claim.
        var failures = 0;
        // MinValue makes the first iteration publish the inventory at once.
        var heartbeatAt = DateTimeOffset.MinValue;
        while (!token.IsCancellationRequested && Volatile.Read(in updateStopRequested) == 0)
        {
            try
            {
                // At least 25 seconds after the last complete publish, the agent refreshes the
                // inventory, publishes shared printers, reads the server default and pushes any
                // pending default.
                if (DateTimeOffset.UtcNow - heartbeatAt > TimeSpan.FromSeconds(25))
                {
                    await RefreshPrinters();
                    // Until a system inventory snapshot exists, nothing is published or claimed;
                    // the loop waits 3 seconds and retries.
                    if (!HasInventorySnapshot)
                    {
                        UpdateState(UiText.Get("S009"));
                        await Task.Delay(TimeSpan.FromSeconds(3), token);
                        continue;
                    }
                    // Waiting with the loop token lets Stop cancel a wait that sits behind a slow
                    // SetDefault.
                    await printerSync.WaitAsync(token);
                    try
                    {
                        await PublishSharedPrinters(api, token);
                        await RefreshDefault(api, token);
                        try
                        {
                            // Transient failures while pushing the pending default are only
                            // logged; the key stays pending and is pushed again at the next
                            // heartbeat. A 401 or the loop's own cancellation propagates to the
                            // outer catch.
                            await SyncPendingDefault(api, token, alreadyPublished: true);
                        }
                        catch (Exception error) when (CanDeferAcknowledgement(error, token))
                        {
                            storage.Log("default_sync_pending", error: error);
                        }
                    }
                    finally { printerSync.Release(); }
                    // Updated only after the whole block succeeds, so a failed publish is retried
                    // on the next iteration after the backoff.
                    heartbeatAt = DateTimeOffset.UtcNow;
                }
                StartLanHints(token);
                await Reconcile(api, token);
                // Checked after Reconcile, so an update drain exits before a new job is claimed.
                if (Volatile.Read(in updateStopRequested) != 0) return;
                if (Paused)
                {
                    MarkConnectionHealthy(); UpdateState(UiText.Get("S008")); await Task.Delay(TimeSpan.FromSeconds(2), token); continue;
                }
                PrintProcessBoundary.EnsureHealthy();
                // A fresh identity is created on every iteration and disposed at its end, whether
                // or not a job is claimed.
                using var identity = new PrivateIdentity(storage, settings);
                var response = await api.Post<PrivateClaimResponse>(
                    "/v2/private/agent/claim", new { }, token);
                failures = 0;
                MarkConnectionHealthy();
                UpdateState(UiText.Get("S010"));
                if (response.Job is not null)
                {
                    lastActive = DateTimeOffset.UtcNow;
                    await ProcessPrivate(api, identity, response.Job, token);
                    // After a job the loop claims again at once, skipping the idle delay.
                    continue;
                }
                var idle = DateTimeOffset.UtcNow - lastActive;
                // Waits the longer of the idle tier and the server hint clamped to 0 to 30
                // seconds. Example: 10 minutes idle gives 5; a hint of 45 clamps to 30, so the
                // wait is 30 seconds, while a hint of 0 leaves 5.
                var delay = Math.Max(
                    idle < TimeSpan.FromMinutes(5) ? 2 : idle < TimeSpan.FromHours(1) ? 5 : 15,
                    Math.Clamp(response.PollAfterSeconds, 0, 30));
                await Task.Delay(TimeSpan.FromSeconds(delay), token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception error)
            {
                // The loop ends when credentials were revoked, leaving the agent unpaired, or when
                // an update stop is pending.
                if (!RecordConnectionFailure(error) || Volatile.Read(in updateStopRequested) != 0) break;
                failures++;
                try
                {
                    // Backoff is 3·2^min(failures,5) seconds, capped at 60: 6, 12, 24 and 48
                    // seconds for the first four failures, then 60.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(60, 3 * Math.Pow(2, Math.Min(failures, 5)))), token);
                }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>
    /// True for non-401 API errors and for network, IO or timeout errors while the loop token is
    /// not cancelled; a 401 is not deferred so it can reach RecordConnectionFailure.
    /// </summary>
    internal static bool CanDeferAcknowledgement(Exception error, CancellationToken token) =>
        !token.IsCancellationRequested && (error is ApiException apiError
            ? apiError.StatusCode != HttpStatusCode.Unauthorized
            : error is HttpRequestException or IOException or OperationCanceledException);

    /// <summary>
    /// Stores the server's printer list and default id. QriDefaultKey becomes the local key of the
    /// listed printer with that id, or null when the default is not in the list; Changed is raised
    /// only if the id or the list changed.
    /// </summary>
    private async Task RefreshDefault(Api api, CancellationToken token)
    {
        var response = await api.GetJson<PrinterDefaultResponse>("/v1/printers/default", token);
        var changed = QriDefaultId != response.PrinterId || !RemotePrinters.AsSpan().SequenceEqual(response.Printers);
        RemotePrinters = response.Printers;
        QriDefaultId = response.PrinterId;
        QriDefaultKey = response.Printers.FirstOrDefault(p => p.Id == response.PrinterId)?.Key;
        if (changed) Changed?.Invoke();
    }
    /// <summary>
    /// The inventory is copied under gate, and the network post happens outside the lock.
    /// </summary>
    private async Task PublishSharedPrinters(Api api, CancellationToken token)
    {
        PrinterInfo[] printers;
        if (!HasInventorySnapshot) throw new InvalidOperationException(UiText.Get("S012"));
        lock (gate)
        {
            printers = BuildSharedInventory(
                PrinterList, settings.SharedPrinters, testOutput is not null);
        }
        await api.Post<JsonElement>("/v1/agent/heartbeat", new { agent_version = Product.Version, printers }, token);
    }

    private bool HasInventorySnapshot => syntheticInventory || Printers.HasInventorySnapshot;

    /// <summary>
    /// Keeps shared printers, restricted to the named PDF printer in test mode and to non-virtual
    /// printers otherwise, and reports any printer without capabilities as offline. Example: a
    /// shared physical printer whose probe failed is sent with Online false instead of being
    /// omitted.
    /// </summary>
    internal static PrinterInfo[] BuildSharedInventory(
        IEnumerable<PrinterInfo> printers,
        IReadOnlyDictionary<string, bool> sharing,
        bool pdfTest = false)
    {
        return printers
            .Where(p => sharing.GetValueOrDefault(p.Key) && (pdfTest
                ? p.Name == "Microsoft Print to PDF"
                : !p.IsVirtual))
            .Select(p => p.Capabilities is null ? p with { Online = false } : p)
            .ToArray();
    }

    /// <summary>
    /// One 90-second budget covers both waiting for printerSync and the server sync. The candidate
    /// is checked against the local inventory before settings change; API failures are recorded,
    /// and a 401 forgets the credentials.
    /// </summary>
    public async Task SetDefault(string key)
    {
        using var api = new Api(settings);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        await printerSync.WaitAsync(timeout.Token);
        try
        {
            var candidate = PrinterList.SingleOrDefault(p => p.Key == key)
                ?? throw new InvalidOperationException(UiText.Get("S013"));
            if (PrinterSelection.UnavailableReason(candidate) is { } problem)
                throw new InvalidOperationException(problem);
            lock (gate)
            lock (settings)
            {
                // The choice is persisted as pending before any network call, so if the sync below
                // fails, Run's heartbeat pushes it again.
                settings.SharedPrinters[key] = true;
                settings.PendingDefaultPrinterKey = key;
                settings.PrinterDefaultsInitialized = true;
                storage.SaveSettings(settings);
            }
            Changed?.Invoke();
            await SyncPendingDefault(api, timeout.Token);
        }
        catch (ApiException error)
        {
            RecordConnectionFailure(error);
            throw;
        }
        finally
        {
            printerSync.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Returns quietly when nothing is pending, the device is unpaired, or the pending printer
    /// cannot be chosen right now; the key stays pending in each of these cases.
    /// </summary>
    private async Task SyncPendingDefault(
        Api api,
        CancellationToken token,
        bool alreadyPublished = false)
    {
        var key = settings.PendingDefaultPrinterKey;
        var deviceId = settings.DeviceId;
        if (key is null || deviceId is null || string.IsNullOrEmpty(settings.DeviceToken)) return;
        if (!PrinterSelection.CanChoose(PrinterList.SingleOrDefault(p => p.Key == key))) return;
        // deviceId is captured before the sequence, so each step can abort if the agent is
        // disconnected or re-paired while it runs.
        await SelectDefaultSequence(
            key,
            () => settings.DeviceId == deviceId && !string.IsNullOrEmpty(settings.DeviceToken),
            () => alreadyPublished ? Task.CompletedTask : PublishSharedPrinters(api, token),
            async () =>
            {
                await RefreshDefault(api, token);
                return RemotePrinters;
            },
            id => api.Post<JsonElement>("/v1/printers/default", new { printer_id = id }, token));
        // The second server read must show the requested printer as default; otherwise the key
        // stays pending and the caller gets an error.
        if (QriDefaultKey != key) throw new InvalidOperationException(UiText.Get("S014"));
        lock (gate)
        lock (settings)
        {
            // Cleared only if the pending key is still the one just pushed, so a newer choice made
            // during the network calls is kept.
            if (settings.PendingDefaultPrinterKey == key)
            {
                settings.PendingDefaultPrinterKey = null;
                storage.SaveSettings(settings);
            }
        }
        Changed?.Invoke();
    }

    internal async Task SynchronizeDiagnosticDefault()
    {
        // Runs only in isolated mode against a loopback origin, with a 10-second limit that
        // includes waiting for printerSync.
        if (!settings.IsolatedTestMode || !Api.ValidateOrigin(settings.Origin, true).IsLoopback)
            throw new InvalidOperationException("Loopback fixture only.");
        using var api = new Api(settings);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await printerSync.WaitAsync(deadline.Token);
        try
        {
            await SyncPendingDefault(api, deadline.Token);
        }
        finally { printerSync.Release(); }
    }

    internal async Task ReconcileDiagnostic()
    {
        // Same isolated loopback restriction, with a 10-second limit.
        if (!settings.IsolatedTestMode || !Api.ValidateOrigin(settings.Origin, true).IsLoopback)
            throw new InvalidOperationException("Loopback fixture only.");
        using var api = new Api(settings);
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await Reconcile(api, deadline.Token);
    }

    internal void ConfigureDiagnosticPrinters(params PrinterInfo[] printers)
    {
        // Replaces the inventory and marks it synthetic so publishing passes the snapshot check; a
        // later RefreshPrinters overwrites PrinterList with the real enumeration.
        if (!settings.IsolatedTestMode) throw new InvalidOperationException("Isolated fixture only.");
        PrinterList = printers.ToList();
        syntheticInventory = true;
    }

    /// <summary>
    /// Reads one page of linked phones starting at offset; with no device token it returns without
    /// a request.
    /// </summary>
    public async Task RefreshPhones(int offset = 0)
    {
        if (string.IsNullOrEmpty(settings.DeviceToken)) return;
        await phoneSync.WaitAsync();
        try
        {
            var device = settings.DeviceId;
            using var api = new Api(settings);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var page = await api.GetJson<PhoneListResponse>("/v1/agent/phones", timeout.Token, offset);
            // Revocation intentionally does not cancel background reads. A late
            // response must not repopulate a device list for a forgotten installation.
            if (settings.DeviceId != device || string.IsNullOrEmpty(settings.DeviceToken)) return;
            // A page is accepted only if the total is non-negative, the offset is echoed, the
            // limit is exactly 100, there are at most 100 entries, and each has a non-blank id of
            // at most 128 characters and a non-blank name. Otherwise the previous list is kept and
            // the issue text is shown.
            if (page.Total < 0 || page.Offset != offset || page.Limit != 100 || page.Phones.Length > 100 ||
                page.Phones.Any(p => string.IsNullOrWhiteSpace(p.Id) || p.Id.Length > 128 || string.IsNullOrWhiteSpace(p.Name)))
                throw new InvalidDataException(UiText.Get("S015"));
            var changed = PhoneCount != page.Total || PhoneOffset != offset ||
                !Phones.AsSpan().SequenceEqual(page.Phones) || PhonesIssue is not null;
            Phones = page.Phones; PhoneCount = page.Total; PhoneOffset = offset; PhonesIssue = null;
            if (changed) Changed?.Invoke();
        }
        catch (Exception error)
        {
            storage.Log("phones_refresh_failed", error: error);
            if (error is ApiException { StatusCode: HttpStatusCode.Unauthorized })
                RecordConnectionFailure(error);
            var issue = UiText.Get("S016");
            // Changed is raised only when the issue text actually changes.
            if (PhonesIssue != issue) { PhonesIssue = issue; Changed?.Invoke(); }
        }
        finally
        {
            phoneSync.Release();
        }
    }

    public async Task RevokePhone(string installationId)
    {
        // Only an id present in the currently loaded page can be revoked.
        if (string.IsNullOrWhiteSpace(installationId) || installationId.Length > 128 ||
            !Phones.Any(p => p.Id == installationId)) throw new InvalidOperationException(UiText.Get("S017"));
        var device = settings.DeviceId;
        using var api = new Api(settings);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await api.Post<JsonElement>($"/v1/agent/phones/{Uri.EscapeDataString(installationId)}/revoke", new { }, timeout.Token, stage: ApiStage.Phones);
        // If the pairing changed while the request was in flight, no local key is removed and no
        // list is reloaded.
        if (device != settings.DeviceId) return;
        // The local identity is updated only when a privacy recipient key id is configured;
        // afterwards the page the user was viewing is reloaded.
        if (settings.PrivacyRecipientKid is not null)
        {
            using var identity = new PrivateIdentity(storage, settings);
            identity.Revoke(device!, installationId);
        }
        await RefreshPhones(PhoneOffset);
    }

    /// <summary>
    /// Runs in a fixed order: publish, read, set by remote id, read again, with the device checked
    /// before and after each await so that a disconnect or re-pair stops it before the next write.
    /// Example: key "k1" with the server entry {Id "r7", Key "k1"} posts printer_id "r7"; a key the
    /// server does not list throws before any write.
    /// </summary>
    internal static async Task SelectDefaultSequence(
        string key, Func<bool> sameDevice, Func<Task> publish,
        Func<Task<RemotePrinter[]>> read, Func<string, Task> set)
    {
        void Ensure() { if (!sameDevice()) throw new InvalidOperationException(UiText.Get("S018")); }
        Ensure(); await publish(); Ensure();
        var first = await read(); Ensure();
        var candidate = first.SingleOrDefault(p => p.Key == key) ?? throw new InvalidOperationException(UiText.Get("S019"));
        await set(candidate.Id); Ensure(); await read(); Ensure();
    }

    /// <summary>
    /// Handles one v1 job: downloads it, prepares it, reports spooling, submits it and reports
    /// submitted, persisting each status before the matching server report.
    /// </summary>
    private async Task Process(Api api, ClaimedJob job, CancellationToken token)
    {
        JournalEntry entry;
        lock (gate)
        {
            var existing = journal.FirstOrDefault(e => e.Id == job.Id);
            // A job id that is already in the journal is not printed again; a separate
            // needs_attention entry is added and its status is reported and acknowledged.
            if (existing is not null)
            {
                entry = new JournalEntry
                {
                    DeviceId = settings.DeviceId,
                    Id = job.Id,
                    AttemptToken = job.AttemptToken,
                    DocumentName = job.DocumentName,
                    Status = "needs_attention",
                    ErrorMessage = UiText.Get("S020")
                };
                journal.Add(entry);
                SaveJournal();
            }
            else
            {
                entry = new JournalEntry
                {
                    DeviceId = settings.DeviceId,
                    Id = job.Id,
                    AttemptToken = job.AttemptToken,
                    DocumentName = job.DocumentName
                };
                journal.Add(entry);
                SaveJournal();
            }
        }
        if (entry.Status == "needs_attention")
        {
            await api.Status(entry, token);
            entry.Acknowledged = true;
            SaveJournal();
            return;
        }
        string? file = null;
        // submissionUncertain becomes true once spooling is saved; any later failure records
        // needs_attention instead of failed, because the document may already be in the spooler.
        var submissionUncertain = false; Busy = true;
        try
        {
            PrinterInfo printer;
            // The printer must still be listed, allowed and shared when the job runs, not just
            // when the job was queued.
            lock (gate)
                printer = PrinterList.FirstOrDefault(p => p.Key == job.PrinterKey && IsAllowedPrinter(p) && settings.SharedPrinters.GetValueOrDefault(p.Key))
                    ?? throw new InvalidOperationException(UiText.Get("S021"));
            if (!printer.Online) throw new InvalidOperationException(UiText.Get("S022"));
            entry.PrinterName = printer.Name; UpdateState(UiText.Get("S023") + printer.Name);
            // A random name in the cache directory; finally deletes it whether the job succeeds or
            // fails.
            file = Path.Combine(storage.CacheDirectory, Guid.NewGuid().ToString("N") + ".pdf");
            await api.Download(job, file, token);
            await using var prepared = await PrintProcessBoundary.PrepareAsync(
                job, printer.Name, file, storage.CacheDirectory, token, testOutput);
            // The rendered page count must lie between 1 and MaxPages and equal the server's count
            // when the server supplied one.
            Agent.ValidatePageCount(job.DocumentPages, prepared.PageCount);
            // The last cancellation point before the stage where failures become uncertain.
            token.ThrowIfCancellationRequested();
            // Persisted before the submit, so a restart from here reclassifies the entry as
            // needs_attention in the constructor.
            entry.Status = "spooling";
            entry.UpdatedAt = DateTimeOffset.UtcNow;
            SaveJournal();
            submissionUncertain = true;
            await api.Status(entry, token);
            UpdateState(UiText.Get("S024") + printer.Name);
            await prepared.SubmitAsync(token);
            entry.Status = "submitted";
            entry.ErrorMessage = null;
            entry.UpdatedAt = DateTimeOffset.UtcNow;
            SaveJournal();
            storage.Log("submitted_to_windows", job.Id);
            await api.Status(entry, token);
            entry.Acknowledged = true;
            SaveJournal();
            UpdateState(UiText.Get("S025"));
        }
        catch (Exception error)
        {
            // A job already marked submitted keeps that status; only its final report failed.
            if (entry.Status != "submitted")
            {
                entry.Status = submissionUncertain ? "needs_attention" : "failed";
                entry.ErrorMessage = submissionUncertain ? UiText.Get("S026") : SafeError(error);
                entry.UpdatedAt = DateTimeOffset.UtcNow;
                SaveJournal();
            }
            storage.Log("job_interrupted", job.Id, error);
            UpdateState(entry.ErrorMessage ?? UiText.Get("S027"));
            try
            {
                // The status report uses its own 15-second source so it still runs when the job
                // token is cancelled; if it fails, the entry stays unacknowledged and the failure
                // is logged.
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await api.Status(entry, cleanup.Token);
                entry.Acknowledged = true;
                SaveJournal();
            }
            catch (Exception cleanupError) { storage.Log("status_ack_pending", job.Id, cleanupError); }
        }
        finally
        {
            if (file is not null)
                try { File.Delete(file); } catch (IOException) { }
            Busy = false; Changed?.Invoke();
        }
    }

    /// <summary>
    /// Shows messages only from exception types that carry UI text; cancellations and any other
    /// exception map to fixed texts.
    /// </summary>
    private static string SafeError(Exception error) => error switch
    {
        InvalidDataException or InvalidOperationException or ApiException => error.Message,
        OperationCanceledException => UiText.Get("S028"),
        _ => UiText.Get("S029")
    };

    private void SaveJournal()
    {
        lock (gate)
        {
            // Once there are more than 1000 entries, acknowledged ones older than 30 days are
            // removed. Unacknowledged entries are kept at any age, so the count can stay above
            // 1000.
            if (journal.Count > 1000)
                journal.RemoveAll(e => e.Acknowledged && e.UpdatedAt < DateTimeOffset.UtcNow.AddDays(-30));
            storage.SaveJournal(journal);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Example: server 3 with rendered 3 passes; no server count with rendered 5 passes; rendered
    /// 0, or server 3 with rendered 4, throws.
    /// </summary>
    internal static void ValidatePageCount(int? authoritativePages, int renderedPages)
    {
        if (renderedPages is < 1 or > PdfPrinter.MaxPages ||
            authoritativePages.HasValue && authoritativePages != renderedPages)
            throw new InvalidDataException(UiText.Get("S030"));
    }

    internal void ConfigureDiagnosticSnapshot(bool offline = false)
    {
        // Allowed only in isolated mode with the specific UI-only token. It fills memory with a
        // sample inventory, history and phones, without saving the journal.
        if (!settings.IsolatedTestMode || settings.DeviceToken != "synthetic-ui-only")
            throw new InvalidOperationException("Isolated UI diagnostic only.");
        var capabilities = new PrinterCapabilities([new MediaSize("a4", "A4", 8270, 11690)], ["mono"], ["simplex"],
            new PrinterDefaults("a4", "mono", "simplex"));
        PrinterList = [new PrinterInfo("synthetic-printer", UiText.Get("S031"), true, false, !offline, capabilities, null)];
        if (offline) ConnectionIssue = UiText.Get("S032");
        settings.SharedPrinters["synthetic-printer"] = true;
        QriDefaultKey = "synthetic-printer";
        QriDefaultId = "synthetic-remote";
        // Per-day counts for the seven days ending today, 21 entries in total: day 0 is six days
        // before today's local date, at 09:00, and each index adds one minute.
        int[] perDay = [2, 4, 1, 5, 3, 2, 4];
        for (var day = 0; day < perDay.Length; day++)
        {
            for (var index = 0; index < perDay[day]; index++)
            {
                journal.Add(new JournalEntry
                {
                    Id = $"synthetic-preview-{day}-{index}",
                    DeviceId = "synthetic-device",
                    DocumentName = index == 0 ? "Document demonstrativ.pdf" : UiText.Get("S033"),
                    Status = "submitted",
                    Acknowledged = true,
                    UpdatedAt = DateTimeOffset.Now.Date.AddDays(day - 6).AddHours(9).AddMinutes(index)
                });
            }
        }
        journal.Add(new JournalEntry
        {
            Id = "synthetic-waiting", DeviceId = "synthetic-device", DocumentName = UiText.Get("S034"),
            Status = "retry", UpdatedAt = DateTimeOffset.UtcNow.AddMinutes(-3)
        });
        journal.Add(new JournalEntry
        {
            Id = "synthetic-attention", DeviceId = "synthetic-device", DocumentName = "Document de verificat.pdf",
            Status = "needs_attention", UpdatedAt = DateTimeOffset.UtcNow.AddMinutes(-2)
        });
        State = UiText.Get("S035");
        Phones =
        [
            new LinkedPhone("synthetic-phone-1", "Telefon demonstrativ", DateTimeOffset.UtcNow.AddDays(-3), DateTimeOffset.UtcNow),
            new LinkedPhone("synthetic-phone-2", "Al doilea telefon", DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddHours(-1))
        ];
        PhoneCount = Phones.Length;
    }

    private void UpdateState(string state)
    {
        // Identical text raises no event, so repeated status updates in the loop do not flood
        // observers.
        if (State == state) return;
        State = state;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // Setting the flag under gate makes an in-flight RefreshPrinters return without touching
        // PrinterList or settings; the token source and refresh helper are then disposed.
        lock (gate) disposed = true;
        Printers.SnapshotChanged -= printerRefresh.Request;
        printerRefresh.Dispose();
        cancellation?.Dispose();
    }

    internal async Task<JournalEntry?> TryRunOnePrivateTest(Api api, CancellationToken token)
    {
        // Runs only with file-only test output, in isolated mode, against a loopback origin;
        // Reconcile runs before the claim, as it does in Run.
        if (testOutput is null || !settings.IsolatedTestMode || !Api.ValidateOrigin(settings.Origin, true).IsLoopback)
            throw new InvalidOperationException("Private bridge requires isolated loopback and file-only output.");
        await Reconcile(api, token);
        using var identity = new PrivateIdentity(storage, settings);
        PrintProcessBoundary.EnsureHealthy();
        var result = await api.Post<PrivateClaimResponse>("/v2/private/agent/claim", new { }, token);
        if (result.Job is null) return null;
        await ProcessPrivate(api, identity, result.Job, token);
        // Matches on both job id and private attempt id, because one job id can have several
        // private attempts.
        return History.First(e => e.Id == result.Job.Id && e.PrivateAttemptId == result.Job.PrivateAttemptId);
    }

    private async Task ProcessPrivate(
        Api api, PrivateIdentity identity, PrivateJob job, CancellationToken token)
    {
        // The job is validated against this device, this identity's key id and the current time
        // before any journal entry exists.
        job.Validate(settings.DeviceId!, identity.Kid, DateTimeOffset.UtcNow);
        JournalEntry entry;
        lock (gate)
        {
            var mayReceive = PrivateMayReceive(journal, job);
            entry = new JournalEntry
            {
                IsPrivate = true,
                DeviceId = settings.DeviceId,
                Id = job.Id,
                AttemptToken = job.AttemptToken,
                PrivateAttemptId = job.PrivateAttemptId,
                PrivateResubmitCount = job.ResubmitCount,
                Status = mayReceive ? "receiving" : "needs_attention",
                ErrorCode = mayReceive ? null : "submission_uncertain",
                DocumentName = UiText.Get("S324")
            };
            // A resubmission of a job already recorded as submitted after permission is recorded
            // as submitted as well, reusing the earlier names, so it is only reported and not
            // printed again.
            if (PrivateHasKnownSubmission(journal, job))
            {
                var known = journal.First(e => e.IsPrivate && e.DeviceId == job.DeviceId && e.Id == job.Id &&
                    e.Status == "submitted" && e.PermissionRequested);
                entry.Status = "submitted"; entry.ErrorCode = null;
                entry.DocumentName = known.DocumentName; entry.PrinterName = known.PrinterName;
            }
            // If this exact attempt is already journaled, that entry is reused and the new one is
            // discarded without being added.
            var old = journal.FirstOrDefault(e => e.IsPrivate && e.Id == job.Id && e.PrivateAttemptId == job.PrivateAttemptId);
            if (old is not null) entry = old; else { journal.Add(entry); SaveJournal(); }
            // A reused entry stuck in receiving or prepared that may no longer receive becomes
            // retry with transfer_interrupted.
            if (!mayReceive && entry.Status is "receiving" or "prepared")
            {
                entry.Status = "retry"; entry.ErrorCode = "transfer_interrupted"; SaveJournal();
            }
        }
        // Anything other than a fresh receiving attempt is only reported to the server and
        // acknowledged.
        if (entry.Status != "receiving")
        {
            await api.Status(entry, token);
            entry.Acknowledged = true;
            SaveJournal();
            return;
        }
        string? file = null;
        // Tracks the current stage: each step sets the code a failure during it should record, and
        // the catch reads it. Example: a relay ticket request that fails leaves
        // transfer_interrupted, which maps to retry.
        string failureCode = "invalid_envelope";
        Busy = true;
        try
        {
            var senderKey = identity.Sender(job.DeviceId, job.InstallationId, job.SenderKid);
            failureCode = "printer_unavailable";
            PrinterInfo printer;
            // Unlike the v1 path, an offline printer is rejected here by the same lookup, as an
            // invalid job.
            lock (gate)
                printer = PrinterList.FirstOrDefault(p => p.Key == job.PrinterKey && IsAllowedPrinter(p) &&
                    settings.SharedPrinters.GetValueOrDefault(p.Key) && p.Online) ?? throw PrivateProtocol.Invalid();
            entry.PrinterName = printer.Name; UpdateState(UiText.Get("S325"));
            failureCode = "transfer_interrupted";
            var ticket = await api.Post<PrivateRelayTicket>(
                $"/v2/private/agent/jobs/{job.Id}/relay",
                new { attempt_token = job.AttemptToken, private_attempt_id = job.PrivateAttemptId }, token);
            // The ticket's transport field chooses the buffered HTTPS download or the relay
            // receiver.
            var buffered = ticket.Transport == "buffered_https_v1";
            var envelope = buffered
                ? await PrivateBuffered.Receive(api, ticket, job, token)
                : await PrivateRelay.Receive(ticket, job, settings.IsolatedTestMode, token);
            failureCode = "invalid_envelope";
            using var verified = PrivateProtocol.Document(
                envelope, identity.Key, identity.Kid, senderKey, job, DateTimeOffset.UtcNow);
            entry.DocumentName = verified.Name;
            failureCode = "local_io_error";
            file = Path.Combine(storage.CacheDirectory, Guid.NewGuid().ToString("N") + ".pdf");
            // The receipt acknowledgement is sent only for buffered transport, and a failure there
            // is recorded as transfer_interrupted.
            await PrivateBuffered.StoreAndAcknowledge(
                verified.Bytes, file,
                async receiptToken =>
                {
                    if (buffered)
                    {
                        failureCode = "transfer_interrupted";
                        await api.AcknowledgePrivateEnvelope(job, receiptToken);
                    }
                }, token);
            failureCode = "invalid_pdf";
            await using var prepared = await PrintProcessBoundary.PrepareAsync(
                job.RenderJob(verified),
                printer.Name, file, storage.CacheDirectory, token, testOutput);
            // Private jobs carry no server page count, so only the 1..MaxPages range is checked.
            Agent.ValidatePageCount(null, prepared.PageCount);
            token.ThrowIfCancellationRequested();
            failureCode = "transfer_interrupted";
            // Expiry of the document or the lease is checked after preparation and before asking
            // permission; failing here maps to retry.
            if (verified.ExpiresAt <= DateTimeOffset.UtcNow || job.LeaseExpiresAt <= DateTimeOffset.UtcNow)
                throw PrivateProtocol.Invalid();
            // Persisted before asking permission, so a restart from here turns the entry into
            // retry instead of needs_attention.
            entry.Status = "prepared"; SaveJournal();
            var authorizationRequest = WelcomeTestPage.Authorization(
                job, verified.Bytes, prepared.PageCount);
            await Agent.AuthorizeAndSubmit(entry, prepared.PageCount, SaveJournal,
                () => api.Post<PrivateAuthorization>(
                    $"/v2/private/agent/jobs/{job.Id}/authorize", authorizationRequest, token),
                async () =>
                {
                    failureCode = "spool_failed";
                    UpdateState(UiText.Get("S024") + printer.Name);
                    await prepared.SubmitAsync(token);
                },
                token);
            await api.Status(entry, token);
            entry.Acknowledged = true; SaveJournal();
            UpdateState(UiText.Get("S025"));
        }
        catch (Exception error)
        {
            if (entry.Status != "submitted")
            {
                // quota is true only when permission was already requested and the backend
                // answered 402 with quota_exceeded. Any 402 sets quota_exceeded, and 401 or 403
                // sets grant_revoked.
                var quota = entry.Status == "permission_requested"
                    && error is ApiException
                    {
                        StatusCode: HttpStatusCode.PaymentRequired,
                        BackendErrorCode: "quota_exceeded"
                    };
                if (error is ApiException { StatusCode: HttpStatusCode.PaymentRequired })
                    failureCode = "quota_exceeded";
                else if (error is ApiException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
                    failureCode = "grant_revoked";
                // After a permission request, the entry becomes needs_attention unless quota
                // applies, since printing may have happened; otherwise transfer_interrupted gives
                // retry and every other code gives failed. Example: a spool error after permission
                // becomes needs_attention with submission_uncertain.
                entry.Status = entry.PermissionRequested && !quota
                    ? "needs_attention" : failureCode == "transfer_interrupted" ? "retry" : "failed";
                entry.ErrorCode = entry.Status == "needs_attention" ? "submission_uncertain" : failureCode;
                // The needs_attention text differs between a first attempt and a resubmission;
                // failed entries get quota text only for quota_exceeded.
                entry.ErrorMessage = entry.Status == "needs_attention"
                    ? entry.PrivateResubmitCount == 0 ? UiText.Get("S036") : UiText.Get("S037")
                    : entry.Status == "retry" ? UiText.Get("S038") : failureCode == "quota_exceeded" ? UiText.Get("S039") : UiText.Get("S040");
                entry.UpdatedAt = DateTimeOffset.UtcNow; SaveJournal();
            }
            storage.Log("private_job_interrupted", entry.Id, error);
            UpdateState(entry.ErrorMessage ?? UiText.Get("S027"));
            try
            {
                // The status report has a shorter 5-second limit of its own, independent of the
                // job token.
                using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await api.Status(entry, cleanup.Token);
                entry.Acknowledged = true; SaveJournal();
            }
            catch (Exception cleanupError) { storage.Log("status_ack_pending", entry.Id, cleanupError); }
            // Only a 401 is rethrown, so Run's catch forgets the credentials; every other error is
            // absorbed here and the loop goes on.
            if (error is ApiException { StatusCode: HttpStatusCode.Unauthorized }) throw;
        }
        finally
        {
            if (file is not null) { try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            Busy = false; Changed?.Invoke();
        }
    }

    /// <summary>
    /// Refuses when any entry with this id is non-private, submitted, or this same attempt.
    /// Otherwise it allows receiving when no earlier attempt requested permission, or when exactly
    /// one did, on its first submission, and this job is resubmission 1. Example: attempt A (count
    /// 0) asked permission and failed; a job with ResubmitCount 1 is allowed, and one with 2 is
    /// refused.
    /// </summary>
    internal static bool PrivateMayReceive(IEnumerable<JournalEntry> history, PrivateJob job)
    {
        var attempts = history.Where(e => e.Id == job.Id).ToArray();
        if (attempts.Any(e => !e.IsPrivate || e.Status == "submitted" ||
            e.PrivateAttemptId == job.PrivateAttemptId)) return false;
        var uncertain = attempts.Where(e => e.PermissionRequested).ToArray();
        return uncertain.Length == 0 || job.ResubmitCount == 1 &&
            uncertain.Length == 1 && uncertain[0].PrivateResubmitCount == 0;
    }

    /// <summary>
    /// Needs resubmission 1, a verified page count within range, and a private
    /// submitted-after-permission entry for the same device and id.
    /// </summary>
    internal static bool PrivateHasKnownSubmission(IEnumerable<JournalEntry> history, PrivateJob job) =>
        job.ResubmitCount == 1 && job.VerifiedPages is >= 1 and <= PdfPrinter.MaxPages &&
        history.Any(e => e.IsPrivate && e.DeviceId == job.DeviceId && e.Id == job.Id &&
            e.Status == "submitted" && e.PermissionRequested);

    /// <summary>
    /// Permission can be requested only once per entry and only from prepared. permission_requested
    /// is saved before the server call, so a crash afterwards is treated as uncertain. The submit
    /// runs only after an ok, authorized reply whose status is spooling.
    /// </summary>
    internal static async Task AuthorizeAndSubmit(
        JournalEntry entry, int pages, Action save,
        Func<Task<PrivateAuthorization>> authorize, Func<Task> submit,
        CancellationToken token)
    {
        ValidatePageCount(null, pages);
        if (entry.PermissionRequested || entry.Status != "prepared") throw PrivateProtocol.Invalid();
        token.ThrowIfCancellationRequested();
        entry.Status = "permission_requested"; entry.PermissionRequested = true;
        entry.UpdatedAt = DateTimeOffset.UtcNow; save();
        var permission = await authorize();
        if (!permission.Ok || !permission.Authorized || permission.Status != "spooling")
            throw PrivateProtocol.Invalid();
        entry.Status = "spooling"; save();
        token.ThrowIfCancellationRequested();
        await submit();
        entry.Status = "submitted"; entry.ErrorCode = null; entry.ErrorMessage = null;
        entry.UpdatedAt = DateTimeOffset.UtcNow; save();
    }

    /// <summary>
    /// Builds an agent in a fresh temp directory with a fake worker task and checks that
    /// StopForUpdate waits for the worker, never cancels it, blocks a later Start and can be
    /// repeated; it returns the labels of the checks that passed.
    /// </summary>
    internal static async Task<string[]> UpdateDrainSelfTest()
    {
        var checks = new List<string>();
        void Check(bool value, string label)
        {
            if (!value) throw new InvalidOperationException("Update drain check failed: " + label);
            checks.Add(label);
        }
        var directory = Path.Combine(Path.GetTempPath(), "qri-update-drain-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            var storage = new Storage(directory, true);
            var settings = new Settings { IsolatedTestMode = true, DeviceToken = "synthetic-update-drain" };
            using var agent = new Agent(storage, settings);
            var worker = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The private fields are assigned directly, so Running is true without a real Run
            // loop.
            agent.cancellation = new CancellationTokenSource();
            agent.loop = worker.Task;
            var drain = agent.StopForUpdate();
            Check(!drain.IsCompleted, "update_drain_waits_for_existing_worker");
            Check(!agent.cancellation.IsCancellationRequested, "update_drain_never_cancels_current_transfer_or_spool");
            worker.SetResult(true);
            await drain.ConfigureAwait(false);
            Check(!agent.Running && agent.State == "Oprit pentru actualizare", "update_drain_stops_after_worker_completion");
            agent.Start();
            Check(!agent.Running, "update_drain_blocks_pairing_callback_from_restarting_worker");
            await agent.StopForUpdate().ConfigureAwait(false);
            Check(!agent.cancellation.IsCancellationRequested, "update_drain_repeated_request_is_safe");
        }
        finally
        {
            // The temp root is normalized with a trailing separator so a sibling directory sharing
            // the prefix does not match. The directory is deleted only under that root and with
            // the expected name prefix.
            var root = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(directory).StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(directory).StartsWith("qri-update-drain-", StringComparison.Ordinal))
                throw new InvalidOperationException("Unexpected diagnostic cleanup path.");
            Directory.Delete(directory, true);
        }
        return checks.ToArray();
    }
}
