/*
 * Builds the text block of World of Warcraft character data that is handed on for a prompt, from a
 * parsed snapshot plus a list of the account's other characters. Render always writes the identity
 * lines, adds the detail sections whose flags were requested, and wraps everything in a preamble
 * with an age note and BEGIN/END markers. RenderSections instead renders each section flag
 * separately, keyed by name. Both give nothing back (null or an empty map) when the snapshot is
 * null or its ParsedUtc is older than WowCharacterState.StaleAfter.
 */
using System.Text;
using System.Text.Json;

namespace Lanvodex;

public static class WowContextRenderer
{
    public static string Render(WowCharacterSnapshot snap, IReadOnlyList<WowAltSummary> alts, WowContextTriggers.WowSections sections, DateTime nowUtc, string gameName = "World of Warcraft")
    {
        if (snap is null) return null;
        // Staleness is measured from ParsedUtc, but the age note below uses FileWriteUtc. An age
        // exactly equal to StaleAfter still renders.
        if (nowUtc - snap.ParsedUtc > WowCharacterState.StaleAfter) return null;

        // Identity lines do not depend on the sections flags, so every non-stale render includes
        // them.
        var sb = new StringBuilder(BuildIdentityLines(snap, alts));

        var ondemand = BuildOnDemandLines(snap, sections);
        // The blank line is added only when some requested section had data, because
        // BuildOnDemandLines returns null otherwise.
        if (!string.IsNullOrEmpty(ondemand))
        {
            sb.AppendLine();
            sb.Append(ondemand);
        }

        var aging = BuildAgingNote(snap, nowUtc);
        // TrimEnd removes the trailing newline of the last appended line, so the END marker sits
        // directly under the data.
        return "The block below was fetched by an installed WingHUD companion addon inside the player's " + gameName + " client. It is not a live feed - it only updates when the player manually types /reload in-game (last synced " + aging + "). If anything here doesn't match what the player describes - a different character, different gear, an outdated quest or vault status, etc. - trust what the player says over this block rather than treating it as current fact, and feel free to suggest they type /reload in-game if refreshing this data would help you answer better right now:\n--- BEGIN WOW ADDON DATA ---\n" + sb.ToString().TrimEnd() + "\n--- END WOW ADDON DATA ---";
    }

    /// Renders each WowContextTriggers.WowSections flag on its own, keyed by a short section name
    /// (weekly, talent, gear, quest, reputation, journal) - skips whatever section has no data.
    public static IReadOnlyDictionary<string, string> RenderSections(WowCharacterSnapshot snap, DateTime nowUtc)
    {
        var map = new Dictionary<string, string>();
        if (snap is null || nowUtc - snap.ParsedUtc > WowCharacterState.StaleAfter) return map;

        // Each flag is rendered on its own. A "weekly" entry never carries gear JSON, and a
        // section with no data gets no key at all.
        foreach (var (key, flag) in SectionKeys)
        {
            var body = BuildOnDemandLines(snap, flag);
            if (!string.IsNullOrEmpty(body)) map[key] = body;
        }
        return map;
    }

