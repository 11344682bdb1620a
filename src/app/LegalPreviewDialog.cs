/*
 * Presents the terms and privacy documents for reading without recording acceptance. When the
 * window is shown, and on each retry, it awaits the injected loader and enables the two document
 * buttons only for a manifest that reports Ready. The closed flag and the lifetime token are
 * shared by every path. StopLoading sets the flag and cancels the token once, and each step after
 * an await checks the flag before touching controls. RunSelfTests drives the same state methods
 * and DPI scaling on a dialog that is never shown.
 */
namespace Dalvotor.Print;

// Local UI-only review. Intentionally does not record acceptance.
internal sealed class LegalPreviewDialog : Form
{
    /// <summary>
    /// Receives lifetime.Token so a close cancels a load in flight.
    /// </summary>
    private readonly Func<CancellationToken, Task<LegalDocumentsManifest>> loadManifest;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Label status = WrappedLabel(UiText.Get("S064"));
    private readonly Button termsButton = DocumentButton(UiText.Get("S326"));
    private readonly Button privacyButton = DocumentButton(UiText.Get("S065"));
    private readonly Button retryButton = new() { Text = UiText.Get("S066"), AutoSize = true, Enabled = false,
        Padding = new Padding(16, 7, 16, 7) };
    /// <summary>
    /// Starts Unpublished so a click before any load finishes opens nothing.
    /// </summary>
    private LegalDocumentsManifest manifest = LegalDocumentsManifest.Unpublished;
    /// <summary>
    /// Keeps the Shown event and a Retry click from running two loads at once.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Set once by StopLoading and never cleared; after that no load starts and no control is
    /// updated.
    /// </summary>
    private bool closed;

    internal Button CloseButton { get; } = new() { Text = UiText.Get("S067"), AutoSize = true,
        Padding = new Padding(16, 7, 16, 7), DialogResult = DialogResult.Cancel };

