/*
 * Tests LocalAiService on several tasks: stripping section labels from lyrics, timing lyrics with
 * Whisper, matching recognised words to lines, reporting a missing model, and building YouTube
 * metadata. One more test runs the start script's AI smoke mode. For the timing test,
 * WriteTinyWhisperModel writes a small model with random weights under Folder/tools/whisper, and
 * the current directory is set to Folder before the call. The assertions check only the order,
 * range and count of the results, not recognised speech.
 */
using System.Text;
using WorshipMaker;

namespace WorshipMaker.Tests;

public sealed class LocalAiTests : IsolatedTest
{
    /// <summary>
    /// Four untimed lines shared by the timing, matching and metadata tests.
    /// </summary>
    private static readonly TimedLyricLine[] Lyrics =
    [
        new(null, "Amazing grace, how sweet the sound"),
        new(null, "That saved a wretch like me"),
        new(null, "I once was lost, but now am found"),
        new(null, "Was blind, but now I see")
    ];

    [Fact]
    public void The_smoke_ai_mode_of_the_start_script_loads_the_whisper_runtime()
    {
        // run.sh must exit with 0; its output becomes the assertion message on failure.
        var result = Run(Path.Combine(RepositoryRoot, "run.sh"), "--smoke-ai");

        Assert.True(result.ExitCode == 0, result.Output);
        Assert.Contains("WHISPER", result.Output);
    }

    [Fact]
    public async Task Section_labels_go_and_every_lyric_line_stays_with_its_time()
    {
        TimedLyricLine[] lines =
        [
            new(null, "Verse 2"), new(TimeSpan.FromSeconds(3), "Amazing grace"), new(null, "[Chorus]"), new(null, "Bridge:"),
            new(null, "(Pre-Chorus)"), new(TimeSpan.FromSeconds(9), "How sweet the sound"), new(null, "Intro"), new(null, "Sweet chorus of the saints")
        ];

        // Labels such as Verse 2, [Chorus], Bridge:, (Pre-Chorus) and Intro are removed. A lyric
        // that only contains the word chorus stays, and kept lines keep their times.
        var cleaned = await LocalAiService.RemoveLyricLabelsAsync(lines, CancellationToken.None);

        Assert.Equal(new[] { lines[1], lines[5], lines[7] }, cleaned);
        // A second pass over the cleaned lines changes nothing.
        Assert.True((await LocalAiService.RemoveLyricLabelsAsync(cleaned, CancellationToken.None)).SequenceEqual(cleaned));
    }

