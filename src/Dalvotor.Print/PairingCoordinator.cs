/*
 * Coordinates the desktop side of phone pairing and also holds printer-selection helpers and a
 * loopback diagnostic. Start asks the server for a session, attaches a locally made enrollment
 * secret, and builds the QR payload. Poll first publishes any manual ticket, then moves through
 * awaiting_confirmation and approved. Confirm sits between those two states and sends the user's
 * answer. Every change to session, request and approval state is written to
 * settings.PendingPairing and saved, so the constructor can resume an interrupted pairing.
 * CheckBinding runs after awaited server calls so that a reply arriving after the device token or
 * id changed is rejected.
 */
namespace Dalvotor.Print;

internal static class PrinterSelection
{
    /// <summary>
    /// True only when defaults were never initialized, no printer has a sharing entry yet, and no
    /// pending default key is recorded; any one of these means setup has already begun.
    /// </summary>
    public static bool NeedsFirstSetup(Settings settings) =>
        !settings.PrinterDefaultsInitialized && settings.SharedPrinters.Count == 0 &&
        string.IsNullOrEmpty(settings.PendingDefaultPrinterKey);

    /// <summary>
    /// Returns localized text explaining why the printer can't be chosen, or null when it can.
    /// Checks run in order and the first failure decides, so a virtual printer with no capabilities
    /// gets the virtual-printer text.
    /// </summary>
    public static string? UnavailableReason(PrinterInfo? printer)
    {
        if (printer == null) return UiText.Get("S218");
        if (printer.IsVirtual) return UiText.Get("S219");
        if (printer.Capabilities == null) return UiText.Get("S220");
        // Having capabilities is not enough: an empty list of media sizes, color modes or duplex
        // modes also makes the printer unusable.
        return printer.Capabilities.MediaSizes.Length == 0 ||
               printer.Capabilities.ColorModes.Length == 0 ||
               printer.Capabilities.DuplexModes.Length == 0
            ? UiText.Get("S221") : null;
    }

    public static bool CanChoose(PrinterInfo? printer) => UnavailableReason(printer) == null;

    public static void Initialize(Settings settings, IReadOnlyCollection<PrinterInfo> printers)
    {
        // Serializes this update with any other code that locks the same settings instance.
        lock (settings)
        {
            // Computed before the loop, because the loop adds entries and would otherwise end
            // first-run status after the first printer.
            bool firstRun = !settings.PrinterDefaultsInitialized && settings.SharedPrinters.Count == 0;
            // Existing entries keep the user's choice and only unseen keys are added. On first run
            // only the non-virtual system default starts shared; printers found later start
            // unshared.
            foreach (var printer in printers)
                if (!settings.SharedPrinters.ContainsKey(printer.Key))
                    settings.SharedPrinters[printer.Key] = firstRun && printer.IsDefault && !printer.IsVirtual;
            // With no printers found and nothing stored, the flag stays false, so a later call
            // that does see printers still gets first-run sharing.
            if (printers.Count > 0 || settings.SharedPrinters.Count > 0)
                settings.PrinterDefaultsInitialized = true;
        }
    }
}

/// <summary>
/// Holds the state of one pairing attempt in memory; SaveRecovery mirrors it into settings as a
/// PairingRecovery.
/// </summary>
internal sealed class PairingCoordinator : IPairingSession
{
    private readonly Api api;
    private readonly Settings settings;
    private readonly Storage storage;
    public PairingStart? Session { get; private set; }
    public PairingStatus? Latest { get; private set; }
    public bool ApprovalRequested { get; private set; }
    public string? ApprovedRequestId { get; private set; }
    public bool AutomaticApprovalAllowed { get; private set; }
    /// <summary>
    /// Set when pairing began while a device token already existed; approval must then reuse
    /// exactly this device rather than issue a new token.
    /// </summary>
    public string? BoundDeviceId { get; private set; }

