/*
 * Converts Cartesia TTS socket traffic to and from JSON strings and holds no socket of its own.
 * SocketUri builds the connect address from SocketBase, the API version and the token.
 * BuildGenerate and BuildCancel produce outbound text messages tied to a context id. Parse sorts
 * each inbound text message into an error, an audio chunk, a done or an ignored event, and returns
 * Ignored rather than throwing on malformed JSON or bad base64. SocketBase is a settable static
 * that is read on every SocketUri call, so changing it only affects later connections.
 */
using System.Text.Json.Nodes;

namespace Lanvodex;

/// <summary>
/// Audio holds decoded bytes only for Chunk events, and ErrorCode, Message and StatusCode are
/// filled only for Error events.
/// </summary>
public readonly record struct CartesiaEvent(
    CartesiaEventKind Kind,
    string? ContextId,
    byte[]? Audio,
    string? ErrorCode = null,
    string? Message = null,
    int? StatusCode = null);

/// <summary>Pure codec shaped after Cartesia's published API — no transport, easy to unit-test.</summary>
public static class CartesiaProtocol
{
    public const string ApiVersion = "2026-08-14";
    /// <summary>
    /// This is sent as output_format sample_rate, so with pcm_s16le each chunk's bytes are 16-bit
    /// little-endian samples at this rate.
    /// </summary>
    public const int SampleRate = 24000;

    /// <summary>The socket's base address (setting LANVODEX_CARTESIA_URL).</summary>
    public static string SocketBase { get; set; } =
        Environment.GetEnvironmentVariable("LANVODEX_CARTESIA_URL") ?? "wss://api.cartesia.ai";

    /// <summary>
    /// The token is percent-escaped so that characters such as &amp; or = cannot break the query
    /// string.
    /// </summary>
    public static Uri SocketUri(string token) =>
        new($"{SocketBase}/tts/websocket?cartesia_version={ApiVersion}&access_token={Uri.EscapeDataString(token)}");

    /// <summary>Outbound generate message. <paramref name="continueContext"/> sets the message's continue flag.</summary>
    public static string BuildGenerate(string model, string voiceId, string? language, double? speed,
        string contextId, string transcript, bool continueContext)
    {
        var msg = new JsonObject
        {
            ["model_id"] = model,
            ["transcript"] = transcript,
            ["voice"] = new JsonObject { ["mode"] = "id", ["id"] = voiceId },
            ["output_format"] = new JsonObject
            {
                ["container"] = "raw",
                ["encoding"] = "pcm_s16le",
                ["sample_rate"] = SampleRate
            },
            ["context_id"] = contextId,
            ["continue"] = continueContext
        };
        if (!string.IsNullOrEmpty(language)) msg["language"] = language;
        // A speed within 0.0001 of 1.0 is left out, so 1.0 and 0.99995 send nothing, while 1.23456
        // is sent as 1.235.
        if (speed is double s && Math.Abs(s - 1.0) > 0.0001)
            msg["generation_config"] = new JsonObject { ["speed"] = Math.Round(s, 3) };
        return msg.ToJsonString();
    }

    public static string BuildCancel(string contextId) =>
        new JsonObject { ["context_id"] = contextId, ["cancel"] = true }.ToJsonString();

    /// <summary>
    /// Errors are tested before chunks and done, so any message carrying error_code counts as an
    /// error whatever its type says.
    /// </summary>
    public static CartesiaEvent Parse(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
                return new CartesiaEvent(CartesiaEventKind.Ignored, null, null);

            var ctx = root.TryGetProperty("context_id", out var cP) && cP.ValueKind == System.Text.Json.JsonValueKind.String
                ? cP.GetString() : null;
            var type = root.TryGetProperty("type", out var tP) && tP.ValueKind == System.Text.Json.JsonValueKind.String
                ? tP.GetString() : null;

            // Errors come with type:"error" and an error_code; also catch a bare error_code so a future
            // wording change on their side doesn't turn into silence on ours.
            if (type == "error" || root.TryGetProperty("error_code", out _))
            {
                var code = root.TryGetProperty("error_code", out var ecP) && ecP.ValueKind == System.Text.Json.JsonValueKind.String
                    ? ecP.GetString() : null;
                // The message field wins over error, and when both are missing the event text
                // falls back to the code and then to a fixed string.
                var msgText = root.TryGetProperty("message", out var mP) && mP.ValueKind == System.Text.Json.JsonValueKind.String
                    ? mP.GetString()
                    : root.TryGetProperty("error", out var eP) && eP.ValueKind == System.Text.Json.JsonValueKind.String
                        ? eP.GetString()
                        : null;
                // GetInt32 throws FormatException on a non-integer or out-of-range number, and the
                // catch below turns that whole message into Ignored.
                int? status = root.TryGetProperty("status_code", out var sP) && sP.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? sP.GetInt32() : null;
                return new CartesiaEvent(CartesiaEventKind.Error, ctx, null, code, msgText ?? code ?? "Cartesia error", status);
            }

            if (type == "chunk" && root.TryGetProperty("data", out var dP) && dP.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var b64 = dP.GetString()!;
                // An empty data string yields Ignored rather than a zero-length chunk.
                if (b64.Length == 0) return new CartesiaEvent(CartesiaEventKind.Ignored, ctx, null);
                // Invalid base64 throws FormatException, so that chunk's audio is dropped as
                // Ignored.
                return new CartesiaEvent(CartesiaEventKind.Chunk, ctx, Convert.FromBase64String(b64));
            }

            // A true done flag also ends the context, except on a chunk-typed message, which
            // reaches this line only when its data is missing or not a string.
            if (type == "done" || (root.TryGetProperty("done", out var doneP) && doneP.ValueKind == System.Text.Json.JsonValueKind.True && type != "chunk"))
                return new CartesiaEvent(CartesiaEventKind.Done, ctx, null);

            return new CartesiaEvent(CartesiaEventKind.Ignored, ctx, null);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException)
        {
            // The context id is lost here because parsing failed before it could be used.
            return new CartesiaEvent(CartesiaEventKind.Ignored, null, null);
        }
    }
}
