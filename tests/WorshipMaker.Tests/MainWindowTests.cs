/*
 * Drives the main window as a user would. Each test shows a Form1 under a PumpedContext, fills
 * fields found by their labels or text, clicks buttons, and checks what SessionStore saved and
 * what the fields hold. The tests cover saving and reloading a session, refusing to load while an
 * AI task runs, search filtering, New Song, collapsing the sessions pane, and when Preview and
 * Render Video are enabled.
 */
using System.Reflection;
using WorshipMaker;

namespace WorshipMaker.Tests;

public sealed class MainWindowTests : IsolatedTest
{
    /// <summary>
    /// The lyrics box is told apart as the text box that accepts Return.
    /// </summary>
    private static TextBox Lyrics(Form form) => Find<TextBox>(form, box => box.AcceptsReturn);

    /// <summary>
    /// The sessions list is found as the form's ListBox, with no filter.
    /// </summary>
    private static ListBox Sessions(Form form) => Find<ListBox>(form);

    private static Form1 OpenMainWindow()
    {
        // Set before Form1 is built, so awaits inside the form capture this context.
        SynchronizationContext.SetSynchronizationContext(new PumpedContext());
        var form = new Form1();
        form.Show();
        return form;
    }

    [Fact]
    public void Save_song_keeps_the_setup_and_a_saved_session_loads_back_into_the_fields()
    {
        using var form = OpenMainWindow();
        Labelled<TextBox>(form, "Song title").Text = "Holy Ground";
        Labelled<TextBox>(form, "Audio file").Text = "/music/holy-ground.mp3";
        // Short times such as [0:05] are accepted; the reload below shows them written back as
        // [00:05.00].
        Lyrics(form).Text = "[0:05] We are standing\r\n[0:10] On holy ground";
        Labelled<ComboBox>(form, "Dimensions").SelectedItem = "1280 x 720";
        Labelled<ComboBox>(form, "Clip length").SelectedItem = "30 seconds";
        Labelled<ComboBox>(form, "Frame rate").SelectedItem = "24 fps";
        Find<CheckBox>(form, box => box.Text == "Clouds").Checked = true;
        Find<CheckBox>(form, box => box.Text.StartsWith("Karaoke")).Checked = true;
        Button(form, "Save Song").PerformClick();

        var stored = Assert.Single(SessionStore.Load());
        Assert.Equal("Holy Ground", stored.SongTitle);
        // The list holds RenderSession objects, and its only item matches the stored session.
        Assert.Equal(stored.DisplayName, Assert.IsType<RenderSession>(Assert.Single(Sessions(form).Items.Cast<object>())).DisplayName);

        // Every saved field is changed so that the load must restore each one.
        Labelled<TextBox>(form, "Song title").Text = "Something else";
        Labelled<TextBox>(form, "Audio file").Text = string.Empty;
        Lyrics(form).Text = "changed";
        Labelled<ComboBox>(form, "Dimensions").SelectedItem = "1920 x 1080";
        Labelled<ComboBox>(form, "Clip length").SelectedItem = "Entire video";
        Labelled<ComboBox>(form, "Frame rate").SelectedItem = "30 fps";
        Find<CheckBox>(form, box => box.Text == "Clouds").Checked = false;
        Find<CheckBox>(form, box => box.Text.StartsWith("Karaoke")).Checked = false;
        Sessions(form).SelectedIndex = 0;
        Button(form, "Load Selected").PerformClick();

        Assert.Equal("Holy Ground", Labelled<TextBox>(form, "Song title").Text);
        Assert.Equal("/music/holy-ground.mp3", Labelled<TextBox>(form, "Audio file").Text);
        Assert.Equal(new[] { "[00:05.00] We are standing", "[00:10.00] On holy ground" }, Lyrics(form).Lines);
        Assert.Equal("1280 x 720", Labelled<ComboBox>(form, "Dimensions").SelectedItem);
        Assert.Equal("30 seconds", Labelled<ComboBox>(form, "Clip length").SelectedItem);
        Assert.Equal("24 fps", Labelled<ComboBox>(form, "Frame rate").SelectedItem);
        Assert.True(Find<CheckBox>(form, box => box.Text == "Clouds").Checked);
        Assert.True(Find<CheckBox>(form, box => box.Text.StartsWith("Karaoke")).Checked);
        // Preview is enabled again because both restored lines have increasing times.
        Assert.True(Button(form, "Preview").Enabled);
    }

