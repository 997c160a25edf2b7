/*
 * Tracks whether this installation holds a licence key, keeping the state in memory and rewriting
 * a JSON file after each accepted change. The constructor loads that file or, on first run, writes
 * a new one with a fresh GUID as the installation id. Activation and deactivation both go through
 * AskServerAsync, which posts the key and installation id and applies the state-building callback
 * only on a success status. Every other outcome leaves the state as it was and reports the current
 * status.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Dalrevel.Api.Services;

/// <summary>
/// The licence state of this installation. Plan is "Trial" until the licence server accepts a key.
/// </summary>
public record LicenseStatus(bool IsLicensed, string Plan, string InstallationId, string? CustomerEmail, string? LicenseKeyLast4, DateTime? ActivatedAt);
/// <summary>
/// The answer to an activation or deactivation; Message says why it failed.
/// </summary>
public record LicenseResult(bool Success, string Message, LicenseStatus Status);

/// <summary>
/// Keeps the installation id and licence in license.json in the data folder. Only a yes from the
/// licence server activates or deactivates a licence.
/// </summary>
public class LicenseService
{
    private record LicenseState(string InstallationId, string? LicenseKey = null, string? Plan = null, string? CustomerEmail = null, DateTime? ActivatedAt = null);
    private record ServerReply(string? Message, string? Plan, string? CustomerEmail);

    /// <summary>
    /// One client is shared by all instances. Its 20-second timeout surfaces as
    /// TaskCanceledException, which AskServerAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string statePath;
    private readonly string licenseServerUrl;
    private LicenseState state;

    public LicenseService(string dataPath, string licenseServerUrl, IConfiguration configuration, bool isDevelopment)
    {
        statePath = Path.Combine(dataPath, "license.json");
        this.licenseServerUrl = licenseServerUrl.TrimEnd('/');
        state = File.Exists(statePath) ? JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(statePath))! : Save(new LicenseState(Guid.NewGuid().ToString()));
    }

    public LicenseStatus GetStatus()
    {
        var current = state;
        var licensed = current.LicenseKey is not null;
        // The last four characters of the key are shown, or the whole key if it is shorter, so
        // ABCD-1234 gives 1234. A licensed state that has no plan from the server reports
        // Licensed.
        return new LicenseStatus(licensed, licensed ? current.Plan ?? "Licensed" : "Trial", current.InstallationId, current.CustomerEmail, current.LicenseKey?[^Math.Min(4, current.LicenseKey.Length)..], current.ActivatedAt);
    }

    public bool IsLicensed() => GetStatus().IsLicensed;

    public Task<LicenseResult> ActivateAsync(string? licenseKey) =>
        AskServerAsync("activate", licenseKey, reply => state with { LicenseKey = licenseKey!.Trim(), Plan = reply.Plan, CustomerEmail = reply.CustomerEmail, ActivatedAt = DateTime.UtcNow }, "Licence activated.");

    /// <summary>
    /// Only the installation id survives, so the key, plan, email and activation time are all
    /// cleared.
    /// </summary>
    public Task<LicenseResult> DeactivateAsync(string? licenseKey) =>
        AskServerAsync("deactivate", licenseKey, _ => new LicenseState(state.InstallationId), "Licence deactivated.");

    private async Task<LicenseResult> AskServerAsync(string action, string? licenseKey, Func<ServerReply, LicenseState> accepted, string acceptedMessage)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return new LicenseResult(false, "Enter a licence key.", GetStatus());
        ServerReply? reply;
        HttpResponseMessage response;
        try
        {
            response = await Http.PostAsJsonAsync($"{licenseServerUrl}/api/licenses/{action}", new { licenseKey = licenseKey.Trim(), installationId = state.InstallationId });
            // The body is read only when the content type is JSON; otherwise reply stays null and
            // the fixed messages below are used. Malformed JSON throws JsonException, which gets
            // the same could-not-reach message.
            reply = response.Content.Headers.ContentType?.MediaType?.EndsWith("json") == true ? await response.Content.ReadFromJsonAsync<ServerReply>() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new LicenseResult(false, "Could not reach the licence server. Check the connection and try again.", GetStatus());
        }
        if (!response.IsSuccessStatusCode) return new LicenseResult(false, reply?.Message ?? "The licence server refused the request.", GetStatus());
        // A success with no JSON body still applies the change, with plan and email left null.
        // Save runs before the assignment, so a failed write leaves the in-memory state unchanged.
        state = Save(accepted(reply ?? new ServerReply(null, null, null)));
        return new LicenseResult(true, acceptedMessage, GetStatus());
    }

    private LicenseState Save(LicenseState newState)
    {
        File.WriteAllText(statePath, JsonSerializer.Serialize(newState));
        return newState;
    }
}
