using System.Globalization;
using System.Text;

namespace Lanvodex;

public static class CaptureReference
{
    /// <summary>Strips accents so an accent-free word list matches ("capítulo" → "capitulo", "ł" → "l").</summary>
    public static string Fold(string lowerText)
    {
        var sb = new StringBuilder(lowerText.Length);
        foreach (char c in lowerText.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c == 'ł' ? 'l' : c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
