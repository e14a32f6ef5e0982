using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WorshipMaker;

/// <summary>
/// Draws the lyric video frame by frame with System.Drawing and encodes it with FFmpeg, which
/// reads the raw frames from its standard input and mixes in the song's audio.
/// </summary>
public static class LyricVideoRenderer
{
    /// <summary>
    /// Null when FFmpeg is missing or prints no Duration line; callers then use their own fallback.
    /// </summary>
    public static async Task<TimeSpan?> GetAudioDurationAsync(string audioPath, CancellationToken cancellationToken)
    {
        var ffmpeg = MciAudioPlayer.FindBundledFfmpeg();
        if (ffmpeg is null) return null;

        // FFmpeg prints the input's duration and then exits, since no output is named.
        var (_, errors) = await RunFfmpegAsync(ffmpeg, ["-hide_banner", "-i", audioPath], cancellationToken);
        // FFmpeg reports this on its error stream: "Duration: 00:03:25.48" gives 205.48 s. The
        // exit code is ignored because FFmpeg fails without an output.
        var match = Regex.Match(errors, @"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
        if (!match.Success) return null;
        return TimeSpan.FromHours(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))
            + TimeSpan.FromMinutes(int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture))
            + TimeSpan.FromSeconds(double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture));
    }

    public static async Task RenderAsync(RenderRequest request, IProgress<RenderProgress> progress, CancellationToken cancellationToken)
    {
        var ffmpeg = MciAudioPlayer.FindBundledFfmpeg()
            ?? throw new InvalidOperationException("FFmpeg was not found. Place ffmpeg.exe in the tools\\ffmpeg\\bin folder beside Worship Maker.");
        var audioDuration = await GetAudioDurationAsync(request.AudioPath, cancellationToken) ?? request.FallbackDuration;
        var videoDuration = GetVideoDuration(request, audioDuration);
        var lineStarts = GetLineStarts(request, audioDuration);
        // Rounded up, and at least one frame: 10.01 s at 30 fps is 301 frames.
        var frameCount = Math.Max(1, (int)Math.Ceiling(videoDuration.TotalSeconds * request.FramesPerSecond));

        // Filters run in order: vocal reduction, then the leading delay, then padding.
        var audioFilter = request.ReduceLeadVocals ? MciAudioPlayer.ReduceLeadVocalsFilter + "," : string.Empty;
        if (request.LeadingDelaySeconds > 0)
        {
            // adelay takes milliseconds, so 1.5 s becomes 1500, and all=1 delays every channel.
            audioFilter += $"adelay=delays={Math.Round(request.LeadingDelaySeconds * 1000)}:all=1,";
        }

        // apad makes the audio endless; -t then ends the file with the video, trailing delay included.
        audioFilter += "apad";
        // Raw bgra matches the B, G, R, A byte order of a 32bppArgb bitmap in memory on Windows,
        // so frames go across unconverted. Size and frame rate must match what is written.
        var start = CreateStartInfo(ffmpeg,
        [
            "-y", "-hide_banner", "-loglevel", "error",
            "-f", "rawvideo", "-pix_fmt", "bgra", "-s", $"{request.Width}x{request.Height}",
            "-framerate", request.FramesPerSecond.ToString(CultureInfo.InvariantCulture), "-i", "-",
            "-i", request.AudioPath,
            "-map", "0:v:0", "-map", "1:a:0", "-af", audioFilter,
            "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p",
            "-c:a", "aac", "-b:a", "192k",
            "-t", videoDuration.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture),
            request.OutputPath
        ]);
        start.RedirectStandardInput = true;

        using var background = request.BackgroundImagePath is null ? null : Image.FromFile(request.BackgroundImagePath);
        using var process = Process.Start(start)!;
        // The error stream is read from the start so FFmpeg never blocks on a full pipe while
        // frames are being written.
        var errorsTask = process.StandardError.ReadToEndAsync();
        // Bitmap and Graphics are reused for every frame. The sky or the covering background
        // repaints the whole frame each time.
        using var bitmap = new Bitmap(request.Width, request.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        // Rows are copied one at a time because the bitmap's stride may be wider than width × 4,
        // while rawvideo expects rows packed with no gap.
        var rowBytes = request.Width * 4;
        var frame = new byte[rowBytes * request.Height];
        try
        {
            var input = process.StandardInput.BaseStream;
            for (var index = 0; index < frameCount; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                DrawFrame(graphics, request.Width, request.Height, request, background, lineStarts, TimeSpan.FromSeconds(index / (double)request.FramesPerSecond));
                var data = bitmap.LockBits(new Rectangle(0, 0, request.Width, request.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (var row = 0; row < request.Height; row++)
                {
                    Marshal.Copy(data.Scan0 + row * data.Stride, frame, row * rowBytes, rowBytes);
                }

                // Must be unlocked before the next DrawFrame draws into the bitmap.
                bitmap.UnlockBits(data);
                await input.WriteAsync(frame, 0, frame.Length, cancellationToken);
                // Progress is reported once per second of video.
                if (index % request.FramesPerSecond == 0)
                {
                    var percent = index * 100 / frameCount;
                    progress.Report(new RenderProgress(percent, $"Rendering video... {percent}% (frame {index + 1} of {frameCount})"));
                }
            }

            // Closing the input ends FFmpeg's video stream so it can finish the file.
            process.StandardInput.Close();
        }
        catch (OperationCanceledException)
        {
            StopAndDelete(process, request.OutputPath);
            throw;
        }
        catch (IOException)
        {
            // FFmpeg closed its input early; its exit code and error text tell why.
        }

        // The wait runs off the caller's thread and cannot be cancelled itself; cancellation is
        // checked once FFmpeg has ended.
        await Task.Run(process.WaitForExit, CancellationToken.None);
        var errors = await errorsTask;
        // A cancel that arrives after the last frame still removes the output.
        if (cancellationToken.IsCancellationRequested)
        {
            StopAndDelete(process, request.OutputPath);
            throw new OperationCanceledException(cancellationToken);
        }

        // A failed encode leaves no partial file behind.
        if (process.ExitCode != 0)
        {
            StopAndDelete(process, request.OutputPath);
            throw new InvalidOperationException("FFmpeg could not render the video.\r\n\r\n" + errors.Trim());
        }

        progress.Report(new RenderProgress(100, "Finished rendering."));
    }

    internal static TimeSpan GetVideoDuration(RenderRequest request, TimeSpan audioDuration)
    {
        // The clip can only shorten the video. A 2 s lead-in, 180 s of audio and 3 s trailing make
        // 185 s; a 60 s clip gives 60 s.
        var total = TimeSpan.FromSeconds(request.LeadingDelaySeconds) + audioDuration + TimeSpan.FromSeconds(request.TrailingDelaySeconds);
        return request.ClipDuration is { } clip && clip < total ? clip : total;
    }

    /// <summary>
    /// The video time at which each lyric line appears: its start, moved by the leading delay and
    /// earlier by the lead seconds. Untimed lines are spread over the song.
    /// </summary>
    internal static TimeSpan[] GetLineStarts(RenderRequest request, TimeSpan audioDuration)
    {
        var shift = TimeSpan.FromSeconds(request.LeadingDelaySeconds - request.LyricLeadSeconds);
        return SpreadUntimedLines(request.LyricLines.Select(line => line.StartTime).ToArray(), audioDuration)
            .Select(start => start + shift)
            .ToArray();
    }

    /// <summary>
    /// Keeps every known time; each run of unknown ones is spaced evenly between its known
    /// neighbours (the song's start and end where there are none), so with no known time at all
    /// the lines share the song equally.
    /// </summary>
    internal static TimeSpan[] SpreadUntimedLines(IReadOnlyList<TimeSpan?> times, TimeSpan duration)
    {
        var result = new TimeSpan[times.Count];
        for (var index = 0; index < times.Count;)
        {
            if (times[index] is { } known)
            {
                result[index++] = known;
                continue;
            }

            var end = index;
            while (end < times.Count && times[end] is null) end++;
            var next = end < times.Count ? times[end]!.Value : duration;
            var count = end - index;
            // A leading run starts at zero: [null, null, 10 s] gives 0, 5, 10 s. An inner run
            // falls strictly between its neighbours: [2 s, null, null, 8 s] gives 2, 4, 6, 8 s. A
            // trailing run aims at the duration: [2 s, null] over 8 s gives 5 s.
            for (var offset = 0; offset < count; offset++)
            {
                result[index + offset] = index == 0
                    ? TimeSpan.FromTicks(next.Ticks * offset / count)
                    : result[index - 1] + TimeSpan.FromTicks((next - result[index - 1]).Ticks * (offset + 1) / (count + 1));
            }

            index = end;
        }

        return result;
    }

    /// <summary>
    /// The line shown at a video time: the last one that has started, or -1 before the first.
    /// </summary>
    internal static int GetLineIndexAt(TimeSpan[] lineStarts, TimeSpan time)
    {
        // Every line is scanned, so if starts are out of order the highest index that has begun
        // wins.
        var shown = -1;
        for (var index = 0; index < lineStarts.Length; index++)
        {
            if (lineStarts[index] <= time) shown = index;
        }

        return shown;
    }

    /// <summary>
    /// Draws one frame of the video at the given video time, at any size; the lyric size scales
    /// with the height.
    /// </summary>
    internal static void DrawFrame(Graphics graphics, int width, int height, RenderRequest request, Image? background, TimeSpan[] lineStarts, TimeSpan time)
    {
        var seconds = time.TotalSeconds;
        // Set on each call because the same Graphics is used for every frame.
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.Bilinear;
        graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
        if (background is null)
        {
            DrawSky(graphics, width, height, seconds);
        }
        else
        {
            DrawBackgroundImage(graphics, width, height, background, seconds);
        }

        if (request.ShowClouds) DrawClouds(graphics, width, height, seconds);
        if (request.ShowSparkles) DrawSparkles(graphics, width, height, seconds);

        var index = GetLineIndexAt(lineStarts, time);
        if (index >= 0 && index < request.LyricLines.Length)
        {
            DrawLyric(graphics, width, height, request.LyricLines[index].Text, request.FontSize);
        }
    }

    /// <summary>
    /// Between -1 and 1, repeating every period seconds.
    /// </summary>
    private static double Wave(double seconds, double period, double phase = 0) => Math.Sin(2 * Math.PI * seconds / period + phase);

    /// <summary>
    /// An amount of 0 gives from and 1 gives to; the result is always opaque. Halfway between (18,
    /// 48, 104) and (58, 40, 112) is (38, 44, 108).
    /// </summary>
    private static Color Mix(Color from, Color to, double amount) => Color.FromArgb(
        (int)(from.R + (to.R - from.R) * amount),
        (int)(from.G + (to.G - from.G) * amount),
        (int)(from.B + (to.B - from.B) * amount));

    private static void DrawSky(Graphics graphics, int width, int height, double seconds)
    {
        // Goes from 0 to 1 and back over a 30-second cycle.
        var shift = (Wave(seconds, 30) + 1) / 2;
        var bounds = new Rectangle(0, 0, width, height);
        using (var sky = new LinearGradientBrush(bounds, Mix(Color.FromArgb(18, 48, 104), Color.FromArgb(58, 40, 112), shift), Mix(Color.FromArgb(238, 164, 92), Color.FromArgb(250, 206, 140), shift), LinearGradientMode.Vertical))
        {
            graphics.FillRectangle(sky, bounds);
        }

        // A soft glow of light that rises and sinks slowly.
        var radius = height * 0.55f;
        var centre = new PointF(width * (0.5f + 0.08f * (float)Wave(seconds, 45)), height * (0.78f + 0.04f * (float)Wave(seconds, 20)));
        using var glowPath = new GraphicsPath();
        glowPath.AddEllipse(centre.X - radius, centre.Y - radius, radius * 2, radius * 2);
        // The glow fades from its centre to fully transparent at the edge.
        using var glow = new PathGradientBrush(glowPath) { CenterColor = Color.FromArgb(150, 255, 236, 190), SurroundColors = [Color.FromArgb(0, 255, 236, 190)] };
        graphics.FillPath(glow, glowPath);
    }

    private static void DrawBackgroundImage(Graphics graphics, int width, int height, Image background, double seconds)
    {
        // Scaled to cover the frame, with a slow looping zoom and pan that stays inside the image.
        var scale = Math.Max(width / (float)background.Width, height / (float)background.Height) * (1.08f + 0.04f * (float)Wave(seconds, 40));
        var drawWidth = background.Width * scale;
        var drawHeight = background.Height * scale;
        var x = (width - drawWidth) / 2 + (drawWidth - width) / 2 * 0.8f * (float)Wave(seconds, 60);
        var y = (height - drawHeight) / 2 + (drawHeight - height) / 2 * 0.8f * (float)Wave(seconds, 50, 1);
        graphics.DrawImage(background, x, y, drawWidth, drawHeight);
    }

    private static void DrawClouds(Graphics graphics, int width, int height, double seconds)
    {
        // A fixed seed and the same order of random calls give the same clouds in every frame,
        // moved only by time. Adding or reordering calls changes every cloud.
        var random = new Random(11);
        for (var cloud = 0; cloud < 7; cloud++)
        {
            var cloudWidth = width * (0.25f + 0.2f * (float)random.NextDouble());
            var cloudHeight = cloudWidth * 0.32f;
            var speed = width * (0.006 + 0.01 * random.NextDouble());
            var travel = width + cloudWidth;
            // Wraps over width plus cloud width, so a cloud is fully off the right edge before it
            // re-enters at the left.
            var x = (float)((random.NextDouble() * travel + seconds * speed) % travel) - cloudWidth;
            var y = height * (0.04f + 0.5f * (float)random.NextDouble());
            using var brush = new SolidBrush(Color.FromArgb(40 + random.Next(40), 255, 255, 255));
            for (var puff = 0; puff < 5; puff++)
            {
                var puffWidth = cloudWidth * (0.35f + 0.25f * (float)random.NextDouble());
                var puffHeight = cloudHeight * (0.6f + 0.4f * (float)random.NextDouble());
                graphics.FillEllipse(brush, x + (cloudWidth - puffWidth) * puff / 4f, y + (cloudHeight - puffHeight) * (float)random.NextDouble(), puffWidth, puffHeight);
            }
        }
    }

    private static void DrawSparkles(Graphics graphics, int width, int height, double seconds)
    {
        // The same fixed-seed rule as the clouds applies here.
        var random = new Random(23);
        // Sparkle size follows the height with a 2 px minimum: 4.5 px at 1080.
        var size = Math.Max(2f, height / 240f);
        for (var sparkle = 0; sparkle < 48; sparkle++)
        {
            var x = (float)(random.NextDouble() * width + Wave(seconds, 6 + random.NextDouble() * 6) * size * 3);
            var rise = height * (0.01 + 0.02 * random.NextDouble());
            // Adding height before the second modulo keeps y inside the frame, since % can give a
            // negative result here.
            var y = (float)((random.NextDouble() * height - seconds * rise) % height + height) % height;
            var twinkle = (Wave(seconds, 1.5 + random.NextDouble() * 2, random.NextDouble() * 6) + 1) / 2;
            using var halo = new SolidBrush(Color.FromArgb((int)(70 * twinkle), 255, 240, 200));
            using var core = new SolidBrush(Color.FromArgb((int)(80 + 175 * twinkle), 255, 252, 235));
            graphics.FillEllipse(halo, x - size * 2, y - size * 2, size * 4, size * 4);
            graphics.FillEllipse(core, x - size / 2, y - size / 2, size, size);
        }
    }

    private static void DrawLyric(Graphics graphics, int width, int height, string text, int fontSize)
    {
        // FontSize is given for a 1080-line frame; the text wraps inside the middle of the frame.
        var pixels = fontSize * height / 1080f;
        using var font = new Font("Georgia", pixels, FontStyle.Bold, GraphicsUnit.Pixel);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        var bounds = new RectangleF(width * 0.08f, height * 0.1f, width * 0.84f, height * 0.8f);
        using var path = new GraphicsPath();
        path.AddString(text, font.FontFamily, (int)FontStyle.Bold, pixels, bounds, format);

        // A shadow and a dark outline keep the white text readable over any background.
        using (var shadow = (GraphicsPath)path.Clone())
        using (var shadowBrush = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
        {
            using var offset = new Matrix();
            offset.Translate(pixels * 0.05f, pixels * 0.05f);
            shadow.Transform(offset);
            graphics.FillPath(shadowBrush, shadow);
        }

        // The outline is at least 2 px wide. The fill drawn after it covers its inner half.
        using var outline = new Pen(Color.FromArgb(200, 10, 12, 20), Math.Max(2f, pixels * 0.12f)) { LineJoin = LineJoin.Round };
        graphics.DrawPath(outline, path);
        graphics.FillPath(Brushes.White, path);
    }

    /// <summary>
    /// Runs FFmpeg to its end and gives its exit code and error text; cancelling stops it.
    /// </summary>
    internal static async Task<(int ExitCode, string Errors)> RunFfmpegAsync(string ffmpeg, string[] arguments, CancellationToken cancellationToken)
    {
        using var process = Process.Start(CreateStartInfo(ffmpeg, arguments))!;
        // Read while waiting, so a full error pipe cannot stall FFmpeg.
        var errors = process.StandardError.ReadToEndAsync();
        // Cancelling kills FFmpeg, which ends the wait. The registration is disposed before the
        // exit code is read.
        using (cancellationToken.Register(() => StopAndDelete(process, null)))
        {
            await Task.Run(process.WaitForExit, CancellationToken.None);
        }

        cancellationToken.ThrowIfCancellationRequested();
        return (process.ExitCode, await errors);
    }

    /// <summary>
    /// Kills and then waits, so FFmpeg has let go of the output file before it is deleted. A null
    /// path only stops the process.
    /// </summary>
    private static void StopAndDelete(Process process, string? outputPath)
    {
        try
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
        catch (InvalidOperationException)
        {
            // It had already ended.
        }

        try
        {
            if (outputPath is not null) File.Delete(outputPath);
        }
        catch (IOException)
        {
        }
    }

    private static ProcessStartInfo CreateStartInfo(string ffmpeg, string[] arguments)
    {
        var start = new ProcessStartInfo
        {
            FileName = ffmpeg,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        // ArgumentList passes each argument as it is, so paths with spaces need no quoting.
        // UseShellExecute must be false for redirected streams.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }
}
