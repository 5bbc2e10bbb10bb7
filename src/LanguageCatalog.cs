using System.Collections.Generic;
using System.Linq;

namespace Lanvodex
{
    // ToString returns the label so an option can be shown directly in lists.
    public record LanguageOption(string Label, string Code, bool IsRtl, string PromptName)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// When UseOpenAiFallback is false, a null Voice means no fixed voice is given, as for "en-US".
    /// </summary>
    public readonly record struct LockedVoiceDecision(bool UseOpenAiFallback, string? Voice);

    /// <summary>
    /// Output language catalog: UI labels, normalized codes, RTL
    /// flags, prompt names, and provider language/voice mappings used by
    /// the ElevenLabs and Deepgram paths.
    /// </summary>
    public static class LanguageCatalog
    {
        /// <summary>
        /// Options[0] is the fallback used by Resolve, so it must stay the English (US) entry.
        /// </summary>
        public static readonly IReadOnlyList<LanguageOption> Options = new List<LanguageOption>
        {
            new("English (US)", "en-US", false, "English"),
            new("Hebrew", "he", true, "Hebrew"),
            new("French", "fr", false, "French"),
            new("German", "de", false, "German"),
            new("Spanish", "es", false, "Spanish"),
            new("Portuguese (Brazil)", "pt-BR", false, "Brazilian Portuguese"),
            new("Polish", "pl", false, "Polish"),
            new("Turkish", "tr", false, "Turkish"),
            new("Russian", "ru", false, "Russian"),
            new("Japanese", "ja", false, "Japanese"),
        };

        /// <summary>English entry that pins English explicitly (same .lang
        /// file as "en-US") regardless of the Windows display language.
        /// "default-en" is a sentinel code.</summary>
        public static readonly LanguageOption AutoEnglish =
            new("English (Auto)", "default-en", false, "");

        /// <summary>Every selectable output language, in menu order,
        /// with "English (Auto)" first.</summary>
        public static readonly IReadOnlyList<LanguageOption> OptionsWithAuto =
            new List<LanguageOption> { AutoEnglish }.Concat(Options).ToList();

        /// <summary>Falls back to <see cref="Options"/>[0] (English) for an
        /// unknown/cleared code instead of surfacing a nonexistent selection.</summary>
        public static LanguageOption Resolve(string? code) =>
            OptionsWithAuto.FirstOrDefault(o => o.Code == code) ?? Options[0];

        /// <summary>"default-en" and "en-US" read and write the English .lang
        /// file; every OTHER code is its own file name.</summary>
        public static string LangFileCode(string? code) =>
            code is "default-en" or "en-US" ? "en" : code!;

        /// <summary>
        /// Maps an app output-language code to Deepgram Flux's language hint.
        /// null for English and for languages without a hint (no hint is
        /// safer than an unrecognized value).
        /// </summary>
        public static string? FluxLanguageHint(string? code) => code switch
        {
            "fr" => "fr",
            "de" => "de",
            "es" => "es",
            "pt-BR" => "pt",
            "ru" => "ru",
            "ja" => "ja",
            _ => null,
        };

        /// <summary>
        /// Whether Flux supports the given app output language: English, or
        /// any language that has a Flux language hint.
        /// </summary>
        public static bool IsFluxSupported(string? code) =>
            code is "en-US" or "default-en" || FluxLanguageHint(code) != null;

        /// <summary>
        /// Fixed voice for a locked output language. Languages without a
        /// verified voice use the OpenAI fallback.
        /// </summary>
        public static LockedVoiceDecision ResolveLockedVoice(string code) => code switch
        {
            "en-US" => new LockedVoiceDecision(false, null),
            "fr" => new LockedVoiceDecision(false, "aura-2-agathe-fr"),
            "de" => new LockedVoiceDecision(false, "aura-2-viktoria-de"),
            "es" => new LockedVoiceDecision(false, "aura-2-celeste-es"),
            "ja" => new LockedVoiceDecision(false, "aura-2-izanami-ja"),
            _ => new LockedVoiceDecision(true, null),
        };

        /// <summary>
        /// Polish and Turkish have a code here but none in FluxLanguageHint; Hebrew and
        /// "default-en" return null.
        /// </summary>
        public static string? ElevenLabsLanguageCode(string? code) => code switch
        {
            "en-US" => "en",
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
    }
}
