/*
 * Positional record bundling one character's identity, gear, location, group and timestamp fields,
 * compared by value across all of its properties.
 */
using System.Text.Json;

namespace Lanvodex;

/// <summary>
/// Nullable numbers mark values that may be absent, and Weekly, Journal and Region default to null,
/// so callers may omit them.
/// </summary>
public record WowCharacterSnapshot(
    string CharacterKey,
    string Name,
    string Realm,
    string ClassFileName,
    string Race,
    int? Level,
    string Spec,
    double? AverageItemLevel,
    IReadOnlyList<WowGearSlot> Gear,
    string Zone,
    string Subzone,
    WowInstanceInfo Instance,
    int? MythicPlusKeystoneLevel,
    int? GroupSize,
    string GroupType,
    int? AddonDataVersion,
    DateTime FileWriteUtc,
    DateTime ParsedUtc,
    WowWeeklyInfo? Weekly = null,
    IReadOnlyList<WowJournalEntry>? Journal = null,
    string? Region = null);
