/*
 * Parses server JSON into per-stop HUD chip labels plus sparse per-game overrides, and formats
 * label numbers as text. Parse reads only the three names in Stops and returns an instance whose
 * lookups fall back in layers: game override fields, then the loaded stop, then the shipped
 * Defaults. Instances are immutable after construction.
 */
using System.Text.Json;

namespace Lanvodex;

// HUD depth-chip metadata, loaded from the server instead of hardcoded in each platform.
// Parsing (Parse) and label computation (For / FormatX / FormatSeconds) are pure.
public sealed class DepthLabels
{
    // Stops in order, 0..2.
    public static readonly string[] Stops = new[] { "normal", "deep", "thorough" };

    /// <summary>
    /// Any number missing from the JSON stays null; UsageMinX is null unless given.
    /// </summary>
    public sealed record StopLabels(double? UsageX, double? FirstWordS, int? TypicalChars, double? UsageMinX = null);

    public IReadOnlyDictionary<string, StopLabels> ByStop { get; init; } = new Dictionary<string, StopLabels>();
    public string DefaultStop { get; init; } = "normal";
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, StopLabels>> ByGame { get; init; }
        = new Dictionary<string, IReadOnlyDictionary<string, StopLabels>>(StringComparer.OrdinalIgnoreCase);

    // Shipped defaults, used for any stop the loaded table lacks.
    public static readonly DepthLabels Defaults = new()
    {
        ByStop = new Dictionary<string, StopLabels>
        {
            ["normal"]   = new StopLabels(1.0,  2.5, 420),
            ["deep"]     = new StopLabels(2.3,  2.0, 385),
            ["thorough"] = new StopLabels(12.0, 15.0, 2000, UsageMinX: 5.0),
        },
    };

    // Returns null on any shape error.
    public static DepthLabels Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("depth", out var d)
            || d.ValueKind != JsonValueKind.Object || !d.TryGetProperty("stops", out var stops)
            || stops.ValueKind != JsonValueKind.Object)
            return null;

        var byStop = new Dictionary<string, StopLabels>();
        foreach (var st in Stops)
        {
            // A stop absent from the JSON is left out of byStop, so For later falls back to
            // Defaults for it.
            if (stops.TryGetProperty(st, out var s) && s.ValueKind == JsonValueKind.Object)
            {
                // With no labels object this is a default JsonElement (Undefined kind), so Num
                // yields null for every field; the stop is still stored with all-null labels and
                // does not fall back to Defaults.
                var labels = s.TryGetProperty("labels", out var l) && l.ValueKind == JsonValueKind.Object ? l : default;
                // typical_chars is rounded to an int with banker's rounding: 419.6 gives 420,
                // 420.5 gives 420.
                byStop[st] = new StopLabels(Num(labels, "usage_x"), Num(labels, "first_word_s"),
                    Num(labels, "typical_chars") is double tc ? (int)Math.Round(tc) : null, Num(labels, "usage_x_min"));
            }
        }

        // Per-game overrides keyed by game id (sparse; only overridden stops listed).
        var byGame = new Dictionary<string, IReadOnlyDictionary<string, StopLabels>>(StringComparer.OrdinalIgnoreCase);
        if (d.TryGetProperty("byGame", out var bg) && bg.ValueKind == JsonValueKind.Object)
        {
            foreach (var g in bg.EnumerateObject())
            {
                if (g.Value.ValueKind != JsonValueKind.Object) continue;
                var inner = new Dictionary<string, StopLabels>();
                foreach (var s in g.Value.EnumerateObject())
                {
                    // Stop names outside Stops are skipped. Override numbers are read straight
                    // from the stop object, not a nested labels object, and TypicalChars is never
                    // taken from an override.
                    if (!Array.Exists(Stops, x => x == s.Name) || s.Value.ValueKind != JsonValueKind.Object) continue;
                    inner[s.Name] = new StopLabels(Num(s.Value, "usage_x"), Num(s.Value, "first_word_s"), null);
                }
                // A game with no valid stop entries is not stored.
                if (inner.Count > 0) byGame[g.Name] = inner;
            }
        }

        return new DepthLabels
        {
            ByStop = byStop,
            ByGame = byGame,
            DefaultStop = Normalize(d.TryGetProperty("default", out var def) && def.ValueKind == JsonValueKind.String
                ? def.GetString() : null),
        };
    }

    private static double? Num(JsonElement o, string name)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble() : (double?)null;

    /// <summary>
    /// The match is case-sensitive, so "Deep" or null becomes "normal".
    /// </summary>
    public static string Normalize(string stop)
        => stop != null && Array.IndexOf(Stops, stop) >= 0 ? stop : "normal";

    // Chip metadata for a stop: per-game override first (field by field, falling back to the
    // global value), then global.
    public StopLabels For(string stop)
        => ByStop.TryGetValue(stop, out var v) ? v : Defaults.ByStop.GetValueOrDefault(stop);

    /// <summary>
    /// Example: a game override with UsageX 3.0 for "deep" under Defaults gives (3.0, 2.0, 385,
    /// null). Game ids match case-insensitively; an unknown stop gives null.
    /// </summary>
    public StopLabels For(string stop, string game)
    {
        var baseLabels = For(stop);
        if (!string.IsNullOrEmpty(game) && ByGame.TryGetValue(game, out var inner)
            && inner.TryGetValue(stop, out var o))
            return new StopLabels(o.UsageX ?? baseLabels?.UsageX,
                                  o.FirstWordS ?? baseLabels?.FirstWordS,
                                  baseLabels?.TypicalChars, baseLabels?.UsageMinX);
        return baseLabels;
    }

    // One decimal, dropped when x is within 0.05 of a whole number.
    public static string FormatX(double x)
        => Math.Round(x, 1).ToString((Math.Abs(x - Math.Round(x)) < 0.05 ? "0" : "0.0"), System.Globalization.CultureInfo.InvariantCulture);
    // Nearest half second, no ".0" on whole values.
    public static string FormatSeconds(double s)
    {
        // Doubling, rounding and halving snaps to halves: 2.3 gives 2.5 and 14.8 gives 15.
        // Banker's rounding sends 2.25 to 2.
        var r = Math.Round(s * 2) / 2;
        // Whole results such as 15 print as "15", not "15.0".
        return r.ToString(r % 1 == 0 ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture);
    }
}
