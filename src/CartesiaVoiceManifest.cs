/*
 * Reads a versioned JSON voice manifest into a lookup of per-language preview text and voices, and
 * answers lookups by language key. TryParse checks the version and the languages object, then
 * builds Voice and Language records through the Str helper, dropping incomplete entries. The
 * constructor is private and only TryParse calls it. For reads the resulting dictionary and falls
 * back to the English entry.
 */
using System.Text.Json;

namespace Lanvodex;

/// <summary>
/// Cartesia cloud voices per language: a preview script plus the voices, each with a
/// preview file. Schema v2.
/// </summary>
public sealed class CartesiaVoiceManifest
{
    public IReadOnlyDictionary<string, Language> Languages { get; }

    private CartesiaVoiceManifest(IReadOnlyDictionary<string, Language> languages)
    {
        Languages = languages;
    }

    /// <summary>Exact language key, falling back to English.</summary>
    public Language? For(string languageKey) =>
        Languages.TryGetValue(languageKey, out var language) ? language : Languages.GetValueOrDefault("en");

    public sealed record Voice(string Id, string Name, string Tagline, string Gender, string Accent, string File);

    public sealed record Language(
        string Text,
        string? DefaultMale,
        string? DefaultFemale,
        IReadOnlyList<Voice> Voices);

    /// <summary>Parse a v2 manifest; null when the document is unusable.</summary>
    public static CartesiaVoiceManifest? TryParse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A missing version, a non-number version or a version below 2 rejects the whole
            // document, so {"version":1,...} yields null.
            if (!root.TryGetProperty("version", out var version) ||
                version.ValueKind != JsonValueKind.Number ||
                version.GetInt32() < 2)
            {
                return null;
            }

            if (!root.TryGetProperty("languages", out var languages) ||
                languages.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Ordinal keys make lookups case-sensitive, so "EN" does not match "en" in For.
            var result = new Dictionary<string, Language>(StringComparer.Ordinal);
            foreach (var property in languages.EnumerateObject())
            {
                var node = property.Value;
                if (node.ValueKind != JsonValueKind.Object)
                {
                    // Non-object language entries are skipped rather than failing the parse.
                    continue;
                }

                var voices = new List<Voice>();
                if (node.TryGetProperty("voices", out var voiceNodes) && voiceNodes.ValueKind == JsonValueKind.Array)
                {
                    foreach (var voice in voiceNodes.EnumerateArray())
                    {
                        var id = Str(voice, "id");
                        var file = Str(voice, "file");
                        // A voice needs both a non-empty id and file; a missing name falls back to
                        // the id, other text fields to empty strings.
                        if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(file))
                        {
                            voices.Add(new Voice(id, Str(voice, "name") ?? id, Str(voice, "tagline") ?? "",
                                Str(voice, "gender") ?? "", Str(voice, "accent") ?? "", file));
                        }
                    }
                }

                // Languages with no usable voices are omitted, so every stored language has at
                // least one voice.
                if (voices.Count > 0)
                {
                    result[property.Name] = new Language(
                        Str(node, "text") ?? "",
                        Str(node, "defaultMale"),
                        Str(node, "defaultFemale"),
                        voices);
                }
            }

            // An empty result counts as unusable, so callers get null rather than a manifest with
            // no languages.
            return result.Count == 0 ? null : new CartesiaVoiceManifest(result);
        }
        catch (JsonException)
        {
            // Malformed JSON also yields null instead of throwing.
            return null;
        }
    }

    /// <summary>
    /// Returns a property's value only when it is a JSON string; absent, null or non-string values
    /// give null.
    /// </summary>
    private static string? Str(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
