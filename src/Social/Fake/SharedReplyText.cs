using System;

namespace Lanvodex.Social.Fake;

public static class SharedReplyText
{
    // The shape a shared reply takes on the wire: first sentence as the title,
    // the rest (or the whole reply, if short) as the body.
    public static (string Title, string Body) Split(string? replyText)
    {
        var plain = MarkdownStripper.StripForSpeech(replyText ?? string.Empty).Trim();
        if (plain.Length == 0) return (string.Empty, string.Empty);
        // The title ends at the first newline or sentence mark if it falls within 80 characters;
        // otherwise the first 60 characters are used. For "Push mid. Then rotate.", the cut lands
        // after "mid." and the title is "Push mid".
        var cut = plain.IndexOfAny(['\n', '.', '!', '?']);
        if (cut is <= 0 or > 80) cut = Math.Min(plain.Length, 60);
        else if (plain[cut] != '\n') cut++; // keep the sentence ending with the title
        var title = plain[..cut].Trim().TrimEnd('.', ':');
        var body = plain[cut..].Trim();
        if (body.Length == 0) body = title; // short replies are all title, twice
        // Bodies over 8000 characters are shortened by ReplyGist.
        if (body.Length > SocialLimits.SharedReplyExcerptMaxLength)
            body = ReplyGist.Truncate(body, SocialLimits.SharedReplyExcerptMaxLength);
        return (title, body);
    }
}
