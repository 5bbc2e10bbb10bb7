using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lanvodex;

/// <summary>
/// The result of reporting a Dota 2 detection: whether the call succeeded and whether the backend
/// says to show the Steam sync tip.
/// </summary>
public record Dota2DetectionReportResult(bool Success, bool ShowSteamSyncTip);

public static class Dota2DetectionFlagClient
{
    /// <summary>
    /// One shared client for every report, not one per call.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();

    // POSTs mark-dota2-detected and reads the backend's showSteamSyncTip from the response.
    public static async Task<Dota2DetectionReportResult> ReportDetectedAsync(AppIdentity identity)
    {
        // With no valid session the backend is never called, and the result is a plain failure
        // with no tip.
        if (!await AuthStore.EnsureValidAsync())
            return new Dota2DetectionReportResult(false, false);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, SupabaseAuthClient.SupabaseUrl + "/functions/v1/mark-dota2-detected");
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AuthStore.Current.AccessToken);
            // Region pinning is applied last, after the auth and app headers are set.
            request.AddLanvodexHeaders(identity);
            SupabaseAuthClient.ApplyRegionPin(request);
            var response = await Http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new Dota2DetectionReportResult(false, false);
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            // A missing property means no tip; a property that is present but not a boolean throws
            // and is turned into a failure by the catch.
            var tip = doc.RootElement.TryGetProperty("showSteamSyncTip", out var t) && t.GetBoolean();
            return new Dota2DetectionReportResult(true, tip);
        }
        catch
        {
            // Any network, parsing or header error is reported as failure, never thrown to the
            // caller.
            return new Dota2DetectionReportResult(false, false);
        }
    }
}
