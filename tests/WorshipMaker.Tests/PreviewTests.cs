/*
 * Drives the preview window through its buttons, list and slider: each test opens it on a short
 * generated tone with a title line ahead of two timed lyric lines, plays it while pumping the
 * message loop, and then checks the shown line, the slider, the timing edits the window hands
 * back, and the converted audio copy it plays for MP3 or karaoke input.
 */
using WorshipMaker;

namespace WorshipMaker.Tests;

public sealed class PreviewTests : IsolatedTest
{
    private static readonly TimedLyricLine[] EditableLines =
    [
        new(TimeSpan.FromSeconds(0.4), "Holy, holy, holy"),
        new(TimeSpan.FromSeconds(1), "Lord God Almighty")
    ];

    /// <summary>Opens the preview as Form1 does: the request holds the title line in front.</summary>
    private PreviewForm OpenPreview(string audioPath, bool karaoke = false)
    {
        // The title sits at zero ahead of the editable lines, so in the window's list index 0 is
        // the title and index 2 is "Lord God Almighty".
        var request = Request(audioPath, Path.Combine(Folder, "out.mp4"), [new(TimeSpan.Zero, "Test Song"), .. EditableLines]) with { ReduceLeadVocals = karaoke };
        var preview = new PreviewForm(request, TimeSpan.FromSeconds(3), EditableLines);
        preview.Show();
        return preview;
    }

    /// <summary>
    /// The preview is opened with a 3 second length, so the position label is the one whose text
    /// carries that total.
    /// </summary>
    private static Label PositionLabel(Form preview) => Find<Label>(preview, label => label.Text.Contains(" / 0:03"));

    [Fact]
    public void Playing_moves_the_position_and_the_shown_line_along()
    {
        using var preview = OpenPreview(Tone("song.wav", 3));
        Assert.Contains("Test Song", PositionLabel(preview).Text);

        Button(preview, "Play").PerformClick();
        Pump(() => PositionLabel(preview).Text.Contains("Lord God Almighty"), 5);

        Assert.Contains("Lord God Almighty", PositionLabel(preview).Text);
        Assert.True(Find<TrackBar>(preview).Value >= 10);
    }

    [Fact]
    public void Setting_a_line_start_gives_back_the_edited_lines_without_the_title()
    {
        using var preview = OpenPreview(Tone("song.wav", 3));
        var lines = Find<ListBox>(preview);
        Button(preview, "Play").PerformClick();
        // Nothing is awaited here; the loop only runs for 0.6 s, so playback has passed the 0.5 s
        // lower bound checked below.
        Pump(() => false, 0.6);
        Button(preview, "Pause").PerformClick();

        lines.SelectedIndex = 0;
        Button(preview, "Set Line Start").PerformClick();
        // Setting a start on the title line does not count as an edit.
        Assert.False(preview.HasTimingEdits);

        lines.SelectedIndex = 2;
        Button(preview, "Set Line Start").PerformClick();

        Assert.True(preview.HasTimingEdits);
        var edited = preview.EditedLyricLines;
        Assert.Equal(new[] { "Holy, holy, holy", "Lord God Almighty" }, edited.Select(line => line.Text));
        Assert.Equal(TimeSpan.FromSeconds(0.4), edited[0].StartTime);
        Assert.InRange(edited[1].StartTime!.Value.TotalSeconds, 0.5, 3);
        Assert.StartsWith(edited[1].ToSourceText(), lines.Items[2].ToString());
    }

    [Theory]
    [InlineData("song.mp3", false)]
    [InlineData("song.wav", true)]
    public void Mp3_and_karaoke_audio_play_through_a_converted_copy(string name, bool karaoke)
    {
        using var preview = OpenPreview(Tone(name, 3), karaoke);
        Button(preview, "Play").PerformClick();
        Pump(() => Find<TrackBar>(preview).Value >= 5, 5);

        Assert.True(Find<TrackBar>(preview).Value >= 5);
        Assert.NotEmpty(Directory.GetFiles(Path.GetTempPath(), "worshipmaker-sync-*.wav"));
    }
}