    public PairingCoordinator(Api api, Settings settings, Storage storage)
    {
        this.api = api;
        this.settings = settings;
        this.storage = storage;
        // Confirmation cryptography remains local, but the restored session is
        // validated against the still-authoritative settings instance (including
        // test/native trust domain) before it is adopted for polling/recovery.
        if (settings.PendingPairing is { } recovery && CanRestore(settings, recovery) &&
            recovery.Session.EnrollmentSecret != null)
        {
            // The returned payload is discarded. The call is made for its origin and session
            // checks, and a throw here, or from ValidateRequest below, propagates out of the
            // constructor.
            QrPayload(settings.Origin, recovery.Session, settings.IsolatedTestMode);
            if (recovery.Latest?.Status == "awaiting_confirmation")
                ValidateRequest(recovery.Latest);
            Session = recovery.Session;
            Latest = recovery.Latest;
            ApprovalRequested = recovery.ApprovalRequested;
            // If no approved id was stored but approval was requested, the last seen request id is
            // used.
            ApprovedRequestId = recovery.ApprovedRequestId ??
                (recovery.ApprovalRequested ? recovery.Latest?.RequestId : null);
            AutomaticApprovalAllowed = recovery.AutomaticApprovalAllowed;
            BoundDeviceId = recovery.BoundDeviceId;
        }
    }

    /// <summary>
    /// The origin must match. A bound recovery also needs the same device id and a token still
    /// present. An unbound one needs no token, so a session begun without a token is dropped once a
    /// token exists.
    /// </summary>
    internal static bool CanRestore(Settings settings, PairingRecovery recovery) =>
        recovery.Origin == settings.Origin && (recovery.BoundDeviceId != null
            ? recovery.BoundDeviceId == settings.DeviceId &&
              !string.IsNullOrEmpty(settings.DeviceToken)
            : string.IsNullOrEmpty(settings.DeviceToken));

    /// <summary>
    /// Throws when settings no longer fit the session: a bound session lost its device id or token,
    /// or an unbound session now finds a token.
    /// </summary>
    private void CheckBinding()
    {
        if (BoundDeviceId != null &&
            (settings.DeviceId != BoundDeviceId || string.IsNullOrEmpty(settings.DeviceToken)))
            throw new InvalidOperationException(UiText.Get("S222"));
        if (BoundDeviceId == null && !string.IsNullOrEmpty(settings.DeviceToken))
            throw new InvalidOperationException(UiText.Get("S223"));
    }

    private void SaveRecovery()
    {
        // A null Session clears the recovery record instead of writing one; the whole settings
        // object is then saved.
        settings.PendingPairing = Session == null ? null : new PairingRecovery(settings.Origin,
            Session, Latest, ApprovalRequested, ApprovedRequestId, AutomaticApprovalAllowed,
            BoundDeviceId);
        storage.SaveSettings(settings);
    }

    public void Reset()
    {
        Session = null;
        Latest = null;
        ApprovalRequested = false;
        ApprovedRequestId = null;
        AutomaticApprovalAllowed = false;
        BoundDeviceId = null;
        SaveRecovery();
    }

    public async Task<PairingStart> Start(CancellationToken token)
    {
        // Check token first to decide which bootstrap family the server should use.
        bool authenticated = !string.IsNullOrEmpty(settings.DeviceToken);
        // With a token the session binds to the current DeviceId; a token without a device id
        // fails before any network call.
        BoundDeviceId = authenticated
            ? settings.DeviceId ?? throw new InvalidOperationException(UiText.Get("S224"))
            : null;

        var identity = new PrivateIdentity(storage, settings);
        try
        {
            // 32 random bytes, base64 encoded. The secret is not in the start request body; it
            // travels only in the QR payload and the locally saved session.
            var enrollmentSecret = PrivateProtocol.B64(RandomNumberGenerator.GetBytes(32));
            // The with-expression attaches the local recipient KID and enrollment secret to the
            // server's reply.
            var session = await api.Post<PairingStart>("/v1/pairing/start", new
                {
                    label = settings.DeviceName,
                    platform = "windows",
                    app_version = Product.Version,
                    requested_transport = "qr",
                    supports_primary_transport = true,
                    sender_public_jwk = identity.PublicJwk
                }, token, authenticated) with
                { RecipientKid = identity.Kid, EnrollmentSecret = enrollmentSecret };
            // Expiry must be in the future and at most 330 seconds away; a reply expiring in ten
            // minutes is rejected as invalid.
            if (session.ExpiresAt <= DateTimeOffset.UtcNow ||
                session.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(330)) throw PrivateProtocol.Invalid();
            // Runs after the await, so a token or device change during the request aborts before
            // anything is stored.
            CheckBinding();
            string qrPayload = QrPayload(settings.Origin, session, settings.IsolatedTestMode);
            // The manual ticket seals the QR payload under a fresh code, giving a second way to
            // deliver the same pairing data.
            if (session.ManualSupported)
            {
                string manualCode = ManualPairingTicket.NewCode();
                session = session with
                {
                    ManualCode = manualCode,
                    ManualTicket = ManualPairingTicket.Seal(manualCode, qrPayload, null, null)
                };
            }
            // A new session discards any previous request and approval; automatic approval is
            // allowed only for a freshly started session or one restored with that flag.
            Session = session;
            Latest = null;
            ApprovalRequested = false;
            ApprovedRequestId = null;
            AutomaticApprovalAllowed = true;
            SaveRecovery();
            // Keep the enrollment receiver until this pairing completes or its local
            // QR session is intentionally discarded.
            identity.KeepPendingSession(session.PairingId);
            // Runs after the session is saved, so if publishing fails, a later Poll retries it
            // because ManualReady is still false.
            await PublishManual(token);
            return Session;
        }
        finally
        {
            // Disposed whether the start succeeds or throws.
            identity?.Dispose();
        }
    }

