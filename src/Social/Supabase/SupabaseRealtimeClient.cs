using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lanvodex.Social.Supabase;

/// A hand-rolled Phoenix socket client for Supabase Realtime: a WebSocket plus the JSON
/// envelope is the whole wire format.
///
/// ONE socket for the whole app. Channels are keyed, and each key has at most one joined
/// topic at a time.
public sealed class SupabaseRealtimeClient : IDisposable
{
    /// supabase-js sets heartbeatIntervalMs to 25s; the server times a client out at 60s, so
    /// this is not negotiable.
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan RejoinDelay = TimeSpan.FromSeconds(3);
    private static readonly int[] BackoffSeconds = { 1, 2, 4, 8, 15, 30 };

    private readonly Uri _endpoint;
    private readonly Func<Task<string>> _getAccessToken;
    private readonly object _gate = new();
    private readonly Dictionary<string, Channel> _byKey = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly SemaphoreSlim _joinLock = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private ClientWebSocket? _socket;
    private int _generation;
    private int _nextRef;
    private int _topicSerial;
    private string? _pendingHeartbeat;
    private string? _token;
    private bool _started;

    public SupabaseRealtimeClient(string projectUrl, string apiKey,
        Func<Task<string>> getAccessToken)
    {
        // The ws URL is the http one with its scheme swapped.
        string ws = projectUrl.TrimEnd('/')
            .Replace("https://", "wss://", StringComparison.OrdinalIgnoreCase)
            .Replace("http://", "ws://", StringComparison.OrdinalIgnoreCase);
        _endpoint = new Uri(ws + "/realtime/v1/websocket?apikey="
            + Uri.EscapeDataString(apiKey) + "&vsn=1.0.0");
        _getAccessToken = getAccessToken;
    }

    /// True on the first connect, false on every one after. A subscriber uses this to know
    /// an INSERT might have been missed while the socket was down.
    public event Action<bool>? Reconnected;
    public event Action? Disconnected;

    public event Action<string>? Log;

    public bool IsConnected
    {
        get { lock (_gate) return _socket?.State == WebSocketState.Open; }
    }

    public void Start()
    {
        lock (_gate)
        {
            // Start runs the connection loop once; later calls do nothing.
            if (_started)
                return;
            _started = true;
        }
        _ = Task.Run(() => RunAsync(_stop.Token));
    }

    /// One subscription per key, the latest wins. Keyed rather than given an id, because a
    /// screen cannot know whether it is the first one on a shared channel.
    public void Subscribe(string key, IReadOnlyList<PostgresChangeSpec> changes,
        Action<RealtimeChange> onChange)
    {
        Channel? old;
        Channel ch;
        lock (_gate)
        {
            _byKey.TryGetValue(key, out old);
            // The serial makes each subscription's topic unique, so "feed" subscribed twice gives
            // "realtime:feed-1" and then "realtime:feed-2", and replies to the old one cannot
            // match the new one.
            string topic = "realtime:" + key + "-" + ++_topicSerial;
            ch = new Channel(key, topic, changes, onChange);
            _byKey[key] = ch;
        }
        // phx_leave is sent before the new phx_join for the same key so the server sees at most
        // one join per key; anything the old one would still receive is dropped by its topic.
        _ = Task.Run(async () =>
        {
            if (old is not null) await LeaveAsync(old).ConfigureAwait(false);
            await EnsureJoinedAsync(ch).ConfigureAwait(false);
        });
    }

    public void Unsubscribe(string key)
    {
        Channel? removed;
        lock (_gate)
        {
            if (!_byKey.Remove(key, out removed))
                return;
        }
        _ = Task.Run(() => LeaveAsync(removed));
    }

