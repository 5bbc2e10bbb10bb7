/*
 * Uploads a WAV byte array to the transcription endpoint under SupabaseAuthClient.SupabaseUrl and
 * turns the outcome into a TranscribeResult instead of throwing. It first makes sure the login is
 * valid, then posts the audio with the current access token as a bearer token. A 402 response sets
 * SessionLimitReached, any other failure status or exception comes back as bracketed error text,
 * and success yields the JSON "text" field.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lanvodex;

/// <summary>
/// Text holds either the transcript or a bracketed error message, so callers cannot tell the two
/// apart by type; SessionLimitReached is set only on a 402, and Text is then empty.
/// </summary>
public class TranscribeResult
{
    public string Text { get; set; } = "";
    public bool SessionLimitReached { get; set; }
}

public class WhisperClient
{
    /// <summary>
    /// One static client is shared by every WhisperClient instance, so connections are pooled
    /// across them.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler
    {
        // Recycle pooled connections periodically rather than keeping them forever.
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    })
    {
        // Prefer HTTP/2, falling back to HTTP/1.1 when the server doesn't offer it.
        DefaultRequestVersion = HttpVersion.Version20,
        DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
    };

    private readonly AppIdentity _identity;

    public WhisperClient(AppIdentity identity)
    {
        _identity = identity;
    }

    public async Task<TranscribeResult> TranscribeAsync(byte[] wavBytes, string? languageCode = null)
    {
        if (!await AuthStore.EnsureValidAsync())
            return new TranscribeResult { Text = $"[Not logged in - please restart {_identity.DisplayName} and sign in.]" };

        // Optional language hint passed on to the transcription endpoint.
        string url = SupabaseAuthClient.SupabaseUrl + "/functions/v1/transcribe";
        if (!string.IsNullOrEmpty(languageCode))
            url += "?language=" + Uri.EscapeDataString(languageCode);

        // Tracks the phase so the error report tells a failed upload from a failed
        // response read.
        string requestPhase = "send";
        try
        {
            // The lambda builds a new message on each call because an HttpRequestMessage can be
            // sent only once; it also reads AuthStore.Current.AccessToken at that moment rather
            // than once up front.
            var response = await HttpUploadRetry.SendAsync(Http, () =>
            {
                var r = new HttpRequestMessage(HttpMethod.Post, url);
                r.Content = new ByteArrayContent(wavBytes);
                r.Content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
                r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthStore.Current.AccessToken);
                return r;
            });
            requestPhase = "read";

            // Checked before the body is read, so a 402 response body is never read.
            if (response.StatusCode == HttpStatusCode.PaymentRequired)
                return new TranscribeResult { SessionLimitReached = true };

            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return new TranscribeResult { Text = $"[Transcription API error {(int)response.StatusCode}: {body}]" };

            // A missing "text" property or a JSON null yields an empty transcript, while a body
            // that is not valid JSON throws into the catch below.
            using var doc = JsonDocument.Parse(body);
            return new TranscribeResult
            {
                Text = doc.RootElement.TryGetProperty("text", out var el) ? el.GetString() ?? "" : ""
            };
        }
        catch (Exception ex)
        {
            // The report task is not awaited, so the error text is returned without waiting for
            // the report.
            ErrorReportClient.ReportApiErrorAsync(NetworkErrorText.Describe(ex, requestPhase), "transcribe");
            return new TranscribeResult { Text = $"[Transcription request failed: {ex.Message}]" };
        }
    }
}
