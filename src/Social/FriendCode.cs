using System.Security.Cryptography;

namespace Lanvodex.Social;

/// <summary>
/// Friend codes and party codes: eight letters and digits from an alphabet without look-alikes
/// (no 0/O, 1/I/L). A friend code is shown as two groups, "ABCD-EFGH"; a party code is bare,
/// alone or at the end of an invite link (…/p/ABCDEFGH).
/// </summary>
public static class FriendCode
{
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private const int Length = 8;
    private static readonly HashSet<string> Issued = new();

    public static string NewFriendCode() => Format(NewCode());

    public static string NewPartyCode() => NewCode();

    private static string NewCode()
    {
        lock (Issued)
        {
            string code;
            do code = RandomNumberGenerator.GetString(Alphabet, Length);
            while (!Issued.Add(code));
            return code;
        }
    }

    public static bool IsFriendCode(string code) => IsCode(Normalize(code));

    /// <summary>The form stored and sent: "ABCD-EFGH". Anything that is no code comes back normalized.</summary>
    public static string Format(string code)
    {
        var n = Normalize(code);
        return IsCode(n) ? n[..4] + "-" + n[4..] : n;
    }

    /// <summary>The comparison key: upper case, without dashes or spaces.</summary>
    public static string Normalize(string code) =>
        string.Concat((code ?? "").Where(c => c != '-' && !char.IsWhiteSpace(c))).ToUpperInvariant();

    /// <summary>The party code of a bare code or an invite link; null when none can be read.</summary>
    public static string? ExtractPartyCode(string? codeOrLink)
    {
        var text = (codeOrLink ?? "").Trim();
        int at = text.LastIndexOf("/p/", StringComparison.OrdinalIgnoreCase);
        if (at >= 0) text = text[(at + 3)..].Split('?', '#', '/')[0];
        var code = Normalize(text);
        return IsCode(code) ? code : null;
    }

    private static bool IsCode(string normalized) => normalized.Length == Length && normalized.All(Alphabet.Contains);
}

/// <summary>Email invites to people not yet on Lanvodex.</summary>
public static class FriendInvite
{
    /// <summary>One @ with a name before it and a dotted domain after it, no spaces.</summary>
    public static bool LooksLikeEmail(string email)
    {
        var e = (email ?? "").Trim();
        int at = e.IndexOf('@');
        if (at <= 0 || at != e.LastIndexOf('@') || e.Any(char.IsWhiteSpace)) return false;
        var domain = e[(at + 1)..];
        int dot = domain.LastIndexOf('.');
        return dot > 0 && dot < domain.Length - 1 && !domain.Contains("..");
    }

    public static bool SameAddress(string a, string b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
}