    private async Task RunAsync(CancellationToken stop)
    {
        int attempt = 0;
        bool first = true;
        while (!stop.IsCancellationRequested)
        {
            var ws = new ClientWebSocket();
            bool opened = false;
            try
            {
                using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(stop))
                {
                    // A timeout here is not a stop request, so it falls into the general catch and
                    // is retried with backoff.
                    connectCts.CancelAfter(TimeSpan.FromSeconds(10));
                    await ws.ConnectAsync(_endpoint, connectCts.Token).ConfigureAwait(false);
                }
                // The token is fetched after the socket opens; if that throws, the attempt counts
                // as failed and the socket is discarded.
                string token = await _getAccessToken().ConfigureAwait(false);
                lock (_gate)
                {
                    _socket = ws;
                    // A new generation makes every channel's stamp stale, so EnsureJoinedAsync
                    // below sends a fresh phx_join for each of them on this socket.
                    _generation++;
                    // A heartbeat ref left over from the previous socket would otherwise make the
                    // first tick on this one tear it down.
                    _pendingHeartbeat = null;
                    _token = token;
                }
                opened = true;
                attempt = 0;
                // The token goes into each phx_join; the heartbeat loop checks for a
                // refreshed one.
                List<Channel> channels;
                // A copy is taken so the joins can be awaited outside the lock.
                lock (_gate) channels = _byKey.Values.ToList();
                foreach (var ch in channels)
                    await EnsureJoinedAsync(ch).ConfigureAwait(false);

                bool wasFirst = first;
                first = false;
                Log?.Invoke("realtime: connected (" + channels.Count + " channels, token "
                    + (string.IsNullOrEmpty(token) ? "MISSING" : "ok") + ")");
                // This fires after the joins have been sent, not after the server confirms them.
                Safe(() => Reconnected?.Invoke(wasFirst));

                using var beat = CancellationTokenSource.CreateLinkedTokenSource(stop);
                var heartbeat = HeartbeatLoopAsync(ws, beat.Token);
                // The heartbeat loop is stopped, also when the receive loop throws, and awaited
                // before the finally block below disposes the socket it uses.
                try { await ReceiveLoopAsync(ws, stop).ConfigureAwait(false); }
                finally
                {
                    beat.Cancel();
                    await heartbeat.ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Log?.Invoke("realtime: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // Another pass may already have installed a newer socket, so the field is cleared
                // only if it still holds this one.
                lock (_gate)
                    if (ReferenceEquals(_socket, ws))
                        _socket = null;
                // Abort may throw on a socket that is already closed; that is ignored, since the
                // socket is being discarded anyway.
                try { ws.Abort(); } catch { }
                ws.Dispose();
            }
            if (stop.IsCancellationRequested)
                break;
            Log?.Invoke("realtime: socket closed, reconnecting");
            // Disconnected fires only when a socket had actually opened, not after a failed
            // connect.
            if (opened)
                Safe(() => Disconnected?.Invoke());
            // The step grows per failed attempt and is reset only once a socket opens: attempts 0
            // to 5 wait 1, 2, 4, 8, 15 and 30 seconds, and every attempt after that stays at 30.
            int delay = BackoffSeconds[Math.Min(attempt++, BackoffSeconds.Length - 1)];
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(delay), stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// A heartbeat still unanswered at the next tick means the server has stopped answering,
    /// so the whole connection is torn down.
    private async Task HeartbeatLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(HeartbeatInterval, ct).ConfigureAwait(false);
                string heartbeatRef;
                lock (_gate)
                {
                    // The previous heartbeat got no reply within a whole interval of 25 seconds,
                    // so the socket is aborted and the receive loop ends, which sends RunAsync
                    // into its reconnect path.
                    if (_pendingHeartbeat is not null)
                    {
                        Log?.Invoke("realtime: heartbeat not answered, reconnecting");
                        ws.Abort();
                        return;
                    }
                    heartbeatRef = NextRef();
                    // The ref is recorded before sending so that a fast reply cannot arrive before
                    // it is known.
                    _pendingHeartbeat = heartbeatRef;
                }
                await SendAsync(ws, "phoenix", "heartbeat", new JsonObject(), heartbeatRef, null)
                    .ConfigureAwait(false);
                await ResendTokenIfRefreshedAsync(ws).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log?.Invoke("realtime heartbeat: " + ex.Message);
            try { ws.Abort(); } catch { }
        }
    }

    private async Task ResendTokenIfRefreshedAsync(ClientWebSocket ws)
    {
        string token = await _getAccessToken().ConfigureAwait(false);
        List<Channel> channels;
        lock (_gate)
        {
            // An empty token never replaces the current one, and an unchanged token sends nothing.
            if (string.IsNullOrEmpty(token) || token == _token)
                return;
            _token = token;
            // Only channels joined on this connection have a join_ref the server knows; the rest
            // get the new token in their next phx_join.
            channels = _byKey.Values
                .Where(c => c.Generation == _generation && c.JoinRef is not null)
                .ToList();
        }
        foreach (var ch in channels)
            await SendAsync(ws, ch.Topic, "access_token",
                new JsonObject { ["access_token"] = token }, NextRefLocked(), ch.JoinRef)
                .ConfigureAwait(false);
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Messages larger than 16 KB are gathered across several reads into one stream.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // The stream is reused for every message and emptied first.
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct)
                    .ConfigureAwait(false);
                // A Close frame ends the loop normally; RunAsync then tears down and reconnects.
                if (result.MessageType == WebSocketMessageType.Close)
                    return;
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            try
            {
                Handle(message.ToArray());
            }
            catch (Exception ex)
            {
                // One bad message cannot be allowed to cost the whole connection.
                Log?.Invoke("realtime message: " + ex.Message);
            }
        }
    }

    private void Handle(byte[] utf8)
    {
        using var doc = JsonDocument.Parse(utf8);
        var root = doc.RootElement;
        string topic = Str(root, "topic") ?? "";
        string ev = Str(root, "event") ?? "";
        string? messageRef = Str(root, "ref");
        string? joinRef = Str(root, "join_ref");
        root.TryGetProperty("payload", out var payload);

        // Heartbeat replies come back on the "phoenix" topic and only clear the pending ref that
        // matches.
        if (ev == "phx_reply" && topic == "phoenix")
        {
            lock (_gate)
                if (messageRef is not null && messageRef == _pendingHeartbeat)
                    _pendingHeartbeat = null;
            return;
        }
        Channel? ch;
        // Lookup is by topic; a replaced or removed subscription's topic is no longer in the map,
        // so its late messages end here.
        lock (_gate) ch = _byKey.Values.FirstOrDefault(c => c.Topic == topic);
        if (ch is null)
            return;

        switch (ev)
        {
            case "phx_reply":
                // A rejected join arrives as a reply to the join's ref with a status other
                // than "ok"; without this the screen would sit on its loaded data thinking it
                // was live.
                if (messageRef is not null && messageRef == ch.JoinRef
                    && Str(payload, "status") != "ok")
                {
                    Log?.Invoke("realtime: join " + ch.Key + " refused: "
                        + Truncate(payload.ToString()));
                    ScheduleRejoin(ch);
                }
                break;
            case "system":
                // The server reports on the subscription itself as a system message.
                if (Str(payload, "status") == "ok")
                    Log?.Invoke("realtime: " + ch.Key + " subscribed");
                if (Str(payload, "status") == "error")
                {
                    Log?.Invoke("realtime: " + ch.Key + ": " + Truncate(
                        Str(payload, "message") ?? payload.ToString()));
                    ScheduleRejoin(ch);
                }
                break;
            case "phx_error":
            case "phx_close":
                // A close tagged with an older join_ref belongs to an earlier join of this
                // channel and means nothing.
                Log?.Invoke("realtime: " + ch.Key + " " + ev);
                // A close without a join_ref is taken to be about the current join.
                if (joinRef is null || joinRef == ch.JoinRef)
                    ScheduleRejoin(ch);
                break;
            case "postgres_changes":
                if (payload.ValueKind == JsonValueKind.Object
                    && payload.TryGetProperty("data", out var data)
                    && data.TryGetProperty("record", out var rec))
                {
                    // The record is cloned because the JsonDocument it came from is disposed when
                    // Handle returns.
                    var change = new RealtimeChange(
                        Str(data, "table") ?? "", Str(data, "type") ?? "", rec.Clone());
                    // An exception from a subscriber is logged and does not end the receive loop.
                    Safe(() => ch.OnChange(change));
                }
                break;
        }
    }

    /// Sends phx_join if the channel has not been joined on the current connection yet.
    ///
    /// Each connection has a generation stamp; a channel stamped with the current one is
    /// joined (or its join is in flight) and is not sent again. A refused or closed channel is
    /// reset to -1 and joined again by ScheduleRejoin.
    private async Task EnsureJoinedAsync(Channel ch)
    {
        await _joinLock.WaitAsync().ConfigureAwait(false);
        try
        {
            ClientWebSocket ws;
            string joinRef;
            string? jwt;
            lock (_gate)
            {
                // With no open socket nothing is sent; RunAsync joins every keyed channel once the
                // next connection opens.
                if (_socket is not { State: WebSocketState.Open } sock)
                    return;
                // A screen that left or was replaced while we were waiting must not be
                // joined now.
                if (!_byKey.TryGetValue(ch.Key, out var current) || current != ch)
                    return;
                // Already joined, or its join is in flight, on this connection.
                if (ch.Generation == _generation)
                    return;
                ch.Generation = _generation;
                // Cleared here so that a refusal of this new join can schedule another rejoin.
                ch.RejoinScheduled = false;
                joinRef = NextRef();
                ch.JoinRef = joinRef;
                ws = sock;
                jwt = _token;
            }
            // One entry per requested change; a filter only when one is given.
            var changes = new JsonArray();
            foreach (var spec in ch.Changes)
            {
                var entry = new JsonObject
                {
                    ["event"] = spec.Event,
                    ["schema"] = spec.Schema,
                    ["table"] = spec.Table,
                };
                if (!string.IsNullOrEmpty(spec.Filter))
                    entry["filter"] = spec.Filter;
                changes.Add(entry);
            }
            var join = new JsonObject
            {
                ["config"] = new JsonObject
                {
                    // Nothing acked, nothing echoed back, no presence, not private.
                    ["broadcast"] = new JsonObject { ["ack"] = false, ["self"] = false },
                    ["presence"] = new JsonObject { ["key"] = "" },
                    ["postgres_changes"] = changes,
                    ["private"] = false,
                },
                ["access_token"] = jwt,
            };
            await SendAsync(ws, ch.Topic, "phx_join", join, joinRef, joinRef)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log?.Invoke("realtime join " + ch.Key + ": " + ex.Message);
        }
        finally
        {
            _joinLock.Release();
        }
    }

    private async Task LeaveAsync(Channel ch)
    {
        ClientWebSocket? ws;
        string? joinRef;
        lock (_gate)
        {
            ws = _socket;
            // A join from an earlier connection ended with that socket, so no phx_leave is sent
            // for it.
            joinRef = ch.Generation == _generation ? ch.JoinRef : null;
            ch.Generation = -1; // no longer joined
        }
        if (ws is null || joinRef is null)
            return;
        try
        {
            await SendAsync(ws, ch.Topic, "phx_leave", new JsonObject(), NextRefLocked(), joinRef)
                .ConfigureAwait(false);
        }
        catch { }
    }

    private void ScheduleRejoin(Channel ch)
    {
        lock (_gate)
        {
            // At most one pending rejoin per channel, and none for a channel that was left or
            // replaced.
            if (ch.RejoinScheduled
                || !_byKey.TryGetValue(ch.Key, out var current) || current != ch)
                return;
            ch.RejoinScheduled = true;
            ch.Generation = -1;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(RejoinDelay, _stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // The token is fetched again first, since a refused join may be down to an expired
            // one; an empty result keeps the old token.
            string token = await _getAccessToken().ConfigureAwait(false);
            lock (_gate)
                if (!string.IsNullOrEmpty(token))
                    _token = token;
            await EnsureJoinedAsync(ch).ConfigureAwait(false);
        });
    }

    private async Task SendAsync(ClientWebSocket ws, string topic, string ev,
        JsonNode? payload, string reference, string? joinRef)
    {
        var msg = new JsonObject
        {
            ["topic"] = topic,
            ["event"] = ev,
            ["payload"] = payload,
            ["ref"] = reference,
        };
        if (joinRef is not null)
            msg["join_ref"] = joinRef;
        byte[] bytes = Encoding.UTF8.GetBytes(msg.ToJsonString());
        // Only one send runs on the socket at a time; the JSON is encoded before taking the lock
        // so the lock is held only for the send.
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true,
                _stop.Token).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Refs rise by one for each message and must be taken under _gate; NextRefLocked is for
    /// callers that do not hold it.
    /// </summary>
    private string NextRef()
    {
        return (++_nextRef).ToString();
    }

    private string NextRefLocked()
    {
        lock (_gate)
            return NextRef();
    }

    private static string? Str(JsonElement e, string name)
    {
        // Returns null if the element is not an object, the property is missing, or its value is
        // not a string.
        if (e.ValueKind != JsonValueKind.Object
            || !e.TryGetProperty(name, out var v)
            || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }

    private static string Truncate(string s)
        => s.Length <= 200 ? s : s[..200];

    private void Safe(Action a)
    {
        try { a(); }
        catch (Exception ex) { Log?.Invoke("realtime callback: " + ex.Message); }
    }

    public void Dispose()
    {
        // Dispose acts only once; after that, no further reconnect starts because the loop watches
        // _stop.
        if (_stop.IsCancellationRequested)
            return;
        _stop.Cancel();
        ClientWebSocket? ws;
        lock (_gate) ws = _socket;
        try { ws?.Abort(); } catch { }
    }

    private sealed class Channel
    {
        public Channel(string key, string topic, IReadOnlyList<PostgresChangeSpec> changes,
            Action<RealtimeChange> onChange)
        {
            Key = key;
            Topic = topic;
            Changes = changes;
            OnChange = onChange;
        }
        public string Key { get; }
        public string Topic { get; }
        public IReadOnlyList<PostgresChangeSpec> Changes { get; }
        public Action<RealtimeChange> OnChange { get; }
        /// The generation of _generation this channel has been joined on, -1 if none. Set and
        /// compared under _gate only; see EnsureJoinedAsync.
        public int Generation = -1;
        public string? JoinRef;
        public bool RejoinScheduled;
    }
}

/// One change pushed for a subscribed table: the table, the change type and the record.
public sealed record RealtimeChange(string Table, string Type, JsonElement Record);
