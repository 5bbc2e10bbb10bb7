/*
 * Holds a fixed in-memory table of Dota 2 heroes and offers two lookups over it: Find does a
 * strict, case-insensitive match on the full display name, and Search ranks heroes for a free-text
 * query. Search normalizes the query the same way Rank normalizes names, nicknames and word
 * pieces, so punctuation, spaces and case never affect matching. Rank gives each hero a tier
 * number, and Search drops non-matches, sorts by tier and then by name, and trims the result to
 * the requested size. No state changes after type initialization.
 */
namespace Lanvodex;

/// <summary>A Dota 2 hero, bundled with the app (no live API calls).</summary>
public sealed record Dota2HeroInfo(string Name, string Attribute, string[] Nicknames);

/// <summary>
/// Searchable list of all Dota 2 heroes, bundled with the app
/// (name, primary attribute and common nicknames).
/// </summary>
public static class Dota2HeroList
{
    /// <summary>
    /// Entries are listed alphabetically and every Attribute is one of Strength, Agility,
    /// Intelligence or Universal. Nicknames only feed Rank, so an alias added here becomes
    /// searchable without other changes. Duplicates after normalization are harmless, for example
    /// "KOTL" and "KotL" both become "kotl".
    /// </summary>
    private static readonly Dota2HeroInfo[] Generated =
    {
        new("Abaddon", "Universal", Array.Empty<string>()),
        new("Alchemist", "Strength", Array.Empty<string>()),
        new("Ancient Apparition", "Intelligence", Array.Empty<string>()),
        new("Anti-Mage", "Agility", new[] { "AM" }),
        new("Arc Warden", "Universal", Array.Empty<string>()),
        new("Axe", "Strength", Array.Empty<string>()),
        new("Bane", "Universal", Array.Empty<string>()),
        new("Batrider", "Universal", Array.Empty<string>()),
        new("Beastmaster", "Universal", Array.Empty<string>()),
        new("Bloodseeker", "Agility", Array.Empty<string>()),
        new("Bounty Hunter", "Agility", new[] { "BH" }),
        new("Brewmaster", "Universal", Array.Empty<string>()),
        new("Bristleback", "Strength", Array.Empty<string>()),
        new("Broodmother", "Agility", Array.Empty<string>()),
        new("Centaur Warrunner", "Strength", Array.Empty<string>()),
        new("Chaos Knight", "Strength", Array.Empty<string>()),
        new("Chen", "Intelligence", Array.Empty<string>()),
        new("Clinkz", "Agility", Array.Empty<string>()),
        new("Clockwerk", "Strength", new[] { "Rattletrap" }),
        new("Crystal Maiden", "Intelligence", new[] { "CM" }),
        new("Dark Seer", "Intelligence", Array.Empty<string>()),
        new("Dark Willow", "Intelligence", Array.Empty<string>()),
        new("Dawnbreaker", "Strength", Array.Empty<string>()),
        new("Dazzle", "Universal", Array.Empty<string>()),
        new("Death Prophet", "Universal", Array.Empty<string>()),
        new("Disruptor", "Intelligence", Array.Empty<string>()),
        new("Doom", "Strength", new[] { "Lucifer" }),
        new("Dragon Knight", "Strength", new[] { "DK" }),
        new("Drow Ranger", "Agility", Array.Empty<string>()),
        new("Earth Spirit", "Strength", Array.Empty<string>()),
        new("Earthshaker", "Strength", Array.Empty<string>()),
        new("Elder Titan", "Strength", Array.Empty<string>()),
        new("Ember Spirit", "Agility", Array.Empty<string>()),
        new("Enchantress", "Intelligence", Array.Empty<string>()),
        new("Enigma", "Universal", Array.Empty<string>()),
        new("Faceless Void", "Agility", new[] { "FV" }),
        new("Grimstroke", "Intelligence", Array.Empty<string>()),
        new("Gyrocopter", "Agility", Array.Empty<string>()),
        new("Hoodwink", "Agility", Array.Empty<string>()),
        new("Huskar", "Strength", Array.Empty<string>()),
        new("Invoker", "Intelligence", Array.Empty<string>()),
        new("Io", "Universal", Array.Empty<string>()),
        new("Jakiro", "Intelligence", Array.Empty<string>()),
        new("Juggernaut", "Agility", Array.Empty<string>()),
        new("Keeper of the Light", "Intelligence", new[] { "KOTL", "KotL" }),
        new("Kez", "Agility", Array.Empty<string>()),
        new("Kunkka", "Strength", Array.Empty<string>()),
        new("Largo", "Strength", Array.Empty<string>()),
        new("Legion Commander", "Strength", new[] { "LC" }),
        new("Leshrac", "Intelligence", Array.Empty<string>()),
        new("Lich", "Intelligence", Array.Empty<string>()),
        new("Lifestealer", "Strength", new[] { "Naix" }),
        new("Lina", "Intelligence", Array.Empty<string>()),
        new("Lion", "Intelligence", Array.Empty<string>()),
        new("Lone Druid", "Agility", new[] { "LD" }),
        new("Luna", "Agility", Array.Empty<string>()),
        new("Lycan", "Strength", Array.Empty<string>()),
        new("Magnus", "Universal", Array.Empty<string>()),
        new("Marci", "Universal", Array.Empty<string>()),
        new("Mars", "Strength", Array.Empty<string>()),
        new("Medusa", "Agility", Array.Empty<string>()),
        new("Meepo", "Agility", Array.Empty<string>()),
        new("Mirana", "Agility", Array.Empty<string>()),
        new("Monkey King", "Agility", Array.Empty<string>()),
        new("Morphling", "Agility", Array.Empty<string>()),
        new("Muerta", "Intelligence", Array.Empty<string>()),
        new("Naga Siren", "Agility", Array.Empty<string>()),
        new("Nature's Prophet", "Universal", new[] { "Furion", "NP" }),
        new("Necrophos", "Intelligence", new[] { "Necrolyte" }),
        new("Night Stalker", "Strength", new[] { "NS" }),
        new("Nyx Assassin", "Universal", Array.Empty<string>()),
        new("Ogre Magi", "Strength", Array.Empty<string>()),
        new("Omniknight", "Strength", Array.Empty<string>()),
        new("Oracle", "Intelligence", Array.Empty<string>()),
        new("Outworld Destroyer", "Intelligence", new[] { "OD" }),
        new("Pangolier", "Universal", Array.Empty<string>()),
        new("Phantom Assassin", "Agility", new[] { "PA" }),
        new("Phantom Lancer", "Agility", new[] { "PL" }),
        new("Phoenix", "Strength", Array.Empty<string>()),
        new("Primal Beast", "Strength", Array.Empty<string>()),
        new("Puck", "Intelligence", Array.Empty<string>()),
        new("Pudge", "Strength", new[] { "Butcher" }),
        new("Pugna", "Intelligence", Array.Empty<string>()),
        new("Queen of Pain", "Intelligence", new[] { "QOP" }),
        new("Razor", "Agility", Array.Empty<string>()),
        new("Riki", "Agility", Array.Empty<string>()),
        new("Ringmaster", "Intelligence", Array.Empty<string>()),
        new("Rubick", "Intelligence", Array.Empty<string>()),
        new("Sand King", "Universal", new[] { "SK" }),
        new("Shadow Demon", "Intelligence", Array.Empty<string>()),
        new("Shadow Fiend", "Agility", new[] { "SF" }),
        new("Shadow Shaman", "Intelligence", Array.Empty<string>()),
        new("Silencer", "Intelligence", new[] { "Nortrom" }),
        new("Skywrath Mage", "Intelligence", Array.Empty<string>()),
        new("Slardar", "Strength", Array.Empty<string>()),
        new("Slark", "Agility", Array.Empty<string>()),
        new("Snapfire", "Universal", Array.Empty<string>()),
        new("Sniper", "Agility", Array.Empty<string>()),
        new("Spectre", "Agility", Array.Empty<string>()),
        new("Spirit Breaker", "Strength", new[] { "SB" }),
        new("Storm Spirit", "Intelligence", Array.Empty<string>()),
        new("Sven", "Strength", Array.Empty<string>()),
        new("Techies", "Universal", Array.Empty<string>()),
        new("Templar Assassin", "Agility", new[] { "TA" }),
        new("Terrorblade", "Agility", new[] { "TB" }),
        new("Tidehunter", "Strength", Array.Empty<string>()),
        new("Timbersaw", "Strength", new[] { "Shredder" }),
        new("Tinker", "Intelligence", Array.Empty<string>()),
        new("Tiny", "Strength", Array.Empty<string>()),
        new("Treant Protector", "Strength", new[] { "Treant" }),
        new("Troll Warlord", "Agility", Array.Empty<string>()),
        new("Tusk", "Strength", Array.Empty<string>()),
        new("Underlord", "Strength", new[] { "Pit Lord" }),
        new("Undying", "Strength", Array.Empty<string>()),
        new("Ursa", "Agility", Array.Empty<string>()),
        new("Vengeful Spirit", "Agility", new[] { "VS" }),
        new("Venomancer", "Universal", Array.Empty<string>()),
        new("Viper", "Agility", Array.Empty<string>()),
        new("Visage", "Universal", Array.Empty<string>()),
        new("Void Spirit", "Universal", Array.Empty<string>()),
        new("Warlock", "Intelligence", Array.Empty<string>()),
        new("Weaver", "Agility", Array.Empty<string>()),
        new("Windranger", "Universal", new[] { "WR", "Windrunner" }),
        new("Winter Wyvern", "Intelligence", new[] { "WW" }),
        new("Witch Doctor", "Intelligence", new[] { "WD" }),
        new("Wraith King", "Strength", new[] { "Skeleton King", "WK" }),
        new("Zeus", "Intelligence", Array.Empty<string>()),
    };

