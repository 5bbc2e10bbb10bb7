using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Lanvodex;

/// <summary>
/// Writes app sessions and analytics events to the remote analytics
/// database. Every method is parameterized on its own session id rather
/// than holding per-session state here - callers own when sessions
/// start/beat/end.
/// </summary>
public static class AnalyticsClient
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// The local-state folder name the debug path builds off. Defaults to
    /// "Lanvodex"; Configure overrides it.
    /// </summary>
    private static string _appDataFolderName = "Lanvodex";

    /// <summary>
    /// Sets the local-state folder name, once at app startup before any
    /// analytics call runs.
    /// </summary>
    public static void Configure(string appDataFolderName) =>
        _appDataFolderName = appDataFolderName;

    public static async Task StartAppSessionAsync(Guid appSessionId)
    {
        // Every write is skipped silently when there is no valid sign-in, so no request goes out
        // with a missing token.
        if (!await AuthStore.EnsureValidAsync().ConfigureAwait(false)) return;
        // user_id is sent explicitly rather than left to the table's
        // default.
        var body = new
        {
            id = appSessionId,
            user_id = AuthStore.Current!.UserId,
            started_at = DateTime.UtcNow,
            last_heartbeat_at = DateTime.UtcNow
        };
        await PostAsync("app_sessions", body).ConfigureAwait(false);
    }

    public static async Task HeartbeatAsync(Guid appSessionId)
    {
        if (!await AuthStore.EnsureValidAsync().ConfigureAwait(false)) return;
        var body = new { last_heartbeat_at = DateTime.UtcNow };
        // The session row is matched with a query-string filter on id; a heartbeat for an id that
        // was never posted updates nothing.
        await PatchAsync($"app_sessions?id=eq.{appSessionId}", body).ConfigureAwait(false);
    }

    public static async Task EndAppSessionAsync(Guid appSessionId, string endReason)
    {
        // Unlike the other calls, this does not try to refresh the sign-in, and sends with
        // whatever token is current, so an expired token can make the end-of-session write fail.
        if (AuthStore.Current is null) return;
        var body = new
        {
            ended_at = DateTime.UtcNow,
            end_reason = endReason
        };
        await PatchAsync($"app_sessions?id=eq.{appSessionId}", body).ConfigureAwait(false);
    }

    public static async Task TrackAsync(
        string eventName,
        Guid appSessionId,
        string? usageSessionId = null,
        string? usageEventId = null,
        string? feature = null,
        string? gameName = null,
        int? durationMs = null,
        object? properties = null)
    {
        // The default empty object keeps properties a JSON object ({}) instead of null in the row.
        if (!await AuthStore.EnsureValidAsync().ConfigureAwait(false)) return;
        // Same as StartAppSessionAsync: explicit user_id.
        var body = new
        {
            user_id = AuthStore.Current!.UserId,
            event_name = eventName,
            app_session_id = appSessionId,
            usage_session_id = usageSessionId,
            usage_event_id = usageEventId,
            feature,
            game_name = gameName,
            duration_ms = durationMs,
            properties = properties ?? new { },
            occurred_at = DateTime.UtcNow
        };
        await PostAsync("analytics_events", body).ConfigureAwait(false);
    }

    /// <summary>
    /// Best-effort HTTP write against the remote analytics database.
    /// Failures are swallowed rather than thrown: a dropped analytics write
    /// must never disrupt the app the user is actually using.
    /// </summary>
    private static async Task PostAsync(string table, object body)
    {
        // Any exception, including a timeout or a null current session, is recorded locally and
        // never reaches the caller.
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post, $"{SupabaseAuthClient.SupabaseUrl}/rest/v1/{table}");
            request.Content = new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            // Both the apikey header and the bearer token are sent: the first names the project,
            // the second the signed-in user.
            request.Headers.Add("apikey", "YOUR_SUPABASE_PUBLISHABLE_KEY");
            // minimal: nothing reads these back.
            request.Headers.Add("Prefer", "return=minimal");
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", AuthStore.Current!.AccessToken);
            // A non-success status does not throw here; the status and body only land in the debug
            // file.
            var response = await Http.SendAsync(request).ConfigureAwait(false);
            await DebugLog.RecordAsync("POST", table, response).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DebugLog.RecordException("POST", table, ex);
        }
    }

    private static async Task PatchAsync(string tableAndFilter, object body)
    {
        try
        {
            // Same headers and error handling as PostAsync; the path carries the row filter as
            // well as the table.
            using var request = new HttpRequestMessage(
                HttpMethod.Patch, $"{SupabaseAuthClient.SupabaseUrl}/rest/v1/{tableAndFilter}");
            request.Content = new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            request.Headers.Add("apikey", "YOUR_SUPABASE_PUBLISHABLE_KEY");
            request.Headers.Add("Prefer", "return=minimal");
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", AuthStore.Current!.AccessToken);
            var response = await Http.SendAsync(request).ConfigureAwait(false);
            await DebugLog.RecordAsync("PATCH", tableAndFilter, response).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DebugLog.RecordException("PATCH", tableAndFilter, ex);
        }
    }

    /// <summary>
    /// Local diagnostics sink: records the outcome of the most recent
    /// analytics call. Single file (last call wins, not a history) on
    /// purpose.
    /// </summary>
    private static class DebugLog
    {
        // Per-user folder in the roaming AppData.
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AnalyticsClient._appDataFolderName, "debug", UserScope.CurrentUserId ?? "_no_user",
            "last_analytics_call.json");

        /// <summary>
        /// Records the status code together with the response body, which
        /// carries the actual error message.
        /// </summary>
        public static async Task RecordAsync(string method, string tableAndFilter, HttpResponseMessage response)
        {
            try
            {
                // Reading the body can fail on a dropped connection; that is absorbed by the catch
                // below.
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Write(new
                {
                    at = DateTime.UtcNow,
                    method,
                    path = tableAndFilter,
                    statusCode = (int)response.StatusCode,
                    responseBody
                });
            }
            catch
            {
                // Diagnostics must never throw - losing one entry is fine.
            }
        }

        /// <summary>
        /// Write already guards its own I/O, so this needs no try of its own.
        /// </summary>
        public static void RecordException(string method, string tableAndFilter, Exception ex)
        {
            Write(new
            {
                at = DateTime.UtcNow,
                method,
                path = tableAndFilter,
                exception = ex.ToString()
            });
        }

        private static void Write(object entry)
        {
            try
            {
                // Each user gets a separate folder, and calls with no signed-in user share
                // "_no_user".
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // The whole file is overwritten each call, so concurrent calls can leave either
                // call's entry.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(entry,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // Diagnostics must never throw.
            }
        }
    }
}
