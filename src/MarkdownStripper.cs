/*
 * Turns Markdown into speakable plain text: rules, heading marks, list markers and quote marks are
 * removed at line starts, emphasis markers are unwrapped, and SpeechTextCleaner finishes the rest.
 */
using System.Text.RegularExpressions;

namespace Lanvodex;

/// <summary>Markdown to plain text, keeping sentence punctuation and line breaks.</summary>
public static class MarkdownStripper
{
    private static readonly Regex Heading = new(@"^\s{0,3}#{1,6}\s+", RegexOptions.Multiline | RegexOptions.Compiled);
    private static readonly Regex Bullet = new(@"^\s*(?:[-*+]|\d+[.)])\s+", RegexOptions.Multiline | RegexOptions.Compiled);
    private static readonly Regex Quote = new(@"^\s*>\s?", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// The closing marker must repeat the opening one, and the inner text must start and end with
    /// non-space, so "**bold**" becomes "bold" but "a * b" is kept.
    /// </summary>
    private static readonly Regex Emphasis = new(@"(\*{1,3}|_{1,3}|~~|`+)(\S(?:.*?\S)?)\1", RegexOptions.Compiled);
    private static readonly Regex Rule = new(@"^\s*(?:[-*_]\s*){3,}$", RegexOptions.Multiline | RegexOptions.Compiled);

    public static string StripForSpeech(string text)
    {
        text = text.Replace("\r\n", "\n");
        // Rules go before bullets, because "- - -" would otherwise lose its first dash as a list
        // marker and be left as "- -".
        text = Rule.Replace(text, "");
        text = Heading.Replace(text, "");
        text = Bullet.Replace(text, "");
        text = Quote.Replace(text, "");
        text = Emphasis.Replace(text, "$2");
        // Links, citations, URLs and emoji go the way speech already cleans them.
        return SpeechTextCleaner.Clean(text);
    }
}
