using System.Text.Json;

namespace Lanvodex;

/// <summary>
/// The signed-in session, kept across runs in a file under the app-data folder, and refreshed
/// through the auth server when it nears expiry.
/// </summary>
public static class AuthStore
{
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(2);
    private static readonly SemaphoreSlim RefreshGate = new(1, 1);
    private static AuthSession? _current;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanvodex", "session.json");

    public static AuthSession? Current => _current;

    /// <summary>Sets (or with null, clears) the session, stores it and sets the user scope.</summary>
    public static void Set(AuthSession? session)
    {
        _current = session;
        UserScope.CurrentUserId = session?.UserId;
        try
        {
            if (session is null)
            {
                File.Delete(FilePath);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(session));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Loads the session stored by an earlier run; a missing or unreadable file signs out.</summary>
    public static void Load()
    {
        AuthSession? session = null;
        try
        {
            if (File.Exists(FilePath))
                session = JsonSerializer.Deserialize<AuthSession>(File.ReadAllText(FilePath));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        _current = session is { AccessToken.Length: > 0 } ? session : null;
        UserScope.CurrentUserId = _current?.UserId;
    }

    /// <summary>
    /// False when signed out. Near expiry the session is refreshed, one refresh at a time; a
    /// network error keeps it, and a refusal from the server drops it.
    /// </summary>
    public static async Task<bool> EnsureValidAsync(TimeSpan? timeout = null)
    {
        if (_current is null) return false;
        if (_current.ExpiresAt - DateTimeOffset.UtcNow > RefreshMargin) return true;
        await RefreshGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var session = _current;
            if (session is null) return false;
            if (session.ExpiresAt - DateTimeOffset.UtcNow > RefreshMargin) return true;
            var result = await SupabaseAuthClient.RefreshAsync(session.RefreshToken, timeout).ConfigureAwait(false);
            if (result.Success && result.Session is not null)
            {
                Set(result.Session);
                return true;
            }
            if (result.IsNetworkError) return session.ExpiresAt > DateTimeOffset.UtcNow;
            Set(null);
            return false;
        }
        finally
        {
            RefreshGate.Release();
        }
    }
}
