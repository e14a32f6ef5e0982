/*
 * Opens the song's audio, keeps its own copy of the request whose lyric array only this form
 * changes, and repaints one video frame each time the position changes. That happens on the 100 ms
 * timer while playing, on Pause and Stop, and when the position bar is dragged. ShowPosition looks
 * up the live line at the player position plus the leading delay, and PaintFrame draws through
 * LyricVideoRenderer.DrawFrame into a cached bitmap. Set Line Start writes the player position
 * into the selected line and recomputes the line starts from that same shared array. The edits are
 * exposed through HasTimingEdits and EditedLyricLines.
 */
namespace WorshipMaker;

/// <summary>
/// Plays the song with the video frame drawn at the playback position, and lets the user set a
/// lyric line's start to the current position.
/// </summary>
public sealed class PreviewForm : Form
{
    // The request's lyric lines are the array that timing edits change in place.
    private readonly RenderRequest _request;
    private readonly TimeSpan _duration;
    private readonly TimedLyricLine[] _lines;
    // The title line that BuildVideoLyrics puts in front of the lyrics is shown but not edited.
    private readonly int _firstEditableLine;
    /// <summary>
    /// Loaded once from BackgroundImagePath and reused for every frame; null when the request names
    /// no image.
    /// </summary>
    private readonly Image? _background;
    private readonly MciAudioPlayer _player = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };
    /// <summary>
    /// Double buffered so the repaint on every timer tick does not flicker.
    /// </summary>
    private readonly Panel _framePanel = new DoubleBufferedPanel();
    private readonly TrackBar _positionBar = new();
    private readonly Label _positionLabel = new();
    private readonly ListBox _linesListBox = new();
    /// <summary>
    /// Line starts that GetLineIndexAt and DrawFrame compare with VideoTime; recomputed after every
    /// timing edit so the live line follows the change.
    /// </summary>
    private TimeSpan[] _lineStarts;
    /// <summary>
    /// Cached render target, rebuilt only when the scaled frame size changes.
    /// </summary>
    private Bitmap? _frame;

    public PreviewForm(RenderRequest request, TimeSpan duration, TimedLyricLine[] editableLines)
    {
        // Copying gives this form its own array, and the copy becomes the request's LyricLines
        // below, so in-place edits to _lines are what GetLineStarts and DrawFrame later see.
        _lines = request.LyricLines.ToArray();
        _request = request with { LyricLines = _lines };
        _duration = duration;
        // Lines ahead of the editable ones are title lines: with 5 request lines and 4 editable
        // lines, index 0 is the title and editing starts at 1. The result is clamped at 0 if more
        // editable lines are passed than the request holds.
        _firstEditableLine = Math.Max(0, _lines.Length - editableLines.Length);
        _lineStarts = LyricVideoRenderer.GetLineStarts(request, duration);
        _background = request.BackgroundImagePath is null ? null : Image.FromFile(request.BackgroundImagePath);
        _player.Open(request.AudioPath, reduceLeadVocals: request.ReduceLeadVocals);

        Text = "Preview - " + (string.IsNullOrWhiteSpace(request.SongTitle) ? Path.GetFileName(request.AudioPath) : request.SongTitle);
        BackColor = Form1.AppBackground;
        ForeColor = Form1.GoldLight;
        Font = new Font("Georgia", 10F);
        ClientSize = new Size(1100, 620);
        StartPosition = FormStartPosition.CenterParent;
        BuildInterface();
        RefreshLineList();
        _timer.Tick += (_, _) => ShowPosition();
        ShowPosition();
    }

    /// <summary>
    /// Set only when a start actually changes, not when the same time is written again.
    /// </summary>
    public bool HasTimingEdits { get; private set; }

    /// <summary>
    /// Leaves out the title lines, so the result lines up with the editableLines passed in.
    /// </summary>
    public TimedLyricLine[] EditedLyricLines => _lines.Skip(_firstEditableLine).ToArray();

    private void BuildInterface()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(10), BackColor = Form1.AppBackground };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(layout);

        _framePanel.Dock = DockStyle.Fill;
        _framePanel.BackColor = Color.Black;
        _framePanel.Paint += (_, e) => PaintFrame(e.Graphics);
        _framePanel.Resize += (_, _) => _framePanel.Invalidate();
        layout.Controls.Add(_framePanel, 0, 0);

        _linesListBox.Dock = DockStyle.Fill;
        _linesListBox.BackColor = Form1.DarkPanel;
        _linesListBox.ForeColor = Form1.GoldLight;
        _linesListBox.BorderStyle = BorderStyle.None;
        layout.Controls.Add(_linesListBox, 1, 0);

        var controls = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, BackColor = Form1.DarkPanel };
        layout.Controls.Add(controls, 0, 1);
        layout.SetColumnSpan(controls, 2);
        Form1.AddDialogButton(controls, new Button(), "Play", Form1.Secondary, (_, _) => { _player.Play(); _timer.Start(); });
        Form1.AddDialogButton(controls, new Button(), "Pause", Form1.Secondary, (_, _) => { _player.Pause(); ShowPosition(); });
        Form1.AddDialogButton(controls, new Button(), "Stop", Form1.Secondary, (_, _) => { _player.Stop(); _timer.Stop(); ShowPosition(); });
        _positionBar.Width = 420;
        // The bar counts tenths of a second from the duration's whole seconds, so 183.7 s gives
        // 1830; a zero duration still gets 1.
        _positionBar.Maximum = Math.Max(1, (int)_duration.TotalSeconds * 10);
        _positionBar.TickStyle = TickStyle.None;
        // Turns the bar's tenths back into seconds: value 455 seeks to 45.5 s.
        _positionBar.Scroll += (_, _) => { _player.Seek(TimeSpan.FromSeconds(_positionBar.Value / 10.0)); ShowPosition(); };
        controls.Controls.Add(_positionBar);
        _positionLabel.AutoSize = true;
        _positionLabel.Margin = new Padding(8, 10, 8, 0);
        controls.Controls.Add(_positionLabel);
        Form1.AddDialogButton(controls, new Button(), "Set Line Start", Form1.Secondary, (_, _) => SetSelectedLineStart());
    }

    /// <summary>
    /// Player time shifted by the leading delay: 10 s into the audio with a 2 s delay is 12 s of
    /// video.
    /// </summary>
    private TimeSpan VideoTime => _player.Position + TimeSpan.FromSeconds(_request.LeadingDelaySeconds);

    private void ShowPosition()
    {
        var position = _player.Position;
        // Clamped because the maximum drops the duration's fraction: at 183.5 s of a 183.7 s song,
        // 1835 would exceed 1830.
        _positionBar.Value = Math.Min(_positionBar.Maximum, (int)(position.TotalSeconds * 10));
        // A negative index means no line is live yet, and the label then shows no lyric text.
        var index = LyricVideoRenderer.GetLineIndexAt(_lineStarts, VideoTime);
        _positionLabel.Text = $"{position:m\\:ss\\.f} / {_duration:m\\:ss}   {(index >= 0 ? _lines[index].Text : string.Empty)}";
        _framePanel.Invalidate();
    }

    private void PaintFrame(Graphics graphics)
    {
        // The frame is drawn at the panel's size, keeping the video's aspect ratio.
        var scale = Math.Min(_framePanel.Width / (float)_request.Width, _framePanel.Height / (float)_request.Height);
        // A 1920 × 1080 video in a 960 × 600 panel scales by 0.5 to 960 × 540 and is drawn 30
        // pixels down. The size is at least one pixel each way because Bitmap rejects a zero size.
        var width = Math.Max(1, (int)(_request.Width * scale));
        var height = Math.Max(1, (int)(_request.Height * scale));
        if (_frame is null || _frame.Width != width || _frame.Height != height)
        {
            _frame?.Dispose();
            _frame = new Bitmap(width, height);
        }

        using (var frameGraphics = Graphics.FromImage(_frame))
        {
            LyricVideoRenderer.DrawFrame(frameGraphics, width, height, _request, _background, _lineStarts, VideoTime);
        }

        graphics.DrawImage(_frame, (_framePanel.Width - width) / 2, (_framePanel.Height - height) / 2);
    }

    private void RefreshLineList()
    {
        // Keeps the selection across the rebuild; the item count stays the same, so the index is
        // still valid, and -1 stays as no selection.
        var selected = _linesListBox.SelectedIndex;
        _linesListBox.Items.Clear();
        for (var index = 0; index < _lines.Length; index++)
        {
            var start = _lines[index].StartTime is { } time ? $"[{time:mm\\:ss\\.ff}]" : "[--:--.--]";
            _linesListBox.Items.Add($"{start} {_lines[index].Text}{(index < _firstEditableLine ? "  (title)" : string.Empty)}");
        }

        _linesListBox.SelectedIndex = selected;
    }

    private void SetSelectedLineStart()
    {
        var index = _linesListBox.SelectedIndex;
        // No selection gives -1, which is below _firstEditableLine, so this check skips an empty
        // selection as well as the title lines.
        if (index < _firstEditableLine)
        {
            return;
        }

        // Stored as the audio position without the leading delay; the delay is added only in
        // VideoTime.
        var position = _player.Position;
        if (_lines[index].StartTime == position)
        {
            return;
        }

        // Lines are records, so the slot gets a changed copy; the array slot is what the request
        // shares.
        _lines[index] = _lines[index] with { StartTime = position };
        // Recomputed so the label and the drawn frame follow the new start at once.
        _lineStarts = LyricVideoRenderer.GetLineStarts(_request, _duration);
        HasTimingEdits = true;
        RefreshLineList();
        ShowPosition();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The timer is stopped first so no tick reads the player after it is disposed.
        _timer.Stop();
        _player.Dispose();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _player.Dispose();
            // The form also owns the background image and the cached frame bitmap.
            _background?.Dispose();
            _frame?.Dispose();
        }

        base.Dispose(disposing);
    }

    private sealed class DoubleBufferedPanel : Panel
    {
        /// <summary>
        /// DoubleBuffered is protected on Control, so a subclass is needed to switch it on.
        /// </summary>
        public DoubleBufferedPanel() => DoubleBuffered = true;
    }
}
