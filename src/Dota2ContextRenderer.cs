using System.Text;

namespace Lanvodex;

/// <summary>
/// Renders a <see cref="Dota2Snapshot"/> into the "live Dota 2 match state" prompt block for
/// per-turn injection: one framed block per turn, rendered fresh so a snapshot stale by then is
/// simply not rendered.
/// </summary>
public static class Dota2ContextRenderer
{
    /// <summary>The game clock that ends the laning stage (10:00).</summary>
    private const int LaningStageEndSeconds = 600;

    /// <summary>The game clock that ends the mid game (25:00).</summary>
    private const int MidGameEndSeconds = 1500;

    /// <summary>
    /// The game clock from which keeping buyback gold becomes relevant in normal play (30:00) - the
    /// rendered note says to spend on items before this minute.
    /// </summary>
    private const int BuybackSavingFromSeconds = 1800;

    /// <summary>
    /// How long after a respawn the tail note stays recent enough to announce.
    /// </summary>
    private static readonly TimeSpan RespawnTail = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Returns null when there is nothing current to say: no snapshot, no match phase, or a
    /// snapshot past its freshness window. Callers should treat null as "inject no block this
    /// turn".
    /// </summary>
    public static string? Render(Dota2Snapshot? snap, DateTime nowUtc)
    {
        if (snap is null) return null;

        if (snap.Phase == Dota2Phase.PostGame)
        {
            // A finished match is kept by when its result was captured, not by payload age, so the
            // result block can outlive the feed going quiet. A PostGame snapshot with no capture
            // time is never rendered.
            if (snap.PostGameCapturedUtc is not { } captured || nowUtc - captured > Dota2MatchState.PostGameRetention)
                return null;
        }
        else if (nowUtc - snap.PayloadUtc > Dota2MatchState.StaleAfter)
        {
            // Every live phase is judged against the time of the last payload; once it is older
            // than StaleAfter the block is dropped, not shown with old numbers.
            return null;
        }

        var line = snap.Phase switch
        {
            Dota2Phase.NoMatch => null,
            Dota2Phase.Drafting => RenderDrafting(snap),
            Dota2Phase.PreGame => RenderPreGame(snap, nowUtc),
            Dota2Phase.Playing => RenderPlaying(snap, nowUtc),
            Dota2Phase.Dead => RenderDead(snap, nowUtc),
            Dota2Phase.PostGame => RenderPostGame(snap, nowUtc),
            _ => null,
        };
        // An empty phase line also suppresses the roster fact, so roster data alone never produces
        // a block.
        if (string.IsNullOrEmpty(line))
            return null;

        // The draft roster fact rides alongside the active block, not inside it.
        var rosterFact = RenderDraftRosterFact(snap);
        if (rosterFact is not null)
            line = line + "\n" + rosterFact;

        // The BEGIN/END frame marks where the injected data ends and the user's message begins;
        // the header tells the model the data is as of the send time.
        return "--- BEGIN LIVE DOTA 2 MATCH STATE (from the game's own Game State Integration feed; current as of when the user sent this message) ---\n" +
               line + "\n" +
               "--- END LIVE DOTA 2 MATCH STATE ---";
    }

    private static string RenderDrafting(Dota2Snapshot s)
    {
        // HeroName is dereferenced with ! only behind HeroLocked, so a locked hero is expected to
        // carry a name.
        var hero = s.HeroLocked
            ? "Your hero: " + HeroDisplayName(s.HeroName!) + " (locked in)."
            : "Your hero: not locked yet.";
        return "Phase: hero selection (draft in progress).\n" + hero;
    }

    private static string RenderPreGame(Dota2Snapshot s, DateTime nowUtc)
    {
        // Seconds since the payload arrived, so the horn countdown is aged to the moment of rendering.
        var elapsed = Math.Max(0, (int)(nowUtc - s.PayloadUtc).TotalSeconds);
        var hero = s.HeroLocked ? " Playing: " + HeroDisplayName(s.HeroName!) + "." : "";
        string phase;
        if (s.HornCountdownSeconds is { } horn)
        {
            // The countdown is clamped at zero; for example a 40s horn read 45s ago gives
            // remaining 0 and the "about to start" wording instead of a negative count.
            var remaining = Math.Max(0, horn - elapsed);
            phase = remaining > 0
                ? $"Phase: pre-game. The horn sounds in ~{remaining}s.{hero}"
                : "Phase: pre-game, about to start." + hero;
        }
        else
        {
            phase = "Phase: pre-game." + hero;
        }

        // Missing gold reads as 0 here, unlike the live stat lines, which print the raw value.
        var goldLine = $"Gold: {s.Gold ?? 0}. Items: {ItemsText(s.StartingItems)}.";
        return phase + "\n" + goldLine;
    }

