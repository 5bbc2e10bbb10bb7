// Stand-in for the sign-in service (auth/v1 and the two login helper functions): a plain sign-in
// with users kept in memory, opaque random tokens, and the PKCE challenge checked on the code
// exchange. It is not the real auth server; there is no e-mail, so a new account is confirmed at once.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Lanvodex.Backend;

public static partial class BackendApp
{
    internal sealed class User
    {
        public Guid Id { get; } = Guid.NewGuid();
        public required string Email { get; set; }
        public required string Password { get; set; }
        public string Username { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public bool ConsentAccepted { get; set; }
    }

    internal static readonly ConcurrentDictionary<Guid, User> Users = new();
    private static readonly ConcurrentDictionary<string, Guid> AccessTokens = new(), RefreshTokens = new();
    private static readonly ConcurrentDictionary<string, (string Challenge, string Email)> PkceCodes = new();

    /// <summary>The user whose access token the request carries, or null.</summary>
    internal static User? UserOf(HttpContext context)
    {
        string auth = context.Request.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && AccessTokens.TryGetValue(auth[7..].Trim(), out var id) && Users.TryGetValue(id, out var user)
            ? user : null;
    }

    internal static User? FindByEmail(string? email) =>
        Users.Values.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    internal static async Task<JsonObject> BodyAsync(HttpRequest request)
    {
        try { return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject ?? new(); }
        catch (System.Text.Json.JsonException) { return new(); }
    }

    internal static string? Str(JsonObject body, string key) =>
        body[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Tokens here never lapse: expires_in is reported as 3600, but an access token stays valid
    /// until RemoveUser drops it, and a refresh leaves the old one usable, unlike the real sign-in
    /// service, whose access tokens expire after that time. The user object carries only id and
    /// email, without the metadata the real service returns.
    /// </summary>
    private static IResult Session(User user)
    {
        string access = NewToken(), refresh = NewToken();
        AccessTokens[access] = user.Id;
        RefreshTokens[refresh] = user.Id;
        return Results.Json(new
        {
            access_token = access, token_type = "bearer", expires_in = 3600, refresh_token = refresh,
            user = new { id = user.Id.ToString(), email = user.Email },
        });
    }

    /// <summary>Forgets the user and every token of theirs.</summary>
    internal static void RemoveUser(User user)
    {
        Users.TryRemove(user.Id, out _);
        foreach (var t in AccessTokens.Where(t => t.Value == user.Id)) AccessTokens.TryRemove(t.Key, out _);
        foreach (var t in RefreshTokens.Where(t => t.Value == user.Id)) RefreshTokens.TryRemove(t.Key, out _);
    }

    private static IResult AuthError(string description) =>
        Results.Json(new { error = "invalid_grant", error_description = description }, statusCode: 400);

    private static IResult InvalidEmail() =>
        Results.Json(new { msg = "Unable to validate email address: invalid format" }, statusCode: 400);

    static partial void MapAuth(WebApplication app)
    {
        app.MapPost("/auth/v1/signup", async (HttpRequest request) =>
        {
            var body = await BodyAsync(request);
            string email = Str(body, "email")?.Trim() ?? "", password = Str(body, "password") ?? "";
            var data = body["data"] as JsonObject ?? new();
            string username = Str(data, "username")?.Trim() ?? "";
            if (!email.Contains('@')) return InvalidEmail();
            if (password.Length < 6) return Results.Json(new { msg = "Password should be at least 6 characters." }, statusCode: 422);
            if (FindByEmail(email) != null) return Results.Json(new { msg = "User already registered" }, statusCode: 422);
            if (username.Length > 0 && Users.Values.Any(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
                return Results.Json(new { msg = "That username is taken." }, statusCode: 422);
            var user = new User
            {
                Email = email, Password = password, Username = username,
                FirstName = Str(data, "first_name") ?? "", LastName = Str(data, "last_name") ?? "",
            };
            Users[user.Id] = user;
            return Session(user);
        });

        app.MapPost("/auth/v1/token", async (HttpRequest request, string grant_type) =>
        {
            var body = await BodyAsync(request);
            switch (grant_type)
            {
                case "password":
                    var user = FindByEmail(Str(body, "email"));
                    return user != null && user.Password == Str(body, "password")
                        ? Session(user) : AuthError("Invalid login credentials");
                case "refresh_token":
                    // A refresh token works once and is gone at its first use, while the real
                    // service can accept a just-rotated token again for a short reuse interval.
                    return RefreshTokens.TryRemove(Str(body, "refresh_token") ?? "", out var id) && Users.TryGetValue(id, out var owner)
                        ? Session(owner) : AuthError("Invalid Refresh Token: Refresh Token Not Found");
                case "pkce":
                    string verifier = Str(body, "code_verifier") ?? "";
                    // Only the S256 method is checked, whatever method the authorize call named;
                    // the real service also accepts a plain challenge, which can never match here.
                    string challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    return PkceCodes.TryRemove(Str(body, "auth_code") ?? "", out var code) && code.Challenge == challenge
                        && FindByEmail(code.Email) is { } pkceUser
                        ? Session(pkceUser) : AuthError("invalid flow state, no valid flow state found");
                default:
                    return AuthError("unsupported grant_type");
            }
        });

        // Stands in for the provider's page: the browser is sent straight back to the loopback
        // callback with a code for the one stand-in Google account.
        app.MapGet("/auth/v1/authorize", (string provider, string redirect_to, string code_challenge) =>
        {
            const string email = "player@gmail.example";
            if (FindByEmail(email) == null)
            {
                var user = new User { Email = email, Password = NewToken(), Username = "googleplayer" };
                Users[user.Id] = user;
            }
            string code = NewToken();
            PkceCodes[code] = (code_challenge, email);
            return Results.Redirect(redirect_to + (redirect_to.Contains('?') ? "&" : "?") + "code=" + code);
        });

        app.MapPost("/auth/v1/recover", async (HttpRequest request, string? redirect_to) =>
        {
            string email = Str(await BodyAsync(request), "email")?.Trim() ?? "";
            if (!email.Contains('@')) return InvalidEmail();
            // No e-mail is sent: the mail a known user would get is logged.
            if (FindByEmail(email) is { } user) Console.WriteLine($"reset mail to {user.Email}: a link back to {redirect_to}");
            return Results.Json(new { });
        });

        app.MapPost("/functions/v1/resolve-login", async (HttpRequest request) =>
        {
            string identifier = Str(await BodyAsync(request), "identifier")?.Trim() ?? "";
            var user = Users.Values.FirstOrDefault(u => u.Username.Equals(identifier, StringComparison.OrdinalIgnoreCase));
            return user == null ? Results.Json(new { error = "not_found" }, statusCode: 404) : Results.Json(new { email = user.Email });
        });

        app.MapPost("/functions/v1/check-email-confirmed", async (HttpRequest request) =>
            Results.Json(new { confirmed = FindByEmail(Str(await BodyAsync(request), "email")) != null }));
    }
}
