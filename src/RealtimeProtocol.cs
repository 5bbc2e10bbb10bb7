/*
 * Builds the JSON text messages a client sends over a realtime voice WebSocket, and turns each
 * received JSON message into a flat RealtimeEvent. SocketUri and Subprotocols supply the
 * connection address and the handshake subprotocol list that carries the bearer.
 * BuildSessionUpdate sets voice and speed, and BuildSpeak asks for one spoken reply to a text.
 * Parse dispatches on the message's type field, reading optional fields through Str and ReadUsage,
 * and turns malformed or unknown input into an Ignored event instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lanvodex;

/// <summary>
/// Token usage reported for one response: audio and text output, text input, and cached input.
/// </summary>
public readonly record struct RealtimeUsage(int AudioOut, int TextOut, int TextIn, int CachedIn)
{
    /// <summary>
    /// Adds field by field so usage can be accumulated across responses; for example (10,2,5,1) +
    /// (3,0,1,0) gives (13,2,6,1).
    /// </summary>
    public static RealtimeUsage operator +(RealtimeUsage a, RealtimeUsage b)
        => new(a.AudioOut + b.AudioOut, a.TextOut + b.TextOut, a.TextIn + b.TextIn, a.CachedIn + b.CachedIn);
}

/// <summary>
/// Kind decides which optional fields Parse fills; the others stay null or default.
/// </summary>
public readonly record struct RealtimeEvent(RealtimeEventKind Kind,
    string? ResponseId = null,
    string? Tag = null,
    byte[]? Audio = null,
    string? Status = null,
    RealtimeUsage Usage = default,
    string? ErrorCode = null,
    string? Message = null);

/// <summary>
/// OpenAI Realtime client-event builders and server-event parser. GA interface: transcription is
/// never enabled — AI audio passes unrecorded (sacred constraint).
/// </summary>
public static class RealtimeProtocol
{
    public const int SampleRate = 24000;
    public const string DefaultModel = "gpt-realtime-2.1-mini";

    /// <summary>The socket's base address (setting LANVODEX_REALTIME_URL).</summary>
    public static string SocketBase { get; set; } =
        Environment.GetEnvironmentVariable("LANVODEX_REALTIME_URL") ?? "wss://api.openai.com";

    /// <summary>
    /// SocketBase is read on every call, and the model is percent-escaped, so a model "a b" becomes
    /// "model=a%20b".
    /// </summary>
    public static Uri SocketUri(string model)
        => new(SocketBase + "/v1/realtime?model=" + Uri.EscapeDataString(model));

    /// <summary>The single approved auth path: WebSocket subprotocols only, never headers or URL key.</summary>
    public static IReadOnlyList<string> Subprotocols(string bearer)
        => new[] { "realtime", "openai-insecure-api-key." + bearer };

    public static string BuildSessionUpdate(string voice, double? speed)
    {
        var output = new JsonObject { ["voice"] = voice };
        // Speed is sent only when given and not within 0.0001 of 1.0, rounded to three places:
        // 1.23456 is sent as 1.235, while 1.00005 is left out.
        if (speed is { } s && Math.Abs(s - 1.0) > 0.0001)
            output["speed"] = Math.Round(s, 3);
        return new JsonObject
        {
            ["type"] = "session.update",
            ["session"] = new JsonObject
            {
                ["type"] = "realtime",
                ["audio"] = new JsonObject { ["output"] = output }
            }
        }.ToJsonString();
    }

    /// <summary>
    /// The tag travels in the response metadata, so the later response.created and response.done
    /// events for this request carry it back in their Tag.
    /// </summary>
    public static string BuildSpeak(string text, string tag)
        => new JsonObject
        {
            ["type"] = "response.create",
            ["response"] = new JsonObject
            {
                ["conversation"] = "none", // tool-style utterance, off the main conversation
                ["output_modalities"] = new JsonArray("audio"),
                ["metadata"] = new JsonObject { ["tag"] = tag },
                ["input"] = new JsonArray(new JsonObject
                {
                    ["type"] = "message",
                    ["role"] = "user",
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "input_text", ["text"] = text })
                })
            }
        }.ToJsonString();

    public static RealtimeEvent Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return new RealtimeEvent(RealtimeEventKind.Ignored);
            switch (Str(root, "type"))
            {
                case "session.created":
                case "session.updated":
                    return new RealtimeEvent(RealtimeEventKind.SessionReady);
                case "response.created":
                    {
                        // If "response" is absent, the default JsonElement has ValueKind
                        // Undefined, so the checks below give a null id and tag instead of
                        // throwing.
                        var r = root.TryGetProperty("response", out var rr) ? rr : default;
                        var tag = r.ValueKind == JsonValueKind.Object &&
                            r.TryGetProperty("metadata", out var md) && md.ValueKind == JsonValueKind.Object
                            ? Str(md, "tag") : null;
                        return new RealtimeEvent(RealtimeEventKind.ResponseCreated,
                            ResponseId: r.ValueKind == JsonValueKind.Object ? Str(r, "id") : null, Tag: tag);
                    }
                case "response.output_audio.delta":
                    {
                        var b64 = Str(root, "delta");
                        // A missing or empty delta breaks out of the switch and ends as Ignored;
                        // invalid base64 throws FormatException, which is also caught and gives
                        // Ignored.
                        if (string.IsNullOrEmpty(b64)) break;
                        return new RealtimeEvent(RealtimeEventKind.AudioDelta,
                            ResponseId: Str(root, "response_id"), Audio: Convert.FromBase64String(b64));
                    }
                case "response.done":
                    {
                        // A missing response here throws KeyNotFoundException, and a non-object
                        // one throws InvalidOperationException; both are caught, so the event
                        // becomes Ignored.
                        var r = root.GetProperty("response");
                        var tag = r.TryGetProperty("metadata", out var md) && md.ValueKind == JsonValueKind.Object
                            ? Str(md, "tag") : null;
                        return new RealtimeEvent(RealtimeEventKind.ResponseDone, Str(r, "id"), Tag: tag,
                            Status: Str(r, "status"), Usage: ReadUsage(r));
                    }
                case "error":
                    {
                        // Uses a nested "error" object when present, otherwise the root itself;
                        // for {"type":"error"} alone, code and message both become "error".
                        var err = root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.Object ? e : root;
                        var code = Str(err, "code") ?? Str(err, "type");
                        return new RealtimeEvent(RealtimeEventKind.Error, ErrorCode: code,
                            Message: Str(err, "message") ?? code ?? "Voice service error");
                    }
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException) { }
        // Reached by unknown types, non-object roots, the empty-delta break and every caught parse
        // failure.
        return new RealtimeEvent(RealtimeEventKind.Ignored);
    }

    private static RealtimeUsage ReadUsage(JsonElement resp)
    {
        // A missing or non-object usage gives all zeros; Int does the same per field, so an absent
        // detail object or a count that is not an int reads as 0.
        if (!resp.TryGetProperty("usage", out var u) || u.ValueKind != JsonValueKind.Object)
            return default;
        static int Int(JsonElement o, string details, string field)
            => o.TryGetProperty(details, out var sub) && sub.ValueKind == JsonValueKind.Object
               && sub.TryGetProperty(field, out var v) && v.TryGetInt32(out var n) ? n : 0;
        var cached = u.TryGetProperty("input_token_details", out var inputDetails) && inputDetails.ValueKind == JsonValueKind.Object
            && inputDetails.TryGetProperty("cached_tokens", out var c) && c.TryGetInt32(out var cn) ? cn : 0;
        return new RealtimeUsage(
            Int(u, "output_token_details", "audio_tokens"),
            Int(u, "output_token_details", "text_tokens"),
            Int(u, "input_token_details", "text_tokens"),
            cached);
    }

    /// <summary>
    /// Gives null unless the property exists and is a JSON string, so a number or null under that
    /// name counts as absent.
    /// </summary>
    private static string? Str(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