    /// <summary>
    /// What the draft panel showed earlier this match: own team, own hero and role, allies with
    /// their roles, and the enemy heroes.
    /// </summary>
    private static string? RenderDraftRosterFact(Dota2Snapshot snap)
    {
        var hasAllies = snap.DraftAllies is { Count: > 0 };
        var hasEnemies = snap.DraftEnemies is { Count: > 0 };
        // No block when both draft lists are missing or empty; one present side is enough, and the
        // other reads "unknown".
        if (!hasAllies && !hasEnemies) return null;

        var own = Cap(snap.OwnTeamName);
        // The enemy side is named only for a recognised own team (case-insensitive); any other
        // value falls back to a generic phrase.
        var enemyName = string.Equals(snap.OwnTeamName, "radiant", StringComparison.OrdinalIgnoreCase) ? "Dire"
            : string.Equals(snap.OwnTeamName, "dire", StringComparison.OrdinalIgnoreCase) ? "Radiant"
            : "the enemy team";
        var you = snap.HeroLocked ? HeroDisplayName(snap.HeroName!) + (snap.MyRole is { } r ? " (" + r + ")" : "") : "an unconfirmed hero";
        var allies = hasAllies ? string.Join(", ", snap.DraftAllies!.Select(a => a.Role is { } ar ? $"{a.Hero} ({ar})" : a.Hero)) : "unknown";
        var enemies = hasEnemies ? string.Join(", ", snap.DraftEnemies!.Select(e => e.Hero)) : "unknown";

        return $"Draft roster (read earlier this match by the Dota 2 widget or a screenshot): You are on {own} playing {you}, " +
               $"allied with: {allies}. Opponents ({enemyName}): {enemies} " +
               $"(enemy roles not known).";
    }

    /// <summary>
    /// Maps a death record's killer player id to an enemy draft entry by its team-local slot
    /// position (id % 5). Null when no enemy panel data exists for the slot.
    /// </summary>
    private static string? ResolveKillerHero(Dota2Snapshot s, int killerId)
    {
        var enemies = s.DraftEnemies;
        if (enemies is not { Count: > 0 }) return null;
        // Assumes ids are laid out so that id % 5 gives the team-local slot; for example killer id
        // 7 maps to slot 2. A negative id gives a negative remainder and matches no slot.
        var localSlot = killerId % 5;
        return enemies.FirstOrDefault(e => e.SlotIndex == localSlot)?.Hero;
    }

    private static string RenderPlaying(Dota2Snapshot s, DateTime nowUtc)
    {
        var lines = new List<string>
        {
            $"Phase: {StageLabel(s.GameClockSeconds)} (clock {ClockText(s.GameClockSeconds)}{DaytimeSuffix(s.Daytime)}).",
        };
        lines.AddRange(StatLines(s));

        // The buyback line only in the late game, and never for demo or practice lobbies.
        if (Dota2ContextRenderer.Stage(s.GameClockSeconds) == MatchStage.Late && !Dota2MatchState.LooksLikeDemoMode(s))
            lines.Add(BuybackLine(s, standing: true));

        var tailNote = RespawnTailNote(s, nowUtc);
        if (tailNote is not null) lines.Add(tailNote);

        return string.Join("\n", lines);
    }

