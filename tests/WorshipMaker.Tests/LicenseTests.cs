/*
 * Exercises the licence flow against a Python stub server, which each test that needs one starts
 * on a free local port and kills on dispose, after pointing LicenseService.ServiceBaseUrl at it.
 * The tests reach the start-up gate and the crash logger in Program by reflection because both are
 * non-public. They also cover a refused trial, an unreachable service, an expired stored licence
 * and the main window's first-show trial request. Stored files are read and written under the
 * inherited Folder.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using WorshipMaker;

namespace WorshipMaker.Tests;

public sealed class LicenseTests : IsolatedTest
{
    /// <summary>Runs stubs/license_server.py on a free port, and points the setting at it, until disposed.</summary>
    private sealed class LicenseServer(Process process) : IDisposable
    {
        /// <summary>
        /// Kills the Python process so it does not outlive the test.
        /// </summary>
        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }

    private static LicenseServer StartLicenseServer()
    {
        var port = FreePort();
        // Needs python3 on the PATH; after the script path, the port is the only argument.
        var server = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(RepositoryRoot, "stubs", "license_server.py"), port.ToString() }, UseShellExecute = false })!;
        // Waits until the stub accepts a TCP connection, trying up to 100 times 50 ms apart, about
        // five seconds in all. If it never answers, the loop still ends and the test goes on.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                break;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }

        // Set after the wait, so the service is pointed at the stub only once the port has
        // answered or the full wait has passed.
        LicenseService.ServiceBaseUrl = $"http://127.0.0.1:{port}/";
        return new LicenseServer(server);
    }

    [Fact]
    public void Without_a_licence_the_start_shows_the_dialog_and_cancelling_keeps_the_main_window_closed()
    {
        using var server = StartLicenseServer();
        string? shownMessage = null;
        var deadline = DateTime.UtcNow.AddSeconds(20);
        // A Windows Forms timer ticks on the UI message loop, so it can act on the activation
        // dialog while the gate waits on it.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.OfType<LicenseActivationForm>().FirstOrDefault();
            if (dialog is null) return;
            // The ??= keeps the first refusal text once it has been seen.
            shownMessage ??= All<Label>(dialog).FirstOrDefault(label => label.Text.Contains("grants no trial"))?.Text;
            // Until the refusal shows or 20 s pass, Start Trial is pressed whenever it is enabled;
            // after that, Cancel closes the dialog so the gate can return.
            if (shownMessage is null && DateTime.UtcNow < deadline)
            {
                if (Button(dialog, "Start Trial").Enabled) Button(dialog, "Start Trial").PerformClick();
                return;
            }

            Button(dialog, "Cancel").PerformClick();
        };
        timer.Start();

        // Reflection is used because the gate is a non-public static method of Program.
        var gate = typeof(Form1).Assembly.GetType("WorshipMaker.Program")!.GetMethod("EnsureLicensedBeforeOpeningMainWindowAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Blocks until the dialog closes; false means the main window is not opened.
        var opened = ((Task<bool>)gate.Invoke(null, null)!).GetAwaiter().GetResult();

        Assert.False(opened);
        Assert.Contains("grants no trial", shownMessage);
        Assert.False(LicenseService.HasValidLocalLicense());
    }

    [Fact]
    public async Task A_refused_trial_stores_nothing_and_keeps_the_purchase_button()
    {
        using var server = StartLicenseServer();
        var result = await LicenseService.StartOrRefreshTrialAsync(CancellationToken.None);

        Assert.False(result.Valid);
        Assert.False(result.IsServiceUnavailable);
        Assert.Contains("grants no trial", result.Message);
        // A refusal writes no licence, so LoadLicense returns null and the purchase button stays
        // offered.
        Assert.Null(LicenseService.LoadLicense());
        Assert.False(LicenseService.HasValidLocalLicense());
        Assert.True(LicenseService.ShouldShowPurchaseButton(LicenseService.LoadLicense()));
    }

    [Fact]
    public async Task An_unreachable_service_is_reported_as_unavailable_instead_of_throwing()
    {
        // No stub is started in this test; the refresh must return an unavailable result, not
        // throw.
        var result = await LicenseService.RefreshCachedLicenseAsync(CancellationToken.None);

        Assert.False(result.Valid);
        Assert.True(result.IsServiceUnavailable);
        Assert.Contains("could not be reached", result.Message);
    }

    [Fact]
    public void A_stored_licence_past_its_expiry_reads_as_expired()
    {
        var folder = Path.Combine(Folder, "data", "WorshipMaker");
        Directory.CreateDirectory(folder);
        // A paid licence with an expiry already past, written to the folder and file name that
        // LoadCachedLicense reads.
        File.WriteAllText(Path.Combine(folder, "license.json"), "{ \"IsTrial\": false, \"ExpiresAt\": \"2026-01-31T00:00:00+00:00\" }");

        var state = LicenseService.LoadCachedLicense()!;
        Assert.True(state.IsExpired);
        Assert.False(LicenseService.HasValidLocalLicense());
        Assert.True(LicenseService.ShouldShowPurchaseButton(state));
        Assert.StartsWith("Subscription expired on ", LicenseService.GetLicenseStatusText(state));
    }

    [Fact]
    public void The_main_window_starts_the_trial_when_first_shown_and_shows_the_refusal()
    {
        using var server = StartLicenseServer();
        // Set before Form1 is built, so awaits in the form's start-up capture this context.
        SynchronizationContext.SetSynchronizationContext(new PumpedContext());
        using var form = new Form1();
        form.Show();
        // The status label is found by its starting text before the trial request changes it.
        var status = Find<Label>(form, label => label.Text.StartsWith("Ready."));
        Pump(() => status.Text.Contains("grants no trial"), 10);

        Assert.Contains("grants no trial", status.Text);
        Assert.StartsWith("Trial not active.", Find<Label>(form, label => label.Text.StartsWith("Trial not")).Text);
        Assert.True(Button(form, "Start Trial").Visible);
        Assert.True(Button(form, "Purchase").Visible);
    }

    [Fact]
    public void A_crash_is_appended_to_the_crash_log()
    {
        var logCrash = typeof(Form1).Assembly.GetType("WorshipMaker.Program")!.GetMethod("LogCrash", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Two calls; finding both messages shows that the second write appended to the log rather
        // than replacing it.
        logCrash.Invoke(null, [new InvalidOperationException("first failure")]);
        logCrash.Invoke(null, [new InvalidOperationException("second failure")]);

        var log = File.ReadAllText(Path.Combine(Folder, "data", "WorshipMaker", "crash.log"));
        Assert.Contains("first failure", log);
        Assert.Contains("second failure", log);
    }
}
