using System.Text.RegularExpressions;
using Whisper.net;

namespace WorshipMaker;

public sealed record YouTubeMetadata(string Description, string[] Tags);

internal sealed record RecognizedWord(string Text, TimeSpan Start);

/// <summary>
/// The AI steps that run on this computer: section-label cleanup, lyric timing with Whisper
/// (through Whisper.net and a ggml model in tools/whisper), and the video description and tags.
/// </summary>
public static class LocalAiService
{
    /// <summary>
    /// The whole text must be a label: a name, an optional number and an optional repeat count.
    /// "Chorus 2 x3" matches; "Chorus of angels" does not.
    /// </summary>
    private static readonly Regex SectionLabel = new(
        @"^(verse|chorus|final chorus|pre-?chorus|pre chorus|bridge|intro|outro|refrain|tag|interlude|instrumental|ending|hook|vamp|coda|turnaround)(\s*\d+)?(\s*[x×]\s*\d+)?$",
        RegexOptions.IgnoreCase);

    private static readonly HashSet<string> CommonWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "you", "your", "for", "with", "that", "this", "are", "was", "will", "all", "our", "his", "her", "who",
        "from", "have", "has", "not", "but", "one", "can", "into", "upon", "unto", "what", "when", "there", "they", "them",
        "then", "than", "how", "now", "its", "it's", "i'm", "i'll", "we'll", "you're", "shall", "been", "were", "let", "like",
        "just", "every", "ever", "more", "come", "came", "over", "through", "here", "where", "only", "oh", "yeah"
    };

    /// <summary>
    /// Line order is kept; only label lines are dropped.
    /// </summary>
    public static Task<TimedLyricLine[]> RemoveLyricLabelsAsync(TimedLyricLine[] lines, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(lines.Where(line => !IsSectionLabel(line.Text)).ToArray());
    }

    internal static bool IsSectionLabel(string text)
    {
        // Emphasis marks are removed and brackets and punctuation trimmed from both ends, so
        // "[Verse 1]:" and "**Bridge**" count as labels too.
        var label = text.Replace("*", string.Empty).Replace("_", string.Empty).Trim(' ', '\t', '[', ']', '(', ')', '{', '}', ':', '-', '"', '\'', '.');
        return SectionLabel.IsMatch(label);
    }

    public static async Task<TimedLyricLine[]> SyncLyricsAsync(string audioPath, TimedLyricLine[] lines, IProgress<RenderProgress> progress, CancellationToken cancellationToken)
    {
        var modelFolder = MciAudioPlayer.FindBundledPath(Path.Combine("tools", "whisper"), Directory.Exists);
        // Sorting by name keeps the choice stable when several models are present.
        var modelPath = modelFolder is null ? null : Directory.GetFiles(modelFolder, "*.bin").OrderBy(path => path, StringComparer.Ordinal).FirstOrDefault();
        if (modelPath is null)
        {
            throw new FileNotFoundException("No Whisper model was found. Put a ggml Whisper model (.bin) in the tools\\whisper folder beside Worship Maker.");
        }

        var ffmpeg = MciAudioPlayer.FindBundledFfmpeg()
            ?? throw new InvalidOperationException("FFmpeg was not found for preparing the audio for Whisper. Place ffmpeg.exe in the tools\\ffmpeg\\bin folder.");
        // A unique name for each run, deleted in the finally whether timing succeeds or not.
        var wavPath = Path.Combine(Path.GetTempPath(), $"worshipmaker-whisper-{Guid.NewGuid():N}.wav");
        try
        {
            progress.Report(new RenderProgress(5, "Preparing audio for Whisper..."));
            await ConvertToWhisperWavAsync(ffmpeg, audioPath, wavPath, cancellationToken);
            // 16-bit mono samples at 16 kHz, after a 44-byte header.
            var duration = TimeSpan.FromSeconds(Math.Max(0, new FileInfo(wavPath).Length - 44) / 32000.0);

            progress.Report(new RenderProgress(15, "Loading the Whisper model..."));
            var words = new List<RecognizedWord>();
            using (var factory = WhisperFactory.FromPath(modelPath))
            using (var processor = factory.CreateBuilder().WithLanguage("auto").WithTokenTimestamps().Build())
            using (var audio = File.OpenRead(wavPath))
            {
                await foreach (var segment in processor.ProcessAsync(audio, cancellationToken))
                {
                    words.AddRange(ToWords(segment));
                    // Recognition fills 20 to 90 percent in proportion to the segment's end. The
                    // minimum of one second avoids dividing by zero for very short audio.
                    var percent = 20 + (int)(70 * Math.Min(1, segment.End.TotalSeconds / Math.Max(1, duration.TotalSeconds)));
                    progress.Report(new RenderProgress(percent, $"Listening to the song... {segment.End:m\\:ss}"));
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new RenderProgress(95, "Matching lyrics to the recognised words..."));
            var starts = MatchLines(lines.Select(line => line.Text).ToArray(), words, duration);
            progress.Report(new RenderProgress(100, "Lyrics timed."));
            // One time per line, in the same order, so starts[index] belongs to lines[index].
            return lines.Select((line, index) => new TimedLyricLine(starts[index], line.Text)).ToArray();
        }
        finally
        {
            try
            {
                File.Delete(wavPath);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Mono 16-bit samples at 16 kHz make 32,000 bytes a second, the rate the duration is worked
    /// out from: 3,200,044 bytes is 100 s. Dropping metadata and +bitexact keep the header at the
    /// plain 44 bytes.
    /// </summary>
    private static async Task ConvertToWhisperWavAsync(string ffmpeg, string audioPath, string wavPath, CancellationToken cancellationToken)
    {
        var (exitCode, errors) = await LyricVideoRenderer.RunFfmpegAsync(ffmpeg,
            ["-y", "-hide_banner", "-i", audioPath, "-vn", "-map_metadata", "-1", "-fflags", "+bitexact", "-ac", "1", "-ar", "16000", "-c:a", "pcm_s16le", wavPath],
            cancellationToken);
        if (exitCode != 0)
        {
            throw new InvalidOperationException("Could not prepare the audio for Whisper.\r\n\r\n" + errors);
        }
    }

    /// <summary>
    /// Joins Whisper's tokens into words (a token that starts with a space starts a word); token
    /// times are in hundredths of a second.
    /// </summary>
    private static IEnumerable<RecognizedWord> ToWords(SegmentData segment)
    {
        var words = new List<RecognizedWord>();
        foreach (var token in segment.Tokens ?? [])
        {
            var text = token.Text ?? string.Empty;
            // Markers beginning "[_" or "<|" are not words and are skipped.
            if (text.Length == 0 || text.StartsWith("[_", StringComparison.Ordinal) || text.StartsWith("<|", StringComparison.Ordinal)) continue;
            // Hundredths to milliseconds: a token start of 1234 is 12.34 s. A token never starts
            // before its segment.
            var start = TimeSpan.FromMilliseconds(token.Start * 10);
            if (start < segment.Start) start = segment.Start;
            // The first token always opens a word. After that, a token without a leading space
            // continues the last word, so " glo" then "ry" gives "glory".
            if (words.Count == 0 || text.StartsWith(" ", StringComparison.Ordinal))
            {
                words.Add(new RecognizedWord(text.Trim(), start));
            }
            else
            {
                words[words.Count - 1] = words[words.Count - 1] with { Text = words[words.Count - 1].Text + text };
            }
        }

        // Words that are only punctuation normalise to nothing and are dropped.
        return words.Where(word => Normalize(word.Text).Length > 0);
    }

    /// <summary>
    /// Gives each line the start of the first recognised words, after the previous line's match,
    /// that begin with its first word and hold its next word close by (a one-word line needs its
    /// word only). Unmatched lines go between their matched neighbours, or share the song evenly
    /// when nothing matched. Times are whole hundredths, strictly increasing and inside the audio.
    /// </summary>
    internal static TimeSpan[] MatchLines(string[] lines, IReadOnlyList<RecognizedWord> words, TimeSpan duration)
    {
        // Both sides go through Normalize so they compare letter for letter.
        var recognized = words.Select(word => Normalize(word.Text)).ToArray();
        var starts = new TimeSpan?[lines.Length];
        // The cursor only moves forward, so lines match in order and no recognised word is used
        // twice. A line that finds no match leaves the cursor where it was.
        var cursor = 0;
        for (var index = 0; index < lines.Length; index++)
        {
            var lineWords = Regex.Split(Normalize(lines[index]), @"\s+").Where(word => word.Length > 0).ToArray();
            // A line with no words after normalising stays untimed and is spread later.
            if (lineWords.Length == 0) continue;
            for (var position = cursor; position < recognized.Length; position++)
            {
                if (recognized[position] != lineWords[0]) continue;
                // The second word may come up to three words later, allowing two extra or misheard
                // words in between.
                var window = recognized.Skip(position + 1).Take(3);
                if (lineWords.Length > 1 && !window.Contains(lineWords[1])) continue;
                starts[index] = words[position].Start;
                cursor = position + 1;
                break;
            }
        }

        var times = LyricVideoRenderer.SpreadUntimedLines(starts, duration);
        var step = TimeSpan.FromMilliseconds(10);
        var result = new TimeSpan[times.Length];
        for (var index = 0; index < times.Length; index++)
        {
            // Rounded to whole hundredths: 12.346 s becomes 12.35 s.
            var time = TimeSpan.FromMilliseconds(Math.Round(times[index].TotalMilliseconds / 10) * 10);
            // Leaves one 10 ms step for this line and each after it before the end. With 3 lines
            // and 10 s, the latest starts are 9.97, 9.98 and 9.99 s. When the audio is too short
            // for that, the cap is skipped.
            var latest = duration - TimeSpan.FromTicks(step.Ticks * (times.Length - index));
            // Each start is at least 10 ms after the one before.
            if (index > 0 && time <= result[index - 1]) time = result[index - 1] + step;
            result[index] = time > latest && latest >= TimeSpan.Zero ? latest : time;
        }

        // Lines pushed back against the end are spaced backwards from it.
        for (var index = times.Length - 2; index >= 0; index--)
        {
            if (result[index] >= result[index + 1]) result[index] = result[index + 1] - step;
        }

        return result;
    }

    /// <summary>
    /// Lower-cases, turns a curly apostrophe straight, and keeps only letters, digits, apostrophes
    /// and spaces: "Oh, Lord!" becomes "oh lord".
    /// </summary>
    private static string Normalize(string text) =>
        Regex.Replace(text.ToLowerInvariant().Replace("’", "'"), @"[^\p{L}\p{N}'\s]", string.Empty).Trim();

    public static Task<YouTubeMetadata> GenerateYouTubeMetadataAsync(string songTitle, TimedLyricLine[] lines, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var title = string.IsNullOrWhiteSpace(songTitle) ? "Worship Song" : songTitle.Trim();
        var lyricLines = lines.Select(line => line.Text.Trim()).Where(text => text.Length > 0 && !IsSectionLabel(text)).ToArray();
        // Quotes the first four lyric lines and adds "..." when there are more.
        var description = $"{title} (Lyric Video)\r\n\r\n"
            + string.Join("\r\n", lyricLines.Take(4))
            + (lyricLines.Length > 4 ? "\r\n..." : string.Empty)
            + $"\r\n\r\nA worship lyric video of {title}, with every line of the lyrics shown in time with the song over an animated background. Sing along in worship.";

        // The song's most telling words: the longer words it repeats most, leaving out common ones.
        var keywords = lyricLines
            .SelectMany(text => Regex.Split(Normalize(text), @"\s+"))
            .Where(word => word.Length >= 4 && !CommonWords.Contains(word))
            .GroupBy(word => word)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .Take(6)
            .Select(group => group.Key);
        // The fixed tags come first so Distinct keeps them. A keyword equal to the title, ignoring
        // case, is dropped.
        var tags = new[] { title, "worship", "lyrics", "lyric video", $"{title} lyrics" }
            .Concat(keywords)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return Task.FromResult(new YouTubeMetadata(description, tags));
    }

    public static void VerifyWhisperRuntime()
    {
        Console.WriteLine(WhisperFactory.GetRuntimeInfo());
    }
}