    private static string RenderDead(Dota2Snapshot s, DateTime nowUtc)
    {
        // Seconds since the payload arrived, so the respawn countdown is aged to the moment of rendering.
        var elapsed = Math.Max(0, (int)(nowUtc - s.PayloadUtc).TotalSeconds);
        var death = s.LatestDeath;
        // The live death counter wins; the death record's own number is used only when the counter
        // is missing, then 0.
        var deathNumber = s.Deaths ?? death?.DeathNumber ?? 0;
        var lines = new List<string>();

        if (s.RespawnSecondsLive is { } respawn)
        {
            var remaining = Math.Max(0, respawn - elapsed);
            lines.Add($"THE PLAYER IS DEAD (death #{deathNumber} this game). Respawning in ~{remaining}s.");
        }
        else
        {
            lines.Add($"THE PLAYER IS DEAD (death #{deathNumber} this game).");
        }

        // Only a death record with a killer slot gets a "Killed by" line; an unmatched slot still
        // says an enemy hero killed them.
        if (death?.KillerSlot is { } killerSlot)
        {
            var killer = ResolveKillerHero(s, killerSlot);
            lines.Add(killer is not null
                ? $"Killed by: {killer}."
                : "Killed by: an enemy hero.");
        }

        // While dead the buyback line is shown at any game stage, unlike the alive block, which
        // shows it only in the late game.
        if (!Dota2MatchState.LooksLikeDemoMode(s))
            lines.Add(BuybackLine(s, standing: false));
        lines.AddRange(StatLines(s));

        // This instruction is phrased conditionally so a different user question still takes
        // priority over the death review.
        lines.Add("If the user's message doesn't clearly ask about something else, treat this as a death-review moment: " +
                  "likely cause of death given their hero/items/the game stage, whether buying back would be justified, " +
                  "and what to do on respawn.");

        return string.Join("\n", lines);
    }

