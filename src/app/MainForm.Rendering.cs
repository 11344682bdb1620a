/*
 * Builds and refreshes the main window: factory helpers make the styled labels, buttons and
 * panels, Navigate switches the visible page, and Render fills the home page from the agent,
 * settings and pairing flow. Agent, pairing and visibility events all go through RequestRender,
 * which posts Render to the UI thread with BeginInvoke. Render, RefreshActivity and
 * RefreshPhoneView serialize their inputs to JSON and compare the result with the last snapshot,
 * so unchanged data does not rebuild controls. The shared flags preview, exiting, initialized and
 * phonesBusy decide whether each step runs at all.
 */
namespace Dalvotor.Print;
using System;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class MainForm : Form
{
    static Font UiFont(float points, bool bold = false) =>
        new("Segoe UI", points, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
    static Label TextLabel(string text, float size, bool bold = false) => new()
    {
        Text = text,
        AutoSize = true,
        Font = UiFont(size, bold),
        ForeColor = Ink,
        Margin = new Padding(0, 0, 0, 9)
    };
    /// <summary>
    /// AutoSize is off, so the docked label keeps its fixed height and wraps the notice within the
    /// form's width instead of growing; it takes no tab stop.
    /// </summary>
    internal static Label CreateTransferNotice() => new()
    {
        Text = BetaTransferNotice,
        AccessibleName = BetaTransferNotice,
        Font = UiFont(9),
        ForeColor = Muted,
        AutoSize = false,
        Dock = DockStyle.Bottom,
        Height = L(44),
        Padding = new(0, L(8), 0, 0),
        TabStop = false
    };
    /// <summary>
    /// Primary buttons are teal with white text and secondary buttons are white with ink text; the
    /// right and bottom margins leave an 8-pixel gap between neighbours in flow panels.
    /// </summary>
    static Button ActionButton(string text, bool primary = false)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Teal : Color.White,
            ForeColor = primary ? Color.White : Ink,
            Padding = new(13, 8, 13, 8),
            Margin = new(0, 0, 8, 8),
            Cursor = Cursors.Hand
        };
        // These border, hover and pressed colors apply only because FlatStyle is Flat.
        button.FlatAppearance.BorderColor = primary ? Teal : Color.FromArgb(217, 226, 234);
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(0, 126, 139) : Color.FromArgb(234, 246, 249);
        button.FlatAppearance.MouseDownBackColor = primary ? Ink : Color.FromArgb(216, 238, 243);
        return button;
    }
    /// <summary>
    /// WrapContents is false, so children stack in a single column and the auto-sized panel grows
    /// to fit them.
    /// </summary>
    static FlowLayoutPanel Vertical() => new()
    {
        AutoSize = true,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        Margin = Padding.Empty
    };

    /// <summary>
    /// Starts from the secondary ActionButton style, then fixes the size; AutoEllipsis cuts long
    /// labels with an ellipsis instead of widening the sidebar.
    /// </summary>
    static Button NavigationButton(string text)
    {
        var button = ActionButton(text);
        button.AutoSize = false;
        button.Size = new(L(160), L(48));
        button.Font = UiFont(10);
        button.Padding = new(L(8), 0, L(8), 0);
        button.AutoEllipsis = true;
        button.TextAlign = ContentAlignment.MiddleLeft;
        button.FlatAppearance.BorderSize = 0;
        button.Margin = new(0, 0, 0, L(8));
        return button;
    }

    /// <summary>
    /// Expects "home", "activity", "phones", "printers" or "settings"; any other value hides every
    /// page, highlights the settings button only if the value is "settings" or "phones", and falls
    /// back to the home heading S086.
    /// </summary>
    void Navigate(string page)
    {
        currentPage = page;
        home.Visible = page == "home";
        activityPage.Visible = page == "activity";
        phonesPage.Visible = page == "phones";
        printersPage.Visible = page == "printers";
        settingsPage.Visible = page == "settings";
        pageHeading.Text = page == "activity" ? UiText.Get("S117")
            : page == "phones" ? UiText.Get("S292")
            : page == "printers" ? UiText.Get("S293")
            : page == "settings" ? UiText.Get("S118")
            : UiText.Get("S086");
        homeNavigation.BackColor = page == "home" ? Color.FromArgb(226, 245, 248) : Color.White;
        homeNavigation.ForeColor = page == "home" ? Teal : Ink;
        activityNavigation.BackColor = page == "activity" ? Color.FromArgb(226, 245, 248) : Color.White;
        activityNavigation.ForeColor = page == "activity" ? Teal : Ink;
        phonesNavigation.BackColor = page == "phones" ? Color.FromArgb(226, 245, 248) : Color.White;
        phonesNavigation.ForeColor = page == "phones" ? Teal : Ink;
        printersNavigation.BackColor = page == "printers" ? Color.FromArgb(226, 245, 248) : Color.White;
        printersNavigation.ForeColor = page == "printers" ? Teal : Ink;
        // The phones page has its own button but also highlights the settings button, so both
        // appear selected there.
        settingsNavigation.BackColor = page is "settings" or "phones" ? Color.FromArgb(226, 245, 248) : Color.White;
        settingsNavigation.ForeColor = page is "settings" or "phones" ? Teal : Ink;
        if (page == "activity") RefreshActivity();
        // Opening home focuses its sidebar button when possible and scrolls the page back to the
        // top.
        if (page == "home")
        {
            if (homeNavigation.CanFocus) homeNavigation.Focus();
            homeScroll.AutoScrollPosition = Point.Empty;
        }
        if (page == "phones")
        {
            RefreshPhoneView();
            // Reloads the first page of phones on every visit after initialization; the task is
            // not awaited, so Navigate returns before the fetch ends.
            if (initialized && !preview) _ = RefreshPhonesUi(0);
        }
        if (page == "settings")
        {
            // The preferences draft is loaded only while settingsDraftLoaded is false, so edits
            // survive leaving the page and coming back.
            if (!settingsDraftLoaded) LoadPreferencesDraft();
            RefreshSettingsState();
        }
        // Needed even without a visibility change: PairingVisible depends on currentPage, so
        // leaving home hides pairing and stops the QR expiry timer.
        VisibilityChanged();
    }

    void ConnectAnotherPhone()
    {
        if (preview) return;
        // Only a paired device asks for an additional phone; an unpaired one is already showing
        // the first-pairing QR on the home page.
        if (!string.IsNullOrEmpty(settings.DeviceToken)) pairingFlow.RequestAdditionalPhone();
        Navigate("home");
        VisibilityChanged();
        RequestRender();
    }

    /// <summary>
    /// phonesBusy lets only one fetch run at a time; a second call during a fetch returns at once.
    /// It is set before the first RefreshPhoneView so the paging and revoke buttons are disabled
    /// while the fetch runs. The finally block clears it even when RefreshPhones throws, and that
    /// exception still reaches the caller.
    /// </summary>
    async Task RefreshPhonesUi(int offset)
    {
        if (preview || phonesBusy || IsDisposed) return;
        phonesBusy = true;
        RefreshPhoneView();
        try { await agent.RefreshPhones(offset); }
        finally
        {
            phonesBusy = false;
            if (!IsDisposed) { RefreshPhoneView(); RequestRender(); }
        }
    }

    void RefreshPhoneView()
    {
        if (IsDisposed) return;
        // Shows PhonesIssue when there is one, otherwise the count through S337, or S119 while the
        // count is unknown.
        phonesSummary.Text = agent.PhonesIssue
            ?? (agent.PhoneCount is { } total ? UiText.Format("S337", total) : UiText.Get("S119"));
        previousPhones.Enabled = !phonesBusy && agent.PhoneOffset > 0;
        // Next is enabled when more phones follow: offset 20 with 10 shown and a total of 35 gives
        // 30 < 35, so it is enabled. A null PhoneCount makes the lifted comparison false, which
        // disables it.
        nextPhones.Enabled = !phonesBusy && agent.PhoneOffset + agent.Phones.Length < agent.PhoneCount;
        revokePhone.Enabled = !phonesBusy && agent.Phones.Length > 0;
        var phones = agent.Phones;
        // Button states update on every call, but the grid is rebuilt only when the serialized
        // phone list differs from the last one.
        var snapshot = JsonSerializer.Serialize(phones, Product.Json);
        if (phonesSnapshot == snapshot) return;
        phonesSnapshot = snapshot;
        // The selected phone's Id is read before the rows are cleared, so the same phone stays
        // current after the rebuild.
        var selectedPhone = (phonesGrid.CurrentRow?.Tag as LinkedPhone)?.Id;
        phonesGrid.Rows.Clear();
        foreach (var phone in phones)
        {
            var rowIndex = phonesGrid.Rows.Add(null, CleanText(phone.Name), phone.LastSeenAt.ToLocalTime().ToString("g"));
            phonesGrid.Rows[rowIndex].Tag = phone;
            phonesGrid.Rows[rowIndex].Cells[0].ToolTipText = UiText.Get("S294");
            if (phone.Id == selectedPhone) phonesGrid.CurrentCell = phonesGrid.Rows[rowIndex].Cells[1];
        }
        // The placeholder row has no Tag, so code that reads the row Tag as LinkedPhone gets null
        // for it.
        if (phones.Length == 0) phonesGrid.Rows.Add(null, UiText.Get("S120"), "");
    }

    /// <summary>
    /// Uses the same snapshot check as RefreshPhoneView, with the agent's history entries.
    /// </summary>
    void RefreshActivity()
    {
        var entries = agent.History;
        var snapshot = JsonSerializer.Serialize(entries, Product.Json);
        if (historySnapshot == snapshot) return;
        historySnapshot = snapshot;
        historyGrid.Rows.Clear();
        foreach (var entry in entries)
        {
            // The document cell adds the printer name on a second line only when that name is not
            // blank. The tooltips give the uncleaned document name and either the saved error
            // message or the status text.
            var rowIndex = historyGrid.Rows.Add(
                null,
                entry.UpdatedAt.ToLocalTime().ToString("g"),
                CleanText(entry.DocumentName) + (string.IsNullOrWhiteSpace(entry.PrinterName) ? "" : "\n" + CleanText(entry.PrinterName)),
                StatusText(entry.Status));
            historyGrid.Rows[rowIndex].Tag = entry;
            historyGrid.Rows[rowIndex].Cells[0].ToolTipText = UiText.Get("S295");
            historyGrid.Rows[rowIndex].Cells[2].ToolTipText = entry.DocumentName;
            historyGrid.Rows[rowIndex].Cells[3].ToolTipText =
                entry.ErrorMessage is { } error ? UiText.SavedMessage(error) : StatusText(entry.Status);
        }
        if (entries.Length == 0) historyGrid.Rows.Add(null, "", UiText.Get("S121"), UiText.Get("S122"));
    }

    /// <summary>
    /// Builds a two-column card. The first column is 110 wide for the printer illustration, 32 for
    /// the document icon, and 0 otherwise; the printer flag wins when both are set. The heading,
    /// title, detail and action stack in the second column.
    /// </summary>
    Card InfoCard(string heading, Label title, Label detail, Button action, bool printer = false, bool document = false)
    {
        var panel = new Card
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new(L(18)),
            Margin = new(0, 0, 0, L(12))
        };
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Margin = Padding.Empty
        };
        row.ColumnStyles.Add(new(SizeType.Absolute, printer ? L(110) : document ? L(32) : 0));
        row.ColumnStyles.Add(new(SizeType.Percent, 100));
        var copy = Vertical();
        copy.Dock = DockStyle.Top;
        var headingLabel = TextLabel(heading, 9, true);
        headingLabel.ForeColor = Muted;
        copy.Controls.AddRange([headingLabel, title, detail]);
        // This overrides whatever color the caller gave the detail label.
        detail.ForeColor = Muted;
        copy.Controls.Add(action);
        row.Controls.Add(copy, 1, 0);
        if (printer)
        {
            var illustration = new PrinterIllustration
            {
                Size = new(L(94), L(112)),
                Margin = new(0, L(6), L(16), 0)
            };
            row.Controls.Add(illustration, 0, 0);
        }
        panel.Controls.Add(row);
        if (document)
        {
            var illustration = new DocumentIllustration { Size = new(L(22), L(24)), Margin = new(0, L(29), L(10), 0) };
            row.Controls.Add(illustration, 0, 0);
        }
        // Caps the title and detail widths so the auto-sized labels wrap instead of widening the
        // card. The width is the row width minus the illustration column, with Px(200) as the
        // floor. A height of 0 in MaximumSize leaves the height unbounded. MaximumSize is assigned
        // only when it changes, which avoids relayout when the width is the same.
        row.Resize += delegate
        {
            var width = Math.Max(Px(200), row.Width - (printer ? Px(120) : document ? Px(42) : Px(10)));
            var measure = new Size(width, 0);
            if (title.MaximumSize != measure) title.MaximumSize = measure;
            if (detail.MaximumSize != measure) detail.MaximumSize = measure;
        };
        return panel;
    }

    /// <summary>
    /// Cancellation is swallowed silently, and any other failure is logged. ArgumentException,
    /// InvalidOperationException and ApiException show their own message; every other exception
    /// shows the generic S123 text.
    /// </summary>
    async Task RunUi(Func<Task> operation)
    {
        try { await operation(); }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            storage.Log("ui_operation_failed", null, error);
            MessageBox.Show(this, error is ArgumentException or InvalidOperationException or ApiException
                ? error.Message
                : UiText.Get("S123"), "Remote print - QR inteligente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The new image is assigned before the old one is disposed, so qr never holds a disposed
    /// image.
    /// </summary>
    void SetQr(Image? image)
    {
        var previous = qr.Image;
        qr.Image = image;
        previous?.Dispose();
        qr.Invalidate();
    }

    /// <summary>
    /// True only while the window is shown and not minimized, on the home page, and either unpaired
    /// or adding another phone.
    /// </summary>
    bool PairingVisible => initialized && Visible && WindowState != FormWindowState.Minimized &&
        currentPage == "home" && (string.IsNullOrEmpty(settings.DeviceToken) || pairingFlow.AdditionalPhoneRequested);

    /// <summary>
    /// wasForeground lets this detect the moment the window comes to the foreground. That
    /// transition alone notifies the pairing flow and returns to home. The nested Navigate calls
    /// back into this method, but wasForeground is already true by then, so it does not recurse
    /// again.
    /// </summary>
    void VisibilityChanged()
    {
        if (preview || !initialized || exiting) return;
        var foreground = Visible && WindowState != FormWindowState.Minimized;
        var opened = foreground && !wasForeground;
        wasForeground = foreground;
        if (opened)
        {
            pairingFlow.ForegroundOpened(true);
            if (currentPage != "home") Navigate("home");
        }
        pairingFlow.SetVisible(PairingVisible);
        // The timer is stopped here while pairing is hidden; Render starts it again.
        if (!PairingVisible) qrExpiry.Stop();
        RequestRender();
    }
    void AgentChanged()
    {
        pairingFlow.Wake();
        RequestRender();
    }
    void PairingChanged()
    {
        // Once a device token exists, each pairing change starts the agent.
        if (!preview && !exiting && !string.IsNullOrEmpty(settings.DeviceToken)) agent.Start();
        RequestRender();
    }
    void PairingCompleted()
    {
        // Reloads the phone page the user is on, so a newly linked phone appears in the list.
        if (!preview && !exiting) _ = agent.RefreshPhones(agent.PhoneOffset);
        RequestRender();
    }
    /// <summary>
    /// Returns without posting anything when updates.Queue() is false. Each successful Queue is
    /// matched by exactly one Drain: either in the posted callback before Render runs, or when
    /// BeginInvoke throws because the handle is gone.
    /// </summary>
    void RequestRender()
    {
        if (exiting || IsDisposed || !IsHandleCreated || !updates.Queue()) return;
        try
        {
            BeginInvoke(() =>
            {
                updates.Drain();
                if (exiting || IsDisposed) return;
                Render();
            });
        }
        catch (InvalidOperationException) { updates.Drain(); }
    }
    void RetryPair()
    {
        if (preview) return;
        var replace = false;
        // Replacing is offered only when the pairing needs review, and only a Yes answer passes
        // true.
        if (pairingFlow.View.NeedsReview)
            replace = MessageBox.Show(this, UiText.Get("S124"),
                UiText.Get("S125"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        pairingFlow.Retry(replace);
    }
    async Task Disconnect()
    {
        using var confirmation = CreateDisconnectConfirmation();
        if (ShowScaledDialog(confirmation) != DialogResult.OK) return;
        // The pairing flow is woken and the view redrawn even when the disconnect fails, because
        // RunUi handles the error.
        await RunUi(agent.Disconnect);
        pairingFlow.Wake();
        RequestRender();
    }

    /// <summary>
    /// Cancel is both the accept and the cancel button and takes focus when the dialog opens, so
    /// Enter or Escape never disconnects. Only a click on the red button returns OK. The detail
    /// label's maximum width follows the layout, with a minimum of 1, so its text wraps.
    /// </summary>
    Form CreateDisconnectConfirmation()
    {
        var dialog = Dialog(UiText.Get("S296"), 600, 300);
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            ColumnCount = 1,
            RowCount = 2
        };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.AutoSize));

        var detail = TextLabel(UiText.Get("S126"), 11, false);
        detail.Dock = DockStyle.Top;

        var footer = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        var cancel = ActionButton(UiText.Get("S127"));
        cancel.DialogResult = DialogResult.Cancel;
        var disconnect = ActionButton(UiText.Get("S091"));
        disconnect.ForeColor = Color.FromArgb(166, 55, 59);
        disconnect.DialogResult = DialogResult.OK;
        footer.Controls.AddRange([cancel, disconnect]);

        layout.Controls.Add(detail, 0, 0);
        layout.Controls.Add(footer, 0, 1);
        layout.Resize += delegate
        {
            detail.MaximumSize = new(Math.Max(1, layout.ClientSize.Width), 0);
        };
        dialog.Controls.Add(layout);
        dialog.AcceptButton = cancel;
        dialog.CancelButton = cancel;
        dialog.Shown += delegate { cancel.Focus(); };
        return dialog;
    }

    void Render()
    {
        if (exiting || IsDisposed) return;
        var view = pairingFlow.View;
        var paired = !string.IsNullOrEmpty(settings.DeviceToken);
        var confirmingPhone = view.Request is not null || previewPending;
        var connection = ConnectionLabel(paired, agent.Paused, agent.ConnectionIssue is not null, confirmingPhone);
        var tooltip = "Remote print - QR inteligente • " + connection;
        // The tray tooltip is updated before the ShouldRender gate, so it stays current while the
        // window is hidden or minimized.
        if (tray.Text != tooltip) tray.Text = tooltip;
        if (!UiUpdateGate.ShouldRender(Visible, WindowState == FormWindowState.Minimized)) return;

        // A session is shown only when unpaired or adding a phone, with no review pending and the
        // session not yet expired. Preview always uses previewSession instead.
        var displayedPairing = (!paired || view.AddingPhone) && !view.NeedsReview &&
            view.Session?.ExpiresAt > DateTimeOffset.UtcNow
                ? view.Session : null;
        var pairing = preview ? previewSession : displayedPairing;
        // Arms qrExpiry to fire at the session's expiry. The remaining milliseconds are rounded up
        // and clamped to between 1 and int.MaxValue, so 1500.2 ms gives 1501 and an already
        // expired session gives 1. The timer is re-armed only when the deadline changes or the
        // timer has stopped.
        if (!preview && PairingVisible && pairing is not null)
        {
            if (qrDeadline != pairing.ExpiresAt || !qrExpiry.Enabled)
            {
                qrDeadline = pairing.ExpiresAt;
                qrExpiry.Interval = (int)Math.Clamp(Math.Ceiling(
                    (pairing.ExpiresAt - DateTimeOffset.UtcNow).TotalMilliseconds), 1, int.MaxValue);
                qrExpiry.Start();
            }
        }
        else if (pairing is null)
        {
            qrExpiry.Stop();
        }
        // Only non-virtual, shared printers are listed, with the selected default first and then
        // the system default.
        var printers = agent.PrinterList
            .Where(p => !p.IsVirtual && agent.IsShared(p.Key))
            .OrderByDescending(p => p.Key == agent.SelectedDefaultKey)
            .ThenByDescending(p => p.IsDefault)
            .ToArray();
        // When paired, only the selected default counts, and this can be null; when unpaired, the
        // first listed printer is used.
        var defaultPrinter = paired
            ? printers.FirstOrDefault(p => p.Key == agent.SelectedDefaultKey)
            : printers.FirstOrDefault();
        var entry = agent.History.FirstOrDefault();
        var dashboardData = DashboardSnapshot.Create(
            agent.DashboardHistory, paired ? settings.DeviceId : null,
            DateTimeOffset.UtcNow, TimeZoneInfo.Local);
        // Collects every value the home page reads. The rest of Render runs only when
        // updates.Changed accepts this snapshot, and RenderPasses counts those passes.
        var snapshot = JsonSerializer.Serialize(new
        {
            paired,
            connection,
            state = agent.State,
            issue = agent.ConnectionIssue,
            paused = agent.Paused,
            qri = agent.QriDefaultId,
            qriKey = agent.QriDefaultKey,
            selectedDefaultKey = agent.SelectedDefaultKey,
            defaultPending = agent.DefaultSelectionPending,
            defaultPrinter,
            printerCount = printers.Length,
            entry,
            dashboardKey = dashboardData.Key,
            newPairingId = pairing?.PairingId,
            view,
            previewPending,
            manualExpanded,
            repair = settings.RequiresRePairAfterDomainChange,
            pairedName = settings.PairedPhoneName,
            phoneCount = agent.PhoneCount,
            phones = agent.Phones,
            phoneIssue = agent.PhonesIssue
        }, Product.Json);
        if (!updates.Changed(snapshot)) return;
        RenderPasses++;
        // Layout is suspended for the batch of text and visibility changes; the finally block
        // resumes it even if a step throws.
        SuspendLayout();
        try
        {
            state.Text = HomeStatus(paired, agent.Paused, agent.ConnectionIssue is not null,
                defaultPrinter ?? printers.FirstOrDefault(p => p.Online && p.Capabilities is not null) ?? printers.FirstOrDefault(), confirmingPhone);
            sidebarStatus.Text = paired ? agent.ConnectionIssue is not null ? UiText.Get("S297")
                : agent.Paused ? UiText.Get("S128") : UiText.Get("S298") : UiText.Get("S129");
            sidebarPhone.Text = !paired ? UiText.Get("S130")
                : agent.PhoneCount is { } linkedPhones ? UiText.Format("S339", linkedPhones) : UiText.Get("S292");
            if (currentPage == "activity") RefreshActivity();
            if (currentPage == "phones") RefreshPhoneView();
            if (currentPage == "settings") RefreshSettingsState();
            pairingCard.Visible = true;
            charts.SetModel(dashboardData);
            pairingTitle.Text = confirmingPhone ? UiText.Get("S301") : UiText.Get("S080");
            if (!preview) pairingDetail.Text = view.NeedsReview || view.RetryAvailable ? view.Message
                : confirmingPhone ? UiText.Get("S131")
                : UiText.Get("S081");
            tips.SetToolTip(pairingDetail, view.Message);
            if (!preview)
            {
                // Uses the pairing id, or the markers "paired" and "empty", so the QR image is
                // rebuilt only when the session changes; with no session the image is cleared.
                var qrId = pairing?.PairingId ?? (paired ? "paired" : "empty");
                if (displayedQr != qrId)
                {
                    displayedQr = qrId;
                    SetQr(pairing is null ? null : PairingCoordinator.RenderQr(
                        PairingCoordinator.QrPayload(settings.Origin, pairing, settings.IsolatedTestMode), 8));
                }
                manualCode.Text = ManualPairingCode(pairing);
                phoneRequest.Text = view.Request?.MobileName is { } mobileName ? CleanText(mobileName) : "";
            }
            phoneRequest.Visible = confirmingPhone;
            // The manual code counts as ready only when it is flagged ready, is not null, and has
            // not expired.
            var manualReady = pairing is { ManualReady: true, ManualCode: not null } &&
                pairing.ExpiresAt > DateTimeOffset.UtcNow;
            // The expander appears only while a code exists but is not ready yet; manualCode.Text
            // is set only outside preview.
            manual.Visible = !manualReady && (!paired || view.AddingPhone) &&
                manualCode.Text.Length > 0 && !confirmingPhone;
            manualCode.Visible = !confirmingPhone && (manualReady || (manual.Visible && manualExpanded));
            copyManualCode.Visible = manualValidity.Visible = manualReady && !confirmingPhone;
            copyManualCode.Text = UiText.Get("O001");
            pair.Visible = (!paired || view.AddingPhone) && view.RetryAvailable;
            pair.Text = view.NeedsReview ? UiText.Get("S132")
                : UiText.Get("S066");
            pause.Visible = paired;
            pause.Text = agent.Paused ? UiText.Get("S302") : UiText.Get("S084");

            // Shows the printer's name for one printer and a count through S340 for two or more.
            printerName.Text = printers.Length switch
            {
                0 => UiText.Get("S303"),
                1 => CleanText(printers[0].Name),
                _ => UiText.Format("S340", printers.Length)
            };
            // Each printer gets its own paragraph, separated by blank lines; the name is prefixed
            // only when there is more than one printer.
            printerDetail.Text = printers.Length == 0
                ? UiText.Get("S305")
                : string.Join("\n\n", printers.Select(printer =>
                    (printers.Length == 1 ? "" : CleanText(printer.Name) + "\n") +
                    (printer.Capabilities is null ? UiText.Get("S133")
                        : printer.Online ? UiText.Get("S134") : UiText.Get("S135")) +
                    (printer.IsDefault ? UiText.Get("S136") : "") +
                    (printer.Key == agent.SelectedDefaultKey ? UiText.Get("S137") : "")));
            if (agent.DefaultSelectionPending) printerDetail.Text += UiText.Get("S138");
            activity.Text = entry is null ? UiText.Get("S083")
                : CleanText(entry.DocumentName) + "\n" + StatusText(entry.Status);
            // The footer shows the connection issue followed by S139 and hides when there is no
            // issue.
            footer.Text = agent.ConnectionIssue is null ? "" : agent.ConnectionIssue + UiText.Get("S139");
            footer.Visible = footer.Text.Length > 0;
        }
        finally { ResumeLayout(true); }
    }
}
