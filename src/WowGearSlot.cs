namespace Lanvodex;

/// One equipped gear slot, from the WoW companion addon. ItemLevel / Stats / HasEnchant /
/// EmptySockets are optional — consumers should treat a missing value as "unknown", not "absent".
public record WowGearSlot(
    string SlotName,
    string ItemLink,
    string ItemName = null,
    double? ItemLevel = null,
    IReadOnlyDictionary<string, int> Stats = null,
    bool? HasEnchant = null,
    IReadOnlyList<string> EmptySockets = null);
