namespace Dalvotor.Print;

internal sealed partial class MainForm : Form
{
    private enum RowIcon { Document, Phone, Printer }
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        var firstSetup = PrinterSelection.NeedsFirstSetup(settings);
        initialized = true;
        homeNavigation.Focus();
        stacked = null;
        LayoutForSize();
        if (preview) { Render(); return; }
        if (startupMinimized && !firstSetup) Hide();
        VisibilityChanged();
        pairingFlow.Start();
        agent.Start();
        if (Visible && !string.IsNullOrEmpty(settings.DeviceToken)) _ = RefreshPhonesUi(agent.PhoneOffset);
        if (firstSetup && !IsDisposed) await PrinterDialog(false);
        try { await agent.RefreshPrinters(); } catch (Exception ex) { storage.Log("inventory_failed", error: ex); }
        RequestRender();
    }
    private void CenterBodyWindow(object? sender, EventArgs e)
    {
        var maximum = new Size(Math.Max(Px(200), body.ClientSize.Width - Px(8)), 0);
        if (footer.MaximumSize != maximum) footer.MaximumSize = maximum;
    }
    // Below the narrow breakpoint the pairing card and the printer card
    // stack in two rows; otherwise they sit side by side.
    private void LayoutForSize()
    {
        if (body.ClientSize.Width < 1) return;
        var nowStacked = body.ClientSize.Width < Px(690);
        if (stacked == nowStacked) return;
        stacked = nowStacked;
        heroRow.SuspendLayout();
        heroRow.ColumnCount = nowStacked ? 1 : 2;
        heroRow.RowCount = nowStacked ? 2 : 1;
        heroRow.ColumnStyles.Clear();
        heroRow.RowStyles.Clear();
        heroRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        if (!nowStacked) heroRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Px(308)));
        heroRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        if (nowStacked) heroRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        heroRow.SetCellPosition(pairingCard, new TableLayoutPanelCellPosition(nowStacked ? 0 : 1, 0));
        heroRow.SetCellPosition(printerCard, new TableLayoutPanelCellPosition(0, nowStacked ? 1 : 0));
        printerCard.Margin = nowStacked ? new Padding(0, Px(12), 0, 0) : new Padding(0, 0, Px(12), 0);
        heroRow.ResumeLayout(true);
        // During these synchronous event frames the card can be measured against
        // its transient hero bounds. Repeat after pending layout/docking work ends.
        if (IsHandleCreated && !IsDisposed)
            BeginInvoke(new Action(RefitCards));
    }
    private void OnBodyResize(object? sender, EventArgs e) => LayoutForSize();
    private void OnDpiChanged(object? sender, DpiChangedEventArgs e)
    {
        // .NET updates Control.DeviceDpi before this event. Invalidating the
        // cached breakpoint forces one exact-pixel commit and stack update.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(ReevaluateDpiLayout));
    }
    private void ReevaluateDpiLayout()
    {
        if (IsDisposed) return;
        stacked = null;
        LayoutForSize();
    }
}