    /// <summary>
    /// Keeps the table order. Search does its own sorting, so it does not depend on this order.
    /// </summary>
    public static IReadOnlyList<Dota2HeroInfo> All => Generated;

    /// <summary>
    /// Matches only the trimmed full name, ignoring case. Nicknames are not checked and punctuation
    /// is not removed, so "anti-mage" finds Anti-Mage but "antimage" and "AM" return null. Null,
    /// empty or whitespace input also returns null.
    /// </summary>
    public static Dota2HeroInfo? Find(string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? null
            : Generated.FirstOrDefault(h => string.Equals(h.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Live search for the hero combobox: exact (by name or nickname / initials)
    /// first, then starts-with, then word-starts-with, then contains.
    /// </summary>
    public static IReadOnlyList<Dota2HeroInfo> Search(string? query, int max = 8)
    {
        // A query made only of spaces or punctuation, such as " ' - ", normalizes to an empty
        // string and yields an empty list rather than every hero.
        var q = Normalize(query);
        if (q.Length == 0) return Array.Empty<Dota2HeroInfo>();

        // Ties within a tier are ordered by name ignoring case. A max of zero or below yields an
        // empty list, because Take returns nothing for such counts.
        return Generated
            .Select(h => (Hero: h, Rank: Rank(h, q)))
            .Where(x => x.Rank < int.MaxValue)
            .OrderBy(x => x.Rank)
            .ThenBy(x => x.Hero.Name, StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .Select(x => x.Hero)
            .ToList();
    }

    /// <summary>
    /// Returns a tier from 0 for an exact match to 4 for a substring match, or int.MaxValue when
    /// nothing matches. The first test that succeeds decides the tier, so the order of the checks
    /// below sets the priority.
    /// </summary>
    private static int Rank(Dota2HeroInfo h, string q)
    {
        // Normalize strips everything except letters and digits, so "Nature's Prophet" becomes
        // "naturesprophet" and the query "natures" matches it at tier 1.
        var name = Normalize(h.Name);
        // Initials splits on spaces and hyphens, so "Anti-Mage" gives "am" and "Keeper of the
        // Light" gives "kotl".
        var initials = Initials(h.Name);
        var nicks = h.Nicknames.Select(Normalize).ToArray();

        // Single-letter initials are excluded. Otherwise a query like "a" would count as an exact
        // match for every one-word hero starting with that letter, such as Axe. For the query
        // "pa", Phantom Assassin matches here through its nickname, while Pangolier only reaches
        // tier 1.
        if (name == q || nicks.Contains(q) || (initials.Length > 1 && initials == q))
            return 0;
        if (name.StartsWith(q, StringComparison.Ordinal))
            return 1;
        // A partial alias or initials match, such as "qo" for Queen of Pain, ranks below a name
        // prefix but above matches in the middle of the name.
        if (nicks.Any(n => n.StartsWith(q, StringComparison.Ordinal)) ||
            (initials.Length > 1 && initials.StartsWith(q, StringComparison.Ordinal)))
            return 2;
        // Catches words after the first one. For "mage", Anti-Mage is split into "Anti" and
        // "Mage", and "mage" matches here at tier 3, as does Skywrath Mage. The normalized full
        // name "antimage" would have missed it at tier 1.
        if (h.Name.Split(' ', '-').Any(w => Normalize(w).StartsWith(q, StringComparison.Ordinal)))
            return 3;
        // The last fallback. For example, "imag" matches Anti-Mage only here, at tier 4, through
        // "antimage".
        if (name.Contains(q, StringComparison.Ordinal))
            return 4;
        // Search filters out this sentinel, so heroes that match nothing never reach the sort.
        return int.MaxValue;
    }

    /// <summary>
    /// A null input becomes an empty string. Lowercasing uses the invariant culture, so results do
    /// not depend on the user's locale.
    /// </summary>
    private static string Normalize(string? s) =>
        new(((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)).ToArray());

    /// <summary>
    /// RemoveEmptyEntries stops double spaces or a trailing hyphen from producing an empty word,
    /// which would make w[0] throw.
    /// </summary>
    private static string Initials(string name) =>
        new(name.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToLowerInvariant(w[0])).ToArray());
}
