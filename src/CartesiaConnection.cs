using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace Lanvodex;

/// <summary>One authenticated WebSocket to the Cartesia TTS service. Dispose when the route ends.</summary>
public sealed class CartesiaConnection : ICartesiaTransport, IAsyncDisposable
{
    private readonly ClientWebSocket _ws;
    // SendAsync is single-writer at a time on a WebSocket; a lock is all the multiplexing we need.
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private CartesiaConnection(ClientWebSocket ws) => _ws = ws;

    public static async Task<CartesiaConnection> ConnectAsync(
        string token,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // The socket is disposed on every failure path below, so a throw never leaks it.
        var ws = new ClientWebSocket
        {
            // Hosted-TTS sockets can sit quiet between turns, so keep the path warm instead of
            // letting an idle middlebox drop it.
            Options = { KeepAliveInterval = TimeSpan.FromSeconds(20) }
        };
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout covers only the handshake; the linked source dies with this method, so it
        // never reaches later sends or receives.
        cts.CancelAfter(timeout);
        try
        {
            await ws.ConnectAsync(CartesiaProtocol.SocketUri(token), cts.Token).ConfigureAwait(false);
            return new CartesiaConnection(ws);
        }
        // Cancelled, but not by the caller: our own timeout fired.
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            ws.Dispose();
            throw new CartesiaTtsException(TtsFailureKind.Timeout, "Timed out connecting to the voice service.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ws.Dispose();
            throw new CartesiaTtsException(TtsFailureKind.Network, $"Couldn't connect to the voice service: {ex.Message}");
        }
    }

    public async Task SendAsync(string json, CancellationToken ct)
    {
        // Encode before taking the lock so the lock is held only for the socket write itself.
        var bytes = Encoding.UTF8.GetBytes(json);
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally { _sendLock.Release(); }
    }

    public async IAsyncEnumerable<string> ReceiveAsync([EnumeratorCancellation] CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var assembled = new MemoryStream();
        // CloseSent still allows reading, so frames the server sends after our close are drained
        // before the loop ends.
        while (_ws.State == WebSocketState.Open || _ws.State == WebSocketState.CloseSent)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await _ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            }
            // Abort() from the client, or a torn socket from the server — both end the stream quietly.
            catch (WebSocketException) { break; }
            catch (ObjectDisposedException) { break; }
            if (result.MessageType == WebSocketMessageType.Close)
                yield break; // server closed its end; whatever wasn't finished died with the socket
            // Fragments accumulate until EndOfMessage; a message larger than the 16 KB buffer
            // arrives over several reads.
            assembled.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            // Binary messages are assembled and then dropped, never yielded.
            if (result.MessageType == WebSocketMessageType.Text) // our protocol is JSON only
                yield return Encoding.UTF8.GetString(assembled.GetBuffer(), 0, (int)assembled.Length);
            // Reset length but keep capacity, so the next message reuses the same backing array.
            assembled.SetLength(0);
        }
    }

    /// <summary>Force-close the socket.</summary>
    public void Abort()
    {
        try { _ws.Abort(); } catch { /* already gone */ }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // The close handshake is attempted only from Open and is capped at one second so
            // disposal cannot hang on an unresponsive peer.
            if (_ws.State == WebSocketState.Open)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token).ConfigureAwait(false);
            }
        }
        catch { /* the peer already went away — nothing to say goodbye to */ }
        finally
        {
            // Abort runs even after a clean close, so the socket is always torn down before it and
            // the lock are disposed.
            Abort();
            _ws.Dispose();
            _sendLock.Dispose();
        }
    }
}
