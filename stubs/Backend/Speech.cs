// Stand-in for the speech services: the cartesia-token function (token mint and provider probe, with
// the consent rule and a daily voice allowance), log-tts-usage, the speak* functions, the Cartesia
// TTS socket and the OpenAI realtime socket. Not the real voices: every route makes real speech of
// the text it was sent with espeak-ng, resampled by sox to 24 kHz mono s16le.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Lanvodex.Backend;

public static partial class BackendApp
{
    private const string SpeechModel = "espeak-ng";
    private const int VoiceCharsPerDay = 20000;
    private const int AudioChunkBytes = 4800; // 0.1 s
    private static readonly ConcurrentDictionary<string, (Guid UserId, DateTime Expires)> SpeechTokens = new();
    private static readonly ConcurrentDictionary<(Guid, DateOnly), int> VoiceCharsUsed = new();

    static partial void MapSpeech(WebApplication app)
    {
        app.MapPost("/functions/v1/cartesia-token", async (HttpContext context) =>
        {
            var user = UserOf(context);
            if (user == null) return Results.Json(new { error = "unauthorized", message = "Sign in first." }, statusCode: 401);
            var body = await BodyAsync(context.Request);
            if (body["mint"] is JsonValue mint && mint.TryGetValue<bool>(out var m) && !m)
                return Results.Json(new { provider = "cartesia", model = SpeechModel, consentOk = user.ConsentAccepted });
            if (!user.ConsentAccepted)
                return Results.Json(new { error = "consent_required", message = "Accept the terms first." }, statusCode: 409);
            if (!TrySpendVoice(user, 0)) return VoiceLimit();
            string token = NewToken();
            SpeechTokens[token] = (user.Id, DateTime.UtcNow.AddMinutes(10));
            return Results.Json(new { token, expiresInSeconds = 600, model = SpeechModel });
        });

        app.MapPost("/functions/v1/log-tts-usage", () => Results.Json(new { }));

        foreach (var (route, stream) in new[] { ("speak", false), ("speak-deepgram", false), ("speak-elevenlabs", false),
                     ("speak-elevenlabs-stream", true), ("speak-deepgram-stream", true) })
            app.MapPost("/functions/v1/" + route, async (HttpContext context) =>
            {
                var user = UserOf(context);
                if (user == null) return Results.Json(new { error = "Sign in first." }, statusCode: 401);
                var body = await BodyAsync(context.Request);
                string text = Str(body, "text") ?? "";
                if (text.Trim().Length == 0) return Results.Json(new { error = "No text to speak." }, statusCode: 400);
                if (!TrySpendVoice(user, text.Length))
                    return Results.Json(new { error = "Today's voice allowance is used up.", quotaExceeded = true }, statusCode: 402);
                var pcm = await SpeechPcmAsync(text, Str(body, "languageCode") ?? VoiceLanguage(Str(body, "voice")));
                if (pcm == null) return Results.Json(new { error = "No voice for that language." }, statusCode: 400);
                return stream ? Results.Bytes(pcm, "audio/pcm") : Results.Json(new { audioBase64 = Convert.ToBase64String(Wav(pcm)) });
            });

        app.Map("/tts/websocket", CartesiaSocketAsync);
        app.Map("/v1/realtime", RealtimeSocketAsync);
    }

    /// <summary>Adds the characters to today's count unless that would pass the daily allowance.</summary>
    private static bool TrySpendVoice(User user, int chars)
    {
        var key = (user.Id, DateOnly.FromDateTime(DateTime.UtcNow));
        int used = VoiceCharsUsed.GetValueOrDefault(key);
        if (used >= VoiceCharsPerDay || used + chars > VoiceCharsPerDay) return false;
        VoiceCharsUsed.AddOrUpdate(key, chars, (_, old) => old + chars);
        return true;
    }

    private static IResult VoiceLimit() => Results.Json(new
    {
        error = "daily_limit", meter = "voice", window = "daily",
        resets_at = DateTime.UtcNow.Date.AddDays(1).ToString("O"),
        message = $"Today's voice allowance ({VoiceCharsPerDay} characters) is used up.",
    }, statusCode: 402);

    /// <summary>A Deepgram-style voice name ends in its language ("aura-2-agathe-fr"); others are English.</summary>
    private static string VoiceLanguage(string? voice) => voice?.Split('-')[^1] is { Length: 2 } tail ? tail : "en";

