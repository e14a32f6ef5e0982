/*
 * Describes one video render's settings as an immutable record and keeps a capped history of them
 * in a JSON file under the user's local application data folder. FromRequest copies a render
 * request into a session stamped with the current local time, leaving the YouTube description and
 * tags empty. Save writes the newest sessions, replacing the whole file, and Load reads that list
 * back.
 */
using System.IO;
using System.Text.Json;

namespace WorshipMaker;

public sealed record RenderSession(
    DateTimeOffset CreatedAt,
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
    string BackgroundImagePath,
    bool ShowClouds,
    bool ShowSparkles,
    TimeSpan FallbackDuration,
    bool ReduceLeadVocals = false,
    string YouTubeDescription = "",
    string YouTubeTags = "",
    TimeSpan? ClipDuration = null)
{
    public string DisplayName
    {
        get
        {
            // The audio file name without its extension is only a fallback. A non-blank SongTitle
            // replaces it, so "Amazing.mp3" with a blank title shows "Amazing" followed by the
            // creation time.
            var title = string.IsNullOrWhiteSpace(AudioPath) ? "Untitled song" : Path.GetFileNameWithoutExtension(AudioPath);
            if (!string.IsNullOrWhiteSpace(SongTitle)) title = SongTitle;
            return $"{title} - {CreatedAt:yyyy-MM-dd HH:mm}";
        }
    }

    public static RenderSession FromRequest(RenderRequest request)
    {
        // Arguments are positional, so their order must match the record's parameter list exactly.
        return new RenderSession(
            DateTimeOffset.Now,
            request.SongTitle,
            request.AudioPath,
            request.OutputPath,
            request.LyricLines,
            request.Width,
            request.Height,
            request.FramesPerSecond,
            request.FontSize,
            request.LyricLeadSeconds,
            request.LeadingDelaySeconds,
            request.TrailingDelaySeconds,
            request.BackgroundImagePath,
            request.ShowClouds,
            request.ShowSparkles,
            request.FallbackDuration,
            request.ReduceLeadVocals,
            "",
            "",
            request.ClipDuration);
    }
}

public static class SessionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WorshipMaker",
        "sessions.json");

    public static List<RenderSession> Load()
    {
        if (!File.Exists(StorePath)) return [];
        try
        {
            // A missing file, a JSON null, or any read or parse failure all yield an empty history
            // rather than an exception.
            return JsonSerializer.Deserialize<List<RenderSession>>(File.ReadAllText(StorePath)) ?? [];
        }
        catch
        {
            return [];
        }
    }

    public static void Save(IEnumerable<RenderSession> sessions)
    {
        var directory = Path.GetDirectoryName(StorePath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // Sorting newest-first before Take keeps the 50 most recent. Saving 60 sessions drops the
        // 10 oldest.
        var recent = sessions.OrderByDescending(session => session.CreatedAt).Take(50).ToList();
        File.WriteAllText(StorePath, JsonSerializer.Serialize(recent, JsonOptions));
    }
}
