using System;
using System.Linq;

namespace Lanvodex;

/// <summary>
/// Turns a <see cref="Dota2Snapshot"/> + feed health (+ last draft read time) into a plain-English
/// block for Lanvodex's prompt: proof she sees the live match, what she's told, and — just as important
/// — what she does NOT see and would have to ask for a screenshot about. Pure and deterministic,
/// no I/O; the caller supplies the clock (<paramref name="nowUtc"/>) and the feed age.
/// </summary>
public static class Dota2LiveContextExplainer
{
    /// <summary>Three-way feed health.</summary>
    public enum FeedHealth { Green, Amber, Grey }

    /// <summary>
    /// Green while the feed has spoken within the last <c>10s</c>; amber from <c>10s</c> through
    /// <c>60s</c>; grey beyond that or when there is no age at all (never spoken).
    /// </summary>
    public static FeedHealth Health(TimeSpan? feedAge)
    {
        if (feedAge is null)
            return FeedHealth.Grey;
        double s = feedAge.Value.TotalSeconds;
        // The bounds are 10s exclusive for green and 60s inclusive for amber, so exactly 60s is
        // still amber and 60.1s is grey.
        if (s < 10) return FeedHealth.Green;
        if (s <= 60) return FeedHealth.Amber;
        return FeedHealth.Grey;
    }

    /// <summary>
    /// The full block: a no-feed block (which overrides every phase) or the per-phase
    /// block for the current read, ending with the honest limits.
    /// </summary>
    public static string Build(
        Dota2Snapshot? snap,
        TimeSpan? feedAge,
        DateTime? lastDraftReadUtc,
        string? screenshotHotkey,
        DateTime nowUtc)
    {
        // Feed staleness is checked before the phase, so a stale snapshot is never described as
        // live; a grey feed returns the no-feed block whatever the phase.
        if (Health(feedAge) == FeedHealth.Grey)
            return NoFeed(feedAge);

        // A null snapshot falls to NoMatch, so every other arm has a non-null snap and the
        // null-forgiving operator holds.
        return (snap?.Phase ?? Dota2Phase.NoMatch) switch
        {
            Dota2Phase.NoMatch => Menu(feedAge),
            Dota2Phase.Drafting => Draft(snap!, lastDraftReadUtc, nowUtc),
            Dota2Phase.PostGame => PostGame(snap!),
            _ => InGame(snap!, feedAge, screenshotHotkey, nowUtc)
        };
    }

    /// <summary>
    /// The general-mode block: a plain statement that nothing live is in scope and the screen is
    /// only seen when the user sends a screenshot.
    /// </summary>
    public static string BuildGeneralMode(string? screenshotHotkey) =>
        "Nothing live right now — I see a game only while it's running, and your screen only when you send a screenshot.\n" +
        (string.IsNullOrEmpty(screenshotHotkey) ? "Send a screenshot and I'll take a look." : $"{screenshotHotkey} sends it.");

    private static string NoFeed(TimeSpan? feedAge) =>
        "I'm not receiving Dota's live feed right now, so I can't see your match — I only know what the widget reads from the draft screen when you click it.\n\n" +
        "The feed comes from Dota's Game State Integration, which WingHUD set up when it first saw Dota 2. If this stays grey during a match, restart Dota 2 once; if it's still grey, open Settings → Dota 2 → \"Check GSI setup\". " +
        $"(Last feed data: {LastFeedPhrase(feedAge)}.)";

    private static string Menu(TimeSpan? feedAge) =>
        "Dota is open but you're not in a match. In a draft, click the widget for a pick read; once the game starts I'll get your hero, level, items, gold, KDA and deaths live from Dota's feed. I never see your screen unless you send a screenshot.\n" +
        $"Feed: connected ✓ ({UpdatePhrase(feedAge)}).";