    private static string BuildIdentityLines(WowCharacterSnapshot snap, IReadOnlyList<WowAltSummary> alts)
    {
        var sb = new StringBuilder();
        sb.Append($"Character: {snap.Name}");
        // The parenthesis appears when at least one of race or class is set. JoinNonEmpty avoids
        // stray spaces: Race "Orc" with an empty class gives "(Orc)".
        if (!string.IsNullOrEmpty(snap.Race) || !string.IsNullOrEmpty(snap.ClassFileName))
            sb.Append($" ({JoinNonEmpty(snap.Race, snap.ClassFileName)})");
        if (snap.Level is not null)
            sb.Append($", level {snap.Level}");
        sb.AppendLine();

        if (!string.IsNullOrEmpty(snap.Realm))
            sb.AppendLine("Realm: " + snap.Realm + (!string.IsNullOrEmpty(snap.Region) ? " (" + snap.Region + " region)" : ""));
        if (!string.IsNullOrEmpty(snap.Spec))
            sb.AppendLine($"Current Spec: {snap.Spec}");
        // Zero item levels are skipped. The "0.#" format keeps at most one decimal, so 612.46
        // prints "612.5" and 610.0 prints "610".
        if (snap.AverageItemLevel is { } ilvl && ilvl > 0)
            sb.AppendLine($"Average item level: {snap.AverageItemLevel:0.#}");

        if (!string.IsNullOrEmpty(snap.Zone))
        {
            var loc = "Zone: " + snap.Zone;
            if (!string.IsNullOrEmpty(snap.Subzone)) loc += " (" + snap.Subzone + ")";
            sb.AppendLine(loc);
        }
        var instance = snap.Instance;
        if (instance is not null && !string.IsNullOrEmpty(instance.Name))
            sb.AppendLine("In instance: " + instance.Name
                + (!string.IsNullOrEmpty(instance.Difficulty) ? " (" + instance.Difficulty + ")" : "")
                + (instance.IsRaid ? " [raid]" : ""));
        if (snap.MythicPlusKeystoneLevel is { } key && key > 0)
            sb.AppendLine($"Mythic+ keystone in hand: +{snap.MythicPlusKeystoneLevel}");
        // A group line needs a positive size and a type that is neither empty nor the literal
        // "none".
        if (snap.GroupSize is { } gs && gs > 0 && !string.IsNullOrEmpty(snap.GroupType) && snap.GroupType != "none")
            sb.AppendLine($"In a group: {snap.GroupType}, {snap.GroupSize} members");

        // alts must not be null, because Count is read directly. An empty list simply omits the
        // line.
        if (alts.Count > 0)
        {
            // An alt with no level prints only its name. Otherwise a missing name or class shows
            // "?", giving for example "Ayla (MAGE, level 80, 612.5 ilvl)".
            var altList = string.Join(", ", alts.Select(a => a.Level is null ? a.Name ?? "?" : $"{a.Name ?? "?"} ({a.ClassFileName ?? "?"}, level {a.Level}"
                + (a.AverageItemLevel > 0 ? $", {a.AverageItemLevel:0.#} ilvl" : "") + ")"));
            sb.AppendLine($"Other characters on this account: {altList}");
        }
        return sb.ToString();
    }

    private static string BuildAgingNote(WowCharacterSnapshot snap, DateTime nowUtc)
    {
        // Clamped at zero so a file time ahead of nowUtc never prints a negative age. Whole
        // minutes are truncated, so 1m59s still reads "just now".
        var minutes = Math.Max(0, (int)(nowUtc - snap.FileWriteUtc).TotalMinutes);
        return minutes < 2 ? "just now" : $"~{minutes} minute(s) ago";
    }

