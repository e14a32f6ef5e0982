/*
 * Renders real videos through the bundled FFmpeg and checks what comes out: the start script's
 * smoke mode, a render with every option, cancellation, and a missing input, each measured by
 * probing the result. A last test checks, without rendering, how line start times are worked out
 * and looked up. Probe reads the stream line FFmpeg prints for an input given with no output, and
 * takes the length from the renderer's own duration call.
 */
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using WorshipMaker;

namespace WorshipMaker.Tests;

public sealed class RendererTests : IsolatedTest
{
    private static readonly TimedLyricLine[] Lines =
    [
        new(TimeSpan.Zero, "Test Song"),
        new(TimeSpan.FromSeconds(2), "Holy, holy, holy"),
        new(TimeSpan.FromSeconds(5), "Lord God Almighty")
    ];

    /// <summary>Width, height, frame rate, whether there is an audio stream, and the length.</summary>
    private static (int Width, int Height, double Fps, bool HasAudio, double Seconds) Probe(string path)
    {
        // Given only an input, FFmpeg prints the stream details and exits with an error, so the
        // exit code is ignored and Run's combined output is parsed.
        var text = Run(MciAudioPlayer.FindBundledFfmpeg()!, "-hide_banner", "-i", path).Output;
        var video = Regex.Match(text, @"Video: h264.*?, (\d+)x(\d+).*?, ([\d.]+) fps");
        Assert.True(video.Success, text);
        var duration = LyricVideoRenderer.GetAudioDurationAsync(path, CancellationToken.None).Result!.Value;
        return (int.Parse(video.Groups[1].Value), int.Parse(video.Groups[2].Value), double.Parse(video.Groups[3].Value), text.Contains("Audio: aac"), duration.TotalSeconds);
    }

    [Fact]
    public void The_smoke_render_mode_of_the_start_script_writes_a_short_video()
    {
        var output = Path.Combine(Path.GetTempPath(), "worship-maker-smoke.mp4");
        File.Delete(output);

        // The script writes to a fixed temp path that is not passed in, so the delete beforehand
        // keeps an old file from passing the check.
        var result = Run(Path.Combine(RepositoryRoot, "run.sh"), "--smoke-render", Tone("tone.wav", 3));

        Assert.True(result.ExitCode == 0, result.Output);
        var video = Probe(output);
        Assert.Equal((320, 180, true), (video.Width, video.Height, video.HasAudio));
        Assert.InRange(video.Seconds, 2.9, 3.2);
    }

    [Fact]
    public async Task A_render_with_every_option_has_the_requested_size_rate_and_clip_length()
    {
        var image = Path.Combine(Folder, "background.png");
        using (var bitmap = new Bitmap(64, 48))
        {
            using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.SeaGreen);
            bitmap.Save(image, ImageFormat.Png);
        }

        var output = Path.Combine(Folder, "full.mp4");
        // The tone runs 40 s but the clip is 30 s, so the length check below expects the clip, not
        // the audio.
        var request = Request(Tone("song.mp3", 40), output, Lines) with
        {
            FramesPerSecond = 30,
            LeadingDelaySeconds = 2,
            BackgroundImagePath = image,
            ShowClouds = true,
            ShowSparkles = true,
            ReduceLeadVocals = true,
            ClipDuration = TimeSpan.FromSeconds(30)
        };
        var reports = new List<RenderProgress>();

        await LyricVideoRenderer.RenderAsync(request, new SynchronousProgress(reports.Add), CancellationToken.None);

        var video = Probe(output);
        Assert.Equal((320, 180, 30.0, true), (video.Width, video.Height, video.Fps, video.HasAudio));
        Assert.InRange(video.Seconds, 29.9, 30.2);
        Assert.Equal(100, reports.Last().Percent);
    }

    [Fact]
    public async Task Cancelling_a_render_stops_it_and_leaves_no_file()
    {
        var output = Path.Combine(Folder, "cancelled.mp4");
        using var cancellation = new CancellationTokenSource();
        // Cancels on the first report; SynchronousProgress runs this at once on the rendering
        // thread, so the render sees the token set before it can finish.
        var progress = new SynchronousProgress(_ => cancellation.Cancel());

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            LyricVideoRenderer.RenderAsync(Request(Tone("song.wav", 20), output, Lines), progress, cancellation.Token));
        Assert.False(File.Exists(output));
    }

    [Fact]
    public async Task A_missing_audio_file_fails_with_the_message_from_ffmpeg()
    {
        var output = Path.Combine(Folder, "missing.mp4");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            LyricVideoRenderer.RenderAsync(Request(Path.Combine(Folder, "missing.mp3"), output, Lines), new SynchronousProgress(_ => { }), CancellationToken.None));

        Assert.Contains("No such file or directory", error.Message);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void Lines_show_from_their_time_moved_by_the_delay_and_lead_and_untimed_lines_share_the_gaps()
    {
        TimedLyricLine[] lines = [new(null, "Title"), new(TimeSpan.FromSeconds(10), "One"), new(null, "Two"), new(null, "Three"), new(TimeSpan.FromSeconds(40), "Four"), new(null, "Five")];
        var request = Request("song.mp3", "out.mp4", lines) with { LeadingDelaySeconds = 3, LyricLeadSeconds = 1 };

        var starts = LyricVideoRenderer.GetLineStarts(request, TimeSpan.FromSeconds(60));

        // One moves to 10 + 3 - 1 = 12 and Four to 42; Two and Three split the 30 s between them
        // into 22 and 32; Title, before any timed line, starts at 0 + 3 - 1 = 2; Five's 52 lies
        // midway between 42 and 62.
        Assert.Equal(new[] { 2.0, 12, 22, 32, 42, 52 }, starts.Select(start => start.TotalSeconds));
        Assert.Equal(-1, LyricVideoRenderer.GetLineIndexAt(starts, TimeSpan.FromSeconds(1.9)));
        Assert.Equal(1, LyricVideoRenderer.GetLineIndexAt(starts, TimeSpan.FromSeconds(21.9)));
        Assert.Equal(5, LyricVideoRenderer.GetLineIndexAt(starts, TimeSpan.FromSeconds(70)));
        // With no times at all, three lines share the 60 s equally, starting from zero.
        Assert.Equal(new[] { 0.0, 20, 40 }, LyricVideoRenderer.SpreadUntimedLines(new TimeSpan?[3], TimeSpan.FromSeconds(60)).Select(start => start.TotalSeconds));
    }
}