    [Fact]
    public void A_saved_session_does_not_load_over_the_fields_while_an_AI_task_runs()
    {
        using var form = OpenMainWindow();
        Labelled<TextBox>(form, "Song title").Text = "Holy Ground";
        Button(form, "Save Song").PerformClick();
        Labelled<TextBox>(form, "Song title").Text = "Running song";
        // Generate AI Content needs a licence, so the running task is its cancellation source alone.
        typeof(Form1).GetField("_aiCancellation", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, new CancellationTokenSource());
        var warnings = new List<string>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // Closes every other open window and records its title, so the modal warning is both
        // checked and kept from blocking the click.
        timer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
            {
                warnings.Add(box.Text);
                box.Close();
            }
        };
        timer.Start();
        Sessions(form).SelectedIndex = 0;
        Button(form, "Load Selected").PerformClick();

        // Exactly one window, titled Work in progress, and the title field keeps its unsaved text.
        Assert.Equal(["Work in progress"], warnings);
        Assert.Equal("Running song", Labelled<TextBox>(form, "Song title").Text);
    }

    [Fact]
    public void The_search_box_filters_the_sessions_list()
    {
        using var form = OpenMainWindow();
        foreach (var title in new[] { "Amazing Grace", "How Great Thou Art" })
        {
            Labelled<TextBox>(form, "Song title").Text = title;
            Button(form, "Save Song").PerformClick();
        }

        // The search box is the text box that shares a parent with the ⌕ label.
        var search = Find<TextBox>(Find<Label>(form, label => label.Text == "⌕").Parent!);
        // Lower-case great matches How Great Thou Art; clearing the box brings both sessions back.
        search.Text = "great";
        Assert.Equal("How Great Thou Art", Assert.IsType<RenderSession>(Assert.Single(Sessions(form).Items.Cast<object>())).SongTitle);
        search.Text = string.Empty;
        Assert.Equal(2, Sessions(form).Items.Count);
    }

    [Fact]
    public void New_song_saves_a_draft_and_clears_the_fields()
    {
        using var form = OpenMainWindow();
        // Values other than the defaults are set first so the reset can be seen.
        Lyrics(form).Clear();
        Labelled<ComboBox>(form, "Dimensions").SelectedItem = "1280 x 720";
        Find<CheckBox>(form, box => box.Text == "Sparkles").Checked = true;
        Labelled<TextBox>(form, "Description").Text = "Old description";
        Button(form, "New Song").PerformClick();

        // One session is stored under a New Song title, and the cleared form shows that same title
        // with the defaults back.
        var draft = Assert.Single(SessionStore.Load());
        Assert.StartsWith("New Song ", draft.SongTitle);
        Assert.Equal(draft.SongTitle, Labelled<TextBox>(form, "Song title").Text);
        Assert.Equal("1920 x 1080", Labelled<ComboBox>(form, "Dimensions").SelectedItem);
        Assert.False(Find<CheckBox>(form, box => box.Text == "Sparkles").Checked);
        Assert.Equal(string.Empty, Labelled<TextBox>(form, "Description").Text);
        Assert.Single(Sessions(form).Items);
    }

    [Fact]
    public void The_sessions_pane_collapses_and_expands()
    {
        using var form = OpenMainWindow();
        // Collapsing hides the list; the pane is expanded again by clicking the > label, not a
        // button.
        Button(form, "<").PerformClick();
        Assert.False(Sessions(form).Visible);

        Click(Find<Label>(form, label => label.Text == ">" && label.Visible));
        Assert.True(Sessions(form).Visible);
        // After expanding, the toggle button reads < again.
        Assert.Equal("<", Find<Button>(form, button => button.Text is "<" or ">").Text);
    }

    /// <summary>
    /// An untimed label such as Verse 2 does not block Preview and Render Video; an untimed lyric
    /// line or two equal times does.
    /// </summary>
    [Theory]
    [InlineData("[0:05] Amazing grace\r\n[0:09.5] How sweet the sound", true)]
    [InlineData("Verse 2\r\n[0:05] Amazing grace\r\n[0:09] How sweet the sound", true)]
    [InlineData("[0:05] Amazing grace\r\nHow sweet the sound", false)]
    [InlineData("[0:05] Amazing grace\r\n[0:05] How sweet the sound", false)]
    public void Preview_and_render_need_strictly_increasing_times_on_every_lyric_line(string lyrics, bool enabled)
    {
        using var form = OpenMainWindow();
        Lyrics(form).Text = lyrics;
        Assert.Equal(enabled, Button(form, "Preview").Enabled);
        Assert.Equal(enabled, Button(form, "Render Video").Enabled);
    }
}
