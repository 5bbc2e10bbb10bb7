namespace Lanvodex;

/// <summary>Who the app is to its backend: the name it shows and sends with each request.</summary>
public sealed class AppIdentity
{
    public static AppIdentity Lanvodex { get; } = new("Lanvodex");

    private AppIdentity(string displayName) => DisplayName = displayName;

    public string DisplayName { get; }
}

public static class AppIdentityHeaders
{
    /// <summary>Adds the app's own identity headers to a backend request.</summary>
    public static void AddLanvodexHeaders(this HttpRequestMessage request, AppIdentity identity) =>
        request.Headers.TryAddWithoutValidation("x-client-app", identity.DisplayName);
}
