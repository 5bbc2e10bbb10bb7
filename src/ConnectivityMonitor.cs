using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;

namespace Lanvodex;

/// <summary>
/// Process-wide knowledge of whether anything Lanvodex needs is reachable, and what the
/// failure was.
///
/// Requests report their failures and successes here, and other parts of the app
/// read the state rather than each re-deriving it.
///
/// Deliberately naive: it can only tell that SOMETHING failed, not which request.
/// </summary>
public static class ConnectivityMonitor
{
    private static readonly object Gate = new();
    private static Failure? _firstFailure;
    private static bool _offline;

    /// <summary>Raised on the thread that detects the transition.</summary>
    public static event Action? Changed;

    public static bool IsOffline
    {
        get { lock (Gate) return _offline; }
    }

    /// <summary>
    /// The first failure reported since the last success, or null.
    /// </summary>
    public static Failure? FirstFailure
    {
        get { lock (Gate) return _firstFailure; }
    }

    /// <summary>
    /// Set on the first reported failure and never cleared for the rest of the process,
    /// so it stays true even after the network comes back.
    /// </summary>
    public static bool WasOfflineThisLaunch { get; private set; }

    /// <summary>
    /// How long a startup request is allowed to take: shorter while the network is
    /// known to be down.
    /// </summary>
    public static TimeSpan StartupTimeout
    {
        get => IsOffline ? TimeSpan.FromSeconds(3) : TimeSpan.FromSeconds(8);
    }

    /// <summary>
    /// Report a request failure. Exceptions that are not connection failures are
    /// ignored here.
    /// </summary>
    public static void ReportFailure(Uri? uri, Exception ex)
    {
        if (!IsConnectionFailure(ex)) return;
        // Only failures that pass IsConnectionFailure are classified and recorded; any other
        // exception leaves the state unchanged.
        ReportFailure(uri, Classify(ex));
    }

    public static void ReportFailure(Uri? uri, FailureReason reason)
    {
        bool first;
        lock (Gate)
        {
            // Changed fires only on the online-to-offline transition, so repeated failures while
            // already offline raise no event.
            first = !_offline;
            _offline = true;
            WasOfflineThisLaunch = true;
            // The first failure is kept until the next success; later failures do not overwrite
            // it, so it names what broke first.
            _firstFailure ??= new Failure(uri?.Host ?? "?", reason, DateTime.UtcNow);
        }
        // The event is raised outside the lock so a handler that reads IsOffline or FirstFailure
        // cannot deadlock on Gate.
        if (first) RaiseChanged();
    }

    /// <summary>
    /// A request came back with a real HTTP response, so the network works. Clears the
    /// degraded state and FirstFailure but leaves WasOfflineThisLaunch alone.
    /// </summary>
    public static void ReportSuccess()
    {
        bool changed;
        lock (Gate)
        {
            // Like ReportFailure, this raises Changed only on a real transition, here from offline
            // back to online.
            changed = _offline;
            _offline = false;
            _firstFailure = null;
        }
        if (changed) RaiseChanged();
    }

    private static void RaiseChanged()
    {
        // Handler exceptions are swallowed because this runs inside the reporting request's own
        // call path.
        try { Changed?.Invoke(); } catch { /* an observer must not sink a request */ }
    }

    /// <summary>
    /// Walk the whole exception chain looking for any sign the connection itself was
    /// the problem.
    /// </summary>
    public static bool IsConnectionFailure(Exception ex)
    {
        switch (ex)
        {
            case HttpRequestException:
            case TaskCanceledException:   // HttpClient timeout
            case OperationCanceledException:
            case AuthenticationException: // certificate
            case SocketException:
            case IOException:
            // A JsonException counts as a connection failure because it usually means something in
            // the path returned a non-JSON page; Classify reports it as Blocked.
            case JsonException:
                return true;
        }
        // When the outer exception is not a known type, the inner exception is checked
        // recursively, so a wrapped SocketException still counts.
        return ex.InnerException is not null && IsConnectionFailure(ex.InnerException);
    }

    public static FailureReason Classify(Exception ex)
    {
        // The chain is walked from the outermost exception inward, and the first recognised type
        // decides the reason. An HttpRequestException that wraps a SocketException is therefore
        // classified by its inner socket error unless its own HttpRequestError matches below.
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            switch (cur)
            {
                case AuthenticationException:
                    return FailureReason.Certificate;
                // The TaskCanceledException case is listed separately even though it derives from
                // OperationCanceledException.
                case TaskCanceledException:
                case OperationCanceledException:
                case TimeoutException:
                    return FailureReason.Timeout;
                case JsonException:
                    return FailureReason.Blocked;
                case SocketException se:
                    return se.SocketErrorCode switch
                    {
                        SocketError.ConnectionRefused => FailureReason.Refused,
                        SocketError.AccessDenied => FailureReason.Blocked,
                        SocketError.TimedOut => FailureReason.Timeout,
                        SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
                            => FailureReason.NameNotFound,
                        SocketError.ConnectionAborted or SocketError.ConnectionReset
                            => FailureReason.Blocked,
                        _ => FailureReason.Other,
                    };
                case HttpRequestException hre:
                    switch (hre.HttpRequestError)
                    {
                        case HttpRequestError.NameResolutionError:
                            return FailureReason.NameNotFound;
                        case HttpRequestError.SecureConnectionError:
                            return FailureReason.Certificate;
                        case HttpRequestError.ProxyTunnelError:
                            return FailureReason.Blocked;
                    }
                    // Any other HttpRequestError leaves the HttpRequestException unclassified, so
                    // the loop continues to its inner exception.
                    break; // try the next inner exception
            }
        }
        return FailureReason.Other;
    }

    /// <summary>
    /// What the network failure looked like, as far as it can be told.
    /// </summary>
    public enum FailureReason { Timeout, Refused, Blocked, Certificate, NameNotFound, Other }

    public sealed record Failure(string Host, FailureReason Reason, DateTime AtUtc);
}
