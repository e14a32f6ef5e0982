using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorshipMaker;

/// <summary>
/// The licence state stored on this device, as the licensing service last granted it.
/// </summary>
public sealed record LicenseState(bool IsTrial, DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Worked out from the clock on each read and never written to license.json. An expiry equal to
    /// now already counts as expired.
    /// </summary>
    [JsonIgnore]
    public bool IsExpired => ExpiresAt <= DateTimeOffset.Now;
}

public sealed record LicenseValidationResult(
    bool Valid,
    string Message,
    bool IsServiceUnavailable = false,
    bool IsTrialExpired = false,
    bool IsLicenseExpired = false);

/// <summary>
/// Checks the licence with the licensing service (JSON over HTTP) and keeps the granted state in
/// LocalApplicationData/WorshipMaker/license.json.
/// </summary>
public static class LicenseService
{
    /// <summary>
    /// One client is shared by every request. A 15-second timeout surfaces as a cancellation the
    /// caller did not ask for, so it is reported as the service being unavailable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    internal static string ServiceBaseUrl { get; set; } = ConfigurationManager.AppSettings["LicenseServiceUrl"] ?? "http://127.0.0.1:8765/";

    internal static string PurchaseUrl { get; set; } = ConfigurationManager.AppSettings["PurchaseUrl"] ?? "http://127.0.0.1:8765/purchase";

    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WorshipMaker",
        "license.json");

    /// <summary>
    /// Machine name plus user name, so each Windows user on the same computer is a separate device
    /// to the service.
    /// </summary>
    private static string DeviceId => Environment.MachineName + "/" + Environment.UserName;

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, all give null, which callers treat
    /// as no licence.
    /// </summary>
    public static LicenseState? LoadLicense()
    {
        if (!File.Exists(StorePath)) return null;
        try
        {
            return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(StorePath));
        }
        catch
        {
            return null;
        }
    }

    public static LicenseState? LoadCachedLicense() => LoadLicense();

    public static bool HasValidLocalLicense() => LoadLicense() is { IsExpired: false };

    public static Task<LicenseValidationResult> StartOrRefreshTrialAsync(CancellationToken cancellationToken) =>
        RequestAsync("trial", cancellationToken);

    public static Task<LicenseValidationResult> RefreshPaidSubscriptionAsync(CancellationToken cancellationToken) =>
        RequestAsync("subscription", cancellationToken);

    public static Task<LicenseValidationResult> RefreshCachedLicenseAsync(CancellationToken cancellationToken) =>
        RequestAsync("refresh", cancellationToken);

    /// <summary>
    /// Purchase is offered when there is no licence, during a trial, or once the licence has
    /// expired.
    /// </summary>
    public static bool ShouldShowPurchaseButton(LicenseState? state) => state is null || state.IsTrial || state.IsExpired;

    public static string GetLicenseStatusText(LicenseState state)
    {
        var kind = state.IsTrial ? "Trial" : "Subscription";
        return state.IsExpired
            ? $"{kind} expired on {state.ExpiresAt.LocalDateTime:d}. Subscribe to continue using preview, AI timing, and video export."
            : $"{kind} active until {state.ExpiresAt.LocalDateTime:d}.";
    }

    /// <summary>
    /// Posts {deviceId, action} to license/{action}. The path is resolved relative to
    /// ServiceBaseUrl, so the base needs a trailing slash or its last segment is replaced.
    /// </summary>
    private static async Task<LicenseValidationResult> RequestAsync(string action, CancellationToken cancellationToken)
    {
        ServiceAnswer? answer;
        try
        {
            var body = JsonSerializer.Serialize(new { deviceId = DeviceId, action });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(new Uri(new Uri(ServiceBaseUrl), "license/" + action), content, cancellationToken);
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return Unavailable($"The licensing service answered {(int)response.StatusCode}.");
            }

            answer = JsonSerializer.Deserialize<ServiceAnswer>(text, JsonOptions);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's own cancellation escapes; every other failure becomes an
            // unavailable result.
            throw;
        }
        catch (Exception exception)
        {
            return Unavailable(exception.Message);
        }

        if (answer is null)
        {
            return Unavailable("The licensing service sent an empty answer.");
        }

        var message = answer.Message ?? (answer.Valid ? "License is active." : "The license was not granted.");
        // The file is only overwritten when a licence is granted. A refusal leaves any earlier
        // stored licence as it was.
        if (answer.Valid && answer.License is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(answer.License, JsonOptions));
        }

        // Valid is reported only when a licence came with the answer, matching what was written.
        return new LicenseValidationResult(answer.Valid && answer.License is not null, message, false, answer.TrialExpired, answer.LicenseExpired);
    }

    private static LicenseValidationResult Unavailable(string detail) =>
        new(false, "The licensing service could not be reached. " + detail, IsServiceUnavailable: true);

    private sealed class ServiceAnswer
    {
        public bool Valid { get; set; }
        public string? Message { get; set; }
        public bool TrialExpired { get; set; }
        public bool LicenseExpired { get; set; }
        public LicenseState? License { get; set; }
    }
}
