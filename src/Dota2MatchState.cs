/*
 * Tracks the live state of one Dota 2 match from game state integration payloads and keeps a JSON
 * file per match on disk. Update takes each payload, picks or creates the PerMatchState for its
 * match ID (restored from that match's file when one exists), applies the payload, and publishes a
 * new Dota2Snapshot with a volatile write that Snapshot reads without a lock. A role can arrive
 * before its match, through RecordRoleForNextMatch or through RecordDraftRoster with an unkeyed
 * ID, and is carried into the next qualifying match. Writers of the shared fields take StateLock.
 * File writes run later on the thread pool under PersistLock and are ordered by a per-match
 * version counter, and MatchReadyForProfileMerge is raised outside the lock whenever an ended
 * match with a role is written.
 */
using System.Text.Json;

namespace Lanvodex;

/// <summary>
/// Live, per-match Dota 2 state, fed by game state integration (GSI) payloads.
///
/// _current is the match currently being received. Every update publishes a new
/// immutable Dota2Snapshot through a single volatile pointer swap. Writers
/// (Update/Reset/RecordDraftRoster) serialize on StateLock.
/// </summary>
public static class Dota2MatchState
{
    /// <summary>Age after which a snapshot counts as stale.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(30);

    /// <summary>How long the post-game state is kept.</summary>
    public static readonly TimeSpan PostGameRetention = TimeSpan.FromMinutes(15);

    /// <summary>True while the map is loading: payloads are already arriving,
    /// but the hero is not in the world yet.</summary>
    public static bool IsLoadingScreen(Dota2Snapshot snap)
        => snap.RawGameState is "DOTA_GAMERULES_STATE_TEAM_SHOWCASE"
                or "DOTA_GAMERULES_STATE_WAIT_FOR_MAP_TO_LOAD"
           || (snap.RawGameState == "DOTA_GAMERULES_STATE_PRE_GAME" && !snap.HeroOnMap);

    /// <summary>
    /// True only for the wait-for-players state, which BuildSnapshot maps to the Drafting phase
    /// rather than PreGame.
    /// </summary>
    public static bool IsWaitingForPlayers(Dota2Snapshot snap)
        => snap.RawGameState == "DOTA_GAMERULES_STATE_WAIT_FOR_PLAYERS_TO_LOAD";

    /// <summary>Demo mode starts with 99999 gold, or with level 25 early in the game.</summary>
    public static bool LooksLikeDemoMode(Dota2Snapshot snap)
        => snap.Gold >= 99_999 || (snap.Level >= 25 && snap.GameClockSeconds is { } t && t < 300);

    /// <summary>
    /// Guards _current, the writes to _snapshot, the pending and next-match role fields, and
    /// _lastPlayingPayloadUtc. CreatePerMatchState takes PersistLock while StateLock is held. The
    /// background writer takes only PersistLock, so the two locks are never taken in the opposite
    /// order.
    /// </summary>
    private static readonly object StateLock = new();
    /// <summary>
    /// Only one match is held at a time. A payload or roster for a different match ID replaces it,
    /// and the replacement may be restored from that match's file.
    /// </summary>
    private static PerMatchState? _current;
    /// <summary>
    /// Written only through Volatile.Write, under StateLock, and read only through Volatile.Read in
    /// Snapshot.
    /// </summary>
    private static Dota2Snapshot? _snapshot;

    /// <summary>Maximum clock distance between an own death and its kill event.</summary>
    private const int KillerCorrelationWindowSeconds = 5;
    /// <summary>
    /// Number of recent kill-event IDs each PerMatchState remembers to drop repeats. When the 65th
    /// distinct ID arrives, the oldest one is forgotten.
    /// </summary>
    private const int SeenKillEventCapacity = 64;

    /// <summary>Current snapshot, or null before the first relevant payload. A single volatile
    /// read instead of a lock: the writer publishes a new immutable Dota2Snapshot per update.</summary>
    public static Dota2Snapshot? Snapshot() => System.Threading.Volatile.Read(ref _snapshot);

    /// <summary>Position 1–5 for a role name; null when unknown.</summary>
    public static int? RoleToPosition(string? role) => role switch
    {
        "Safe Lane" => 1,
        "Mid Lane" => 2,
        "Off Lane" => 3,
        "Support" => 4,
        "Hard Support" => 5,
        _ => null,
    };

    /// <summary>Time of the last payload; a gap longer than GsiGapWipe drops leftover
    /// pending role state and an unkeyed ("0") match.</summary>
    private static DateTime _lastPlayingPayloadUtc = DateTime.MinValue;
    /// <summary>
    /// Checked at the start of Update against _lastPlayingPayloadUtc. Only pending role state and
    /// an unkeyed match are dropped; a match with a real ID survives any gap.
    /// </summary>
    private static readonly TimeSpan GsiGapWipe = TimeSpan.FromMinutes(2);

    /// <summary>How long a role stated before a match waits to be applied to the next match.</summary>
    internal static readonly TimeSpan NextMatchRoleLifetime = TimeSpan.FromMinutes(30);

    /// <summary>True when GSI shows a real match ID (not empty and not "0").</summary>
    private static bool IsRealMatchId(string? matchId)
        => !string.IsNullOrEmpty(matchId) && matchId != "0";

    /// <summary>Serializes writes of the per-match files.</summary>
    private static readonly object PersistLock = new();

