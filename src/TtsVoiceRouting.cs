using System.Collections.Generic;

namespace Lanvodex;

/// <summary>
/// Picks the voice for a reply language and a male/female choice.
///
/// The caller snapshots the saved chosen-voice map (language → provider voice
/// id) into a plain dictionary before handing it here, so this stays pure and
/// unit-testable.
/// </summary>
public static class TtsVoiceRouting
{
    /// <summary>
    /// Both the fallback when no gender is given and the male case of OpenAiFallbackVoice, so
    /// changing it changes both.
    /// </summary>
    public const string DefaultGender = "male";

    /// <summary>
    /// Lanvodex reply language → Cartesia Sonic-3 <c>language</c> code, or null
    /// for a language that has no mapping.
    /// </summary>
    public static string? CartesiaLanguageCode(string code) => code switch
    {
        "en-US" => "en",
        "he" => "he",
        "fr" => "fr",
        "de" => "de",
        "es" => "es",
        "pt-BR" => "pt",
        "pl" => "pl",
        "tr" => "tr",
        "ru" => "ru",
        "ja" => "ja",
        _ => null,
    };

    /// <summary>
    /// The key of the chosen-voice map for a reply language; languages
    /// without a mapping use English.
    /// </summary>
    public static string VoiceLanguageKey(string code) =>
        CartesiaLanguageCode(code) ?? "en";

    /// <summary>
    /// A language's default male and female voice ids.
    /// </summary>
    public readonly record struct DefaultVoices(string Male, string Female);

    /// <summary>
    /// Keyed by CartesiaLanguageCode output. The "en" entry must stay, since ResolveVoice indexes
    /// it directly and would throw without it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, DefaultVoices> Defaults =
        new Dictionary<string, DefaultVoices>
        {
            ["en"] = new("00967b2f-88a6-4a31-8153-110a92134b9f", "694f9389-aac1-45b6-b726-9d9369183238"),
            ["he"] = new("daa4d6bb-da62-4e16-8065-76cd87942475", "c5bc902c-bc31-40a8-b81f-7d3a1e1920bd"),
            ["fr"] = new("93c98a2b-7d15-4f7b-8236-294b1e02b1c0", "658607d6-26cd-4ab5-8a36-d964ee4b1051"),
            ["de"] = new("db229dfe-f5de-4be4-91fd-7b077c158578", "4ab1ff51-476d-42bb-8019-4d315f7c0c05"),
            ["es"] = new("079e3a17-5545-4bc5-93e3-e11df6fe37b8", "ae823354-f9be-4aef-8543-f569644136b4"),
            ["pt"] = new("07b6f895-78b9-4921-8e10-8a21c99c2e8a", "700d1ee3-a641-4018-ba6e-899dcadc9e2b"),
            ["pl"] = new("887149a8-4616-42ad-b2ce-c3819176f45d", "575a5d29-1fdc-4d4e-9afa-5a9a71759864"),
            ["tr"] = new("39f753ef-b0eb-41cd-aa53-2f3c284f948f", "fa7bfcdc-603c-4bf1-a600-a371400d2f8c"),
            ["ru"] = new("888b7df4-e165-4852-bfec-0ab2b96aaa46", "064b17af-d36b-4bfb-b003-be07dba1b649"),
            ["ja"] = new("b8e1169c-f16a-4064-a6e0-95054169e553", "59d4fd2f-f5eb-4410-8105-58db7661144f"),
        };

    /// <summary>
    /// The voice for a reply text. Order of precedence:
    ///
    ///   1. A saved, non-blank voice for this language. This wins even over
    ///      an explicit gender.
    ///   2. The language's default voice for the requested gender (male when
    ///      none is given), falling back to English defaults.
    /// </summary>
    public static string ResolveVoice(string? replyLanguageCode, IReadOnlyDictionary<string, string>? chosen, string? gender)
    {
        // A null code becomes "" and maps to "en". Matching is exact and case-sensitive: "pt-BR"
        // gives "pt", but "pt" or "PT-BR" give "en".
        var lang = VoiceLanguageKey(replyLanguageCode ?? "");
        // A blank or whitespace-only saved voice counts as unset and falls through to the default.
        if (chosen != null && chosen.TryGetValue(lang, out var voice) && !string.IsNullOrWhiteSpace(voice))
            return voice;

        // Every key VoiceLanguageKey returns is in the table today, so the English fallback only
        // matters if one is removed.
        var defaults = Defaults.TryGetValue(lang, out var d) ? d : Defaults["en"];
        // Exact, case-sensitive comparison: "Female" or any unknown value gets the male voice.
        return ((gender ?? DefaultGender) == "female" ? defaults.Female : defaults.Male);
    }

    // Same output as ResolveVoice(language, null, gender).
    public static string DefaultVoice(string? replyLanguageCode, string? gender) =>
        ResolveVoice(replyLanguageCode, null, gender);

    /// <summary>
    /// Genders of ElevenLabs voice ids that may still sit in a saved
    /// chosen-voice map.
    /// </summary>
    private static readonly Dictionary<string, string> ElevenLabsGenders = new()
    {
        ["CwhRBWXzGAHq8TQ4Fs17"] = "male",
        ["EXAVITQu4vr4xnSDxMaL"] = "female",
        ["FGY2WhTYpPnrIDTdsKH5"] = "female",
        ["IKne3meq5aSn9XLyUdCD"] = "male",
        ["JBFqnCBsd6RMkjVDRZzb"] = "male",
        ["N2lVS1w4EtoT3dr4eOWO"] = "male",
        ["SOYHLrjzK2X1ezoPC6cr"] = "male",
        ["TX3LPaxmHKxFdv7VOQHJ"] = "male",
        ["Xb7hH8MSUJpSbSDYk0k2"] = "female",
        ["XrExE9yKIg1WjnnlVkGX"] = "female",
        ["bIHbv24MWmeRgasZH58o"] = "male",
        ["cgSgspJ2msm6clMCkdW9"] = "female",
        ["cjVigY5qzO86Huf0OWal"] = "male",
        ["hpp4J3VqNfWAUOO0d1Us"] = "female",
        ["iP95p4xoKVk53GoZ742B"] = "male",
        ["nPczCjzI2devNBz1zQrb"] = "male",
        ["onwK4e9ZLuTAKqWW03F9"] = "male",
        ["pFZP5JQG7iQjIQuC4Bku"] = "female",
        ["pNInz6obpgDQGcFmaJgB"] = "male",
        ["pqHfZKP75CvOlQylNhV4"] = "male",
    };

    /// <summary>
    /// The gender of an ElevenLabs voice id, or null for a null id and for ids
    /// missing from this table. A null here means "gender unknown".
    /// </summary>
    public static string? ElevenLabsGender(string? elevenLabsVoiceId)
    {
        // Dictionary lookup throws on a null key, so null is answered here first.
        if (elevenLabsVoiceId == null) return null;
        // Ids are matched case-sensitively with the default string comparer.
        return ElevenLabsGenders.TryGetValue(elevenLabsVoiceId, out var gender) ? gender : null;
    }

    /// <summary>
    /// The OpenAI voice matching a gender: onyx for male, nova for female,
    /// alloy otherwise.
    /// </summary>
    public static string OpenAiFallbackVoice(string gender) => gender switch
    {
        DefaultGender => "onyx",
        "female" => "nova",
        _ => "alloy",
    };
}
