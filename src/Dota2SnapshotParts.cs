using System;

namespace Lanvodex;

/// <summary>
/// Snapshot sub-payload: a confirmed ally lock-in, with an optional lobby-slot index.
/// </summary>
public record Dota2AllyEntry(string Hero, string Role, int? SlotIndex = null);

/// <summary>Snapshot sub-payload: a confirmed enemy lock-in (see <see cref="Dota2AllyEntry"/> for SlotIndex).</summary>
public record Dota2EnemyEntry(string Hero, int? SlotIndex = null);

/// <summary>
/// One player death: what it cost and who killed them.
/// </summary>
public record Dota2DeathRecord(
    int DeathNumber,
    int GameClockSeconds,
    DateTime WallClockUtc,
    int RespawnSeconds,
    int BuybackCost,
    int GoldAtDeath,
    int? KillerSlot,
    int? KillerStreak);
