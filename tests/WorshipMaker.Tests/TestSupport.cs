using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using WorshipMaker;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorshipMaker.Tests;

/// <summary>
/// Each test gets its own LocalApplicationData (Mono reads XDG_DATA_HOME) and working folder, and
/// the licensing service points at a closed local port unless the test starts the stand-in.
/// </summary>
public abstract class IsolatedTest : IDisposable
{
    private readonly string _previousDirectory = Environment.CurrentDirectory;

    protected IsolatedTest()
    {
        Folder = Path.Combine(Path.GetTempPath(), "worshipmaker-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
        LicenseService.ServiceBaseUrl = $"http://127.0.0.1:{FreePort()}/";
        // Mono posts every WindowsFormsSynchronizationContext continuation to the thread that first
        // made one, which may be an earlier test's; in the tests the continuations run free.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(null);
    }

    protected string Folder { get; }

    protected static string RepositoryRoot
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "run.sh"))) directory = directory.Parent!;
            return directory.FullName;
        }
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _previousDirectory;
        try
        {
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
        }
    }

    protected static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs a program to its end and gives its exit code and both outputs.</summary>
    protected static (int ExitCode, string Output) Run(string fileName, params string[] arguments)
    {
        var start = new ProcessStartInfo(fileName) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + errors.Result);
    }

    /// <summary>A sine tone made with FFmpeg; the extension picks the format (.wav is PCM).</summary>
    protected string Tone(string name, double seconds)
    {
        var path = Path.Combine(Folder, name);
        var result = Run(MciAudioPlayer.FindBundledFfmpeg()!, "-y", "-hide_banner", "-loglevel", "error", "-f", "lavfi",
            "-i", $"sine=frequency=330:duration={seconds}", "-ac", "2", "-ar", "44100", path);
        Assert.True(result.ExitCode == 0, result.Output);
        return path;
    }

    protected static RenderRequest Request(string audioPath, string outputPath, TimedLyricLine[] lines, double fallbackSeconds = 4) =>
        new("Test Song", audioPath, outputPath, lines, 320, 180, 24, 60, 0, 0, 0, null, false, false, false, TimeSpan.FromSeconds(fallbackSeconds));

    protected static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        All<T>(root).First(control => match is null || match(control));

    protected static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            if (child is T found) yield return found;
            foreach (var nested in All<T>(child)) yield return nested;
        }
    }

    protected static Button Button(Control root, string text) => Find<Button>(root, button => button.Text == text);

    /// <summary>The control that the form adds after the label with this text.</summary>
    protected static T Labelled<T>(Control root, string label) where T : Control
    {
        var caption = Find<Label>(root, candidate => candidate.Text == label);
        var siblings = caption.Parent!.Controls;
        var next = siblings[siblings.GetChildIndex(caption) + 1];
        return next as T ?? Find<T>(next);
    }

    /// <summary>Clicks a control that has no PerformClick, such as a label.</summary>
    protected static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [EventArgs.Empty]);

    protected static void Pump(Func<bool> until, double seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until() && DateTime.UtcNow < end)
        {
            (SynchronizationContext.Current as PumpedContext)?.RunPosted();
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}

/// <summary>
/// The UI thread's part for a window under test: continuations that the window's awaits post wait
/// until Pump runs them on the test thread, and those left when the test ends are dropped with it.
/// </summary>
public sealed class PumpedContext : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _posted = new();

    public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));

    public void RunPosted()
    {
        while (_posted.TryDequeue(out var posted)) posted.Callback(posted.State);
    }
}

/// <summary>Reports at once on the working thread, unlike Progress&lt;T&gt;.</summary>
public sealed class SynchronousProgress(Action<RenderProgress> report) : IProgress<RenderProgress>
{
    public void Report(RenderProgress value) => report(value);
}
