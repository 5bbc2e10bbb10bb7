/*
 * Static client for Supabase's auth and edge-function HTTP endpoints, covering email sign-up,
 * sign-in by email or username, token refresh, Google sign-in through a PKCE loopback redirect,
 * password-reset mail and an email-confirmation check. Most auth calls go through PostAuthAsync,
 * which turns a JSON reply into an AuthResult that holds either an AuthSession or an error
 * message. Username sign-in first asks the resolve-login function for the matching email. Every
 * call shares one HttpClient and reads SupabaseUrl when it runs, so changing that property affects
 * later calls. Auth and username-lookup calls report reachability to ConnectivityMonitor, which is
 * how offline is told apart from rejected input.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lanvodex;

public static class SupabaseAuthClient
{
    /// <summary>
    /// Fallback base address, used when the LANVODEX_SUPABASE_URL environment variable is unset.
    /// </summary>
    public const string ProjectUrl = "https://auth-project.example";

    /// <summary>The backend's base address (setting LANVODEX_SUPABASE_URL); every URL is built on it at call time.</summary>
    public static string SupabaseUrl { get; set; } =
        Environment.GetEnvironmentVariable("LANVODEX_SUPABASE_URL") ?? ProjectUrl;
    /// <summary>
    /// Sent as the apikey header by PostAuthAsync and RequestPasswordResetAsync; the edge-function
    /// calls below do not send it.
    /// </summary>
    public const string AnonKey = "YOUR_SUPABASE_ANON_KEY";

    /// <summary>
    /// Per-request limits come from cancellation tokens, not from a client timeout, so each call
    /// can choose its own limit.
    /// </summary>
    private static readonly HttpClient Http = new();

    // Region sent as `x-region`, only on edge function calls (ApplyRegionPin);
    // REST/GoTrue addressing is unchanged.
    public static string EdgeFunctionRegion { get; set; } = "eu-west-1";
    /// <summary>
    /// A null or empty region adds no header, which leaves region selection to the server.
    /// </summary>
    public static void ApplyRegionPin(HttpRequestMessage request)
    {
        if (!string.IsNullOrEmpty(EdgeFunctionRegion))
            request.Headers.Add("x-region", EdgeFunctionRegion);
    }

    public class AuthResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public AuthSession? Session { get; set; }
        /// <summary>
        /// Set when a sign-up succeeds but the reply carries no access_token, so there is no
        /// session until the address is confirmed.
        /// </summary>
        public bool EmailConfirmationRequired { get; set; }
        // Transport/DNS failures — no HTTP status.
        public bool IsNetworkError { get; set; }
        // Account creation rejected because there is no beta invite.
        public bool IsNotInvited { get; set; }
    }

    // Page the email confirmation link lands on.
    private const string EmailConfirmedRedirectUrl = "https://hud-site.example/email-confirmed.html";

    // Same, for the reset email — the user sets a new password in the browser.
    private const string PasswordResetRedirectUrl = "https://hud-site.example/reset-password.html";

    public static async Task<AuthResult> SignUpAsync(string email, string password, string firstName, string lastName, string username, string product)
    {
        var body = new
        {
            email,
            password,
            data = new
            {
                first_name = firstName,
                last_name = lastName,
                username,
                hud_theme = "casual",
                darkness_profile = product,
            },
        };
        // The confirmation page address is escaped so its own ':' and '/' survive inside the query
        // string.
        var result = await PostAuthAsync($"/auth/v1/signup?redirect_to={Uri.EscapeDataString(EmailConfirmedRedirectUrl)}", body);
        // The not-invited check runs only on server replies, because transport failures carry
        // exception text rather than the hook's message.
        if (!result.Success && !result.IsNetworkError && LooksLikeNotInvited(result.ErrorMessage))
            result.IsNotInvited = true;
        return result;
    }

    public static async Task<AuthResult> SignInAsync(string identifier, string password)
    {
        string? email = identifier;
        // Any identifier without an '@' is treated as a username and must be resolved to an email
        // before the password grant.
        if (!identifier.Contains('@'))
        {
            (string? resolved, bool networkError) = await ResolveEmailAsync(identifier);
            // On a dead connection, don't claim the identifier doesn't exist.
            if (networkError)
                return new AuthResult { Success = false, IsNetworkError = true, ErrorMessage = "Request failed: no answer" };
            email = resolved;
        }

        // Reached when the lookup answered with a non-success status or a reply without an email
        // field.
        if (email is null)
            return new AuthResult { Success = false, ErrorMessage = "No account found for that username." };

        var body = new { email, password };
        return await PostAuthAsync("/auth/v1/token?grant_type=password", body);
    }

    /// <summary>
    /// The default of 20 seconds is longer than PostAuthAsync's own 15-second default.
    /// </summary>
    public static Task<AuthResult> RefreshAsync(string refreshToken, TimeSpan? timeout = null)
        => PostAuthAsync("/auth/v1/token?grant_type=refresh_token", new { refresh_token = refreshToken }, timeout ?? TimeSpan.FromSeconds(20));

    // Loopback ports registered as OAuth callbacks; the first free one is used.
    public static readonly int[] OAuthCallbackPorts = { 47811, 47812, 47813 };

    public enum GoogleSignInError
    {
        None,
        // No beta invite for these Google credentials — the signup hook
        // rejected the new-account creation.
        NotInvited,
        // User cancelled or denied access — not an error worth surfacing loudly.
        Cancelled,
        // The browser callback never arrived in time.
        Timeout,
        // Anything else — details in `Detail`.
        Failed,
    }

    public sealed record GoogleSignInResult(AuthSession? Session, GoogleSignInError Error, string? Detail);

    // Runs the whole PKCE handshake: generate verifier/challenge, start a
    // localhost listener, launch the system browser at Supabase's /authorize
    // endpoint, wait for the redirect back, then exchange the code for a
    // session.
    public static async Task<GoogleSignInResult> SignInWithGoogleAsync(CancellationToken ct)
    {
        // The verifier stays in memory and is only sent in the final token exchange, while the
        // browser URL carries just its hash.
        var verifier = GeneratePkceCodeVerifier();
        var challenge = ComputePkceCodeChallenge(verifier);

        HttpListener? listener = null;
        int boundPort = 0;
        // Ports are tried in order. If Start throws, usually because another process holds the
        // port, the next one is tried. The first that starts is kept so the redirect URI names it.
        foreach (int candidate in OAuthCallbackPorts)
        {
            try
            {
                var l = new HttpListener();
                l.Prefixes.Add($"http://127.0.0.1:{candidate}/");
                l.Start();
                listener = l;
                boundPort = candidate;
                break;
            }
            catch
            {
                continue;
            }
        }

        if (listener is null)
            return new GoogleSignInResult(null, GoogleSignInError.Failed,
                "Could not start a local listener on any of the configured OAuth callback ports.");

        try
        {
            var redirectUri = $"http://127.0.0.1:{boundPort}/callback";
            var authorizeUrl = $"{SupabaseUrl}/auth/v1/authorize"
                + $"?provider=google"
                + $"&redirect_to={Uri.EscapeDataString(redirectUri)}"
                + $"&code_challenge={challenge}"
                + $"&code_challenge_method=s256";

            try
            {
                // UseShellExecute lets the OS open the URL in the default browser instead of
                // treating it as an executable.
                Process.Start(new ProcessStartInfo(authorizeUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                return new GoogleSignInResult(null, GoogleSignInError.Failed,
                    "Could not open the system browser: " + ex.Message);
            }

            using var listenCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the wait either when the caller cancels or after five
            // minutes, whichever comes first.
            listenCts.CancelAfter(TimeSpan.FromMinutes(5));

            Task<HttpListenerContext> getContextTask = listener.GetContextAsync();
            // The continuation runs only when the listener task faults and reads its Exception, so
            // a fault raised after WaitAsync stops waiting, for example when Stop in the finally
            // block aborts GetContextAsync, counts as observed.
            _ = getContextTask.ContinueWith(static t => t.Exception,
                CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            HttpListenerContext context;
            try
            {
                // WaitAsync stops waiting on cancellation but does not cancel GetContextAsync
                // itself; the pending accept ends only when the listener is stopped below.
                context = await getContextTask.WaitAsync(listenCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The caller's token is not cancelled here, so this cancellation came from the
                // five-minute timer.
                return new GoogleSignInResult(null, GoogleSignInError.Timeout,
                    "Timed out waiting for the Google sign-in callback.");
            }
            catch (OperationCanceledException)
            {
                return new GoogleSignInResult(null, GoogleSignInError.Cancelled,
                    "Cancelled before the browser callback arrived.");
            }

            var query = context.Request.QueryString;
            string? code = query["code"];
            string? error = query["error"];
            string? errorDescription = query["error_description"];

            // The browser gets its page before the code exchange, so the tab shows a result even
            // if the exchange later fails or hangs.
            string responseHtml = OAuthCallbackPage.Build(!string.IsNullOrEmpty(code));
            await RespondAndCloseAsync(context, responseHtml).ConfigureAwait(false);

            if (string.IsNullOrEmpty(code))
            {
                // An error reply is classified in order: closed-beta rejection first, then
                // access_denied as a user cancel, and anything else as Failed with the most
                // specific text available.
                if (LooksLikeNotInvited(errorDescription) || LooksLikeNotInvited(error))
                    return new GoogleSignInResult(null, GoogleSignInError.NotInvited, errorDescription ?? error);
                if (string.Equals(error, "access_denied", StringComparison.OrdinalIgnoreCase))
                    return new GoogleSignInResult(null, GoogleSignInError.Cancelled, errorDescription ?? error);
                return new GoogleSignInResult(null, GoogleSignInError.Failed,
                    errorDescription ?? error ?? "No code or error returned from the OAuth callback.");
            }

            // The server checks that the SHA-256 of this verifier matches the challenge sent in
            // the authorize URL.
            var result = await PostAuthAsync("/auth/v1/token?grant_type=pkce",
                new { auth_code = code, code_verifier = verifier }).ConfigureAwait(false);

            if (!result.Success || result.Session is null)
            {
                if (LooksLikeNotInvited(result.ErrorMessage))
                    return new GoogleSignInResult(null, GoogleSignInError.NotInvited, result.ErrorMessage);
                return new GoogleSignInResult(null, GoogleSignInError.Failed, result.ErrorMessage);
            }

            return new GoogleSignInResult(result.Session, GoogleSignInError.None, null);
        }
        finally
        {
            // This runs on every path after a port was bound, including a failed browser launch,
            // and swallows errors so cleanup cannot replace the result being returned.
            try { listener.Stop(); listener.Close(); } catch { }
        }
    }

    // The signup hook rejects account creation for uninvited credentials with
    // a message naming the closed beta — present in both the Google redirect's
    // ?error_description and the email signup's error text.
    private static bool LooksLikeNotInvited(string? text) =>
        !string.IsNullOrEmpty(text)
        && (text.Contains("Database error saving new user", StringComparison.OrdinalIgnoreCase)
            || text.Contains("closed beta invite list", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Write errors are ignored because the browser tab may already be closed. Closing the output
    /// stream in finally still ends the response.
    /// </summary>
    private static async Task RespondAndCloseAsync(HttpListenerContext context, string html)
    {
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(html);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/html; charset=utf-8";
            // The length is set before writing so the listener sends a fixed Content-Length
            // instead of chunked encoding.
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        }
        catch
        {
        }
        finally
        {
            context.Response.OutputStream.Close();
        }
    }

    // PKCE (RFC 7636): 64 random bytes → base64url, unpadded. The 86-character
    // string stays within RFC 7636's 43-128 bounds and the [A-Za-z0-9-._~]
    // charset without extra filtering.
    private static string GeneratePkceCodeVerifier()
    {
        // 64 bytes base64-encode to 88 characters with two '=' pads, and Base64UrlEncode trims
        // them to 86.
        byte[] bytes = RandomNumberGenerator.GetBytes(64);
        return Base64UrlEncode(bytes);
    }

    /// <summary>
    /// SHA-256 gives 32 bytes, which encode to 44 characters with one '=' pad, leaving a
    /// 43-character challenge. ASCII encoding is exact here because the verifier uses only
    /// base64url characters.
    /// </summary>
    private static string ComputePkceCodeChallenge(string verifier)
    {
        byte[] digest = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        return Base64UrlEncode(digest);
    }

    /// <summary>
    /// Base64url per RFC 4648: padding removed, '+' becomes '-' and '/' becomes '_', so the result
    /// can go into a URL unescaped.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    // Sends a password-reset email. Returns false on any failure.
    public static async Task<bool> RequestPasswordResetAsync(string email)
    {
        try
        {
            string path = SupabaseUrl + "/auth/v1/recover" +
                          "?redirect_to=" + Uri.EscapeDataString(PasswordResetRedirectUrl);
            using var request = new HttpRequestMessage(HttpMethod.Post, path);
            request.Content = new StringContent(JsonSerializer.Serialize(new { email }), Encoding.UTF8, "application/json");
            request.Headers.Add("apikey", AnonKey);
            var response = await Http.SendAsync(request);
            // Only the status is checked; the response body is never read.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    // Whether the account at `email` has confirmed its address, via the
    // check-email-confirmed function. Any HTTP or transport failure reads as
    // not confirmed.
    public static async Task<bool> IsEmailConfirmedAsync(string email)
    {
        try
        {
            string url = SupabaseUrl + "/functions/v1/check-email-confirmed";
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(JsonSerializer.Serialize(new { email }), Encoding.UTF8, "application/json");
            ApplyRegionPin(request);
            var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return false;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // A missing "confirmed" field gives false. A field that is not a JSON boolean makes
            // GetBoolean throw, which the catch also turns into false.
            return doc.RootElement.TryGetProperty("confirmed", out var c) && c.GetBoolean();
        }
        catch
        {
            return false;
        }
    }

    // resolve-login edge function: a username → its registered email.
    private static async Task<(string? Email, bool NetworkError)> ResolveEmailAsync(string identifier)
    {
        Uri? uri = null;
        try
        {
            string resolveUrl = SupabaseUrl + "/functions/v1/resolve-login";
            using var request = new HttpRequestMessage(HttpMethod.Post, resolveUrl);
            request.Content = new StringContent(JsonSerializer.Serialize(new { identifier }), Encoding.UTF8, "application/json");
            // The URI is captured before sending so a failure report can name the endpoint even
            // when no response arrives.
            uri = request.RequestUri;
            ApplyRegionPin(request);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var response = await Http.SendAsync(request, cts.Token);
            // Any HTTP answer, whatever its status, shows that the backend is reachable.
            ConnectivityMonitor.ReportSuccess();
            // A non-success status means no account for that username.
            if (!response.IsSuccessStatusCode) return (null, false);
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cts.Token));
            return (doc.RootElement.TryGetProperty("email", out var e) ? e.GetString() : null, false);
        }
        catch (Exception ex)
        {
            ConnectivityMonitor.ReportFailure(uri, ex);
            // For example, a DNS or socket failure classified as a connection failure gives (null,
            // true), so SignInAsync reports the network. Other exceptions give (null, false) and
            // read as an unknown username.
            return (null, ConnectivityMonitor.IsConnectionFailure(ex)); // offline vs unknown username
        }
    }

    // Requests time out after 15s unless the caller passes its own timeout.
    private static async Task<AuthResult> PostAuthAsync(string path, object body, TimeSpan? timeout = null)
    {
        Uri? uri = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, SupabaseUrl + path);
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            request.Headers.Add("apikey", AnonKey);
            uri = request.RequestUri;
            // The token covers both sending and reading the body, so a slow body also counts
            // against the limit.
            using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(15));
            var response = await Http.SendAsync(request, cts.Token);
            string responseText = await response.Content.ReadAsStringAsync(cts.Token);

            if (!response.IsSuccessStatusCode)
            {
                // An error status still means the server answered, so connectivity is reported as
                // good. A body that is not JSON (a plain-text gateway or rate-limit page) reads as
                // an empty object.
                using var doc = JsonDocument.Parse(responseText.TrimStart().StartsWith('{') ? responseText : "{}");
                ConnectivityMonitor.ReportSuccess();
                // The message is chosen in order from error_description, then msg, then message. A
                // 429 reply whose body has none of these gives "Login failed (429)".
                string? msg = doc.RootElement.TryGetProperty("error_description", out var d)
                    ? d.GetString()
                    : doc.RootElement.TryGetProperty("msg", out var m)
                        ? m.GetString()
                        : doc.RootElement.TryGetProperty("message", out var me)
                            ? me.GetString()
                            : $"Login failed ({(int)response.StatusCode})";
                return new AuthResult { Success = false, ErrorMessage = msg };
            }

            using var ok = JsonDocument.Parse(responseText);
            ConnectivityMonitor.ReportSuccess();
            var root = ok.RootElement;

            // A success body without an access_token, as a sign-up awaiting email confirmation
            // returns, yields success with no session.
            if (!root.TryGetProperty("access_token", out _))
                return new AuthResult { Success = true, EmailConfirmationRequired = true };

            // GetProperty throws when a field is missing, and the catch below turns that into a
            // failed result flagged as a network error.
            var user = root.GetProperty("user");
            var session = new AuthSession
            {
                AccessToken = root.GetProperty("access_token").GetString() ?? "",
                RefreshToken = root.GetProperty("refresh_token").GetString() ?? "",
                ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(root.GetProperty("expires_in").GetInt32()),
                UserId = user.GetProperty("id").GetString() ?? "",
                Email = user.GetProperty("email").GetString() ?? "",
            };

            return new AuthResult { Success = true, Session = session };
        }
        catch (Exception ex)
        {
            ConnectivityMonitor.ReportFailure(uri, ex);
            // Every exception lands here, including timeouts from the token and JSON parse errors
            // on a success body, and all are flagged as network errors.
            return new AuthResult { Success = false, ErrorMessage = "Request failed: " + ex.Message, IsNetworkError = true };
        }
    }
}

/// <summary>
/// Values are copied from a token reply by PostAuthAsync. The empty-string defaults keep the fields
/// non-null even when the reply had JSON nulls.
/// </summary>
public class AuthSession
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    /// <summary>
    /// An absolute UTC time, not a lifetime, so callers can compare it with the current time to
    /// decide when to call RefreshAsync.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
    public string UserId { get; set; } = "";
    public string Email { get; set; } = "";
}
