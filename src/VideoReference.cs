using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lanvodex
{
    // Local safety hoop for native YouTube. Tier routing does not see native
    // video metadata, so a cheap tier can win the prompt spin and answer
    // "I can't watch videos" before get_game_knowledge(youtube) arrives. This
    // catches explicit video references without requiring a server deploy.
    // Conservative on purpose: only explicit video vocabulary or creator
    // attribution ("he said") counts; ordinary gameplay transcript text must
    // not widen retrieval payloads.
    public static class VideoReference
    {
        /// <summary>
        /// Multi-word entries match as whole phrases because the boundary lookarounds apply only at
        /// the phrase's two ends. "he say" and "he says" are both listed since "he say" will not
        /// match inside "he says".
        /// </summary>
        static readonly string[] Words =
        {
            "video", "vid", "videos", "youtube", "yt", "the clip", "this clip", "that clip",
            "chapter", "chapters", "timestamp", "the guide", "this guide", "that guide",
            "the creator", "the youtuber", "the streamer",
            "he says", "she says", "he say", "she say", "they say", "he said", "she said",
            // Native-language video vocabulary, including the creator cues.
            // Keep this list deterministic and cheap: no new model, no server
            // redeploy, just common attribution phrases.
            "el clip", "capitulo", "capitulos", "el youtuber", "la guia", "esta guia",
            "dice el", "o clipe", "o youtuber", "o guia", "esse guia",
            "chapitre", "chapitres", "le youtubeur", "ce guide", "le guide",
            "kapitel", "der youtuber", "das tutorial", "der guide",
            "wideo", "filmik", "filmiku", "rozdzial", "ten poradnik", "poradnik",
            "videoda", "videoyu", "videonun", "rehber", "youtuber"
        };

        // Stems catch case/gender endings in inflected languages without
        // matching unrelated words.
        static readonly string[] Stems =
        {
            "\u0432\u0438\u0434\u0435\u043e", // video
            "\u0440\u043e\u043b\u0438\u043a", // clip
            "\u044e\u0442\u0443\u0431",       // YouTube
            "\u05e1\u05e8\u05d8\u05d5\u05df", // video
            "\u05d5\u05d9\u05d3\u05d0\u05d5", // video
            "\u05d9\u05d5\u05d8\u05d9\u05d5\u05d1", // YouTube
            "\u52d5\u753b",                   // video
            "\u30d3\u30c7\u30aa",             // video
            "\u30c1\u30e3\u30d7\u30bf\u30fc", // chapter
            "\u30e6\u30fc\u30c1\u30e5\u30fc\u30d6" // YouTube
        };

        // Precompiled once: RefersToVideo runs on every push-to-talk turn.
        static readonly Regex WordsRegex = new Regex(
            @"(?<![\p{L}\p{N}])(" + string.Join("|", Words.Select(Regex.Escape)) +
            @")(?![\p{L}\p{N}])", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Stems are tested with plain substring matching on the lowercased text, so any inflected
        /// ending still matches. Words need letter and number boundaries on both sides, so "vid"
        /// never fires inside "avid".
        /// </summary>
        public static bool RefersToVideo(string text)
        {
            // Null, empty or whitespace-only text is never a video reference.
            if (string.IsNullOrWhiteSpace(text)) return false;
            string lower = text.ToLowerInvariant();
            foreach (string stem in Stems)
                if (lower.Contains(stem, StringComparison.Ordinal)) return true;
            // Normalize via CaptureReference.Fold and swap the typographic
            // apostrophe for ASCII before the word match.
            string normal = CaptureReference.Fold(lower).Replace('\u2019', '\'');
            return WordsRegex.IsMatch(normal);
        }
    }
}
