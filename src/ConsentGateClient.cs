/*
 * Checks and records terms-of-service consent through two backend function endpoints, each first
 * requiring a valid AuthStore session whose access token is sent as a Bearer header. CheckAsync
 * sends a GET, optionally tagged with the client version, and tells ConnectivityMonitor how the
 * transport went. It then parses the JSON reply into a consent flag, the required version and an
 * optional canary update. AcceptAsync posts an empty JSON object and reports only whether the
 * status code was a success. Exceptions raised while building, sending or parsing become a result
 * with Success false.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Lanvodex;

public static class ConsentGateClient
{
    private static readonly HttpClient Http = new();

    public class ConsentCheckResult
    {
        public bool Success { get; set; }
        public bool ConsentRequired { get; set; }
        public string RequiredVersion { get; set; } = "";
        public CanaryUpdate? Update { get; set; }
    }

    public class CanaryUpdate
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string? Notes { get; set; }
        public string Channel { get; set; } = "canary";
    }

    public class ConsentAcceptResult
    {
        public bool Success { get; set; }
    }

    public static async Task<ConsentCheckResult> CheckAsync(AppIdentity identity, string? clientVersion = null, TimeSpan? timeout = null)
    {
        // The optional timeout also bounds the session check; without a valid session no request
        // is sent at all.
        if (!await AuthStore.EnsureValidAsync(timeout)) return new ConsentCheckResult { Success = false };

        try
        {
            var url = SupabaseAuthClient.SupabaseUrl + "/functions/v1/check-tos-consent";
            if (!string.IsNullOrEmpty(clientVersion))
                url += "?clientVersion=" + Uri.EscapeDataString(clientVersion);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AuthStore.Current!.AccessToken);
            request.AddLanvodexHeaders(identity);
            SupabaseAuthClient.ApplyRegionPin(request);
            // With no timeout given, both the send and the body read are cancelled after 20
            // seconds.
            using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(20));
            HttpResponseMessage response;
            try
            {
                response = await Http.SendAsync(request, cts.Token);
            }
            catch (Exception ex)
            {
                // Only exceptions ConnectivityMonitor counts as connection failures change its
                // state; a cancelled request is recorded as a Timeout.
                ConnectivityMonitor.ReportFailure(request.RequestUri, ex);
                // Rethrowing hands the exception to the outer catch, which turns it into Success
                // false.
                throw;
            }
            // Any HTTP response proves the network works, so the degraded state is cleared even
            // when the status code is an error.
            ConnectivityMonitor.ReportSuccess();

            if (!response.IsSuccessStatusCode) return new ConsentCheckResult { Success = false };

            // A body that is not valid JSON, or whose root is not an object, throws here or on the
            // next lookup and ends in Success false.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cts.Token));
            var root = doc.RootElement;
            CanaryUpdate? update = null;
            if (root.TryGetProperty("update", out var updateEl) && updateEl.ValueKind == JsonValueKind.Object)
            {
                update = new CanaryUpdate
                {
                    Version = updateEl.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "",
                    Url = updateEl.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "",
                    Notes = updateEl.TryGetProperty("notes", out var n) ? n.GetString() : null,
                    Channel = updateEl.TryGetProperty("channel", out var c) ? c.GetString() ?? "canary" : "canary",
                };
                // An update missing either field is dropped, so a reply with only a version gives
                // Update null.
                if (string.IsNullOrEmpty(update.Version) || string.IsNullOrEmpty(update.Url))
                    update = null;
            }
            // If consentRequired is present but not a boolean, GetBoolean throws and the whole
            // result becomes Success false.
            return new ConsentCheckResult
            {
                Success = true,
                ConsentRequired = root.TryGetProperty("consentRequired", out var cr) && cr.GetBoolean(),
                RequiredVersion = root.TryGetProperty("requiredVersion", out var rv) ? rv.GetString() ?? "" : "",
                Update = update,
            };
        }
        catch
        {
            return new ConsentCheckResult { Success = false };
        }
    }

    public static async Task<ConsentAcceptResult> AcceptAsync(AppIdentity identity)
    {
        if (!await AuthStore.EnsureValidAsync()) return new ConsentAcceptResult { Success = false };

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, SupabaseAuthClient.SupabaseUrl + "/functions/v1/accept-tos");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AuthStore.Current!.AccessToken);
            request.AddLanvodexHeaders(identity);
            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            SupabaseAuthClient.ApplyRegionPin(request);
            var response = await Http.SendAsync(request);
            return new ConsentAcceptResult { Success = response.IsSuccessStatusCode };
        }
        catch
        {
            return new ConsentAcceptResult { Success = false };
        }
    }
}
