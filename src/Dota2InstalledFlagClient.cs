using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Lanvodex;

/// <summary>Result of silently reporting the Dota 2 installed flag.</summary>
public record Dota2InstalledReportResult(bool Success, bool ShowSteamSyncTip);

/// <summary>
/// Client for the silent Dota 2 installed-flag report. Never shows errors.
/// </summary>
public static class Dota2InstalledFlagClient
{
    /// <summary>
    /// A single shared client is reused across calls instead of being created per request.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Silently reports whether Dota 2 is installed. Returns what the server
    /// responded (and whether the Steam sync tip should show); on any failure
    /// returns Success = false without throwing, so the caller leaves local
    /// state untouched.
    /// </summary>
    public static async Task<Dota2InstalledReportResult> ReportInstalledAsync(
        bool installed, AppIdentity identity)
    {
        // Without a valid session no request is sent, and the failure result tells the caller to
        // leave local state as it is.
        if (!await AuthStore.EnsureValidAsync())
            return new Dota2InstalledReportResult(false, false);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                SupabaseAuthClient.SupabaseUrl + "/functions/v1/report-dota2-installed")
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(new { installed }), Encoding.UTF8, "application/json")
            };
            // EnsureValidAsync succeeded above, which is taken to mean the access token is
            // present.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current.AccessToken!);
            request.AddLanvodexHeaders(identity);
            SupabaseAuthClient.ApplyRegionPin(request);

            var response = await Http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new Dota2InstalledReportResult(false, false);

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            // A missing flag means no tip; a flag that isn't a boolean throws and falls into the
            // catch, so the whole report counts as failed.
            var showTip = doc.RootElement.TryGetProperty("showSteamSyncTip", out var tipEl)
                          && tipEl.GetBoolean();
            return new Dota2InstalledReportResult(true, showTip);
        }
        catch
        {
            return new Dota2InstalledReportResult(false, false);
        }
    }
}
