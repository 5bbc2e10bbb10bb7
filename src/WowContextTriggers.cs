namespace Lanvodex;

public static class WowContextTriggers
{
    /// <summary>
    /// Bit values combine into one requested set; All is the union of every section.
    /// </summary>
    [Flags]
    public enum WowSections
    {
        None = 0,
        Weekly = 1 << 0,    // vault, M+ rating, raid lockouts, gold, professions, keystone, PvP, currencies
        Talent = 1 << 1,
        Gear = 1 << 2,      // equipment + stats
        Quest = 1 << 3,
        Reputation = 1 << 4,
        Journal = 1 << 5,
        All = Weekly | Talent | Gear | Quest | Reputation | Journal,
    }

    /// Returns which companion-addon-derived sections the user's current message (plus any given
    /// recent user turns) asks about. Returns None when nothing in the text calls for addon data,
    /// so callers can skip injecting it altogether.
    public static WowSections DetectSections(string currentMessage, IEnumerable<string> recentUserTurns = null)
    {
        // Flags from the current message and from earlier turns are OR-ed, so a follow-up with no
        // keyword of its own still gets the sections named earlier.
        var detected = WowSections.None;
        detected |= DetectInText(currentMessage);
        if (recentUserTurns is not null)
            foreach (var turn in recentUserTurns) detected |= DetectInText(turn);
        return detected;
    }

    /// <summary>
    /// Matching is case-insensitive substring search, so short keys also hit inside other words,
    /// for example "rep" in "prepare" and "item" in "items". Multi-word phrases must match exactly,
    /// apostrophe included.
    /// </summary>
    private static readonly (WowSections Flag, string[] Keywords)[] KeywordGroups =
    [
        (WowSections.Weekly, ["vault", "weekly", "reset", "chores"]),
        (WowSections.Talent, ["talent", "build", "loadout"]),
        (WowSections.Gear, ["gear", "upgrade", "enchant", "gem", "ilvl", "slot", "item", "trinket", "weapon"]),
        (WowSections.Quest, ["quest", "campaign", "story", "what should i do", "what do i do", "where do i go", "where should i go", "left off", "leave off", "what next", "what's next", "whats next", "next step"]),
        (WowSections.Reputation, ["rep", "renown", "faction"]),
        (WowSections.Journal, ["last night", "yesterday", "earlier", "what did i"]),
    ];

    private static WowSections DetectInText(string text)
    {
        if (string.IsNullOrEmpty(text)) return WowSections.None;
        var result = WowSections.None;
        foreach (var (flag, keywords) in KeywordGroups)
            foreach (var keyword in keywords)
                if (text.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    result |= flag;
                    // One hit is enough for a group, so the rest of its keywords are skipped.
                    break;
                }
        return result;
    }
}
