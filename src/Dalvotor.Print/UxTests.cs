/*
 * Runs scripted scenarios against the pairing flow, UI update gating, printer selection, agent
 * disconnect, printer refresh and settings storage, and reports each outcome to the caller's
 * assert callback with a scenario name. Time comes from a captured local `now` that the tests move
 * by hand, so expiry and retry-after deadlines are crossed at once without real waiting.
 * FakeSession implements IPairingSession in memory: it counts starts, polls and confirmations, and
 * its flags let a test inject errors, hold a poll open, lose a confirm reply or deliver approval.
 * Run executes the core pairing checks first, then the disconnect, automatic pairing, printer
 * refresh, additional phone and printer choice groups in that order. The directory argument roots
 * every Storage these scenarios create.
 */
using System.Net.Http.Headers;

namespace Dalvotor.Print {
internal static class UxTests {
    /// <summary>
    /// Each condition is handed to assert rather than checked here, so whether a false result stops
    /// the run depends on the caller's callback; only an exception thrown by an awaited call ends
    /// Run early.
    /// </summary>
    public static async Task Run(string directory, Action<bool,string> assert) {
        // `now` is captured by the lambdas given to both FakeSession and PairingFlow, so
        // reassigning it later moves both clocks together. The fake's Start sets each session to
        // expire five minutes after the current `now`.
        DateTimeOffset now = DateTimeOffset.UtcNow; var fake = new FakeSession(() => now);
        // The paired check reads fake.Paired, which only the fake's Poll sets when DeliverApproval
        // is on. The last argument is false here, and this flow is expected never to confirm a
        // request on its own.
        using var flow = new PairingFlow(fake, () => fake.Paired, _ => {}, () => now, false);
        // Step returns a nullable delay. A hidden flow with nothing to do is expected to return
        // null and never call Start.
        assert(await flow.Step(default)==null && fake.Starts==0, "qr_hidden_start_does_not_create_session");
        // Making the flow visible lets the next Step start a session. The first pairing id is kept
        // to detect rotation later; the fake numbers ids from its start counter, so it is "1".
        flow.SetVisible(true); await flow.Step(default); var first=fake.Session.PairingId;
        assert(fake.Starts==1 && flow.View.Session?.PairingId==first, "qr_visible_first_use_autostarts");
        // With Pending set, each poll returns an awaiting_confirmation status for request-1. Two
        // polls of the same request must keep it in the view without starting again or calling
        // Confirm.
        fake.Pending=true; await flow.Step(default); await flow.Step(default);
        assert(fake.Starts==1 && flow.View.Request?.RequestId=="request-1" && !fake.ApprovalRequested, "qr_pending_request_stable_without_automatic_consent");
        // Polls is sampled before hiding so the next assert can prove that a hidden Step issues no
        // poll while the session is kept.
        var polls=fake.Polls; flow.SetVisible(false); await flow.Step(default);
        assert(fake.Polls==polls && fake.Session.PairingId==first, "qr_hiding_suspends_pending_poll_without_discarding_session");
        flow.SetVisible(true); await flow.Step(default);
        assert(fake.Session.PairingId==first && fake.Starts==1, "qr_reopen_resumes_same_live_session");
        // Six minutes passes the five-minute expiry set by the fake's Start. The flow is hidden
        // first, so the expired session must not be replaced in the background.
        now=now.AddMinutes(6); flow.SetVisible(false); await flow.Step(default);
        assert(fake.Starts==1, "qr_no_background_expiry_rotation");
        // Once visible, the expired session is replaced: Starts becomes 2, and because the fake's
        // Start clears Latest, no confirmation from the old session may remain in the view.
        flow.SetVisible(true); await flow.Step(default);
        assert(fake.Starts==2 && fake.Session.PairingId!=first && flow.View.Request==null, "qr_visible_expiry_replaces_session_and_clears_confirmation");
        // The extra Step polls the new session so Latest again holds request-1, which the fake's
        // Confirm requires. Confirm is then attempted while hidden and must not reach the fake.
        await flow.Step(default); flow.SetVisible(false); await flow.Confirm("request-1",true);
        assert(fake.Confirms==0, "qr_hidden_screen_cannot_approve");
        // LoseConfirmReply makes the fake record the approval and then throw HttpRequestException.
        // The flow must keep that approval as its proof and refuse reset while the outcome is
        // unknown.
        flow.SetVisible(true); fake.LoseConfirmReply=true; await flow.Confirm("request-1",true);
        assert(fake.ApprovalRequested && fake.Confirms==1 && !flow.CanReset, "lost_approval_keeps_original_proof_and_blocks_reset");
        // DeliverApproval makes the next poll return approved and set Paired. The flow is hidden,
        // so pairing is expected to finish in the background without starting a new session.
        flow.SetVisible(false); now=now.AddSeconds(3); fake.DeliverApproval=true; await flow.Step(default);
        assert(fake.Paired && fake.Starts==2 && flow.View.Session==null, "lost_approval_reconciled_while_hidden_without_new_session");
        // Once the paired callback reports true, showing the screen again must not start another
        // session.
        flow.SetVisible(true); await flow.Step(default); assert(fake.Starts==2, "paired_screen_never_starts_qr");
        // This fake starts with Pending and LoseConfirmReply already set, so its first
        // confirmation is recorded but reported to the flow as a network failure.
        var lostRequest=new FakeSession(()=>now){Pending=true,LoseConfirmReply=true};
        using var replay=new PairingFlow(lostRequest,()=>lostRequest.Paired,_=>{},()=>now,false);
        replay.SetVisible(true); await replay.Step(default); await replay.Step(default);
        // After the lost reply, LoseConfirmReply is cleared so that a resent confirmation
        // succeeds. Confirms reaching 2 with Starts still 1 shows the flow resent the same
        // request-1 approval instead of starting over.
        await replay.Confirm("request-1",true); lostRequest.LoseConfirmReply=false; now=now.AddSeconds(3);
        await replay.Step(default);
        assert(lostRequest.Confirms==2 && lostRequest.Starts==1 && lostRequest.ApprovedRequestId=="request-1", "lost_confirm_request_replays_only_original_explicit_consent");
        // A further Step must only poll; Confirms staying at 2 shows the successful replay is not
        // sent again.
        await replay.Step(default);
        assert(lostRequest.Confirms==2, "successful_consent_replay_does_not_repeat_while_polling");
        var ambiguous=new FakeSession(()=>now){Pending=true,LoseConfirmReply=true};
        // The paired callback here is always false, so the lost approval is never settled by
        // pairing. After the six-minute jump the session expires with its approval outcome still
        // unknown.
        using var review=new PairingFlow(ambiguous,()=>false,_=>{},()=>now,false);
        review.SetVisible(true); await review.Step(default); await review.Step(default);
        await review.Confirm("request-1",true); now=now.AddMinutes(6);
        await review.Step(default);
        // Retry(false) must be refused while review is needed. Retry(true) is the explicit
        // acknowledgement that lets the next Step start exactly one replacement, bringing Starts
        // to 2.
        assert(review.View.NeedsReview && ambiguous.Starts==1 && !review.Retry(false),
            "expired_approval_requires_explicit_review_not_rotation");
        assert(review.Retry(true), "expired_approval_explicit_acknowledgement_allows_recovery");
        await review.Step(default);
        assert(ambiguous.Starts==2, "explicit_review_creates_only_one_replacement");
        // The start error carries a 900-second retry-after as its last argument, and the first
        // Step is expected to return exactly that delay after one start.
        var limited=new FakeSession(()=>now){StartError=new ApiException(HttpStatusCode.TooManyRequests,"Controlled",ApiStage.Other,null,900)};
        using var backoff=new PairingFlow(limited,()=>false,_=>{},()=>now,true);
        backoff.SetVisible(true); var delay=await backoff.Step(default);
        assert(delay==TimeSpan.FromSeconds(900) && limited.Starts==1, "qr_full_retry_after_honored");
        // At 899 seconds Retry(false) must still not start again. Adding the final second and
        // clearing the error lets Start succeed, so the cooldown ends exactly at 900 seconds.
        backoff.Retry(false); now=now.AddSeconds(899); await backoff.Step(default);
        assert(limited.Starts==1, "qr_retry_button_cannot_bypass_server_cooldown");
        now=now.AddSeconds(1); limited.StartError=null; await backoff.Step(default);
        assert(limited.Starts==2, "qr_retry_resumes_after_cooldown");
        // RetryDelay takes an attempt count and an optional retry-after. Without retry-after,
        // attempt 3 must wait longer than attempt 1, and by attempt 100 the wait is capped at 60
        // seconds.
        assert(PairingFlow.RetryDelay(1,null)<PairingFlow.RetryDelay(3,null) &&
            PairingFlow.RetryDelay(100,null)==TimeSpan.FromSeconds(60), "qr_network_backoff_is_bounded");
        // A retry-after of int.MaxValue seconds must be kept whole by RetryDelay, while WaitChunk
        // caps one wait at a minute, so a long cooldown is waited in slices without an early
        // network retry.
        assert(PairingFlow.WaitChunk(TimeSpan.FromSeconds(int.MaxValue))==TimeSpan.FromMinutes(1) &&
            PairingFlow.RetryDelay(1,int.MaxValue).TotalSeconds==int.MaxValue,
            "extreme_retry_after_chunks_wait_without_early_network_retry");
        // Here the retry-after arrives on a poll rather than a start, after request-1 is already
        // shown. A consent click during that cooldown must leave Confirms at 0 and report Busy.
        var cooling=new FakeSession(()=>now){Pending=true};
        using var cooled=new PairingFlow(cooling,()=>false,_=>{},()=>now,false);
        cooled.SetVisible(true); await cooled.Step(default); await cooled.Step(default);
        cooling.PollError=new ApiException(HttpStatusCode.TooManyRequests,"Controlled",ApiStage.Other,null,900);
        await cooled.Step(default); await cooled.Confirm("request-1",true);
        assert(cooling.Confirms==0 && cooled.View.Busy, "consent_button_cannot_bypass_pairing_retry_after");
        // Six minutes into the 900-second cooldown crosses the session expiry, which must clear
        // the session and its request without starting a new one.
        now=now.AddMinutes(6); await cooled.Step(default);
        assert(cooling.Starts==1 && cooled.View.Session==null && cooled.View.Request==null,
            "qr_expiry_clears_old_confirmation_during_long_cooldown");
        // Ten more minutes puts the clock 960 seconds past the cooldown start, beyond the
        // 900-second deadline, so this Step may start the second session.
        cooling.PollError=null; now=now.AddMinutes(10); await cooled.Step(default);
        assert(cooling.Starts==2, "qr_expired_cooldown_restarts_only_after_deadline");
        // A 403 poll error without retry-after is expected to block the flow: after expiry the QR
        // is cleared but no new session is started.
        cooling.PollError=new ApiException(HttpStatusCode.Forbidden,"Controlled",ApiStage.Other,null,null);
        await cooled.Step(default); now=now.AddMinutes(6); await cooled.Step(default);
        assert(cooled.View.Session==null && cooling.Starts==2, "blocked_pairing_expiry_clears_qr_without_automatic_retry");
        var serialized=new FakeSession(()=>now){Pending=true};
        using var serial=new PairingFlow(serialized,()=>false,_=>{},()=>now,false);
        serial.SetVisible(true); await serial.Step(default); await serial.Step(default);
        // RunContinuationsAsynchronously keeps SetResult from running the awaiting poll inline on
        // the caller's thread, so release and the following asserts happen in the order written.
        var releasePoll=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // PollHold makes the fake's Poll wait on this task, leaving a Step in flight while Confirm
        // is called against the same flow.
        serialized.PollHold=releasePoll.Task; var polling=serial.Step(default);
        var confirming=serial.Confirm("request-1",true);
        assert(serialized.Confirms==0, "qr_confirmation_waits_for_inflight_poll");
        // A second Confirm with approve false is expected to merge into the one already queued:
        // the flow stays Busy and the fake sees no call.
        await serial.Confirm("request-1",false);
        assert(serial.View.Busy && serialized.Confirms==0, "qr_pending_consent_coalesces_repeated_clicks");
        // Releasing the poll lets the queued approval run once. Confirms becomes 1 and
        // ApprovalRequested is true, so the first click's approval wins over the later false.
        releasePoll.SetResult(); await polling; await confirming;
        assert(serialized.Confirms==1 && serialized.ApprovalRequested,
            "qr_confirmation_serialized_against_poll");
        // After Stop, Confirm must complete without throwing and without reaching the fake.
        await serial.Stop(); await serial.Confirm("request-1",true);
        assert(serialized.Confirms==1, "qr_shutdown_cancels_consent_without_ui_exception");
        // Queue is called from 100 parallel iterations; only one may return true until Drain runs.
        // Interlocked keeps the counter exact across threads.
        var gate=new UiUpdateGate(); var queued=0;
        Parallel.For(0,100,_=>{ if(gate.Queue()) Interlocked.Increment(ref queued); });
        assert(queued==1, "ui_change_burst_coalesces_to_one_dispatch");
        gate.Drain(); assert(gate.Queue(), "ui_dispatch_accepts_next_real_change");
        // Changed compares a snapshot with the previous one: the first value and any different
        // value return true, and an identical repeat returns false.
        assert(gate.Changed("same") && !gate.Changed("same") && gate.Changed("new"),
            "ui_identical_snapshot_skips_layout");
        // Only the argument pair (true,false) is expected to render; (false,false) and (true,true)
        // must skip visual work.
        assert(!UiUpdateGate.ShouldRender(false,false) && !UiUpdateGate.ShouldRender(true,true)
            && UiUpdateGate.ShouldRender(true,false), "hidden_or_minimized_form_skips_visual_work");
        var steps=new List<string>();
        // SelectDefaultSequence receives a printer key, a same-device check and publish, read and
        // set callbacks. The recorded steps require publish first, then read, then set by the id
        // of the printer whose key matches, then a read back.
        await Agent.SelectDefaultSequence("physical-key",()=>true,()=>{ steps.Add("publish"); return Task.CompletedTask; },()=>{ steps.Add("read"); return Task.FromResult(new[]{new RemotePrinter("own-id","physical-key","Synthetic",false)}); },id=>{ steps.Add("set:"+id); return Task.CompletedTask; });
        assert(steps.SequenceEqual(new[]{"publish","read","set:own-id","read"}), "printer_one_action_publishes_before_default_and_reads_back");
        // The publish callback flips sameDevice to false, so the later device check fails and the
        // sequence must throw InvalidOperationException before set runs.
        bool sameDevice=true, set=false, rejected=false;
        try { await Agent.SelectDefaultSequence("physical-key",()=>sameDevice,()=>{ sameDevice=false; return Task.CompletedTask; },()=>Task.FromResult(Array.Empty<RemotePrinter>()),_=>{ set=true; return Task.CompletedTask; }); }
        catch(InvalidOperationException) { rejected=true; }
        assert(rejected && !set, "printer_choice_does_not_cross_changed_device_identity");
        rejected=false;
        // The read returns only a printer with another key, and the sequence must throw rather
        // than set that printer.
        try { await Agent.SelectDefaultSequence("physical-key",()=>true,()=>Task.CompletedTask,()=>Task.FromResult(new[]{new RemotePrinter("other","other-key","Synthetic",false)}),_=>{ set=true; return Task.CompletedTask; }); }
        catch(InvalidOperationException) { rejected=true; }
        assert(rejected && !set, "printer_choice_never_falls_back_to_other_response_printer");
        var settings=new Settings(); var storage=new Storage(Path.Combine(directory,"pairing-recovery"),false);
        using (var parallelAgent=new Agent(storage,settings,null,false)) {
            // Thirty SetShared calls race thirty SaveSettings calls on the same Settings object;
            // all thirty keys must survive the reload.
            var tasks=new[]{ Task.Run(()=>{ for(int i=0;i<30;i++) parallelAgent.SetShared("synthetic-key-"+i,true); }),
                Task.Run(()=>{ for(int i=0;i<30;i++) storage.SaveSettings(settings); }) };
            await Task.WhenAll(tasks); assert(storage.LoadSettings().SharedPrinters.Count==30,
                "parallel_qr_settings_save_and_inventory_preferences_remain_consistent");
        }
        // The recovery record holds the settings origin, a session, an awaiting_confirmation
        // status for request-1, and is expected to load back with ApprovalRequested true but
        // AutomaticApprovalAllowed false.
        var recovery=new PairingRecovery(settings.Origin,PrivateTests.Session(null),
            new PairingStatus("awaiting_confirmation",null,null,"request-1","Synthetic phone","123456",null,false,null,null,null,null,null,null,null),
            true,null,false,null);
        settings.PendingPairing=recovery; storage.SaveSettings(settings);
        // The raw bytes of settings.dpapi are read as UTF-8 text and must not contain the poll
        // token after the pending pairing is saved.
        assert(!System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(storage.DirectoryPath,"settings.dpapi"))).Contains(recovery.Session.PollToken),
            "pending_pairing_proof_not_stored_in_plaintext");
        using var api=new Api(settings,null);
        // The coordinator is built from a fresh LoadSettings so the approval flag, request id and
        // poll token it reports must have come back from disk.
        var coordinator=new PairingCoordinator(api,storage.LoadSettings(),storage);
        assert(coordinator.ApprovalRequested && coordinator.Latest?.RequestId=="request-1"
            && coordinator.Session?.PollToken==recovery.Session.PollToken,
            "pending_explicit_approval_recovers_from_dpapi_after_restart");
        // The saved record does not set AutomaticApprovalAllowed, so the coordinator must restore
        // the approval without arming automatic approval for it.
        assert(!coordinator.AutomaticApprovalAllowed && coordinator.ApprovalRequested,
            "legacy_approved_proof_recovers_without_retroactive_policy_arm");
        settings.PendingPairing=recovery with { ApprovalRequested=false }; storage.SaveSettings(settings);
        assert(!new PairingCoordinator(api,storage.LoadSettings(),storage).AutomaticApprovalAllowed,
            "legacy_unapproved_dpapi_session_is_not_automatically_armed");
        // Only a record that itself carries AutomaticApprovalAllowed true restores the automatic
        // policy after a reload.
        settings.PendingPairing=recovery with { ApprovalRequested=false,AutomaticApprovalAllowed=true };
        storage.SaveSettings(settings);
        assert(new PairingCoordinator(api,storage.LoadSettings(),storage).AutomaticApprovalAllowed,
            "fresh_automatic_session_policy_survives_dpapi_restart");
        // The record is given another origin and passed in memory without saving; the coordinator
        // must drop a session whose origin differs from the settings origin.
        settings.PendingPairing=recovery with{Origin="https://other.invalid"};
        assert(new PairingCoordinator(api,settings,storage).Session==null,
            "pending_pairing_proof_never_crosses_origin");
        // Reset on the first coordinator must also clear the persisted pending pairing, as the
        // reload shows.
        coordinator.Reset();
        assert(storage.LoadSettings().PendingPairing==null, "resolved_pairing_recovery_can_be_cleared");
        // A 429 response with an empty body and a Retry-After delta header; Check is expected to
        // throw ApiException exposing the parsed seconds.
        using var rate=new HttpResponseMessage(HttpStatusCode.TooManyRequests)
        { Content=new StringContent("") };
        rate.Headers.RetryAfter=new RetryConditionHeaderValue(TimeSpan.FromSeconds(900));
        try { await Api.Check(rate,ApiStage.Pairing,default); }
        catch(ApiException error) { assert(error.RetryAfterSeconds==900,
            "api_retry_after_exposed_without_raw_header_or_body"); }
        // int.MaxValue seconds must come through unchanged in RetryAfterSeconds.
        rate.Headers.RetryAfter=new RetryConditionHeaderValue(TimeSpan.FromSeconds(int.MaxValue));
        try { await Api.Check(rate,ApiStage.Pairing,default); }
        catch(ApiException error) { assert(error.RetryAfterSeconds==int.MaxValue,
            "api_extreme_retry_after_preserved"); }
        // The remaining groups run one after another, each with its own fakes and clock; two of
        // them also write under the test directory.
        await DisconnectTests(directory,assert);
        await AutomaticPairingTests(assert);
        await PrinterRefreshTests(assert);
        await AdditionalPhoneFlowTests(assert);
        await PrinterChoiceTests(directory,assert);
    }
    private static async Task AdditionalPhoneFlowTests(Action<bool,string> assert) {
        DateTimeOffset now=DateTimeOffset.UtcNow;
        // BoundDeviceId ties the session to an existing device, and the paired callback is always
        // true, so any QR in this flow is for an additional phone.
        var session=new FakeSession(()=>now){Pending=true,BoundDeviceId="existing-device"};
        using var flow=new PairingFlow(session,()=>true,_=>{},()=>now,true);
        flow.SetVisible(true); await flow.Step(default);
        assert(session.Starts==0, "paired_pc_never_generates_add_phone_qr_without_intent");
        // RequestAdditionalPhone is the explicit intent. The next two steps start a session and
        // poll request-1, which this flow, built with true, confirms automatically.
        assert(flow.RequestAdditionalPhone(), "paired_pc_can_open_additional_phone_without_disconnect");
        await flow.Step(default); await flow.Step(default);
        assert(session.Confirms==1 && session.ApprovalRequested, "existing_pc_automatically_approves_exact_new_phone_request");
        // The Completed handler is attached after the approval was sent, so it counts only the
        // completion reached during the hidden recovery below.
        int completed=0; flow.Completed+=()=>completed++;
        flow.HideAdditionalPhone();
        // With the add-phone screen and the form both hidden, a delivered approval must still
        // finish. The second Step shows no new session follows and the add-phone intent is
        // dropped.
        flow.SetVisible(false); session.DeliverApproval=true; await flow.Step(default);
        await flow.Step(default);
        assert(completed==1 && session.Starts==1 && !flow.AdditionalPhoneRequested,
            "bound_approval_recovers_hidden_without_rotating_new_qr");
        var hidden=new FakeSession(()=>now){Pending=true,BoundDeviceId="existing-device"};
        using var hiddenFlow=new PairingFlow(hidden,()=>true,_=>{},()=>now,true);
        hiddenFlow.RequestAdditionalPhone(); hiddenFlow.SetVisible(true); await hiddenFlow.Step(default);
        // AfterPoll runs inside the fake's Poll after Latest is set, so the add-phone screen
        // closes between receiving request-1 and any automatic confirm.
        hidden.AfterPoll=()=>hiddenFlow.HideAdditionalPhone();
        await hiddenFlow.Step(default);
        assert(hidden.Confirms==0, "closing_add_phone_during_poll_prevents_new_automatic_approval");
        bool credentialValid=true;
        var revoked=new FakeSession(()=>now){Pending=true,BoundDeviceId="existing-device"};
        using var revokedFlow=new PairingFlow(revoked,()=>credentialValid,_=>{},()=>now,true);
        revokedFlow.RequestAdditionalPhone(); revokedFlow.SetVisible(true);
        await revokedFlow.Step(default); await revokedFlow.Step(default);
        // Switching credentialValid to false makes the paired callback report false. The hidden
        // Step is expected to call the fake's Reset, the only member that sets Session to null,
        // and to start nothing new.
        credentialValid=false; revokedFlow.SetVisible(false); await revokedFlow.Step(default);
        assert(revoked.Session==null && !revoked.ApprovalRequested
            && !revokedFlow.AdditionalPhoneRequested && revoked.Starts==1,
            "revoked_pc_discards_bound_session_without_replaying_or_reusing_it");
        var foregroundSession=new FakeSession(()=>now){BoundDeviceId="existing-device"};
        using var foreground=new PairingFlow(foregroundSession,()=>true,_=>{},()=>now,true);
        // With ForegroundOpened(false), no add-phone intent or session may follow.
        foreground.ForegroundOpened(false); await foreground.Step(default);
        assert(foregroundSession.Starts==0 && !foreground.AdditionalPhoneRequested,
            "minimized_start_does_not_open_additional_pairing");
        // ForegroundOpened(true) plus visibility starts the add-phone QR without a
        // RequestAdditionalPhone call.
        foreground.ForegroundOpened(true); foreground.SetVisible(true); await foreground.Step(default);
        var live=foregroundSession.Session;
        assert(foregroundSession.Starts==1 && foreground.AdditionalPhoneRequested,
            "foreground_open_automatically_starts_additional_phone_qr");
        // Two minutes into a five-minute proof, hiding and reopening must keep the very same
        // PairingStart object and its expiry.
        now=now.AddMinutes(2); foreground.SetVisible(false); foreground.ForegroundOpened(true);
        foreground.SetVisible(true); await foreground.Step(default);
        assert(foregroundSession.Starts==1 && foregroundSession.Session==live,
            "reopen_live_qr_keeps_proof_and_original_expiry");
        // With 25 ms left before expiry, the returned wait must be positive and at most 25 ms, so
        // the next wakeup lands no later than expiry.
        now=live.ExpiresAt.AddMilliseconds(-25);
        var chunk=await foreground.Step(default);
        assert(chunk is {TotalMilliseconds:>0 and <=25},
            "qr_poll_wakeup_does_not_cross_proof_expiry");
        // One second past expiry, two steps are given for the replacement to appear; a new pairing
        // id with Starts at 2 shows the proof was rotated, and no retry is offered.
        now=live.ExpiresAt.AddSeconds(1);
        await foreground.Step(default); await foreground.Step(default);
        assert(foregroundSession.Starts==2 && foregroundSession.Session is {} replacement
            && replacement.PairingId!=live.PairingId && !foreground.View.RetryAvailable,
            "visible_additional_qr_expiry_automatically_replaces_proof");
        // An hour while hidden must not start anything for the expired proof.
        foreground.SetVisible(false); now=now.AddHours(1); await foreground.Step(default);
        assert(foregroundSession.Starts==2, "expired_additional_qr_does_no_background_work");
        foreground.ForegroundOpened(true); foreground.SetVisible(true);
        // A foreground reopen then replaces the expired proof once, bringing Starts to 3.
        await foreground.Step(default); assert(foregroundSession.Starts==3,
            "foreground_reopen_replaces_expired_proof_once");
        // A delivered approval clears the session but keeps the add-phone intent.
        foregroundSession.Pending=true; await foreground.Step(default);
        foregroundSession.DeliverApproval=true; await foreground.Step(default);
        assert(foreground.AdditionalPhoneRequested && foregroundSession.Session==null,
            "successful_additional_phone_keeps_visible_pairing_intent");
        // With Pending and DeliverApproval cleared, the next Step starts session 4 for the next
        // phone.
        foregroundSession.Pending=foregroundSession.DeliverApproval=false; await foreground.Step(default);
        assert(foregroundSession.Starts==4 && foregroundSession.Session!=null,
            "successful_phone_automatically_prepares_next_fresh_qr");
        // A second phone repeats the cycle: Confirms 2 counts one automatic approval per phone and
        // Starts 5 one fresh QR after each.
        foregroundSession.Pending=true; await foreground.Step(default);
        foregroundSession.DeliverApproval=true; await foreground.Step(default);
        foregroundSession.Pending=foregroundSession.DeliverApproval=false; await foreground.Step(default);
        assert(foregroundSession.Starts==5 && foregroundSession.Confirms==2,
            "successive_phones_keep_pc_and_fresh_qr_without_disconnect");
        // Every Start throws HttpRequestException. After the six-minute jump, two more steps must
        // give exactly one more start and show retry as available.
        var unreachableSession=new FakeSession(()=>now){StartError=new HttpRequestException("Synthetic unreachable")};
        using var unreachable=new PairingFlow(unreachableSession,()=>true,_=>{},()=>now,true);
        unreachable.ForegroundOpened(true); unreachable.SetVisible(true); await unreachable.Step(default);
        now=now.AddMinutes(6); await unreachable.Step(default); await unreachable.Step(default);
        assert(unreachableSession.Starts==2 && unreachable.View.RetryAvailable,
            "visible_additional_session_network_failures_keep_bounded_backoff");
        // Hidden for an hour, the failing flow must not try again.
        unreachable.SetVisible(false); now=now.AddHours(1); await unreachable.Step(default);
        assert(unreachableSession.Starts==2,
            "hidden_unreachable_pairing_never_retries_fresh_generation");
    }
    private static async Task PrinterChoiceTests(string directory, Action<bool,string> assert) {
        // NeedsFirstSetup is expected true for default Settings; initialized defaults, a saved
        // share or a pending default key each suppress it.
        assert(PrinterSelection.NeedsFirstSetup(new Settings()),
            "fresh_install_opens_printer_sharing_before_automatic_default_initialization");
        assert(!PrinterSelection.NeedsFirstSetup(new Settings{ PrinterDefaultsInitialized=true }),
            "intentional_empty_printer_configuration_is_not_reopened_on_upgrade");
        assert(!PrinterSelection.NeedsFirstSetup(new Settings{
            SharedPrinters=new Dictionary<string,bool> { ["saved"]=true } }),
            "saved_printer_sharing_is_not_reopened_on_upgrade");
        assert(!PrinterSelection.NeedsFirstSetup(new Settings{ PendingDefaultPrinterKey="pending" }),
            "pending_default_selection_is_preserved_on_startup");
        // One capability set is shared by every fixture; the with copies vary only key, name,
        // online flag, virtual flag or capabilities.
        var capabilities=new PrinterCapabilities(new[]{new MediaSize("a4","A4",8270,11690)},
            new[]{"mono"},new[]{"simplex"},
            new PrinterDefaults("a4","mono","simplex"));
        var online=new PrinterInfo("online","Synthetic online",true,false,true,capabilities,null);
        var offline=online with { Key="offline",Name="Synthetic offline",Online=false };
        var unknown=online with { Key="unknown",Capabilities=null };
        var virtualPrinter=online with { Key="virtual",IsVirtual=true };
        // CanChoose accepts known physical printers whether online or not, and rejects null
        // capabilities, virtual printers and null.
        assert(PrinterSelection.CanChoose(online) && PrinterSelection.CanChoose(offline),
            "printer_picker_accepts_known_offline_and_online_physical_devices");
        assert(!PrinterSelection.CanChoose(unknown) && !PrinterSelection.CanChoose(virtualPrinter)
            && !PrinterSelection.CanChoose(null),
            "printer_picker_rejects_unknown_virtual_and_absent_with_reasons");
        // The asserts below read draftSettings directly and expect the agent's changes to show up
        // on this same object.
        var draftSettings=new Settings { IsolatedTestMode=true };
        string firstDrafts=Path.Combine(directory,"draft-first-inventory");
        using (var preInventory=new Agent(new Storage(firstDrafts,true),draftSettings,null,false)) {
            bool emptyRejected=false;
            // Saving an empty selection before any inventory is loaded must throw and leave
            // defaults uninitialized.
            try { preInventory.SavePrinterSelection(new Dictionary<string,bool>(),null); }
            catch(InvalidOperationException) { emptyRejected=true; }
            assert(emptyRejected && !draftSettings.PrinterDefaultsInitialized
                && draftSettings.SharedPrinters.Count==0,
                "empty_unloaded_inventory_cannot_finalize_first_printer_preferences");
            // The inventory now holds only the printer without capabilities; unsharing it must
            // still be rejected.
            preInventory.ConfigureDiagnosticPrinters(new[]{unknown});
            bool unknownRejected=false;
            try { preInventory.SavePrinterSelection(new Dictionary<string,bool>{[unknown.Key]=false},null); }
            catch(InvalidOperationException) { unknownRejected=true; }
            assert(unknownRejected && !draftSettings.PrinterDefaultsInitialized,
                "unknown_initial_driver_cannot_disable_future_default_initialization");
            // Initialize on the same settings then shares the online printer, showing the rejected
            // saves left first-time initialization open.
            PrinterSelection.Initialize(draftSettings,new[]{online});
            assert(draftSettings.SharedPrinters.GetValueOrDefault(online.Key),
                "late_default_discovery_still_initializes_after_rejected_empty_save");
            // Once the online printer is in inventory, unsharing it is a valid deliberate choice
            // that marks defaults initialized.
            preInventory.ConfigureDiagnosticPrinters(new[]{online});
            preInventory.SavePrinterSelection(new Dictionary<string,bool>{[online.Key]=false},null);
            assert(draftSettings.PrinterDefaultsInitialized && !preInventory.IsShared(online.Key),
                "intentional_unshare_all_remains_valid_after_inventory");
        }
        var settings=new Settings { IsolatedTestMode=true };
        var storage=new Storage(Path.Combine(directory,"pending-default"),true);
        using var agent=new Agent(storage,settings,null,false);
        agent.ConfigureDiagnosticPrinters(new[]{online,offline,unknown,virtualPrinter});
        // Choosing the offline printer while unpaired records a pending local default and shares
        // it; DeviceId and DeviceToken stay null, and the key must survive a reload.
        await agent.SetDefault(offline.Key);
        assert(agent.SelectedDefaultKey==offline.Key && agent.DefaultSelectionPending
            && agent.IsShared(offline.Key) && settings.DeviceId==null && settings.DeviceToken==null,
            "unpaired_printer_choice_is_local_and_needs_no_account_or_network");
        assert(storage.LoadSettings().PendingDefaultPrinterKey==offline.Key,
            "pending_printer_default_survives_dpapi_restart");
        bool refused=false;
        // A refused choice must leave the earlier pending key unchanged.
        try { await agent.SetDefault(unknown.Key); } catch(InvalidOperationException) { refused=true; }
        assert(refused && settings.PendingDefaultPrinterKey==offline.Key,
            "invalid_choice_does_not_replace_pending_valid_default");
        var pruneShares=new Dictionary<string,bool>{ [online.Key]=true,[unknown.Key]=true,[virtualPrinter.Key]=true };
        // The offline printer is absent from the share map and the virtual one is shared. The
        // result must hold exactly the online and unknown printers, with unknown reported offline
        // and without capabilities.
        var inventory=Agent.BuildSharedInventory(new[]{online,offline,unknown,virtualPrinter},pruneShares,false);
        assert(inventory.Length==2 && inventory.Single(p=>p.Key==online.Key).Online
            && !inventory.Single(p=>p.Key==unknown.Key).Online
            && inventory.Single(p=>p.Key==unknown.Key).Capabilities==null,
            "unknown_capability_printer_is_reported_offline_not_omitted_or_invented");
        assert(!inventory.Any(p=>p.Key==offline.Key || p.IsVirtual),
            "partial_inventory_preserves_explicit_unsharing_and_virtual_exclusion");
        // Unsharing the pending default clears PendingDefaultPrinterKey.
        agent.SetShared(offline.Key,false);
        assert(settings.PendingDefaultPrinterKey==null && !agent.IsShared(offline.Key),
            "unsharing_pending_default_cancels_only_its_local_intent");
        // A 503 and a plain HttpRequestException may be deferred; a 401 and a cancellation under
        // an already cancelled token may not.
        assert(Agent.CanDeferAcknowledgement(new ApiException(HttpStatusCode.ServiceUnavailable,"Synthetic",ApiStage.Other,null,null),default)
            && Agent.CanDeferAcknowledgement(new HttpRequestException(),default),
            "transient_job_ack_can_defer_without_losing_journal");
        assert(!Agent.CanDeferAcknowledgement(new ApiException(HttpStatusCode.Unauthorized,"Synthetic",ApiStage.Other,null,null),default)
            && !Agent.CanDeferAcknowledgement(new OperationCanceledException(),new CancellationToken(true)),
            "unauthorized_and_shutdown_ack_errors_are_never_swallowed");
    }
    private static async Task AutomaticPairingTests(Action<bool,string> assert) {
        DateTimeOffset now=DateTimeOffset.UtcNow; var session=new FakeSession(()=>now){Pending=true};
        // The true flag and the fake's default ArmOnStart make the fresh session allow automatic
        // approval, so the flow confirms request-1 without a click.
        using var flow=new PairingFlow(session,()=>session.Paired,_=>{},()=>now,true);
        flow.SetVisible(true); await flow.Step(default); await flow.Step(default);
        assert(session.AutomaticApprovalAllowed && session.ApprovalRequested
            && session.ApprovedRequestId=="request-1" && session.Confirms==1,
            "fresh_qr_automatically_approves_only_exact_claim_without_click");
        // Two more polls of the same pending request must not confirm again or start a session.
        await flow.Step(default); await flow.Step(default);
        assert(session.Confirms==1 && session.Starts==1,
            "automatic_approval_not_repeated_on_unchanged_pending_poll");
        session.DeliverApproval=true; await flow.Step(default);
        assert(session.Paired && flow.View.Session==null,
            "automatic_pairing_completes_without_confirmation_ui");

        var hidden=new FakeSession(()=>now){Pending=true};
        using var hiddenFlow=new PairingFlow(hidden,()=>hidden.Paired,_=>{},()=>now,true);
        hiddenFlow.SetVisible(true); await hiddenFlow.Step(default);
        var releasePoll=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The poll is held open, the flow hidden, then the poll released; the request that arrives
        // after hiding must not be approved.
        hidden.PollHold=releasePoll.Task; var slowPoll=hiddenFlow.Step(default);
        hiddenFlow.SetVisible(false); releasePoll.SetResult(); await slowPoll;
        assert(hidden.Confirms==0 && hidden.Starts==1,
            "hide_during_poll_prevents_new_automatic_approval");
        // Reopening lets approval proceed against the same live session, with no new start.
        hiddenFlow.SetVisible(true); await hiddenFlow.Step(default);
        assert(hidden.Confirms==1 && hidden.Starts==1,
            "reopen_live_claim_approves_same_session_only");

        var expired=new FakeSession(()=>now){Pending=true};
        using var expiryFlow=new PairingFlow(expired,()=>false,_=>{},()=>now,true);
        expiryFlow.SetVisible(true); await expiryFlow.Step(default);
        // AfterPoll moves the shared clock six minutes inside Poll, so the session is already
        // expired when the flow would confirm.
        expired.AfterPoll=()=>now=now.AddMinutes(6);
        await expiryFlow.Step(default);
        assert(expired.Confirms==0, "expiry_during_poll_prevents_automatic_approval");

        // ArmOnStart false makes Start leave AutomaticApprovalAllowed false, so this session is
        // never approved automatically even though the flow allows it.
        var legacy=new FakeSession(()=>now){Pending=true,ArmOnStart=false};
        using var legacyFlow=new PairingFlow(legacy,()=>false,_=>{},()=>now,true);
        legacyFlow.SetVisible(true); await legacyFlow.Step(default); await legacyFlow.Step(default);
        assert(legacy.Confirms==0 && legacy.Starts==1,
            "legacy_unapproved_session_never_gains_retroactive_autoapproval");
        // Re-arming affects only the next Start. After expiry the fresh session is approved,
        // giving Confirms 1 and Starts 2.
        legacy.ArmOnStart=true; now=now.AddMinutes(6);
        await legacyFlow.Step(default); await legacyFlow.Step(default);
        assert(legacy.Confirms==1 && legacy.Starts==2,
            "legacy_session_expires_before_fresh_armed_qr");

        // An automatic confirm with a lost reply: the fake records ApprovedRequestId request-1 and
        // throws, and reset must be blocked.
        var lost=new FakeSession(()=>now){Pending=true,LoseConfirmReply=true};
        using var recovery=new PairingFlow(lost,()=>lost.Paired,_=>{},()=>now,true);
        recovery.SetVisible(true); await recovery.Step(default); await recovery.Step(default);
        assert(lost.ApprovalRequested && lost.ApprovedRequestId=="request-1" && !recovery.CanReset,
            "automatic_lost_reply_preserves_exact_durable_approval_identity");
        // While hidden, the flow resends the same request once the reply no longer fails; no new
        // session is started.
        recovery.SetVisible(false); lost.LoseConfirmReply=false; now=now.AddSeconds(3);
        await recovery.Step(default);
        assert(lost.Confirms==2 && lost.Starts==1,
            "automatic_lost_reply_replays_exact_request_while_hidden");
        lost.DeliverApproval=true; await recovery.Step(default);
        assert(lost.Paired, "automatic_approval_recovery_finishes_while_hidden");

        var changed=new FakeSession(()=>now){Pending=true};
        using var changedFlow=new PairingFlow(changed,()=>false,_=>{},()=>now,true);
        changedFlow.SetVisible(true); await changedFlow.Step(default);
        // ReplaceSession changes the PairingId inside Poll, so the status belongs to a session
        // other than the one started; approval must be withheld and retry offered.
        changed.AfterPoll=changed.ReplaceSession;
        await changedFlow.Step(default);
        assert(changed.Confirms==0 && changedFlow.View.RetryAvailable,
            "changed_session_after_poll_never_automatically_approved");

        var alreadyPaired=new FakeSession(()=>now){Pending=true};
        using var alreadyPairedFlow=new PairingFlow(alreadyPaired,()=>alreadyPaired.Paired,_=>{},()=>now,true);
        alreadyPairedFlow.SetVisible(true); await alreadyPairedFlow.Step(default);
        // Paired becomes true inside Poll and the paired callback reads it, which must block
        // approval.
        alreadyPaired.AfterPoll=()=>alreadyPaired.Paired=true;
        await alreadyPairedFlow.Step(default);
        assert(alreadyPaired.Confirms==0, "device_paired_during_poll_blocks_new_automatic_approval");

        var priorApproval=new FakeSession(()=>now){Pending=true,ArmOnStart=false};
        // The fake is driven directly through Start, Poll and Confirm before any flow exists,
        // leaving an approved but unarmed session. The flow is never made visible and must still
        // finish pairing without confirming again.
        await priorApproval.Start(default); await priorApproval.Poll(default);
        await priorApproval.Confirm("request-1",true,default);
        priorApproval.DeliverApproval=true;
        using var priorRecovery=new PairingFlow(priorApproval,()=>priorApproval.Paired,_=>{},()=>now,true);
        await priorRecovery.Step(default);
        assert(priorApproval.Paired && priorApproval.Confirms==1 && priorApproval.Starts==1,
            "legacy_already_approved_proof_recovers_with_production_policy_while_hidden");
        // This printer has no media sizes and a null default media, yet HomeStatus is expected to
        // report it ready.
        var noPrinter=new PrinterInfo("fixture","Synthetic",true,false,true,
            new PrinterCapabilities(Array.Empty<MediaSize>(),new[]{"mono"},new[]{"simplex"},
                new PrinterDefaults(null,"mono","simplex")),null);
        // HomeStatus takes three flags, the selected printer and a final flag. The second and
        // third flags must override printer state, and a null, offline or capability-less printer
        // never reports ready.
        assert(MainForm.HomeStatus(true,false,false,noPrinter,false)=="Gata să primească documente",
            "home_ready_requires_available_driver_and_selected_printer");
        assert(MainForm.HomeStatus(true,false,false,noPrinter with{Online=false},false)=="Imprimanta este indisponibilă",
            "home_never_ready_for_offline_printer");
        assert(MainForm.HomeStatus(true,false,false,noPrinter with{Capabilities=null},false)=="Verific imprimanta",
            "home_never_ready_for_missing_capabilities");
        assert(MainForm.HomeStatus(true,false,false,null,false)=="Alege imprimanta pentru telefon",
            "home_never_ready_without_exact_shared_default");
        assert(MainForm.HomeStatus(true,true,false,noPrinter,false)=="În pauză"
            && MainForm.HomeStatus(true,false,true,noPrinter,false)=="Asociat • verifică conexiunea",
            "home_prioritizes_pause_and_network_issue");
    }
    private static async Task PrinterRefreshTests(Action<bool,string> assert) {
        int notices=0; var notice=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The same unfinished task is observed thirty times; the callback must not fire until it
        // completes, and thirty more observations afterwards must not fire it again.
        var notifications=new ProbeCompletionNotifications(()=>{ Interlocked.Increment(ref notices); notice.TrySetResult(); });
        var probe=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        for(int i=0;i<30;i++) notifications.Observe(probe.Task);
        assert(notices==0, "incomplete_probe_does_not_fake_capability_update");
        // WaitAsync bounds the wait to three seconds, so a missing notification ends in a timeout
        // instead of hanging.
        probe.SetResult(); await notice.Task.WaitAsync(TimeSpan.FromSeconds(3));
        for(int i=0;i<30;i++) notifications.Observe(probe.Task);
        assert(notices==1, "completed_probe_notifies_once_even_when_unpaired_without_timer");
        var started=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var release=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var second=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); int passes=0;
        // The refresh callback blocks on release during its first pass and completes second on any
        // later pass.
        using var refresh=new CoalescedRefresh(async()=>{
            if(Interlocked.Increment(ref passes)==1) { started.SetResult(); await release.Task; }
            else second.TrySetResult();
        },_=>{});
        refresh.Request(); await started.Task.WaitAsync(TimeSpan.FromSeconds(3));
        // A hundred requests during the blocked first pass must collapse into exactly one extra
        // pass after release.
        Parallel.For(0,100,_=>refresh.Request()); release.SetResult(); await second.Task.WaitAsync(TimeSpan.FromSeconds(3));
        assert(passes==2, "probe_completion_burst_coalesces_and_preserves_late_refresh");
        // After Dispose, Request must start no further pass.
        refresh.Dispose(); refresh.Request(); assert(passes==2, "disposed_inventory_refresh_ignores_probe_completion");
    }
    private static async Task DisconnectTests(string directory,Action<bool,string> assert) {
        // CanStartWorker must reject when the first flag is true or the second value is null, and
        // accept only false with a value.
        assert(!Agent.CanStartWorker(true,"synthetic") && !Agent.CanStartWorker(false,null)
            && Agent.CanStartWorker(false,"synthetic"),
            "worker_restart_guard_rejects_duplicate_or_unpaired_worker");
        // Three revoke failures are replayed: a timeout, a 403 and a 401. Each gets its own
        // storage directory named after its kind.
        Exception[] failures={ new TaskCanceledException("Synthetic timeout"),
            new ApiException(HttpStatusCode.Forbidden,"Controlled",ApiStage.Disconnect,null,null),
            new ApiException(HttpStatusCode.Unauthorized,"Controlled",ApiStage.Disconnect,null,null) };
        foreach(var error in failures) {
            bool unauthorized=error is ApiException { StatusCode:HttpStatusCode.Unauthorized };
            string name=unauthorized ? "401" : error is ApiException ? "403" : "timeout";
            var storage=new Storage(Path.Combine(directory,"disconnect-"+name),false);
            var settings=new Settings { DeviceId="synthetic-device",DeviceToken="synthetic-credential" };
            storage.SaveSettings(settings);
            // One unacknowledged submitted journal entry is saved, and the serialized history is
            // captured to prove disconnect leaves it identical.
            storage.SaveJournal(new List<JournalEntry>{ new() { Id="synthetic-submitted",DeviceId=settings.DeviceId,Status="submitted",Acknowledged=false } });
            using var agent=new Agent(storage,settings,null,false);
            string journal=JsonSerializer.Serialize(agent.History,Product.Json);
            var order=new List<string>(); int restarts=0; bool forgotten=false,caught=false;
            try {
                // Callbacks in order are stop, revoke, forget, recover with the failure and
                // restart. The catch filter accepts only the very exception revoke threw.
                await Agent.DisconnectSequence(()=>{ order.Add("stop"); return Task.CompletedTask; },
                    ()=>{ order.Add("revoke"); return Task.FromException(error); },
                    ()=>{ forgotten=true; },
                    failure=>{ order.Add("recover"); return agent.RecordConnectionFailure(failure); },
                    ()=>{ order.Add("restart"); restarts++; });
            } catch(Exception thrown) when(ReferenceEquals(thrown,error)) { caught=true; }
            // On failure forget must not run, recover follows stop and revoke, and restart runs
            // once except for 401, where the credential is expected to be cleared in memory and on
            // disk.
            assert(caught && !forgotten && restarts==(unauthorized?0:1) && order.Take(3).SequenceEqual(new[]{"stop","revoke","recover"}),
                "disconnect_"+name+"_recovery_runs_once_after_stop");
            assert(unauthorized ? settings.DeviceToken==null && storage.LoadSettings().DeviceToken==null
                : settings.DeviceToken=="synthetic-credential" && storage.LoadSettings().DeviceId=="synthetic-device",
                "disconnect_"+name+"_credential_policy_preserved");
            assert(JsonSerializer.Serialize(agent.History,Product.Json)==journal,
                "disconnect_"+name+"_never_replays_or_changes_journal");
        }
        var success=new List<string>();
        // On success forget follows revoke, and neither recover, which would throw, nor restart
        // may run.
        await Agent.DisconnectSequence(()=>{ success.Add("stop"); return Task.CompletedTask; },
            ()=>{ success.Add("revoke"); return Task.CompletedTask; },
            ()=>success.Add("forget"),
            _=>throw new InvalidOperationException("Unexpected recovery"),
            ()=>success.Add("restart"));
        assert(success.SequenceEqual(new[]{"stop","revoke","forget"}), "confirmed_disconnect_forgets_only_after_revoke_without_restart");
        var stopping=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        bool revoked=false;
        // Stop returns an unfinished task, so revoke must not run until that task completes.
        var disconnecting=Agent.DisconnectSequence(()=>stopping.Task,()=>{ revoked=true; return Task.CompletedTask; },()=>{},_=>false,()=>{});
        assert(!revoked, "disconnect_waits_for_worker_stop_before_revocation");
        stopping.SetResult(); await disconnecting;
    }
    /// <summary>
    /// Counters record calls and public fields inject behavior. Start resets per-session state, so
    /// each new session begins unapproved with no status.
    /// </summary>
    private sealed class FakeSession:IPairingSession {
        private Func<DateTimeOffset> clock;
        public bool ArmOnStart;
        public string BoundDeviceId { get; set; }
        /// <summary>
        /// Starts increments before StartError is checked, so failing starts are counted too; the
        /// pairing id is the start count as text.
        /// </summary>
        public int Starts,Polls,Confirms; public PairingStart Session { get; private set; }
        public PairingStatus Latest { get; private set; }
        public Exception StartError;
        public Exception PollError;
        /// <summary>
        /// When set, Poll awaits this task with the call's token before answering.
        /// </summary>
        public Task PollHold;
        /// <summary>
        /// Runs after Latest is assigned but before Poll returns, letting a test change state
        /// between a status arriving and the flow acting on it.
        /// </summary>
        public Action AfterPoll;
        public bool Pending,Paired,LoseConfirmReply,DeliverApproval;
        public bool ApprovalRequested { get; private set; } public string ApprovedRequestId { get; private set; }
        public bool AutomaticApprovalAllowed { get; private set; }
        public FakeSession(Func<DateTimeOffset> now) { clock=now; ArmOnStart=true; }
        public Task<PairingStart> Start(CancellationToken token) {
            Starts++;
            if(StartError!=null) throw StartError;
            Session=new PairingStart(Starts.ToString(),"TESTCODE",new string('b',64),clock().AddMinutes(5),new string('c',64),null,null,false,null,null,false);
            // AutomaticApprovalAllowed copies ArmOnStart at start time, so changing ArmOnStart
            // later affects only the next session.
            Latest=null; ApprovalRequested=false; ApprovedRequestId=null; AutomaticApprovalAllowed=ArmOnStart;
            return Task.FromResult(Session);
        }
        public async Task<PairingStatus> Poll(CancellationToken token) {
            Polls++;
            // Polls counts before the hold, so a poll parked on PollHold is already counted.
            if(PollHold!=null) await PollHold.WaitAsync(token);
            if(PollError!=null) throw PollError;
            // DeliverApproval takes precedence over Pending and sets Paired as a side effect;
            // AfterPoll does not run on this path.
            if(DeliverApproval) { Paired=true; return Latest=new PairingStatus("approved","test","synthetic",null,null,null,null,false,null,null,null,null,null,null,null); }
            Latest=Pending ? new PairingStatus("awaiting_confirmation",null,null,"request-1","Synthetic phone","123456",null,false,null,null,null,null,null,null,null)
                : new PairingStatus("pending",null,null,null,null,null,null,false,null,null,null,null,null,null,null);
            AfterPoll?.Invoke();
            return Latest;
        }
        public Task Confirm(string requestId,bool approve,CancellationToken token) {
            // Confirm accepts only the request id from the last polled status; a null Latest also
            // throws.
            if(Latest?.RequestId!=requestId) throw new InvalidOperationException("Wrong synthetic request");
            // State is recorded before LoseConfirmReply is checked, so a lost reply still counts
            // and still holds the approval.
            Confirms++; ApprovalRequested=approve; ApprovedRequestId=approve?requestId:null;
            if(LoseConfirmReply) throw new HttpRequestException("Synthetic lost response"); return Task.CompletedTask;
        }
        /// <summary>
        /// Copies the session with a different PairingId; Starts and Latest stay as they were.
        /// </summary>
        public void ReplaceSession() => Session=Session with { PairingId="other-session" };
        /// <summary>
        /// Clears the session, status, approval and bound device but leaves counters and injection
        /// flags untouched.
        /// </summary>
        public void Reset() { Session=null; Latest=null; ApprovalRequested=false; ApprovedRequestId=null;
            AutomaticApprovalAllowed=false; BoundDeviceId=null; }
    }
}
}
