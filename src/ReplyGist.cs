namespace Lanvodex;

public static class ReplyGist
{
    /// <summary>The text cut to at most <paramref name="maxChars"/>, at a word break where there is one, with an ellipsis.</summary>
    public static string Truncate(string text, int maxChars)
    {
        text = text.Trim();
        if (text.Length <= maxChars) return text;
        int cut = text.LastIndexOf(' ', Math.Max(0, maxChars - 1));
        if (cut < maxChars / 2) cut = maxChars - 1;
        return text[..cut].TrimEnd() + "…";
    }
}
