// Stand-in for the social service's realtime socket (/realtime/v1/websocket, Phoenix v1): clients
// join channels with postgres_changes filters, and the social tables' row changes (social_inbox
// inserts, presence upserts) are pushed to each channel whose filter matches and whose user may read
// the row. The inbox is not kept; a row is only pushed.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Lanvodex.Backend;

public static partial class BackendApp
{
    private sealed class RealtimeConnection
    {
        public readonly Channel<string> Outbox = Channel.CreateUnbounded<string>();
        /// <summary>Joined channels by topic: the user whose token joined it, and its change filters.</summary>
        public readonly Dictionary<string, (Guid UserId, List<(string Event, string Table, string? Filter)> Changes)> Channels = new();
    }

    private static readonly List<RealtimeConnection> RealtimeConnections = new();

    /// <summary>Pushes a row change to every joined channel that asks for it and whose user may read the row.</summary>
    private static void PushRow(string table, string type, JsonObject record, Func<Guid, bool> mayRead)
    {
        // Each push here carries only table, type and record under data; Supabase Realtime also
        // sends the schema, commit timestamp and columns, and lists the ids of the matching
        // subscriptions.
        foreach (var connection in RealtimeConnections)
            foreach (var (topic, channel) in connection.Channels)
                if (mayRead(channel.UserId) && channel.Changes.Any(c => c.Table == table && (c.Event is "*" || c.Event == type) && FilterMatches(c.Filter, record)))
                    connection.Outbox.Writer.TryWrite(new JsonObject
                    {
                        ["topic"] = topic, ["event"] = "postgres_changes",
                        ["payload"] = new JsonObject { ["data"] = new JsonObject { ["table"] = table, ["type"] = type, ["record"] = record.DeepClone() } },
                        ["ref"] = null,
                    }.ToJsonString());
    }

    /// <summary>A PostgREST filter on one column: <c>col=eq.v</c> or <c>col=in.(a,b)</c>; none matches all.</summary>
    private static bool FilterMatches(string? filter, JsonObject record)
    {
        if (string.IsNullOrEmpty(filter)) return true;
        int eq = filter.IndexOf('=');
        // Only eq and in filters are understood in this stub, with values compared as text
        // ignoring case; Supabase Realtime filters also accept neq, lt, lte, gt and gte.
        if (eq < 0 || record[filter[..eq]] is not JsonValue v || !v.TryGetValue<string>(out var value)) return false;
        string rule = filter[(eq + 1)..];
        if (rule.StartsWith("eq.")) return string.Equals(rule[3..], value, StringComparison.OrdinalIgnoreCase);
        return rule.StartsWith("in.(") && rule.EndsWith(')')
            && rule[4..^1].Split(',').Contains(value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Inserts a social_inbox row for the user; only the user's own channels receive it.</summary>
    private static void PushInbox(Guid userId, string kind, JsonObject payload) =>
        PushRow("social_inbox", "INSERT", new JsonObject { ["user_id"] = userId.ToString(), ["kind"] = kind, ["payload"] = payload }, viewer => viewer == userId);

    private static void PushParty(PartyRow party, string kind, JsonObject payload)
    {
        foreach (var m in party.Members) PushInbox(m.UserId, kind, (JsonObject)payload.DeepClone());
    }

    /// <summary>Upserts the user's presence row, read by the user, friends and party mates.</summary>
    private static void PushPresence(SocialUser s, string type = "UPDATE")
    {
        if (s.HasPresenceRow) PushRow("presence", type, PresenceRow(s), viewer => MaySee(viewer, s.Id));
    }

    private static void MapRealtime(WebApplication app) => app.Map("/realtime/v1/websocket", async (HttpContext context) =>
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var connection = new RealtimeConnection();
        lock (SocialGate) RealtimeConnections.Add(connection);
        var writer = Task.Run(async () =>
        {
            await foreach (var text in connection.Outbox.Reader.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        });
        try
        {
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                message.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                if (JsonNode.Parse(message.ToArray()) is JsonObject frame) lock (SocialGate) HandleFrame(connection, frame);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException or System.Text.Json.JsonException) { }
        finally
        {
            lock (SocialGate) RealtimeConnections.Remove(connection);
            connection.Outbox.Writer.Complete();
            try { await writer; } catch (WebSocketException) { }
        }
    });

    private static void HandleFrame(RealtimeConnection connection, JsonObject frame)
    {
        string topic = Str(frame, "topic") ?? "", ev = Str(frame, "event") ?? "";
        var payload = frame["payload"] as JsonObject ?? new JsonObject();
        Guid? user = AccessTokens.TryGetValue(Str(payload, "access_token") ?? "", out var id) ? id : null;
        string status = "ok";
        var response = new JsonObject();
        switch (ev)
        {
            case "heartbeat":
                break;
            case "phx_join":
                if (user == null) { status = "error"; response["reason"] = "invalid access token"; break; }
                var changes = (payload["config"]?["postgres_changes"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .Select(c => (Str(c, "event") ?? "*", Str(c, "table") ?? "", Str(c, "filter"))).ToList();
                connection.Channels[topic] = (user.Value, changes);
                break;
            case "phx_leave":
                connection.Channels.Remove(topic);
                break;
            default:
                return;
        }
        // The phx_join reply here has an empty response, whereas Supabase Realtime answers a join
        // with the postgres_changes subscriptions it accepted, each with its id.
        var reply = new JsonObject
        {
            ["topic"] = topic, ["event"] = "phx_reply",
            ["payload"] = new JsonObject { ["status"] = status, ["response"] = response },
            ["ref"] = frame["ref"]?.DeepClone(),
        };
        if (frame["join_ref"] != null) reply["join_ref"] = frame["join_ref"]!.DeepClone();
        connection.Outbox.Writer.TryWrite(reply.ToJsonString());
    }
}
