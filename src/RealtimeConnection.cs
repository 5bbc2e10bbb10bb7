using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace Lanvodex;

/// <summary>
/// Persistent WebSocket to the realtime endpoint. Pure framing: connect,
/// send a JSON message, stream JSON text messages back.
/// </summary>
public sealed class RealtimeConnection : IRealtimeTransport, ICartesiaTransport, IAsyncDisposable
{
    private readonly ClientWebSocket _ws;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private RealtimeConnection(ClientWebSocket ws) => _ws = ws;

    public bool IsOpen => _ws.State == WebSocketState.Open;

    /// <summary>Opens a socket presenting the bearer (see RealtimeProtocol
    /// for the subprotocol carriage), with a hard deadline across the whole
    /// attempt — a dead endpoint must not hang the caller.</summary>
    public static async Task<RealtimeConnection> ConnectAsync(
        string model, string? bearer, TimeSpan timeout, CancellationToken ct)
    {
        ClientWebSocket ws = new();
        // Keep-alive pings stop idle NATs or proxies from silently dropping a long-lived socket.
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        foreach (string protocol in RealtimeProtocol.Subprotocols(bearer))
        {
            ws.Options.AddSubProtocol(protocol);
        }

        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            await ws.ConnectAsync(RealtimeProtocol.SocketUri(model), cts.Token).ConfigureAwait(false);
            return new RealtimeConnection(ws);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            ws.Dispose();
            throw new CartesiaTtsException(TtsFailureKind.Timeout, "Timed out connecting to the voice service.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ws.Dispose();
            throw new CartesiaTtsException(TtsFailureKind.Network, "Couldn't connect to the voice service: " + ex.Message);
        }
    }

    /// <summary>Sends one text frame; ClientWebSocket permits a single
    /// outstanding send, so concurrent callers serialize here.</summary>
    public async Task SendAsync(string json, CancellationToken ct)
    {
        // Encoding happens before the lock is taken, so the time spent holding the lock covers
        // only the send itself.
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>One server→client JSON message per yielded string.
    /// Reassembles fragmented frames; ends cleanly on a close frame or an
    /// orderly ClientWebSocket close/abort. Non-text messages are skipped.</summary>
    public async IAsyncEnumerable<string> ReceiveAsync([EnumeratorCancellation] CancellationToken ct)
    {
        byte[] buffer = new byte[64 * 1024];
        using MemoryStream message = new();
        // CloseSent is included so messages still arriving after our close are drained until the
        // peer's close frame.
        while (_ws.State == WebSocketState.Open || _ws.State == WebSocketState.CloseSent)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            }
            catch (WebSocketException)
            {
                // Peer reset or died mid-receive; the stream just ends.
                yield break;
            }
            catch (ObjectDisposedException)
            {
                yield break;
            }

            if (result.MessageType == WebSocketMessageType.Close)
            {
                yield break;
            }

            // Fragments build up in one stream; for example, a 150 KB message arrives over three
            // receives of at most 64 KB each.
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
            {
                continue;
            }

            if (result.MessageType == WebSocketMessageType.Text)
            {
                // GetBuffer avoids a copy; the length limits the decode to the bytes written,
                // because the buffer can be larger than that.
                yield return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            }

            // The stream is reset after every complete message, including skipped binary ones, so
            // messages never mix.
            message.SetLength(0);
        }
    }

    /// <summary>Aborts from any thread — including while ReceiveAsync is
    /// blocked in another — so it can be unblocked. DisposeAsync calls it.</summary>
    public void Abort()
    {
        try { _ws.Abort(); } catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // Attempt a polite close (best effort, bounded) before aborting.
        try
        {
            if (_ws.State == WebSocketState.Open)
            {
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(1));
                // The polite close is limited to 1 second, so disposing cannot hang on a peer that
                // does not respond.
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token).ConfigureAwait(false);
            }
        }
        catch
        {
        }
        finally
        {
            // Abort runs even after a successful close, so any ReceiveAsync still waiting is
            // released before Dispose.
            Abort();
            _ws.Dispose();
            _sendLock.Dispose();
        }
    }
}