    private static string Draft(Dota2Snapshot s, DateTime? lastDraftReadUtc, DateTime nowUtc)
    {
        string readTime = lastDraftReadUtc is { } when ? $" (last read {SecondsAgo(nowUtc - when)})" : "";
        string side = SideLabel(s.OwnTeamName);
        string role = s.MyRole is { } r && side is { }
            ? $"you're {r} on {side}."
            : s.MyRole is { } r2
                ? $"you're playing {r2}."
                : side is { }
                    ? $"you're on {side}."
                    : "your role isn't read yet.";
        string allies = s.DraftAllies is { Count: > 0 } ? string.Join(", ", s.DraftAllies.Select(a => a.Hero)) : "none read yet";
        string enemies = s.DraftEnemies is { Count: > 0 } ? string.Join(", ", s.DraftEnemies.Select(e => e.Hero)) : "none read yet";
        // HeroLocked counts as one known hero unless it is explicitly false, so a null lock state
        // still takes a slot; e.g. 4 allies + 5 enemies + null lock gives 10 known and 0 unread.
        int heroesKnown = (s.DraftAllies?.Count ?? 0) + (s.DraftEnemies?.Count ?? 0) + (s.HeroLocked != false ? 1 : 0);
        // Clamped at zero because the allies, enemies and own-hero counts can together exceed the
        // ten draft slots.
        int unread = Math.Max(0, 10 - heroesKnown);
        return $"Draft, from the widget's last read{readTime}: {role} Allies: {allies}. Enemies: {enemies}. Slots still unread: {unread}.\n" +
            "Click the widget for a fresh read when more picks are in. From the feed I also know the match id and game mode — but not hovers, bans or chat.\n" +
            "Feed: connected ✓.";
    }

    private static string InGame(Dota2Snapshot s, TimeSpan? feedAge, string? screenshotHotkey, DateTime nowUtc)
    {
        var parts = new System.Collections.Generic.List<string> { $"you're {Dota2ContextRenderer.HeroDisplayName(s.HeroName)}" };
        if (s.Level is { } lvl) parts.Add($"level {lvl}");
        // KDA is shown once any one part is known, and missing parts print as 0, e.g. kills 3 with
        // deaths and assists unknown gives "3/0/0".
        if (s.Kills is not null || s.Deaths is not null || s.Assists is not null)
            parts.Add($"{s.Kills ?? 0}/{s.Deaths ?? 0}/{s.Assists ?? 0}");
        if (s.Gold is { } gold) parts.Add($"{gold} gold ({BuybackPhrase(s)})");
        if (s.Items is { Count: > 0 })
            parts.Add("items " + string.Join(", ", s.Items.Select(Dota2ContextRenderer.ItemDisplayName)));

        string state = s.Phase == Dota2Phase.Dead
            ? $" {DeadPhrase(s, nowUtc)}"
            : " Alive.";
        string live = $"Live from Dota's feed ({UpdatePhrase(feedAge)}): {string.Join(", ", parts)}.{state}";

        string draft = "";
        if (s.DraftAllies is { Count: > 0 } || s.DraftEnemies is { Count: > 0 })
        {
            string allies = s.DraftAllies is { Count: > 0 } ? string.Join(", ", s.DraftAllies.Select(a => a.Hero)) : "not read";
            string enemies = s.DraftEnemies is { Count: > 0 } ? string.Join(", ", s.DraftEnemies.Select(e => e.Hero)) : "not read";
            draft = $"\nFrom the draft read: allies {allies}; enemies {enemies}.";
        }

        string asks = string.IsNullOrEmpty(screenshotHotkey) ? "send a screenshot" : $"send a screenshot ({screenshotHotkey})";
        string limits = $"\nI don't see the map, enemy items, positions or cooldowns — {asks} when that matters, or just ask what to do and I'll work from this.";
        return live + draft + limits;
    }

    private static string PostGame(Dota2Snapshot s)
    {
        string result = ResultWord(s);
        string role = s.MyRole is { } r ? $" ({r})" : "";
        // Parts read like "4/2/9, 600 GPM / 700 XPM, 39 min".
        var parts = new System.Collections.Generic.List<string>();
        if (s.Kills is not null || s.Deaths is not null || s.Assists is not null)
            parts.Add($"{s.Kills ?? 0}/{s.Deaths ?? 0}/{s.Assists ?? 0}");
        // GPM and XPM are only printed as a pair; if either is missing, both are left out.
        if (s.Gpm is { } gpm && s.Xpm is { } xpm)
            parts.Add($"{gpm} GPM / {xpm} XPM");
        if (s.PostGameDurationSeconds is { } d)
            parts.Add($"{d / 60} min");
        string stats = parts.Count > 0 ? ", " + string.Join(", ", parts) : "";
        // The profile is saved only when a role was read, because the role comes from a widget
        // read during the draft.
        string tracked = s.MyRole is { }
            ? "Saving this match to your Dota profile so future draft advice counts it."
            : "I didn't catch your role this game (the widget wasn't clicked during the draft), so this match won't be added to your role profile — Steam sync can backfill it.";
        return $"Match over: {result} as {Dota2ContextRenderer.HeroDisplayName(s.HeroName)}{role}{stats}. {tracked}\n" +
            "I don't see the scoreboard or other players' stats.";
    }

