/*
 * Builds the main window, holds its controls as fields, and wires every event to a shared
 * WindowHandlers instance or to methods in the form's other partial files. The constructor creates
 * the sidebar, the docked content pages, the dashboard cards, both grids and the tray icon, then
 * hands scaling to WinForms. Layout values pass through L and are written for 96 DPI, which
 * AutoScaleMode.Dpi scales; Px converts to the current DeviceDpi for checks and for sizes set
 * after scaling. In preview mode startup preferences live in memory, the tray icon stays hidden
 * and the first page can come from an environment variable. FitToMonitor keeps the minimum and
 * current size within the screen's working area.
 */
using System.Globalization;

namespace Dalvotor.Print;

internal sealed partial class MainForm : Form
{
    private readonly Storage storage;
    private readonly Settings settings;
    private readonly Agent agent;
    /// <summary>
    /// Set only by the constructor argument; enables the preview-only diagnostics and skips real
    /// startup registration and the tray icon.
    /// </summary>
    private readonly bool preview;
    private readonly NotifyIcon tray;
    private readonly Api pairingApi;
    private readonly PairingFlow pairingFlow;
    /// <summary>
    /// Filled by ConfigurePreview with the synthetic pairing session.
    /// </summary>
    private PairingStart? previewSession;
    private readonly UiUpdateGate updates;

    internal static string BetaTransferNotice => UiText.Get("S079");
    internal long RenderPasses { get; private set; }
    private readonly Label state = TextLabel("", 10, true), pairingTitle = TextLabel(UiText.Get("S080"), 13, true), pairingDetail = TextLabel(UiText.Get("S081"), 9), manualCode = TextLabel("", 10, true), phoneRequest = TextLabel("", 11, true), printerName = TextLabel(UiText.Get("S082"), 16, true), printerDetail = TextLabel("", 10), activity = TextLabel(UiText.Get("S083"), 11), footer = TextLabel("", 9);
    private readonly QrView qr = new();
    private readonly Button pair = ActionButton(UiText.Get("S066")), copyManualCode = ActionButton(UiText.Get("O001"), true), pause = ActionButton(UiText.Get("S084"));
    private readonly Label manualValidity = TextLabel(UiText.Get("O002"), 9);
    private readonly Card pairingCard;
    private readonly Label sidebarStatus = TextLabel("", 10, true), sidebarPhone = TextLabel("", 9), pageHeading = TextLabel(UiText.Get("S086"), 20, true);
    private readonly LinkLabel manual = new() { Text = UiText.Get("S085"), AutoSize = true, LinkColor = Muted, Margin = new Padding(0, 5, 0, 10) };
    private readonly Panel home = new() { Dock = DockStyle.Fill };
    private readonly Panel activityPage = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly Panel phonesPage = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly Panel printersPage = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly Panel settingsPage;
    /// <summary>
    /// Assigned by the settings page builder; RefreshSettingsState checks it for null because it
    /// can run before that.
    /// </summary>
    private TextBox preferenceName = null!;
    private CheckBox preferenceStartup = null!;
    private readonly Label preferenceNameHint = TextLabel("", 9), preferenceNotice = TextLabel("", 10), receivingState = TextLabel("", 12, true), receivingHint = TextLabel("", 10), savedPrinterNotice = TextLabel("", 10);
    private readonly Button savePreferences = ActionButton(UiText.Get("S087"), true), discardPreferences = ActionButton(UiText.Get("S088")), retryPreferences = ActionButton(UiText.Get("S089")), receiveToggle = ActionButton(UiText.Get("S090")), disconnectAll = ActionButton(UiText.Get("S091"));
    private Button settingsPhones = null!;
    private Card disconnectCard = null!;
    /// <summary>
    /// Save and Discard stay disabled until this is true.
    /// </summary>
    private bool settingsDraftLoaded;
    private bool settingsSaving;
    /// <summary>
    /// While true, PreferencesChanged returns at once, so writes made by code are not treated as
    /// user edits.
    /// </summary>
    private bool settingsLoading;
    /// <summary>
    /// False after a failed startup read; this disables the startup checkbox and Save and makes
    /// SavePreferences refuse.
    /// </summary>
    private bool settingsStartupReadable;
    /// <summary>
    /// The last stored name and startup flag; the draft is dirty when either differs.
    /// </summary>
    private string settingsSavedName = "";
    private bool settingsSavedStartup;
    private PrinterPickerUi? embeddedPicker;
    private readonly IStartupPreferences startupPreferences;
    private readonly Button homeNavigation = NavigationButton(UiText.Get("S095")), activityNavigation = NavigationButton(UiText.Get("S283")), phonesNavigation = NavigationButton(UiText.Get("S284")), printersNavigation = NavigationButton(UiText.Get("S293")), settingsNavigation = NavigationButton(UiText.Get("S096"));
    private readonly DataGridView historyGrid = Grid(), phonesGrid = Grid();
    private readonly Label phonesSummary = TextLabel("", 10);
    private readonly Button previousPhones = ActionButton(UiText.Get("S092")), nextPhones = ActionButton(UiText.Get("S093")), revokePhone = ActionButton(UiText.Get("S094"));
    private readonly DashboardCharts charts = new();
    private readonly ToolTip tips = new();
    private readonly System.Windows.Forms.Timer qrExpiry = new();
    private DateTimeOffset? qrDeadline;
    private readonly Panel homeScroll;
    private string? historySnapshot, phonesSnapshot;
    private bool phonesBusy;
    /// <summary>
    /// One of "home", "activity", "phones", "printers" or "settings", as passed to Navigate.
    /// </summary>
    private string currentPage = "home";
    private bool previewPending, manualExpanded, exiting, hidingTipShown, initialized, startupMinimized, wasForeground;
    private string? displayedQr;
    /// <summary>
    /// Starts at 11, the size passed to UiFont for the form font; ConfigureDiagnosticViewport
    /// rescales it for the DPI check.
    /// </summary>
    private float diagnosticExpectedFontPoints = 11;