    public LegalPreviewDialog(Func<CancellationToken, Task<LegalDocumentsManifest>> loadManifest)
    {
        this.loadManifest = loadManifest;
        SuspendLayout();
        // Design sizes below are in 96-DPI units, and Dpi mode scales them to the monitor. The
        // self-test therefore expects padding of 20 to become 30 at 144 DPI.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = UiText.Get("S068");
        Font = new Font("Segoe UI", 11F);
        BackColor = MainForm.Canvas; ForeColor = MainForm.Ink;
        Size = new Size(680, 430); MinimumSize = new Size(480, 400);
        Padding = new Padding(20); StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5,
            Margin = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Row 0, the status label, takes all spare height; the four rows added next size to their
        // content.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        for (int index = 0; index < 4; index++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(status, 0, 0);
        layout.Controls.Add(termsButton, 0, 1);
        layout.Controls.Add(privacyButton, 0, 2);
        layout.Controls.Add(WrappedLabel(UiText.Get("S069")), 0, 3);
        // Right-to-left flow puts the first control added, Close, at the right edge with Retry to
        // its left.
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 12, 0, 0) };
        actions.Controls.Add(CloseButton);
        actions.Controls.Add(retryButton);
        layout.Controls.Add(actions, 0, 4);
        Controls.Add(layout);
        // Escape maps to Close; no AcceptButton is set, so Enter never confirms anything.
        CancelButton = CloseButton;

        // Loading starts only when the window is shown, so constructing the dialog makes no
        // request.
        Shown += async (_, _) => await LoadDocuments();
        retryButton.Click += async (_, _) => await LoadDocuments();
        // The lambdas read manifest at click time, so they follow whatever the latest load stored.
        termsButton.Click += (_, _) => OpenDocument(manifest.Terms);
        privacyButton.Click += (_, _) => OpenDocument(manifest.Privacy);
        ResumeLayout(performLayout: false);
        PerformLayout();
    }

    private async Task LoadDocuments()
    {
        if (loading || closed) return;
        // Links are disabled and the manifest reset before awaiting, so a reload can't open a
        // document from the previous result.
        loading = true; termsButton.Enabled = privacyButton.Enabled = retryButton.Enabled = false;
        manifest = LegalDocumentsManifest.Unpublished;
        status.Text = UiText.Get("S064");
        try
        {
            // A cancellation raised after the dialog closed is swallowed silently.
            var result = await loadManifest(lifetime.Token);
            // The dialog may have closed during the await; its controls are then left untouched.
            if (!closed) ShowManifest(result);
        }
        catch (OperationCanceledException) when (closed) { }
        catch (Exception)
        {
            // A cancellation while still open, or any other loader failure, shows the offline
            // message.
            if (!closed) ShowUnavailable();
        }
        finally
        {
            loading = false;
            // Retry is re-enabled after success, failure and unpublished results alike.
            if (!closed) retryButton.Enabled = true;
        }
    }

    private void ShowManifest(LegalDocumentsManifest result)
    {
        manifest = result;
        // Ready decides both the button state and which status text appears.
        termsButton.Enabled = privacyButton.Enabled = result.Ready;
        status.Text = result.Ready ? UiText.Get("S070")
            : UiText.Get("S071");
    }

    private void ShowUnavailable()
    {
        // Kept apart from an unpublished manifest so a load failure shows its own message instead
        // of claiming the documents are unpublished.
        manifest = LegalDocumentsManifest.Unpublished;
        termsButton.Enabled = privacyButton.Enabled = false;
        status.Text = UiText.Get("S072");
    }

    private void OpenDocument(LegalDocument document)
    {
        // The null and Ready checks keep a click from using a missing document.
        if (closed || !manifest.Ready || document is null) return;
        // UseShellExecute hands the URL to the system's default handler. A failure is shown in the
        // status label instead of escaping the click handler.
        try { Process.Start(new ProcessStartInfo(document.Url.AbsoluteUri)
            { UseShellExecute = true }); }
        catch (Exception) { status.Text = UiText.Get("S073"); }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        StopLoading();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        // StopLoading may already have run from OnFormClosed. The finalizer path, with disposing
        // false, leaves the token source alone.
        if (disposing && !closed) StopLoading();
        base.Dispose(disposing);
    }

    private void StopLoading()
    {
        if (closed) return;
        // The token source is disposed right after cancelling; the closed flag keeps later calls
        // from using it again.
        closed = true; lifetime.Cancel(); lifetime.Dispose();
    }

    private static Label WrappedLabel(string text)
        => new() { Text = text, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) };

    private static Button DocumentButton(string text)
        => new() { Text = text, AccessibleName = text, AutoSize = true, Dock = DockStyle.Fill,
            Enabled = false, Padding = new Padding(12), Margin = new Padding(0, 0, 0, 12) };

    internal static void RunSelfTests(Action<bool, string> assert)
    {
        LegalDocumentsManifest.RunSelfTests(assert);
        int loadCount = 0;
        // The stub loader only counts calls. Because the dialog is never shown, Shown never fires
        // and the count should stay 0.
        using var dialog = new LegalPreviewDialog(_ =>
        {
            loadCount++;
            return Task.FromResult(LegalDocumentsManifest.Unpublished);
        });
        assert(dialog.privacyButton.Top >= dialog.termsButton.Bottom &&
               dialog.termsButton.Width > 100,
               "legal_constructor_initializes_document_layout");
        assert(!dialog.termsButton.Enabled && !dialog.privacyButton.Enabled,
               "legal_links_disabled_until_verified");
        assert(dialog.CloseButton.Enabled && dialog.CloseButton.DialogResult == DialogResult.Cancel &&
               dialog.AcceptButton is null, "legal_close_without_acceptance_gate");
        var document = new LegalDocument("test-1", new Uri("https://agent.example/print/legal/test.html"));
        // Private state methods are called directly to check button and status changes without a
        // loader.
        dialog.ShowManifest(new LegalDocumentsManifest(document, document));
        assert(dialog.termsButton.Enabled && dialog.privacyButton.Enabled,
               "legal_published_links_enabled");
        dialog.ShowManifest(LegalDocumentsManifest.Unpublished);
        assert(!dialog.termsButton.Enabled && !dialog.privacyButton.Enabled &&
               dialog.status.Text.Contains(UiText.Get("S074")),
               "legal_unpublished_honest_and_no_links");
        dialog.ShowUnavailable();
        assert(!dialog.manifest.Ready && !dialog.termsButton.Enabled &&
               dialog.status.Text == UiText.Get("S072"),
               "legal_offline_does_not_claim_unpublished");
        dialog.PerformLayout();
        var runtimeDpi = dialog.CurrentAutoScaleDimensions;
        assert(dialog.AutoScaleMode == AutoScaleMode.Dpi && runtimeDpi.Width > 0 &&
               runtimeDpi.Height > 0 && dialog.AutoScaleDimensions == runtimeDpi,
               "legal_dialog_native_dpi_contract");
        // Expected pixel padding: at 120 DPI, 12 * 120 / 96 = 15, so a button's logical 12 must
        // read 15 on every side.
        Padding ScaledPadding(int logical) => new(
            (int)Math.Round(logical * runtimeDpi.Width / 96F),
            (int)Math.Round(logical * runtimeDpi.Height / 96F),
            (int)Math.Round(logical * runtimeDpi.Width / 96F),
            (int)Math.Round(logical * runtimeDpi.Height / 96F));
        assert(dialog.Padding == ScaledPadding(20) &&
               dialog.termsButton.Padding == ScaledPadding(12) &&
               dialog.privacyButton.Padding == ScaledPadding(12),
               "legal_dialog_scales_design_geometry_once");
        assert(Math.Abs(dialog.Font.SizeInPoints - 11F) < 0.01F,
               "legal_dialog_keeps_font_in_points");
        // ToArray captures the geometry now; otherwise the lazy enumerable would be read only
        // after the rescaling.
        var baseline = GeometrySnapshot(dialog).ToArray();
        dialog.PerformAutoScale();
        dialog.PerformAutoScale();
        dialog.PerformLayout();
        assert(baseline.SequenceEqual(GeometrySnapshot(dialog)),
               "legal_dialog_repeated_autoscale_preserves_geometry");
        assert(dialog.privacyButton.Top >= dialog.termsButton.Bottom &&
               dialog.termsButton.Width > 100,
               "legal_document_layout_after_repeated_autoscale");
        assert(loadCount == 0 && !dialog.IsHandleCreated,
               "legal_selftest_no_network_or_window");

        dialog.StopLoading();
        // With closed set, LoadDocuments returns before any await, so the blocking wait completes
        // at once.
        dialog.LoadDocuments().GetAwaiter().GetResult();
        assert(loadCount == 0, "legal_closed_dialog_does_not_reload");
    }

    internal static IEnumerable<(Control Control, Rectangle Bounds, Padding Padding, Padding Margin,
        float FontSize)> GeometrySnapshot(Control control)
    {
        // Yields the control, then its descendants depth-first, lazily, as one tuple per control.
        yield return (control, control.Bounds, control.Padding, control.Margin, control.Font.SizeInPoints);
        foreach (Control child in control.Controls)
            foreach (var value in GeometrySnapshot(child)) yield return value;
    }
}
