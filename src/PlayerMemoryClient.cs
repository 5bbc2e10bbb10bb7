using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Lanvodex;

/// <summary>
/// Client for the player-memory cloud function.
/// Every call is signed with the desktop's access token AND the
/// Lanvodex install headers. If the user isn't signed in or the call
/// fails, everything no-ops — the feature must never take the caller down
/// with it.
/// </summary>
public static class PlayerMemoryClient
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Returns true for any success status code. The response body is not inspected.
    /// </summary>
    public static Task<bool> DeleteSessionFactsAsync(string chatSessionId, AppIdentity identity) =>
        PostAsync(new { method = "delete_session", sessionId = chatSessionId }, identity);

    /// <summary>Forget everything remembered for this account — the
    /// "clear memory" button.</summary>
    public static Task<bool> ClearAllAsync(AppIdentity identity) =>
        PostAsync(new { method = "clear_all" }, identity);

    /// <summary>
    /// "Forget this site only" — erase the facts this one shared page
    /// contributed. Returns true when the server confirms the link was
    /// forgotten.
    /// </summary>
    public static async Task<bool> ForgetLinkAsync(string linkId, AppIdentity identity)
    {
        var doc = await PostJsonAsync(new { method = "forget_link", linkId }, identity);
        // GetBoolean throws if "ok" is present but not a JSON boolean. This happens outside
        // PostJsonAsync's try, so the exception reaches the caller.
        return doc is not null && doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean();
    }

    /// <summary>
    /// Every page this account has shared that still carries
    /// facts — the "active links" list. Empty on any failure.
    /// </summary>
    public static async Task<List<SharedProfileLink>> ListLinksAsync(AppIdentity identity)
    {
        var doc = await PostJsonAsync(new { method = "list_links" }, identity)
            .ConfigureAwait(false);
        if (doc is null || !doc.RootElement.TryGetProperty("links", out var links) ||
            links.ValueKind != JsonValueKind.Array) return [];

        var result = new List<SharedProfileLink>();
        foreach (var l in links.EnumerateArray())
        {
            // Non-string entries in the facts array are dropped silently instead of failing the
            // whole link.
            var facts = l.TryGetProperty("facts", out var f) && f.ValueKind == JsonValueKind.Array
                ? f.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                   .Select(x => x.GetString()!).ToList()
                : new List<string>();
            // A link with no string linkId cannot be forgotten or refreshed, so it is skipped.
            if (Str("linkId") is not { } linkId) continue;
            result.Add(new SharedProfileLink(
                linkId,
                Str("game"),
                Str("site") ?? Str("host") ?? "",
                Str("url") ?? "",
                DateTime.TryParse(Str("asOf"), out var asOf) ? asOf : null,
                facts));

            string? Str(string name) =>
                l.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString() : null;
        }
        return result;
    }

    /// <summary>
    /// Refresh one shared link. Returns ok plus the server's failure
    /// reason, if it gave one; (false, null) when the call itself fails.
    /// </summary>
    public static async Task<(bool ok, string? reason)> RefreshLinkAsync(
        string linkId, AppIdentity identity)
    {
        var doc = await PostJsonAsync(new { method = "refresh_link", linkId }, identity);
        if (doc is null) return (false, null);
        var root = doc.RootElement;
        // Only a literal JSON true counts as success. A string "true" or the number 1 reads as
        // false.
        var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
        var reason = root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
            ? r.GetString()
            : null;
        return (ok, reason);
    }

    private static async Task<JsonDocument?> PostJsonAsync(object body, AppIdentity identity)
    {
        // The auth check runs before the try, so an exception from AuthStore reaches the caller
        // instead of turning into null.
        if (!await AuthStore.EnsureValidAsync()) return null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, SupabaseAuthClient.SupabaseUrl + "/functions/v1/player-memory");
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current!.AccessToken);
            request.AddLanvodexHeaders(identity);
            SupabaseAuthClient.ApplyRegionPin(request);
            var response = await Http.SendAsync(request).ConfigureAwait(false);
            // Any non-success status is treated the same as a network failure, and the server's
            // error body is discarded.
            if (!response.IsSuccessStatusCode) return null;
            // The returned JsonDocument is never disposed by the callers shown.
            return JsonDocument.Parse(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch
        {
            return null;
        }
    }

    private static async Task<bool> PostAsync(object body, AppIdentity identity)
    {
        if (!await AuthStore.EnsureValidAsync()) return false; // signed-out = no-op
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, SupabaseAuthClient.SupabaseUrl + "/functions/v1/player-memory");
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current!.AccessToken);
            request.AddLanvodexHeaders(identity);
            SupabaseAuthClient.ApplyRegionPin(request);
            var response = await Http.SendAsync(request).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
