/*
 * Builds and runs the main window of a lyric-video tool. It has a session history pane, a lyrics
 * editor, and a settings column that gathers song, audio, overlay and output choices into a
 * RenderRequest. Each action passes its checks in a fixed order (license, timed lyrics, automatic
 * AI timing if needed, input validation) before handing work to LocalAiService, LyricVideoRenderer
 * or PreviewForm. Shared flags (_aiContentReady, _isRendering, _isGeneratingAi and the two
 * cancellation sources) decide which buttons are enabled and whether loading, saving or starting a
 * new song is allowed. Lyrics live as plain text in the editor and are re-parsed into
 * TimedLyricLine arrays whenever timing is checked, saved or rendered, and history changes are
 * written through SessionStore right after each edit of the in-memory list.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WorshipMaker;

/// <summary>
/// All mutable state lives in this form's instance fields. The nested control classes only paint
/// and lay themselves out, reaching back only to the static palette and the static frame-drawing
/// helpers.
/// </summary>
public class Form1 : Form
{
    /// <summary>
    /// The three timing offsets stay at zero and are passed unchanged into both RenderRequest and
    /// RenderSession, so no control on this form changes them.
    /// </summary>
    private const double DefaultLyricLeadSeconds = 0;
    private const double DefaultLeadingDelaySeconds = 0;
    private const double DefaultTrailingDelaySeconds = 0;
    /// <summary>
    /// Starting lyric size. NewSong resets to it, and it lies inside the 34 to 96 range given to
    /// _fontSizeInput, so assigning it as Value cannot throw.
    /// </summary>
    private const int DefaultFontSize = 60;
    /// <summary>
    /// Handed to the renderer and the preview as the song length to use when the audio length
    /// cannot be read. PreviewButton_Click falls back to it when GetAudioDurationAsync returns
    /// null.
    /// </summary>
    private static readonly TimeSpan DefaultFallbackDuration = TimeSpan.FromMinutes(4);

    /// <summary>
    /// Shared palette. Entries marked internal are visible to other types in the assembly. The
    /// private ones are used by this form, its nested controls and the static drawing helpers.
    /// </summary>
    internal static readonly Color AppBackground = Color.FromArgb(5, 15, 27);
    private static readonly Color Surface = Color.FromArgb(246, 225, 183);
    private static readonly Color SurfaceMuted = Color.FromArgb(236, 211, 164);
    private static readonly Color Ink = Color.FromArgb(17, 15, 12);
    private static readonly Color TextPrimary = Color.FromArgb(244, 205, 128);
    internal static readonly Color TextMuted = Color.FromArgb(212, 180, 126);
    private static readonly Color ParchmentText = Color.FromArgb(28, 20, 12);
    internal static readonly Color DarkPanel = Color.FromArgb(16, 25, 34);
    private static readonly Color DarkPanelAlt = Color.FromArgb(20, 30, 40);
    internal static readonly Color Gold = Color.FromArgb(190, 133, 49);
    internal static readonly Color GoldLight = Color.FromArgb(250, 212, 139);
    private static readonly Color GoldDark = Color.FromArgb(86, 54, 20);
    internal static readonly Color Primary = Color.FromArgb(150, 101, 34);
    private static readonly Color PrimaryHover = Color.FromArgb(179, 124, 44);
    internal static readonly Color Secondary = Color.FromArgb(19, 32, 45);
    private static readonly Color SecondaryHover = Color.FromArgb(28, 45, 61);
    private static readonly Color Danger = Color.FromArgb(93, 25, 23);
    private static readonly Color DangerHover = Color.FromArgb(125, 35, 31);

    /// <summary>
    /// One tooltip instance serves every control. StyleButton and the settings builders register
    /// text on it, and the delays are in milliseconds. ShowAlways lets tips appear even when the
    /// form is not the active window.
    /// </summary>
    private readonly ToolTip _toolTip = new()
    {
        AutoPopDelay = 9000,
        InitialDelay = 350,
        ReshowDelay = 120,
        ShowAlways = true
    };

    /// <summary>
    /// Root grid with three rows: header, working area and license bar. Controls are added without
    /// cell positions, so each lands in the next free row, and BuildInterface must add them in
    /// exactly that order.
    /// </summary>
    private readonly TableLayoutPanel _appRoot = new();
    /// <summary>
    /// Three-column working area holding the sessions, lyrics and settings columns.
    /// ApplySessionsPaneWidth rewrites its column styles whenever the sessions pane collapses or
    /// expands.
    /// </summary>
    private readonly TableLayoutPanel _shell = new();
    /// <summary>
    /// Holds both the full sessions panel and the collapsed rail, each docked Fill on top of the
    /// other. ToggleSessionsPane decides which one is visible.
    /// </summary>
    private readonly Panel _sessionsHost = new();
    private readonly OrnateTableLayoutPanel _sessionsPanel = new();
    private readonly Panel _sessionsCollapsedRail = new();
    private readonly TableLayoutPanel _sessionsHeader = new();
    private readonly SessionListBox _sessionsListBox = new();
    private readonly TextBox _sessionSearchTextBox = new();
    private readonly Button _toggleSessionsButton = new();
    private readonly Label _collapsedExpandButton = new();
    private readonly Label _sessionsHeaderLabel = new();
    private readonly VerticalRailLabel _sessionsCollapsedLabel = new();
    private readonly Button _loadSessionButton = new();
    private readonly Button _deleteSessionButton = new();
    private readonly TableLayoutPanel _sessionActionsPanel = new();
    private readonly TextBox _songTitleTextBox = new();
    private readonly TextBox _audioPathTextBox = new();
    private readonly TextBox _outputPathTextBox = new();
    private readonly TextBox _backgroundImagePathTextBox = new();
    private readonly ParchmentTextBox _lyricsTextBox = new();
    private readonly NumericUpDown _fontSizeInput = new();
    private readonly ComboBox _resolutionComboBox = new();
    private readonly ComboBox _clipLengthComboBox = new();
    private readonly ComboBox _frameRateComboBox = new();
    private readonly CheckBox _cloudsOverlayCheckBox = new();
    private readonly CheckBox _sparklesOverlayCheckBox = new();
    private readonly CheckBox _karaokeAudioCheckBox = new();
    private readonly Button _aiSyncLyricsButton = new();
    private readonly TextBox _youtubeDescriptionTextBox = new();
    private readonly TextBox _youtubeTagsTextBox = new();
    private readonly TableLayoutPanel _metadataProgressPanel = new();
    private readonly ProgressBar _metadataProgressBar = new();
    private readonly ProgressBar _progressBar = new();
    private readonly Label _licenseBannerLabel = new();
    private readonly Button _activateLicenseButton = new();
    private readonly Label _statusLabel = new();
    private readonly Button _saveSongButton = new();
    private readonly Button _purchaseButton = new();
    private readonly Button _newSongButton = new();
    private readonly Button _previewButton = new();
    private readonly Button _renderButton = new();
    private readonly Button _cancelButton = new();

    /// <summary>
    /// In-memory copy of the saved history, replaced wholesale by LoadSessions. Every add or remove
    /// below is followed by SessionStore.Save with the whole list and then RefreshSessionList, so
    /// the list on screen and the stored copy stay in step.
    /// </summary>
    private List<RenderSession> _sessions = [];
    /// <summary>
    /// Set only inside RenderButton_Click, for the duration of one render. The Cancel handler
    /// signals it through a null-conditional call, so pressing Cancel while it is null does nothing
    /// to it.
    /// </summary>
    private CancellationTokenSource? _renderCancellation;
    /// <summary>
    /// Shared by both AI paths, the full generation in AiSyncLyricsButton_Click and the timing-only
    /// run in EnsureAiLyricsReadyAsync. Only one can run at a time, because the busy state disables
    /// the Generate, Preview and Render buttons.
    /// </summary>
    private CancellationTokenSource? _aiCancellation;
    /// <summary>
    /// Container created in InitializeComponent and disposed in Dispose.
    /// </summary>
    private IContainer? components;
    /// <summary>
    /// Time of the last progress repaint, read by OnRenderProgress to throttle updates. MinValue
    /// makes the first report always pass.
    /// </summary>
    private DateTime _lastProgressUiUpdateUtc = DateTime.MinValue;
    private bool _sessionsCollapsed;
    private bool _trialExpired;
    /// <summary>
    /// True once a full AI pass has finished, or a loaded session's lyrics already had usable
    /// timing. Title or audio edits clear it through MarkAiContentStale, while preview and render
    /// also accept typed lyrics that carry valid timestamps without it.
    /// </summary>
    private bool _aiContentReady;
    /// <summary>
    /// While set, text changes made by code neither clear _aiContentReady nor refresh the buttons.
    /// It is raised around programmatic lyric rewrites and session loading.
    /// </summary>
    private bool _suppressAiContentInvalidation;
    /// <summary>
    /// Either this flag or _isGeneratingAi makes the form busy in UpdateWorkflowButtons. While
    /// busy, Generate, Preview and Render are disabled and Cancel is enabled.
    /// </summary>
    private bool _isRendering;
    private bool _isGeneratingAi;

    public Form1()
    {
        // Runs first because it creates the components container and sets size, title and window
        // state before any controls are built.
        InitializeComponent();
        ApplyAppIcon();
        // During construction the window handle normally does not exist yet, so this call returns
        // early. OnHandleCreated applies the style once the handle is created.
        ApplyNativeTitleBarStyle();
        BuildInterface();
        AppCursors.ApplyHighVisibilityArrow(this);
        // Loads history only after the list box and the search box exist, because
        // RefreshSessionList reads the filter text and fills the list.
        LoadSessions();
        UpdateDefaultOutputPath();
        // The license refresh or trial start waits until the window is first shown, so its network
        // calls do not delay building the window. Refresh failures are caught inside
        // InitializeLicenseAsync and reported in the status label.
        Shown += async (_, _) => await InitializeLicenseAsync();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The DWM attributes belong to a specific window handle, so they are applied again each
        // time a handle is created, including when WinForms recreates one.
        ApplyNativeTitleBarStyle();
    }

    private void ApplyAppIcon()
    {
        try
        {
            // Takes the icon associated with the running executable.
            using var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (icon is not null)
            {
                // Cloned because the extracted icon is disposed when the using scope ends, while
                // the form keeps its own copy.
                Icon = (Icon)icon.Clone();
            }
        }
        catch
        {
            // A missing icon should never block the app.
        }
    }

    private void BuildInterface()
    {
        // Form-level font and colors are set first, so child controls created below inherit them
        // unless they set their own.
        BackColor = AppBackground;
        Font = new Font("Georgia", 10F);
        Padding = new Padding(8);

        _appRoot.Dock = DockStyle.Fill;
        _appRoot.ColumnCount = 1;
        _appRoot.RowCount = 3;
        _appRoot.BackColor = AppBackground;
        // The header row and the license row size to their content, and the working area takes all
        // remaining height.
        _appRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _appRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _appRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(_appRoot);

        var header = new OrnateTableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = DarkPanel,
            Margin = new Padding(0, 0, 0, 8),
            Padding = new Padding(18, 12, 18, 12)
        };
        // The brand block stretches to fill the header, while the actions column takes only the
        // width its buttons need.
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _appRoot.Controls.Add(header);

        var brandPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0)
        };
        header.Controls.Add(brandPanel, 0, 0);

        var logoSeal = new LogoSeal
        {
            Width = 68,
            Height = 68,
            BackColor = DarkPanel,
            Margin = new Padding(10, 4, 18, 0)
        };
        brandPanel.Controls.Add(logoSeal);

        var brandTextPanel = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0, 4, 20, 0)
        };
        brandPanel.Controls.Add(brandTextPanel);

        var titleLabel = new Label
        {
            Text = "WORSHIP MAKER",
            AutoSize = true,
            Font = new Font("Georgia", 23F, FontStyle.Regular),
            ForeColor = GoldLight,
            Margin = new Padding(0, 0, 0, 2)
        };
        brandTextPanel.Controls.Add(titleLabel);

        var subtitleLabel = new Label
        {
            Text = "CREATE  -  INSPIRE  -  SHARE",
            AutoSize = true,
            Font = new Font("Georgia", 10F, FontStyle.Regular),
            ForeColor = GoldLight,
            Margin = new Padding(16, 0, 0, 0)
        };
        brandTextPanel.Controls.Add(subtitleLabel);

        // One-pixel-wide panel used as a vertical gold divider between the brand text and the
        // tagline.
        brandPanel.Controls.Add(new Panel
        {
            Width = 1,
            Height = 56,
            BackColor = Gold,
            Margin = new Padding(14, 10, 16, 0)
        });

        brandPanel.Controls.Add(new Label
        {
            Text = "Create a simple lyric video with a looping\r\nanimated worship background.",
            AutoSize = true,
            Font = new Font("Georgia", 10F),
            ForeColor = TextMuted,
            Margin = new Padding(22, 22, 0, 0)
        });

        var actionsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0)
        };
        header.Controls.Add(actionsPanel, 1, 0);

        _saveSongButton.Text = "Save Song";
        _saveSongButton.Width = 170;
        _saveSongButton.Height = 52;
        _saveSongButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Saves the setup to history without clearing the form. NewSong, by contrast, saves and
        // then resets.
        _saveSongButton.Click += (_, _) => SaveCurrentSong();
        StyleButton(_saveSongButton, ButtonKind.Secondary, "Save the current song setup to history so you can reopen it later.");
        actionsPanel.Controls.Add(_saveSongButton);

        _purchaseButton.Text = "Purchase";
        _purchaseButton.Width = 170;
        _purchaseButton.Height = 52;
        _purchaseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Hidden at first. UpdateLicenseUi shows it whenever
        // LicenseService.ShouldShowPurchaseButton returns true for the stored license.
        _purchaseButton.Visible = false;
        _purchaseButton.Click += (_, _) => ShowPurchaseFlow();
        StyleButton(_purchaseButton, ButtonKind.Secondary, "Purchase Worship Maker and activate this device.");
        actionsPanel.Controls.Add(_purchaseButton);

        _newSongButton.Text = "New Song";
        _newSongButton.Width = 170;
        _newSongButton.Height = 52;
        _newSongButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _newSongButton.Click += (_, _) => NewSong();
        StyleButton(_newSongButton, ButtonKind.Secondary, "Save the current setup to history and start a new song.");
        actionsPanel.Controls.Add(_newSongButton);

        _shell.Dock = DockStyle.Fill;
        _shell.ColumnCount = 3;
        _shell.RowCount = 1;
        // Initial split is 24/38/38 percent. After the first collapse and expand,
        // ApplySessionsPaneWidth uses 20/30/50 instead.
        _shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24F));
        _shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
        _shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
        _shell.BackColor = Color.Transparent;
        _appRoot.Controls.Add(_shell);

        _sessionsHost.Dock = DockStyle.Fill;
        // The panel and the rail are both added to the same host and docked Fill. Only one is
        // visible at a time.
        _sessionsHost.Controls.Add(BuildSessionsPanel());
        _sessionsHost.Controls.Add(BuildCollapsedSessionsRail());
        _shell.Controls.Add(_sessionsHost, 0, 0);

        var leftPanel = BuildLyricsPanel();
        _shell.Controls.Add(leftPanel, 1, 0);

        var rightStack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Color.Transparent,
            Padding = new Padding(8, 0, 0, 0)
        };
        // The settings row takes all spare height and scrolls inside WideScrollHost. The status
        // and action rows keep their natural size below it.
        rightStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        rightStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rightStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _shell.Controls.Add(rightStack, 2, 0);

        var settingsPanel = BuildSettingsPanel();
        // Added without a cell position, so the settings, status and action rows fill rows 0, 1
        // and 2 in call order.
        rightStack.Controls.Add(settingsPanel);

        var statusPanel = new OrnateTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = DarkPanel,
            Padding = new Padding(14, 10, 14, 10),
            Margin = new Padding(0, 10, 0, 0)
        };
        statusPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        statusPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rightStack.Controls.Add(statusPanel);

        _progressBar.Dock = DockStyle.Top;
        _progressBar.Height = 18;
        statusPanel.Controls.Add(_progressBar);

        _statusLabel.Text = "Ready. FFmpeg is required for export.";
        _statusLabel.AutoSize = true;
        _statusLabel.ForeColor = GoldLight;
        _statusLabel.Font = new Font("Georgia", 9.2F);
        _statusLabel.Margin = new Padding(0, 6, 0, 0);
        statusPanel.Controls.Add(_statusLabel);

        var actionRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 14, 0, 0)
        };
        rightStack.Controls.Add(actionRow);

        _aiSyncLyricsButton.Text = "Generate AI Content";
        _aiSyncLyricsButton.Width = 180;
        _aiSyncLyricsButton.Height = 38;
        _aiSyncLyricsButton.Click += AiSyncLyricsButton_Click;
        StyleButton(_aiSyncLyricsButton, ButtonKind.Secondary, "Generate lyric timing with Whisper and create description and tags.");
        actionRow.Controls.Add(_aiSyncLyricsButton);

        _previewButton.Text = "Preview";
        _previewButton.Width = 110;
        _previewButton.Height = 38;
        _previewButton.Click += PreviewButton_Click;
        StyleButton(_previewButton, ButtonKind.Secondary, "Open a live preview using the current song, lyrics, timing, background, and overlays.");
        actionRow.Controls.Add(_previewButton);

        _renderButton.Text = "Render Video";
        _renderButton.Width = 140;
        _renderButton.Height = 38;
        _renderButton.Click += RenderButton_Click;
        StyleButton(_renderButton, ButtonKind.Primary, "Export the final MP4 lyric video.");
        actionRow.Controls.Add(_renderButton);

        _cancelButton.Text = "Cancel";
        _cancelButton.Width = 100;
        _cancelButton.Height = 38;
        // Stays disabled until SetRenderingState or SetAiState marks the form busy, and
        // UpdateWorkflowButtons disables it again when the work ends.
        _cancelButton.Enabled = false;
        _cancelButton.Visible = true;
        // One Cancel button serves both kinds of work by signalling whichever cancellation source
        // is live. The running handler's OperationCanceledException branch then reports the
        // outcome, and its finally block clears state. The button disables itself at once so a
        // second click cannot be sent.
        _cancelButton.Click += (_, _) =>
        {
            _statusLabel.Text = "Cancelling...";
            _cancelButton.Enabled = false;
            _renderCancellation?.Cancel();
            _aiCancellation?.Cancel();
        };
        StyleButton(_cancelButton, ButtonKind.Danger, "Cancel the video render that is currently running.");
        actionRow.Controls.Add(_cancelButton);

        // Added last so the license bar lands in the third row of _appRoot.
        _appRoot.Controls.Add(BuildBottomLicenseBar());
        // Hooked up only after every control, including the lyrics editor with its sample text,
        // has its initial value, so building the window never counts as a user edit.
        RegisterAiContentInvalidationHandlers();
        // First enablement pass. The sample lyrics carry no timestamps, so Preview and Render
        // start disabled while Generate is enabled.
        UpdateWorkflowButtons();
    }

    /// <summary>
    /// Header seal drawn entirely in code: a ring of spoke lines, a filled circle with a dark
    /// border, and a cross of two thick light strokes. All sizes scale with the control, inset 5
    /// pixels from each edge.
    /// </summary>
    private sealed class LogoSeal : Control
    {
        public LogoSeal()
        {
            // User painting with double buffering avoids flicker, and ResizeRedraw repaints the
            // whole seal whenever its size changes.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = DarkPanel;
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // Clearing to the panel color replaces the default background painting, so antialiased
            // edges blend into the dark header.
            pevent.Graphics.Clear(DarkPanel);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            var rect = ClientRectangle;
            rect.Inflate(-5, -5);
            using var border = new Pen(GoldDark, 2F);
            using var inner = new Pen(Gold, 1F);
            using var pillar = new Pen(GoldLight, 4F);
            using var brush = new SolidBrush(Color.FromArgb(9, 18, 28));

            var center = new PointF(rect.Left + rect.Width / 2F, rect.Top + rect.Height / 2F);
            var radius = Math.Min(rect.Width, rect.Height) / 2F;
            // 48 spokes, one every 7.5 degrees. Even spokes run from 74% to 100% of the radius and
            // odd ones stop at 90%, alternating long and short.
            for (var i = 0; i < 48; i++)
            {
                var angle = i * Math.PI * 2 / 48;
                var innerRadius = radius * 0.74F;
                var outerRadius = i % 2 == 0 ? radius : radius * 0.9F;
                e.Graphics.DrawLine(inner,
                    center.X + (float)Math.Cos(angle) * innerRadius,
                    center.Y + (float)Math.Sin(angle) * innerRadius,
                    center.X + (float)Math.Cos(angle) * outerRadius,
                    center.Y + (float)Math.Sin(angle) * outerRadius);
            }

            // The circle is filled and outlined after the spokes, so it is painted on top of them.
            e.Graphics.FillEllipse(brush, rect);
            e.Graphics.DrawEllipse(border, rect);
            // The vertical bar spans 48% of the radius above and below the center. The crossbar
            // drawn next sits 12% of the radius above center and reaches 34% of the radius to each
            // side.
            e.Graphics.DrawLine(pillar, center.X, center.Y - radius * 0.48F, center.X, center.Y + radius * 0.48F);
            e.Graphics.DrawLine(pillar, center.X - radius * 0.34F, center.Y - radius * 0.12F, center.X + radius * 0.34F, center.Y - radius * 0.12F);
        }
    }

    /// <summary>
    /// Builds the strip below the working area with the license text and a single action button.
    /// UpdateLicenseUi is called before returning, so the strip shows the stored license state
    /// before the first refresh runs.
    /// </summary>
    private Control BuildBottomLicenseBar()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 10, 0, 0)
        };

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = DarkPanel,
            Padding = new Padding(12, 6, 12, 6),
            Margin = new Padding(0)
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _licenseBannerLabel.AutoSize = true;
        _licenseBannerLabel.Dock = DockStyle.Fill;
        _licenseBannerLabel.Font = new Font("Georgia", 8.6F);
        _licenseBannerLabel.ForeColor = TextMuted;
        _licenseBannerLabel.Margin = new Padding(0, 4, 8, 0);
        panel.Controls.Add(_licenseBannerLabel, 0, 0);

        _activateLicenseButton.Text = "Start Trial";
        _activateLicenseButton.Width = 82;
        _activateLicenseButton.Height = 24;
        _activateLicenseButton.Click += (_, _) => ShowLicenseActivation();
        StyleButton(_activateLicenseButton, ButtonKind.Primary, "Start or refresh the 30-day trial for this device.");
        // Set after StyleButton because StyleButton assigns its own larger bold font.
        _activateLicenseButton.Font = new Font("Georgia", 8F, FontStyle.Bold);
        panel.Controls.Add(_activateLicenseButton, 1, 0);

        root.Controls.Add(panel);
        UpdateLicenseUi();
        return root;
    }

    private Control BuildSessionsPanel()
    {
        // Four rows: header, search, list and actions. SetSessionsRowVisibility fixes their exact
        // sizes, and only the list row stretches.
        _sessionsPanel.Dock = DockStyle.Fill;
        _sessionsPanel.ColumnCount = 1;
        _sessionsPanel.RowCount = 4;
        _sessionsPanel.BackColor = DarkPanel;
        _sessionsPanel.Padding = new Padding(12);
        _sessionsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _sessionsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _sessionsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _sessionsPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        SetSessionsRowVisibility();

        _sessionsHeader.Dock = DockStyle.Top;
        _sessionsHeader.ColumnCount = 3;
        _sessionsHeader.RowCount = 1;
        _sessionsHeader.Margin = new Padding(0, 0, 0, 10);
        _sessionsHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40F));
        _sessionsHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _sessionsHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42F));
        _sessionsHeader.Controls.Add(new Label
        {
            Text = "☰",
            Dock = DockStyle.Fill,
            Font = new Font("Georgia", 14F, FontStyle.Bold),
            ForeColor = TextPrimary,
            TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(0)
        }, 0, 0);
        _sessionsHeaderLabel.Text = "SESSIONS";
        _sessionsHeaderLabel.Dock = DockStyle.Fill;
        _sessionsHeaderLabel.Font = new Font("Georgia", 10F, FontStyle.Bold);
        _sessionsHeaderLabel.ForeColor = TextPrimary;
        _sessionsHeaderLabel.TextAlign = ContentAlignment.MiddleCenter;
        _sessionsHeaderLabel.Padding = new Padding(0, 1, 0, 0);
        _sessionsHeader.Controls.Add(_sessionsHeaderLabel, 1, 0);

        // The arrow points the way the pane moves on the next click.
        _toggleSessionsButton.Text = _sessionsCollapsed ? ">" : "<";
        _toggleSessionsButton.Dock = DockStyle.Fill;
        _toggleSessionsButton.Height = 38;
        _toggleSessionsButton.Click += (_, _) => ToggleSessionsPane();
        StyleButton(_toggleSessionsButton, ButtonKind.Secondary, "Collapse or expand the sessions pane.");
        _toggleSessionsButton.Font = new Font("Georgia", 14F, FontStyle.Bold);
        // StyleButton always registers a tooltip, and this call removes it again for the toggle
        // button.
        _toolTip.SetToolTip(_toggleSessionsButton, string.Empty);
        _sessionsHeader.Controls.Add(_toggleSessionsButton, 2, 0);
        _sessionsPanel.Controls.Add(_sessionsHeader);

        // Starts hidden, and ToggleSessionsPane keeps it hidden. Expanding from the collapsed
        // state goes through the rail's own arrow label.
        _collapsedExpandButton.Text = ">";
        _collapsedExpandButton.Dock = DockStyle.Fill;
        _collapsedExpandButton.Font = new Font("Georgia", 18F, FontStyle.Bold);
        _collapsedExpandButton.ForeColor = Color.White;
        _collapsedExpandButton.BackColor = Secondary;
        _collapsedExpandButton.TextAlign = ContentAlignment.MiddleCenter;
        _collapsedExpandButton.Margin = new Padding(4, 0, 4, 0);
        _collapsedExpandButton.Cursor = Cursors.Hand;
        _collapsedExpandButton.Visible = false;
        _collapsedExpandButton.Click += (_, _) => ToggleSessionsPane();
        // Draws a one-pixel gold border. Width and height are reduced by one because DrawRectangle
        // covers one pixel beyond the given size on the right and bottom.
        _collapsedExpandButton.Paint += (_, e) =>
        {
            var rect = _collapsedExpandButton.ClientRectangle;
            rect.Width -= 1;
            rect.Height -= 1;
            using var pen = new Pen(Gold, 1F);
            e.Graphics.DrawRectangle(pen, rect);
        };
        _sessionsPanel.Controls.Add(_collapsedExpandButton, 0, 0);

        var searchRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            Height = 34,
            Margin = new Padding(0, 0, 0, 8)
        };
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34F));

        _sessionSearchTextBox.Dock = DockStyle.Fill;
        _toolTip.SetToolTip(_sessionSearchTextBox, "Search sessions...");
        // Each keystroke rebuilds the visible list from _sessions, which clears the current
        // selection.
        _sessionSearchTextBox.TextChanged += (_, _) => RefreshSessionList();
        StyleTextBox(_sessionSearchTextBox);
        searchRow.Controls.Add(_sessionSearchTextBox, 0, 0);
        searchRow.Controls.Add(new Label
        {
            Text = "⌕",
            Dock = DockStyle.Fill,
            Font = new Font("Georgia", 14F, FontStyle.Bold),
            ForeColor = TextMuted,
            BackColor = DarkPanelAlt,
            TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(0)
        }, 1, 0);
        _sessionsPanel.Controls.Add(searchRow);

        _sessionsListBox.Dock = DockStyle.Fill;
        // Lets the list fill its cell exactly instead of snapping its height to whole rows.
        _sessionsListBox.IntegralHeight = false;
        _sessionsListBox.BorderStyle = BorderStyle.None;
        _sessionsListBox.BackColor = Surface;
        _sessionsListBox.ForeColor = ParchmentText;
        _sessionsListBox.Font = new Font("Georgia", 9.2F);
        // Double-click and the Load button both go through LoadSelectedSession, so both get its
        // busy check.
        _sessionsListBox.DoubleClick += (_, _) => LoadSelectedSession();
        _sessionsPanel.Controls.Add(_sessionsListBox);

        _sessionsCollapsedLabel.Text = "Sessions";
        _sessionsCollapsedLabel.Dock = DockStyle.Fill;
        _sessionsCollapsedLabel.Font = new Font("Segoe UI Semibold", 11F);
        _sessionsCollapsedLabel.ForeColor = TextPrimary;
        _sessionsCollapsedLabel.BackColor = DarkPanel;
        _sessionsCollapsedLabel.Visible = false;
        _sessionsPanel.Controls.Add(_sessionsCollapsedLabel, 0, 2);

        _sessionActionsPanel.Dock = DockStyle.Top;
        _sessionActionsPanel.ColumnCount = 2;
        _sessionActionsPanel.RowCount = 1;
        _sessionActionsPanel.AutoSize = true;
        _sessionActionsPanel.Margin = new Padding(0, 10, 0, 0);
        _sessionActionsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        _sessionActionsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));

        _loadSessionButton.Text = "Load Selected";
        _loadSessionButton.Dock = DockStyle.Fill;
        _loadSessionButton.Height = 34;
        _loadSessionButton.Margin = new Padding(0, 0, 5, 0);
        _loadSessionButton.Click += (_, _) => LoadSelectedSession();
        StyleButton(_loadSessionButton, ButtonKind.Secondary, "Load the selected previous song setup.");
        _sessionActionsPanel.Controls.Add(_loadSessionButton, 0, 0);

        _deleteSessionButton.Text = "Delete";
        _deleteSessionButton.Dock = DockStyle.Fill;
        _deleteSessionButton.Height = 34;
        _deleteSessionButton.Margin = new Padding(5, 0, 0, 0);
        _deleteSessionButton.Click += (_, _) => DeleteSelectedSession();
        StyleButton(_deleteSessionButton, ButtonKind.Danger, "Delete the selected saved song from history.");
        _sessionActionsPanel.Controls.Add(_deleteSessionButton, 1, 0);
        _sessionsPanel.Controls.Add(_sessionActionsPanel);

        return _sessionsPanel;
    }

    /// <summary>
    /// Builds the narrow strip that replaces the sessions panel when it is collapsed. It holds a 36
    /// by 96 pixel arrow label at the top whose click expands the pane again, with a gold border
    /// painted the same way as the other arrow.
    /// </summary>
    private Control BuildCollapsedSessionsRail()
    {
        _sessionsCollapsedRail.Dock = DockStyle.Fill;
        _sessionsCollapsedRail.BackColor = AppBackground;
        _sessionsCollapsedRail.Visible = false;
        _sessionsCollapsedRail.Padding = new Padding(4, 0, 4, 0);
        var expandButton = new Label
        {
            Text = ">",
            Width = 36,
            Height = 96,
            Font = new Font("Georgia", 18F, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Secondary,
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
            Margin = new Padding(0),
            Location = new Point(4, 0)
        };
        expandButton.Click += (_, _) => ToggleSessionsPane();
        expandButton.Paint += (_, e) =>
        {
            var rect = expandButton.ClientRectangle;
            rect.Width -= 1;
            rect.Height -= 1;
            using var pen = new Pen(Gold, 1F);
            e.Graphics.DrawRectangle(pen, rect);
        };
        _sessionsCollapsedRail.Controls.Add(expandButton);
        return _sessionsCollapsedRail;
    }

    /// <summary>
    /// Builds the scrolling right-hand column: overlays and video format, audio effects, video
    /// details, then song setup, stacked top to bottom. The inner table auto-sizes to its content,
    /// and WideScrollHost measures its height to set the scroll range.
    /// </summary>
    private Control BuildSettingsPanel()
    {
        var outer = new WideScrollHost
        {
            Dock = DockStyle.Fill,
            BackColor = AppBackground,
            Padding = new Padding(8, 0, 10, 0)
        };

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = AppBackground
        };
        outer.ContentPanel.Controls.Add(panel);

        var renderSettings = CreateSettingsGroup("Animated Overlays");
        var overlayOptions = BuildOverlayOptions();
        overlayOptions.Margin = new Padding(0, 0, 0, 14);
        renderSettings.Controls.Add(overlayOptions);

        _resolutionComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _resolutionComboBox.Items.AddRange(["1280 x 720", "1920 x 1080", "Instagram 9:16 (1080 x 1920)"]);
        // Index 1 is the 1920 x 1080 entry, and NewSong resets to the same index. The item strings
        // are matched exactly in GetSelectedVideoDimensions and GetVideoDimensionsLabel, so
        // changing any text here means changing both.
        _resolutionComboBox.SelectedIndex = 1;
        StyleComboBox(_resolutionComboBox);
        AddInlineLabeledControl(renderSettings, "Dimensions", _resolutionComboBox);

        _clipLengthComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        // These strings are matched by value in GetSelectedClipDuration and GetClipDurationLabel.
        // Index 0, the entire song, is the default.
        _clipLengthComboBox.Items.AddRange(["Entire video", "30 seconds", "60 seconds"]);
        _clipLengthComboBox.SelectedIndex = 0;
        StyleComboBox(_clipLengthComboBox);
        AddInlineLabeledControl(renderSettings, "Clip length", _clipLengthComboBox);

        _frameRateComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        // Only the exact text "30 fps" yields 30 frames per second elsewhere. Every other
        // selection renders at 24.
        _frameRateComboBox.Items.AddRange(["24 fps", "30 fps"]);
        _frameRateComboBox.SelectedIndex = 1;
        StyleComboBox(_frameRateComboBox);
        AddInlineLabeledControl(renderSettings, "Frame rate", _frameRateComboBox);

        // Minimum and Maximum are set before Value because NumericUpDown throws when Value falls
        // outside its range. LoadSelectedSession clamps stored sizes into this range for the same
        // reason.
        _fontSizeInput.Minimum = 34;
        _fontSizeInput.Maximum = 96;
        _fontSizeInput.Value = DefaultFontSize;
        _fontSizeInput.Width = 90;
        StyleNumericInput(_fontSizeInput);
        AddInlineLabeledControl(renderSettings, "Lyric size", _fontSizeInput);

        panel.Controls.Add(renderSettings);

        var audioEffectsGroup = CreateSettingsGroup("Audio Effects");
        audioEffectsGroup.Controls.Add(BuildAudioEffectsOptions());
        panel.Controls.Add(audioEffectsGroup);

        var youtubeGroup = CreateSettingsGroup("Video Details");

        _youtubeDescriptionTextBox.Multiline = true;
        _youtubeDescriptionTextBox.Height = 122;
        _youtubeDescriptionTextBox.ScrollBars = ScrollBars.Vertical;
        StyleTextBox(_youtubeDescriptionTextBox);
        AddLabeledControl(youtubeGroup, "Description", _youtubeDescriptionTextBox);

        StyleTextBox(_youtubeTagsTextBox);
        AddLabeledControl(youtubeGroup, "Tags (comma separated)", _youtubeTagsTextBox);

        _metadataProgressPanel.Dock = DockStyle.Top;
        _metadataProgressPanel.AutoSize = true;
        _metadataProgressPanel.ColumnCount = 1;
        _metadataProgressPanel.RowCount = 2;
        _metadataProgressPanel.Margin = new Padding(0, 0, 0, 14);
        // Shown only while GenerateYouTubeMetadataAsync runs, and hidden again by its finally
        // block.
        _metadataProgressPanel.Visible = false;
        _metadataProgressPanel.Controls.Add(new Label
        {
            Text = "Generating description and tags...",
            AutoSize = true,
            ForeColor = TextMuted,
            Margin = new Padding(0, 0, 0, 4)
        });
        _metadataProgressBar.Dock = DockStyle.Top;
        _metadataProgressBar.Height = 14;
        _metadataProgressBar.Style = ProgressBarStyle.Marquee;
        _metadataProgressBar.MarqueeAnimationSpeed = 30;
        _metadataProgressPanel.Controls.Add(_metadataProgressBar);
        youtubeGroup.Controls.Add(_metadataProgressPanel);
        panel.Controls.Add(youtubeGroup);

        var group = CreateSettingsGroup("Song Setup");

        StyleTextBox(_songTitleTextBox);
        AddLabeledControl(group, "Song title", _songTitleTextBox);
        // Both pickers make their text box read-only, so these paths change only through the
        // dialogs or through code such as UpdateDefaultOutputPath and LoadSelectedSession.
        AddPathPicker(group, "Audio file", _audioPathTextBox, "Choose Audio", PickAudioFile);
        AddPathPicker(group, "Output video", _outputPathTextBox, "Choose Output", PickOutputFile);
        AddBackgroundImagePicker(group);

        panel.Controls.Add(group);
        return outer;
    }

    /// <summary>
    /// Builds the parchment-styled editor where lyrics are typed one per line. A line may start
    /// with a bracketed timestamp such as "[0:12]", which ParseLyricLine turns into its start time.
    /// </summary>
    private Control BuildLyricsPanel()
    {
        var panel = new ParchmentTableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Surface,
            Padding = new Padding(28, 24, 28, 24),
            Margin = new Padding(8, 0, 8, 0)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var headerRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Surface,
            Margin = new Padding(0, 0, 0, 8)
        };
        headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        var label = new Label
        {
            Text = "Lyrics",
            AutoSize = true,
            Font = new Font("Georgia", 12F, FontStyle.Bold),
            ForeColor = ParchmentText,
            Margin = new Padding(0, 0, 10, 0)
        };
        headerRow.Controls.Add(label, 0, 0);
        headerRow.Controls.Add(new Label
        {
            Text = "Start with the first verse. Do not include the song title.",
            AutoSize = true,
            Dock = DockStyle.Fill,
            Font = new Font("Georgia", 7.8F),
            ForeColor = Color.FromArgb(77, 54, 29),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 2, 0, 0)
        }, 1, 0);
        panel.Controls.Add(headerRow);

        _lyricsTextBox.Multiline = true;
        _lyricsTextBox.AcceptsReturn = true;
        // AcceptsTab keeps the Tab key inside the editor instead of moving focus to the next
        // control.
        _lyricsTextBox.AcceptsTab = true;
        _lyricsTextBox.ScrollBars = ScrollBars.Vertical;
        _lyricsTextBox.Dock = DockStyle.Fill;
        _lyricsTextBox.Font = new Font("Georgia", 12.5F);
        _lyricsTextBox.BorderStyle = BorderStyle.FixedSingle;
        _lyricsTextBox.BackColor = Color.FromArgb(247, 229, 190);
        _lyricsTextBox.ForeColor = ParchmentText;
        // The sample lines have no timestamps. Until they are timed, by AI or by typing brackets,
        // Preview and Render stay disabled.
        _lyricsTextBox.Text = "Amazing grace, how sweet the sound\r\nThat saved a soul like me\r\nI once was lost, but now am found\r\nWas blind, but now I see";
        panel.Controls.Add(_lyricsTextBox);

        return panel;
    }

    /// <summary>
    /// Returns a one-column ornate panel whose first row is the title in upper case. Callers append
    /// their controls as further rows below it.
    /// </summary>
    private static TableLayoutPanel CreateSettingsGroup(string title)
    {
        var group = new OrnateTableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            BackColor = DarkPanel,
            Padding = new Padding(18, 16, 18, 14),
            Margin = new Padding(0, 0, 0, 14)
        };
        group.Controls.Add(new Label
        {
            Text = title.ToUpperInvariant(),
            AutoSize = true,
            Font = new Font("Georgia", 10F, FontStyle.Bold),
            ForeColor = TextPrimary,
            Margin = new Padding(0, 0, 0, 10)
        });
        return group;
    }

    private static void AddHeading(TableLayoutPanel panel, string text)
    {
        panel.Controls.Add(new Label
        {
            Text = text,
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 12F),
            ForeColor = TextPrimary,
            Margin = new Padding(0, 8, 0, 8)
        });
    }

    /// <summary>
    /// Adds two rows to the panel: a small muted label, then the control docked to full width with
    /// a 14-pixel gap below. The control's own Dock and Margin are overwritten.
    /// </summary>
    private static void AddLabeledControl(TableLayoutPanel panel, string labelText, Control control)
    {
        var label = new Label
        {
            Text = labelText,
            AutoSize = true,
            Font = new Font("Georgia", 9.5F),
            ForeColor = TextMuted,
            Margin = new Padding(0, 0, 0, 4)
        };
        panel.Controls.Add(label);

        control.Dock = DockStyle.Top;
        control.Margin = new Padding(0, 0, 0, 14);
        panel.Controls.Add(control);
    }

    /// <summary>
    /// Adds a single 44-pixel row: a 138-pixel label column on the left and the control filling the
    /// rest. It overwrites the control's Dock and Margin.
    /// </summary>
    private static void AddInlineLabeledControl(TableLayoutPanel panel, string labelText, Control control)
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            Height = 44,
            Margin = new Padding(0, 0, 0, 8)
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138F));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        var label = new Label
        {
            Text = labelText,
            Dock = DockStyle.Fill,
            Font = new Font("Georgia", 9.6F),
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0)
        };
        row.Controls.Add(label, 0, 0);

        control.Dock = DockStyle.Fill;
        control.Margin = new Padding(0, 4, 0, 4);
        row.Controls.Add(control, 1, 0);

        panel.Controls.Add(row);
    }
    private void ApplyNativeTitleBarStyle()
    {
        // Reading Handle would force the window to be created, so the call waits until the handle
        // exists. Non-Windows platforms skip the call entirely.
        if (!OperatingSystem.IsWindows() || !IsHandleCreated)
        {
            return;
        }

        // DWM attribute values are passed as 4-byte ints, and 1 turns immersive dark mode on. It
        // is set before the colors below.
        var useDarkMode = 1;
        DwmSetWindowAttribute(Handle, DwmWindowAttribute.UseImmersiveDarkMode, ref useDarkMode, sizeof(int));

        // ToWin32 converts each color to the COLORREF layout that DWM expects for the caption,
        // caption text and border colors.
        var captionColor = ColorTranslator.ToWin32(Color.FromArgb(18, 48, 104));
        var textColor = ColorTranslator.ToWin32(Color.White);
        var borderColor = ColorTranslator.ToWin32(Color.FromArgb(255, 181, 43));
        DwmSetWindowAttribute(Handle, DwmWindowAttribute.CaptionColor, ref captionColor, sizeof(int));
        DwmSetWindowAttribute(Handle, DwmWindowAttribute.TextColor, ref textColor, sizeof(int));
        DwmSetWindowAttribute(Handle, DwmWindowAttribute.BorderColor, ref borderColor, sizeof(int));
    }

    /// <summary>
    /// Gives a button the app look and takes over its painting. The three colors chosen by kind,
    /// and a per-button hover flag, are captured by the event handlers below. Hover color and
    /// disabled shading are therefore computed at paint time rather than left to the flat style.
    /// </summary>
    private void StyleButton(Button button, ButtonKind kind, string tooltip)
    {
        var (normal, hover, foreground) = kind switch
        {
            ButtonKind.Primary => (Primary, PrimaryHover, Color.White),
            ButtonKind.Danger => (Danger, DangerHover, Color.White),
            _ => (Secondary, SecondaryHover, Color.White)
        };

        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = Gold;
        button.BackColor = normal;
        button.ForeColor = foreground;
        button.FlatAppearance.MouseDownBackColor = hover;
        button.FlatAppearance.MouseOverBackColor = hover;
        button.FlatAppearance.CheckedBackColor = normal;
        button.UseVisualStyleBackColor = false;
        button.Font = new Font("Georgia", 9.6F, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
        button.Margin = new Padding(4);
        // A local captured by the handlers, so each call gets its own flag and buttons track hover
        // independently.
        var isHovering = false;
        // Keeps the text color fixed when the enabled state flips, and forces a repaint so the
        // disabled shade shows at once.
        button.EnabledChanged += (_, _) =>
        {
            button.ForeColor = foreground;
            button.Invalidate();
        };
        // Paints over the flat button's own rendering: a vertical gradient fill, a gold one-pixel
        // border, then wrapped text centered both ways.
        button.Paint += (_, e) =>
        {
            // Disabled buttons darken each channel by 16, floored at 0. For example, Primary at
            // (150, 101, 34) becomes (134, 85, 18). Enabled buttons choose hover or normal by the
            // captured flag.
            var paintBackColor = button.Enabled
                ? (isHovering ? hover : normal)
                : Color.FromArgb(Math.Max(0, normal.R - 16), Math.Max(0, normal.G - 16), Math.Max(0, normal.B - 16));
            // The gradient runs from a slightly lighter shade at the top to the base color at the
            // bottom.
            using var background = new System.Drawing.Drawing2D.LinearGradientBrush(
                button.ClientRectangle,
                ControlPaint.Light(paintBackColor, 0.08F),
                paintBackColor,
                System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(background, button.ClientRectangle);

            var rect = button.ClientRectangle;
            rect.Width -= 1;
            rect.Height -= 1;
            using var pen = new Pen(Gold, 1F);
            e.Graphics.DrawRectangle(pen, rect);

            // Disabled text keeps the same color with alpha 225, so the text dims only slightly.
            var textColor = button.Enabled ? foreground : Color.FromArgb(225, foreground);
            // The text area is inset 6 pixels horizontally and 2 vertically. CenterTextBounds then
            // narrows it to the wrapped text height.
            var textBounds = Rectangle.Inflate(button.ClientRectangle, -6, -2);
            TextRenderer.DrawText(
                e.Graphics,
                button.Text,
                button.Font,
                CenterTextBounds(button.Text, button.Font, textBounds),
                textColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        };
        button.MouseEnter += (_, _) =>
        {
            isHovering = true;
            // The hover color is applied only while the button is enabled. Leaving always restores
            // the normal color.
            if (button.Enabled)
            {
                button.BackColor = hover;
                button.Invalidate();
            }
        };
        button.MouseLeave += (_, _) =>
        {
            isHovering = false;
            button.BackColor = normal;
            button.Invalidate();
        };
        _toolTip.SetToolTip(button, tooltip);
    }

    /// <summary>
    /// The flat, gold-edged button of the dialogs that this window opens.
    /// </summary>
    internal static void AddDialogButton(Control parent, Button button, string text, Color backColor, EventHandler click)
    {
        // Unlike StyleButton, this adds no custom paint handler or tooltip, so the flat style's
        // own rendering is what shows.
        button.Text = text;
        button.AutoSize = true;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Gold;
        button.BackColor = backColor;
        button.ForeColor = Color.White;
        button.Font = new Font("Georgia", 9.6F, FontStyle.Bold);
        button.Click += click;
        parent.Controls.Add(button);
    }

    /// <summary>
    /// Returns a rectangle as tall as the wrapped text, centered vertically in bounds. For example,
    /// bounds 100 by 34 with text measuring 17 high give a rectangle at top plus 8, 17 high. Text
    /// taller than the bounds is cut to the bounds height and placed at the top.
    /// </summary>
    private static Rectangle CenterTextBounds(string text, Font font, Rectangle bounds)
    {
        // Width is fixed and height unbounded, so the measurement reports how tall the text
        // becomes once wrapped at that width.
        var maxSize = new Size(bounds.Width, int.MaxValue);
        var measured = TextRenderer.MeasureText(text, font, maxSize, TextFormatFlags.WordBreak);
        var height = Math.Min(bounds.Height, measured.Height);
        return new Rectangle(bounds.Left, bounds.Top + Math.Max(0, (bounds.Height - height) / 2), bounds.Width, height);
    }

    private static void StyleTextBox(TextBox textBox)
    {
        textBox.BorderStyle = BorderStyle.FixedSingle;
        textBox.BackColor = Surface;
        textBox.ForeColor = ParchmentText;
        textBox.Font = new Font("Georgia", 9.8F);
    }

    private static void StyleNumericInput(NumericUpDown input)
    {
        input.BackColor = DarkPanelAlt;
        input.ForeColor = GoldLight;
        input.BorderStyle = BorderStyle.FixedSingle;
        input.Font = new Font("Georgia", 10F);
    }

    private static void StyleComboBox(ComboBox comboBox)
    {
        comboBox.BackColor = DarkPanelAlt;
        comboBox.ForeColor = GoldLight;
        comboBox.FlatStyle = FlatStyle.Flat;
        comboBox.Font = new Font("Georgia", 10F);
    }

    /// <summary>
    /// Adds a row with a read-only path box and a picker button under a label, wrapped through
    /// AddLabeledControl. The tooltip is chosen by whether the label contains "Audio"; any other
    /// label gets the output-video wording.
    /// </summary>
    private void AddPathPicker(TableLayoutPanel panel, string labelText, TextBox textBox, string buttonText, Action picker)
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            Height = 46,
            Margin = new Padding(0, 0, 0, 14)
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138F));

        textBox.Dock = DockStyle.Fill;
        textBox.ReadOnly = true;
        StyleTextBox(textBox);
        row.Controls.Add(textBox, 0, 0);

        var button = new Button { Text = buttonText, Dock = DockStyle.Fill };
        button.Click += (_, _) => picker();
        StyleButton(button, ButtonKind.Secondary, labelText.Contains("Audio", StringComparison.OrdinalIgnoreCase)
            ? "Choose the song audio file."
            : "Choose where the MP4 video will be saved.");
        row.Controls.Add(button, 1, 0);

        AddLabeledControl(panel, labelText, row);
    }

    /// <summary>
    /// Adds a Choose and Clear pair for the background image. An empty box means ValidateInputs
    /// passes a null image path into the request.
    /// </summary>
    private void AddBackgroundImagePicker(TableLayoutPanel panel)
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 3,
            RowCount = 1,
            Height = 46,
            Margin = new Padding(0, 0, 0, 14)
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104F));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76F));

        _backgroundImagePathTextBox.Dock = DockStyle.Fill;
        _backgroundImagePathTextBox.ReadOnly = true;
        StyleTextBox(_backgroundImagePathTextBox);
        row.Controls.Add(_backgroundImagePathTextBox, 0, 0);

        var button = new Button { Text = "Choose", Dock = DockStyle.Fill };
        button.Click += (_, _) => PickBackgroundImage();
        StyleButton(button, ButtonKind.Secondary, "Choose a custom background image for the lyric video.");
        row.Controls.Add(button, 1, 0);

        var clearButton = new Button { Text = "Clear", Dock = DockStyle.Fill };
        clearButton.Click += (_, _) => _backgroundImagePathTextBox.Clear();
        StyleButton(clearButton, ButtonKind.Secondary, "Remove the selected background image and use the generated sky.");
        row.Controls.Add(clearButton, 2, 0);

        AddLabeledControl(panel, "Background image", row);
    }

    private Control BuildOverlayOptions()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true
        };

        ConfigureSettingsCheckBox(_cloudsOverlayCheckBox, "Clouds", false);
        ConfigureSettingsCheckBox(_sparklesOverlayCheckBox, "Sparkles", false);
        _toolTip.SetToolTip(_cloudsOverlayCheckBox, "Add drifting cloud layers above the background.");
        _toolTip.SetToolTip(_sparklesOverlayCheckBox, "Add small glowing sparkle particles above the background.");

        panel.Controls.Add(_cloudsOverlayCheckBox);
        panel.Controls.Add(_sparklesOverlayCheckBox);
        return panel;
    }

    private Control BuildAudioEffectsOptions()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 4)
        };

        // Only the checked state is read. It goes into both the render request and the saved
        // session.
        ConfigureSettingsCheckBox(_karaokeAudioCheckBox, "Karaoke mode (reduce lead vocals)", false);
        _toolTip.SetToolTip(_karaokeAudioCheckBox, "Applies strong vocal reduction to preview and exported video audio.");

        panel.Controls.Add(_karaokeAudioCheckBox);
        return panel;
    }

    private static void ConfigureSettingsCheckBox(CheckBox checkBox, string text, bool isChecked)
    {
        checkBox.Text = text;
        checkBox.Checked = isChecked;
        checkBox.AutoSize = true;
        checkBox.BackColor = DarkPanel;
        checkBox.ForeColor = GoldLight;
        checkBox.Font = new Font("Georgia", 10F);
        checkBox.Margin = new Padding(0, 0, 12, 6);
    }

    /// <summary>
    /// Opens a file dialog filtered to common audio types. A confirmed choice also recomputes the
    /// output path from the audio file name, replacing any output path chosen earlier.
    /// </summary>
    private void PickAudioFile()
    {
        using var dialog = new OpenFileDialog
        {
            AutoUpgradeEnabled = false,
            CheckFileExists = true,
            DereferenceLinks = true,
            Filter = "Audio files|*.mp3;*.wav;*.m4a;*.aac;*.wma;*.flac|All files|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
            RestoreDirectory = true,
            Title = "Choose a song"
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _audioPathTextBox.Text = dialog.FileName;
            UpdateDefaultOutputPath();
        }
    }

    private void PickBackgroundImage()
    {
        using var dialog = new OpenFileDialog
        {
            AutoUpgradeEnabled = false,
            CheckFileExists = true,
            DereferenceLinks = true,
            Filter = "Image files|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All files|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            RestoreDirectory = true,
            Title = "Choose a background image"
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _backgroundImagePathTextBox.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// Prefills the save dialog with the current output's file name. The text box changes only when
    /// the user confirms.
    /// </summary>
    private void PickOutputFile()
    {
        using var dialog = new SaveFileDialog
        {
            AutoUpgradeEnabled = false,
            AddExtension = true,
            DefaultExt = "mp4",
            Filter = "MP4 video|*.mp4",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            OverwritePrompt = true,
            RestoreDirectory = true,
            Title = "Save lyric video",
            FileName = Path.GetFileName(_outputPathTextBox.Text)
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _outputPathTextBox.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// Runs the full AI pass as three awaited steps: strip section labels, sync lines to the audio,
    /// then create description and tags. Lyrics are rewritten after each of the first two steps
    /// without clearing readiness. _aiContentReady becomes true only after all three succeed, so a
    /// cancel or failure part way leaves it false while keeping whatever lyric text was already
    /// written.
    /// </summary>
    private async void AiSyncLyricsButton_Click(object? sender, EventArgs e)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_audioPathTextBox.Text) || !File.Exists(_audioPathTextBox.Text))
        {
            MessageBox.Show(this, "Choose an audio file before generating AI content.", "Missing audio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var lines = ParseLyrics(_lyricsTextBox.Lines);
        if (lines.Length == 0)
        {
            MessageBox.Show(this, "Paste or type lyrics before generating AI content.", "Missing lyrics", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Clears readiness first, so Preview and Render stay gated on timestamps if this run ends
        // early. Passing updateStatus false avoids a status message that is replaced right after
        // anyway.
        MarkAiContentStale(updateStatus: false);
        SetAiState(isRunning: true, cancelText: "Cancel AI");
        _aiCancellation = new CancellationTokenSource();
        // Progress<T> posts its reports to the UI thread, so some can arrive after SyncLyricsAsync
        // has returned. This flag drops those late reports, so they cannot overwrite the full bar
        // and the next status text.
        var acceptSyncProgress = true;
        var progress = new Progress<RenderProgress>(update =>
        {
            if (acceptSyncProgress)
            {
                OnRenderProgress(update);
            }
        });
        try
        {
            _statusLabel.Text = "Cleaning lyric labels with local AI...";
            var cleanedLines = await LocalAiService.RemoveLyricLabelsAsync(lines, _aiCancellation.Token);
            // The editor is rewritten only when cleaning actually changed the lines.
            if (!cleanedLines.SequenceEqual(lines))
            {
                // ToSourceText turns each parsed line back into editor text. Going through
                // SetLyricsTextWithoutInvalidatingAi keeps this from counting as a user edit.
                SetLyricsTextWithoutInvalidatingAi(string.Join(Environment.NewLine, cleanedLines.Select(line => line.ToSourceText())));
                lines = cleanedLines;
            }

            _statusLabel.Text = "Matching cleaned lyrics to the song...";
            var syncedLines = await LocalAiService.SyncLyricsAsync(
                _audioPathTextBox.Text,
                lines,
                progress,
                _aiCancellation.Token);
            acceptSyncProgress = false;
            SetLyricsTextWithoutInvalidatingAi(string.Join(Environment.NewLine, syncedLines.Select(line => line.ToSourceText())));
            lines = syncedLines;
            // Forced to full because the throttled progress handler may have dropped the last sync
            // report.
            _progressBar.Value = 100;
            _statusLabel.Text = "Lyrics matched. Generating description and tags...";

            var metadata = await GenerateYouTubeMetadataAsync(lines, _aiCancellation.Token);
            _youtubeDescriptionTextBox.Text = metadata.Description;
            _youtubeTagsTextBox.Text = string.Join(", ", metadata.Tags);
            // Bar reset once metadata is done. Readiness is set only after both text boxes are
            // filled.
            _progressBar.Value = 0;
            _aiContentReady = true;
            _statusLabel.Text = "AI content is ready.";
        }
        catch (OperationCanceledException)
        {
            acceptSyncProgress = false;
            _progressBar.Value = 0;
            _statusLabel.Text = "AI content generation cancelled.";
        }
        catch (Exception ex)
        {
            acceptSyncProgress = false;
            _progressBar.Value = 0;
            _statusLabel.Text = "AI content generation failed.";
            MessageBox.Show(this, ex.Message, "AI content failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The source is disposed and nulled here. NewSong, SaveCurrentSong and
            // LoadSelectedSession treat a non-null source as "work in progress", so clearing it is
            // what unblocks them.
            _aiCancellation?.Dispose();
            _aiCancellation = null;
            SetAiState(isRunning: false);
        }
    }

    /// <summary>
    /// Derives a desktop output path from the audio name, or from the title when no audio is
    /// chosen. For example, "Hymn.mp3" gives "Hymn-lyric-video.mp4" on the desktop, the title
    /// "Grace/Live" gives "Grace-Live-lyric-video.mp4", and with neither the base name is
    /// "worship-lyrics".
    /// </summary>
    private void UpdateDefaultOutputPath()
    {
        var baseName = string.IsNullOrWhiteSpace(_audioPathTextBox.Text)
            ? SanitizeFileName(string.IsNullOrWhiteSpace(_songTitleTextBox.Text) ? "worship-lyrics" : _songTitleTextBox.Text)
            : Path.GetFileNameWithoutExtension(_audioPathTextBox.Text);

        _outputPathTextBox.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"{baseName}-lyric-video.mp4");
    }

    /// <summary>
    /// Resets the form to a blank song. When the current form has content, it asks first and saves
    /// that setup as a draft. It then saves the new blank setup as well, so the new song shows up
    /// in history at once.
    /// </summary>
    private void NewSong()
    {
        // Refused while either task runs, because the running handler still writes its results
        // into these fields or reads them when it finishes.
        if (_renderCancellation is not null || _aiCancellation is not null)
        {
            MessageBox.Show(this, "Cancel the current render or AI task before starting a new song.", "Work in progress", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The lyrics count as content even when they are only whitespace, unlike the other fields.
        var hasContent =
            !string.IsNullOrWhiteSpace(_songTitleTextBox.Text) ||
            !string.IsNullOrWhiteSpace(_audioPathTextBox.Text) ||
            !string.IsNullOrWhiteSpace(_backgroundImagePathTextBox.Text) ||
            _lyricsTextBox.TextLength > 0;

        if (hasContent)
        {
            var confirm = MessageBox.Show(
                this,
                "Start a new song and clear the current setup?",
                "New Song",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm != DialogResult.Yes)
            {
                return;
            }

            SaveDraftSession();
        }

        // The title is built from the local time to the minute. Setting it raises TextChanged,
        // which clears AI readiness.
        _songTitleTextBox.Text = $"New Song {DateTime.Now:yyyy-MM-dd HHmm}";
        _audioPathTextBox.Clear();
        _backgroundImagePathTextBox.Clear();
        _lyricsTextBox.Clear();
        _youtubeDescriptionTextBox.Clear();
        _youtubeTagsTextBox.Clear();
        // Same indexes as the defaults set when the settings panel was built.
        _resolutionComboBox.SelectedIndex = 1;
        _clipLengthComboBox.SelectedIndex = 0;
        _frameRateComboBox.SelectedIndex = 1;
        _fontSizeInput.Value = DefaultFontSize;
        _cloudsOverlayCheckBox.Checked = false;
        _sparklesOverlayCheckBox.Checked = false;
        _karaokeAudioCheckBox.Checked = false;
        UpdateDefaultOutputPath();
        // Makes sure readiness ends up cleared after all the field resets. Passing updateStatus
        // false lets the final status set below stand alone.
        MarkAiContentStale(updateStatus: false);
        // The generated title normally differs from the draft's, so the duplicate removal in
        // SaveDraftSession keeps both entries.
        SaveDraftSession();
        _metadataProgressPanel.Visible = false;
        _progressBar.Value = 0;
        _statusLabel.Text = "Started a new song.";
        _songTitleTextBox.Focus();
    }

    private void SaveCurrentSong()
    {
        if (_renderCancellation is not null || _aiCancellation is not null)
        {
            MessageBox.Show(this, "Cancel the current render or AI task before saving the song.", "Work in progress", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var hasContent =
            !string.IsNullOrWhiteSpace(_songTitleTextBox.Text) ||
            !string.IsNullOrWhiteSpace(_audioPathTextBox.Text) ||
            !string.IsNullOrWhiteSpace(_backgroundImagePathTextBox.Text) ||
            _lyricsTextBox.TextLength > 0;

        if (!hasContent)
        {
            MessageBox.Show(this, "There is nothing to save yet.", "Save Song", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        SaveDraftSession();
        // Builds a second session object only to read its display name. The stored copy was built
        // inside SaveDraftSession.
        _statusLabel.Text = "Saved song: " + CreateSessionFromCurrentForm().DisplayName;
    }

    /// <summary>
    /// Runs the checks in order: license, timing readiness, automatic AI timing if needed, then
    /// input validation. Only after all of them does the render start on a worker thread. A
    /// successful render replaces any history entry with the same output path and reports the
    /// output location.
    /// </summary>
    private async void RenderButton_Click(object? sender, EventArgs e)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        if (!EnsureAiContentReadyForAction("render"))
        {
            return;
        }

        // Returns true at once when the lyrics already have usable timing. Otherwise it runs a
        // cancellable sync and rewrites the editor first.
        if (!await EnsureAiLyricsReadyAsync("render"))
        {
            return;
        }

        if (!ValidateInputs(out var request))
        {
            return;
        }

        // Busy state is set before the source exists. Cancel is enabled in that gap, and its
        // handler tolerates a null source.
        SetRenderingState(true);
        _renderCancellation = new CancellationTokenSource();

        // Created on the UI thread, so reports raised on the worker thread are posted back here.
        var progress = new Progress<RenderProgress>(OnRenderProgress);

        try
        {
            // Task.Run keeps any synchronous part of RenderAsync off the UI thread. The token
            // given to Task.Run also keeps the render from starting if Cancel was pressed first,
            // which surfaces as OperationCanceledException.
            await Task.Run(() => LyricVideoRenderer.RenderAsync(request, progress, _renderCancellation.Token), _renderCancellation.Token);
            // The session is built from the form as it is now, not from the request, so it holds
            // the editor lyrics without the added title line.
            SaveCompletedSession(request);
            _statusLabel.Text = $"Finished: {request.OutputPath}";
            _progressBar.Value = 100;
            MessageBox.Show(this, "The lyric video has been created.", "Worship Maker", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (OperationCanceledException)
        {
            _statusLabel.Text = "Render cancelled.";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Render failed.";
            MessageBox.Show(this, ex.Message, "Render failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _renderCancellation?.Dispose();
            _renderCancellation = null;
            SetRenderingState(false);
        }
    }

    /// <summary>
    /// Uses the same checks as rendering, then opens a modal preview with the parsed editor lyrics
    /// and the audio length. Timing edits made in the preview are written back as editor text
    /// without clearing AI readiness.
    /// </summary>
    private async void PreviewButton_Click(object? sender, EventArgs e)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        if (!EnsureAiContentReadyForAction("preview"))
        {
            return;
        }

        if (!await EnsureAiLyricsReadyAsync("preview"))
        {
            return;
        }

        if (!ValidateInputs(out var request))
        {
            return;
        }

        // Disabled only while the preview is prepared and shown. The finally block recomputes
        // every button's state from the flags and the lyrics.
        _previewButton.Enabled = false;
        try
        {
            var editableLines = ParseLyrics(_lyricsTextBox.Lines);
            // The duration probe cannot be cancelled. A null result means the length is unknown,
            // and the request's 4-minute fallback is used.
            var duration = await LyricVideoRenderer.GetAudioDurationAsync(request.AudioPath, CancellationToken.None) ?? request.FallbackDuration;
            // Disposed when the using scope ends, which is after the edited lines have been read
            // below.
            using var previewForm = new PreviewForm(request, duration, editableLines);
            previewForm.ShowDialog(this);

            if (previewForm.HasTimingEdits)
            {
                SetLyricsTextWithoutInvalidatingAi(string.Join(Environment.NewLine, previewForm.EditedLyricLines.Select(line => line.ToSourceText())));
                UpdateWorkflowButtons();
                _statusLabel.Text = "Preview timing edits applied to the lyrics.";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Preview failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UpdateWorkflowButtons();
        }
    }

    /// <summary>
    /// Makes sure every timing-relevant line has a timestamp before a preview or render. It returns
    /// false after a message when audio or lyrics are missing, and true at once when timing is
    /// already usable. Otherwise it runs a sync and writes the result into the editor, returning
    /// false on cancel or failure.
    /// </summary>
    private async Task<bool> EnsureAiLyricsReadyAsync(string workflowName)
    {
        if (string.IsNullOrWhiteSpace(_audioPathTextBox.Text) || !File.Exists(_audioPathTextBox.Text))
        {
            MessageBox.Show(this, "Choose an audio file first.", "Missing audio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        var lines = ParseLyrics(_lyricsTextBox.Lines);
        if (lines.Length == 0)
        {
            MessageBox.Show(this, "Paste or type the song lyrics first.", "Missing lyrics", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        if (HasUsableTiming(lines))
        {
            return true;
        }

        SetAiState(isRunning: true, cancelText: "Cancel AI");
        _aiCancellation = new CancellationTokenSource();
        var progress = new Progress<RenderProgress>(OnRenderProgress);
        try
        {
            _statusLabel.Text = $"Using local AI to time lyrics before {workflowName}...";
            var syncedLines = await LocalAiService.SyncLyricsAsync(
                _audioPathTextBox.Text,
                lines,
                progress,
                _aiCancellation.Token);
            // Written directly rather than through SetLyricsTextWithoutInvalidatingAi. The lyrics
            // TextChanged handler only refreshes buttons, so _aiContentReady keeps its value.
            _lyricsTextBox.Text = string.Join(Environment.NewLine, syncedLines.Select(line => line.ToSourceText()));
            _statusLabel.Text = $"Lyrics matched for {workflowName}.";
            return true;
        }
        catch (OperationCanceledException)
        {
            _statusLabel.Text = "AI timing cancelled.";
            return false;
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "AI timing failed.";
            MessageBox.Show(this, ex.Message, "AI timing failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            _aiCancellation?.Dispose();
            _aiCancellation = null;
            SetAiState(isRunning: false);
        }
    }

    /// <summary>
    /// Wraps the service call with the marquee panel. The finally block stops the animation and
    /// hides the panel whether the call returns, is cancelled or throws, and the exception still
    /// reaches the caller.
    /// </summary>
    private async Task<YouTubeMetadata> GenerateYouTubeMetadataAsync(TimedLyricLine[] lines, CancellationToken cancellationToken)
    {
        try
        {
            _metadataProgressPanel.Visible = true;
            _metadataProgressBar.Style = ProgressBarStyle.Marquee;
            _metadataProgressBar.MarqueeAnimationSpeed = 30;
            return await LocalAiService.GenerateYouTubeMetadataAsync(_songTitleTextBox.Text, lines, cancellationToken);
        }
        finally
        {
            _metadataProgressBar.MarqueeAnimationSpeed = 0;
            _metadataProgressPanel.Visible = false;
        }
    }

    /// <summary>
    /// Checks the inputs a render needs and builds the request from the form. Each failure shows a
    /// message and returns false, leaving the request null.
    /// </summary>
    private bool ValidateInputs(out RenderRequest request)
    {
        // An out parameter must be assigned on every path, and callers read it only after a true
        // result.
        request = null!;

        if (string.IsNullOrWhiteSpace(_audioPathTextBox.Text) || !File.Exists(_audioPathTextBox.Text))
        {
            MessageBox.Show(this, "Choose an audio file first.", "Missing audio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        var lines = ParseLyrics(_lyricsTextBox.Lines);
        if (lines.Length == 0)
        {
            MessageBox.Show(this, "Paste or type the song lyrics first.", "Missing lyrics", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        if (string.IsNullOrWhiteSpace(_outputPathTextBox.Text))
        {
            MessageBox.Show(this, "Choose where to save the MP4 video.", "Missing output", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // A blank path means no background image. A non-blank path must point to an existing file.
        var backgroundImagePath = string.IsNullOrWhiteSpace(_backgroundImagePathTextBox.Text)
            ? null
            : _backgroundImagePathTextBox.Text;
        if (backgroundImagePath is not null && !File.Exists(backgroundImagePath))
        {
            MessageBox.Show(this, "The selected background image could not be found.", "Missing background image", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        var dimensions = GetSelectedVideoDimensions();
        // Matches the frame-rate text exactly, the same rule CreateSessionFromCurrentForm uses.
        var framesPerSecond = _frameRateComboBox.SelectedItem?.ToString() == "30 fps" ? 30 : 24;
        var clipDuration = GetSelectedClipDuration();
        if (DefaultFallbackDuration.TotalSeconds < 10)
        {
            MessageBox.Show(this, "Use a song length of at least 10 seconds.", "Song length", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        var songTitle = _songTitleTextBox.Text.Trim();
        // BuildVideoLyrics may add the title as an extra first line, so the request can hold one
        // more line than the editor.
        request = new RenderRequest(
            songTitle,
            _audioPathTextBox.Text,
            _outputPathTextBox.Text,
            BuildVideoLyrics(songTitle, lines),
            dimensions.Width,
            dimensions.Height,
            framesPerSecond,
            (int)_fontSizeInput.Value,
            DefaultLyricLeadSeconds,
            DefaultLeadingDelaySeconds,
            DefaultTrailingDelaySeconds,
            backgroundImagePath,
            _cloudsOverlayCheckBox.Checked,
            _sparklesOverlayCheckBox.Checked,
            _karaokeAudioCheckBox.Checked,
            DefaultFallbackDuration,
            clipDuration);
        return true;
    }

    /// <summary>
    /// Resets the progress bar on both start and end. UseWaitCursor shows the busy cursor over the
    /// whole form while work runs.
    /// </summary>
    private void SetRenderingState(bool isRendering)
    {
        _isRendering = isRendering;
        _cancelButton.Text = isRendering ? "Cancel Render" : "Cancel";
        _progressBar.Value = 0;
        UseWaitCursor = isRendering;
        UpdateWorkflowButtons();
    }

    /// <summary>
    /// Works like SetRenderingState for AI work, and lets the caller label the shared Cancel
    /// button.
    /// </summary>
    private void SetAiState(bool isRunning, string cancelText = "Cancel")
    {
        _isGeneratingAi = isRunning;
        _cancelButton.Text = isRunning ? cancelText : "Cancel";
        _progressBar.Value = 0;
        UseWaitCursor = isRunning;
        UpdateWorkflowButtons();
    }

    /// <summary>
    /// Title and audio changes invalidate AI content, because the sync, description and tags were
    /// produced for them. Lyric edits only refresh the buttons, since whether timing is usable is
    /// re-read from the text each time.
    /// </summary>
    private void RegisterAiContentInvalidationHandlers()
    {
        _songTitleTextBox.TextChanged += (_, _) => MarkAiContentStale();
        _audioPathTextBox.TextChanged += (_, _) => MarkAiContentStale();
        _lyricsTextBox.TextChanged += (_, _) => MarkLyricsEdited();
    }

    private void MarkAiContentStale(bool updateStatus = true)
    {
        if (_suppressAiContentInvalidation)
        {
            return;
        }

        // The status message appears only when content actually was ready, so later edits do not
        // keep repeating it.
        var wasReady = _aiContentReady;
        _aiContentReady = false;
        UpdateWorkflowButtons();

        if (updateStatus && wasReady)
        {
            _statusLabel.Text = "AI content needs to be regenerated before preview or render.";
        }
    }

    private void MarkLyricsEdited()
    {
        if (_suppressAiContentInvalidation)
        {
            return;
        }

        UpdateWorkflowButtons();
    }

    /// <summary>
    /// The try/finally lowers the flag even if a TextChanged handler throws, so later edits are
    /// tracked again.
    /// </summary>
    private void SetLyricsTextWithoutInvalidatingAi(string text)
    {
        _suppressAiContentInvalidation = true;
        try
        {
            _lyricsTextBox.Text = text;
        }
        finally
        {
            _suppressAiContentInvalidation = false;
        }
    }

    /// <summary>
    /// Lets an action through when a full AI run is ready, or when the typed lyrics already hold
    /// usable timestamps. Otherwise it shows what is missing and returns false.
    /// </summary>
    private bool EnsureAiContentReadyForAction(string actionName)
    {
        if (_aiContentReady)
        {
            return true;
        }

        if (CurrentLyricsHaveUsableTiming())
        {
            _statusLabel.Text = $"Using the current timed lyrics for {actionName}.";
            return true;
        }

        MessageBox.Show(
            this,
            "Generate AI Content must finish, or every real lyric line must have valid timestamps, before you can " + actionName + ".",
            "Timed lyrics required",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        return false;
    }

    /// <summary>
    /// The single place where button enablement is computed. It re-parses the editor text on every
    /// call, and the lyrics TextChanged handler calls it, so it runs on every keystroke in the
    /// editor.
    /// </summary>
    private void UpdateWorkflowButtons()
    {
        var busy = _isRendering || _isGeneratingAi;
        var hasTiming = _aiContentReady || CurrentLyricsHaveUsableTiming();
        _aiSyncLyricsButton.Enabled = !busy;
        _previewButton.Enabled = !busy && hasTiming;
        _renderButton.Enabled = !busy && hasTiming;
        _cancelButton.Enabled = busy;
    }

    private bool CurrentLyricsHaveUsableTiming()
    {
        return HasUsableTiming(ParseLyrics(_lyricsTextBox.Lines));
    }

    /// <summary>
    /// Returns true when a valid local license exists, clearing the expired flag and refreshing the
    /// strip. Otherwise it explains the trial or expiry state and, on OK, opens the activation
    /// dialog.
    /// </summary>
    private bool EnsureLicensed()
    {
        if (LicenseService.HasValidLocalLicense())
        {
            _trialExpired = false;
            UpdateLicenseUi();
            return true;
        }

        var message = _trialExpired
            ? "Your license has expired. Please purchase a subscription to continue using preview, AI timing, and video export on this device."
            : "Start your trial to use preview, AI timing, and video export on this device.";
        var title = _trialExpired ? "License expired" : "Trial required";
        var choice = MessageBox.Show(this, message, title, MessageBoxButtons.OKCancel, _trialExpired ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        if (choice != DialogResult.OK)
        {
            return false;
        }

        ShowLicenseActivation();
        // Checked again because the dialog may close without leaving a valid license.
        return LicenseService.HasValidLocalLicense();
    }

    /// <summary>
    /// Opens the activation dialog with both constructor flags false. On success it clears the
    /// expired flag and refreshes the license strip.
    /// </summary>
    private void ShowLicenseActivation()
    {
        using var dialog = new LicenseActivationForm(false, false);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _trialExpired = false;
            UpdateLicenseUi();
            _statusLabel.Text = "License is active.";
        }
    }

    /// <summary>
    /// Opens the same dialog type as ShowLicenseActivation, but with the second constructor
    /// argument set to true.
    /// </summary>
    private void ShowPurchaseFlow()
    {
        using var dialog = new LicenseActivationForm(false, true);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _trialExpired = false;
            UpdateLicenseUi();
            _statusLabel.Text = "Subscription is active.";
        }
    }

    /// <summary>
    /// Runs once, after the window is first shown. With a stored license it refreshes that state,
    /// and with none it starts a trial. In both cases the banner shows a working message, and the
    /// license button stays disabled until the call ends and UpdateLicenseUi redraws the strip.
    /// </summary>
    private async Task InitializeLicenseAsync()
    {
        var cachedState = LicenseService.LoadLicense();
        if (cachedState is not null)
        {
            _licenseBannerLabel.Text = "Refreshing license...";
            _activateLicenseButton.Enabled = false;
            try
            {
                // A stored trial checks the paid subscription first. When that answer is not valid
                // and the service did respond, the cached license is refreshed instead. Stored
                // non-trial states go straight to the cached refresh.
                var validation = cachedState.IsTrial
                    ? await LicenseService.RefreshPaidSubscriptionAsync(CancellationToken.None)
                    : await LicenseService.RefreshCachedLicenseAsync(CancellationToken.None);

                if (cachedState.IsTrial && !validation.Valid && !validation.IsServiceUnavailable)
                {
                    validation = await LicenseService.RefreshCachedLicenseAsync(CancellationToken.None);
                }

                _trialExpired = validation.IsTrialExpired || validation.IsLicenseExpired;
                _statusLabel.Text = validation.Message;
            }
            catch
            {
                // Any exception keeps the stored state as it is and only changes the status text.
                _statusLabel.Text = "Using the cached license while the licensing service is unavailable.";
            }
            finally
            {
                _activateLicenseButton.Enabled = true;
                UpdateLicenseUi();
            }

            return;
        }

        _licenseBannerLabel.Text = "Starting trial...";
        _activateLicenseButton.Enabled = false;
        try
        {
            var validation = await LicenseService.StartOrRefreshTrialAsync(CancellationToken.None);
            // Only trial expiry is read here. The cached-license branch above also counts license
            // expiry.
            _trialExpired = validation.IsTrialExpired;
            _statusLabel.Text = validation.Message;
        }
        catch
        {
            _statusLabel.Text = "Trial could not be started automatically.";
        }
        finally
        {
            _activateLicenseButton.Enabled = true;
            UpdateLicenseUi();
        }
    }

    /// <summary>
    /// Reads the stored license on every call. With no state, the banner and button depend on
    /// _trialExpired, offering Subscribe or Start Trial. With a state, _trialExpired is reset, the
    /// banner shows LicenseService's status text and the button is hidden.
    /// </summary>
    private void UpdateLicenseUi()
    {
        var state = LicenseService.LoadLicense();
        _purchaseButton.Visible = LicenseService.ShouldShowPurchaseButton(state);
        if (state is null)
        {
            _licenseBannerLabel.Text = _trialExpired
                ? "License expired. Subscribe to continue using preview, AI timing, and video export."
                : "Trial not active. Start the 30-day trial before previewing, using AI, or exporting.";
            _activateLicenseButton.Text = _trialExpired ? "Subscribe" : "Start Trial";
            _toolTip.SetToolTip(_activateLicenseButton, _trialExpired
                ? "Open the license window to subscribe and reactivate Worship Maker."
                : "Start or refresh the 30-day trial for this device.");
            _activateLicenseButton.Visible = true;
            return;
        }

        _trialExpired = false;
        _licenseBannerLabel.Text = LicenseService.GetLicenseStatusText(state);
        _activateLicenseButton.Text = "Start Trial";
        _activateLicenseButton.Visible = false;
    }

    /// <summary>
    /// Shared progress sink for rendering and AI timing. It throttles repaints of small forward
    /// steps and clamps the bar into 0 to 100.
    /// </summary>
    private void OnRenderProgress(RenderProgress progress)
    {
        var now = DateTime.UtcNow;
        // Example with the bar at 40: a report of 45 arriving 100 ms after the last repaint is
        // dropped. A report of 40, 38 or 100, or any report after 150 ms, is shown, so backward
        // steps and completion always pass.
        if (progress.Percent < 100 && progress.Percent > _progressBar.Value && (now - _lastProgressUiUpdateUtc).TotalMilliseconds < 150)
        {
            return;
        }

        _lastProgressUiUpdateUtc = now;
        _progressBar.Value = Math.Clamp(progress.Percent, 0, 100);
        _statusLabel.Text = progress.Message;
    }

    /// <summary>
    /// Replaces the in-memory list with what SessionStore holds, then redraws it.
    /// </summary>
    private void LoadSessions()
    {
        _sessions = SessionStore.Load();
        RefreshSessionList();
    }

    /// <summary>
    /// Rebuilds the list newest first. It keeps only sessions whose DisplayName contains the
    /// trimmed search text, ignoring case, and an empty filter shows every session.
    /// </summary>
    private void RefreshSessionList()
    {
        _sessionsListBox.Items.Clear();
        var filter = _sessionSearchTextBox.Text.Trim();
        var sessions = _sessions.OrderByDescending(session => session.CreatedAt);

        foreach (var session in sessions)
        {
            if (!string.IsNullOrWhiteSpace(filter) &&
                !session.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _sessionsListBox.Items.Add(session);
        }
    }

    /// <summary>
    /// Owner-drawn history list. Each 32-pixel row shows the title on the left, a small local-time
    /// date on the right and a faint separator line under it.
    /// </summary>
    private sealed class SessionListBox : ListBox
    {
        public SessionListBox()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 32;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // DrawItem can arrive with index -1 when there is no item to draw.
            if (e.Index < 0)
            {
                return;
            }

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var rect = e.Bounds;
            var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            using var backBrush = new SolidBrush(selected ? Color.FromArgb(198, 145, 65) : Surface);
            e.Graphics.FillRectangle(backBrush, rect);

            if (Items[e.Index] is RenderSession session)
            {
                // The title falls back from the song title, to the audio file name without
                // extension, to "Untitled song".
                var title = string.IsNullOrWhiteSpace(session.SongTitle)
                    ? Path.GetFileNameWithoutExtension(session.AudioPath)
                    : session.SongTitle;
                if (string.IsNullOrWhiteSpace(title))
                {
                    title = "Untitled song";
                }
                var dateText = session.CreatedAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture);
                // The title gets the row width minus 150 pixels, at least 30. The 116-pixel date
                // box ends 6 pixels from the right edge.
                var titleBounds = new Rectangle(rect.Left + 12, rect.Top + 7, Math.Max(30, rect.Width - 150), rect.Height - 10);
                var dateBounds = new Rectangle(rect.Right - 122, rect.Top + 8, 116, rect.Height - 10);
                var foreground = selected ? Ink : ParchmentText;

                TextRenderer.DrawText(
                    e.Graphics,
                    title,
                    Font,
                    titleBounds,
                    foreground,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

                // A smaller font in the same family is created and disposed for each row.
                using var smallFont = new Font(Font.FontFamily, 7.5F);
                TextRenderer.DrawText(
                    e.Graphics,
                    dateText,
                    smallFont,
                    dateBounds,
                    foreground,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
            }

            using var pen = new Pen(Color.FromArgb(60, 90, 59, 29));
            e.Graphics.DrawLine(pen, rect.Left + 8, rect.Bottom - 1, rect.Right - 8, rect.Bottom - 1);
        }
    }

    /// <summary>
    /// Draws its text rotated 90 degrees counter-clockwise, centered in the control.
    /// </summary>
    private sealed class VerticalRailLabel : Control
    {
        public VerticalRailLabel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.Clear(BackColor);
            // The origin moves to the center before rotating. Offsetting the text by half its
            // measured size then centers it after the rotation.
            e.Graphics.TranslateTransform(Width / 2F, Height / 2F);
            e.Graphics.RotateTransform(-90F);
            using var brush = new SolidBrush(ForeColor);
            var size = e.Graphics.MeasureString(Text, Font);
            e.Graphics.DrawString(Text, Font, brush, -size.Width / 2F, -size.Height / 2F);
            e.Graphics.ResetTransform();
        }
    }

    /// <summary>
    /// Scroll container with a wide custom scrollbar. The content panel sits inside a clipping
    /// viewport, and scrolling moves it to a negative vertical offset equal to the scrollbar value.
    /// Its height and the scroll range are recomputed when the host lays out, and, through a
    /// deferred call, when any content child is added, removed or resized.
    /// </summary>
    private sealed class WideScrollHost : UserControl
    {
        private const int ScrollBarWidth = 22;
        private readonly Panel _viewport = new();
        private readonly VScrollBar _scrollBar = new();
        /// <summary>
        /// Re-entry guard. Resizing the viewport and the content inside UpdateLayoutBounds raises
        /// layout and size events that would call it again.
        /// </summary>
        private bool _layouting;

        public WideScrollHost()
        {
            SetStyle(ControlStyles.ResizeRedraw, true);

            ContentPanel = new Panel
            {
                AutoSize = false,
                BackColor = Surface
            };
            // Each child's SizeChanged is watched, so an auto-sizing child that grows or shrinks
            // updates the scroll range. The handler is detached when the child is removed.
            ContentPanel.ControlAdded += (_, e) =>
            {
                if (e.Control is not null)
                {
                    e.Control.SizeChanged += ContentControl_SizeChanged;
                }

                QueueLayoutUpdate();
            };
            ContentPanel.ControlRemoved += (_, e) =>
            {
                if (e.Control is not null)
                {
                    e.Control.SizeChanged -= ContentControl_SizeChanged;
                }

                QueueLayoutUpdate();
            };

            _viewport.BackColor = Surface;
            _viewport.Controls.Add(ContentPanel);
            // Each wheel event over the viewport moves one step of 48 pixels, whatever the size of
            // the delta. Wheel up lowers the value and shows content nearer the top.
            _viewport.MouseWheel += (_, e) => ScrollBy(-Math.Sign(e.Delta) * _scrollBar.SmallChange);

            _scrollBar.Width = ScrollBarWidth;
            _scrollBar.SmallChange = 48;
            _scrollBar.LargeChange = 180;
            _scrollBar.ValueChanged += (_, _) => ApplyScrollOffset();

            Controls.Add(_viewport);
            Controls.Add(_scrollBar);
        }

        public Panel ContentPanel { get; }

        /// <summary>
        /// The host color overrides the Surface default of the viewport and the content panel, so
        /// the settings column shows the host's background.
        /// </summary>
        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            _viewport.BackColor = BackColor;
            ContentPanel.BackColor = BackColor;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            UpdateLayoutBounds();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            ScrollBy(-Math.Sign(e.Delta) * _scrollBar.SmallChange);
        }

        /// <summary>
        /// BeginInvoke needs a window handle, so changes before the host is created are skipped and
        /// left to OnLayout. Deferring the call lets the child finish its own layout before sizes
        /// are measured.
        /// </summary>
        private void QueueLayoutUpdate()
        {
            if (!IsHandleCreated)
            {
                return;
            }

            BeginInvoke(new Action(UpdateLayoutBounds));
        }

        private void ContentControl_SizeChanged(object? sender, EventArgs e)
        {
            QueueLayoutUpdate();
        }

        /// <summary>
        /// Example with a 500 by 800 client and padding 8, 0, 10, 0: the viewport is 452 wide (500
        /// − 18 − 22 − 8) and 800 high, and the scrollbar sits at x 468. Content measuring 1200
        /// shows the bar with LargeChange 800 and Maximum 1199, so the highest value is 400.
        /// </summary>
        private void UpdateLayoutBounds()
        {
            if (_layouting)
            {
                return;
            }

            _layouting = true;
            try
            {
                var availableWidth = Math.Max(0, ClientSize.Width - Padding.Horizontal - ScrollBarWidth - 8);
                var availableHeight = Math.Max(0, ClientSize.Height - Padding.Vertical);
                _viewport.SetBounds(Padding.Left, Padding.Top, availableWidth, availableHeight);
                _scrollBar.SetBounds(ClientSize.Width - Padding.Right - ScrollBarWidth, Padding.Top, ScrollBarWidth, availableHeight);
                // Width is set before PerformLayout, so docked children size to the viewport width
                // before their heights are measured.
                ContentPanel.Width = availableWidth;
                ContentPanel.PerformLayout();

                var contentHeight = GetContentHeight();
                // Never shorter than the viewport, so short content still fills the area with the
                // background color.
                ContentPanel.Height = Math.Max(contentHeight, availableHeight);

                _scrollBar.Visible = contentHeight > availableHeight;
                _scrollBar.LargeChange = Math.Max(1, availableHeight);
                _scrollBar.Maximum = Math.Max(0, contentHeight - 1);
                var maxScroll = GetMaxScrollValue();
                // After the viewport grows, the old value can exceed the new range. Clamping keeps
                // the content from staying scrolled past its end.
                if (_scrollBar.Value > maxScroll)
                {
                    _scrollBar.Value = maxScroll;
                }

                ApplyScrollOffset();
            }
            finally
            {
                _layouting = false;
            }
        }

        /// <summary>
        /// Returns the lowest bottom edge plus bottom margin among the children, or 0 with none.
        /// </summary>
        private int GetContentHeight()
        {
            if (ContentPanel.Controls.Count == 0)
            {
                return 0;
            }

            var height = 0;
            foreach (Control control in ContentPanel.Controls)
            {
                height = Math.Max(height, control.Bottom + control.Margin.Bottom);
            }

            return height;
        }

        /// <summary>
        /// The highest value a scrollbar reaches by user input is Maximum − LargeChange + 1,
        /// floored at 0 when the content fits.
        /// </summary>
        private int GetMaxScrollValue()
        {
            return Math.Max(0, _scrollBar.Maximum - _scrollBar.LargeChange + 1);
        }

        /// <summary>
        /// Ignored while the bar is hidden, that is when the content fits. Otherwise the new value
        /// is clamped to 0 through the maximum.
        /// </summary>
        private void ScrollBy(int delta)
        {
            if (!_scrollBar.Visible || delta == 0)
            {
                return;
            }

            _scrollBar.Value = Math.Clamp(_scrollBar.Value + delta, 0, GetMaxScrollValue());
        }

        private void ApplyScrollOffset()
        {
            ContentPanel.Location = new Point(0, -_scrollBar.Value);
        }
    }

    private sealed class ParchmentTextBox : TextBox
    {
        public ParchmentTextBox()
        {
            BorderStyle = BorderStyle.FixedSingle;
        }
    }

    /// <summary>
    /// Lyrics panel background: a diagonal parchment gradient with faint horizontal lines every 26
    /// pixels, inset 28 from each side, running from y 74 to 42 pixels above the bottom. A frame
    /// and a faint curve near the bottom-right corner are drawn over it.
    /// </summary>
    private sealed class ParchmentTableLayoutPanel : TableLayoutPanel
    {
        public ParchmentTableLayoutPanel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                ClientRectangle,
                Color.FromArgb(249, 231, 192),
                Surface,
                System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal);
            e.Graphics.FillRectangle(brush, ClientRectangle);
            using var fiber = new Pen(Color.FromArgb(34, 156, 116, 63), 1F);
            for (var y = 74; y < Height - 42; y += 26)
            {
                e.Graphics.DrawLine(fiber, 28, y, Width - 28, y);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            DrawParchmentFrame(e.Graphics, ClientRectangle);

            using var stain = new Pen(Color.FromArgb(58, 121, 83, 40), 2F);
            var x = Width - 96;
            var y = Height - 68;
            e.Graphics.DrawBezier(stain, x, y, x + 40, y - 88, x + 80, y - 112, x + 70, y - 34);
            e.Graphics.DrawLine(stain, x + 14, y - 8, x + 88, y + 4);
        }
    }

    /// <summary>
    /// Dark panel with a vertical gradient and a gold frame. When CollapsedRailMode is true it
    /// paints only the plain app background and skips the frame. ToggleSessionsPane sets the flag
    /// to false.
    /// </summary>
    private class OrnateTableLayoutPanel : TableLayoutPanel
    {
        public OrnateTableLayoutPanel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        /// <summary>
        /// Hidden from the designer and not written into designer-generated code.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool CollapsedRailMode { get; set; }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (CollapsedRailMode)
            {
                e.Graphics.Clear(AppBackground);
                return;
            }

            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                ClientRectangle,
                DarkPanelAlt,
                DarkPanel,
                System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(brush, ClientRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            if (CollapsedRailMode)
            {
                return;
            }

            DrawGoldFrame(e.Graphics, ClientRectangle);
        }
    }

    /// <summary>
    /// Draws a 2-pixel dark outer rectangle, an inner gold rectangle inset 5 pixels, and a 16-pixel
    /// quarter circle at each corner of the inner rectangle.
    /// </summary>
    private static void DrawGoldFrame(Graphics graphics, Rectangle rectangle)
    {
        var rect = rectangle;
        rect.Width -= 1;
        rect.Height -= 1;
        using var outer = new Pen(GoldDark, 2F);
        using var inner = new Pen(Gold, 1F);

        graphics.DrawRectangle(outer, rect);
        rect.Inflate(-5, -5);
        graphics.DrawRectangle(inner, rect);
        using var cornerLine = new Pen(Gold, 1F);
        graphics.DrawArc(cornerLine, rect.Left - 5, rect.Top - 5, 16, 16, 0, 90);
        graphics.DrawArc(cornerLine, rect.Right - 11, rect.Top - 5, 16, 16, 90, 90);
        graphics.DrawArc(cornerLine, rect.Left - 5, rect.Bottom - 11, 16, 16, 270, 90);
        graphics.DrawArc(cornerLine, rect.Right - 11, rect.Bottom - 11, 16, 16, 180, 90);
    }

    /// <summary>
    /// Draws an outer rectangle. Inset 5 pixels, it adds full vertical sides and 10-pixel stubs
    /// along the top and bottom at each corner.
    /// </summary>
    private static void DrawRailFrame(Graphics graphics, Rectangle rectangle)
    {
        var rect = rectangle;
        rect.Width -= 1;
        rect.Height -= 1;
        using var outer = new Pen(GoldDark, 1F);
        using var inner = new Pen(Gold, 1F);

        graphics.DrawRectangle(outer, rect);
        rect.Inflate(-5, -5);
        graphics.DrawLine(inner, rect.Left, rect.Top, rect.Left, rect.Bottom);
        graphics.DrawLine(inner, rect.Right, rect.Top, rect.Right, rect.Bottom);
        graphics.DrawLine(inner, rect.Left, rect.Top, rect.Left + 10, rect.Top);
        graphics.DrawLine(inner, rect.Left, rect.Bottom, rect.Left + 10, rect.Bottom);
        graphics.DrawLine(inner, rect.Right - 10, rect.Top, rect.Right, rect.Top);
        graphics.DrawLine(inner, rect.Right - 10, rect.Bottom, rect.Right, rect.Bottom);
    }

    /// <summary>
    /// Draws a 2-pixel brown outer rectangle and a lighter one-pixel rectangle inset 8 pixels.
    /// </summary>
    private static void DrawParchmentFrame(Graphics graphics, Rectangle rectangle)
    {
        var rect = rectangle;
        rect.Width -= 1;
        rect.Height -= 1;
        using var outer = new Pen(Color.FromArgb(108, 72, 33), 2F);
        using var inner = new Pen(Color.FromArgb(205, 163, 91), 1F);
        graphics.DrawRectangle(outer, rect);
        rect.Inflate(-8, -8);
        graphics.DrawRectangle(inner, rect);
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with '-', then trims. A result
    /// that is only whitespace falls back to the default base name.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '-');
        }

        return string.IsNullOrWhiteSpace(value) ? "worship-lyrics" : value.Trim();
    }

    /// <summary>
    /// Native DWM entry point. The window handle is passed as nint, and the size in bytes of the
    /// int payload is passed separately.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, DwmWindowAttribute attribute, ref int attributeValue, int attributeSize);

    protected override void Dispose(bool disposing)
    {
        // Releases the components container. Controls added to Controls are disposed by
        // base.Dispose.
        if (disposing && components is not null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The values are the DWM window attribute identifiers that match these member names.
    /// </summary>
    private enum DwmWindowAttribute
    {
        UseImmersiveDarkMode = 20,
        BorderColor = 34,
        CaptionColor = 35,
        TextColor = 36
    }

    private enum ButtonKind
    {
        Primary,
        Secondary,
        Danger
    }

    /// <summary>
    /// Trims each line, drops blank ones and parses the rest. When blank lines exist, array
    /// positions therefore no longer match editor line numbers.
    /// </summary>
    private static TimedLyricLine[] ParseLyrics(IEnumerable<string> sourceLines)
    {
        return sourceLines
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(ParseLyricLine)
            .ToArray();
    }

    /// <summary>
    /// Splits an optional leading "[time]" from the lyric text. Anything that does not parse keeps
    /// the whole trimmed line as untimed text. For example, "[1:05.5] Grace" starts at 65.5 seconds
    /// with the text "Grace", while "[Verse 1] Grace" stays untimed with the brackets kept.
    /// </summary>
    private static TimedLyricLine ParseLyricLine(string line)
    {
        if (!line.StartsWith('['))
        {
            return new TimedLyricLine(null, line);
        }

        var closingBracket = line.IndexOf(']');
        // No ']' gives -1 and "[]" gives 1. Both keep the whole line as untimed text.
        if (closingBracket <= 1)
        {
            return new TimedLyricLine(null, line);
        }

        var timestampText = line.Substring(1, closingBracket - 1);
        var lyricText = line[(closingBracket + 1)..].Trim();
        // A bracket with nothing after it, such as "[Chorus]" or "[0:30]", stays untimed, brackets
        // included.
        if (string.IsNullOrWhiteSpace(lyricText))
        {
            return new TimedLyricLine(null, line);
        }

        // Accepted shapes include 1:05, 12:30, 1:05.5, 1:05.25 and 1:02:03. With a null provider,
        // parsing follows the current culture.
        string[] formats =
        [
            @"m\:ss", @"m\:ss\.f", @"m\:ss\.ff",
            @"mm\:ss", @"mm\:ss\.f", @"mm\:ss\.ff",
            @"h\:mm\:ss", @"h\:mm\:ss\.f", @"h\:mm\:ss\.ff"
        ];
        if (!TimeSpan.TryParseExact(timestampText, formats, null, out var startTime))
        {
            return new TimedLyricLine(null, line);
        }

        return new TimedLyricLine(startTime, lyricText);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(1120, 760);
        MinimumSize = new Size(980, 680);
        Text = "Worship Maker";
        WindowState = FormWindowState.Maximized;
    }

    /// <summary>
    /// True only when at least one line remains after removing section labels and a leading title,
    /// every remaining line has a start time, and the times strictly increase. For example, 0:05,
    /// 0:12, 0:12 fails on the repeat, while an untimed "Chorus" line between them is ignored.
    /// </summary>
    private static bool HasUsableTiming(TimedLyricLine[] lines)
    {
        var timingRelevantLines = GetTimingRelevantLines(lines);
        if (timingRelevantLines.Length == 0 || timingRelevantLines.Any(line => line.StartTime is null))
        {
            return false;
        }

        var timestamps = timingRelevantLines.Select(line => line.StartTime!.Value.TotalSeconds).ToArray();
        for (var i = 1; i < timestamps.Length; i++)
        {
            if (timestamps[i] - timestamps[i - 1] <= 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Adds the proper-cased title as the first video line unless the first lyric already equals
    /// it, ignoring case and extra whitespace. A blank title returns the lyrics unchanged.
    /// </summary>
    private static TimedLyricLine[] BuildVideoLyrics(string songTitle, TimedLyricLine[] lyricLines)
    {
        if (string.IsNullOrWhiteSpace(songTitle))
        {
            return lyricLines;
        }

        var titleLine = ToProperCase(songTitle);
        if (lyricLines.Length > 0 &&
            string.Equals(CleanComparableTitle(lyricLines[0].Text), CleanComparableTitle(titleLine), StringComparison.OrdinalIgnoreCase))
        {
            return lyricLines;
        }

        // When any line is timed, the title shows from 0:00. When none are, it stays untimed like
        // the rest.
        var firstLyricStart = lyricLines.Any(line => line.StartTime is not null) ? TimeSpan.Zero : (TimeSpan?)null;
        var lyricsWithTitle = new TimedLyricLine[lyricLines.Length + 1];
        lyricsWithTitle[0] = new TimedLyricLine(firstLyricStart, titleLine);
        Array.Copy(lyricLines, 0, lyricsWithTitle, 1, lyricLines.Length);
        return lyricsWithTitle;
    }

    /// <summary>
    /// Lower-cases first because TextInfo.ToTitleCase leaves all-capital words unchanged. "AMAZING
    /// grace" becomes "Amazing Grace".
    /// </summary>
    private static string ToProperCase(string value)
    {
        var normalized = value.Trim().ToLower(System.Globalization.CultureInfo.CurrentCulture);
        return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(normalized);
    }

    /// <summary>
    /// Collapses runs of whitespace to one space, so "Amazing  Grace" matches "Amazing Grace".
    /// </summary>
    private static string CleanComparableTitle(string value)
    {
        return System.Text.RegularExpressions.Regex.Replace(value, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Drops section-label lines, then drops the first remaining line when it looks like a title
    /// repeated in the line after it. HasUsableTiming therefore does not require a timestamp on
    /// such a title line.
    /// </summary>
    private static TimedLyricLine[] GetTimingRelevantLines(TimedLyricLine[] lines)
    {
        var relevantLines = lines
            .Select((line, index) => new { Line = line, Index = index })
            .Where(item => !IsTimingMetadataLine(item.Line.Text))
            .ToList();

        if (relevantLines.Count >= 2 && LooksLikeLeadingTitle(relevantLines[0].Line.Text, relevantLines[1].Line.Text))
        {
            relevantLines.RemoveAt(0);
        }

        return relevantLines.Select(item => item.Line).ToArray();
    }

    /// <summary>
    /// Example: "Amazing Grace" against "Amazing grace, how sweet the sound" gives the words
    /// amazing and grace against six words. Both are shared, 2/2 = 1.0, so the first line counts as
    /// a title.
    /// </summary>
    private static bool LooksLikeLeadingTitle(string firstText, string secondText)
    {
        var firstWords = NormalizeTimingWords(firstText);
        var secondWords = NormalizeTimingWords(secondText);
        // The first line needs 2 to 8 words, and the second at least as many.
        if (firstWords.Length < 2 || firstWords.Length > 8 || secondWords.Length < firstWords.Length)
        {
            return false;
        }

        var secondWordSet = secondWords.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sharedWordCount = firstWords.Count(secondWordSet.Contains);
        // At least three quarters of the first line's words must appear in the second. For a
        // 4-word title, 3 shared words pass (0.75) and 2 fail.
        return sharedWordCount / (double)firstWords.Length >= 0.75;
    }

    /// <summary>
    /// Strips '*' and '_', trims edge punctuation, lower-cases, then splits on spaces and
    /// punctuation. "**Amazing Grace:**" becomes the words amazing and grace.
    /// </summary>
    private static string[] NormalizeTimingWords(string text)
    {
        return text
            .Replace("*", string.Empty)
            .Replace("_", string.Empty)
            .Trim([' ', '\t', '-', '"', '\'', ':', '(', ')'])
            .ToLowerInvariant()
            .Split([' ', '\t', ',', '.', ';', ':', '!', '?', '/', '\\', '[', ']', '(', ')', '{', '}'], StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Trim())
            .Where(word => word.Length > 0)
            .ToArray();
    }

    /// <summary>
    /// Recognises section labels such as "Chorus", "**Bridge:**" or "Verse 2" after stripping
    /// markup and edge punctuation, ignoring case. Any "verse " prefix matches, but other labels
    /// must match exactly, so "Chorus 2" is not a label.
    /// </summary>
    private static bool IsTimingMetadataLine(string text)
    {
        var normalized = text
            .Replace("*", string.Empty)
            .Replace("_", string.Empty)
            .Trim([' ', '\t', '-', '"', '\'', ':', '(', ')']);

        // A line made only of stars, underscores, dashes, quotes, colons or parentheses also
        // counts as metadata.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return true;
        }

        return normalized.Equals("verse", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("verse ", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("chorus", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("final chorus", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("pre-chorus", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("pre chorus", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("bridge", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("intro", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("outro", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("refrain", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("tag", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("softly", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps the selected item text to a pixel size. Any other or missing selection falls back to
    /// 1280 by 720.
    /// </summary>
    private Size GetSelectedVideoDimensions()
    {
        var selected = _resolutionComboBox.SelectedItem?.ToString();
        return selected switch
        {
            "Instagram 9:16 (1080 x 1920)" => new Size(1080, 1920),
            "1920 x 1080" => new Size(1920, 1080),
            _ => new Size(1280, 720),
        };
    }

    /// <summary>
    /// Inverse of GetSelectedVideoDimensions, used when loading a session. The returned strings
    /// must equal the combo items exactly, because the selection is set by value, and unknown sizes
    /// map to the 1280 by 720 entry.
    /// </summary>
    private static string GetVideoDimensionsLabel(int width, int height)
    {
        return (width, height) switch
        {
            (1080, 1920) => "Instagram 9:16 (1080 x 1920)",
            (1920, 1080) => "1920 x 1080",
            _ => "1280 x 720",
        };
    }

    /// <summary>
    /// Null means the whole song. Only the two fixed lengths produce a value.
    /// </summary>
    private TimeSpan? GetSelectedClipDuration()
    {
        var selected = _clipLengthComboBox.SelectedItem?.ToString() ?? "Entire video";
        return selected switch
        {
            "30 seconds" => TimeSpan.FromSeconds(30),
            "60 seconds" => TimeSpan.FromSeconds(60),
            _ => null,
        };
    }

    /// <summary>
    /// Inverse mapping. A null duration, or any length other than exactly 30 or 60 seconds, shows
    /// "Entire video".
    /// </summary>
    private static string GetClipDurationLabel(TimeSpan? clipDuration)
    {
        return clipDuration?.TotalSeconds switch
        {
            30 => "30 seconds",
            60 => "60 seconds",
            _ => "Entire video",
        };
    }

    /// <summary>
    /// Copies every stored field into the form with invalidation suppressed, then sets AI readiness
    /// from whether the stored lyrics have usable timing. It is refused while work runs and does
    /// nothing without a selection.
    /// </summary>
    private void LoadSelectedSession()
    {
        if (_renderCancellation is not null || _aiCancellation is not null)
        {
            MessageBox.Show(this, "Cancel the current render or AI task before loading a session.", "Work in progress", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (_sessionsListBox.SelectedItem is not RenderSession session)
        {
            return;
        }

        _suppressAiContentInvalidation = true;
        try
        {
            _audioPathTextBox.Text = session.AudioPath;
            _songTitleTextBox.Text = session.SongTitle;
            _outputPathTextBox.Text = session.OutputPath;
            _backgroundImagePathTextBox.Text = session.BackgroundImagePath ?? string.Empty;
            _lyricsTextBox.Text = string.Join(Environment.NewLine, session.LyricLines.Select(line => line.ToSourceText()));
            _youtubeDescriptionTextBox.Text = session.YouTubeDescription ?? string.Empty;
            _youtubeTagsTextBox.Text = session.YouTubeTags ?? string.Empty;
            // The stored size is clamped into the input's range first, because assigning an
            // out-of-range Value throws. A stored 120 becomes 96.
            _fontSizeInput.Value = Math.Clamp(session.FontSize, (int)_fontSizeInput.Minimum, (int)_fontSizeInput.Maximum);
            _cloudsOverlayCheckBox.Checked = session.ShowClouds;
            _sparklesOverlayCheckBox.Checked = session.ShowSparkles;
            _karaokeAudioCheckBox.Checked = session.ReduceLeadVocals;
            _resolutionComboBox.SelectedItem = GetVideoDimensionsLabel(session.Width, session.Height);
            _clipLengthComboBox.SelectedItem = GetClipDurationLabel(session.ClipDuration);
            // Any stored rate other than 30 selects 24 fps.
            _frameRateComboBox.SelectedItem = session.FramesPerSecond == 30 ? "30 fps" : "24 fps";
        }
        finally
        {
            _suppressAiContentInvalidation = false;
        }

        // Readiness depends only on the stored lyrics. The stored description and tags are shown
        // either way.
        _aiContentReady = HasUsableTiming(session.LyricLines);
        UpdateWorkflowButtons();
        _statusLabel.Text = $"Loaded session: {session.DisplayName}";
    }

    /// <summary>
    /// Removes the selected entry from history after a confirmation. The audio and video files are
    /// left alone, and the store is saved only when something was removed.
    /// </summary>
    private void DeleteSelectedSession()
    {
        if (_sessionsListBox.SelectedItem is not RenderSession session)
        {
            MessageBox.Show(this, "Choose a saved song to delete.", "Delete Song", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var confirm = MessageBox.Show(
            this,
            $"Delete \"{session.DisplayName}\" from history?\r\n\r\nThis will not delete the audio file or rendered video.",
            "Delete Song",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        // Matched on the timestamp plus title, audio and output, so another entry sharing the same
        // paths stays. Zero matches means the shown list is stale, so it is refreshed without
        // saving.
        var removed = _sessions.RemoveAll(existing =>
            existing.CreatedAt == session.CreatedAt &&
            string.Equals(existing.SongTitle, session.SongTitle, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(existing.AudioPath, session.AudioPath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(existing.OutputPath, session.OutputPath, StringComparison.OrdinalIgnoreCase));

        if (removed == 0)
        {
            _statusLabel.Text = "Saved song was already removed.";
            RefreshSessionList();
            return;
        }

        SessionStore.Save(_sessions);
        RefreshSessionList();
        _statusLabel.Text = $"Deleted saved song: {session.DisplayName}";
    }

    /// <summary>
    /// Flips the pane between the full panel and the narrow rail. It resizes the shell columns,
    /// swaps which of panel and rail is visible, and resets the header columns, padding and row
    /// sizes. The rail is brought to the front of the host's z-order.
    /// </summary>
    private void ToggleSessionsPane()
    {
        _sessionsCollapsed = !_sessionsCollapsed;
        ApplySessionsPaneWidth();
        _toggleSessionsButton.Text = _sessionsCollapsed ? ">" : "<";
        _sessionsPanel.Visible = !_sessionsCollapsed;
        _sessionsCollapsedRail.Visible = _sessionsCollapsed;
        _sessionsHeaderLabel.Visible = !_sessionsCollapsed;
        _toggleSessionsButton.Visible = !_sessionsCollapsed;
        _collapsedExpandButton.Visible = false;
        _sessionSearchTextBox.Visible = !_sessionsCollapsed;
        _sessionsListBox.Visible = !_sessionsCollapsed;
        _sessionsCollapsedLabel.Visible = false;
        _sessionActionsPanel.Visible = !_sessionsCollapsed;
        _sessionsPanel.CollapsedRailMode = false;
        // When collapsed, the icon and title columns shrink to zero and the toggle column to 40
        // pixels. Expanded, they return to 40, the remaining width, and 42.
        _sessionsHeader.ColumnStyles[0].SizeType = SizeType.Absolute;
        _sessionsHeader.ColumnStyles[0].Width = _sessionsCollapsed ? 0 : 40;
        _sessionsHeader.ColumnStyles[1].SizeType = _sessionsCollapsed ? SizeType.Absolute : SizeType.Percent;
        _sessionsHeader.ColumnStyles[1].Width = _sessionsCollapsed ? 0 : 100;
        _sessionsHeader.ColumnStyles[2].SizeType = SizeType.Absolute;
        _sessionsHeader.ColumnStyles[2].Width = _sessionsCollapsed ? 40 : 42;
        _toggleSessionsButton.Margin = new Padding(4);
        _sessionsHeader.Margin = new Padding(0, 0, 0, 10);
        _sessionsPanel.Padding = new Padding(14);
        SetSessionsRowVisibility();
        _sessionsCollapsedRail.BringToFront();
        _sessionsPanel.PerformLayout();
    }

    /// <summary>
    /// Fixes the sessions panel rows: header sized to content, a 40-pixel search row, a list that
    /// fills, and a 52-pixel action row. Row styles are set by index, so all four must already
    /// exist.
    /// </summary>
    private void SetSessionsRowVisibility()
    {
        _sessionsPanel.RowStyles[0].SizeType = SizeType.AutoSize;
        _sessionsPanel.RowStyles[0].Height = 0;
        _sessionsPanel.RowStyles[1].SizeType = SizeType.Absolute;
        _sessionsPanel.RowStyles[1].Height = 40;
        _sessionsPanel.RowStyles[2].SizeType = SizeType.Percent;
        _sessionsPanel.RowStyles[2].Height = 100;
        _sessionsPanel.RowStyles[3].SizeType = SizeType.Absolute;
        _sessionsPanel.RowStyles[3].Height = 52;
    }

    /// <summary>
    /// Collapsed, the rail gets 44 pixels and the remaining width splits 37.5/62.5 between lyrics
    /// and settings. Expanded, the split is 20/30/50 percent.
    /// </summary>
    private void ApplySessionsPaneWidth()
    {
        if (_sessionsCollapsed)
        {
            _shell.ColumnStyles[0].SizeType = SizeType.Absolute;
            _shell.ColumnStyles[0].Width = 44;
            _shell.ColumnStyles[1].SizeType = SizeType.Percent;
            _shell.ColumnStyles[1].Width = 37.5F;
            _shell.ColumnStyles[2].SizeType = SizeType.Percent;
            _shell.ColumnStyles[2].Width = 62.5F;
            return;
        }

        _shell.ColumnStyles[0].SizeType = SizeType.Percent;
        _shell.ColumnStyles[0].Width = 20F;
        _shell.ColumnStyles[1].SizeType = SizeType.Percent;
        _shell.ColumnStyles[1].Width = 30F;
        _shell.ColumnStyles[2].SizeType = SizeType.Percent;
        _shell.ColumnStyles[2].Width = 50F;
    }

    /// <summary>
    /// Replaces any history entry with the same title, audio and output, ignoring case, with a
    /// fresh snapshot stamped now. It then saves and refreshes the list. The new entry is
    /// reselected by those fields, and when the search filter hides it, nothing is selected.
    /// </summary>
    private void SaveDraftSession()
    {
        var session = CreateSessionFromCurrentForm();
        _sessions.RemoveAll(existing =>
            string.Equals(existing.SongTitle, session.SongTitle, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(existing.AudioPath, session.AudioPath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(existing.OutputPath, session.OutputPath, StringComparison.OrdinalIgnoreCase));
        _sessions.Add(session);
        SessionStore.Save(_sessions);
        RefreshSessionList();
        _sessionsListBox.SelectedItem = _sessionsListBox.Items
            .OfType<RenderSession>()
            .FirstOrDefault(existing =>
                string.Equals(existing.SongTitle, session.SongTitle, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.AudioPath, session.AudioPath, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.OutputPath, session.OutputPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Snapshot of the form stamped with the current local time. Lyrics are parsed from the editor,
    /// without the title line that BuildVideoLyrics adds for rendering.
    /// </summary>
    private RenderSession CreateSessionFromCurrentForm()
    {
        var dimensions = GetSelectedVideoDimensions();
        var framesPerSecond = _frameRateComboBox.SelectedItem?.ToString() == "30 fps" ? 30 : 24;
        var backgroundImagePath = string.IsNullOrWhiteSpace(_backgroundImagePathTextBox.Text)
            ? null
            : _backgroundImagePathTextBox.Text;

        return new RenderSession(
            DateTimeOffset.Now,
            _songTitleTextBox.Text.Trim(),
            _audioPathTextBox.Text,
            _outputPathTextBox.Text,
            ParseLyrics(_lyricsTextBox.Lines),
            dimensions.Width,
            dimensions.Height,
            framesPerSecond,
            (int)_fontSizeInput.Value,
            DefaultLyricLeadSeconds,
            DefaultLeadingDelaySeconds,
            DefaultTrailingDelaySeconds,
            backgroundImagePath,
            _cloudsOverlayCheckBox.Checked,
            _sparklesOverlayCheckBox.Checked,
            DefaultFallbackDuration,
            _karaokeAudioCheckBox.Checked,
            _youtubeDescriptionTextBox.Text,
            _youtubeTagsTextBox.Text,
            GetSelectedClipDuration());
    }

    /// <summary>
    /// Keyed on output path alone: any earlier entry for the same video file, whatever its title or
    /// audio, is replaced by a snapshot of the form.
    /// </summary>
    private void SaveCompletedSession(RenderRequest request)
    {
        var session = CreateSessionFromCurrentForm();

        _sessions.RemoveAll(existing =>
            string.Equals(existing.OutputPath, session.OutputPath, StringComparison.OrdinalIgnoreCase));
        _sessions.Add(session);
        SessionStore.Save(_sessions);
        RefreshSessionList();
    }
}
