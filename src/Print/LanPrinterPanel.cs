/*
 * A WinForms panel that lists shared Windows printers alongside network printers found by
 * discovery or saved earlier, and lets the user scan, save, ignore or show a QR code for the
 * selected printer's IPP address. The constructor loads the saved state, builds the layout and
 * wires events. Render rebuilds the grid from the installed profiles, the latest scan results and
 * the saved state. Scan runs discovery off the UI thread, records newly seen printers, saves them
 * and re-renders. The searching and readable flags gate every button through SetActions, and the
 * lifetime token stops a pending scan when the panel is disposed.
 */
namespace Dalvotor.Print;
sealed class LanPrinterPanel : UserControl
{
    /// <summary>
    /// Each grid row carries one of these as its Tag. Render sets Profile for Windows printers and
    /// Candidate for discovered or saved ones, never both, and Saved is true only when the
    /// candidate's identity is already in state.Printers.
    /// </summary>
    sealed record Row(LanCandidate? Candidate, PrinterInfo? Profile, bool Saved);
    /// <summary>
    /// Wraps a candidate so the endpoint combo box shows its name and IPP URI.
    /// </summary>
    sealed record EndpointChoice(LanCandidate Candidate)
    {
        public override string ToString() => Candidate.Name + " · " + Candidate.IppUri;
    }
    readonly Storage storage;
    readonly Settings settings;
    readonly Func<PrinterInfo[]> installed;
    readonly Action<int> notify;
    readonly bool preview;
    /// <summary>
    /// Change replaces this reference with a fresh copy, and only after that copy has been saved.
    /// </summary>
    LanPrinterState state;
    bool searching;
    /// <summary>
    /// Set to false when loading fails. Add and ignore are then disabled, and Scan skips Observe
    /// and SaveLanPrinters, so nothing is written over the stored state.
    /// </summary>
    bool readable = true;
    readonly CancellationTokenSource lifetime = new();
    readonly Button scan = ButtonFor("L002"), add = ButtonFor("L003"), ignore = ButtonFor("L004"), connect = ButtonFor("L005");
    readonly Label hint = LabelFor("L018"), status = LabelFor("L023"), qrHint = LabelFor("L017");
    readonly Label endpointHint = new() { AutoSize = true, Visible = false, Margin = new(0, 5, 0, 5) };
    readonly ComboBox endpoints = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top, Visible = false, IntegralHeight = false, DropDownHeight = 160 };
    readonly DataGridView grid = new();
    readonly PictureBox qr = new() { SizeMode = PictureBoxSizeMode.Zoom, Width = 300, Height = 300, Visible = false };
    /// <summary>
    /// 900000 ms is 15 minutes, matching the staleness check in VisibleChanged.
    /// </summary>
    readonly System.Windows.Forms.Timer refresh = new() { Interval = 900000 };
    /// <summary>
    /// MinValue makes the first time the panel becomes visible always older than 15 minutes, which
    /// triggers a scan.
    /// </summary>
    DateTimeOffset lastScan = DateTimeOffset.MinValue;
    LanCandidate[] candidates = [];
    internal LanPrinterPanel(Storage storage, Settings settings, Func<PrinterInfo[]> installed, Action<int> notify, bool preview)
    {
        this.storage = storage; this.settings = settings; this.installed = installed; this.notify = notify; this.preview = preview;
        // Preview mode starts from empty state and never reads storage.
        try { state = preview ? new() : storage.LoadLanPrinters(); }
        catch (Exception error) when (error is IOException or CryptographicException or JsonException) { state = new(); readable = false; }
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Dock = DockStyle.Top; Margin = Padding.Empty;
        var body = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Margin = Padding.Empty };
        body.ColumnStyles.Add(new(SizeType.Percent, 100));
        Controls.Add(body);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Margin = new(0, 8, 0, 8) }; actions.Controls.AddRange([scan, add, ignore, connect]);
        grid.Dock = DockStyle.Top; grid.Height = 232; grid.ReadOnly = true; grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = false; grid.RowHeadersVisible = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false;
        grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.FixedSingle; grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells; grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = LanText.Get("L008"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 42 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = LanText.Get("L009"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 26 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = LanText.Get("L010"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 32 });
        qrHint.Visible = false;
        status.ForeColor = MainForm.Muted;
        body.Controls.Add(hint); body.Controls.Add(actions); body.Controls.Add(status); body.Controls.Add(grid);
        body.Controls.Add(endpointHint); body.Controls.Add(endpoints);
        body.Controls.Add(qr); body.Controls.Add(qrHint);
        // Gives each control its own row in the order added: hint 0, actions 1, status 2, grid 3,
        // endpoint hint 4, combo 5, QR 6, QR hint 7.
        for (int i = 0; i < body.Controls.Count; i++) body.SetCellPosition(body.Controls[i], new(0, i));
        // Wrap width is the panel width minus 8, but never below 120. A maximum height of 0 leaves
        // the height unlimited.
        body.Resize += (_, _) => { foreach (Label label in new[] { hint, status, qrHint, endpointHint }) label.MaximumSize = new(Math.Max(120, body.ClientSize.Width - 8), 0); };
        grid.SelectionChanged += (_, _) => { HideQr(); SelectEndpoint(); SetActions(); };
        endpoints.SelectedIndexChanged += (_, _) => { HideQr(); SetActions(); };
        scan.Click += async (_, _) => await Scan();
        add.Click += (_, _) => Change(true);
        ignore.Click += (_, _) => Change(false);
        connect.Click += (_, _) => ShowQr();
        // The timer runs only while the panel is visible and not in preview. Showing the panel
        // re-renders it and rescans if the last scan started more than 15 minutes ago.
        VisibleChanged += async (_, _) =>
        {
            refresh.Enabled = Visible && !preview;
            if (!Visible) return;
            Render();
            if (!preview && DateTimeOffset.UtcNow - lastScan > TimeSpan.FromMinutes(15)) await Scan();
        };
    refresh.Tick += async (_, _) => { if (Visible) await Scan(); };
    Render();
    }
    static Label LabelFor(string key) => new() { Text = LanText.Get(key), AutoSize = true, Margin = new(0, 4, 0, 5) };
    static Button ButtonFor(string key) => new() { Text = LanText.Get(key), FlatStyle = FlatStyle.Flat, Padding = new(9, 5, 9, 5), Margin = new(0, 0, 6, 4), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, UseVisualStyleBackColor = true };
    Row? Selected => grid.CurrentRow?.Tag as Row;
    /// <summary>
    /// Detaches the image before disposing it, so the PictureBox never holds a disposed image.
    /// </summary>
    void HideQr() { qr.Visible = qrHint.Visible = false; Image? previous = qr.Image; qr.Image = null; previous?.Dispose(); }
    void SetActions()
    {
    Row? row = Selected;
    // Adding needs a candidate row that is not yet saved. Ignoring also works on saved rows, where
    // the button text changes.
    add.Enabled = !searching && readable && row?.Candidate is not null && !row.Saved;
    ignore.Enabled = !searching && readable && row?.Candidate is not null;
    ignore.Text = LanText.Get(row?.Saved == true ? "L026" : "L004");
    connect.Enabled = !searching && row is not null && CandidateUri(row) is not null;
    scan.Enabled = !searching && !preview;
    }
    /// <summary>
    /// URI priority: the candidate's own URI, then the profile's local connection URI, then, for a
    /// profile row, whatever endpoint is chosen in the combo box.
    /// </summary>
    string? CandidateUri(Row row) => row.Candidate?.IppUri ?? row.Profile?.LocalConnection?.IppUri ?? (row.Profile is { } p && endpoints.SelectedItem is EndpointChoice item ? item.Candidate.IppUri : null);
    void SelectEndpoint()
    {
        endpoints.Items.Clear(); endpoints.Visible = endpointHint.Visible = false;
        PrinterInfo? profile = Selected?.Profile;
        // Only a profile row whose local connection has an address but no IPP URI gets the
        // endpoint picker. Candidate rows have no profile, so they return here.
        if (profile?.LocalConnection is not { Address: { } address, IppUri: null }) return;
        // Keeps one candidate per distinct URI, using ordinal comparison, and the first wins. Two
        // scan hits at the same address with the same URI yield a single entry.
        LanCandidate[] choices = candidates.Where(c => c.Address == address && c.IppUri is not null)
            .GroupBy(c => c.IppUri, StringComparer.Ordinal).Select(g => g.First()).ToArray();
        if (choices.Length == 0) { endpointHint.Text = LanText.Get("L024"); endpointHint.Visible = true; return; }
        endpointHint.Text = LanText.Format("L031", profile.Name); endpoints.AccessibleName = endpointHint.Text;
        foreach (LanCandidate choice in choices) endpoints.Items.Add(new EndpointChoice(choice));
        // Nothing is preselected, so connect stays disabled until the user picks an endpoint.
        endpoints.SelectedIndex = -1;
        endpoints.Visible = endpointHint.Visible = true;
    }
    /// <summary>
    /// A candidate counts as represented when any profile's local connection has the same address;
    /// the name and URI are not compared.
    /// </summary>
    internal static bool RepresentedByWindows(LanCandidate candidate, IEnumerable<PrinterInfo> profiles) => profiles.Any(p => p.LocalConnection?.Address == candidate.Address);
    /// <summary>
    /// A printer absent from SharedPrinters counts as not shared, because GetValueOrDefault returns
    /// false.
    /// </summary>
    PrinterInfo[] SharedProfiles() => installed().Where(p => !p.IsVirtual && settings.SharedPrinters.GetValueOrDefault(p.Key)).ToArray();
    void Render()
    {
        grid.Rows.Clear();
        PrinterInfo[] profiles = SharedProfiles();
        // Descending order on IsDefault puts the default printer (true) first.
        foreach (PrinterInfo profile in profiles.OrderByDescending(p => p.IsDefault))
        {
            LanQueueConnection? local = profile.LocalConnection;
            // A profile is marked reachable when a scanned candidate at its address offers an IPP
            // URI.
            bool visible = candidates.Any(c => c.Address == local?.Address && c.IppUri is not null);
            // The second column falls back from the address to the connection kind to a fixed
            // text.
            int row = grid.Rows.Add(profile.Name, local?.Address ?? local?.Kind ?? LanText.Get("L028"), LanText.Get(visible ? "L030" : "L013"));
            grid.Rows[row].Tag = new Row(null, profile, false);
            grid.Rows[row].Cells[0].ToolTipText = local is null ? "" : local.Driver + " · " + local.Port;
        }
        // Saved printers are turned into candidates with a fixed source text and merged with the
        // scan results. Candidates matched by a shared Windows profile, or whose identity key is
        // ignored, are dropped.
        foreach (LanCandidate candidate in LanDiscovery.Merge(candidates.Concat(state.Printers.Select(p => new LanCandidate(p.Identity, p.Name, LanText.Get("L014"), p.Address, p.IppUri, null))))
            .Where(c => !RepresentedByWindows(c, profiles) && !state.Ignored.Contains(LanAddress.Key(c.Identity), StringComparer.Ordinal)))
        {
            bool saved = state.Printers.Any(p => p.Identity == candidate.Identity);
            int row = grid.Rows.Add(candidate.Name, candidate.Source + " · " + candidate.Address, LanText.Get(candidate.IppUri is null ? "L012" : "L011"));
            grid.Rows[row].Tag = new Row(candidate, null, saved);
        }
        // The status is replaced only when the state is unreadable; otherwise the last scan
        // message stays.
        if (!readable) status.Text = LanText.Get("L029");
        SelectEndpoint();
        SetActions();
    }
    async Task Scan()
    {
        // Reentrancy guard: a timer tick or click during a scan does nothing.
        if (searching || preview || IsDisposed) return;
        // lastScan is set at the start, so a failed scan also defers the next automatic one by 15
        // minutes.
        searching = true; lastScan = DateTimeOffset.UtcNow; HideQr(); status.Text = LanText.Get("L006"); SetActions();
        try
        {
            LanScanResult result = await Task.Run(() => LanDiscovery.Scan(lifetime.Token), lifetime.Token);
            // If the panel was disposed while discovery ran, the results are discarded.
            if (IsDisposed || lifetime.IsCancellationRequested) return;
            candidates = result.Candidates;
            if (readable)
            {
                // Observe returns only the newly recorded candidates, and the user is notified
                // with their count only when it is nonzero.
                LanCandidate[] added = state.Observe(candidates.Where(c => !RepresentedByWindows(c, SharedProfiles())));
                storage.SaveLanPrinters(state);
                if (added.Length != 0) notify(added.Length);
            }
            // Checked in order: no network, partial scan, no results, then normal.
            status.Text = LanText.Get(!result.NetworkAvailable ? "L021" : result.Partial ? "L022" : candidates.Length == 0 ? "L007" : "L023");
            Render();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is IOException or CryptographicException or System.Net.NetworkInformation.NetworkInformationException or System.Net.Sockets.SocketException)
        { if (!IsDisposed) status.Text = LanText.Get("L020"); }
        finally { searching = false; if (!IsDisposed) SetActions(); }
    }
    void Change(bool add)
    {
        if (!readable || Selected?.Candidate is not { } candidate) return;
        try
        {
            // The JSON round trip makes a deep copy, so a failed save leaves the current state
            // unchanged.
            var copy = JsonSerializer.Deserialize<LanPrinterState>(JsonSerializer.Serialize(state, Product.Json), Product.Json)!;
            if (add) copy.Add(candidate); else copy.Ignore(candidate);
            storage.SaveLanPrinters(copy); state = copy; HideQr(); Render();
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or CryptographicException)
        { status.Text = LanText.Get("L020"); }
    }
    void ShowQr()
    {
        Row? row = Selected;
        // The selected row must resolve to a URI; a profile row with no chosen endpoint ends here.
        if (row is null || CandidateUri(row) is not { } uri) { status.Text = LanText.Get("L024"); return; }
        PrinterInfo? profile = row.Profile;
        // Uses the media size whose Id equals the default media Id; it is null when the printer
        // has no capabilities or nothing matches.
        MediaSize? size = profile?.Capabilities?.MediaSizes.FirstOrDefault(m => m.Id == profile.Capabilities.Defaults.MediaId);
        try
        {
            // Only profile rows pass a key and the device id; candidate rows pass their own name.
            string input = LanPrinterQr.Create(uri, profile?.Name ?? row.Candidate!.Name, profile?.Key, size, profile is not null ? settings.DeviceId : null);
            HideQr(); qr.Image = PairingCoordinator.RenderQr(input, 8); qr.Visible = qrHint.Visible = true;
            qrHint.Text = LanText.Get("L017") + " " + LanText.Get("L027"); qr.AccessibleName = LanText.Get("L005");
        }
        catch (ArgumentException) { status.Text = LanText.Get("L024"); }
    }
    protected override void Dispose(bool disposing)
    {
        // Cancellation comes first, so a pending scan stops and drops its results before the token
        // source is disposed.
        if (disposing) { lifetime.Cancel(); refresh.Dispose(); HideQr(); lifetime.Dispose(); }
        base.Dispose(disposing);
    }
}
