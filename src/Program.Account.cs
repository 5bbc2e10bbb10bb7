/*
 * Registers the account console commands and a startup step. Sign-up, password sign-in and Google
 * sign-in all end in SignedInAsync. That stores the session, prints who is signed in, runs the
 * consent check and lets WatchAppAsync start the app session for the new user. Sign-out and
 * account deletion first stop live social and end the app session, and only then clear the stored
 * session. At start the stored session is loaded; when one exists, consent and the version are
 * checked. Connectivity changes are printed as they are raised.
 */
namespace Lanvodex;

/// <summary>Sign-in, the account, consent and the version check.</summary>
public static partial class Program
{
    private const string Product = "lanvodex";

    static partial void AddAccountCommands()
    {
        Add("signup", "signup <email> <password> <first> <last> <username>: creates an account", async rest =>
        {
            var w = Words(rest);
            // With fewer than five words the usage is printed; words past the fifth are not used.
            if (w.Length < 5) { Say("usage: signup <email> <password> <first> <last> <username>"); return; }
            var result = await SupabaseAuthClient.SignUpAsync(w[0], w[1], w[2], w[3], w[4], Product);
            // Order matters here: the invite refusal is tested before the general failure. A
            // success with no session means the account waits for e-mail confirmation.
            if (result.IsNotInvited) Say("sign-up refused: this address is not on the invite list");
            else if (!result.Success) Say("sign-up failed: " + result.ErrorMessage);
            else if (result.Session is null) Say("account created: confirm the e-mail, then sign in");
            else await SignedInAsync(result.Session);
        });
        Add("signin", "signin <email or username> <password>: signs in", async rest =>
        {
            var w = Words(rest);
            if (w.Length < 2) { Say("usage: signin <email or username> <password>"); return; }
            var result = await SupabaseAuthClient.SignInAsync(w[0], w[1]);
            if (result.Success && result.Session is not null) await SignedInAsync(result.Session);
            else Say("sign-in failed: " + result.ErrorMessage);
        });
        Add("google", "google: signs in with Google in the browser", async _ =>
        {
            var result = await SupabaseAuthClient.SignInWithGoogleAsync(CancellationToken.None);
            if (result.Session is not null) await SignedInAsync(result.Session);
            else Say($"Google sign-in {result.Error}: {result.Detail}");
        });
        // Passes the whole rest of the line as the address, without splitting it into words.
        Add("reset", "reset <email>: sends a password-reset e-mail", async rest =>
            Say(await SupabaseAuthClient.RequestPasswordResetAsync(rest) ? "reset e-mail sent" : "reset failed"));
        Add("confirmed", "confirmed <email>: whether the address is confirmed", async rest =>
            Say(await SupabaseAuthClient.IsEmailConfirmedAsync(rest) ? "confirmed" : "not confirmed"));
        Add("signout", "signout: signs out", async _ =>
        {
            await StopLiveSocialAsync();
            // The app session ends before AuthStore.Set(null), so it ends while the session's
            // token is still held.
            await EndAppSessionAsync("signed_out");
            AuthStore.Set(null);
            Say("signed out");
        });
        Add("delete-account", "delete-account: deletes the signed-in account", async _ =>
        {
            if (AuthStore.Current is null) { Say("not signed in"); return; }
            await StopLiveSocialAsync();
            await EndAppSessionAsync("account_deleted");
            // When deletion fails the local session stays, even though live social and the app
            // session have already been ended.
            if (!await DeleteAccountClient.DeleteAsync()) { Say("the account was not deleted"); return; }
            AuthStore.Set(null);
            Say("account deleted");
        });
        Add("consent", "consent: whether the terms must be accepted", async _ => await CheckConsentAsync());
        Add("accept-tos", "accept-tos: accepts the terms", async _ =>
            Say((await ConsentGateClient.AcceptAsync(AppIdentity.Lanvodex)).Success ? "terms accepted" : "accepting the terms failed"));
        Add("version", "version: the latest version", async _ => await CheckVersionAsync());

        ConnectivityMonitor.Changed += () =>
            Say(ConnectivityMonitor.IsOffline ? $"offline: {ConnectivityMonitor.FirstFailure?.Host} ({ConnectivityMonitor.FirstFailure?.Reason})" : "back online");
        OnStart(async () =>
        {
            // Load also sets the user scope. With nothing stored, neither check runs at start.
            AuthStore.Load();
            if (AuthStore.Current is null) return;
            Say("signed in as " + AuthStore.Current.Email);
            await CheckConsentAsync();
            await CheckVersionAsync();
        });
    }

    private static async Task SignedInAsync(AuthSession session)
    {
        AuthStore.Set(session);
        Say("signed in as " + session.Email);
        await CheckConsentAsync();
        await WatchAppAsync();
    }

    private static async Task CheckConsentAsync()
    {
        var consent = await ConsentGateClient.CheckAsync(AppIdentity.Lanvodex, null, ConnectivityMonitor.StartupTimeout);
        if (!consent.Success) Say("the consent check failed");
        else if (consent.ConsentRequired) Say($"consent needed: accept the terms (version {consent.RequiredVersion}) with accept-tos");
        else Say("terms accepted");
        // Prints the update notice whenever one is returned, even if the consent check itself
        // failed.
        if (consent.Update is { } update) Say($"{update.Channel} update {update.Version}: {update.Url}");
    }

    private static async Task CheckVersionAsync()
    {
        // Signed out, only the public check runs. Signed in, the full result may also switch the
        // edge region for later function calls, but only when routing is enabled and a region is
        // given.
        if (AuthStore.Current is null)
        {
            var open = await VersionCheckClient.CheckPublicAsync(AppIdentity.Lanvodex);
            Say(open.Success ? $"latest version {open.LatestVersion}: {open.DownloadUrl}" : "the version check failed");
            return;
        }
        var result = await VersionCheckClient.CheckAsync(AppIdentity.Lanvodex);
        if (!result.Success) { Say("the version check failed"); return; }
        if (result.RegionAwareRoutingEnabled && !string.IsNullOrEmpty(result.EdgeRegion))
            SupabaseAuthClient.EdgeFunctionRegion = result.EdgeRegion;
        Say($"latest version {result.LatestVersion}: {result.DownloadUrl} (notes {result.ReleaseNotesUrl})");
    }
}
