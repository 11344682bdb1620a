/*
 * Event handlers for the main window, grouped into small nested classes that hold references to
 * the form and its services and expose handler-shaped methods. Printer inventory refresh redraws
 * the grid before and after asking the agent for fresh data. Navigation rows paint their icons and
 * grow to fit wrapped text. Responsive rows switch between a single stacked column and a
 * side-by-side row at a scaled width threshold. Window handlers route grid, tray, menu, DPI and
 * close events back to form methods and release subscriptions and resources once the form has
 * closed.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Dalvotor.Print;

sealed partial class MainForm : Form
{
    sealed partial class PrinterPickerRefresh
    {
        /// <summary>
        /// Fills the grid from current data first so it is never blank while waiting. Unless
        /// diagnostic is set, it then awaits the agent's printer query and fills again. Because
        /// this is async void, a failure is caught and logged here, and the grid keeps its first
        /// contents.
        /// </summary>
        internal async void RefreshInventory(object? sender, EventArgs e)
        {
            fillGrid();
            if (diagnostic) return;
            try { await form.agent.RefreshPrinters(); fillGrid(); }
            catch (Exception error) { form.storage.Log("inventory_failed", null, error); }
        }
        /// <summary>
        /// Both closed and disposed remove the same handler; removing a delegate that is no longer
        /// subscribed does nothing, so running both is harmless.
        /// </summary>
        internal void UnsubscribeOnClosed(object? sender, FormClosedEventArgs e) { form.agent.Changed -= queueFill; }
        internal void UnsubscribeOnDisposed(object? sender, EventArgs e) { form.agent.Changed -= queueFill; }
    }

    /// <summary>
    /// Holds a key so Matches can serve as a predicate; string equality means a null key matches
    /// printers whose Key is null.
    /// </summary>
    sealed class PrinterKeyMatch
    {
        public string? key;
        internal bool Matches(PreferredPrinter printer) { return printer.Key == key; }
    }

    sealed class NavigationRow
    {
        public MainForm form = null!;
        public Button button = null!;
        public string icon = "";
        public Action action = null!;

        internal void PaintIcons(object? sender, PaintEventArgs e)
        {
            // A 20px square, 12px from the left and vertically centred; with Px returning its
            // input and a 48px button, the top is (48 - 20) / 2 = 14.
            var iconRect = new RectangleF(form.Px(12), (button.Height - form.Px(20)) / 2f, form.Px(20), form.Px(20));
            // Only "phone" and "document" use the shared row icon; any other icon value gets a
            // teal circle with an "i".
            if (icon is "phone" or "document") DrawRowIcon(e.Graphics, iconRect, icon == "phone" ? RowIcon.Phone : RowIcon.Document);
            else using (Pen pen = new(Teal, Math.Max(1, form.Px(2))))
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.DrawEllipse(pen, iconRect);
                using var info = UiFont(11F, true);
                TextRenderer.DrawText(e.Graphics, "i", info, Rectangle.Round(iconRect), Teal, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            // The chevron sits in a 20px column whose right edge is 5px inside the button.
            TextRenderer.DrawText(e.Graphics, "›", button.Font, new Rectangle(button.Width - form.Px(25), 0, form.Px(20), button.Height), Teal, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        internal async void OnClick(object? sender, EventArgs e)
        {
            // In preview, only the phone row responds to clicks.
            if (form.preview && icon != "phone") return;
            await form.RunUi(RunAction);
        }

        /// <summary>
        /// Wraps the synchronous action in a completed Task so it fits RunUi's Task-returning
        /// delegate.
        /// </summary>
        internal Task RunAction() { action(); return Task.CompletedTask; }

        internal void FitHeight(object? sender, EventArgs e)
        {
            // Wrap width is the button width minus horizontal padding and 6px, floored at 1 so
            // measuring never gets a zero width. Height is the wrapped text height plus vertical
            // padding plus 8px, at least 48px; text of 40px with 10px padding gives 58.
            int desired = Math.Max(form.Px(48), TextRenderer.MeasureText(button.Text, button.Font, new Size(Math.Max(1, button.Width - button.Padding.Horizontal - form.Px(6)), 0), TextFormatFlags.WordBreak).Height + button.Padding.Vertical + form.Px(8));
            // Assigning only on change avoids a redundant layout pass.
            if (button.Height != desired) button.Height = desired;
        }
    }

    sealed class ResponsiveRow
    {
        public TableLayoutPanel row = null!;
        public MainForm form = null!;
        public bool? stacked;
        public Control[] controls = [];

        internal void Arrange()
        {
            // Rows narrower than 690 scaled pixels stack one control per line.
            bool stack = row.ClientSize.Width < form.Px(690);
            // stacked starts null, so the first call always builds the layout; later calls rebuild
            // only when the mode flips.
            if (stacked == stack) return;
            stacked = stack;
            row.SuspendLayout();
            row.ColumnCount = stack ? 1 : controls.Length;
            row.RowCount = stack ? controls.Length : 1;
            row.ColumnStyles.Clear();
            row.RowStyles.Clear();
            // Columns share the width equally, so three controls get 33.3% each.
            for (var i = 0; i < row.ColumnCount; i++) row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / row.ColumnCount));
            for (var i = 0; i < row.RowCount; i++) row.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            for (var i = 0; i < controls.Length; i++) row.SetCellPosition(controls[i], new TableLayoutPanelCellPosition(stack ? 0 : i, stack ? i : 0));
            // Passing true performs the pending layout at once.
            row.ResumeLayout(true);
        }

        internal void Resize(object? sender, EventArgs e)
        {
            Arrange();
            foreach (var control in controls)
            {
                // Each control's share of the row minus its margin: a 900px row, 3 columns and 6px
                // margin give 294. Zero height in MaximumSize leaves height unbounded, so labels
                // wrap instead of widening.
                var width = Math.Max(1, row.ClientSize.Width / row.ColumnCount - control.Margin.Horizontal);
                if (control is Label label) label.MaximumSize = new Size(width, 0);
                // Only direct child labels are capped, not deeper descendants.
                foreach (var nested in control.Controls.OfType<Label>()) nested.MaximumSize = new Size(width, 0);
            }
        }
    }

    sealed class WindowHandlers
    {
        public MainForm form = null!;
        public Settings settings = null!;
        public Storage storage = null!;
        public Agent agent = null!;

        internal void ExpireQr(object? sender, EventArgs e)
        {
            // Stopping the timer first keeps it from firing again for a QR that is already gone.
            form.qrExpiry.Stop();
            form.displayedQr = null;
            form.SetQr(null);
        }

        internal bool HasDeviceToken() { return !string.IsNullOrEmpty(settings.DeviceToken); }

        internal void LogPairingRetry(Exception error) { storage.Log("pairing_retry", null, error); }

        internal void PaintPhonesIcon(object? sender, PaintEventArgs e)
        {
            DrawRowIcon(e.Graphics, new RectangleF(form.Px(16), (form.phonesNavigation.Height - form.Px(18)) / 2f, form.Px(18), form.Px(18)), RowIcon.Phone);
        }

        internal void FocusHome()
        {
            // The call may arrive after the user has navigated away, so it does nothing unless
            // home is still current.
            if (form.IsDisposed || form.currentPage != "home") return;
            form.homeNavigation.Focus();
            form.homeScroll.AutoScrollPosition = Point.Empty;
        }

        internal void ShowHistoryEntry()
        {
            // Shows the document name, a printer line (S106 when no printer name), the status and,
            // if present, the saved error message.
            if (form.historyGrid.CurrentRow?.Tag is JournalEntry entry)
                MessageBox.Show(form, entry.DocumentName + "\n" + (string.IsNullOrWhiteSpace(entry.PrinterName) ? UiText.Get("S106") : UiText.Get("S107") + entry.PrinterName) + "\n\n" + StatusText(entry.Status) + (entry.ErrorMessage == null ? "" : "\n" + UiText.SavedMessage(entry.ErrorMessage)), UiText.Get("S108"));
        }

        internal void HistoryCellDoubleClick(object? sender, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) ShowHistoryEntry(); }

        internal void HistoryKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            // Marking the key handled and suppressed stops the grid's default Enter behaviour of
            // moving to the next row.
            e.Handled = e.SuppressKeyPress = true;
            ShowHistoryEntry();
        }

        internal void OpenSettingsPage(object? sender, EventArgs e) { form.Navigate("settings"); }
        /// <summary>
        /// Pages are 100 phones; the previous offset is clamped at 0, so an offset of 50 goes to 0.
        /// </summary>
        internal async void PreviousPhones(object? sender, EventArgs e) { await form.RefreshPhonesUi(Math.Max(0, agent.PhoneOffset - 100)); }
        /// <summary>
        /// Checked arithmetic throws instead of wrapping to a negative offset.
        /// </summary>
        internal async void NextPhones(object? sender, EventArgs e) { await form.RefreshPhonesUi(checked(agent.PhoneOffset + 100)); }
        internal async void RefreshPhones(object? sender, EventArgs e) { await form.RefreshPhonesUi(agent.PhoneOffset); }
        internal void ConnectAnotherPhone(object? sender, EventArgs e) { form.ConnectAnotherPhone(); }

        internal async void RevokePhone(object? sender, EventArgs e)
        {
            // Acts only when no phone operation is running, a phone row is selected and the user
            // confirms.
            if (!form.phonesBusy && form.phonesGrid.CurrentRow?.Tag is LinkedPhone phone && MessageBox.Show(form, UiText.Get("S290") + CleanText(phone.Name) + UiText.Get("S113"), UiText.Get("S094"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Setting the busy flag before any await makes repeated clicks return early while
                // the revoke runs.
                form.phonesBusy = true; form.RefreshPhoneView();
                // The finally clears the busy flag even when the revoke fails, and skips the view
                // refresh if the form was disposed during the await.
                try { await form.RunUi(async () => { await agent.RevokePhone(phone.Id); await form.RefreshPhonesUi(agent.PhoneOffset); }); }
                finally { form.phonesBusy = false; if (!form.IsDisposed) form.RefreshPhoneView(); }
            }
        }

        internal void ShowHome(object? sender, EventArgs e) { form.Navigate("home"); }
        internal void ShowActivity(object? sender, EventArgs e) { form.Navigate("activity"); }
        internal void ShowPhones(object? sender, EventArgs e) { form.Navigate("phones"); }
        internal void OpenSettingsDialog(object? sender, EventArgs e) { form.SettingsDialog(); }
        internal void OpenWindow(object? sender, EventArgs e) { form.ShowWindow(); }
        internal void TogglePause(object? sender, EventArgs e) { form.TogglePause(); }
        internal async void Exit(object? sender, EventArgs e) { await form.Exit(); }
        internal void TrayOpenWindow(object? sender, EventArgs e) { form.ShowWindow(); }
        internal void RetryPair(object? sender, EventArgs e) { form.RetryPair(); }

        internal void ToggleManual(object? sender, LinkLabelLinkClickedEventArgs e)
        {
            // Only flips the flag and requests a render; the render shows or hides the manual
            // section.
            form.manualExpanded = !form.manualExpanded;
            form.RequestRender();
        }

        internal void CopyManualCode(object? sender, EventArgs e)
        {
            PairingStart? session = form.pairingFlow.View.Session;
            // Copies nothing unless the session has a ready manual code that has not expired.
            if (session == null || !session.ManualReady || session.ManualCode == null || session.ExpiresAt <= DateTimeOffset.UtcNow) return;
            try
            {
                // The clipboard can be held by another process and throw ExternalException; that
                // is logged and the button text stays as it was.
                Clipboard.SetText(ManualPairingTicket.Display(session.ManualCode));
                form.copyManualCode.Text = UiText.Get("O003");
            }
            catch (ExternalException error) { storage.Log("pairing_clipboard_unavailable", null, error); }
        }

        internal void PauseClick(object? sender, EventArgs e) { form.TogglePause(); }
        internal async void OpenPrinterDialog(object? sender, EventArgs e) { await form.PrinterDialog(false); }
        internal void ActivityClick(object? sender, EventArgs e) { form.Navigate("activity"); }
        internal void VisibilityChanged(object? sender, EventArgs e) { form.VisibilityChanged(); }
        internal void TrayVisibilityChanged(object? sender, EventArgs e) { form.VisibilityChanged(); }
        internal void FitToMonitor(object? sender, EventArgs e) { form.FitToMonitor(); }

        internal void DpiChanged(object? sender, DpiChangedEventArgs e)
        {
            // BeginInvoke needs a window handle, hence the guard; deferring lets the DPI change
            // finish before refitting.
            if (form.IsHandleCreated && !form.IsDisposed) form.BeginInvoke(new Action(AfterDpiChanged));
        }

        internal void AfterDpiChanged()
        {
            // The form can be disposed between posting and running this callback.
            if (form.IsDisposed) return;
            form.FitToMonitor();
            form.RequestRender();
        }

        internal void HideOnClosing(object? sender, FormClosingEventArgs e)
        {
            // Only a user close is turned into hiding; exits, preview and system-initiated closes
            // proceed.
            if (form.exiting || form.preview || e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            form.Hide();
            // The three-second tray tip appears once per form instance.
            if (!form.hidingTipShown)
            {
                form.tray.ShowBalloonTip(3000, UiText.Get("S115"), UiText.Get("S116"), ToolTipIcon.Info);
                form.hidingTipShown = true;
            }
        }

        internal void ReleaseOnClosed(object? sender, FormClosedEventArgs e)
        {
            // Unsubscribing first stops the agent and pairing flow from calling into the closed
            // form before their own disposal.
            form.embeddedPicker?.Window.Dispose();
            agent.Changed -= form.AgentChanged;
            form.pairingFlow.Changed -= form.PairingChanged;
            form.pairingFlow.Completed -= form.PairingCompleted;
            form.pairingFlow.Dispose();
            form.pairingApi.Dispose();
            form.tray.Dispose();
            form.tips.Dispose();
            form.qrExpiry.Dispose();
            // Frees the current QR image, if any.
            form.qr.Image?.Dispose();
        }
    }

    sealed partial class CardLabelFitter
    {
        public FlowLayoutPanel printerBody = null!;
        public FlowLayoutPanel details = null!;
        public Label accessHint = null!;
        public TableLayoutPanel body = null!;
        public bool? stacked;
        public TableLayoutPanel heroRow = null!;
        public Card printerCard = null!;
        public WindowHandlers handlers = null!;

        internal void FitPrinterLabels(object? sender, EventArgs e)
        {
            // A 140px floor keeps the labels readable when the panel is very narrow; all three
            // share one width.
            var size = new Size(Math.Max(handlers.form.Px(140), printerBody.Width), 0);
            handlers.form.printerName.MaximumSize = handlers.form.printerDetail.MaximumSize = handlers.form.savedPrinterNotice.MaximumSize = size;
        }

        internal void FitPairingLabels(object? sender, EventArgs e)
        {
            var size = new Size(Math.Max(handlers.form.Px(150), details.Width), 0);
            // Labels already at this size are skipped.
            foreach (var label in new[] { handlers.form.pairingTitle, handlers.form.pairingDetail, handlers.form.manualCode, handlers.form.manualValidity, handlers.form.phoneRequest, accessHint })
                if (label.MaximumSize != size) label.MaximumSize = size;
        }
    }
}
