namespace Lanvodex;

/// <summary>
/// Immutable point-in-time Dota 2 match state.
/// Fields the GSI feed didn't populate this tick are null (phase-dependent data).
/// </summary>
public record Dota2Snapshot(
    Dota2Phase Phase,
    string? RawGameState,
    string? MatchId,
    DateTime PayloadUtc,

    // ---------- Self ----------
    string? AccountId,
    string? HeroName,
    int? HeroId,
    bool HeroLocked,
    bool HeroOnMap,
    int? HornCountdownSeconds,
    IReadOnlyList<string>? StartingItems,

    // ---- Live-game fields (null when in drafting / pregame) ----
    int? Level,
    int? Health,
    int? MaxHealth,
    int? Mana,
    int? MaxMana,
    bool? UltimateReady,
    int? UltimateCooldownSeconds,
    int? UltimateLevel,
    int? RespawnSecondsLive,
    int? Kills,
    int? Deaths,
    int? Assists,
    int? LastHits,
    int? Denies,
    int? Gpm,
    int? Xpm,
    int? Gold,
    int? GameClockSeconds,
    bool? Daytime,
    IReadOnlyList<string>? Items,
    string? NeutralItem,
    int? BuybackCost,
    int? BuybackCooldown,
    Dota2DeathRecord? LatestDeath,

    // ---- Post-game fields (null while playing) ----
    string? WinTeam,
    string? OwnTeamName,
    int? OwnTeamSlot,
    int? PostGameDurationSeconds,
    DateTime? PostGameCapturedUtc,

    // ---- Role and draft ----
    string? MyRole,
    IReadOnlyList<Dota2AllyEntry> DraftAllies,
    IReadOnlyList<Dota2EnemyEntry> DraftEnemies,
    string? MyRoleSource = null,

    // ---- Inventory extras ----
    IReadOnlyList<string>? Backpack = null,
    string? TeleportItem = null,
    int? InventoryFreeSlots = null);
