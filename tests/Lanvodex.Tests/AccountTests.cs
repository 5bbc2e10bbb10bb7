/*
 * Drives the command shell through sign-up, consent, sign-in, reset, deletion, Google sign-in and
 * token refresh, and checks what it prints and what is left in AuthStore and UserScope. Each
 * Shell.RunAsync call is one run of the client, and the session is carried from one run to the
 * next. Tests that point SupabaseAuthClient.SupabaseUrl somewhere else put it back with
 * Shell.UseBackend in finally, so later tests reach the backend again.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Lanvodex.Tests;

public class AccountTests
{
    /// <summary>
    /// "acct" plus 8 hex digits gives each test its own e-mail and username, so accounts from other
    /// tests on the same backend do not collide.
    /// </summary>
    private static string NewName() => "acct" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task ConsentIsAskedUntilTheTermsAreAccepted()
    {
        string name = NewName();
        string output = await Shell.RunAsync($"signup {name}@mail.example secret-pass Ann Lee {name}", "accept-tos", "consent", "signout");

        // Taking the output from "consent needed" onward means "terms accepted" must come after
        // the prompt, not merely appear somewhere.
        int needed = output.IndexOf("consent needed", StringComparison.Ordinal);
        Assert.True(needed >= 0, output);
        Assert.Contains("terms accepted", output[needed..]);
    }

    [Fact]
    public async Task TheSessionSurvivesARestartUntilSignOut()
    {
        string name = NewName();
        await Shell.RunAsync($"signup {name}@mail.example secret-pass Ann Lee {name}");

        // This run signs in no one, so "signed in as" can only come from the session the first run
        // stored.
        string second = await Shell.RunAsync("version", "signout");
        string third = await Shell.RunAsync("version");

        Assert.Contains($"signed in as {name}@mail.example", second);
        Assert.Contains("latest version 1.4.0", second);
        Assert.Contains("signed out", second);
        Assert.DoesNotContain("signed in as", third);
        Assert.Contains("latest version 1.4.0", third);
        // Signing out must clear the user scope as well as the printed state.
        Assert.Null(UserScope.CurrentUserId);
    }

    [Fact]
    public async Task AVersionFeedWithoutTheOptionalFlagsStillGivesTheVersion()
    {
        await Shell.SignUpAsync();
        // Port 0 lets the system pick a free port, and feed.Urls gives the real address once
        // StartAsync has run.
        var feed = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // The optional flags come back as JSON nulls, and the test expects the client to fall back
        // to 200 MB for the voice cache.
        feed.MapGet("/functions/v1/version", () => Results.Text("""{"latestVersion":"1.5.0","regionAwareRoutingEnabled":null,"voiceCacheMaxMb":null}""", "application/json"));
        await feed.StartAsync();
        try
        {
            SupabaseAuthClient.SupabaseUrl = feed.Urls.First();
            var result = await VersionCheckClient.CheckAsync(AppIdentity.Lanvodex);

            Assert.True(result.Success);
            Assert.Equal("1.5.0", result.LatestVersion);
            Assert.Equal(200, result.VoiceCacheMaxMb);
        }
        finally
        {
            await feed.StopAsync();
            Shell.UseBackend();
        }
    }

    [Fact]
    public async Task SignInByEmailOrUsernameAndTheClientsMessagesOnFailure()
    {
        string name = NewName();
        await Shell.RunAsync($"signup {name}@mail.example secret-pass Ann Lee {name}", "signout");

        string output = await Shell.RunAsync(
            $"signin {name} secret-pass", "signout",
            $"signin {name}@mail.example secret-pass", "signout",
            $"signin {name}@mail.example wrong-pass",
            "signin nobody-by-that-name secret-pass");

        // Splitting on the phrase and subtracting one counts its occurrences: one for the username
        // sign-in and one for the e-mail sign-in.
        Assert.Equal(2, output.Split($"signed in as {name}@mail.example").Length - 1);
        Assert.Contains("sign-in failed: Invalid login credentials", output);
        Assert.Contains("sign-in failed: No account found for that username.", output);
    }

    [Fact]
    public async Task DeletingTheAccountRemovesIt()
    {
        string name = NewName();
        string output = await Shell.RunAsync(
            $"signup {name}@mail.example secret-pass Ann Lee {name}", "delete-account", $"signin {name}@mail.example secret-pass");

        Assert.Contains("account deleted", output);
        Assert.Contains("sign-in failed: Invalid login credentials", output);
        // Deleting the account also clears the stored session.
        Assert.Null(AuthStore.Current);
    }

    [Fact]
    public async Task ResetAndConfirmedAskTheServer()
    {
        string name = NewName();
        string output = await Shell.RunAsync(
            $"signup {name}@mail.example secret-pass Ann Lee {name}", "signout",
            $"reset {name}@mail.example", "reset not-an-address", $"confirmed {name}@mail.example", "confirmed someone-else@mail.example");

        Assert.Contains("reset e-mail sent", output);
        Assert.Contains("reset failed", output);
        // The leading newline keeps "not confirmed" from satisfying this check.
        Assert.Contains("\nconfirmed", output);
        Assert.Contains("not confirmed", output);
    }

    [Fact]
    public async Task GoogleSignInGoesThroughTheBrowserAndTheLoopbackCallback()
    {
        // The "browser" follows the authorize redirect back to the loopback callback.
        string bin = Directory.CreateTempSubdirectory("browser").FullName;
        string open = Path.Combine(bin, "xdg-open");
        // A fake xdg-open that curl runs in the background, following redirects and saving the
        // final page. It goes first on PATH, so the client's browser launch returns at once while
        // the loopback callback is fetched.
        File.WriteAllText(open, "#!/bin/sh\ncurl -sL \"$1\" > \"$(dirname \"$0\")/page.html\" &\n");
        File.SetUnixFileMode(open, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            string output = await Shell.RunAsync("google", "signout");

            Assert.Contains("signed in as player@gmail.example", output);
            Assert.Contains("Sign-in received", File.ReadAllText(Path.Combine(bin, "page.html"))); // the exchange comes after the page
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task AnExpiredSessionIsRefreshedAndARefusedOneIsDropped()
    {
        var session = await Shell.SignUpAsync();
        // Putting the expiry in the past forces EnsureValidAsync to refresh instead of reusing the
        // token.
        session.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1);
        string oldToken = session.AccessToken;

        Assert.True(await AuthStore.EnsureValidAsync());
        Assert.NotEqual(oldToken, AuthStore.Current!.AccessToken);
        Assert.True(AuthStore.Current.ExpiresAt > DateTimeOffset.UtcNow);

        AuthStore.Current.ExpiresAt = DateTimeOffset.UtcNow;
        // The server refuses this refresh token, and the client must then drop the session and the
        // user scope.
        AuthStore.Current.RefreshToken = "revoked";
        Assert.False(await AuthStore.EnsureValidAsync());
        Assert.Null(AuthStore.Current);
        Assert.Null(UserScope.CurrentUserId);
    }

    [Fact]
    public async Task ANetworkErrorKeepsTheSession()
    {
        var session = await Shell.SignUpAsync();
        session.ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(30);
        // Requests to this loopback address fail with a network error, not a server answer. The
        // test expects that to leave the current session in place, unlike a refused refresh.
        SupabaseAuthClient.SupabaseUrl = "http://127.0.0.1:9";
        try
        {
            Assert.True(await AuthStore.EnsureValidAsync());
            Assert.Same(session, AuthStore.Current);
        }
        finally
        {
            Shell.UseBackend();
            // Clears the session so the next test starts signed out.
            AuthStore.Set(null);
        }
    }
}