    /// <summary>
    /// Recomputed on every access, so a change of UserScope.CurrentUserId moves later reads and
    /// writes to that user's folder. "_no_user" is used while no user ID is set.
    /// </summary>
    private static string MatchesDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WingHUD", "chats", UserScope.CurrentUserId ?? "_no_user",
        "Dota 2", "matches");

    private static string DraftRosterFilePath(string matchId)
    {
        // Both paths are made absolute first, so the comparison below sees the resolved location
        // even when matchId contains ".." or separators.
        var baseDir = Path.GetFullPath(MatchesDir);
        var path = Path.GetFullPath(Path.Combine(baseDir, matchId + ".json"));
        // GetDirectoryName returns no trailing separator, so the base is trimmed the same way
        // before the case-insensitive compare. An ID that resolves outside the matches folder
        // throws, and both callers catch the throw inside their try blocks.
        if (!string.Equals(Path.GetDirectoryName(path), Path.TrimEndingDirectorySeparator(baseDir),
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Match id does not name a file in the matches folder.", nameof(matchId));
        return path;
    }

    /// <summary>Role recorded while no real match ID was known; applied when the first
    /// real match ID arrives.</summary>
    private static string? _pendingRoleBeforeRealMatch;
    /// <summary>
    /// Source label paired with the pending role; the code sets it to "draft" or "stated", and it
    /// may be null when a caller passes null.
    /// </summary>
    private static string? _pendingRoleSourceBeforeRealMatch;

    /// <summary>Role announced for the next match. _nextMatchRoleSaidDuring holds the match ID
    /// current at announce time, so that same match is not taken as the next one.</summary>
    private static string? _nextMatchRole;
    private static DateTime _nextMatchRoleUtc;
    /// <summary>
    /// Null when the role was announced with no match held. In that case the next match of any ID,
    /// "0" included, takes the role.
    /// </summary>
    private static string? _nextMatchRoleSaidDuring;

    /// <summary>
    /// Overwrites any earlier announcement. Update applies the role only when it switches to a new
    /// match within NextMatchRoleLifetime of saidUtc, and never to the match that was current when
    /// the role was said.
    /// </summary>
    public static void RecordRoleForNextMatch(string role, DateTime? saidUtc = null)
    {
        lock (StateLock)
        {
            _nextMatchRole = role;
            _nextMatchRoleUtc = saidUtc ?? DateTime.UtcNow;
            _nextMatchRoleSaidDuring = _current?.MatchId;
        }
    }

    /// <summary>Last match ID written + its version — stops older writes from
    /// overwriting newer ones.</summary>
    private static string? _lastWrittenMatchId;
    /// <summary>
    /// Read and written under PersistLock. Neither field is cleared by Reset, so a match seen again
    /// after Reset keeps counting its versions from here.
    /// </summary>
    private static int _lastWrittenVersion;

    /// <summary>Raised when an ended match with a known role is persisted, carrying the
    /// end snapshot. Handlers run on the caller's thread and own their exception safety.</summary>
    public static event Action<Dota2Snapshot>? MatchReadyForProfileMerge;

    /// <summary>
    /// Clears _nextMatchRole but leaves its time and match fields. Update checks the role for null
    /// first, so those leftovers are never read. Persist bookkeeping and files on disk are left
    /// untouched.
    /// </summary>
    public static void Reset()
    {
        lock (StateLock)
        {
            _current = null;
            System.Threading.Volatile.Write(ref _snapshot, null);
            _pendingRoleBeforeRealMatch = null;
            _pendingRoleSourceBeforeRealMatch = null;
            _nextMatchRole = null;
            _lastPlayingPayloadUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// A payload without "map", or without a numeric player.player_slot, is ignored completely and
    /// does not even refresh the gap timer. Everything the file write needs is copied into locals
    /// under StateLock, so the disk work and the event run after the lock is released.
    /// </summary>
    public static void Update(JsonElement root)
    {
        var now = DateTime.UtcNow;
        if (!root.TryGetProperty("map", out var map)) return;
        var matchIdStr = map.TryGetProperty("matchid", out var mid) ? mid.GetString() : null;
        var isRealMatchId = IsRealMatchId(matchIdStr);
        // Without a real match ID everything is kept under "0".
        var matchId = isRealMatchId ? matchIdStr! : "0";

        if (!root.TryGetProperty("player", out var player)
            || !player.TryGetProperty("player_slot", out var playerSlot)
            || playerSlot.ValueKind != JsonValueKind.Number)
            return;

        // Stays null unless this payload changes the hero or the persisted match state of a keyed
        // match. A null here skips the file write after the lock.
        string? persistMatchId = null;
        string? ownTeamName = null, myRole = null, myRoleSource = null, heroName = null, matchState = null;
        string? winner = null;
        int? radiantScore = null, direScore = null, durationSeconds = null;
        int? kills = null, deaths = null, assists = null, gpm = null, xpm = null;
        string? accountId = null;
        int persistVersion = 0;
        IReadOnlyList<Dota2AllyEntry>? allies = null;
        IReadOnlyList<Dota2EnemyEntry>? enemies = null;
        Dota2Snapshot? readySnapshot = null;

        lock (StateLock)
        {
            // MinValue means no payload since start-up or Reset, so no wipe happens. Example: last
            // payload at 10:00:00 and the next at 10:02:30 gives a gap of 2.5 minutes, which
            // exceeds 2 minutes, so the wipe runs.
            if (_lastPlayingPayloadUtc != DateTime.MinValue
                && now - _lastPlayingPayloadUtc > GsiGapWipe)
            {
                // No payload for a while: the previous round is over, drop pending role
                // state and a leftover unkeyed match.
                _pendingRoleBeforeRealMatch = null;
                _pendingRoleSourceBeforeRealMatch = null;
                if (_current?.MatchId == "0")
                    _current = null;
            }
            _lastPlayingPayloadUtc = now;

            var previousMatchId = _current?.MatchId;
            // Also taken when the ID moves from "0" to a real one. The unkeyed state is replaced,
            // and only the pending role below carries over into the new match.
            if (_current is null || _current.MatchId != matchId)
            {
                _current = CreatePerMatchState(matchId);

                // Runs only on the step from the unkeyed match to a real ID. A role restored from
                // the match file wins over the pending one. The pending fields are cleared either
                // way, so they apply to at most one match.
                if (previousMatchId == "0" && isRealMatchId)
                {
                    if (_current.MyRole is null && _pendingRoleBeforeRealMatch is not null)
                    {
                        _current.MyRole = _pendingRoleBeforeRealMatch;
                        _current.MyRoleSource = _pendingRoleSourceBeforeRealMatch ?? "draft";
                    }
                    _pendingRoleBeforeRealMatch = null;
                    _pendingRoleSourceBeforeRealMatch = null;
                }

                // An announced role older than 30 minutes is discarded at the first match switch.
                // A role said during this same match is kept for a later one.
                if (_nextMatchRole is not null)
                {
                    if (now - _nextMatchRoleUtc > NextMatchRoleLifetime)
                    {
                        _nextMatchRole = null;
                    }
                    else if (matchId != _nextMatchRoleSaidDuring)
                    {
                        // A role already restored from the match file is not overwritten by the
                        // announced one.
                        if (_current.MyRole is null)
                        {
                            _current.MyRole = _nextMatchRole;
                            _current.MyRoleSource = "stated";
                        }
                        // When the new match is still unkeyed, the role is also parked as pending.
                        // The step at the branch above then carries it into the state created once
                        // the real ID arrives.
                        if (!isRealMatchId)
                        {
                            _pendingRoleBeforeRealMatch = _nextMatchRole;
                            _pendingRoleSourceBeforeRealMatch = "stated";
                        }
                        _nextMatchRole = null;
                    }
                }
            }
            // Runs on every payload, whether or not the match changed, and mutates _current in
            // place under the lock.
            _current.Apply(root, map, player, now);

            var snap = _current.BuildSnapshot(now);
            // Published before the persist decision, so readers see the new payload even when no
            // file is written.
            System.Threading.Volatile.Write(ref _snapshot, snap);

            // Yields null for NoMatch, and a null never counts as a state change.
            var persistState = snap is not null ? ToPersistedMatchState(snap.Phase) : null;
            // Comparing against the last written values means a file is written only when the hero
            // or the persisted state differs from the previous write, not on every payload.
            var heroChanged = _current.HeroName is not null && _current.HeroName != _current.LastPersistedHeroName;
            var stateChanged = persistState is not null && persistState != _current.LastPersistedMatchState;

            if (isRealMatchId && (heroChanged || stateChanged))
            {
                persistMatchId = matchId;
                ownTeamName = _current.OwnTeamName;
                myRole = _current.MyRole;
                myRoleSource = _current.MyRoleSource;
                heroName = _current.HeroName;
                // When only the hero changed and the phase maps to null, the file keeps the last
                // written state.
                matchState = persistState ?? _current.LastPersistedMatchState;
                allies = _current.DraftAllies ?? [];
                enemies = _current.DraftEnemies ?? [];
                radiantScore = _current.RadiantScore;
                direScore = _current.DireScore;
                // Winner, duration, stats and account are written only once the match has ended;
                // earlier writes store null for them.
                winner = matchState == "ended" ? _current.WinTeam : null;
                durationSeconds = matchState == "ended" ? _current.GameClockSeconds : null;
                kills = matchState == "ended" ? _current.Kills : null;
                deaths = matchState == "ended" ? _current.Deaths : null;
                assists = matchState == "ended" ? _current.Assists : null;
                gpm = matchState == "ended" ? _current.Gpm : null;
                xpm = matchState == "ended" ? _current.Xpm : null;
                // The player's Steam account id, so match history can be tied to the profile.
                accountId = matchState == "ended" ? _current.AccountId : null;
                // Incremented under StateLock, so versions follow the order in which writes were
                // decided even though the tasks may run in any order.
                persistVersion = ++_current.PersistVersion;

                _current.LastPersistedHeroName = heroName;
                if (persistState is not null) _current.LastPersistedMatchState = persistState;

                // Needs a role; an ended match without a role is persisted but does not raise the
                // event.
                if (matchState == "ended" && myRole is not null && snap is not null)
                    readySnapshot = snap;
            }
        }

        if (persistMatchId is not null)
            PersistDraftRoster(persistMatchId, ownTeamName, myRole, allies!, enemies!, heroName, matchState,
                radiantScore, direScore, winner, durationSeconds, kills, deaths, assists,
                gpm, xpm, accountId, persistVersion, myRoleSource);

        // Raised after the write has been queued, not after it finishes, and on the thread that
        // called Update.
        if (readySnapshot is not null)
            MatchReadyForProfileMerge?.Invoke(readySnapshot);
    }

    /// <summary>Maps the phase to the match state written into the match file.</summary>
    private static string? ToPersistedMatchState(Dota2Phase phase) => phase switch
    {
        Dota2Phase.Drafting => "drafting",
        Dota2Phase.PreGame or Dota2Phase.Playing or Dota2Phase.Dead => "started",
        Dota2Phase.PostGame => "ended",
        _ => null,
    };

    /// <summary>Records the own role and the known allies/enemies of a match, merged into the
    /// current match state, and persists the match file. Without a real match ID only the role
    /// is kept until a real match ID arrives.</summary>
    public static void RecordDraftRoster(string matchId, string? myRole,
        IReadOnlyList<Dota2AllyEntry> allies, IReadOnlyList<Dota2EnemyEntry> enemies,
        string myRoleSource = "draft")
    {
        // This branch writes the pending fields under StateLock, as the other writers of these
        // fields do, so the role and its source stay a pair.
        if (!IsRealMatchId(matchId))
        {
            // An unkeyed roster keeps only the role, replacing any earlier pending one. Allies and
            // enemies are dropped, and a null role changes nothing.
            if (myRole is not null)
                lock (StateLock)
                {
                    _pendingRoleBeforeRealMatch = myRole;
                    _pendingRoleSourceBeforeRealMatch = myRoleSource;
                }
            return;
        }
        // Nothing to merge, so neither the state nor the file is touched.
        if (myRole is null && allies.Count == 0 && enemies.Count == 0) return;

        string? ownTeamName, role, roleSource, heroName, matchState, winner, accountId;
        int? radiantScore, direScore, durationSeconds, kills, deaths, assists, gpm, xpm;
        int persistVersion;
        IReadOnlyList<Dota2AllyEntry> mergedAllies;
        IReadOnlyList<Dota2EnemyEntry> mergedEnemies;
        Dota2Snapshot? readySnapshot = null;

        lock (StateLock)
        {
            // Switches _current to this match, possibly restored from its file, even while Update
            // has been tracking a different match.
            if (_current is null || _current.MatchId != matchId)
                _current = CreatePerMatchState(matchId);

            // Unlike the next-match path in Update, a role passed here overwrites any role already
            // known.
            if (myRole is not null)
            {
                _current.MyRole = myRole;
                _current.MyRoleSource = myRoleSource;
            }
            // Cap 4 because allies exclude the player's own hero. A freshly read entry keeps its
            // own role and slot and takes the known ones only where its own are null.
            if (allies.Count > 0)
                _current.DraftAllies = MergeRoster(_current.DraftAllies, allies, 4,
                    (read, known) => read with { Role = read.Role ?? known.Role, SlotIndex = read.SlotIndex ?? known.SlotIndex },
                    a => a.Hero);
            // Enemies are capped at five, and a freshly read entry takes a known slot only where
            // its own is null.
            if (enemies.Count > 0)
                _current.DraftEnemies = MergeRoster(_current.DraftEnemies, enemies, 5,
                    (read, known) => read with { SlotIndex = read.SlotIndex ?? known.SlotIndex },
                    e => e.Hero);

            // Republished so readers see the merged roster at once, without waiting for the next
            // payload.
            var snap = _current.BuildSnapshot(DateTime.UtcNow);
            System.Threading.Volatile.Write(ref _snapshot, snap);

            ownTeamName = _current.OwnTeamName;
            role = _current.MyRole;
            roleSource = _current.MyRoleSource;
            heroName = _current.HeroName;
            // Falls back to the last persisted state when the phase maps to null, for example a
            // roster recorded before any payload set GameState.
            matchState = (snap is not null ? ToPersistedMatchState(snap.Phase) : null)
                         ?? _current.LastPersistedMatchState;
            mergedAllies = _current.DraftAllies ?? [];
            mergedEnemies = _current.DraftEnemies ?? [];
            radiantScore = _current.RadiantScore;
            direScore = _current.DireScore;
            winner = matchState == "ended" ? _current.WinTeam : null;
            durationSeconds = matchState == "ended" ? _current.GameClockSeconds : null;
            kills = matchState == "ended" ? _current.Kills : null;
            deaths = matchState == "ended" ? _current.Deaths : null;
            assists = matchState == "ended" ? _current.Assists : null;
            gpm = matchState == "ended" ? _current.Gpm : null;
            xpm = matchState == "ended" ? _current.Xpm : null;
            accountId = matchState == "ended" ? _current.AccountId : null;
            // Every call that reaches here writes the file, unlike Update, which writes only on a
            // hero or state change.
            persistVersion = ++_current.PersistVersion;

            _current.LastPersistedHeroName = heroName;
            if (matchState is not null) _current.LastPersistedMatchState = matchState;

            // Because of the unconditional write above, each roster update after the match has
            // ended raises the event again.
            if (matchState == "ended" && role is not null && snap is not null)
                readySnapshot = snap;
        }

        PersistDraftRoster(matchId, ownTeamName, role, mergedAllies, mergedEnemies, heroName, matchState,
            radiantScore, direScore, winner, durationSeconds, kills, deaths, assists,
            gpm, xpm, accountId, persistVersion, roleSource);

        if (readySnapshot is not null)
            MatchReadyForProfileMerge?.Invoke(readySnapshot);
    }

    /// <summary>Adds a stated role and the heroes of both teams (display names) to the current
    /// match, if it is the given match. Heroes already known are not added twice.</summary>
    public static void RecordMatchFacts(string matchId, string? statedRole,
        IReadOnlyList<string>? radiant, IReadOnlyList<string>? dire)
    {
        // Reads the published snapshot without a lock. Facts for any match other than the one in
        // that snapshot are ignored.
        var snap = Snapshot();
        if (snap is null || snap.MatchId != matchId) return;

        // Only the role can be parked while the ID is unkeyed, and it is labelled "stated".
        if (!IsRealMatchId(matchId))
        {
            if (statedRole is not null)
                RecordDraftRoster(matchId, statedRole, [], [], "stated");
            return;
        }

        // Starts from the roster already known, so the counts below measure what this call adds.
        var allies = new List<Dota2AllyEntry>(snap.DraftAllies ?? []);
        var enemies = new List<Dota2EnemyEntry>(snap.DraftEnemies ?? []);
        var countBefore = allies.Count + enemies.Count;

        // When the own team is unknown or not radiant/dire, no heroes are added and only a stated
        // role can lead to a write.
        var side = (snap.OwnTeamName ?? "").ToLowerInvariant();
        if (side is "radiant" or "dire")
        {
            var ownHeroes = side == "radiant" ? radiant : dire;
            var otherHeroes = side == "radiant" ? dire : radiant;
            // The own hero is turned into a display name so that it compares equal to the names
            // passed in and is left out of the allies.
            var myHero = snap.HeroName is not null ? Dota2ContextRenderer.HeroDisplayName(snap.HeroName) : null;

            foreach (var hero in ownHeroes ?? [])
            {
                // New allies stop at four and new enemies at five. Names are matched
                // case-insensitively, so a hero already listed is not added again.
                if (allies.Count < 4
                    && !string.Equals(hero, myHero, StringComparison.OrdinalIgnoreCase)
                    && !allies.Any(a => string.Equals(a.Hero, hero, StringComparison.OrdinalIgnoreCase)))
                    allies.Add(new Dota2AllyEntry(hero, null, null));
            }
            foreach (var hero in otherHeroes ?? [])
            {
                if (enemies.Count < 5
                    && !enemies.Any(e => string.Equals(e.Hero, hero, StringComparison.OrdinalIgnoreCase)))
                    enemies.Add(new Dota2EnemyEntry(hero, null));
            }
        }

        // Example: two allies and three enemies before, plus one new enemy, gives 6 > 5, so the
        // roster grew.
        var rosterGrew = allies.Count + enemies.Count > countBefore;
        if (statedRole is null && !rosterGrew) return;

        // The lists are passed only when they grew. Otherwise empty lists leave the roster as it
        // is in RecordDraftRoster, and the source is "stated" whenever a role was given.
        RecordDraftRoster(matchId, statedRole,
            rosterGrew ? allies : [],
            rosterGrew ? enemies : [],
            statedRole is not null ? "stated" : "draft");
    }

    /// <summary>Merges a freshly read roster with the known one: read entries come first (filled
    /// from the known entry of the same hero), then known entries not read again, capped.</summary>
    internal static IReadOnlyList<T> MergeRoster<T>(IReadOnlyList<T>? known, IReadOnlyList<T> read, int cap,
        Func<T, T, T> fillFrom, Func<T, string> hero) where T : class
    {
        // Example with cap 4: known [A with role Mid, B] and read [C, a] give [C, a with role Mid
        // filled in, B]. When entries overflow the cap, read entries are kept before known ones.
        var merged = new List<T>();
        foreach (var r in read)
        {
            // A hero read twice keeps only its first entry.
            if (merged.Any(m => string.Equals(hero(m), hero(r), StringComparison.OrdinalIgnoreCase)))
                continue;
            // Hero names are matched case-insensitively, and fillFrom decides which fields of the
            // known entry carry over.
            var knownEntry = known?.FirstOrDefault(k => string.Equals(hero(k), hero(r), StringComparison.OrdinalIgnoreCase));
            merged.Add(knownEntry is not null ? fillFrom(r, knownEntry) : r);
        }
        // Known heroes not read again are kept, in their known order, after the read ones.
        foreach (var k in known ?? [])
        {
            if (!merged.Any(m => string.Equals(hero(m), hero(k), StringComparison.OrdinalIgnoreCase)))
                merged.Add(k);
        }
        return merged.Count <= cap ? merged : merged.Take(cap).ToList();
    }

    private static PerMatchState CreatePerMatchState(string matchId)
    {
        // Called with StateLock held; PersistLock is nested inside it here.
        var state = new PerMatchState(matchId);
        // A match met again (after a reset or an unkeyed payload) goes on from its last written
        // version, so its new writes are not taken for stale ones.
        lock (PersistLock) if (matchId == _lastWrittenMatchId) state.PersistVersion = _lastWrittenVersion;
        // Reads the file synchronously under StateLock. A missing, unreadable or mismatched file
        // leaves a fresh state.
        var restored = TryLoadPersistedRoster(matchId);
        if (restored is { } r)
        {
            state.MyRole = r.MyRole;
            state.MyRoleSource = r.RoleSource;
            state.DraftAllies = r.Allies;
            state.DraftEnemies = r.Enemies;
            state.LastPersistedHeroName = r.MyHero;
            state.LastPersistedMatchState = r.MatchState;
            // Stats are taken only when the file holds them, so a file written before the match
            // ended leaves the counters at zero until payloads set them.
            if (r.Kills.HasValue) state.Kills = r.Kills.Value;
            if (r.Deaths.HasValue) state.Deaths = r.Deaths.Value;
            if (r.Assists.HasValue) state.Assists = r.Assists.Value;
            if (r.Gpm.HasValue) state.Gpm = r.Gpm.Value;
            if (r.Xpm.HasValue) state.Xpm = r.Xpm.Value;
            if (r.AccountId is not null) state.AccountId = r.AccountId;
        }
        return state;
    }

    /// <summary>Writes the match file in the background; a write with a version not newer than
    /// the last one written for the same match is skipped.</summary>
    private static void PersistDraftRoster(
        string matchId, string? mySide, string? myRole,
        IReadOnlyList<Dota2AllyEntry> allies, IReadOnlyList<Dota2EnemyEntry> enemies,
        string? myHero, string? matchState,
        int? radiantScore, int? direScore, string? winner, int? durationSeconds,
        int? kills, int? deaths, int? assists, int? gpm, int? xpm, string? accountId,
        int version, string? myRoleSource = null)
    {
        // Each write runs as its own task, so two writes for one match can start in either order.
        // The version check below then drops the older one.
        Task.Run(() =>
        {
            lock (PersistLock)
            {
                // Example: versions 3 and 4 are queued and 4 runs first; 3 is then skipped, since
                // 3 ≤ 4. The check only looks at the most recently written match, so a write for
                // another match in between resets it.
                if (matchId == _lastWrittenMatchId && version <= _lastWrittenVersion) return;
                // Recorded before the write is tried, so a failed write still blocks older
                // versions of the same match.
                _lastWrittenMatchId = matchId;
                _lastWrittenVersion = version;
                try
                {
                    Directory.CreateDirectory(MatchesDir);
                    // The lists are spread into new lists, detached from the roster lists held in
                    // memory.
                    var persisted = new PersistedDraftRoster(matchId, DateTime.UtcNow,
                        mySide, myRole, myHero, matchState,
                        radiantScore, direScore, winner, durationSeconds,
                        [.. allies], [.. enemies],
                        kills, deaths, assists, gpm, xpm, accountId, myRoleSource);
                    // Replaces the whole file, so each write holds the full match record.
                    File.WriteAllText(DraftRosterFilePath(matchId),
                        JsonSerializer.Serialize(persisted));
                }
                catch { /* non-critical */ }
            }
        });
    }

    /// <summary>
    /// Returns null when there is no file, when it cannot be read or parsed, when the path is
    /// rejected, or when the stored MatchId differs from the requested one.
    /// </summary>
    private static (string? MyHero, string? MyRole, string? MatchState,
        List<Dota2AllyEntry> Allies, List<Dota2EnemyEntry> Enemies,
        int? Kills, int? Deaths, int? Assists, int? Gpm, int? Xpm, string? AccountId,
        string? RoleSource)? TryLoadPersistedRoster(string matchId)
    {
        try
        {
            var path = DraftRosterFilePath(matchId);
            if (!File.Exists(path)) return null;
            var loaded = JsonSerializer.Deserialize<PersistedDraftRoster>(File.ReadAllText(path));
            // Guards against a file whose content names another match than its file name.
            if (loaded is null || loaded.MatchId != matchId) return null;
            return (loaded.MyHero, loaded.MyRole, loaded.MatchState,
                loaded.Allies, loaded.Enemies,
                loaded.Kills, loaded.Deaths, loaded.Assists, loaded.Gpm, loaded.Xpm, loaded.AccountId,
                loaded.MyRoleSource);
        }
        catch { return null; }
    }

    /// <summary>
    /// Mutable state of one match. The outer class touches it only under StateLock, and readers get
    /// copies of its values through BuildSnapshot.
    /// </summary>
    private sealed class PerMatchState
    {
        public readonly string MatchId;
        public string? GameState;
        /// <summary>
        /// Negative before the horn; BuildSnapshot turns a negative value into the pre-game
        /// countdown.
        /// </summary>
        public int GameClockSeconds;
        public bool? Daytime;
        public string? AccountId;
        public string? HeroName;
        public int? HeroId;
        public bool HeroOnMap;
        /// <summary>
        /// Null until a payload carries "alive". PreviousAlive keeps the value from the payload
        /// before, for spotting a death.
        /// </summary>
        public bool? HeroAlive;
        public bool? PreviousAlive;
        public string? MyRole;
        public string? MyRoleSource;
        public IReadOnlyList<Dota2AllyEntry>? DraftAllies;
        public IReadOnlyList<Dota2EnemyEntry>? DraftEnemies;
        public string? LastPersistedHeroName;
        public string? LastPersistedMatchState;
        public int? RadiantScore;
        public int? DireScore;
        /// <summary>
        /// Highest version handed to a write for this match; it can start from _lastWrittenVersion
        /// when the match is met again.
        /// </summary>
        public int PersistVersion;
        public int Level;
        public int Health;
        public int MaxHealth;
        public int Mana;
        public int MaxMana;
        public int? RespawnSeconds;
        public int BuybackCost;
        public int BuybackCooldown;
        public bool? UltimateReady;
        public int? UltimateCooldownSeconds;
        public int? UltimateLevel;
        public int Kills;
        public int Deaths;
        public int Assists;
        public int LastHits;
        public int Denies;
        public int Gpm;
        public int Xpm;
        public int Gold;
        public string? OwnTeamName;
        public int? OwnTeamSlot;
        /// <summary>Player id used in kill events: team slot, +5 on dire.</summary>
        public int? OwnKillEventPlayerId;
        public string? NeutralItem;
        public string? TeleportItem;
        public int? InventoryFreeSlots;
        public string? WinTeam;
        /// <summary>
        /// Set once, at the first post-game payload. LastPostGamePayloadUtc moves on with every
        /// post-game payload.
        /// </summary>
        public DateTime? PostGameFirstSeenUtc;
        public DateTime LastPostGamePayloadUtc;
        /// <summary>
        /// Latest own death still waiting for its killer, together with its index in DeathHistory
        /// so the record can be replaced in place.
        /// </summary>
        private (Dota2DeathRecord Record, int Index)? _pendingDeath;
        /// <summary>
        /// Once set, no killer is attached for the rest of this match.
        /// </summary>
        private bool _killerCorrelationDisabled;
        /// <summary>
        /// Stays at -1 until a numeric player_slot is read.
        /// </summary>
        public int OwnPlayerSlot = -1;
        public List<string> Items = new();
        public List<string> Backpack = new();
        public readonly List<Dota2DeathRecord> DeathHistory = new();
        /// <summary>
        /// The queue keeps arrival order for eviction, and the set gives fast lookups; MarkSeen
        /// keeps the two in step.
        /// </summary>
        private readonly Queue<string> _seenKillEventIds = new();
        private readonly HashSet<string> _seenKillEventIdSet = new();

        public PerMatchState(string matchId)
        {
            MatchId = matchId;
        }

        /// <summary>
        /// A missing or non-numeric property yields false with value 0, so callers leave their
        /// field unchanged.
        /// </summary>
        private static bool TryGetInt(JsonElement obj, string name, out int value)
        {
            if (obj.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number)
            {
                value = e.GetInt32();
                return true;
            }
            value = 0;
            return false;
        }

        /// <summary>
        /// A field missing from the payload keeps its previous value, so partial payloads do not
        /// wipe state. The items lists and HeroOnMap are the exceptions: they are rebuilt whenever
        /// their section is present.
        /// </summary>
        public void Apply(JsonElement root, JsonElement map, JsonElement player, DateTime nowUtc)
        {
            GameState = map.TryGetProperty("game_state", out var gameState) ? gameState.GetString() : GameState;
            if (TryGetInt(map, "clock_time", out var clock)) GameClockSeconds = clock;
            // Anything other than true or false keeps the previous daytime value.
            if (map.TryGetProperty("daytime", out var daytime))
                Daytime = daytime.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => Daytime,
                };
            if (TryGetInt(map, "radiant_score", out var radiantScore)) RadiantScore = radiantScore;
            if (TryGetInt(map, "dire_score", out var direScore)) DireScore = direScore;

            // The account ID is accepted as a string or a number and stored as text.
            if (player.TryGetProperty("accountid", out var accountId))
            {
                if (accountId.ValueKind == JsonValueKind.String)
                    AccountId = accountId.GetString();
                else if (accountId.ValueKind == JsonValueKind.Number)
                    AccountId = accountId.GetInt64().ToString();
            }
            if (TryGetInt(player, "player_slot", out var playerSlot)) OwnPlayerSlot = playerSlot;
            if (player.TryGetProperty("team_name", out var teamName))
                OwnTeamName = teamName.GetString() ?? OwnTeamName;
            if (TryGetInt(player, "team_slot", out var teamSlot))
            {
                // Team slots outside 0–4 clear both slot fields instead of keeping stale values.
                var validSlot = teamSlot >= 0 && teamSlot <= 4;
                OwnTeamSlot = validSlot ? teamSlot : null;
                // The pattern binds before &&, so this reads as validSlot && (OwnTeamName is
                // "radiant" or "dire"). The team name is read above, so it comes from this same
                // payload when present.
                OwnKillEventPlayerId = validSlot && OwnTeamName is "radiant" or "dire"
                    ? (OwnTeamName == "dire" ? 5 : 0) + teamSlot
                    : null;
            }
            if (TryGetInt(player, "kills", out var kills)) Kills = kills;
            if (TryGetInt(player, "deaths", out var deaths)) Deaths = deaths;
            if (TryGetInt(player, "assists", out var assists)) Assists = assists;
            if (TryGetInt(player, "last_hits", out var lastHits)) LastHits = lastHits;
            if (TryGetInt(player, "denies", out var denies)) Denies = denies;
            if (TryGetInt(player, "gpm", out var gpm)) Gpm = gpm;
            if (TryGetInt(player, "xpm", out var xpm)) Xpm = xpm;
            if (TryGetInt(player, "gold", out var gold)) Gold = gold;

            if (root.TryGetProperty("hero", out var hero))
            {
                if (hero.TryGetProperty("name", out var heroName) && heroName.ValueKind == JsonValueKind.String)
                    HeroName = heroName.GetString();
                if (TryGetInt(hero, "id", out var heroId)) HeroId = heroId;
                // True only when this hero object has a numeric xpos; IsLoadingScreen uses it to
                // tell pre-game loading from play.
                HeroOnMap = hero.TryGetProperty("xpos", out var xpos) && xpos.ValueKind == JsonValueKind.Number;
                if (TryGetInt(hero, "level", out var level)) Level = level;
                if (TryGetInt(hero, "health", out var health)) Health = health;
                if (TryGetInt(hero, "max_health", out var maxHealth)) MaxHealth = maxHealth;
                if (TryGetInt(hero, "mana", out var mana)) Mana = mana;
                if (TryGetInt(hero, "max_mana", out var maxMana)) MaxMana = maxMana;
                if (TryGetInt(hero, "respawn_seconds", out var respawn)) RespawnSeconds = respawn;
                if (TryGetInt(hero, "buyback_cost", out var buybackCost)) BuybackCost = buybackCost;
                if (TryGetInt(hero, "buyback_cooldown", out var buybackCooldown)) BuybackCooldown = buybackCooldown;

                // Set on every hero payload. When "alive" is missing, HeroAlive stays the same, so
                // no transition is seen.
                PreviousAlive = HeroAlive;
                if (hero.TryGetProperty("alive", out var alive))
                    HeroAlive = alive.ValueKind != JsonValueKind.False;
                // Only a true-to-false change records a death. A hero already dead at the first
                // payload (null to false) is not recorded.
                if (PreviousAlive == true && HeroAlive == false)
                    RecordDeath(nowUtc);
            }

            // The first ability flagged as ultimate decides the values, and the loop stops there.
            if (root.TryGetProperty("abilities", out var abilities))
            {
                foreach (var ability in abilities.EnumerateObject())
                {
                    var value = ability.Value;
                    if (!value.TryGetProperty("ultimate", out var ultimate) || ultimate.ValueKind != JsonValueKind.True)
                        continue;

                    var canCast = value.TryGetProperty("can_cast", out var canCastEl) && canCastEl.ValueKind == JsonValueKind.True;
                    // A missing cooldown counts as 0. Example: can_cast true with cooldown 45
                    // gives ready false and 45 seconds.
                    var cooldown = TryGetInt(value, "cooldown", out var cd) ? cd : 0;
                    UltimateReady = canCast && cooldown == 0;
                    UltimateCooldownSeconds = cooldown > 0 ? cooldown : null;
                    if (TryGetInt(value, "level", out var ultimateLevel))
                        UltimateLevel = ultimateLevel;
                    break;
                }
            }

            if (root.TryGetProperty("items", out var items))
            {
                var inventory = new List<string>();
                var backpack = new List<string>();
                string? neutral = null;
                string? teleport = null;
                var inventorySlotsSeen = 0;
                foreach (var item in items.EnumerateObject())
                {
                    if (!item.Value.TryGetProperty("name", out var nameEl) || nameEl.ValueKind != JsonValueKind.String)
                        continue;
                    var name = nameEl.GetString();
                    // "slot3" gives 3. Keys without a numeric suffix, such as "stash0", give null.
                    int? slot = item.Name.StartsWith("slot") && int.TryParse(item.Name.AsSpan(4), out var idx) ? idx : null;
                    // Counted before the empty check, so empty inventory slots still show that
                    // slot data was sent.
                    if (slot is >= 0 and <= 5) inventorySlotsSeen++;
                    if (string.IsNullOrEmpty(name) || name == "empty") continue;

                    // Neutral and teleport keys are checked before slot numbers. Slots 0–5 are the
                    // inventory and 6–8 the backpack; other keys are ignored.
                    if (item.Name.StartsWith("neutral")) neutral = name;
                    else if (item.Name.StartsWith("teleport")) teleport = name;
                    else if (slot is >= 0 and <= 5) inventory.Add(name);
                    else if (slot is >= 6 and <= 8) backpack.Add(name);
                }
                Items = inventory;
                Backpack = backpack;
                NeutralItem = neutral;
                TeleportItem = teleport;
                // Example: six slots seen with four items gives 2 free. Null when the payload
                // listed no inventory slots.
                InventoryFreeSlots = inventorySlotsSeen > 0 ? Math.Max(0, 6 - inventory.Count) : null;
            }

            if (GameState == "DOTA_GAMERULES_STATE_POST_GAME")
            {
                PostGameFirstSeenUtc ??= nowUtc;
                LastPostGamePayloadUtc = nowUtc;
                if (map.TryGetProperty("win_team", out var winTeam))
                    WinTeam = winTeam.GetString() ?? WinTeam;
            }

            // Events are processed before the stale pending death is dropped, so a kill event in
            // the same payload as a late clock still gets its chance.
            if (root.TryGetProperty("events", out var events) && events.ValueKind == JsonValueKind.Array)
                ProcessEvents(events);
            TryResolvePendingKiller();
        }

        /// <summary>Reads hero-kill chat events and attaches the killer to the pending own death.</summary>
        private void ProcessEvents(JsonElement events)
        {
            // The kill message arrives as a JSON string inside each generic_event. Unparsable data
            // is skipped, and each parsed document is disposed after use.
            foreach (var evt in events.EnumerateArray())
            {
                if (!evt.TryGetProperty("event_type", out var eventType) || eventType.GetString() != "generic_event")
                    continue;
                if (!evt.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.String)
                    continue;

                JsonDocument doc;
                try
                {
                    doc = JsonDocument.Parse(data.GetString()!);
                }
                catch
                {
                    continue;
                }

                using (doc)
                {
                    var message = doc.RootElement;
                    if (!message.TryGetProperty("type", out var type) || type.GetString() != "CHAT_MESSAGE_HERO_KILL")
                        continue;
                    if (!message.TryGetProperty("value", out var value) || value.ValueKind != JsonValueKind.Number)
                        continue;

                    double? time = message.TryGetProperty("time", out var timeEl) && timeEl.ValueKind == JsonValueKind.Number
                        ? timeEl.GetDouble()
                        : null;
                    // Without a time, the current game clock stands in for the event time.
                    var eventClock = time.HasValue ? (int)time.Value : GameClockSeconds;
                    // Combines the event value and its time. A missing time leaves that part of
                    // the ID empty.
                    var eventId = $"{value.GetInt64()}|{time}";
                    // Payloads can repeat recent events; a repeated ID is skipped so one kill is
                    // handled once.
                    if (_seenKillEventIdSet.Contains(eventId)) continue;
                    MarkSeen(eventId);

                    int? victim = TryGetInt(message, "playerid1", out var p1) ? p1 : null;
                    int? killer = TryGetInt(message, "playerid2", out var p2) ? p2 : null;

                    // Only kills whose victim is this player and which name a killer can resolve
                    // the pending death.
                    if (_killerCorrelationDisabled || !OwnKillEventPlayerId.HasValue
                        || victim != OwnKillEventPlayerId || !killer.HasValue)
                        continue;

                    // Example: death recorded at clock 612 and event at 615 gives 3 ≤ 5, so the
                    // killer is attached.
                    if (_pendingDeath is { } pending
                        && Math.Abs(eventClock - pending.Record.GameClockSeconds) <= KillerCorrelationWindowSeconds)
                    {
                        // If the game's death count is below the number this code gave the pending
                        // death, the two counts disagree, and correlation is switched off for the
                        // match instead of attaching a killer.
                        if (Deaths < pending.Record.DeathNumber)
                        {
                            _killerCorrelationDisabled = true;
                            continue;
                        }
                        // Replaces the history entry by index, clearing any streak, and resolves
                        // the pending death.
                        DeathHistory[pending.Index] = pending.Record with { KillerSlot = killer, KillerStreak = null };
                        _pendingDeath = null;
                    }
                }
            }
        }

        private void MarkSeen(string eventId)
        {
            // An ID already present changes nothing, so the queue never holds duplicates.
            if (!_seenKillEventIdSet.Add(eventId)) return;
            _seenKillEventIds.Enqueue(eventId);
            // Example: the 65th ID makes the count 65 > 64, so the oldest ID leaves both the queue
            // and the set.
            if (_seenKillEventIds.Count > SeenKillEventCapacity)
                _seenKillEventIdSet.Remove(_seenKillEventIds.Dequeue());
        }

        private void RecordDeath(DateTime nowUtc)
        {
            // Death numbers start at 1 and follow the history length. Respawn time defaults to 0
            // when unknown, and the killer fields stay null until an event resolves them.
            var record = new Dota2DeathRecord(DeathHistory.Count + 1, GameClockSeconds, nowUtc,
                RespawnSeconds ?? 0, BuybackCost, Gold, null, null);
            DeathHistory.Add(record);
            // A new death replaces any earlier pending one, which then keeps null killer fields.
            _pendingDeath = (record, DeathHistory.Count - 1);
        }

        private void TryResolvePendingKiller()
        {
            // Example: death at clock 612 and clock now 618 gives 6 > 5, so the pending death is
            // dropped unresolved.
            if (_pendingDeath is { } pending
                && GameClockSeconds - pending.Record.GameClockSeconds > KillerCorrelationWindowSeconds)
                _pendingDeath = null;
        }

        public Dota2Snapshot BuildSnapshot(DateTime nowUtc)
        {
            // Unknown or missing game states give NoMatch, which ToPersistedMatchState maps to
            // null. In progress, a null HeroAlive counts as Playing.
            var phase = GameState switch
            {
                "DOTA_GAMERULES_STATE_WAIT_FOR_PLAYERS_TO_LOAD" => Dota2Phase.Drafting,
                "DOTA_GAMERULES_STATE_HERO_SELECTION" => Dota2Phase.Drafting,
                "DOTA_GAMERULES_STATE_STRATEGY_TIME" => Dota2Phase.PreGame,
                "DOTA_GAMERULES_STATE_TEAM_SHOWCASE" => Dota2Phase.PreGame,
                "DOTA_GAMERULES_STATE_WAIT_FOR_MAP_TO_LOAD" => Dota2Phase.PreGame,
                "DOTA_GAMERULES_STATE_PRE_GAME" => Dota2Phase.PreGame,
                "DOTA_GAMERULES_STATE_GAME_IN_PROGRESS" => HeroAlive == false ? Dota2Phase.Dead : Dota2Phase.Playing,
                "DOTA_GAMERULES_STATE_POST_GAME" => Dota2Phase.PostGame,
                _ => Dota2Phase.NoMatch,
            };

            Dota2DeathRecord? lastDeath = DeathHistory.Count > 0 ? DeathHistory[^1] : null;
            // Example: clock -45 in pre-game gives a countdown of 45; at clock 0 or later it is
            // null.
            int? preGameCountdown = phase == Dota2Phase.PreGame && GameClockSeconds < 0 ? -GameClockSeconds : null;
            List<string>? preGameItems = phase == Dota2Phase.PreGame ? Items : null;
            // A known role without a source is reported as "draft".
            string? roleSource = MyRole is null ? null : MyRoleSource ?? "draft";
            int? postGameDuration = phase == Dota2Phase.PostGame ? GameClockSeconds : null;
            // Null until a post-game payload has been seen in this match.
            DateTime? postGameLastPayloadUtc = PostGameFirstSeenUtc.HasValue ? LastPostGamePayloadUtc : null;

            // Apply replaces Items, Backpack and the roster lists rather than changing them, so
            // lists passed to an earlier snapshot are not altered by later payloads.
            return new Dota2Snapshot(phase, GameState, MatchId, nowUtc, AccountId,
                HeroName, HeroId, !string.IsNullOrEmpty(HeroName), HeroOnMap,
                preGameCountdown, preGameItems,
                Level, Health, MaxHealth, Mana, MaxMana,
                UltimateReady, UltimateCooldownSeconds, UltimateLevel, RespawnSeconds,
                Kills, Deaths, Assists, LastHits, Denies, Gpm, Xpm, Gold,
                GameClockSeconds, Daytime, Items, NeutralItem, BuybackCost, BuybackCooldown,
                lastDeath, WinTeam, OwnTeamName, OwnTeamSlot,
                postGameDuration, postGameLastPayloadUtc,
                MyRole, DraftAllies, DraftEnemies, roleSource,
                Backpack, TeleportItem, InventoryFreeSlots);
        }
    }

    /// <summary>
    /// Shape of the match file written by PersistDraftRoster and read back by
    /// TryLoadPersistedRoster. MyRoleSource defaults to null when the key is absent.
    /// </summary>
    private sealed record PersistedDraftRoster(string MatchId, DateTime LastUpdatedUtc,
        string? MySide, string? MyRole, string? MyHero, string? MatchState,
        int? RadiantScore, int? DireScore, string? Winner, int? DurationSeconds,
        List<Dota2AllyEntry> Allies, List<Dota2EnemyEntry> Enemies,
        // Keys missing in older files deserialize as null.
        int? Kills, int? Deaths, int? Assists, int? Gpm, int? Xpm, string? AccountId,
        string? MyRoleSource = null);
}
