/*
 * Plays an audio file through the Windows MCI string-command interface. Open either hands the file
 * straight to MCI or first has FFmpeg convert it to a temporary 16-bit stereo WAV, which is needed
 * for seekable or vocal-reduced playback and is also used when a direct open fails. OpenDirect
 * registers the device under this instance's alias and switches it to millisecond time, which Seek
 * and Position rely on. The _isOpen flag guards Seek, Stop, Position and Close, and Dispose closes
 * the device and deletes any temporary WAV.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace WorshipMaker;

public sealed class MciAudioPlayer : IDisposable
{
    // Subtract each stereo channel from the other to cancel centre-panned vocals,
    // then boost the result and limit it to avoid clipping. Karaoke preview and export both use it.
    // Worked example: a centre vocal of 1.0 in both channels gives 0.95 - 0.85 = 0.10 per
    // channel, while a hard-left sound of 1.0 stays at 0.95 on the left; volume 1.80 then
    // lifts these to 0.18 and 1.71, and the limiter keeps peaks at 0.95.
    internal const string ReduceLeadVocalsFilter = "aformat=channel_layouts=stereo,pan=stereo|FL=0.95*FL-0.85*FR|FR=0.95*FR-0.85*FL,volume=1.80,alimiter=limit=0.95";

    /// <summary>
    /// Each instance gets its own alias, so several players can be open at once without their MCI
    /// commands clashing.
    /// </summary>
    private readonly string _alias = "worshipmaker_" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Set only while a converted copy is in use, so DeleteTemporaryWav knows which file belongs to
    /// this player.
    /// </summary>
    private string? _temporaryWavPath;
    private bool _isOpen;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string command, StringBuilder? returnValue, int returnLength, IntPtr callback);

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool mciGetErrorString(int errorCode, StringBuilder errorText, int errorTextLength);

    public void Open(string audioPath, bool prepareSeekableCopy = false, bool reduceLeadVocals = false)
    {
        // Releases the previous device and its temporary file before the alias is reused for the
        // new file.
        Close();
        DeleteTemporaryWav();

        // Both options always need a converted file, so no direct open is tried for them.
        if (prepareSeekableCopy || reduceLeadVocals)
        {
            string workflowName = reduceLeadVocals ? "karaoke preview audio" : "preview audio";
            _temporaryWavPath = ConvertToTemporaryWav(audioPath, workflowName, reduceLeadVocals);
            OpenDirect(_temporaryWavPath);
            return;
        }

        try
        {
            OpenDirect(audioPath);
        }
        catch
        {
            // If MCI cannot open the file directly, fall back to a temporary PCM WAV copy.
            Send("close " + _alias, false);
            _temporaryWavPath = ConvertToTemporaryWav(audioPath, "audio playback", false);
            OpenDirect(_temporaryWavPath);
        }
    }

    /// <summary>
    /// Neither Play nor Pause checks _isOpen, so calling them before Open makes MCI report an error
    /// and Send throws.
    /// </summary>
    public void Play() => Send("play " + _alias);

    public void Pause() => Send("pause " + _alias);

    public void Seek(TimeSpan position)
    {
        if (!_isOpen)
        {
            return;
        }

        double milliseconds = position.TotalMilliseconds;
        if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds))
        {
            milliseconds = 0;
        }

        // NaN or infinite input becomes 0, then the value is rounded and clamped: -500 ms seeks to
        // 0, and 1234.6 ms seeks to 1235.
        long clampedMilliseconds = (long)Math.Clamp(Math.Round(milliseconds), 0, int.MaxValue);
        Send($"seek {_alias} to {clampedMilliseconds}");
    }

    public void Stop()
    {
        if (!_isOpen)
        {
            return;
        }

        Send("stop " + _alias);
        // Rewinds after stopping so the next Play starts from the beginning.
        Send("seek " + _alias + " to start");
    }

    public TimeSpan Position
    {
        get
        {
            if (!_isOpen)
            {
                return TimeSpan.Zero;
            }

            string result = SendWithResult("status " + _alias + " position");
            // The status reply is in milliseconds because OpenDirect set that time format, and a
            // reply that isn't a number reads as zero.
            return long.TryParse(result, out long milliseconds) ? TimeSpan.FromMilliseconds(milliseconds) : TimeSpan.Zero;
        }
    }

    public void Close()
    {
        if (!_isOpen)
        {
            return;
        }

        // Close never throws, and it clears _isOpen even when MCI reports an error.
        Send("close " + _alias, throwOnError: false);
        _isOpen = false;
    }

    public void Dispose()
    {
        Close();
        DeleteTemporaryWav();
    }

    private void DeleteTemporaryWav()
    {
        if (_temporaryWavPath == null)
        {
            return;
        }

        try
        {
            File.Delete(_temporaryWavPath);
        }
        catch
        {
            // Temporary preview audio is disposable.
        }

        // Cleared even when the delete fails, so a failed delete is not retried.
        _temporaryWavPath = null;
    }

    private void OpenDirect(string audioPath)
    {
        // Quoting the path lets paths with spaces work.
        Send("open \"" + audioPath + "\" alias " + _alias);
        Send("set " + _alias + " time format milliseconds");
        // Set only after both commands succeed, so a failed open leaves the player marked as
        // closed.
        _isOpen = true;
    }

    private static string ConvertToTemporaryWav(string audioPath, string workflowName, bool reduceLeadVocals)
    {
        string? ffmpeg = FindBundledFfmpeg();
        if (ffmpeg == null)
        {
            throw new InvalidOperationException("This audio format cannot be prepared for " + workflowName + ", and FFmpeg was not found for conversion.");
        }

        // A new GUID in the name keeps parallel conversions from overwriting each other.
        string wavPath = Path.Combine(Path.GetTempPath(), $"worshipmaker-sync-{Guid.NewGuid():N}.wav");
        var start = new ProcessStartInfo
        {
            FileName = ffmpeg,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        // -y overwrites without prompting and -vn drops any video stream, and the output is always
        // 16-bit PCM at 44100 Hz in two channels.
        start.ArgumentList.Add("-y");
        start.ArgumentList.Add("-hide_banner");
        start.ArgumentList.Add("-i");
        start.ArgumentList.Add(audioPath);
        start.ArgumentList.Add("-vn");
        if (reduceLeadVocals)
        {
            start.ArgumentList.Add("-af");
            start.ArgumentList.Add(ReduceLeadVocalsFilter);
        }
        start.ArgumentList.Add("-acodec");
        start.ArgumentList.Add("pcm_s16le");
        start.ArgumentList.Add("-ar");
        start.ArgumentList.Add("44100");
        start.ArgumentList.Add("-ac");
        start.ArgumentList.Add("2");
        start.ArgumentList.Add(wavPath);

        using Process process = new()
        {
            StartInfo = start
        };
        process.Start();
        // Reading stderr to the end before WaitForExit keeps FFmpeg from blocking on a full pipe.
        string errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A zero exit code alone is not trusted; the output file must also exist, and FFmpeg's
        // stderr text is added to the exception.
        if (process.ExitCode != 0 || !File.Exists(wavPath))
        {
            try
            {
                File.Delete(wavPath);
            }
            catch
            {
            }

            throw new InvalidOperationException("Could not prepare audio for " + workflowName + ".\r\n\r\n" + errors);
        }

        return wavPath;
    }

    internal static string? FindBundledFfmpeg() => FindBundledPath(Path.Combine("tools", "ffmpeg", "bin", "ffmpeg.exe"), File.Exists);

    /// <summary>
    /// Finds a path below a tools folder beside the exe, the working folder or any of their
    /// parents.
    /// </summary>
    internal static string? FindBundledPath(string relativePath, Func<string, bool> exists)
    {
        // The exe folder is searched before the working folder, and each is walked upward to its
        // root: from a bin folder it checks bin, then its parent, and so on, and the first match
        // wins.
        string[] roots = [AppContext.BaseDirectory, Environment.CurrentDirectory];
        foreach (string root in roots)
        {
            for (DirectoryInfo? directory = new(root); directory != null; directory = directory.Parent)
            {
                string candidate = Path.Combine(directory.FullName, relativePath);
                // The exists check is passed in, so the search can be run against any existence
                // test.
                if (exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    private static void Send(string command, bool throwOnError = true)
    {
        // No reply buffer and no callback are used, so only the return code is checked.
        int result = mciSendString(command, null, 0, IntPtr.Zero);
        if (result != 0 && throwOnError)
        {
            throw new InvalidOperationException(GetErrorText(result));
        }
    }

    private static string SendWithResult(string command)
    {
        var buffer = new StringBuilder(128);
        // The 128-character buffer holds the reply, and an MCI error still throws here even where
        // the caller only wants a status value.
        int result = mciSendString(command, buffer, buffer.Capacity, IntPtr.Zero);
        if (result != 0)
        {
            throw new InvalidOperationException(GetErrorText(result));
        }

        return buffer.ToString();
    }

    private static string GetErrorText(int error)
    {
        var buffer = new StringBuilder(256);
        // If MCI cannot describe the code, the message falls back to the raw error number.
        return mciGetErrorString(error, buffer, buffer.Capacity)
            ? buffer.ToString()
            : "MCI playback error " + error + ".";
    }
}