    [Fact]
    public async Task Whisper_times_the_lyrics_strictly_increasing_inside_the_audio()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "tools", "whisper"));
        WriteTinyWhisperModel(Path.Combine(Folder, "tools", "whisper", "ggml-tiny-test.bin"));
        var audio = Tone("song.mp3", 3);
        // The model written above lies under Folder, and the current directory is pointed there
        // for the lookup.
        Environment.CurrentDirectory = Folder;
        var reports = new List<RenderProgress>();

        var timed = await LocalAiService.SyncLyricsAsync(audio, Lyrics, new SynchronousProgress(reports.Add), CancellationToken.None);

        Assert.Equal(Lyrics.Select(line => line.Text), timed.Select(line => line.Text));
        var seconds = timed.Select(line => line.StartTime!.Value.TotalSeconds).ToArray();
        // Each gap between starts must be positive, so no two lines share a start.
        Assert.All(seconds.Zip(seconds.Skip(1), (earlier, later) => later - earlier), gap => Assert.True(gap > 0));
        // The last start must fall between 0 and the same 3 passed to Tone.
        Assert.InRange(seconds.Last(), 0, 3);
        // Progress must end with a 100 percent report.
        Assert.Equal(100, reports.Last().Percent);
    }

    [Fact]
    public void Matched_lines_take_their_words_start_and_unmatched_lines_go_between_them()
    {
        RecognizedWord[] words =
        [
            new("Amazing", TimeSpan.FromSeconds(1)), new("grace", TimeSpan.FromSeconds(1.5)), new("how", TimeSpan.FromSeconds(2)),
            new("that", TimeSpan.FromSeconds(5)), new("saved", TimeSpan.FromSeconds(5.4)), new("a", TimeSpan.FromSeconds(5.6)),
            new("was", TimeSpan.FromSeconds(12)), new("blind,", TimeSpan.FromSeconds(12.5))
        ];

        var starts = LocalAiService.MatchLines(Lyrics.Select(line => line.Text).ToArray(), words, TimeSpan.FromSeconds(20));

        Assert.Equal(new[] { 1.0, 5, 8.5, 12 }, starts.Select(start => start.TotalSeconds));
    }

    [Fact]
    public async Task Without_a_model_the_error_names_the_tools_whisper_folder()
    {
        Environment.CurrentDirectory = Folder;

        // With no model under tools/whisper, the call throws FileNotFoundException instead of
        // returning.
        var error = await Assert.ThrowsAsync<FileNotFoundException>(() =>
            LocalAiService.SyncLyricsAsync(Tone("song.wav", 1), Lyrics, new SynchronousProgress(_ => { }), CancellationToken.None));

        Assert.Contains("tools\\whisper", error.Message);
    }

    [Fact]
    public async Task The_metadata_carries_the_title_the_first_lines_and_the_tags()
    {
        // After the title and its lines, the first seven tags are the title, three fixed tags, the
        // title with lyrics appended, then amazing and grace in lower case.
        var metadata = await LocalAiService.GenerateYouTubeMetadataAsync("Amazing Grace", [.. Lyrics, new(null, "Amazing grace, amazing grace")], CancellationToken.None);

        Assert.StartsWith("Amazing Grace", metadata.Description);
        Assert.Contains("That saved a wretch like me", metadata.Description);
        Assert.Equal(new[] { "Amazing Grace", "worship", "lyrics", "lyric video", "Amazing Grace lyrics", "amazing", "grace" }, metadata.Tags.Take(7));
    }

    /// <summary>
    /// A ggml Whisper model with random weights in the layout that Whisper.net 1.9.1 loads (see
    /// ../shared/tiny_whisper_model.py): 16 wide, one layer each side, a vocabulary holding " ".
    /// </summary>
    private static void WriteTinyWhisperModel(string path)
    {
        // Only width is small; these values go into the header and set the tensor shapes below.
        const int vocabulary = 51864, audioContext = 1500, width = 16, textContext = 448, mels = 80;
        // A fixed seed makes every run write the same bytes.
        var random = new Random(1);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write(0x67676d6c);
        // BinaryWriter writes each header integer as 32-bit little-endian.
        foreach (var value in new[] { vocabulary, audioContext, width, 2, 1, textContext, width, 2, 1, mels, 1, mels, 201 }) writer.Write(value);
        // mels × 201 random floats follow the header, 16,080 values in all.
        for (var index = 0; index < mels * 201; index++) writer.Write((float)random.NextDouble());
        // One space token, then six words repeated 50 times: 301 tokens.
        var tokens = new[] { " " }.Concat(Enumerable.Repeat(new[] { "holy", " lord", " grace", " amazing", " sound", " sweet" }, 50).SelectMany(group => group)).ToArray();
        writer.Write(tokens.Length);
        foreach (var token in tokens)
        {
            // Each token is written as its length as a 32-bit int, then its ASCII bytes.
            writer.Write(token.Length);
            writer.Write(Encoding.ASCII.GetBytes(token));
        }

        void Tensor(string name, int[] shape, bool f32 = false)
        {
            // Only tensors with two or more dimensions are stored as float16, unless the caller
            // forces float32; one-dimensional tensors are always float32.
            var f16 = !f32 && shape.Length >= 2;
            // Per tensor: dimension count, name length, a type flag of 1 for float16 or 0 for
            // float32, the dimensions innermost first, the name, then the values.
            writer.Write(shape.Length);
            writer.Write(name.Length);
            writer.Write(f16 ? 1 : 0);
            foreach (var dimension in shape.Reverse()) writer.Write(dimension);
            writer.Write(Encoding.ASCII.GetBytes(name));
            // The element count is the product of the dimensions: a [64, 16] shape writes 1,024
            // values.
            for (var count = shape.Aggregate(1, (product, dimension) => product * dimension); count > 0; count--)
            {
                // A Box–Muller normal sample with standard deviation 0.1; because 1 − NextDouble
                // is never 0, the logarithm stays finite.
                var value = (float)(0.1 * Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble()));
                if (!f16)
                {
                    writer.Write(value);
                    continue;
                }

                // float32 to float16; values this small never overflow, and the tiniest flush to zero.
                var bits = BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
                // Rebases the exponent from the float32 bias of 127 to the float16 bias of 15. For
                // 0.1f, with bits 0x3DCCCCCD, the exponent field is 123, giving 11.
                var exponent = ((bits >> 23) & 0xff) - 112;
                // The sign moves to bit 15, the exponent to bits 10–14, and the top 10 mantissa
                // bits follow, cut rather than rounded, so 0.1f becomes 0x2E66. An exponent of 0
                // or less writes only the sign.
                writer.Write((ushort)(((bits >> 16) & 0x8000) | (exponent <= 0 ? 0 : exponent << 10 | (bits & 0x7fffff) >> 13)));
            }
        }

        // Writes one block's layer norms, attention projections and two-layer MLP; cross adds the
        // cross-attention norm and weights. The key projection has a weight but no bias.
        void Block(string prefix, bool cross)
        {
            foreach (var norm in cross ? new[] { "attn_ln", "mlp_ln", "cross_attn_ln" } : ["attn_ln", "mlp_ln"])
            {
                Tensor($"{prefix}.{norm}.weight", [width]);
                Tensor($"{prefix}.{norm}.bias", [width]);
            }

            foreach (var attention in cross ? new[] { "attn", "cross_attn" } : ["attn"])
            {
                Tensor($"{prefix}.{attention}.query.weight", [width, width]);
                Tensor($"{prefix}.{attention}.query.bias", [width]);
                Tensor($"{prefix}.{attention}.key.weight", [width, width]);
                Tensor($"{prefix}.{attention}.value.weight", [width, width]);
                Tensor($"{prefix}.{attention}.value.bias", [width]);
                Tensor($"{prefix}.{attention}.out.weight", [width, width]);
                Tensor($"{prefix}.{attention}.out.bias", [width]);
            }

            // The MLP widens to 4 × width = 64 and back to width.
            Tensor($"{prefix}.mlp.0.weight", [4 * width, width]);
            Tensor($"{prefix}.mlp.0.bias", [4 * width]);
            Tensor($"{prefix}.mlp.2.weight", [width, 4 * width]);
            Tensor($"{prefix}.mlp.2.bias", [width]);
        }

        // Positional embeddings and conv biases are forced to float32 despite having two
        // dimensions.
        Tensor("encoder.positional_embedding", [audioContext, width], true);
        Tensor("encoder.conv1.weight", [width, mels, 3]);
        Tensor("encoder.conv1.bias", [width, 1], true);
        Tensor("encoder.conv2.weight", [width, width, 3]);
        Tensor("encoder.conv2.bias", [width, 1], true);
        // One encoder block here and one decoder block with cross-attention below.
        Block("encoder.blocks.0", false);
        Tensor("encoder.ln_post.weight", [width]);
        Tensor("encoder.ln_post.bias", [width]);
        Tensor("decoder.positional_embedding", [textContext, width], true);
        Tensor("decoder.token_embedding.weight", [vocabulary, width]);
        Block("decoder.blocks.0", true);
        Tensor("decoder.ln.weight", [width]);
        Tensor("decoder.ln.bias", [width]);
    }
}
