namespace Lanvodex;

/// <summary>The player-facing text for a request that failed while sending or while reading the reply.</summary>
public static class NetworkErrorText
{
    public static string Describe(Exception ex, string phase)
    {
        bool reading = phase == "read";
        if (ex is TimeoutException or OperationCanceledException)
            return reading ? "The reply stopped arriving before it was complete." : "The server took too long to answer.";
        if (ConnectivityMonitor.IsConnectionFailure(ex))
            return reading ? "The connection dropped while the reply was arriving." : "Can't reach the server. Check your internet connection.";
        return (reading ? "Reading the reply failed: " : "Request failed: ") + ex.Message;
    }
}
