/*
 * Posts a message and its source as JSON to the backend's report-api-error function. The request
 * carries the bearer token when a session is stored, plus the app identity header. Every failure,
 * including the shared client's 10-second timeout, ends in the empty catch.
 */
using System.Net.Http.Json;

namespace Lanvodex;

/// <summary>Reports an API error to the backend, fire-and-forget; never throws.</summary>
public static class ErrorReportClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static async Task ReportApiErrorAsync(string message, string source)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                SupabaseAuthClient.SupabaseUrl + "/functions/v1/report-api-error");
            if (AuthStore.Current is { } session)
                request.Headers.Authorization = new("Bearer", session.AccessToken);
            request.AddLanvodexHeaders(AppIdentity.Lanvodex);
            request.Content = JsonContent.Create(new { message, source });
            // The response is disposed unread; its status code is never looked at.
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
        }
        catch { }
    }
}