    /// <summary>
    /// The PostGame result block: the outcome for the user's team, the match duration and the
    /// user's final line.
    /// </summary>
    private static string RenderPostGame(Dota2Snapshot s, DateTime nowUtc)
    {
        var own = s.OwnTeamName;
        // Both names must be known to count as a win; a known winner with an unknown own team
        // renders as DEFEAT.
        var won = s.WinTeam is not null && own is not null
                  && string.Equals(s.WinTeam, own, StringComparison.OrdinalIgnoreCase);
        var result = s.WinTeam is null
            ? "ended"
            : won ? "VICTORY" : "DEFEAT";

        var header = s.WinTeam is not null
            ? $"The match ended: {result} - your team ({Cap(own)}) {(won ? "won" : "lost")}."
            : "The match ended.";
        if (s.PostGameDurationSeconds is { } d)
            header += " Duration " + ClockText(d) + ".";

        var lines = new List<string>
        {
            header,
            $"Your final line: {HeroDisplayName(s.HeroName!)}, level {s.Level}, KDA {s.Kills}/{s.Deaths}/{s.Assists}, " +
            $"last hits {s.LastHits}, GPM {s.Gpm}, XPM {s.Xpm}.",
        };
        // The age note appears only after a minute; TotalMinutes is truncated, so 119 seconds
        // reads as 1 minute.
        if (s.PostGameCapturedUtc is { } captured && nowUtc - captured > TimeSpan.FromSeconds(60))
            lines.Add($"(This result is from ~{(int)(nowUtc - captured).TotalMinutes} minute(s) ago.)");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The respawn-tail note: up to <see cref="RespawnTail"/> after the latest death's expected
    /// respawn, tell the model the respawn just happened. Null when there is no death record, the
    /// respawn has not happened yet, or the window has passed.
    /// </summary>
    private static string? RespawnTailNote(Dota2Snapshot s, DateTime nowUtc)
    {
        var death = s.LatestDeath;
        if (death is null) return null;
        // The respawn time is the death's wall clock plus its respawn duration, so the note does
        // not depend on later payloads.
        var respawnAt = death.WallClockUtc + TimeSpan.FromSeconds(death.RespawnSeconds);
        if (nowUtc < respawnAt) return null; // respawn not yet complete
        var sinceRespawn = nowUtc - respawnAt;
        // For example a 30s respawn from a death 100s ago gives sinceRespawn 70s, inside the 90s
        // window; at 121s ago it is past the window and returns null.
        if (sinceRespawn > RespawnTail) return null;
        return $"Note: the player died ~{(int)sinceRespawn.TotalSeconds}s ago (their {Ordinal(s.Deaths ?? death.DeathNumber)} death) and just respawned.";
    }

    // --- time-stage buckets (the clock is ground truth, so the bucket is mechanical) ---

    private enum MatchStage { Laning, Mid, Late }

    /// <summary>The stage buckets: laning 0-10:00 / mid 10:00-25:00 / late after.</summary>
    private static MatchStage Stage(int? gameClockSeconds) => gameClockSeconds is { } clock
        ? clock < LaningStageEndSeconds ? MatchStage.Laning
        : clock < MidGameEndSeconds ? MatchStage.Mid
        : MatchStage.Late
        : MatchStage.Laning; // a null clock reads as laning

    private static string StageLabel(int? gameClockSeconds) => Stage(gameClockSeconds) switch
    {
        MatchStage.Laning => "laning stage",
        MatchStage.Mid => "mid game",
        _ => "late game",
    };

    private static string ClockText(int? totalSeconds)
    {
        // A null or negative clock prints as 0:00; for example 605 seconds prints 10:05.
        var s = Math.Max(0, totalSeconds ?? 0);
        return $"{s / 60}:{s % 60:D2}";
    }

    private static string DaytimeSuffix(bool? daytime) =>
        daytime is null ? "" : daytime.Value ? ", day" : ", night";

    // --- shared stat helpers ---

    private static string Ordinal(int n)
    {
        var mod100 = n % 100;
        // 11, 12 and 13 take "th" despite their last digit, and so do 111 to 113.
        if (mod100 is >= 11 and <= 13) return $"{n}th";
        return (n % 10) switch { 1 => $"{n}st", 2 => $"{n}nd", 3 => $"{n}rd", _ => $"{n}th" };
    }

    private static IEnumerable<string> StatLines(Dota2Snapshot s)
    {
        // A max mana of exactly 0 means a manaless hero; a null max mana falls to the numeric
        // form.
        var manaText = s.MaxMana == 0 ? "no mana (this hero's spells don't use mana)"
            : $"mana {s.Mana}/{s.MaxMana}";

        // Demo Hero mode / practice lobby: the numbers are not a real match, so no match advice.
        var demo = Dota2MatchState.LooksLikeDemoMode(s);
        // The demo line goes first so the model reads the no-advice rule before the numbers it
        // qualifies.
        if (demo)
            yield return $"This looks like Dota 2's Demo Hero mode or a practice lobby, not a real match (level {s.Level} with {s.Gold} gold at {ClockText(s.GameClockSeconds)}): answer about the hero, its skills and items when " +
                  "asked, but give no match plan, lane, buyback or enemy advice - and none of this is the player's real record or their main hero.";

        yield return $"You: {HeroDisplayName(s.HeroName!)}, level {s.Level}, HP {s.Health}/{s.MaxHealth}, {manaText}. " +
                     $"Ultimate: {UltimateText(s)}.";
        yield return $"KDA {s.Kills}/{s.Deaths}/{s.Assists}, last hits {s.LastHits}, denies {s.Denies}, " +
                     $"GPM {s.Gpm}, XPM {s.Xpm}, gold on hand {s.Gold}." +
                     (demo ? "" : BuybackGoldNote(s));
        yield return ItemSlotsLine(s);
    }

    /// <summary>
    /// The item line: the main inventory plus the free slot count, then backpack, teleport slot and
    /// neutral item when present.
    /// </summary>
    private static string ItemSlotsLine(Dota2Snapshot s)
    {
        // An empty or missing main inventory prints "none".
        var line = new StringBuilder("Inventory (6 slots): " + ItemsText(s.Items));
        if (s.InventoryFreeSlots is { } free)
            line.Append(free switch { 1 => " - 1 slot free", 0 => " - full", _ => $" - {free} slots free" });
        line.Append('.');
        if (s.Backpack is { Count: > 0 })
            line.Append($" Backpack: {ItemsText(s.Backpack)}.");
        // The TP slot is named apart from the six main slots so the model does not count it as
        // inventory.
        if (s.TeleportItem is not null)
            line.Append($" TP slot (its own slot, not one of the 6): {ItemDisplayName(s.TeleportItem)}.");
        if (s.NeutralItem is not null)
            line.Append($" Neutral: {ItemDisplayName(s.NeutralItem)}.");
        return line.ToString();
    }

    /// <summary>
    /// Gold-to-keep for buyback - from the 30-minute mark: before it every gold point buys items;
    /// after it, keep buyback gold, with the concrete over/under-budget split when the cost is known.
    /// Silent when the game clock is unknown.
    /// </summary>
    private static string BuybackGoldNote(Dota2Snapshot s)
    {
        if (s.GameClockSeconds is not { } clock)
            return "";
        if (clock < BuybackSavingFromSeconds)
            return " Under 30 minutes: spend gold on items, not on saving for buyback.";
        // A missing or non-positive cost gives the generic saving advice and not a split built on
        // 0.
        var cost = s.BuybackCost ?? 0;
        var gold = s.Gold ?? 0;
        if (cost <= 0)
            return " Past 30 minutes: keep buyback gold before buying an item.";
        return gold < cost
            ? $" Past 30 minutes: save toward the {cost} buyback before buying the next item."
            : $" Past 30 minutes: keep {cost} for buyback, so {gold - cost} of this gold is free for items.";
    }

    private static string UltimateText(Dota2Snapshot s)
    {
        // Only an explicit level 0 means not learned; a null level falls through to the ready
        // state.
        if (s.UltimateLevel is 0)
            return "not learned yet";
        return s.UltimateReady switch
        {
            true => "ready",
            false => s.UltimateCooldownSeconds is { } cd
                ? $"on cooldown (~{cd}s)"
                : "ready but not enough mana",
            null => "unknown",
        };
    }

    /// <summary>
    /// The buyback line: cost and whether the user can afford it. "CAN afford" vs "CANNOT afford"
    /// lets the model's answer be a simple yes/no.
    /// </summary>
    private static string BuybackLine(Dota2Snapshot s, bool standing)
    {
        var cost = s.BuybackCost ?? 0;
        var gold = s.Gold ?? 0;
        // A known cooldown wins over an affordable bank.
        if ((s.BuybackCooldown ?? 0) > 0)
            return $"Your buyback: on cooldown (~{s.BuybackCooldown}s).";
        // A missing cost counts as 0, so an unknown cost always reads as affordable.
        return gold >= cost
            ? $"Your buyback: costs {cost} gold, you have {gold} - CAN afford."
            : $"Your buyback: costs {cost} gold, you have {gold} - CANNOT afford (short by {cost - gold}).";
    }

    /// <summary>
    /// Capitalises only the first character; null or empty becomes "unknown".
    /// </summary>
    private static string Cap(string? s) => string.IsNullOrEmpty(s) ? "unknown" : char.ToUpperInvariant(s[0]) + s[1..];

    private static string ItemsText(IReadOnlyList<string>? items)
    {
        if (items is not { Count: > 0 })
            return "none";
        var text = new StringBuilder();
        for (var i = 0; i < items.Count; i++)
        {
            if (i > 0) text.Append(", ");
            text.Append(ItemDisplayName(items[i]));
        }
        return text.ToString();
    }

    /// <summary>
    /// npc_dota_hero_* -> display name: a transformation plus a hand-maintained exception map for
    /// names the transformation gets wrong.
    /// </summary>
    public static string HeroDisplayName(string internalName)
    {
        if (string.IsNullOrEmpty(internalName))
            return "unknown hero";
        var shortName = internalName.StartsWith("npc_dota_hero_", StringComparison.OrdinalIgnoreCase)
            ? internalName["npc_dota_hero_".Length..]
            : internalName;
        // The map is looked up on the stripped name, case-insensitively; names absent from it are
        // title-cased from underscores.
        return HeroIrregulars.TryGetValue(shortName, out var irregular) ? irregular : TitleCaseFromUnderscore(shortName);
    }

    /// <summary>
    /// item_* -> display name: the exception map first, otherwise title case with lowercase joints.
    /// </summary>
    public static string ItemDisplayName(string internalName)
    {
        // Unlike HeroDisplayName there is no empty check; a null name is not guarded here.
        var shortName = internalName.StartsWith("item_", StringComparison.OrdinalIgnoreCase)
            ? internalName["item_".Length..]
            : internalName;
        return ItemIrregulars.TryGetValue(shortName, out var irregular)
            ? irregular
            : IrregularTitleCase(TitleCaseFromUnderscore(shortName));
    }

    private static readonly Dictionary<string, string> HeroIrregulars = new(StringComparer.OrdinalIgnoreCase)
    {
        ["nevermore"] = "Shadow Fiend",
        ["windrunner"] = "Windranger",
        ["zuus"] = "Zeus",
        ["wisp"] = "Io",
        ["magnataur"] = "Magnus",
        ["obsidian_destroyer"] = "Outworld Destroyer",
        ["shredder"] = "Timbersaw",
        ["treant"] = "Treant Protector",
        ["furion"] = "Nature's Prophet",
        ["skeleton_king"] = "Wraith King",
        ["queenofpain"] = "Queen of Pain",
        ["doom_bringer"] = "Doom",
        ["antimage"] = "Anti-Mage",
        ["abyssal_underlord"] = "Underlord",
        ["vengefulspirit"] = "Vengeful Spirit",
        ["rattletrap"] = "Clockwerk",
        ["necrolyte"] = "Necrophos",
        ["life_stealer"] = "Lifestealer",
        ["dragon_knight"] = "Dragon Knight",
        ["centaur"] = "Centaur Warrunner",
        ["shadow_shaman"] = "Shadow Shaman",
        ["witch_doctor"] = "Witch Doctor",
        ["night_stalker"] = "Night Stalker",
        ["ogre_magi"] = "Ogre Magi",
        ["crystal_maiden"] = "Crystal Maiden",
        ["skywrath_mage"] = "Skywrath Mage",
        ["winter_wyvern"] = "Winter Wyvern",
    };

    private static readonly Dictionary<string, string> ItemIrregulars = new(StringComparer.OrdinalIgnoreCase)
    {
        ["tpscroll"] = "Town Portal Scroll",
        ["travel_boots"] = "Boots of Travel",
        ["travel_boots_2"] = "Boots of Travel 2",
        ["boots"] = "Boots of Speed",
        ["greater_crit"] = "Daedalus",
        ["lesser_crit"] = "Crystalys",
        ["sphere"] = "Linken's Sphere",
        ["ultimate_scepter"] = "Aghanim's Scepter",
        ["ultimate_scepter_2"] = "Aghanim's Blessing",
        ["aghanims_shard"] = "Aghanim's Shard",
        ["blink"] = "Blink Dagger",
        ["cyclone"] = "Eul's Scepter of Divinity",
        ["bfury"] = "Battle Fury",
        ["manta"] = "Manta Style",
        ["basher"] = "Skull Basher",
        ["assault"] = "Assault Cuirass",
        ["sheepstick"] = "Scythe of Vyse",
        ["orchid"] = "Orchid Malevolence",
        ["skadi"] = "Eye of Skadi",
        ["rapier"] = "Divine Rapier",
        ["heart"] = "Heart of Tarrasque",
        ["pipe"] = "Pipe of Insight",
        ["heavens_halberd"] = "Heaven's Halberd",
        ["shivas_guard"] = "Shiva's Guard",
        ["revenants_brooch"] = "Revenant's Brooch",
        ["vladmir"] = "Vladmir's Offering",
        ["armlet"] = "Armlet of Mordiggian",
        ["invis_sword"] = "Shadow Blade",
        ["refresher"] = "Refresher Orb",
        ["ancient_janggo"] = "Drum of Endurance",
        ["gungir"] = "Gleipnir",
        ["ghost"] = "Ghost Scepter",
        ["gem"] = "Gem of True Sight",
        ["aegis"] = "Aegis of the Immortal",
        ["lifesteal"] = "Morbid Mask",
        ["ward_observer"] = "Observer Ward",
        ["ward_sentry"] = "Sentry Ward",
        ["ward_dispenser"] = "Observer and Sentry Wards",
        ["dust"] = "Dust of Appearance",
        ["flask"] = "Healing Salve",
        ["branches"] = "Iron Branch",
        ["boots_of_elves"] = "Band of Elvenskin",
        ["robe"] = "Robe of the Magi",
        ["gauntlets"] = "Gauntlets of Strength",
        ["slippers"] = "Slippers of Agility",
        ["mantle"] = "Mantle of Intelligence",
        ["sobi_mask"] = "Sage's Mask",
        ["eagle"] = "Eaglesong",
        ["relic"] = "Sacred Relic",
    };

    /// <summary>
    /// Title case with lowercase joints ("Pipe of Insight", not "Pipe Of Insight") for items missing
    /// from the irregulars map. The first word keeps its capital.
    /// </summary>
    private static string IrregularTitleCase(string s) =>
        string.Join(" ", s.Split(' ')
            .Select((token, i) => i > 0 && token is "Of" or "The" or "And" ? token.ToLowerInvariant() : token));

    /// <summary>
    /// Empty tokens are already dropped by RemoveEmptyEntries, so repeated underscores never give
    /// double spaces.
    /// </summary>
    private static string TitleCaseFromUnderscore(string s) =>
        string.Join(" ", s.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(token => token.Length == 0 ? token : char.ToUpperInvariant(token[0]) + token[1..]));
}
