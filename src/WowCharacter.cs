/*
 * Declares immutable positional records holding character data; nullable members let values be
 * absent, and records compare by value.
 */
namespace Lanvodex;

public record WowRenownEntry(string FactionName, int? RenownLevel);

public record WowJournalEntry(DateTime TimestampUtc, string Text);

public record WowAltSummary(string CharacterKey, string Name, string ClassFileName, int? Level, double? AverageItemLevel);

/// <summary>
/// Category defaults to null and may be omitted when constructing.
/// </summary>
public record WowVaultActivity(int? Progress, int? Threshold, int? RewardItemLevel, string Description, string? Category = null);

/// <summary>
/// Vault and Currencies default to null, so a call may pass only the first nine arguments.
/// </summary>
public record WowWeeklyInfo(
    int?                       MythicPlusRating,
    string?                    KeystoneDungeonName,
    string?                    TalentImportString,
    IReadOnlyList<string>      RaidLockouts,
    IReadOnlyList<string>      Professions,
    long?                      Gold,
    IReadOnlyList<WowRenownEntry> Renown,
    IReadOnlyList<string>      QuestLogTitles,
    string?                    PvpRatingSummary,
    IReadOnlyList<WowVaultActivity>? Vault = null,
    string?                    Currencies = null);