    private async Task PublishManual(CancellationToken token)
    {
        var session = Session ?? throw PrivateProtocol.Invalid();
        // Does nothing for sessions without manual support or already published.
        if (!session.ManualSupported || session.ManualReady) return;
        if (session.ManualCode == null || session.ManualTicket == null) throw PrivateProtocol.Invalid();
        // Sends a lookup derived from the code plus the sealed ticket, not the code itself, and
        // without device authentication.
        var published = await api.Post<JsonElement>("/v2/private/pairing/manual/publish", new
        {
            pairing_id = session.PairingId,
            poll_token = session.PollToken,
            lookup = ManualPairingTicket.Lookup(session.ManualCode),
            ticket = session.ManualTicket
        }, token, authenticated: false);
        // Anything other than a JSON true "ok" counts as failure and leaves ManualReady false.
        if (!published.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            throw PrivateProtocol.Invalid();
        CheckBinding();
        // Marked and persisted so later polls and restarts skip publishing.
        Session = session with { ManualReady = true };
        SaveRecovery();
    }

    public async Task<PairingStatus> Poll(CancellationToken token)
    {
        // Sessions that carry a manual ticket publish it before polling; publishing
        // again is skipped once it has succeeded.
        await PublishManual(token);
        // With no session, PublishManual has already thrown its own error, so this message is
        // reached only if Session became null during that await.
        var session = Session ?? throw new InvalidOperationException(UiText.Get("S225"));
        CheckBinding();
        var result = await api.Post<PairingStatus>("/v1/pairing/poll",
            new { pairing_id = session.PairingId, poll_token = session.PollToken }, token);
        // Checked again after the await because the binding may have changed while the poll was in
        // flight.
        CheckBinding();
        if (result.Status == "awaiting_confirmation")
        {
            ValidateRequest(result);
            // A later phone request can replace the request shown or approved by this
            // desktop; never let its newly visible code be confirmed accidentally.
            if (ApprovalRequested && result.RequestId != ApprovedRequestId)
                throw new InvalidDataException(UiText.Get("S226"));
            // Persist before showing the confirmation button. If the user approves and
            // polling is interrupted, the same pending key can finish on restart.
            using var identity = new PrivateIdentity(storage, settings);
            // Stages the pending identity for this request before returning, so Confirm can read
            // its sender KID.
            identity.Stage(session, result);
        }
        if (result.Status == "approved")
        {
            // An approval the desktop never asked for is refused.
            if (!ApprovalRequested) throw new InvalidDataException(UiText.Get("S227"));
            // The approved request must be the one this desktop approved; a bound session also
            // needs the same device id back.
            if (result.RequestId != ApprovedRequestId || (BoundDeviceId != null && result.DeviceId != BoundDeviceId))
                throw PrivateProtocol.Invalid();
            // Persist completion before saving settings. If token acquisition or final
            // persistence fails, a retry finalizes this staged identity instead of
            // generating another keypair.
            using (var identity = new PrivateIdentity(storage, settings))
            {
                // Complete, apply and save run in this order inside one using block, so a failure
                // before the save leaves the recovery record in place for a retry.
                identity.Complete(session.PairingId, ApprovedRequestId, result);
                ApplyApprovedIdentity(settings, BoundDeviceId, result, Latest?.MobileName);
                // Cleared and saved directly, not through SaveRecovery, which would write the
                // still-set Session back into PendingPairing.
                settings.PendingPairing = null;
                storage.SaveSettings(settings);
            }
        }
        // Compared with != before overwriting; only a change leads to a save, and an approved
        // result is never saved as pending.
        bool latestChanged = Latest != result;
        Latest = result;
        if (latestChanged && result.Status != "approved") SaveRecovery();
        return result;
    }

    public async Task Confirm(string observedRequestId, bool approve, CancellationToken token)
    {
        CheckBinding();
        var session = Session ?? throw new InvalidOperationException(UiText.Get("S346"));
        // An expired session can't be answered even if a request is still shown.
        if (session.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException(UiText.Get("S228"));
        // The answer must be for the exact request currently held in Latest, so a replaced request
        // can't be answered by an older screen.
        if (Latest?.Status != "awaiting_confirmation" || Latest.RequestId != observedRequestId)
            throw new InvalidOperationException(UiText.Get("S229"));
        ValidateRequest(Latest);
        if (approve)
        {
            // Once approval is recorded for one request, approving a different one is refused.
            if (ApprovalRequested && ApprovedRequestId != observedRequestId)
                throw new InvalidOperationException(UiText.Get("S230"));
            ApprovalRequested = true;
            ApprovedRequestId = observedRequestId;
            // Persisted before the network call, so an approved status seen after a restart still
            // passes the ApprovalRequested check in Poll.
            SaveRecovery();
        }
        using var identity = new PrivateIdentity(storage, settings);
        // Only an approval sends the staged sender KID; a decline sends none.
        string? senderKid = approve ? identity.PendingKid(session.PairingId, observedRequestId) : null;
        var body = new Dictionary<string, object?>
        {
            ["pairing_id"] = session.PairingId,
            ["poll_token"] = session.PollToken,
            ["request_id"] = observedRequestId,
            ["approve"] = approve
        };
        if (senderKid != null) body["private_sender_kid"] = senderKid;
        await api.Post<JsonElement>("/v1/pairing/confirm", body, token);
        // A delayed success response is stale once this Windows binding is revoked.
        CheckBinding();
    }

    /// <summary>
    /// Two outcomes are accepted. A bound session must receive reuse of the same device with no new
    /// token, and settings are left untouched. An unbound session must receive a new non-blank id
    /// and token while none exists locally.
    /// </summary>
    internal static void ApplyApprovedIdentity(Settings settings, string? boundDeviceId,
        PairingStatus result, string? mobileName)
    {
        if (boundDeviceId != null)
        {
            if (!result.ReuseExistingDevice || result.DeviceId != boundDeviceId ||
                settings.DeviceId != boundDeviceId || string.IsNullOrEmpty(settings.DeviceToken) ||
                result.DeviceToken != null)
                throw new InvalidDataException(UiText.Get("S231"));
            // The token already belongs to this device; never overwrite it.
            return;
        }
        if (result.ReuseExistingDevice || !string.IsNullOrEmpty(settings.DeviceToken) ||
            string.IsNullOrWhiteSpace(result.DeviceId) || string.IsNullOrWhiteSpace(result.DeviceToken))
            throw new InvalidDataException(UiText.Get("S232"));
        settings.DeviceId = result.DeviceId;
        settings.DeviceToken = result.DeviceToken;
        // A fresh identity clears the re-pair flag; a null phone name keeps the stored one.
        settings.RequiresRePairAfterDomainChange = false;
        settings.PairedPhoneName = mobileName ?? settings.PairedPhoneName;
    }

    private static void ValidateRequest(PairingStatus status)
    {
        // Request id is 1 to 128 non-blank characters, phone name 1 to 150, and the code exactly
        // six ASCII digits: "012345" passes, "12345" and "12a456" fail.
        if (string.IsNullOrWhiteSpace(status.RequestId) || status.RequestId.Length > 128 ||
            string.IsNullOrWhiteSpace(status.MobileName) || status.MobileName.Length > 150 ||
            status.ConfirmationCode == null || status.ConfirmationCode.Length != 6 ||
            !status.ConfirmationCode.All(char.IsAsciiDigit))
            throw new InvalidDataException(UiText.Get("S233"));
    }

    public static string QrPayload(string origin, PairingStart session, bool isolatedTest = false)
    {
        // QR/manual tickets are sent only to the selected first-party origin and
        // gateway. Never let stored settings or a manual value turn this device into
        // an arbitrary-origin key broadcaster.
        string trusted = Api.ValidateOrigin(origin, isolatedTest).GetLeftPart(UriPartial.Authority);
        // The pairing id must be non-blank and at most 128 characters; the QR secret must be
        // exactly 64 hex characters.
        if (string.IsNullOrWhiteSpace(session.PairingId) ||
            session.PairingId.Length > 128 || session.QrSecret is not { Length: 64 } ||
            !session.QrSecret.All(Uri.IsHexDigit)) throw new InvalidDataException(UiText.Get("S347"));
        // The secret shown in the QR must differ from the poll token.
        if (session.QrSecret.Equals(session.PollToken, StringComparison.Ordinal))
            throw new InvalidDataException(UiText.Get("S234"));
        if (!PrivateProtocol.Hex(session.PairingId, 32) || !PrivateProtocol.Kid(session.RecipientKid) ||
            !PrivateProtocol.Kid(session.EnrollmentSecret)) throw PrivateProtocol.Invalid();
        // Expiry is written as Unix seconds with invariant culture, so the digits don't depend on
        // the system locale.
        return $"qri-print://pair?v=2&server={Uri.EscapeDataString(trusted)}&id={Uri.EscapeDataString(session.PairingId)}" +
               $"&secret={Uri.EscapeDataString(session.QrSecret)}&rk={session.RecipientKid}" +
               $"&ek={session.EnrollmentSecret}" +
               $"&exp={session.ExpiresAt.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    }

    // Render only locally. The source is a freshly generated PairingStart; we never
    // upload it or write the desktop PRIVATE_QR code to disk.
    public static Bitmap RenderQr(string payload, int pixelsPerModule = 8)
    {
        // Medium error correction.
        using var data = QRCoder.QRCodeGenerator.GenerateQrCode(payload,
            QRCoder.QRCodeGenerator.ECCLevel.M);
        using var generator = new QRCoder.QRCode(data);
        // By default each module is 8 pixels; the quiet zone is drawn, with dark modules on white.
        return generator.GetGraphic(pixelsPerModule,
            Color.FromArgb(16, 42, 67), Color.White, drawQuietZones: true);
    }
}

/// <summary>
/// Runs a full pairing against a loopback server, playing the phone itself, then disconnects both
/// sides and returns a report object.
/// </summary>
internal static class PairingDiagnostic
{
    public static async Task<object> Run(string[] args)
    {
        int index = Array.IndexOf(args, "--pairing-flow-test");
        // If the flag is absent, IndexOf gives -1, so this only needs two arguments and then reads
        // args[0] and args[1].
        if (args.Length <= index + 2)
            throw new ArgumentException("Usage: --pairing-flow-test loopback-origin private-output-directory --report report.json");
        var origin = Api.ValidateOrigin(args[index + 1], isolatedTest: true);
        if (!origin.IsLoopback) throw new ArgumentException("Pairing-flow diagnostic is loopback-only.");
        // Each run writes into its own new subdirectory.
        string directory = Path.Combine(Path.GetFullPath(args[index + 2]), "isolated-pairing-" + Guid.NewGuid().ToString("N"));
        var storage = new Storage(directory, isolatedTest: true);
        var settings = new Settings
        {
            IsolatedTestMode = true,
            Origin = origin.ToString().TrimEnd('/'),
            DeviceName = "Synthetic Windows pairing flow 1.0.1"
        };
        using var api = new Api(settings);
        var coordinator = new PairingCoordinator(api, settings, storage);
        using var flow = new PairingFlow(coordinator, () => !string.IsNullOrEmpty(settings.DeviceToken),
            error => storage.Log("diagnostic_pairing", error: error));
        // All waits below share this 60-second limit; a cancelled delay throws and skips to the
        // cleanup.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        string? mobileToken = null;
        bool paired = false, phoneApproved = false, cleanupDevice = false, cleanupMobile = false;
        try
        {
            flow.SetVisible(true);
            flow.Start();
            while (flow.View.Session == null) await Task.Delay(50, timeout.Token);
            var session = flow.View.Session;
            // Checks the automatic-approval flag both in memory and in the settings reloaded from
            // disk.
            if (!coordinator.AutomaticApprovalAllowed || !storage.LoadSettings().PendingPairing!.AutomaticApprovalAllowed)
                throw new InvalidOperationException("Fresh automatic policy not persisted.");
            string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            using var identity = new PrivateIdentity(storage, settings);
            using var sender = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // Acting as the phone, a new P-256 key signs a proof over the session and a random
            // nonce, which the request below submits.
            string proof = PrivateTests.Proof(identity.Key, sender, session, nonce);
            await api.Post<JsonElement>("/v1/pairing/request", new
            {
                pairing_id = session.PairingId,
                qr_secret = session.QrSecret,
                mobile_nonce = nonce,
                mobile_name = "Synthetic phone flow test",
                proof
            }, timeout.Token);
            while (string.IsNullOrEmpty(settings.DeviceToken) || flow.View.Session != null) await Task.Delay(50, timeout.Token);
            // Reloading and comparing shows the new credentials were persisted, not just set in
            // memory.
            var saved = storage.LoadSettings();
            paired = saved.DeviceId == settings.DeviceId && saved.DeviceToken == settings.DeviceToken;
            // Polls as the phone to get its approval status and its own token.
            var result = await api.Post<JsonElement>("/v1/pairing/mobile-poll", new { pairing_id = session.PairingId, mobile_nonce = nonce }, timeout.Token);
            phoneApproved = result.GetProperty("status").GetString() == "approved";
            mobileToken = result.GetProperty("token").GetString();
            if (!paired || !phoneApproved || string.IsNullOrEmpty(mobileToken))
                throw new InvalidOperationException("Both pairing results must be available.");
        }
        finally
        {
            await flow.Stop();
            // Cleanup has its own 10-second limit because the main token may already be cancelled.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                if (!string.IsNullOrEmpty(settings.DeviceToken))
                {
                    // A failed disconnect is only logged, leaving cleanupDevice false, and phone
                    // logout still runs in the inner finally.
                    await api.Post<JsonElement>("/v1/agent/disconnect", new { }, cleanup.Token, authenticated: true);
                    cleanupDevice = true;
                }
            }
            catch { storage.Log("diagnostic_pairing_cleanup_pending"); }
            finally
            {
                if (!string.IsNullOrEmpty(mobileToken))
                {
                    // A throwaway settings object carries the phone token so the phone session can
                    // log itself out.
                    using var mobile = new Api(new Settings { IsolatedTestMode = true, Origin = settings.Origin, DeviceToken = mobileToken });
                    try { await mobile.Post<JsonElement>("/v1/auth/logout", new { }, cleanup.Token, authenticated: true); cleanupMobile = true; }
                    catch { storage.Log("diagnostic_pairing_cleanup_pending"); }
                }
            }
            // Credentials and any pending pairing are removed from the isolated settings and
            // saved.
            settings.DeviceToken = settings.DeviceId = null;
            settings.PendingPairing = null;
            storage.SaveSettings(settings);
        }
        // Passes only when pairing, phone approval and both cleanups all succeeded.
        return new
        {
            passed = paired && phoneApproved && cleanupDevice && cleanupMobile,
            applicationVersion = Product.Version, isolatedTestMode = true, automaticApproval = true,
            pairingSucceeded = paired, phoneApproved, deviceCleanupSucceeded = cleanupDevice,
            phoneCleanupSucceeded = cleanupMobile, submittedPrintPiece = false, openedPrintSettings = false
        };
    }
}
