// Stand-in for the account and app functions of the backend: terms consent (asked of each new user
// until accept-tos), account deletion, the version feed, and the API error reports. In memory.
namespace Lanvodex.Backend;

public static partial class BackendApp
{
    private const string TermsVersion = "2026-11";
    private const string LatestVersion = "1.4.0";

    static partial void MapAccount(WebApplication app)
    {
        app.MapGet("/functions/v1/check-tos-consent", (HttpContext context) =>
            UserOf(context) is { } user
                ? Results.Json(new { consentRequired = !user.ConsentAccepted, requiredVersion = TermsVersion })
                : Results.Json(new { error = "unauthorized" }, statusCode: 401));

        app.MapPost("/functions/v1/accept-tos", (HttpContext context) =>
        {
            if (UserOf(context) is not { } user) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            user.ConsentAccepted = true;
            return Results.Json(new { accepted = TermsVersion });
        });

        app.MapPost("/functions/v1/delete-account", (HttpContext context) =>
        {
            if (UserOf(context) is not { } user) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            RemoveUser(user);
            return Results.Json(new { deleted = true });
        });

        app.MapGet("/functions/v1/version", (HttpContext context) =>
        {
            if (UserOf(context) is null) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            // The region the request was served from: the one it asked for.
            context.Response.Headers["x-sb-edge-region"] = context.Request.Headers["x-region"].FirstOrDefault() ?? "eu-west-1";
            return Results.Json(new
            {
                latestVersion = LatestVersion,
                downloadUrl = $"{context.Request.Scheme}://{context.Request.Host}/downloads/{LatestVersion}",
                releaseNotesUrl = $"{context.Request.Scheme}://{context.Request.Host}/releases#v{LatestVersion.Replace('.', '-')}",
                regionAwareRoutingEnabled = true,
                lastSceneCooldownSeconds = 8,
                lastSceneBurstMax = 4,
                voiceCacheMaxMb = 200,
            });
        });

        app.MapGet("/functions/v1/app-version", (HttpContext context) => Results.Json(new
        {
            latestVersion = LatestVersion,
            downloadUrl = $"{context.Request.Scheme}://{context.Request.Host}/downloads/{LatestVersion}",
        }));

        app.MapPost("/functions/v1/report-api-error", async (HttpRequest request) =>
        {
            var body = await BodyAsync(request);
            Console.WriteLine($"api error from {Str(body, "source")}: {Str(body, "message")}");
            return Results.Json(new { });
        });
    }
}
