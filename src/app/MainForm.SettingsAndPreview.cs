/*
 * Keeps the Settings page's preferences draft in step with stored settings, and runs preview-only
 * diagnostics that exercise that page and the window layout. The draft is a name and a startup
 * flag, compared against a saved baseline (settingsSavedName, settingsSavedStartup) to decide
 * whether it is dirty. ReadStartupDraft loads the baseline and PreferencesChanged reacts to edits;
 * SavePreferences validates and persists the draft, and RefreshSettingsState derives the controls'
 * enabled, read-only and text state from the shared flags. The settingsLoading flag mutes change
 * handling while code writes controls itself, and settingsSaving blocks re-entry during a save.
 * The internal methods throw InvalidOperationException unless the form was built in preview mode.
 */
using System.Runtime.InteropServices;

namespace Dalvotor.Print;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Win32 WM_DPICHANGED message id; ConfigureDiagnosticViewport passes it straight to WndProc to
    /// simulate a monitor DPI change.
    /// </summary>
    private const int WmDpiChanged = 0x02E0;

    /// <summary>
    /// Reads the live startup registration and makes it both the checkbox value and the saved
    /// baseline, so the draft starts clean. If reading throws, settingsStartupReadable goes false,
    /// which disables the checkbox and Save and makes SavePreferences refuse; the retry button is
    /// then shown.
    /// </summary>
    private void ReadStartupDraft()
    {
        try
        {
            bool enabled = startupPreferences.Enabled;
            // The previous loading flag is restored rather than cleared, so a call made during an
            // outer load leaves that load's flag set.
            bool loading = settingsLoading;
            settingsLoading = true;
            try { preferenceStartup.Checked = settingsSavedStartup = enabled; }
            finally { settingsLoading = loading; }
            settingsStartupReadable = true;
            retryPreferences.Visible = false;
            preferenceNotice.Visible = false;
        }
        catch (Exception error)
        {
            // Logging has its own try so a failing log cannot escape the catch block.
            try { storage.Log("settings_startup_read_failed", null, error); } catch { }
            settingsStartupReadable = false;
            preferenceNotice.Text = UiText.Get("S178");
            preferenceNotice.ForeColor = Color.FromArgb(166, 55, 59);
            preferenceNotice.Visible = retryPreferences.Visible = true;
        }
        // After a good read outside an outer load, PreferencesChanged recomputes the dirty notice
        // and refreshes; otherwise only the control state is refreshed and the read-error notice
        // stays.
        if (settingsStartupReadable && !settingsLoading) { PreferencesChanged(); return; }
        RefreshSettingsState();
    }

    /// <summary>
    /// Ignored while settingsLoading is set. The name is compared after Trim, so "Office " against
    /// a saved "Office" counts as clean.
    /// </summary>
    private void PreferencesChanged()
    {
        if (settingsLoading) return;
        bool dirty = preferenceName.Text.Trim() != settingsSavedName || preferenceStartup.Checked != settingsSavedStartup;
        // The notice is only touched when startup is readable, so the read-failure message is not
        // replaced by the dirty message.
        if (settingsStartupReadable)
        {
            preferenceNotice.Visible = dirty;
            preferenceNotice.Text = UiText.Get("S179");
            preferenceNotice.ForeColor = Color.FromArgb(146, 94, 25);
        }
        RefreshSettingsState();
    }

    /// <summary>
    /// Returns true only when the draft was persisted; validation, pairing and storage failures all
    /// return false with a message in preferenceNotice.
    /// </summary>
    private bool SavePreferences()
    {
        // Refuses re-entry and any save while the startup state is unknown.
        if (settingsSaving || !settingsStartupReadable) return false;
        settingsSaving = true;
        preferenceNotice.Text = UiText.Get("S159");
        preferenceNotice.ForeColor = Muted;
        preferenceNotice.Visible = true;
        // Refreshing here, with settingsSaving already true, disables the inputs and buttons for
        // the length of the save.
        RefreshSettingsState();
        try
        {
            // Read once so the check below and the value passed to Save agree, even if pairing
            // state changes during the save.
            bool canEditName = CanEditComputerName;
            string name = preferenceName.Text.Trim();
            // The trimmed name must be 1 to 100 characters; an all-space name trims to length 0
            // and is rejected.
            if (name.Length < 1 || name.Length > 100) throw new ArgumentException(UiText.Get("S180"));
            if (name != settings.DeviceName)
            {
                if (!canEditName) throw new InvalidOperationException(UiText.Get("S181"));
                // Outside preview, a rename first needs the pairing flow to reset; if it declines,
                // nothing is saved.
                if (!preview && !pairingFlow.ResetForSettings())
                    throw new InvalidOperationException(UiText.Get("S182"));
            }
            SettingsPreferences.Save(settings, storage, name, preferenceStartup.Checked, canEditName, startupPreferences);
            // The baseline is taken from settings after the save, not from the draft, so later
            // dirty checks compare against what was actually stored.
            settingsSavedName = settings.DeviceName;
            settingsSavedStartup = settings.StartWithWindows;
            // Writing the textbox under the loading flag keeps the change from being treated as a
            // user edit.
            settingsLoading = true;
            try { preferenceName.Text = settingsSavedName; }
            finally { settingsLoading = false; }
            preferenceNotice.Text = UiText.Get("S183");
            preferenceNotice.ForeColor = Teal;
            preferenceNotice.Visible = true;
            return true;
        }
        catch (Exception error)
        {
            try { storage.Log("settings_preferences_save_failed", null, error); } catch { }
            // Validation and state errors show their own message; any other exception gets a
            // generic text. The same suffix is appended in both cases.
            preferenceNotice.Text = (error is ArgumentException or InvalidOperationException
                ? error.Message : UiText.Get("S184")) + UiText.Get("S185");
            preferenceNotice.ForeColor = Color.FromArgb(166, 55, 59);
            preferenceNotice.Visible = true;
            return false;
        }
        finally
        {
            // Runs on both the success and failure returns, re-enabling the controls and queueing
            // a render.
            settingsSaving = false;
            RefreshSettingsState();
            RequestRender();
        }
    }

    /// <summary>
    /// Returns early if the settings page has not yet assigned preferenceName, or after disposal.
    /// Save needs a loaded draft, readable startup state, a dirty draft and no save in progress;
    /// Discard does not need the startup state.
    /// </summary>
    private void RefreshSettingsState()
    {
        if (preferenceName is null || IsDisposed) return;
        bool canEditName = CanEditComputerName;
        preferenceName.ReadOnly = !canEditName;
        preferenceName.Enabled = !settingsSaving;
        preferenceName.BackColor = canEditName ? Color.White : Canvas;
        // Three hints: editable name; locked and unpaired (no device token); locked and paired.
        preferenceNameHint.Text = canEditName ? UiText.Get("S186") :
            string.IsNullOrEmpty(settings.DeviceToken) ? UiText.Get("S187") : UiText.Get("S188");
        preferenceStartup.Enabled = settingsStartupReadable && !settingsSaving;
        bool dirty = preferenceName.Text.Trim() != settingsSavedName || preferenceStartup.Checked != settingsSavedStartup;
        savePreferences.Enabled = settingsDraftLoaded && settingsStartupReadable && dirty && !settingsSaving;
        savePreferences.BackColor = savePreferences.Enabled ? Teal : Color.FromArgb(232, 239, 243);
        savePreferences.ForeColor = savePreferences.Enabled ? Color.White : Muted;
        discardPreferences.Enabled = settingsDraftLoaded && dirty && !settingsSaving;
        // The receiving section follows agent.Paused and changes immediately, with no save step.
        receivingState.Text = agent.Paused ? UiText.Get("S189") : UiText.Get("S190");
        receivingState.ForeColor = agent.Paused ? Color.FromArgb(146, 94, 25) : Teal;
        receivingHint.Text = agent.Paused ? UiText.Get("S191") : UiText.Get("S192");
        receiveToggle.Text = agent.Paused ? UiText.Get("S316") : UiText.Get("S193");
        bool paired = !string.IsNullOrEmpty(settings.DeviceToken);
        // When paired, the phone count is appended if the agent reports one; a null count gets a
        // fallback text.
        settingsPhones.Text = paired
            ? UiText.Get("S317") + (agent.PhoneCount is int count
                ? UiText.Format("S341", count) : UiText.Get("S171"))
            : UiText.Get("S196");
        settingsPhones.AccessibleName = paired ? UiText.Get("S292") : UiText.Get("S080");
        settingsPhones.AccessibleDescription = paired ? UiText.Get("S171") : UiText.Get("S197");
        // Disconnect is offered only while a device token exists.
        disconnectCard.Visible = paired;
    }

    /// <summary>
    /// Builds a fake pairing session with a manual code and a five-minute expiry, keeps it in
    /// previewSession and shows its QR and code. With awaitingConfirmation, a sample phone request
    /// is shown as waiting for confirmation.
    /// </summary>
    internal void ConfigurePreview(bool awaitingConfirmation)
    {
        if (!preview) throw new InvalidOperationException("Preview only.");
        PairingStart session = previewSession = PrivateTests.Session(null) with
        {
            ManualSupported = true, ManualReady = true, ManualCode = "ABCDEFGH7284",
            ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5)
        };
        SetQr(PairingCoordinator.RenderQr(PairingCoordinator.QrPayload(settings.Origin, session, false), 8));
        manualCode.Text = ManualPairingCode(session);
        previewPending = awaitingConfirmation;
        if (awaitingConfirmation)
        {
            phoneRequest.Text = "Pixel 8";
            pairingDetail.Text = UiText.Get("S318");
        }
        Render();
    }

    internal void NavigateDiagnosticActivity()
    {
        if (!preview) throw new InvalidOperationException("Preview only.");
        Navigate("activity");
    }

    /// <summary>
    /// Requires isolated test mode and in-memory startup preferences as well, so the navigation
    /// never runs against a real startup registration.
    /// </summary>
    internal void NavigateDiagnosticSettings()
    {
        if (!preview || !settings.IsolatedTestMode || startupPreferences is not MemoryStartupPreferences)
            throw new InvalidOperationException("Isolated Settings preview only.");
        Navigate("settings");
    }

    /// <summary>
    /// Runs a fixed sequence of checks. Each Assert throws with the check's name on failure or
    /// records the name on success, and the list of passed names is returned. Later steps depend on
    /// state left by earlier ones, so the order matters. Screenshots are written to screenshot plus
    /// a suffix.
    /// </summary>
    internal object CaptureSettingsDiagnostic(string screenshot)
    {
        if (!preview || !settings.IsolatedTestMode || startupPreferences is not MemoryStartupPreferences)
            throw new InvalidOperationException("Isolated Settings preview only.");
        List<string> checks = new();
        void Assert(bool valid, string name)
        {
            if (!valid) throw new InvalidOperationException("Settings diagnostic: " + name);
            checks.Add(name);
        }

        Navigate("settings");
        // Pumping messages lets layout and painting finish before visibility and scroll state are
        // read.
        Application.DoEvents();
        Assert(settingsPage.Visible && settingsPage.Parent == home.Parent &&
            settingsNavigation.BackColor == Color.FromArgb(226, 245, 248),
            "settings_integrated_in_parent_with_selected_sidebar");
        Assert(!settingsPage.HorizontalScroll.Visible, "settings_has_no_horizontal_scroll");
        Assert(preferenceName.ReadOnly == !string.IsNullOrEmpty(settings.DeviceToken),
            "settings_paired_name_readonly_with_explanation");
        Assert(!savePreferences.Enabled, "settings_clean_preferences_have_no_save_action");
        // The dialog's accept and cancel buttons must be the same Cancel button, so pressing Enter
        // does not disconnect.
        using (Form confirmation = CreateDisconnectConfirmation())
        {
            Button? accept = confirmation.AcceptButton as Button;
            Assert(accept is not null && accept.DialogResult == DialogResult.Cancel &&
                accept.Text == UiText.Get("S127") && confirmation.CancelButton == confirmation.AcceptButton,
                "settings_disconnect_confirmation_defaults_to_cancel");
        }

        // The original values are kept so the later steps can restore the fixture.
        string originalName = settings.DeviceName;
        bool originalStartup = settings.StartWithWindows;
        string? originalToken = settings.DeviceToken;
        bool originalPaused = agent.Paused;
        storage.SaveSettings(settings);
        // Flipping the checkbox creates a dirty draft without touching settings.
        preferenceStartup.Checked = !settingsSavedStartup;
        bool draftStartup = preferenceStartup.Checked;
        Assert(savePreferences.Enabled && preferenceNotice.Text == UiText.Get("S179"),
            "settings_dirty_preference_has_local_save_and_status");
        // A round trip through another page must keep the draft and must not autosave it.
        Navigate("phones");
        Navigate("settings");
        Assert(preferenceStartup.Checked == draftStartup && settings.StartWithWindows == originalStartup,
            "settings_phone_navigation_preserves_draft_without_autosave");
        // Holding settings.dpapi open with FileShare.None makes the storage write fail, which
        // tests the failure path: draft kept, live startup preference unchanged, error suffix
        // shown.
        using (new FileStream(Path.Combine(storage.DirectoryPath, "settings.dpapi"),
            FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert(!SavePreferences(), "settings_storage_failure_reports_no_success");
            Assert(currentPage == "settings" && preferenceStartup.Checked == draftStartup &&
                settings.StartWithWindows == originalStartup && startupPreferences.Enabled == originalStartup &&
                preferenceNotice.Text.EndsWith(UiText.Get("S185"), StringComparison.Ordinal),
                "settings_error_keeps_draft_and_rolls_back_live_preferences");
        }
        // Once the file handle is released, the same draft must save and reload from storage.
        Assert(SavePreferences() && currentPage == "settings" &&
            storage.LoadSettings().StartWithWindows == draftStartup && preferenceNotice.Text == UiText.Get("S183"),
            "settings_success_persists_and_stays_on_settings_page");

        // Simulates pairing during an edit: unpaired makes the name editable, a name is typed,
        // then a token appears. The rename is refused because the name now differs and editing is
        // no longer allowed.
        settings.DeviceToken = null;
        RefreshSettingsState();
        preferenceName.Text = UiText.Get("S200");
        settings.DeviceToken = originalToken ?? "synthetic-paired-during-edit";
        RefreshSettingsState();
        Assert(preferenceName.ReadOnly && preferenceName.Text == UiText.Get("S200") &&
            !SavePreferences() && settings.DeviceName == originalName,
            "settings_pairing_during_edit_locks_name_and_refuses_stale_draft");
        // Restores the token, reloads the draft and saves the original startup value.
        settings.DeviceToken = originalToken;
        LoadPreferencesDraft();
        preferenceStartup.Checked = originalStartup;
        Assert(SavePreferences(), "settings_fixture_restores_original_preferences");

        // Pausing with a dirty draft must take effect at once and leave the stored startup flag
        // untouched; a second click restores the paused state.
        preferenceStartup.Checked = !originalStartup;
        receiveToggle.PerformClick();
        Assert(agent.Paused != originalPaused && preferenceStartup.Checked != originalStartup &&
            settings.StartWithWindows == originalStartup, "settings_pause_is_immediate_and_does_not_save_draft");
        receiveToggle.PerformClick();
        Assert(agent.Paused == originalPaused, "settings_resume_restores_receiving_state");
        LoadPreferencesDraft();

        // The Save button is scrolled into view from the top and must lie wholly inside the page
        // viewport and be at least Px(36) tall.
        settingsPage.AutoScrollPosition = Point.Empty;
        Application.DoEvents();
        settingsPage.ScrollControlIntoView(savePreferences);
        Application.DoEvents();
        Rectangle viewport = settingsPage.RectangleToScreen(settingsPage.ClientRectangle);
        Rectangle save = savePreferences.RectangleToScreen(savePreferences.ClientRectangle);
        Assert(viewport.Contains(save) && save.Height >= Px(36),
            "settings_save_accessible_without_overlap_at_current_dpi_and_window_size");

        settingsPage.AutoScrollPosition = Point.Empty;
        Application.DoEvents();
        using (Bitmap top = new(Width, Height))
        {
            DrawToBitmap(top, new Rectangle(Point.Empty, Size));
            top.Save(screenshot + ".settings-top.png");
        }
        // The bottom shot scrolls to the disconnect button when its card is visible, otherwise to
        // the phones button.
        settingsPage.ScrollControlIntoView(disconnectCard.Visible ? disconnectAll : settingsPhones);
        Application.DoEvents();
        using (Bitmap bottom = new(Width, Height))
        {
            DrawToBitmap(bottom, new Rectangle(Point.Empty, Size));
            bottom.Save(screenshot + ".settings-bottom.png");
        }
        settingsPage.AutoScrollPosition = Point.Empty;
        // The persistence, registry, network and phone fields are constant values, not measured.
        return new
        {
            ok = true, version = Product.Version, checks, deviceDpi = DeviceDpi, width = Width, height = Height,
            persistence = "memory_only", registryWritten = false, networkUsed = false, realPhoneUsed = false
        };
    }

    /// <summary>
    /// Checks the scaled layout: the home navigation button must be Px(160) by Px(48), the form
    /// font must be in points within 0.01 of the expected size, and text height divided by button
    /// height must lie between 0.32 and 0.56. At 144 DPI that is 240 by 72, so a 30-pixel text
    /// height gives about 0.42 and passes.
    /// </summary>
    internal object CaptureDiagnosticDpi()
    {
        if (!preview) throw new InvalidOperationException("Preview only.");
        using Graphics graphics = CreateGraphics();
        int expectedWidth = Px(160);
        int expectedHeight = Px(48);
        int textHeight = TextRenderer.MeasureText(graphics, homeNavigation.Text, homeNavigation.Font).Height;
        double textRatio = (double)textHeight / homeNavigation.Height;
        bool mismatch = homeNavigation.Width != expectedWidth || homeNavigation.Height != expectedHeight ||
            Font.Unit != GraphicsUnit.Point || Math.Abs(Font.SizeInPoints - diagnosticExpectedFontPoints) > 0.01 ||
            textRatio < 0.32 || textRatio > 0.56;
        if (mismatch)
            throw new InvalidOperationException(
                $"DPI geometry or point font mismatch: device={DeviceDpi}, graphics={graphics.DpiX}, navigation={homeNavigation.Width}x{homeNavigation.Height}, expected={expectedWidth}x{expectedHeight}, font={Font.SizeInPoints}/{Font.Unit}, autoscale={AutoScaleDimensions.Width}.");

        // On the activity page the icon column is displayed second, next to the document column;
        // on the phones page it is first. Both must be Px(34) wide.
        DataGridView? grid = currentPage == "phones" ? phonesGrid : currentPage == "activity" ? historyGrid : null;
        if (grid is not null &&
            (grid.Columns[0].Width != Px(34) || grid.Columns[0].DisplayIndex != (currentPage == "activity" ? 1 : 0)))
            throw new InvalidOperationException("Row icon DPI or document adjacency mismatch.");

        // The QR's bounds are converted into homeScroll client coordinates; on the home page the
        // QR must sit fully inside the scroll viewport, with no horizontal scrollbar.
        Rectangle qrBounds = homeScroll.RectangleToClient(qr.RectangleToScreen(qr.ClientRectangle));
        bool qrInViewport = qrBounds.Left >= 0 && qrBounds.Top >= 0 &&
            qrBounds.Right <= homeScroll.ClientSize.Width && qrBounds.Bottom <= homeScroll.ClientSize.Height;
        if (currentPage == "home" &&
            (homeScroll.HorizontalScroll.Visible || qr.Width != Px(272) || !pairingCard.Visible || !qrInViewport))
            throw new InvalidOperationException(
                $"Dashboard QR layout mismatch: qr={qrBounds}, viewport={homeScroll.ClientSize}, scroll={homeScroll.AutoScrollPosition}, width={qr.Width}/{Px(272)}, horizontal={homeScroll.HorizontalScroll.Visible}.");

        // The grid fields are null when neither grid page is current, and qrInViewport is null off
        // the home page.
        return new
        {
            deviceDpi = DeviceDpi,
            graphicsDpi = graphics.DpiX,
            autoScaleMode = AutoScaleMode.ToString(),
            autoScaleWidth = AutoScaleDimensions.Width,
            fontPoints = Font.SizeInPoints,
            fontUnit = Font.Unit.ToString(),
            width = Width,
            height = Height,
            navigationWidth = homeNavigation.Width,
            navigationHeight = homeNavigation.Height,
            navigationTextHeight = textHeight,
            navigationTextRatio = textRatio,
            qrWidth = qr.Width,
            sidebarHostWidth = homeNavigation.Parent?.Parent?.Width,
            iconColumnWidth = grid?.Columns[0].Width,
            iconColumnDisplayIndex = grid?.Columns[0].DisplayIndex,
            taggedRows = grid?.Rows.Cast<DataGridViewRow>().Count(row => row.Tag != null),
            untaggedRows = grid?.Rows.Cast<DataGridViewRow>().Count(row => row.Tag == null),
            horizontalScroll = homeScroll.HorizontalScroll.Visible,
            pairingCardVisible = pairingCard.Visible,
            qrInViewport = currentPage == "home" ? qrInViewport : (bool?)null,
            chartModelChanges = charts.ModelChanges
        };
    }

    /// <summary>
    /// Only 144 is accepted as a simulated DPI. Fonts are captured before the message is sent, so
    /// each is scaled from its earlier size by dpi / DeviceDpi; at 96 DPI the scale is 1.5 and an
    /// 11-point font becomes 16.5 points.
    /// </summary>
    internal void ConfigureDiagnosticViewport(bool small, int? simulatedDpi)
    {
        if (!preview) throw new InvalidOperationException("Synthetic preview only.");
        if (simulatedDpi is int dpi)
        {
            if (dpi != 144) throw new ArgumentOutOfRangeException(nameof(simulatedDpi));
            Dictionary<Control, Font> fonts = AllControls(this).ToDictionary(control => control, control => control.Font);
            float scale = (float)dpi / DeviceDpi;
            diagnosticExpectedFontPoints = Font.SizeInPoints * dpi / DeviceDpi;
            // 16 bytes hold the four 32-bit values of the suggested window rectangle that
            // WM_DPICHANGED carries in lParam: left, top, right, bottom.
            IntPtr suggested = Marshal.AllocHGlobal(16);
            try
            {
                Marshal.Copy(new[] { Left, Top, Left + 1650, Top + 1260 }, 0, suggested, 4);
                // The DPI is packed into both the low and high words of wParam, the X and Y DPI
                // values of the message.
                Message message = Message.Create(Handle, WmDpiChanged, new IntPtr(dpi | dpi << 16), suggested);
                WndProc(ref message);
                // Layout is suspended while fonts and the custom controls' DPI are updated, then
                // resumed once with a full layout pass.
                SuspendLayout();
                foreach (var (control, font) in fonts)
                    control.Font = new Font(font.FontFamily, font.SizeInPoints * scale, font.Style, GraphicsUnit.Point);
                charts.DiagnosticDpi = dpi;
                foreach (Card card in fonts.Keys.OfType<Card>()) card.DiagnosticDpi = dpi;
                foreach (PickerGrid picker in fonts.Keys.OfType<PickerGrid>()) picker.SetDiagnosticDpi(dpi);
                ResumeLayout(true);
            }
            finally { Marshal.FreeHGlobal(suggested); }
        }
        // The small viewport uses the same Px(840) by Px(600) size that FitToMonitor caps the
        // minimum size at.
        if (small) Size = new Size(Px(840), Px(600));
        PerformLayout();
    }

    /// <summary>
    /// Shortens the expiry timer to 25 ms and pumps messages for up to two seconds. It passes only
    /// if the timer has stopped and the QR image has been cleared in that time.
    /// </summary>
    internal object CaptureDiagnosticQrExpiry()
    {
        if (!preview || qr.Image is null) throw new InvalidOperationException("Synthetic QR preview required.");
        qrExpiry.Interval = 25;
        qrExpiry.Start();
        Stopwatch waited = Stopwatch.StartNew();
        while (qrExpiry.Enabled && waited.Elapsed < TimeSpan.FromSeconds(2))
        {
            Application.DoEvents();
            // The 1 ms sleep keeps the wait loop from spinning the CPU between message pumps.
            Thread.Sleep(1);
        }
        if (qrExpiry.Enabled || qr.Image is not null)
            throw new InvalidOperationException("Expired QR remained displayed.");
        return new { ok = true, qrCleared = true, remainingImages = 0 };
    }
}
