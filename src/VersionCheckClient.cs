using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvodex
{
    /// <summary>
    /// Static helpers for the version endpoints. Every public call returns a result object with
    /// Success=false instead of throwing, so callers only branch on Success.
    /// </summary>
    public static class VersionCheckClient
    {
        /// <summary>
        /// One shared HttpClient for the process; each call sets its own timeout through a
        /// CancellationTokenSource rather than HttpClient.Timeout.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        public class VersionCheckResult
        {
            public bool Success { get; set; }
            public string LatestVersion { get; set; } = "";
            public string DownloadUrl { get; set; } = "";
            public string ReleaseNotesUrl { get; set; } = "";
            // Server-computed SHA-256 of the pinned Wing_Man WoW addon release.
            // Nullable so an older server that doesn't emit the field simply
            // disables the integrity pin instead of erroring.
            public string? WowAddonTocSha256 { get; set; }
            public string? WowAddonLuaSha256 { get; set; }

            // Continuous-last-scene policy.
            public int LastSceneCooldownSeconds { get; set; } = 8;
            /// <summary>
            /// Defaults here match the fallbacks CheckAsync uses when a field is missing or not an
            /// Int32, so a failed result and an old server give the same policy.
            /// </summary>
            public int LastSceneBurstMax { get; set; } = 4;
            public int VoiceCacheMaxMb { get; set; } = 200;

            // Edge function region that served this response (x-sb-edge-region)
            // and the optional region-aware-routing flag.
            public string? EdgeRegion { get; set; }
            public bool RegionAwareRoutingEnabled { get; set; }
        }

        public class PublicVersionResult
        {
            public bool Success { get; set; }
            public string LatestVersion { get; set; } = "";
            public string DownloadUrl { get; set; } = "";
        }

        public const string ReleaseNotesBaseUrl = "https://app.example/releases";

        /// <summary>
        /// Set only after a 2xx response parses. A failed or non-2xx check leaves the previous pins
        /// untouched, so they can be stale rather than cleared.
        /// </summary>
        public static string? LastWowAddonTocSha256 { get; private set; }
        public static string? LastWowAddonLuaSha256 { get; private set; }

        // Per-version release notes URL: the releases URL plus a fragment such
        // as "#v6-3-10" for "6.3.10" (dots -> dashes), so the link lands on
        // that exact changelog section. Falls back to the bare releases URL
        // for a blank or malformed version.
        public static string BuildReleaseNotesUrl(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return ReleaseNotesBaseUrl;
            string v = version.Trim();
            // Accepts only dotted digits such as "6.3.10". A prefix like "v6.3" or a suffix like
            // "6.3-beta" falls back to the bare URL, so no unexpected character reaches the
            // fragment.
            if (!Regex.IsMatch(v, @"^\d+(\.\d+)*$"))
                return ReleaseNotesBaseUrl;
            return ReleaseNotesBaseUrl + "#v" + v.Replace('.', '-');
        }

        // Authenticated version check. The bearer token must be loaded into
        // AuthStore before calling. Writes the SHA-256 pins to
        // LastWowAddonTocSha256 / LastWowAddonLuaSha256 (null when the server
        // doesn't emit them).
        public static async Task<VersionCheckResult> CheckAsync(AppIdentity identity)
        {
            try
            {
                using var request = new HttpRequestMessage(
                    HttpMethod.Get,
                    SupabaseAuthClient.SupabaseUrl + "/functions/v1/version");
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Bearer", AuthStore.Current.AccessToken);
                request.AddLanvodexHeaders(identity);
                // A 20 s budget covers the send only. The body read below runs without the token,
                // so it is bounded only by the client's own timeout.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

                HttpResponseMessage res;
                try
                {
                    res = await Http.SendAsync(request, cts.Token);
                }
                catch (Exception ex)
                {
                    // Surface network-class failures to the outage monitor.
                    // HTTP 4xx/5xx aren't network failures and aren't reported.
                    ConnectivityMonitor.ReportFailure(request.RequestUri, ex);
                    // Rethrown here so the outer catch turns it into Success=false; the failure
                    // report has already been made.
                    throw;
                }
                // Runs for any status code: reaching the server at all counts as network success,
                // even when the status check below then fails.
                ConnectivityMonitor.ReportSuccess();

                // Capture the edge region from the response even before the
                // body parses so a failing response still reports it.
                string? edgeRegion = res.Headers.TryGetValues("x-sb-edge-region", out var regionValues)
                    ? System.Linq.Enumerable.FirstOrDefault(regionValues)
                    : null;

                // Non-2xx keeps the edge region but does not touch the stored pins.
                if (!res.IsSuccessStatusCode)
                    return new VersionCheckResult { Success = false, EdgeRegion = edgeRegion };

                string body = await res.Content.ReadAsStringAsync();
                using JsonDocument doc = JsonDocument.Parse(body);
                var root = doc.RootElement;

                // Optional integrity pins: absent/null on a server that predates
                // them.
                string? toc = root.TryGetProperty("wowAddonTocSha256", out var tocEl)
                    && tocEl.ValueKind == JsonValueKind.String ? tocEl.GetString() : null;
                // The ValueKind check makes a JSON null or a non-string value come back as null,
                // where GetString would throw on a number.
                string? lua = root.TryGetProperty("wowAddonLuaSha256", out var luaEl)
                    && luaEl.ValueKind == JsonValueKind.String ? luaEl.GetString() : null;
                LastWowAddonTocSha256 = toc;
                LastWowAddonLuaSha256 = lua;

                // Optional voice-last scene policy. Defaults preserve current
                // (pre-column) behavior when the fields are absent, null or of another kind.
                bool rarEnabled = root.TryGetProperty("regionAwareRoutingEnabled", out var rarEl)
                                  && rarEl.ValueKind == JsonValueKind.True;
                int lastSceneCooldown = root.TryGetProperty("lastSceneCooldownSeconds", out var cdEl)
                                        && cdEl.ValueKind == JsonValueKind.Number && cdEl.TryGetInt32(out int cdVal) ? cdVal : 8;
                int lastSceneBurstMax = root.TryGetProperty("lastSceneBurstMax", out var bmEl)
                                        && bmEl.ValueKind == JsonValueKind.Number && bmEl.TryGetInt32(out int bmVal) ? bmVal : 4;
                int voiceCacheMaxMb = root.TryGetProperty("voiceCacheMaxMb", out var cmEl)
                                      && cmEl.ValueKind == JsonValueKind.Number && cmEl.TryGetInt32(out int cmVal) ? cmVal : 200;

                return new VersionCheckResult
                {
                    Success = true,
                    LatestVersion = root.TryGetProperty("latestVersion", out var lv) ? (lv.GetString() ?? "") : "",
                    DownloadUrl = root.TryGetProperty("downloadUrl", out var du) ? (du.GetString() ?? "") : "",
                    ReleaseNotesUrl = root.TryGetProperty("releaseNotesUrl", out var rn) && rn.ValueKind == JsonValueKind.String ? (rn.GetString() ?? "") : "", 
                    EdgeRegion = edgeRegion,
                    RegionAwareRoutingEnabled = rarEnabled,
                    LastSceneCooldownSeconds = lastSceneCooldown,
                    LastSceneBurstMax = lastSceneBurstMax,
                    VoiceCacheMaxMb = voiceCacheMaxMb,
                    WowAddonTocSha256 = toc,
                    WowAddonLuaSha256 = lua
                };
            }
            catch
            {
                // Catches timeouts, HTTP errors, bad JSON and a missing token alike; the caller
                // cannot tell them apart.
                return new VersionCheckResult { Success = false };
            }
        }

        /// <summary>
        /// Unauthenticated variant with a shorter 6 s budget. Unlike CheckAsync, the token also
        /// covers the body read, and a read failure is reported to the connectivity monitor.
        /// </summary>
        public static async Task<PublicVersionResult> CheckPublicAsync(AppIdentity identity)
        {
            const string anonKey = "YOUR_PUBLISHABLE_KEY";
            try
            {
                using var request = new HttpRequestMessage(
                    HttpMethod.Get,
                    SupabaseAuthClient.SupabaseUrl + "/functions/v1/app-version");
                request.Headers.Add("apikey", anonKey);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", anonKey);
                request.AddLanvodexHeaders(identity);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));

                HttpResponseMessage res;
                try
                {
                    res = await Http.SendAsync(request, cts.Token);
                }
                catch (Exception ex)
                {
                    ConnectivityMonitor.ReportFailure(request.RequestUri, ex);
                    throw;
                }
                if (!res.IsSuccessStatusCode)
                {
                    // Reachable but not 2xx — still a successful round-trip
                    // for the *network* layer.
                    ConnectivityMonitor.ReportSuccess();
                    return new PublicVersionResult { Success = false };
                }
                string body;
                try
                {
                    body = await res.Content.ReadAsStringAsync(cts.Token);
                }
                catch (Exception ex)
                {
                    ConnectivityMonitor.ReportFailure(request.RequestUri, ex);
                    throw;
                }
                // Reported only after the body arrives, so a round trip counts as successful only
                // once it is complete.
                ConnectivityMonitor.ReportSuccess();
                using JsonDocument doc = JsonDocument.Parse(body);
                var root = doc.RootElement;

                return new PublicVersionResult
                {
                    Success = true,
                    LatestVersion = root.TryGetProperty("latestVersion", out var lv) ? (lv.GetString() ?? "") : "",
                    DownloadUrl = root.TryGetProperty("downloadUrl", out var du) ? (du.GetString() ?? "") : ""
                };
            }
            catch
            {
                return new PublicVersionResult { Success = false };
            }
        }
    }
}
