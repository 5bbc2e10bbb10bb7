using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvodex
{
    /// <summary>
    /// Resends an HTTP request once when it fails BEFORE the server received
    /// it (connection refused, DNS failure, TLS handshake failure). Later
    /// failures are NOT retried (duplicate-notification risk).
    /// </summary>
    public static class HttpUploadRetry
    {
        /// <summary>
        /// A short pause gives a transient connection or DNS failure a chance to clear before the
        /// single resend.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(400);
        private const string RetriedKey = "WingHUD.UploadRetried";

        public static async Task<HttpResponseMessage> SendAsync(
            HttpClient http,
            Func<HttpRequestMessage> buildRequest,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead,
            CancellationToken cancellationToken = default)
        {
            // The request comes from a factory because an HttpRequestMessage cannot be sent twice;
            // the retry builds a new one.
            var first = buildRequest();
            try
            {
                // Failures that are not HttpRequestException, cancellation included, and
                // server-reached errors propagate at once without a retry.
                return await http.SendAsync(first, completionOption, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (NeverReachedServer(ex) && !cancellationToken.IsCancellationRequested)
            {
                first.Dispose();
                // fall through to single retry
            }

            await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
            try
            {
                return await http.SendAsync(buildRequest(), completionOption, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Tags only failures of the second attempt, so callers can use WasRetried to tell
                // them apart from first-try failures.
                ex.Data[RetriedKey] = true;
                throw;
            }
        }

        public static bool WasRetried(Exception ex) => ex.Data.Contains(RetriedKey);

        public static bool NeverReachedServer(HttpRequestException ex)
        {
            // These error kinds mean nothing was accepted on the wire (safe to resend once).
            return ex.HttpRequestError is HttpRequestError.NameResolutionError
                or HttpRequestError.ConnectionError
                or HttpRequestError.SecureConnectionError
                or HttpRequestError.ProxyTunnelError
                || ex.Message.Contains("copying content to a stream", StringComparison.OrdinalIgnoreCase);
        }
    }
}
