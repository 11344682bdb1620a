/*
 * Builds and runs a printer-selection dialog on the main form: a grid of printers with a share
 * checkbox on each row, a drop-down for a preferred printer, and buttons to save, refresh or
 * cancel. Alongside it are small custom-painted controls: a rounded white card, printer and
 * document drawings, a centered QR image view, and a grid that rescales fixed column widths for
 * DPI. ShowPrinterPicker either brings back an already registered picker or builds a new one. The
 * new picker's local functions share the filling and selecting flags and a dictionary of unsaved
 * ticks. Agent change events queue grid refills, and Choose saves the ticks and closes the dialog
 * on success.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace Dalvotor.Print;

internal sealed partial class MainForm : Form {
    /// <summary>
    /// Bundles the dialog's parts for RegisterPrinterPicker; ChooseCurrent is the dialog's local
    /// Choose function, so the same save path can be started from outside the dialog.
    /// </summary>
    private sealed record PrinterPickerUi(Form Window, PickerGrid Grid, Button Choose, Label Hint, ComboBox Preferred, Func<Task> ChooseCurrent);
    /// <summary>
    /// The combo box shows ToString, so the user sees Label; a null Key is the first, no-preference
    /// entry added in UpdatePreferredControl.
    /// </summary>
    private sealed record PreferredPrinter(string? Key, string Label) { public override string ToString() => Label; }
    /// <summary>
    /// Treats each column's width at the time it is added as a 96-DPI logical width and rescales
    /// non-fill columns from it when the handle is created, when a column is added later, or when a
    /// diagnostic DPI is set.
    /// </summary>
    private sealed class PickerGrid : DataGridView {
        /// <summary>
        /// The stored widths are never overwritten, so every rescale starts from the original value
        /// and repeated scaling does not compound.
        /// </summary>
        private readonly Dictionary<DataGridViewColumn, int> logicalWidths = new();
        /// <summary>
        /// When set, this value is used instead of DeviceDpi, so tests can force a scale factor.
        /// </summary>
        private int? diagnosticDpi;
        protected override void OnColumnAdded(DataGridViewColumnEventArgs e) {
            base.OnColumnAdded(e);
            logicalWidths[e.Column] = e.Column.Width;
            // Before the handle exists there is nothing to scale yet; OnHandleCreated scales every
            // recorded column at once.
            if (IsHandleCreated) ScaleColumnWidths();
        }
        protected override void OnColumnRemoved(DataGridViewColumnEventArgs e) {
            // Drops the entry so later rescales no longer touch a column that has left the grid.
            logicalWidths.Remove(e.Column);
            base.OnColumnRemoved(e);
        }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ScaleColumnWidths(); }
        protected void OnDpiChangedAfterParent(EventArgs e) { ScaleColumnWidths(); }
        private void ScaleColumnWidths() {
            // Fill columns are skipped because their width comes from FillWeight. For example, the
            // 50-unit share column at 144 DPI becomes round(50 * 144 / 96) = 75 pixels.
            foreach (var entry in logicalWidths) if (entry.Key.AutoSizeMode != DataGridViewAutoSizeColumnMode.Fill) entry.Key.Width = (int)Math.Round(entry.Value * (diagnosticDpi ?? DeviceDpi) / 96d);
        }
        internal void SetDiagnosticDpi(int dpi) { diagnosticDpi = dpi; ScaleColumnWidths(); }
        /// <summary>
        /// Runs the grid's own key handler with Enter, as a keypress would, which reaches the Enter
        /// handler that ShowPrinterPicker attaches.
        /// </summary>
        internal void DiagnosticEnter() => OnKeyDown(new KeyEventArgs(Keys.Enter));
        /// <summary>
        /// Simulates a double-click on column 1 of the current row, or on row -1 when no row is
        /// current.
        /// </summary>
        internal void DiagnosticDoubleClick() => OnCellDoubleClick(new DataGridViewCellEventArgs(1, CurrentRow?.Index ?? -1));
    }
    /// <summary>
    /// Paints the document variant of DrawRowIcon across its whole client area, with double
    /// buffering to avoid flicker on resize.
    /// </summary>
    private sealed class DocumentIllustration : Control {
        public DocumentIllustration() { DoubleBuffered = true; AccessibleName = UiText.Get("S295"); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); DrawRowIcon(e.Graphics, new RectangleF(0, 0, Width, Height), RowIcon.Document);
        }
    }
    /// <summary>
    /// A panel painted as a white rounded rectangle with a light grey border. The corner radius is
    /// 13 logical pixels times DPI / 96, so at 120 DPI it is 16.25.
    /// </summary>
    private sealed class Card : Panel {
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal int? DiagnosticDpi { get; set; }
        public Card() { DoubleBuffered = true; BackColor = Color.White; }
        protected override void OnPaintBackground(PaintEventArgs e) {
            // Clearing to Canvas first makes the area outside the rounded corners match the
            // surrounding background.
            e.Graphics.Clear(Canvas);
            // Below 2 pixels the rectangle of Width - 1 by Height - 1 would have no area, so only
            // the clear is done.
            if (Width < 2 || Height < 2) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Taking one pixel off the width and height keeps the right and bottom edges of the
            // path inside the client area.
            var rect = new RectangleF(0, 0, Width - 1, Height - 1);
            using var path = DashboardCharts.Rounded(rect, 13f * ((DiagnosticDpi ?? DeviceDpi) / 96f));
            using var fill = new SolidBrush(Color.White);
            e.Graphics.FillPath(fill, path);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (Width < 2 || Height < 2) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var rect = new RectangleF(0, 0, Width - 1, Height - 1);
            using var path = DashboardCharts.Rounded(rect, 13f * ((DiagnosticDpi ?? DeviceDpi) / 96f));
            using var pen = new Pen(Color.FromArgb(226, 232, 240));
            e.Graphics.DrawPath(pen, path);
        }
    }
    /// <summary>
    /// Draws a printer with paper in a 100 by 112 unit box, scaled uniformly by the smaller factor
    /// so the shape keeps its proportions; a 200 by 112 control gives s = min(2, 1) = 1.
    /// </summary>
    private sealed class PrinterIllustration : Control {
        public PrinterIllustration() { DoubleBuffered = true; AccessibleName = UiText.Get("S146"); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = Math.Min(Width / 100f, Height / 112f); g.ScaleTransform(s, s);
            using var aura = new SolidBrush(Color.FromArgb(235, 245, 250)); g.FillEllipse(aura, 0, 6, 98, 98);
            using var ink = new SolidBrush(Ink); using var teal = new SolidBrush(Teal); using var paper = new SolidBrush(Color.White);
            using var outline = new Pen(Ink, 2.5f);
            g.FillRectangle(paper, 30, 23, 39, 34); g.DrawRectangle(outline, 30, 23, 39, 34);
            g.FillRectangle(ink, 18, 42, 64, 34); g.FillRectangle(teal, 22, 45, 56, 4);
            g.FillEllipse(paper, 70, 53, 4, 4); g.FillEllipse(paper, 62, 53, 4, 4);
            g.FillRectangle(paper, 30, 65, 39, 25); g.DrawRectangle(outline, 30, 65, 39, 25);
            using var line = new Pen(Teal, 3f); g.DrawLine(line, 38, 75, 61, 75); g.DrawLine(line, 38, 82, 55, 82);
        }
    }
    private sealed class QrView : PictureBox {
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(Color.White);
            // With no image, shows centered placeholder text in the muted color instead of an
            // empty box.
            if (Image is null) { TextRenderer.DrawText(e.Graphics, UiText.Get("S321"), Font, ClientRectangle, Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); return; }
            // The image is drawn as a square of the shorter side, centered; a 300 by 200 control
            // gives a 200-pixel square at x = 50, y = 0.
            int size = Math.Min(Width, Height);
            // Nearest-neighbour sampling with half-pixel offset keeps the edges of scaled-up QR
            // modules sharp instead of blurred.
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            e.Graphics.DrawImage(Image, new Rectangle((Width - size) / 2, (Height - size) / 2, size, size));
        }
    }
    /// <summary>
    /// Opens the printer dialog, or returns the one already open; preselect picks the row to focus
    /// on the first fill. The form is returned without being shown here.
    /// </summary>
    private Form? ShowPrinterPicker(string? preselect = null) {
        // Called from another thread, it reruns itself synchronously on the UI thread and returns
        // that result.
        if (InvokeRequired) return (Form?)Invoke(new Func<Form?>(() => ShowPrinterPicker(preselect)));
        // Only one picker is kept: the last registered one is activated and restored from
        // minimized, and preselect is ignored in that case.
        if (printerPickers.Count is not 0) {
            var existing = printerPickers.Last().Window;
            existing.Activate(); if (existing.WindowState == FormWindowState.Minimized) { existing.WindowState = FormWindowState.Normal; }
            return existing;
        }
        // Starts a background printer refresh when the list is empty or still loading, unless an
        // earlier load task has not finished yet.
        if ((agent.PrinterList.Count == 0 || agent.IsLoadingPrinters) && printerLoadTask is not { IsCompleted: false }) printerLoadTask = Task.Run(agent.RefreshPrinters);
        var preferred = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        var dialog = new Form { Text = Product.DisplayName, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(Px(120), Px(120), Px(720), Px(560)), ClientSize = new Size(Px(720), Px(560)), MinimumSize = new Size(Px(640), Px(500)), BackColor = Mist, Font = Font, Icon = Icon };
        dialog.Shown += (_, _) => dialog.Activate();
        // Shared state for the local functions: filling mutes grid events during a rebuild;
        // selecting marks a save in progress; operationMessage overrides the description until the
        // user changes something; gridSnapshot is the last rendered state.
        bool filling = false, selecting = false, diagnostic = false; string? operationMessage = null, gridSnapshot = null;
        var (buttons, description, makeDefault, refresh, cancel) = ChooserButtons();
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = Mist, Padding = new Padding(Px(30), Px(23), Px(30), Px(29)) };
        layout.RowStyles.Add(new RowStyle()); layout.RowStyles.Add(new RowStyle()); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle()); layout.RowStyles.Add(new RowStyle());
        var heading = new TableLayoutPanel { ColumnCount = 2, Height = Px(35), BackColor = Mist, Dock = DockStyle.Fill }; heading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); heading.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Px(170)));
        heading.Controls.Add(Label("S428", 18, FontStyle.Bold), 0, 0);
        // The status label and its color depend only on whether a device token is stored.
        var status = new Label { Text = UiText.Get(!string.IsNullOrEmpty(settings.DeviceToken) ? "S298" : "S129"), ForeColor = !string.IsNullOrEmpty(settings.DeviceToken) ? Success : Teal, Font = new Font(dialog.Font.FontFamily, Px(8.5f), FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill };
        heading.Controls.Add(status, 1, 0);
        var notice = Label("S429", 9, FontStyle.Regular); notice.ForeColor = Muted; notice.Margin = new Padding(0, Px(12), 0, Px(20)); notice.Visible = false;
        var table = new PickerGrid { Dock = DockStyle.Fill, BackColor = Mist, BackgroundColor = Mist, BorderStyle = BorderStyle.None, GridColor = Mist, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, EditMode = DataGridViewEditMode.EditOnEnter, AllowUserToResizeRows = false, AllowUserToResizeColumns = false, CellBorderStyle = DataGridViewCellBorderStyle.None, ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None, EnableHeadersVisualStyles = false, Margin = new Padding(0), ScrollBars = ScrollBars.Vertical };
        table.ColumnHeadersHeight = Px(37); table.RowTemplate.Height = Px(57);
        table.ColumnHeadersDefaultCellStyle.BackColor = Color.White; table.ColumnHeadersDefaultCellStyle.ForeColor = Muted; table.ColumnHeadersDefaultCellStyle.Font = new Font(Font.FontFamily, Px(8), FontStyle.Bold); table.ColumnHeadersDefaultCellStyle.Padding = new Padding(Px(12), 0, Px(12), 0); table.DefaultCellStyle.BackColor = Color.White; table.DefaultCellStyle.SelectionBackColor = Color.White; table.DefaultCellStyle.SelectionForeColor = Ink; table.DefaultCellStyle.Font = new Font(Font.FontFamily, 9); table.DefaultCellStyle.ForeColor = Ink; table.DefaultCellStyle.Padding = new Padding(Px(12), Px(8), Px(12), Px(8));
        table.AccessibleName = UiText.Get("S430");
        table.AccessibleDescription = UiText.Get("S431");
        var share = new DataGridViewCheckBoxColumn { HeaderText = UiText.Get("S432"), ToolTipText = UiText.Get("S430"), Width = 50, ReadOnly = false, SortMode = DataGridViewColumnSortMode.NotSortable };
        share.HeaderCell.ToolTipText = UiText.Get("S430");
        var nameColumn = new DataGridViewTextBoxColumn { HeaderText = UiText.Get("S045"), ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable, FillWeight = 55, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill };
        nameColumn.HeaderCell.ToolTipText = UiText.Get("S045");
        var statusColumn = new DataGridViewTextBoxColumn { HeaderText = UiText.Get("S434"), ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable, FillWeight = 45, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill };
        statusColumn.HeaderCell.ToolTipText = UiText.Get("S434");
        table.Columns.AddRange(new DataGridViewColumn[] { share, nameColumn, statusColumn });
        // Unsaved ticks, keyed by printer. Virtual printers always start unticked, whatever
        // IsShared reports.
        var choices = agent.PrinterList.ToDictionary(p => p.Key, p => !p.IsVirtual && agent.IsShared(p.Key));
        void FillGrid() {
            if (dialog.IsDisposed || selecting) return;
            // Serializes printers, their shared flags and the selected default. An unchanged
            // snapshot skips the costly row rebuild and only refreshes the buttons.
            string snapshot = JsonSerializer.Serialize(new { devices = agent.PrinterList.Select(p => new { p, shared = agent.IsShared(p.Key) }), selected = agent.SelectedDefaultKey }, Product.Json);
            if (snapshot == gridSnapshot) { SyncButtons(); return; }
            gridSnapshot = snapshot;
            // Row to focus, in order: the current row, preselect, the saved default, then the
            // first non-virtual system default.
            var selected = (table.CurrentRow?.Tag as PrinterInfo)?.Key ?? preselect ?? agent.SelectedDefaultKey ?? agent.PrinterList.FirstOrDefault(p => p.IsDefault && !p.IsVirtual)?.Key;
            filling = true;
            try {
                table.Rows.Clear();
                foreach (var p in agent.PrinterList) {
                    // Printers that appear after the dialog opened get seeded here; existing
                    // entries keep the user's unsaved ticks.
                    if (!choices.ContainsKey(p.Key)) choices[p.Key] = !p.IsVirtual && agent.IsShared(p.Key);
                    // Status note: virtual printers first, then printers with no capabilities,
                    // then online versus offline, with suffixes added for the system default and
                    // the saved default.
                    string note = p.IsVirtual ? UiText.Get("S154") : p.Capabilities is null ? UiText.Get("S133") : p.Online ? UiText.Get("S155") : UiText.Get("S156");
                    if (p.IsDefault) note += UiText.Get("S157"); if (p.Key == agent.SelectedDefaultKey) note += UiText.Get("S158");
                    int i = table.Rows.Add(new object[] { choices[p.Key], p.Name, note }); table.CancelEdit(); // Mono's EditOnEnter edits the first box before its value is set; leaving it would commit it unticked
                    table.Rows[i].Tag = p;
                    // The checkbox is locked only for a printer that cannot be chosen and is not
                    // ticked, so a ticked but unusable printer can still be unticked.
                    table.Rows[i].Cells[0].ReadOnly = !PrinterSelection.CanChoose(p) && !choices[p.Key];
                    if (!PrinterSelection.CanChoose(p)) table.Rows[i].DefaultCellStyle.ForeColor = Muted;
                    if (selected == p.Key) table.CurrentCell = table.Rows[i].Cells[1];
                }
            } finally { filling = false; UpdatePreferredControl(); SyncButtons(); }
        }
        var dialogUpdates = new UiUpdateGate();
        // The gate limits bursts of change events to one queued fill. Drain runs before FillGrid
        // so changes during the fill can queue another. If BeginInvoke throws because the handle
        // is gone, the gate is drained so it is not left blocked.
        void QueueGridFill() { if (!dialog.IsHandleCreated || dialog.IsDisposed || !dialogUpdates.Queue()) return; try { dialog.BeginInvoke(() => { dialogUpdates.Drain(); FillGrid(); }); } catch (InvalidOperationException) { dialogUpdates.Drain(); } }
        void SyncButtons() {
            if (dialog.IsDisposed || filling) return;
            var current = table.CurrentRow?.Tag as PrinterInfo;
            // Saving is allowed once defaults were initialized, some printer is already shared, or
            // any listed printer can be chosen.
            bool choosable = settings.PrinterDefaultsInitialized || settings.SharedPrinters.Count > 0 || agent.PrinterList.Any(PrinterSelection.CanChoose);
            makeDefault.Enabled = !selecting && choosable;
            if (selecting) return;
            // Description priority: a pending operation message, then the current row's
            // unavailable reason, then offline or ready text, or the no-printers text when nothing
            // can be chosen.
            description.Text = operationMessage ?? (choosable ? (current is null ? null : PrinterSelection.UnavailableReason(current)) ?? (current is { Online: false } ? UiText.Get("S152") : UiText.Get("S153")) : UiText.Get("S005"));
        }
        void UpdatePreferredControl() {
            string? key = (preferred.SelectedItem as PreferredPrinter)?.Key;
            preferred.Items.Clear(); preferred.Items.Add(new PreferredPrinter(null, UiText.Get("S151")));
            foreach (var p in agent.PrinterList.Where(p => choices.GetValueOrDefault(p.Key) && PrinterSelection.CanChoose(p))) preferred.Items.Add(new PreferredPrinter(p.Key, p.Name));
            // Keeps the previous choice if it is still listed; FindIndex returns -1 otherwise, and
            // Math.Max turns that into index 0, the no-preference entry.
            preferred.SelectedIndex = Math.Max(0, preferred.Items.Cast<PreferredPrinter>().ToList().FindIndex(p => p.Key == key));
        }
        // Commits a checkbox click at once, so CellValueChanged fires on the click rather than
        // when the cell loses focus.
        table.CurrentCellDirtyStateChanged += (_, _) => { if (table.IsCurrentCellDirty) table.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Only changes to the share column on real rows, outside a rebuild, update choices and the
        // preferred list.
        table.CellValueChanged += (_, e) => { if (!filling && e.RowIndex >= 0 && e.ColumnIndex == 0 && table.Rows[e.RowIndex].Tag is PrinterInfo p) { choices[p.Key] = Convert.ToBoolean(table.Rows[e.RowIndex].Cells[0].Value); operationMessage = null; UpdatePreferredControl(); SyncButtons(); } };
        table.CurrentCellChanged += (_, _) => { if (!filling && !selecting) { operationMessage = null; SyncButtons(); } };
        table.SelectionChanged += (_, _) => { if (!filling && !selecting) { operationMessage = null; SyncButtons(); } };
        // Saves the ticks and preferred key, then closes the dialog with OK; on failure it logs
        // the error, shows a message and stays open.
        async Task Choose() {
            if (selecting || dialog.IsDisposed) return;
            // Ends any pending checkbox edit first so its value reaches choices before saving.
            table.EndEdit();
            selecting = true; table.Enabled = preferred.Enabled = makeDefault.Enabled = false; description.Text = UiText.Get("S159");
            bool saved = false;
            try {
                agent.SavePrinterSelection(choices, (preferred.SelectedItem as PreferredPrinter)?.Key);
                savedPrinterNotice.Text = UiText.Get("S160"); savedPrinterNotice.Visible = true;
                saved = true;
            } catch (Exception ex) {
                storage.Log("printer_selection_failed", null, ex);
                // Only the message of an InvalidOperationException is shown to the user; other
                // exceptions get generic text.
                operationMessage = UiText.Get("S310") + (ex is InvalidOperationException ? ex.Message : UiText.Get("S161")) + UiText.Get("S162");
            } finally { selecting = false; if (!dialog.IsDisposed) { table.Enabled = preferred.Enabled = true; SyncButtons(); } SchedulePrintQueueSync(); BroadcastPrinterState(); }
            // Closing comes after the finally block has cleared selecting; otherwise the
            // FormClosing handler would cancel the close.
            if (saved) { dialog.DialogResult = DialogResult.OK; dialog.Close(); }
        }
        makeDefault.Click += async (_, _) => await Choose();
        // SuppressKeyPress keeps Enter from also moving the grid to the next row.
        table.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; await Choose(); } };
        refresh.Click += async (_, _) => {
            refresh.Enabled = false;
            try {
                // Clears cached capabilities before reloading; an exception logs and shows the
                // inventory error instead of the usual description.
                if (!diagnostic) { Printers.InvalidateCapabilities(); await agent.RefreshPrinters(); }
                operationMessage = null; FillGrid();
            } catch (Exception ex) {
                storage.Log("inventory_failed", null, ex);
                description.Text = UiText.Get("S163");
            } finally { if (!dialog.IsDisposed) refresh.Enabled = true; }
        };
        cancel.Click += (_, _) => dialog.Close();
        var preferenceHint = Label("S166", 9, FontStyle.Regular);
        var preferredRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, BackColor = Mist, Visible = false, Margin = new Padding(0, Px(8), 0, Px(10)) };
        preferredRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        preferred.Dock = DockStyle.Top;
        preferred.Width = Px(360);
        preferred.AccessibleDescription = preferenceHint.Text;
        preferredRow.Controls.Add(preferenceHint, 0, 0);
        var preferenceActions = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 2, BackColor = Mist, Margin = new Padding(0, Px(4), 0, 0) };
        preferenceActions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); preferenceActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        preferenceActions.Controls.Add(preferred, 0, 0); preferenceActions.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 0 }, 1, 0);
        preferredRow.Controls.Add(preferenceActions, 0, 1);
        layout.Controls.Add(heading, 0, 0); layout.Controls.Add(notice, 0, 1); layout.Controls.Add(table, 0, 2); layout.Controls.Add(preferredRow, 0, 3); layout.Controls.Add(buttons, 0, 4);
        // The first fill is handed to WhenSelectorHandleAvailable with the dialog and combo box,
        // not run directly.
        WhenSelectorHandleAvailable(dialog, preferred, FillGrid);
        var inventory = new PrinterPickerRefresh { form = this, fillGrid = FillGrid, queueFill = () => { if (dialog.IsHandleCreated && !dialog.IsDisposed) QueueGridFill(); }, diagnostic = diagnostic };
        // Agent changes queue refills while the dialog lives; the close and dispose handlers on
        // the refresh object unsubscribe, and Shown starts its inventory refresh.
        agent.Changed += inventory.queueFill; dialog.FormClosed += inventory.UnsubscribeOnClosed; dialog.Disposed += inventory.UnsubscribeOnDisposed; dialog.Shown += inventory.RefreshInventory;
        dialog.Controls.Add(layout);
        void FillPreferenceWidth(object? _, EventArgs __) {
            // Wrap width for the description and hint labels; Math.Max keeps it at least 1 when
            // the layout collapses. The combo box is capped at 360 scaled pixels.
            var layoutWidth = new Size(Math.Max(1, layout.ClientSize.Width - description.Margin.Horizontal), 0);
            if (description.MaximumSize != layoutWidth) { description.MaximumSize = preferenceHint.MaximumSize = layoutWidth; }
            preferred.Width = Math.Min(Px(360), layoutWidth.Width);
        }
        layout.Layout += FillPreferenceWidth;
        // Closing is refused while a save runs, and the user is told why.
        dialog.FormClosing += (_, close) => { if (selecting) { close.Cancel = true; description.Text = UiText.Get("S165"); } };
        RegisterPrinterPicker(new PrinterPickerUi(dialog, table, makeDefault, description, preferred, Choose), FillGrid);
        return dialog;
    }

    /// <summary>
    /// Paints a 24 by 24 unit icon scaled to fit bounds, for example s = 1.5 for 48 by 36. The
    /// graphics state is saved first and restored on both paths, so callers keep their transform.
    /// </summary>
    private static void DrawRowIcon(Graphics g, RectangleF bounds, RowIcon icon = RowIcon.Printer) {
        var state = g.Save(); g.TranslateTransform(bounds.X, bounds.Y); g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = Math.Min(bounds.Width / 24f, bounds.Height / 24f); g.ScaleTransform(s, s);
        using var slate = new SolidBrush(Ink); using var teal = new SolidBrush(Teal); using var paper = new SolidBrush(Color.White);
        using var outline = new Pen(Ink, 1.75f);
        if (icon == RowIcon.Document) {
            g.FillPolygon(paper, new[] { new PointF(5, 2), new PointF(15, 2), new PointF(19, 6), new PointF(19, 22), new PointF(5, 22) });
            g.DrawPolygon(outline, new[] { new PointF(5, 2), new PointF(15, 2), new PointF(19, 6), new PointF(19, 22), new PointF(5, 22) });
            g.DrawLines(outline, new[] { new PointF(15, 2), new PointF(15, 6), new PointF(19, 6) });
            using var lines = new Pen(Teal, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLine(lines, 8f, 11f, 16f, 11f); g.DrawLine(lines, 8f, 15f, 16f, 15f); g.DrawLine(lines, 8f, 19f, 13f, 19f);
            g.Restore(state); return;
        }
        g.FillRectangle(slate, 6, 11, 12, 9); g.FillRectangle(teal, 8, 13, 8, 2);
        g.FillRectangle(paper, 8, 4, 8, 7); g.DrawRectangle(outline, 8, 4, 8, 7);
        g.FillRectangle(paper, 8, 16, 8, 4); g.DrawRectangle(outline, 8, 16, 8, 4);
        g.FillRectangle(teal, 18, 13, 2, 2); g.Restore(state);
    }
}
