using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Lanvodex;

/// <summary>
/// Cartesia voice, via the app's own backend. No Cartesia key ships in this
/// binary: the backend's `cartesia-token` function is called under the app's
/// signed-in bearer and mints a short-lived client token. The function also
/// names the model per call, so the model arrives WITH the token rather than
/// being baked into a build, and <see cref="EnsureTokenAsync"/> records it.
/// </summary>
public sealed class CartesiaTtsClient
{
    /// <summary>
    /// Shared by every instance so connections are pooled. The timeout applies only to the
    /// non-audio calls listed below.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        // Token mint, provider probe and usage log only - never the audio stream.
        Timeout = TimeSpan.FromSeconds(15),
    };

    private readonly AppIdentity _identity;
    private string? _token;
    private DateTime _tokenUsableUntilUtc;

    // Single-flight the mint. Several callers can ask for a token at once,
    // and unguarded each would mint its own. Waiters re-check after winning
    // the lock and reuse the token the winner minted.
    private readonly SemaphoreSlim _mintLock = new(1, 1);

    // Consecutive connect failures seen. After
    // <see cref="FailuresBeforeCircuitOpens"/> the voice is held back for a
    // cooling period: every press during an outage would otherwise pay the
    // whole connect timeout before falling back. Cleared by the first real
    // success.
    private int _consecutiveFailures;
    private DateTime _circuitOpenUntilUtc;

    public CartesiaTtsClient(AppIdentity identity)
    {
        _identity = identity;
    }

    /// <summary>
    /// Compared against DateTime.MinValue until the first trip, so the circuit starts closed.
    /// </summary>
    public bool CircuitOpen => DateTime.UtcNow < _circuitOpenUntilUtc;

    /// <summary>
    /// Forces the next EnsureTokenAsync to mint a new token. The Model last named is kept.
    /// </summary>
    public void ClearToken()
    {
        _token = null;
        _tokenUsableUntilUtc = DateTime.MinValue;
    }

    public async Task<string> EnsureTokenAsync(CancellationToken ct = default)
    {
        // Token still good - skip the store hit entirely. The expiry margin
        // below means a connect that starts a moment later never goes stale.
        if (_token is not null && DateTime.UtcNow < _tokenUsableUntilUtc) return _token;

        // WaitAsync honours ct, so a cancelled waiter never holds the lock. Release in the finally
        // block runs only once the lock was actually taken.
        await _mintLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-check under the lock: the caller ahead of us may have minted.
            if (_token is not null && DateTime.UtcNow < _tokenUsableUntilUtc) return _token;

            // The mint is a paid call, so it goes out under the user's access
            // token and nothing else. Refreshed first, so a lapsed JWT is not
            // discovered by the mint itself.
            if (!await AuthStore.EnsureValidAsync().ConfigureAwait(false))
                throw new CartesiaTtsException(TtsFailureKind.NotLoggedIn,
                    $"Not logged in - please restart {_identity.DisplayName} and sign in.");

            using var request = NewRequest("cartesia-token", "{}");
            HttpResponseMessage resp;
            try
            {
                resp = await Http.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException
                                            or TaskCanceledException
                                        && !ct.IsCancellationRequested)
            {
                throw new CartesiaTtsException(TtsFailureKind.Network,
                    $"Couldn't reach the voice service: {ex.Message}");
            }

            using (resp)
            {
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // The body is read before the status check so the error JSON can be mapped to a
                // failure kind.
                if (!resp.IsSuccessStatusCode)
                    throw FailureFor((int)resp.StatusCode, body);

                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var token = root.TryGetProperty("token", out var t) ? t.GetString() : null;
                if (string.IsNullOrEmpty(token))
                    throw new CartesiaTtsException(TtsFailureKind.Upstream,
                        "The voice service returned no token.");

                // A missing or non-integer expiry falls back to 600 seconds.
                var expires = root.TryGetProperty("expiresInSeconds", out var e)
                    && e.TryGetInt32(out var s) ? s : 600;
                // The backend names the model per call; keep it when present.
                if (root.TryGetProperty("model", out var m)
                    && m.GetString() is { Length: > 0 } mm)
                    Model = mm;

                _token = token;
                // Refresh a minute before the stated expiry, but never keep a token for less than
                // 30 seconds. For example, 600 s gives 540 s of use, and 60 s gives max(30, 0) =
                // 30 s.
                _tokenUsableUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(30, expires - 60));
                return token;
            }
        }
        finally
        {
            _mintLock.Release();
        }
    }

    /// <summary>Backend error body to the UI's failure kinds.</summary>
    private static CartesiaTtsException FailureFor(int status, string body)
    {
        // All fields stay null when the body is not JSON, so the status alone decides the failure
        // kind.
        string? err = null, msg = null;
        string? meter = null, window = null, resets = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            err = Str(doc.RootElement, "error");
            msg = Str(doc.RootElement, "message");
            meter = Str(doc.RootElement, "meter");
            window = Str(doc.RootElement, "window");
            resets = Str(doc.RootElement, "resets_at");
        }
        catch (JsonException) { /* bare status line - fall through on status */ }

        // Only a voice or chat meter's daily limit maps to the allowance failure.
        if (status == 402 && err == "daily_limit" && meter is "voice" or "chat")
            return new CartesiaTtsException(TtsFailureKind.VoiceAllowance,
                msg ?? "The allowance is used up.")
            {
                LimitWindow = window == "weekly" ? "weekly" : "daily",
                LimitResetsAt = resets,
                LimitMeter = meter,
            };
        if (status == 409 && err == "tts_provider_disabled")
            return new CartesiaTtsException(TtsFailureKind.ProviderDisabled,
                "Cartesia voice is not enabled for this account.");
        if (status == 409 && err == "consent_required")
            return new CartesiaTtsException(TtsFailureKind.ConsentRequired,
                "Accept the updated Privacy Policy to use the new voices.");
        if (status is 402 or 429)
            return new CartesiaTtsException(TtsFailureKind.Limit,
                msg ?? $"Voice replies are paused for now - your limit was reached.");
        if (status == 401)
            return new CartesiaTtsException(TtsFailureKind.NotLoggedIn,
                "Your session expired - please sign in again.");
        // Unrecognised statuses, including 5xx and unmatched 409s, count as an outage and so feed
        // the circuit breaker.
        return new CartesiaTtsException(TtsFailureKind.VoiceOutage,
            $"Voice service error {status}: {err ?? body}");
    }

    internal static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    public async Task<ICartesiaTransport> ConnectAsync(CancellationToken ct)
    {
        var token = await EnsureTokenAsync(ct).ConfigureAwait(false);
        // The connection is built with its own 5-second connect timeout, separate from the
        // 15-second HTTP client timeout.
        return await CartesiaConnection.ConnectAsync(token, ConnectTimeout, ct).ConfigureAwait(false);
    }

    /// <summary>The model the backend last named, or <see cref="DefaultModel"/>
    /// until it names one.</summary>
    public string Model { get; private set; } = DefaultModel;
    public const string DefaultModel = "sonic-3.6-2026-08-27";

    public async Task<string?> ProbeProviderAsync()
    {
        try
        {
            // A diagnostic probe is a paid-route call too.
            if (!await AuthStore.EnsureValidAsync().ConfigureAwait(false)) return null;
            // The "mint": false body asks the same function for provider and model details without
            // a token. The probe has no cancellation and reports every failure as null.
            using var request = NewRequest("cartesia-token", """{"mint":false}""");
            using var resp = await Http.SendAsync(request).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            // Model is updated only from a successful probe response.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            var root = doc.RootElement;
            if (root.TryGetProperty("model", out var m)
                && m.GetString() is { Length: > 0 } mm)
                Model = mm;
            var provider = root.TryGetProperty("provider", out var p) ? p.GetString() : null;
            var consentOk = !root.TryGetProperty("consentOk", out var c) || c.ValueKind != JsonValueKind.False;
            // Reports "cartesia" only when the backend names it and consent has not been refused
            // explicitly. A missing consentOk counts as agreed. Any other named provider,
            // including Cartesia without consent, reports "elevenlabs". No provider, or any
            // failure, gives null.
            return provider == "cartesia" && consentOk ? "cartesia" : provider is null ? null : "elevenlabs";
        }
        catch
        {
            return null;
        }
    }

    public sealed record UsageReport(
        string Model, string VoiceId, string Language, int Chars, string? Source,
        string Outcome, int? TtfbMs, int? AudioMs, string? ContextId,
        string? ErrorCode, bool Fallback = false, string? Trigger = null);

    public void RecordOutcome(TtsFailureKind kind)
    {
        // Only outage-like kinds count toward the circuit. Limits, sign-in and consent failures
        // leave the count as it stands, so they neither trip nor reset it.
        if (kind is TtsFailureKind.Network or TtsFailureKind.VoiceOutage or TtsFailureKind.Timeout)
        {
            // The second counted failure in a row opens the circuit for five minutes and restarts
            // the count. Once the circuit closes, two fresh failures are needed to open it again.
            if (++_consecutiveFailures >= FailuresBeforeCircuitOpens)
            {
                _circuitOpenUntilUtc = DateTime.UtcNow + CircuitOpenFor;
                _consecutiveFailures = 0;
            }
        }
        else if (kind == TtsFailureKind.None)
        {
            // Only a real success clears the count. Other kinds leave it untouched.
            _consecutiveFailures = 0;
        }
    }

    /// <summary>Per-utterance accounting, posted fire-and-forget so metering
    /// never delays or disturbs the voice.</summary>
    public void LogUsage(UsageReport r)
    {
        // Runs detached. Exceptions are swallowed inside, so the discarded task never faults
        // unobserved.
        _ = Task.Run(async () =>
        {
            try
            {
                // Signed out: nothing to log.
                if (!await AuthStore.EnsureValidAsync().ConfigureAwait(false)) return;

                // One object so a new field can never be missed when two
                // hand-written bodies drift apart.
                var body = JsonSerializer.Serialize(new
                {
                    provider = "cartesia",
                    model = r.Model,
                    voice_id = r.VoiceId,
                    language = r.Language,
                    chars = r.Chars,
                    source = r.Source,
                    outcome = r.Outcome,
                    ttfb_ms = r.TtfbMs,
                    audio_ms = r.AudioMs,
                    context_id = r.ContextId,
                    error_code = r.ErrorCode,
                    fallback = r.Fallback,
                    trigger = r.Trigger,
                });
                using var request = NewRequest("log-tts-usage", body);
                // The region pin, as every signed-in call.
                SupabaseAuthClient.ApplyRegionPin(request);
                // The response is disposed without being inspected. A failed log is dropped
                // silently.
                using var _ = await Http.SendAsync(request).ConfigureAwait(false);
            }
            catch
            {
                // Metering must never disturb the voice.
            }
        });
    }

    private HttpRequestMessage NewRequest(string function, string json)
    {
        var request = new HttpRequestMessage(
            HttpMethod.Post,
            SupabaseAuthClient.SupabaseUrl + "/functions/v1/" + function)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
            // The signed-in bearer, so spend is metered per user.
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current.AccessToken) },
        };
        // Headers are added after the bearer is set, on every request this client builds.
        request.AddLanvodexHeaders(_identity);
        return request;
    }

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private const int FailuresBeforeCircuitOpens = 2;
    private static readonly TimeSpan CircuitOpenFor = TimeSpan.FromMinutes(5);
}