    /// Renders the data of every requested WowContextTriggers.WowSections flag; returns null when
    /// nothing was requested or nothing has data.
    private static string BuildOnDemandLines(WowCharacterSnapshot snap, WowContextTriggers.WowSections sections)
    {
        // Returning null for None keeps Render from adding the blank separator line.
        if (sections == WowContextTriggers.WowSections.None) return null;
        var w = snap.Weekly;
        var sb = new StringBuilder();

        // All weekly facts are joined with " | " onto a single line. That line is left out when
        // none of the fields has a value.
        if (w is not null && sections.HasFlag(WowContextTriggers.WowSections.Weekly))
        {
            var weekly = new List<string>();
            if (w.MythicPlusRating is > 0)
                weekly.Add($"M+ rating: {w.MythicPlusRating}");
            if (!string.IsNullOrEmpty(w.KeystoneDungeonName))
                weekly.Add("Keystone in hand: " + w.KeystoneDungeonName);
            if (w.RaidLockouts is { Count: > 0 })
                weekly.Add("Raid lockouts: " + string.Join("; ", w.RaidLockouts));
            if (w.Professions is { Count: > 0 })
                weekly.Add("Professions: " + string.Join(", ", w.Professions));
            if (w.Gold is not null) weekly.Add($"Gold: {w.Gold / 10_000}g");
            if (!string.IsNullOrEmpty(w.PvpRatingSummary)) weekly.Add("PvP: " + w.PvpRatingSummary);
            if (!string.IsNullOrEmpty(w.Currencies)) weekly.Add("Currencies: " + w.Currencies);
            if (w.Vault is { Count: > 0 })
            {
                // A slot with a reward item level reads "slot ready (ilvl N)". Otherwise it reads
                // progress over threshold, with missing values shown as 0: Category "Raid",
                // Progress 2, Threshold 4 gives "Raid: 2/4".
                var parts = w.Vault.Select(v =>
                {
                    var head = string.IsNullOrEmpty(v.Category) ? "" : v.Category + ": ";
                    return head + (v.RewardItemLevel is null
                        ? $"{v.Progress ?? 0}/{v.Threshold ?? 0}"
                        : $"slot ready (ilvl {v.RewardItemLevel})");
                });
                weekly.Add("Great Vault: " + string.Join(", ", parts));
            }
            if (weekly.Count > 0)
                sb.AppendLine("Weekly progress: " + string.Join(" | ", weekly));
        }

        // The talent string lives on Weekly, so a null Weekly hides it even when the Talent flag
        // is set.
        if (w is not null && sections.HasFlag(WowContextTriggers.WowSections.Talent) && !string.IsNullOrEmpty(w.TalentImportString))
            sb.AppendLine($"Talent build (importable string): {w.TalentImportString}");

        // Gear and Journal read from the snapshot itself, so they still render when Weekly is
        // null.
        if (sections.HasFlag(WowContextTriggers.WowSections.Gear) && snap.Gear is { Count: > 0 })
        {
            // The projection uses lowercase property names and leaves out ItemLink and
            // EmptySockets, which matches the note below that no gem or socket data is included.
            var payload = snap.Gear.Select(g => new
            {
                slot = g.SlotName,
                item = g.ItemName,
                ilvl = g.ItemLevel,
                stats = g.Stats,
                enchant = g.HasEnchant
            });
            sb.AppendLine("Equipped gear (JSON - each item's stats where known, and whether it has an enchant; compare stats against this character's class/spec for the correct stat priority, and flag missing enchants as a concrete, verifiable gear-audit finding. This data does not include gem/socket information, so never make claims about whether the player's gem sockets are filled or empty):");
            sb.AppendLine(JsonSerializer.Serialize(payload));
        }

        if (w is not null && sections.HasFlag(WowContextTriggers.WowSections.Quest) && w.QuestLogTitles is { Count: > 0 })
            sb.AppendLine($"Active quests: {string.Join(", ", w.QuestLogTitles)}");

        if (w is not null && sections.HasFlag(WowContextTriggers.WowSections.Reputation) && w.Renown is { Count: > 0 })
            sb.AppendLine($"Renown: {string.Join(", ", w.Renown.Select(r => $"{r.FactionName ?? "?"} {r.RenownLevel ?? 0}"))}");

        if (sections.HasFlag(WowContextTriggers.WowSections.Journal) && snap.Journal is { Count: > 0 })
            sb.AppendLine($"Recent activity: {string.Join("; ", snap.Journal.Select(j => j.Text))}");

        // Returning null rather than an empty string lets callers skip the section with
        // IsNullOrEmpty. TrimEnd drops the final newline.
        return sb.Length == 0 ? null : sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns an empty string when both parts are empty, and returns whichever part is set when
    /// only one is.
    /// </summary>
    private static string JoinNonEmpty(string a, string b)
        => string.IsNullOrEmpty(a) ? (b ?? "") : (string.IsNullOrEmpty(b) ? a : a + " " + b);

    /// <summary>
    /// These keys become the dictionary keys in RenderSections. All is not listed, so combined
    /// flags are never rendered as one entry.
    /// </summary>
    private static readonly (string Key, WowContextTriggers.WowSections Flag)[] SectionKeys =
    [
        ("weekly", WowContextTriggers.WowSections.Weekly),
        ("talent", WowContextTriggers.WowSections.Talent),
        ("gear", WowContextTriggers.WowSections.Gear),
        ("quest", WowContextTriggers.WowSections.Quest),
        ("reputation", WowContextTriggers.WowSections.Reputation),
        ("journal", WowContextTriggers.WowSections.Journal),
    ];
}
