/*
 * Sends text to server-side speech functions and returns audio, either as bytes decoded from a
 * JSON reply or as a live response stream. Every public method follows the same sequence: reset
 * the error state, reject blank text, make sure there is a valid login session, then POST JSON
 * with a bearer token. Payment-required, non-success and JSON-error replies are turned into
 * LastError. All instances share one static HttpClient, but LastError and
 * LastErrorWasQuotaExceeded belong to each instance and are overwritten by every call, so read
 * them right after a null result. The streaming methods hand the live response to the caller, who
 * must dispose it after reading.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Lanvodex;

public class TextToSpeechClient
{
    /// <summary>
    /// Evaluated on each access, so it always follows SupabaseAuthClient.SupabaseUrl; callers
    /// append the endpoint name, e.g. "speak" gives ".../functions/v1/speak".
    /// </summary>
    private static string FunctionsBaseUrl => SupabaseAuthClient.SupabaseUrl + "/functions/v1/";

    /// <summary>
    /// Created once in the static constructor and shared by every instance and call, so its pooled
    /// connections are reused across requests.
    /// </summary>
    private static readonly HttpClient Http;
    private readonly AppIdentity _identity;

    public TextToSpeechClient(AppIdentity identity)
    {
        _identity = identity;
    }

    /// <summary>
    /// Cleared at the start of every call. A null result with LastError still null means the text
    /// was blank, a stream call was cancelled, or a successful reply had no audioBase64.
    /// </summary>
    public string? LastError { get; private set; }

    // True when the last failed ElevenLabs call was a quota-exceeded one, so the
    // caller can fall back to the on-device voice instead of stopping dead.
    public bool LastErrorWasQuotaExceeded { get; private set; }

    static TextToSpeechClient()
    {
        // SocketsHttpHandler.PooledConnectionLifetime recycles connections before Azure can
        // silently drop idle ones — prevents rare ConnectionResetError on long-lived clients.
        var handler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) };
        // HTTP/2 is requested, but RequestVersionOrLower lets the request drop to HTTP/1.1 when
        // the server does not negotiate HTTP/2.
        Http = new HttpClient(handler)
        {
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
    }

    /// <summary>
    /// Returns raw audio bytes for the given text, or null on failure.
    /// </summary>
    public async Task<byte[]?> SynthesizeAsync(string text, string voice, bool useOpenAiFallback = false)
    {
        // Both flags are reset first so an error from an earlier call cannot be mistaken for this
        // call's outcome.
        LastError = null;
        LastErrorWasQuotaExceeded = false;

        // Blank text returns null before any network work and leaves LastError null.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Lanvodex is Supabase-only; refresh the session JWT before hitting the proxy.
        if (!await AuthStore.EnsureValidAsync())
        {
            LastError = $"Not logged in - please restart {_identity.DisplayName} and sign in.";
            return null;
        }

        // useOpenAiFallback picks the "speak" function; otherwise "speak-deepgram" is used.
        var path = useOpenAiFallback ? "speak" : "speak-deepgram";
        // The anonymous object serializes with its property names unchanged, e.g.
        // {"text":"Hi","voice":"v1"}.
        var payload = new { text, voice };
        using var request = new HttpRequestMessage(HttpMethod.Post, FunctionsBaseUrl + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };

        try
        {
            // This runs inside the try so that a null AuthStore.Current, if it occurs, ends up as
            // the exception message in LastError instead of escaping.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current!.AccessToken);

            var response = await Http.SendAsync(request);
            // 402 is checked before the generic success test because it is also a non-success
            // status and gets its own message.
            if (response.StatusCode == HttpStatusCode.PaymentRequired)
            {
                LastError = "Free-tier session limit reached.";
                return null;
            }
            if (!response.IsSuccessStatusCode)
            {
                LastError = $"API error {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}";
                return null;
            }

            // A body that is not valid JSON throws a JsonException, which the catch below turns
            // into LastError.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            // An "error" property holding JSON null counts as no error; a non-string value makes
            // GetString throw, which is caught below.
            if (root.TryGetProperty("error", out var err) && err.ValueKind != JsonValueKind.Null)
            {
                LastError = err.GetString();
                return null;
            }
            var b64 = root.TryGetProperty("audioBase64", out var audio) && audio.ValueKind != JsonValueKind.Null
                ? audio.GetString()
                : null;
            // A missing or null audioBase64 on a successful reply yields null with no error;
            // malformed base64 throws a FormatException, which is caught below.
            return b64 is not null ? Convert.FromBase64String(b64) : null;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return null;
        }
    }

    public async Task<byte[]?> SynthesizeElevenLabsAsync(string text, string voiceId, string modelId, string? languageCode = null, double? speed = null)
    {
        LastError = null;
        LastErrorWasQuotaExceeded = false;

        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Lanvodex is Supabase-only; refresh the session JWT before hitting the proxy.
        if (!await AuthStore.EnsureValidAsync())
        {
            LastError = $"Not logged in - please restart {_identity.DisplayName} and sign in.";
            return null;
        }

        // languageCode and speed are sent as JSON null when not given, because the default
        // serializer options keep null properties.
        var payload = new { text, voiceId, modelId, languageCode, speed };
        using var request = new HttpRequestMessage(HttpMethod.Post, FunctionsBaseUrl + "speak-elevenlabs")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };

        try
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current!.AccessToken);

            var response = await Http.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.PaymentRequired)
            {
                LastError = "Free-tier session limit reached.";
                return null;
            }
            if (!response.IsSuccessStatusCode)
            {
                LastError = $"API error {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}";
                return null;
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var err) && err.ValueKind != JsonValueKind.Null)
            {
                LastError = err.GetString();
                // The quota flag is set only when quotaExceeded is the JSON literal true; a
                // missing value, false, or the string "true" leaves it false.
                LastErrorWasQuotaExceeded = root.TryGetProperty("quotaExceeded", out var qe) && qe.ValueKind == JsonValueKind.True;
                return null;
            }
            var b64 = root.TryGetProperty("audioBase64", out var audio) && audio.ValueKind != JsonValueKind.Null
                ? audio.GetString()
                : null;
            return b64 is not null ? Convert.FromBase64String(b64) : null;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// The caller owns the returned response and must dispose it after reading; disposing the
    /// response also closes the stream. The token covers both the send and the reading of an error
    /// body.
    /// </summary>
    public async Task<(Stream? stream, HttpResponseMessage? response)> SynthesizeElevenLabsStreamingAsync(
        string text, string voiceId, string modelId, string? languageCode = null, double? speed = null,
        string? previousText = null, string? nextText = null, CancellationToken cancellationToken = default)
    {
        LastError = null;
        LastErrorWasQuotaExceeded = false;

        if (string.IsNullOrWhiteSpace(text))
            return (null, null);

        // Lanvodex is Supabase-only; refresh the session JWT before hitting the proxy.
        if (!await AuthStore.EnsureValidAsync())
        {
            LastError = $"Not logged in - please restart {_identity.DisplayName} and sign in.";
            return (null, null);
        }

        var payload = new { text, voiceId, modelId, languageCode, speed, previousText, nextText };
        using var request = new HttpRequestMessage(HttpMethod.Post, FunctionsBaseUrl + "speak-elevenlabs-stream")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };

        try
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current!.AccessToken);

            // ResponseHeadersRead returns as soon as the headers arrive, so audio can be consumed
            // while it is still downloading instead of after the whole body has been buffered.
            var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.PaymentRequired)
            {
                LastError = "Free-tier session limit reached.";
                // Failure paths dispose the response here because the caller receives nulls and
                // has nothing to dispose.
                response.Dispose();
                return (null, null);
            }
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                // On error the proxy returns {error, quotaExceeded} as JSON — parse it so
                // the caller can fall back (e.g. on ElevenLabs quota exhaustion) rather than stop.
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    // Example: a 403 reply with {"error":"Quota used","quotaExceeded":true} gives
                    // LastError "Quota used" and sets the flag; a JSON reply without "error" falls
                    // back to "API error 403: " followed by the body.
                    LastError = root.TryGetProperty("error", out var errEl) && errEl.ValueKind != JsonValueKind.Null
                        ? errEl.GetString()
                        : $"API error {(int)response.StatusCode}: {body}";
                    LastErrorWasQuotaExceeded = root.TryGetProperty("quotaExceeded", out var qe) && qe.ValueKind == JsonValueKind.True;
                }
                catch (JsonException)
                {
                    // A plain-text body such as "Bad Gateway" on a 502 gives "API error 502: Bad
                    // Gateway" and leaves the quota flag false.
                    LastError = $"API error {(int)response.StatusCode}: {body}";
                }
                response.Dispose();
                return (null, null);
            }

            var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // The response is returned undisposed because disposing it would close the stream the
            // caller is about to read.
            return (stream, response);
        }
        catch (OperationCanceledException)
        {
            return (null, null);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return (null, null);
        }
    }

    /// <summary>
    /// This Deepgram stream call takes no cancellation token and does not parse error bodies, so
    /// LastErrorWasQuotaExceeded always stays false here.
    /// </summary>
    public async Task<(Stream? stream, HttpResponseMessage? response)> SynthesizeStreamingAsync(string text, string voice)
    {
        LastError = null;
        LastErrorWasQuotaExceeded = false;

        if (string.IsNullOrWhiteSpace(text))
            return (null, null);

        // Lanvodex is Supabase-only; refresh the session JWT before hitting the proxy.
        if (!await AuthStore.EnsureValidAsync())
        {
            LastError = $"Not logged in - please restart {_identity.DisplayName} and sign in.";
            return (null, null);
        }

        var payload = new { text, voice };
        using var request = new HttpRequestMessage(HttpMethod.Post, FunctionsBaseUrl + "speak-deepgram-stream")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };

        try
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current!.AccessToken);

            var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode == HttpStatusCode.PaymentRequired)
            {
                LastError = "Free-tier session limit reached.";
                response.Dispose();
                return (null, null);
            }
            if (!response.IsSuccessStatusCode)
            {
                // The status is captured before the body is read so that the message keeps the
                // numeric code next to the raw body.
                var status = (int)response.StatusCode;
                var body = await response.Content.ReadAsStringAsync();
                LastError = $"API error {status}: {body}";
                response.Dispose();
                return (null, null);
            }

            var stream = await response.Content.ReadAsStreamAsync();
            return (stream, response);
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return (null, null);
        }
    }
}