    /// <summary>espeak-ng speaks the text in the language's voice; sox resamples it to 24 kHz mono s16le.</summary>
    private static async Task<byte[]?> SpeechPcmAsync(string text, string? language)
    {
        string voice = new string((language ?? "").TakeWhile(char.IsAsciiLetter).ToArray()).ToLowerInvariant();
        var start = new ProcessStartInfo("sh")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
        };
        foreach (var arg in new[] { "-c", "espeak-ng -v \"$1\" --stdin --stdout | sox -D -t wav - -t raw -r 24000 -c 1 -b 16 -e signed-integer -", "sh", voice.Length > 0 ? voice : "en" })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        await process.StandardInput.WriteAsync(text);
        process.StandardInput.Close();
        var errors = process.StandardError.ReadToEndAsync();
        using var pcm = new MemoryStream();
        await process.StandardOutput.BaseStream.CopyToAsync(pcm);
        await process.WaitForExitAsync();
        await errors;
        return pcm.Length > 0 ? pcm.ToArray() : null;
    }

    private static byte[] Wav(byte[] pcm)
    {
        using var wav = new MemoryStream();
        using var w = new BinaryWriter(wav);
        w.Write("RIFF"u8); w.Write(36 + pcm.Length); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(24000); w.Write(48000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(pcm.Length); w.Write(pcm);
        w.Flush();
        return wav.ToArray();
    }

    /// <summary>The Cartesia socket: each generate message is spoken into chunks; a non-continuing one ends its context.</summary>
    private static async Task CartesiaSocketAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        if (!SpeechTokens.TryGetValue(context.Request.Query["access_token"].ToString(), out var grant)
            || grant.Expires < DateTime.UtcNow || !Users.TryGetValue(grant.UserId, out var user))
        {
            context.Response.StatusCode = 401;
            return;
        }
        using var ws = await context.WebSockets.AcceptWebSocketAsync();
        while (await ReceiveJsonAsync(ws) is { } msg)
        {
            string? contextId = Str(msg, "context_id");
            // Cancel messages are skipped without a reply and stop nothing. On Cartesia's socket,
            // a cancel stops generation for that context.
            if (msg["cancel"] is JsonValue) continue;
            string transcript = Str(msg, "transcript") ?? "";
            JsonObject Error(string code, string message, int status) => new()
            {
                ["type"] = "error", ["context_id"] = contextId, ["error_code"] = code, ["message"] = message, ["status_code"] = status,
            };
            if (Str(msg, "model_id") == null || (msg["voice"] as JsonObject)?["id"] == null)
            {
                await SendJsonAsync(ws, Error("invalid_request", "model_id and voice are required.", 400));
                continue;
            }
            if (transcript.Trim().Length > 0)
            {
                if (!TrySpendVoice(user, transcript.Length))
                {
                    await SendJsonAsync(ws, Error("daily_limit", "Today's voice allowance is used up.", 402));
                    continue;
                }
                // The voice id is only checked for presence, and the speech follows the language
                // field, so every voice id sounds the same here. Cartesia speaks in the voice the
                // id names.
                var pcm = await SpeechPcmAsync(transcript, Str(msg, "language"));
                if (pcm == null)
                {
                    await SendJsonAsync(ws, Error("unsupported_language", "No voice for that language.", 400));
                    continue;
                }
                for (int at = 0; at < pcm.Length; at += AudioChunkBytes)
                    await SendJsonAsync(ws, new JsonObject
                    {
                        ["type"] = "chunk", ["context_id"] = contextId,
                        ["data"] = Convert.ToBase64String(pcm, at, Math.Min(AudioChunkBytes, pcm.Length - at)),
                    });
            }
            if (!(msg["continue"] is JsonValue more && more.TryGetValue<bool>(out var c) && c))
                await SendJsonAsync(ws, new JsonObject { ["type"] = "done", ["context_id"] = contextId });
        }
    }

    /// <summary>
    /// The realtime socket, bearer in the subprotocols: each response.create speaks its text as one
    /// response (created, audio deltas, done with usage), in the order asked.
    /// </summary>
    private static async Task RealtimeSocketAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        const string keyPrefix = "openai-insecure-api-key.";
        string key = context.WebSockets.WebSocketRequestedProtocols.FirstOrDefault(p => p.StartsWith(keyPrefix))?[keyPrefix.Length..] ?? "";
        if (!AccessTokens.TryGetValue(key, out var userId) || !Users.TryGetValue(userId, out var user))
        {
            context.Response.StatusCode = 401;
            return;
        }
        using var ws = await context.WebSockets.AcceptWebSocketAsync("realtime");
        string model = context.Request.Query["model"].ToString(), voice = "cedar";
        JsonObject Session(string type) => new() { ["type"] = type, ["session"] = new JsonObject { ["model"] = model, ["voice"] = voice } };
        JsonObject Error(string code, string message) => new()
        {
            ["type"] = "error", ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["code"] = code, ["message"] = message },
        };
        await SendJsonAsync(ws, Session("session.created"));
        while (await ReceiveJsonAsync(ws) is { } msg)
        {
            switch (Str(msg, "type"))
            {
                case "session.update":
                    voice = msg["session"]?["audio"]?["output"]?["voice"]?.GetValue<string>() ?? voice;
                    await SendJsonAsync(ws, Session("session.updated"));
                    break;
                case "response.create":
                    var response = msg["response"] as JsonObject;
                    // Only the first text part of the first input item is read, and it is spoken
                    // as it is. The OpenAI realtime API instead generates a model reply from the
                    // input.
                    string text = response?["input"]?[0]?["content"]?[0]?["text"]?.GetValue<string>() ?? "";
                    string id = "resp_" + Guid.NewGuid().ToString("N");
                    string? tag = response?["metadata"]?["tag"]?.GetValue<string>();
                    if (text.Trim().Length == 0) { await SendJsonAsync(ws, Error("missing_required_parameter", "No text to speak.")); break; }
                    if (!TrySpendVoice(user, text.Length)) { await SendJsonAsync(ws, Error("daily_limit", "Today's voice allowance is used up.")); break; }
                    await SendJsonAsync(ws, new JsonObject
                    {
                        ["type"] = "response.created",
                        ["response"] = new JsonObject { ["id"] = id, ["status"] = "in_progress", ["metadata"] = new JsonObject { ["tag"] = tag } },
                    });
                    // The session voice set by session.update is echoed back but never used, and
                    // speech is always English here. The realtime API speaks in the chosen voice.
                    var pcm = await SpeechPcmAsync(text, "en") ?? [];
                    for (int at = 0; at < pcm.Length; at += AudioChunkBytes)
                        await SendJsonAsync(ws, new JsonObject
                        {
                            ["type"] = "response.output_audio.delta", ["response_id"] = id,
                            ["delta"] = Convert.ToBase64String(pcm, at, Math.Min(AudioChunkBytes, pcm.Length - at)),
                        });
                    // Audio counts one token a 50 ms; text about one token a four characters.
                    await SendJsonAsync(ws, new JsonObject
                    {
                        ["type"] = "response.done",
                        ["response"] = new JsonObject
                        {
                            ["id"] = id, ["status"] = "completed", ["metadata"] = new JsonObject { ["tag"] = tag },
                            ["usage"] = new JsonObject
                            {
                                ["output_token_details"] = new JsonObject { ["audio_tokens"] = pcm.Length / 2400, ["text_tokens"] = 0 },
                                ["input_token_details"] = new JsonObject { ["text_tokens"] = (text.Length + 3) / 4, ["cached_tokens"] = 0 },
                            },
                        },
                    });
                    break;
                default:
                    await SendJsonAsync(ws, Error("invalid_event", $"Unknown event type: {Str(msg, "type")}"));
                    break;
            }
        }
    }

    /// <summary>The next JSON object sent on the socket, or null once it closes (the close is answered).</summary>
    private static async Task<JsonObject?> ReceiveJsonAsync(WebSocket ws)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result;
            try { result = await ws.ReceiveAsync(buffer, CancellationToken.None); }
            catch (WebSocketException) { return null; }
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return null;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            try { if (JsonNode.Parse(message.ToArray()) is JsonObject json) return json; }
            catch (System.Text.Json.JsonException) { }
            message.SetLength(0);
        }
        return null;
    }

    private static Task SendJsonAsync(WebSocket ws, JsonObject json) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(json.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
}
