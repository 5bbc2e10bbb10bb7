using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanvodex
{
    /// <summary>
    /// Turns AI response text into something worth hearing. The model's raw output is
    /// often stuffed with machinery that should never be spoken: numeric citation markers
    /// ([1], [^2]), markdown-link wrappers keeping their raw URL, bare domains, emoji, and
    /// whole "Sources:" / "References:" tails that read out as a wall of weblinks.
    ///
    /// Two goals, in priority order:
    ///   1. Speak the natural text numbers existed for ("...election results[1]." should
    ///      read "...election results." not "...results").
    ///   2. Drop what is genuinely machinery - URLs and source lists - without amputating
    ///      prose that merely contained a link.
    ///
    /// Only URLs / markers / residue that the passes themselves removed can let a line be
    /// dropped or have a clause trimmed - so clean body text always passes through.
    /// </summary>
    public static class SpeechTextCleaner
    {
        // Bare domains are only recognised by an explicit TLD list (or a following path),
        // so ordinary words around a '.' are not read as domains.
        private const string UrlCore =
            @"(?:https?://[^\s)\]>]+|www\.[^\s)\]>]+" +
            // host.something/path  (reveddit.com/r/...)
            @"|\b[a-z0-9-]+(?:\.[a-z0-9-]+)*\.[a-z]{2,13}/[^\s)\]>]*" +
            // host.tld not followed by a path
            @"|\b[a-z0-9-]+(?:\.[a-z0-9-]+)*\.(?:com|net|org|gg|io|tv|wiki|co|us|uk|de|fr|es|ru|br|jp|kr|info|me|app|dev|ca|au|eu|ly|tw|cn|nl|pl|cz|mx|ai|fm|cc|xyz|gov|edu|games|tools|news|ninja|market)\b(?:/[^\s)\]>]*)?)";
        private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.Compiled;

        private static readonly Regex MarkdownLink   = new Regex(@"\[([^\]]+)\]\([^)]+\)", RegexOptions.Compiled);
        private static readonly Regex Url            = new Regex(UrlCore, Opts);
        /// <summary>
        /// Matches a bracketed group that holds only URLs, which may be a list separated by commas
        /// or semicolons. For example, "(a.com, b.org)" is removed in one piece, brackets included.
        /// </summary>
        private static readonly Regex WrappedUrl     = new Regex(@"[\(\[<]\s*(?:" + UrlCore + @")(?:\s*[,;]\s*(?:" + UrlCore + @"))*\s*[\)\]>]", Opts);
        private static readonly Regex TrackingResidue = new Regex(@"\S*[?&]utm_[a-z]+=\S*", Opts);
        /// <summary>
        /// Needs a colon or dash and then whitespace before the URL. This keeps hyphenated words
        /// that run straight into a domain from being cut.
        /// </summary>
        private static readonly Regex ConnectorUrl   = new Regex(@"\s*[:–—-]\s+(?:" + UrlCore + @")", Opts);
        /// <summary>
        /// The header word needs a colon or the line's end, so prose such as "Sources say..." or
        /// "Link the towers" is kept.
        /// </summary>
        private static readonly Regex ReferencePrefix =
            new Regex(@"^(sources?|references?|citations?|see also|more info|read more|link)\b\s*(?::|$)", Opts);

        // A prose line that LOST its URL to the passes below ("sources: [a](https://x.com)")
        // can be left ending in a dangling "Sources:"-style header. Trailing only - a prose
        // line merely mentioning "references[1]." keeps the word mid-sentence.
        private static readonly Regex TrailingRefClause =
            new Regex(@"[\s,;.\-–—]*\b(sources?|references?|citations?|links?)\s*:?\s*$", Opts);

        // Numeric citation markers. \d+ rather than 1-2 digits: footnote numbers can exceed 99.
        private static readonly Regex CitationBracket = new Regex(@"\[\^?\d+\]",       RegexOptions.Compiled);
        private static readonly Regex EmptyParens    = new Regex(@"\(\s*\)",            RegexOptions.Compiled);
        /// <summary>
        /// "(n)" is only removed when it touches punctuation. Elsewhere, as in "step (2) then", it
        /// stays because it may be real prose.
        /// </summary>
        private static readonly Regex ParenNumBefore = new Regex(@"([.,;:])\s*\(\d+\)", RegexOptions.Compiled);
        private static readonly Regex ParenNumAfter  = new Regex(@"\(\d+\)\s*([.,;:])", RegexOptions.Compiled);
        private static readonly Regex MultiSpace     = new Regex(@"[ \t]{2,}",          RegexOptions.Compiled);
        private static readonly Regex SpaceBeforePunct = new Regex(@"\s+([.,;:!?])",    RegexOptions.Compiled);
        /// <summary>
        /// Also folds an ellipsis, so "wait..." becomes "wait.".
        /// </summary>
        private static readonly Regex DoubledPunct   = new Regex(@"([.,])\1+",          RegexOptions.Compiled);
        private static readonly Regex Words          = new Regex(@"\S+",                RegexOptions.Compiled);
        private static readonly Regex ExtraBlankLines = new Regex(@"\n{3,}",            RegexOptions.Compiled);

        /// <returns>Speech-ready text; empty string when nothing speakable remains.</returns>
        public static string Clean(string text)
        {
            // Null, empty and whitespace-only input all give an empty string, never null.
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            // Markdown links first: a [label](url) body is reachable ONLY by unwrapping,
            // and the host inside the URL would otherwise leak as a separately spoken
            // "reveddit dot com" after the label.
            text = MarkdownLink.Replace(text, "$1");

            var keptLines = new List<string>();
            // CRLF is normalised first so that a "\r" does not stay on the end of each line and
            // defeat the "$"-anchored patterns.
            foreach (var rawLine in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (rawLine.Trim().Length == 0)
                {
                    // Blank lines are kept in place here. Runs of them are folded to a single
                    // paragraph break after the join.
                    keptLines.Add("");  // blank lines separate phrases until flushed
                    continue;
                }

                // A line starting with a "Sources:"-style header is dropped wholesale.
                if (ReferencePrefix.IsMatch(rawLine.TrimStart())) continue;

                // Decide "did this line LOSE something?" on the URLs present BEFORE
                // any pass runs. Comparing raw-vs-cleaned output strings instead
                // misfires on legitimate text replacement such as emoji stripping.
                bool hadWrappedUrl = WrappedUrl.IsMatch(rawLine);
                string cleaned = WrappedUrl.Replace(rawLine, "");          // (url), [url], <url>
                bool hadConnector = ConnectorUrl.IsMatch(cleaned);
                cleaned = ConnectorUrl.Replace(cleaned, "");              // "Link : url"
                // A bare URL counts the same as a connector URL. Both send the line to the
                // stricter six-word gate below.
                hadConnector = hadConnector || Url.IsMatch(cleaned);
                cleaned = Url.Replace(cleaned, "");                       // "https://… " / "reveddit.com/…"
                hadConnector = hadConnector || TrackingResidue.IsMatch(cleaned);
                cleaned = TrackingResidue.Replace(cleaned, "");           // surviving utm_* residue
                // This is worked out before the citation and emoji passes. Removing "[1]" or an
                // emoji alone can therefore never cause a line to be dropped.
                bool lostUrl = hadWrappedUrl || hadConnector;
                cleaned = CitationBracket.Replace(cleaned, "");            // [1], [^2]
                cleaned = cleaned.Replace("†", "");                       // footnote crosses
                cleaned = ParenNumBefore.Replace(cleaned, "$1");          // "results.(1)" -> "results."
                cleaned = ParenNumAfter.Replace(cleaned, "$1");
                cleaned = EmptyParens.Replace(cleaned, "");
                // The trailing "sources:" trim only happens on lines that lost a URL. In "See
                // these sources:" with no URL, the words are kept.
                if (lostUrl) cleaned = TrailingRefClause.Replace(cleaned, "");
                cleaned = StripEmoji(cleaned);
                // Collapsing runs only after every removal means gaps left by several stripped
                // tokens become one space.
                cleaned = MultiSpace.Replace(cleaned, " ");               // re-collapse all gaps at once
                cleaned = SpaceBeforePunct.Replace(cleaned, "$1");        // "word ." never sounds natural
                // Example: "word[1]." has its marker removed and stays "word.". "word.[1]."
                // becomes "word.." and then "word.".
                cleaned = DoubledPunct.Replace(cleaned, "$1");            // "w.." from "word[1]."
                cleaned = cleaned.Trim();

                // Drop a line only when WE were the ones who gutted it:
                //   lost a bare/connector URL -> it was a reference line unless 6+ words remain
                //   lost only a wrapped URL   -> a short leftover ("links:") is an orphan label
                //   never lost anything       -> the line is kept
                // Word-count gate is ASCII lines only: Chinese/Arabic prose is space-less.
                if (cleaned.Length > 0 && IsAscii(cleaned))
                {
                    int words = WordCount(cleaned);
                    if ((hadConnector && words < 6) || (!hadConnector && hadWrappedUrl && words < 3)) continue;
                }
                // A line that was emptied entirely is dropped, even when nothing was stripped from
                // it.
                if (cleaned.Length > 0) keptLines.Add(cleaned);
            }

            string result = string.Join("\n", keptLines);
            // Three or more newlines become two, keeping at most one blank line between
            // paragraphs.
            result = ExtraBlankLines.Replace(result, "\n\n");
            return result.Trim();
        }

        private static int WordCount(string s) => Words.Matches(s).Count;

        /// <summary>
        /// Strip emoji, returning the line unchanged when there is none.
        /// Works by rune value so characters outside the BMP are handled whole.
        /// A zero-width joiner is removed only next to an emoji.
        /// </summary>
        internal static string StripEmoji(string line)
        {
            bool has = false;
            foreach (Rune rune in line.EnumerateRunes())
                if (IsEmoji(rune.Value) || rune.Value is 0x200D or 0x20E3 or 0xFE0E or 0xFE0F) { has = true; break; }
            if (!has) return line;

            // Runes are buffered in a list so the ZWJ check can look at both neighbours.
            var runes = new List<Rune>(line.EnumerateRunes());
            var result = new StringBuilder(line.Length);
            for (int i = 0; i < runes.Count; i++)
            {
                int v = runes[i].Value;
                // Variation selectors and the keycap mark are always dropped. The base character
                // stays, so a keycap "1" is read as "1".
                bool drop = IsEmoji(v) || v is 0x20E3 or 0xFE0E or 0xFE0F;
                if (!drop && v == 0x200D &&      // ZWJ only glues emoji joins - text never needs it
                    ((i > 0 && IsEmoji(runes[i - 1].Value)) || (i + 1 < runes.Count && IsEmoji(runes[i + 1].Value))))
                    drop = true;
                if (!drop) result.Append(runes[i].ToString());
            }
            return result.ToString();
        }

        /// <summary>
        /// Covers the main emoji planes, dingbats and symbols, tag characters (for flag sequences),
        /// and single BMP symbols used as emoji.
        /// </summary>
        private static bool IsEmoji(int v) =>
            (v is >= 0x1F000 and <= 0x1FAFF) || (v is >= 0x2600 and <= 0x27BF)
            || (v is >= 0xE0020 and <= 0xE007F)
            || (v is >= 0x23E9 and <= 0x23F3) || (v is >= 0x23F8 and <= 0x23FA)
            || v is 0x231A or 0x231B or 0x2328 or 0x23CF
            || v is 0x2B05 or 0x2B06 or 0x2B07 or 0x2B1B or 0x2B1C or 0x2B50 or 0x2B55;

        private static bool IsAscii(string s)
        {
            // This checks UTF-16 chars, so any accented letter makes a line non-ASCII and skips
            // the word gate.
            foreach (char c in s) if (c > 127) return false;
            return true;
        }
    }
}
