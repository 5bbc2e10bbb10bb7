using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Lanvodex;

// The signals returned with a chat reply, plus the lower-cased detection
// blocklist.
public sealed record ChatSignals(JsonElement Signals, IReadOnlyList<string> DetectionBlocklist)
{
    // The name of the game the player was told is not yet detected.
    public string GameNotDetectedName =>
        Signals.TryGetProperty("game_not_detected", out var g)
        && g.ValueKind == JsonValueKind.Object
        && g.TryGetProperty("name", out var n)
        && n.ValueKind == JsonValueKind.String
            ? n.GetString()
            : null;

    /// <summary>
    /// Null unless message_language is an object whose language is a string.
    /// </summary>
    public string MessageLanguage =>
        Signals.TryGetProperty("message_language", out var ml)
        && ml.ValueKind == JsonValueKind.Object
        && ml.TryGetProperty("language", out var lg)
        && lg.ValueKind == JsonValueKind.String
            ? lg.GetString()
            : null;

    public string GeneralGameName =>
        Signals.TryGetProperty("general_game", out var gg)
        && gg.ValueKind == JsonValueKind.Object
        && gg.TryGetProperty("name", out var n)
        && n.ValueKind == JsonValueKind.String
            ? n.GetString()
            : null;

    // signals + detectionBlocklist; null when the signals object did not
    // arrive.
    public static ChatSignals Parse(JsonElement frame)
    {
        // Only an object counts as signals; an array, string or null value gives no ChatSignals at
        // all.
        if (!frame.TryGetProperty("signals", out var signals) || signals.ValueKind != JsonValueKind.Object)
            return null;
        var blocklist = new List<string>();
        if (frame.TryGetProperty("detectionBlocklist", out var bl) && bl.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in bl.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String) blocklist.Add(e.GetString().ToLowerInvariant());
        }
        // Clone lets the signals outlive the JsonDocument that owns the frame, since that document
        // may be disposed after parsing.
        return new ChatSignals(signals.Clone(), blocklist);
    }
}