    /// <summary>
    /// Returns its argument unchanged; it marks design-time values at 96 DPI, which auto-scaling
    /// enlarges.
    /// </summary>
    private static int L(int value) => value;
    /// <summary>
    /// Scales a 96-DPI value to the current DPI: at 144 DPI, Px(160) is 240; at 120 DPI, Px(36) is
    /// 45.
    /// </summary>
    private int Px(int value) => (int)Math.Round(value * DeviceDpi / 96d);

    public MainForm(Storage storage, Settings settings, Agent agent, bool minimized, bool diagnosticPreview = false)
    {
        updates = new UiUpdateGate();
        // One handler object holds the form, settings, storage and agent, and most events below
        // route to its methods.
        var handlers = new WindowHandlers { form = this, settings = settings, storage = storage, agent = agent };
        this.storage = storage;
        this.settings = settings;
        this.agent = agent;
        preview = diagnosticPreview;
        // Preview uses an in-memory startup store seeded from settings, so diagnostics never touch
        // the real startup registration.
        if (!preview) startupPreferences = new WindowsStartupPreferences();
        else startupPreferences = new MemoryStartupPreferences(settings.StartWithWindows);
        startupMinimized = minimized;
        qrExpiry.Tick += handlers.ExpireQr;
        pairingApi = new Api(settings);
        var coordinator = new PairingCoordinator(pairingApi, settings, storage);
        pairingFlow = new PairingFlow(coordinator, handlers.HasDeviceToken, handlers.LogPairingRetry, null, true);
        Text = "Remote print - QR inteligente • 1.0.1";
        // Paired with ResumeLayout(false) and PerformAutoScale at the end, so the whole tree is
        // built before any layout or scaling runs.
        SuspendLayout();
        // With a 96 DPI base and Dpi mode, WinForms scales the sizes below by the ratio of the
        // current DPI to 96.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi; Font = UiFont(11); BackColor = Canvas; ForeColor = Ink; DoubleBuffered = true;
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
        Size = new Size(1100, 840); MinimumSize = new Size(840, 600); StartPosition = FormStartPosition.CenterScreen;

        var sidebar = new Panel { Dock = DockStyle.Left, Width = L(196), BackColor = Color.White, Padding = new Padding(L(18)) };
        var brand = new Panel { Dock = DockStyle.Top, Height = L(88) };
        using var brandIcon = new Icon(Icon, L(36), L(36));
        brand.Controls.Add(new PictureBox { Image = brandIcon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(0, L(5), L(36), L(36)) });
        var productName = TextLabel("Remote print", 13, true); productName.Location = new Point(L(44), L(3)); brand.Controls.Add(productName);
        var productDetail = TextLabel("QR INTELIGENTE", 8); productDetail.ForeColor = Muted; productDetail.Location = new Point(L(44), L(29)); brand.Controls.Add(productDetail);
        var navigation = Vertical(); navigation.Dock = DockStyle.Top;
        phonesNavigation.AccessibleName = UiText.Get("S097");
        // The badge uses only the cached device list and is skipped when there is no cache or no
        // phone online.
        phonesNavigation.Paint += (_, e) =>
        {
            if (e.Graphics is null) return;
            if (!pairingApi.TryGetCachedDevices(out var cached, out var _) || cached is null) return;
            int online = cached.OnlineDevices.Count();
            if (online == 0) return;
            using var badge = new SolidBrush(Teal);
            e.Graphics.FillEllipse(badge, phonesNavigation.Width - L(28), L(10), L(18), L(18));
            using var font = UiFont(7, true);
            e.Graphics.DrawString(online.ToString(CultureInfo.CurrentCulture), font, Brushes.White, phonesNavigation.Width - L(25), L(12));
        };
        navigation.Controls.AddRange([homeNavigation, activityNavigation, printersNavigation, settingsNavigation]);

        var status = Vertical(); status.Dock = DockStyle.Bottom; status.Padding = new Padding(0, L(16), 0, 0);
        sidebarStatus.ForeColor = Teal; sidebarPhone.ForeColor = Muted; sidebarPhone.MaximumSize = new Size(L(155), 0);
        var hidingNote = TextLabel(UiText.Get("S098"), 8); hidingNote.ForeColor = Muted;
        status.Controls.AddRange([sidebarStatus, sidebarPhone, hidingNote]);
        // WinForms docks the last-added control first, so status takes the bottom, brand the top,
        // and navigation sits below brand.
        sidebar.Controls.Add(navigation); sidebar.Controls.Add(brand); sidebar.Controls.Add(status);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(L(24), L(20), L(24), L(16)) };
        var pageHeader = new Panel { Dock = DockStyle.Top, Height = L(54) };
        pageHeader.Controls.Add(pageHeading);
        var versionLabel = TextLabel("v1.0.1", 9, true); versionLabel.ForeColor = Muted; versionLabel.Dock = DockStyle.Right; pageHeader.Controls.Add(versionLabel);
        settingsPage = CreateSettingsPage();
        homeScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        body = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = Padding.Empty };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); homeScroll.Controls.Add(body);
        home.Controls.Add(homeScroll);
        // In this add order the transfer notice docks first at the top, the header below it, and
        // the fill pages share the rest; only one page is visible at a time.
        content.Controls.Add(home); content.Controls.Add(activityPage); content.Controls.Add(phonesPage); content.Controls.Add(printersPage); content.Controls.Add(settingsPage); content.Controls.Add(pageHeader); content.Controls.Add(CreateTransferNotice());
        // The sidebar is added last, so it docks left first and the content fills the remaining
        // space.
        Controls.Add(content); Controls.Add(sidebar);

        state.ForeColor = Teal; state.Margin = new Padding(0, 0, 0, L(10));
        body.Controls.Add(state);

        // Two columns: the printer card takes the remaining width and the pairing card a fixed
        // L(308).
        heroRow = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, L(12)) };
        heroRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        heroRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, L(308)));
        printerCard = new Card { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(L(20)), Margin = new Padding(0, 0, L(12), 0) };
        var printerBody = Vertical(); printerBody.Dock = DockStyle.Top;
        var printerState = TextLabel(UiText.Get("S285"), 9, true); printerState.ForeColor = Muted;
        var printerMark = new PrinterIllustration { Size = new Size(L(64), L(64)), Margin = new Padding(0, 0, 0, L(2)) };
        var printerChange = ActionButton(UiText.Get("S100"), true);
        savedPrinterNotice.ForeColor = Teal; savedPrinterNotice.Visible = false;
        printerBody.Controls.AddRange([printerState, printerMark, printerName, printerDetail, printerChange, savedPrinterNotice]);
        // The label fitter keeps references to the cards and refits the printer labels whenever
        // the printer body is resized.
        printerCard.Controls.Add(printerBody); cards = new CardLabelFitter { printerBody = printerBody, body = body, heroRow = heroRow, printerCard = printerCard, handlers = handlers }; printerBody.Resize += cards.FitPrinterLabels;

        pairingCard = new Card { Dock = DockStyle.Fill, AutoSize = true, MinimumSize = new Size(0, L(340)), Padding = new Padding(L(18)), Margin = Padding.Empty };
        var details = Vertical(); details.Dock = DockStyle.Top;
        // The QR starts at L(272), which the DPI diagnostic expects to equal Px(272) after
        // scaling.
        qr.Size = new Size(L(272), L(272)); qr.Margin = new Padding(0, 0, 0, L(6)); qr.AccessibleName = UiText.Get("S286");
        pairingDetail.ForeColor = Muted; manualCode.ForeColor = Ink; manualCode.Font = UiFont(18, true); manualValidity.ForeColor = Muted;
        var accessHint = TextLabel(UiText.Get("S101"), 8); accessHint.ForeColor = Muted;
        manualCode.AccessibleName = UiText.Get("S085"); copyManualCode.AccessibleName = UiText.Get("O001");
        details.Controls.AddRange([pairingTitle, pairingDetail, phoneRequest, manual, manualCode, copyManualCode, qr, manualValidity, accessHint, pair]);
        pairingCard.Controls.Add(details);
        heroRow.Controls.Add(printerCard, 0, 0); heroRow.Controls.Add(pairingCard, 1, 0); body.Controls.Add(heroRow);
        cards.details = details; cards.accessHint = accessHint; details.Resize += cards.FitPairingLabels;
        body.Resize += OnBodyResize;
        DpiChanged += OnDpiChanged;
        charts.Dock = DockStyle.Bottom; charts.Height = L(234); charts.Margin = new Padding(0, 0, 0, L(12));
        var clear = ActionButton(UiText.Get("S287")); var clearNote = TextLabel(UiText.Get("S102"), 9); clearNote.ForeColor = Muted;
        body.Controls.Add(InfoCard(UiText.Get("S288"), activity, clearNote, clear, document: true));
        var controls = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Margin = new Padding(0, L(2), 0, L(6)) };
        controls.Controls.Add(pause); controls.Visible = false; body.Controls.Add(controls);
        footer.ForeColor = Muted; footer.MaximumSize = new Size(L(680), 0); body.Controls.Add(footer);
        // Caps each page's non-grid children at the page width minus L(24), and never below 300,
        // so auto-sized labels wrap; at 96 DPI an 800-pixel page gives 776. The printer and
        // settings pages also leave table layouts unbounded.
        EventHandler fitPages = (_, _) =>
        {
            footer.MaximumSize = new Size(Math.Max(300, body.ClientSize.Width - L(24)), 0);
            foreach (Control c in activityPage.Controls)
                if (c is not DataGridView) c.MaximumSize = new Size(Math.Max(300, activityPage.ClientSize.Width - L(24)), 0);
            foreach (Control c in phonesPage.Controls)
                if (c is not DataGridView) c.MaximumSize = new Size(Math.Max(300, phonesPage.ClientSize.Width - L(24)), 0);
            foreach (Control c in printersPage.Controls)
                if (c is not DataGridView and not TableLayoutPanel) c.MaximumSize = new Size(Math.Max(300, printersPage.ClientSize.Width - L(24)), 0);
            foreach (Control c in settingsPage.Controls)
                if (c is not DataGridView and not TableLayoutPanel) c.MaximumSize = new Size(Math.Max(300, settingsPage.ClientSize.Width - L(24)), 0);
        };
        body.Resize += fitPages; activityPage.Resize += fitPages; phonesPage.Resize += fitPages; printersPage.Resize += fitPages; settingsPage.Resize += fitPages;
        // Each body child is placed in its own row, in the order it was added.
        for (int i = 0; i < body.Controls.Count; i++) body.SetCellPosition(body.Controls[i], new TableLayoutPanelCellPosition(0, i));

        historyGrid.ReadOnly = true;
        AddLeadingIcon(historyGrid, RowIcon.Document);
        historyGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiText.Get("S103"), Width = L(160) });
        historyGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiText.Get("S104"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        historyGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiText.Get("S105"), Width = L(210) });
        // The icon column is shown second on the history grid, beside the document column, as the
        // DPI diagnostic checks.
        historyGrid.Columns[0].DisplayIndex = 1;
        historyGrid.CellPainting += PaintStatusPill;
        historyGrid.CellDoubleClick += handlers.HistoryCellDoubleClick; historyGrid.KeyDown += handlers.HistoryKeyDown;
        var activityIntro = TextLabel(UiText.Get("S109"), 10); activityIntro.ForeColor = Muted; activityIntro.AutoSize = false; activityIntro.Height = L(65); activityIntro.Dock = DockStyle.Top;
        activityPage.Controls.Add(historyGrid); activityPage.Controls.Add(charts); activityPage.Controls.Add(activityIntro);

        phonesGrid.ReadOnly = true;
        AddLeadingIcon(phonesGrid, RowIcon.Phone);
        phonesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiText.Get("S110"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        phonesGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = UiText.Get("S289"), Width = L(170) });
        var phoneTooling = Vertical(); phoneTooling.Dock = DockStyle.Top;
        phonesSummary.MaximumSize = new Size(L(630), 0); phonesSummary.ForeColor = Muted;
        var phoneActions = new FlowLayoutPanel { AutoSize = true };
        var addPhone = ActionButton(UiText.Get("S080"), true); var clearPhones = ActionButton(UiText.Get("S111")); var resetAccess = ActionButton(UiText.Get("S112")); resetAccess.Click += async (_, _) => await Disconnect();
        phoneActions.Controls.AddRange([addPhone, clearPhones, resetAccess]); phoneTooling.Controls.AddRange([phonesSummary, phoneActions]);
        var phonePaging = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        phonePaging.Controls.AddRange([previousPhones, nextPhones, revokePhone]);
        phonesPage.Controls.Add(phonesGrid); phonesPage.Controls.Add(phonePaging); phonesPage.Controls.Add(phoneTooling);
        var printerChoice = ActionButton(UiText.Get("S100"), true); printerChoice.Click += handlers.OpenPrinterDialog;
        var lanFound = TextLabel("", 10); lanFound.ForeColor = Muted; printersPage.AutoScroll = true;
        var printerTools = Vertical(); printerTools.Dock = DockStyle.Top; printerTools.Controls.AddRange([printerChoice, lanFound]);
        printersPage.Controls.Add(new LanPrinterPanel(storage, settings, () => agent.PrinterList.ToArray(), found => lanFound.Text = LanText.Get("L015") + ". " + LanText.Format("L016", found), preview)); printersPage.Controls.Add(printerTools);
        previousPhones.Click += handlers.PreviousPhones;
        nextPhones.Click += handlers.NextPhones;
        // After a Yes in the warning box, each phone is revoked in turn inside RunUi.
        clearPhones.Click += async (_, _) => { if (MessageBox.Show(this, UiText.Get("S126"), UiText.Get("S111"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) await RunUi(async () => { foreach (var phone in agent.Phones) await agent.RevokePhone(phone.Id); }); };
        addPhone.Click += handlers.ConnectAnotherPhone;
        revokePhone.Click += handlers.RevokePhone;

        // Navigate("home") runs after the click handlers are wired and sets the starting page.
        homeNavigation.Click += (_, _) => Navigate("home"); activityNavigation.Click += (_, _) => Navigate("activity"); phonesNavigation.Click += (_, _) => Navigate("phones"); printersNavigation.Click += (_, _) => Navigate("printers"); settingsNavigation.Click += (_, _) => Navigate("settings"); Navigate("home");

        var menu = new ContextMenuStrip();
        menu.Items.Add(UiText.Get("S291") + "Remote print - QR inteligente", null, handlers.OpenPrinterDialog);
        menu.Items.Add(UiText.Get("S114"), null, handlers.OpenWindow);
        menu.Items.Add(UiText.Get("S067"), null, handlers.Exit);
        tray = new NotifyIcon
        {
            Icon = Icon,
            Text = "Remote print - QR inteligente",
            Visible = !preview,
            ContextMenuStrip = menu
        };
        tray.DoubleClick += handlers.TrayOpenWindow;
        pair.Click += handlers.RetryPair;
        manual.LinkClicked += handlers.ToggleManual;
        copyManualCode.Click += handlers.CopyManualCode;
        pause.Click += handlers.PauseClick;
        printerChange.Click += handlers.OpenPrinterDialog;
        clear.Click += (_, _) => storage.ClearCache(); activity.Click += handlers.ActivityClick;
        agent.Changed += AgentChanged;
        pairingFlow.Changed += PairingChanged; pairingFlow.Completed += PairingCompleted;
        VisibleChanged += handlers.VisibilityChanged;
        Resize += handlers.VisibilityChanged;
        Load += handlers.FitToMonitor;
        DpiChanged += handlers.DpiChanged;
        Shown += (_, _) =>
        {
            // Preview accepts only "settings", "activity" or "phones" from the environment
            // variable; any other value opens home. Outside preview, an optional idle value in
            // seconds, parsed with the invariant culture, starts a one-shot timer that exits the
            // app; "2.5" gives 2500 ms, with 1 ms as the minimum.
            if (preview) { Navigate(Environment.GetEnvironmentVariable("REMOTE_PRINT_UI_PAGE") switch { "settings" => "settings", "activity" => "activity", "phones" => "phones", _ => "home" }); return; }
            if (Environment.GetEnvironmentVariable("MY_PRINT_UI_IDLE_SECONDS") is { Length: > 0 } idleText && double.TryParse(idleText, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)) { System.Windows.Forms.Timer quit = new() { Interval = Math.Max(1, (int)(seconds * 1000)) }; quit.Tick += (_, _) => { quit.Stop(); Application.Exit(); }; quit.Start(); }
        };
        FormClosing += handlers.HideOnClosing;
        FormClosed += handlers.ReleaseOnClosed;
        // Auto-scaling is applied once, after the full tree exists.
        ResumeLayout(false); PerformAutoScale();
    }
    /// <summary>
    /// The minimum size is Px(840) by Px(600), reduced to the working area minus 40 and 50 pixels
    /// but not below 320 by 240; on a 96 DPI screen with an 800 by 600 working area that gives 760
    /// by 550. The window is only shrunk to fit in the Normal state.
    /// </summary>
    private void FitToMonitor()
    {
        Rectangle work = Screen.FromControl(this).WorkingArea;
        MinimumSize = new Size(Math.Min(Px(840), Math.Max(320, work.Width - 40)), Math.Min(Px(600), Math.Max(240, work.Height - 50)));
        if (WindowState == FormWindowState.Normal && (Width > work.Width || Height > work.Height)) Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
    }
}