    /// <summary>Result word from the winning team against the player's own side.</summary>
    private static string ResultWord(Dota2Snapshot s)
    {
        if (s.WinTeam is null || s.OwnTeamName is null)
            return "match ended";
        // Team names are compared ignoring case, so "radiant" and "Radiant" count as the same
        // side.
        return string.Equals(s.WinTeam, s.OwnTeamName, StringComparison.OrdinalIgnoreCase) ? "Won" : "Lost";
    }

    /// <summary>Title-case <see cref="Dota2Snapshot.OwnTeamName"/> for prose ("Radiant"/"Dire");
    /// null when the side is unknown.</summary>
    private static string? SideLabel(string? ownTeamName) =>
        string.Equals(ownTeamName, "radiant", StringComparison.OrdinalIgnoreCase) ? "Radiant"
        : string.Equals(ownTeamName, "dire", StringComparison.OrdinalIgnoreCase) ? "Dire"
        : null;

    private static string BuybackPhrase(Dota2Snapshot s)
    {
        // An active cooldown takes precedence over affordability, so gold is not compared while
        // buyback is unavailable.
        if (s.BuybackCooldown is > 0)
            return $"buyback on cooldown ~{s.BuybackCooldown}s";
        int cost = s.BuybackCost ?? 0;
        int gold = s.Gold ?? 0;
        // A missing or non-positive cost means buyback can't be judged, so it is not reported as
        // affordable.
        if (cost <= 0)
            return "buyback n/a";
        return gold >= cost ? "can buy back" : "can't afford buyback";
    }

    private static string DeadPhrase(Dota2Snapshot s, DateTime nowUtc)
    {
        if (s.RespawnSecondsLive is { } live)
        {
            // The respawn timer was read at PayloadUtc, so the time since then is subtracted; a
            // clock earlier than the payload counts as zero elapsed. Example: 30s live, read 12s
            // ago, prints "respawn in 18s".
            int elapsed = Math.Max(0, (int)(nowUtc - s.PayloadUtc).TotalSeconds);
            // Clamped so a payload older than the timer shows 0s rather than a negative wait.
            return $"Dead — respawn in {Math.Max(0, live - elapsed)}s.";
        }

        return "Dead.";
    }

    private static string UpdatePhrase(TimeSpan? feedAge)
    {
        if (feedAge is not { } age) return "no update yet";
        int secs = (int)Math.Max(0, age.TotalSeconds);
        // Ages up to one second, including negatives clamped to zero, read as "just now" so that
        // clock jitter never shows "-1 s".
        if (secs <= 1) return "updated just now";
        return $"updated {secs} s ago";
    }

    /// <summary>Rough age phrase for seconds/minutes ("47 s ago", "3 min ago").</summary>
    private static string SecondsAgo(TimeSpan age)
    {
        int secs = (int)Math.Max(0, age.TotalSeconds);
        if (secs <= 1) return "just now";
        // Below 90 seconds the age is given in seconds; from 90 on it is rounded to minutes, so
        // 90s reads "2 min ago".
        if (secs < 90) return $"{secs} s ago";
        return $"{(int)Math.Round(age.TotalMinutes)} min ago";
    }

    /// <summary>Rough age phrase for no-feed lines ("4 min ago"), or "never" when there was no age.</summary>
    private static string LastFeedPhrase(TimeSpan? feedAge)
    {
        if (feedAge is not { } age) return "never";
        // The age is rounded to the nearest minute, so anything under 30s gives 0 and reads "under
        // a minute ago".
        int mins = (int)Math.Round(age.TotalMinutes);
        return mins <= 0 ? "under a minute ago" : $"{mins} min ago";
    }
}
