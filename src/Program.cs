/*
 * Starts the desktop app by installing crash handlers that append exceptions to a log under local
 * application data. Command-line flags can instead select a headless smoke check, whose result
 * becomes the exit code. Otherwise the main form opens only after the cached-license check, or one
 * of the activation dialogs, returns true. The records at the end carry render settings, timed
 * lyric lines and progress reports.
 */
using System.Threading;

namespace WorshipMaker;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the
        // process, and it takes effect only if set before any form is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => LogAndShowCrash(e.Exception);
        // Exceptions from other threads are only logged here, with no dialog.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception exception)
            {
                LogCrash(exception);
            }
        };

        // The optional arguments 2 to 4 fall back to 0 or false when missing or unparsable, so
        // "--smoke-render song.mp3 1.5 x" gives a leading delay of 1.5 and a trailing delay of 0.
        if (args.Length >= 2 && args[0] == "--smoke-render")
        {
            var leadingDelay = args.Length >= 3 && double.TryParse(args[2], out var delay) ? delay : 0;
            var trailingDelay = args.Length >= 4 && double.TryParse(args[3], out var trailingDelayParsed) ? trailingDelayParsed : 0;
            var reduceLeadVocals = args.Length >= 5 && bool.TryParse(args[4], out var reduceLeadVocalsParsed) && reduceLeadVocalsParsed;
            return RunSmokeRender(args[1], leadingDelay, trailingDelay, reduceLeadVocals);
        }

        if (args.Length >= 1 && args[0] == "--smoke-ai")
        {
            return RunSmokeAi();
        }

        try
        {
            ApplicationConfiguration.Initialize();
            // Declining activation exits with 0, so a user cancel is not reported as a failure.
            if (!EnsureLicensedBeforeOpeningMainWindowAsync().GetAwaiter().GetResult())
            {
                return 0;
            }

            Application.Run(new Form1());
            return 0;
        }
        catch (Exception exception)
        {
            LogAndShowCrash(exception);
            return 1;
        }
    }

    private static async Task<bool> EnsureLicensedBeforeOpeningMainWindowAsync()
    {
        // With no cached license, the plain activation dialog opens.
        var cachedLicense = LicenseService.LoadCachedLicense();
        if (cachedLicense is not null)
        {
            var refresh = await LicenseService.RefreshCachedLicenseAsync(CancellationToken.None);
            if (refresh.Valid && LicenseService.HasValidLocalLicense())
            {
                return true;
            }

            // An unreachable service still lets an unexpired cached license through, which allows
            // offline use.
            if (refresh.IsServiceUnavailable && !cachedLicense.IsExpired)
            {
                return true;
            }

            // Expiry reported by the server and expiry of the cached copy both lead to the same
            // purchase dialog.
            if (refresh.IsLicenseExpired)
            {
                return ShowExpiredLicenseDialog();
            }

            if (cachedLicense.IsExpired)
            {
                return ShowExpiredLicenseDialog();
            }

            // Any other refresh failure stops startup and shows the service's message.
            MessageBox.Show($"Worship Maker could not validate your license.\r\n\r\n{refresh.Message}", "Worship Maker License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        return ShowLicenseDialog(false);
    }

    private static bool ShowLicenseDialog(bool trialExpired)
    {
        using var dialog = new LicenseActivationForm(trialExpired, false);
        // Pressing OK is not enough on its own, because a valid license must also be stored
        // locally.
        return dialog.ShowDialog() == DialogResult.OK && LicenseService.HasValidLocalLicense();
    }

    private static bool ShowExpiredLicenseDialog()
    {
        MessageBox.Show("Your license has expired. You will be redirected to Lemon Squeezy to purchase a Worship Maker license.", "License expired", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // Unlike ShowLicenseDialog, this dialog is built with both flags set.
        using var dialog = new LicenseActivationForm(true, true);
        return dialog.ShowDialog() == DialogResult.OK && LicenseService.HasValidLocalLicense();
    }

    private static void LogAndShowCrash(Exception exception)
    {
        LogCrash(exception);
        MessageBox.Show($"Worship Maker could not start.\r\n\r\n{exception.Message}\r\n\r\nA crash log was written to:\r\n{CrashLogPath}", "Worship Maker", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private static void LogCrash(Exception exception)
    {
        // Logging errors are swallowed so that a crash handler can never throw again.
        try
        {
            Directory.CreateDirectory(CrashLogDirectory);
            // The "O" format writes a round-trip ISO 8601 timestamp with the UTC offset.
            File.AppendAllText(CrashLogPath, $"[{DateTimeOffset.Now:O}]\r\n{exception}\r\n\r\n");
        }
        catch
        {
        }
    }

    private static string CrashLogDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WorshipMaker");
    private static string CrashLogPath => Path.Combine(CrashLogDirectory, "crash.log");

    private static int RunSmokeRender(string audioPath, double leadingDelay, double trailingDelay, bool reduceLeadVocals)
    {
        var outputPath = Path.Combine(Path.GetTempPath(), "worship-maker-smoke.mp4");
        // This is a tiny fixed render: 320x180 at 12 fps, font size 24, one second of lyric lead,
        // no background image, clouds and sparkles on, and a 3-second fallback duration.
        LyricVideoRenderer.RenderAsync(
            new RenderRequest(
                "Smoke Render",
                audioPath,
                outputPath,
                [
                    new TimedLyricLine(TimeSpan.Zero, "Holy, holy, holy"),
                    new TimedLyricLine(TimeSpan.FromSeconds(1), "Lord God Almighty"),
                    new TimedLyricLine(TimeSpan.FromSeconds(2), "Heaven and earth adore You")
                ],
                320,
                180,
                12,
                24,
                1,
                leadingDelay,
                trailingDelay,
                null,
                true,
                true,
                reduceLeadVocals,
                TimeSpan.FromSeconds(3)),
            new Progress<RenderProgress>(),
            CancellationToken.None).GetAwaiter().GetResult();

        // The exit code is 0 only if the render left a non-empty file at the fixed temp path.
        return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0 ? 0 : 1;
    }

    private static int RunSmokeAi()
    {
        // Returning 0 means only that verification did not throw, and any exception it raises
        // leaves Main logged by the AppDomain handler.
        LocalAiService.VerifyWhisperRuntime();
        return 0;
    }

}

/// <summary>
/// Callers pass these fields by position, so changing their order silently shifts the values in
/// RunSmokeRender's call.
/// </summary>
public sealed record RenderRequest(
    string SongTitle,
    string AudioPath,
    string OutputPath,
    TimedLyricLine[] LyricLines,
    int Width,
    int Height,
    int FramesPerSecond,
    int FontSize,
    double LyricLeadSeconds,
    double LeadingDelaySeconds,
    double TrailingDelaySeconds,
    string? BackgroundImagePath,
    bool ShowClouds,
    bool ShowSparkles,
    bool ReduceLeadVocals,
    TimeSpan FallbackDuration,
    TimeSpan? ClipDuration = null);

public sealed record TimedLyricLine(TimeSpan? StartTime, string Text)
{
    /// <summary>
    /// A start of 1:05.3 gives "[01:05.30] text", while a null start yields the text alone.
    /// </summary>
    public string ToSourceText() => StartTime is { } start ? $"[{start:mm\\:ss\\.ff}] {Text}" : Text;
}

public sealed record RenderProgress(int Percent, string Message);
