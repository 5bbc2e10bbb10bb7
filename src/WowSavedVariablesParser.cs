/*
 * Turns the text of a Lua-style saved-variables file into character snapshots. It finds the
 * WingHUDCharacterData root table, then cuts out each keyed table inside it with a brace matcher
 * that skips quoted strings. Each table goes to the JSON path or the field-by-field path,
 * depending on its _version number. The snapshot with the largest _writtenAtServerTime becomes the
 * current character, and every other snapshot is reduced to a WowAltSummary. The field extractors
 * search a given block of text with regexes. Parse failures give null, or the entry is skipped, so
 * the caller never sees an exception.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lanvodex;

/// <summary>
/// Parses the add-on's SavedVariables file. Character blocks with _version 4 or later
/// carry a JSON payload; older blocks are read field by field.
/// </summary>
public static class WowSavedVariablesParser
{
    /// <summary>
    /// Matches a quoted key followed by "= {". Group 1 holds the key, and the last character of the
    /// match is the opening brace, so callers compute the brace index as Index + Length - 1.
    /// </summary>
    private static readonly Regex TopLevelKeyRegex = new(@"\[""([^""]+)""\]\s*=\s*\{", RegexOptions.Compiled);
    /// <summary>
    /// The value may contain backslash escapes such as \" without ending early. A trailing comma is
    /// required, so a field written without one after it is not found. Keys must be word
    /// characters.
    /// </summary>
    private static readonly Regex StringFieldRegex = new(@"\[""(\w+)""\]\s*=\s*""((?:[^""\\]|\\.)*)""\s*,", RegexOptions.Compiled);
    /// <summary>
    /// Accepts an optional minus sign, digits and an optional fractional part, but no exponent. For
    /// example "12.5" matches here; ExtractLong then fails to parse it and moves on to later
    /// matches.
    /// </summary>
    private static readonly Regex NumberFieldRegex = new(@"\[""(\w+)""\]\s*=\s*(-?\d+\.?\d*)\s*,", RegexOptions.Compiled);
    private static readonly Regex BoolFieldRegex = new(@"\[""(\w+)""\]\s*=\s*(true|false)\s*,", RegexOptions.Compiled);

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON keys such as "itemLevel" bind to the
    /// PascalCase DTO properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public static WowCharacterSnapshot? ParseMostRecentCharacter(string fileText, DateTime fileWriteUtc, DateTime parsedUtc)
    {
        // Only the current-character half of the tuple is returned; the alt list is discarded.
        return ParseAllCharacters(fileText, fileWriteUtc, parsedUtc).Item1;
    }

    /// <summary>
    /// Returns (null, empty list) when the root table is missing or unbalanced, or when any
    /// exception occurs while parsing.
    /// </summary>
    public static (WowCharacterSnapshot?, IReadOnlyList<WowAltSummary>) ParseAllCharacters(string fileText, DateTime fileWriteUtc, DateTime parsedUtc)
    {
        try
        {
            // The match ends on the root table's opening brace.
            var rootMatch = Regex.Match(fileText, @"WingHUDCharacterData\s*=\s*\{");
            if (!rootMatch.Success)
            {
                return (null, Array.Empty<WowAltSummary>());
            }

            // Index of that brace, which is the precondition ExtractBalancedBraceBlock checks.
            var rootBraceIndex = rootMatch.Index + rootMatch.Length - 1;
            var rootBlock = ExtractBalancedBraceBlock(fileText, rootBraceIndex);
            if (rootBlock == null)
            {
                return (null, Array.Empty<WowAltSummary>());
            }

            WowCharacterSnapshot? best = null;
            // Starts at MinValue so the first snapshot always wins, even if it has no timestamp.
            // Because the comparison is strict, ties keep the earlier block. For example, with
            // A=100, B missing and C=100, A stays best.
            var bestWrittenAt = long.MinValue;
            var all = new List<WowCharacterSnapshot>();

            foreach (Match keyMatch in TopLevelKeyRegex.Matches(rootBlock))
            {
                var key = keyMatch.Groups[1].Value;
                var braceIndex = keyMatch.Index + keyMatch.Length - 1;
                // keyMatch positions are relative to rootBlock, so the inner block must be cut
                // from rootBlock, not fileText.
                var block = ExtractBalancedBraceBlock(rootBlock, braceIndex);
                if (block == null)
                {
                    continue;
                }

                // A missing _version gives null, and null >= 4 is false, so such blocks take the
                // field-by-field path.
                var version = ExtractLong(block, "_version");
                var snapshot = version >= 4
                    ? ParseCharacterBlockV4Json(key, block, fileWriteUtc, parsedUtc)
                    : ParseCharacterBlock(key, block, fileWriteUtc, parsedUtc);
                if (snapshot == null)
                {
                    continue;
                }

                all.Add(snapshot);
                // Blocks without a timestamp compare as MinValue, so any timestamped block
                // replaces them.
                var writtenAt = ExtractLong(block, "_writtenAtServerTime") ?? long.MinValue;
                if (best == null || writtenAt > bestWrittenAt)
                {
                    best = snapshot;
                    bestWrittenAt = writtenAt;
                }
            }

            // ReferenceEquals removes exactly the chosen instance, even if another snapshot holds
            // equal values.
            var alts = all
                .Where(s => !ReferenceEquals(s, best))
                .Select(s => new WowAltSummary(s.CharacterKey, s.Name, s.ClassFileName, s.Level, s.AverageItemLevel))
                .ToList();

            return (best, alts);
        }
        catch
        {
            return (null, Array.Empty<WowAltSummary>());
        }
    }

    private static WowCharacterSnapshot? ParseCharacterBlockV4Json(string key, string block, DateTime fileWriteUtc, DateTime parsedUtc)
    {
        // The JSON sits in a Lua string field; ExtractString unescapes \" so the JSON's own quotes
        // come back before deserializing.
        var json = ExtractString(block, "payload");
        if (json == null)
        {
            return null;
        }

        try
        {
            var dto = JsonSerializer.Deserialize<WowPayloadDto>(json, JsonOptions);
            // Name and realm are required; a payload without them is treated like an unreadable
            // block.
            if (dto?.Identity == null || dto.Identity.Name == null || dto.Identity.Realm == null)
            {
                return null;
            }

            var version = ExtractLong(block, "_version");
            // The casts narrow the long version read from the Lua block into the int the snapshot
            // stores.
            return MapDtoToSnapshot(key, dto, version.HasValue ? (int)version.Value : null, fileWriteUtc, parsedUtc);
        }
        catch
        {
            return null;
        }
    }

    private static WowCharacterSnapshot MapDtoToSnapshot(string key, WowPayloadDto dto, int? addonVersion, DateTime fileWriteUtc, DateTime parsedUtc)
    {
        // The null-forgiving operator relies on the caller having already rejected a null
        // Identity.
        var identity = dto.Identity!;
        var weekly = dto.Weekly;

        // A missing gear list stays null rather than empty. A gear entry without a slot gets "" so
        // WowGearSlot always has a slot string.
        var gear = identity.Gear?
            .Select(g => new WowGearSlot(g.Slot ?? "", g.Link, g.Name, g.ItemLevel, g.Stats, g.HasEnchant, g.EmptySockets))
            .ToList();

        var instance = identity.Instance != null
            ? new WowInstanceInfo(identity.Instance.Name, identity.Instance.Difficulty, identity.Instance.IsRaid)
            : null;

        WowWeeklyInfo? weeklyInfo = null;
        if (weekly != null)
        {
            var renown = weekly.Renown?
                .Select(r => new WowRenownEntry(r.Name, r.RenownLevel))
                .ToList();
            var vault = weekly.Vault?
                .Select(v => new WowVaultActivity(v.Progress, v.Threshold, v.RewardItemLevel, v.Description, v.Category))
                .ToList();

            weeklyInfo = new WowWeeklyInfo(
                weekly.MythicPlusRating,
                weekly.KeystoneDungeon,
                weekly.TalentString,
                weekly.RaidLockouts,
                weekly.Professions,
                weekly.Gold,
                renown,
                weekly.QuestLog,
                weekly.PvpRating,
                vault,
                weekly.Currencies);
        }

        // T is taken as Unix seconds, so T=0 maps to 1970-01-01 UTC; entries without T are stamped
        // with parsedUtc instead.
        var journal = dto.Journal?
            .Select(j => new WowJournalEntry(
                j.T.HasValue ? DateTimeOffset.FromUnixTimeSeconds(j.T.Value).UtcDateTime : parsedUtc,
                j.Text ?? ""))
            .ToList();

        // Arguments are positional and must follow the WowCharacterSnapshot constructor order
        // exactly.
        return new WowCharacterSnapshot(
            key,
            identity.Name,
            identity.Realm,
            identity.Class,
            identity.Race,
            identity.Level,
            identity.Spec,
            identity.ItemLevel,
            gear,
            identity.Zone,
            identity.Subzone,
            instance,
            identity.MythicPlusKeystoneLevel,
            identity.GroupSize,
            identity.GroupType,
            addonVersion,
            fileWriteUtc,
            parsedUtc,
            weeklyInfo,
            journal,
            identity.Region);
    }

    /// <summary>
    /// Reads gear and instance from their nested tables first, then reads the top-level fields from
    /// a copy with those tables removed. The weekly, journal and region slots stay null because
    /// this path never reads them.
    /// </summary>
    private static WowCharacterSnapshot? ParseCharacterBlock(string key, string block, DateTime fileWriteUtc, DateTime parsedUtc)
    {
        IReadOnlyList<WowGearSlot>? gear = null;
        // Must run on the unstripped block, since the gear table is removed further down.
        var gearStart = FindKeyedBlockStart(block, "gear", 0);
        if (gearStart >= 0)
        {
            var gearBlock = ExtractBalancedBraceBlock(block, gearStart);
            if (gearBlock != null)
            {
                gear = ParseGear(gearBlock);
            }
        }

        WowInstanceInfo? instance = null;
        var instanceStart = FindKeyedBlockStart(block, "instance", 0);
        if (instanceStart >= 0)
        {
            var instanceBlock = ExtractBalancedBraceBlock(block, instanceStart);
            if (instanceBlock != null)
            {
                var instanceName = ExtractString(instanceBlock, "name");
                var difficulty = ExtractString(instanceBlock, "difficulty");
                var isRaid = ExtractBool(instanceBlock, "isRaid");
                // A missing isRaid field is read as false.
                instance = new WowInstanceInfo(instanceName, difficulty, isRaid.GetValueOrDefault());
            }
        }

        // Nested blocks also hold "name" fields, so strip them before reading top-level fields.
        var flat = RemoveKeyedBlock(block, "gear");
        flat = RemoveKeyedBlock(flat, "instance");

        var name = ExtractString(flat, "name");
        var realm = ExtractString(flat, "realm");
        // As in the JSON path, a block without both name and realm yields no snapshot.
        if (name == null || realm == null)
        {
            return null;
        }

        var level = ExtractLong(flat, "level");
        var keystoneLevel = ExtractLong(flat, "mythicPlusKeystoneLevel");
        var groupSize = ExtractLong(flat, "groupSize");
        var version = ExtractLong(flat, "_version");

        return new WowCharacterSnapshot(
            key,
            name,
            realm,
            ExtractString(flat, "class"),
            ExtractString(flat, "race"),
            level.HasValue ? (int)level.Value : null,
            ExtractString(flat, "spec"),
            ExtractDouble(flat, "itemLevel"),
            gear,
            ExtractString(flat, "zone"),
            ExtractString(flat, "subzone"),
            instance,
            keystoneLevel.HasValue ? (int)keystoneLevel.Value : null,
            groupSize.HasValue ? (int)groupSize.Value : null,
            ExtractString(flat, "groupType"),
            version.HasValue ? (int)version.Value : null,
            fileWriteUtc,
            parsedUtc,
            null,
            null,
            null);
    }

    /// <summary>
    /// Removes the first "key"] = { ... } occurrence, including one comma directly after the
    /// closing brace. The text is returned unchanged if the key is absent or its braces do not
    /// balance.
    /// </summary>
    private static string RemoveKeyedBlock(string text, string keyName)
    {
        var regex = new Regex(Regex.Escape("\"" + keyName + "\"") + @"\]\s*=\s*\{");
        var match = regex.Match(text);
        if (!match.Success)
        {
            return text;
        }

        var braceIndex = match.Index + match.Length - 1;
        var inner = ExtractBalancedBraceBlock(text, braceIndex);
        if (inner == null)
        {
            return text;
        }

        // Points just past the closing brace. For `"gear"] = {ab},x`, the brace is at 10 and inner
        // is "ab", so end = 10+1+2+1 = 14. That is the comma, and end then moves to 15.
        var end = braceIndex + 1 + inner.Length + 1;
        if (end < text.Length && text[end] == ',')
        {
            end++;
        }

        return text.Remove(match.Index, end - match.Index);
    }

    /// <summary>
    /// Walks the gear array one braced entry at a time. Each entry's nested braces are consumed
    /// with it, and entries without a slot are dropped. Only slot and link are filled; the other
    /// WowGearSlot fields stay null.
    /// </summary>
    private static List<WowGearSlot> ParseGear(string gearArrayContent)
    {
        var slots = new List<WowGearSlot>();
        var position = 0;
        while (true)
        {
            var open = gearArrayContent.IndexOf('{', position);
            if (open < 0)
            {
                break;
            }

            var entry = ExtractBalancedBraceBlock(gearArrayContent, open);
            if (entry == null)
            {
                // An unbalanced entry ends the scan and keeps the slots collected so far.
                break;
            }

            var slot = ExtractString(entry, "slot");
            var link = ExtractString(entry, "link");
            if (slot != null)
            {
                slots.Add(new WowGearSlot(slot, link, null, null, null, null, null));
            }

            // Jumps past the entry's closing brace: open=5 with a 3-character entry puts the brace
            // at 9 and position at 10.
            position = open + entry.Length + 2;
        }

        return slots;
    }

    /// <summary>
    /// Returns the first match with the given name anywhere in the block, nested tables included,
    /// which is why the legacy path strips nested tables first.
    /// </summary>
    private static string? ExtractString(string block, string fieldName)
    {
        foreach (Match match in StringFieldRegex.Matches(block))
        {
            if (match.Groups[1].Value == fieldName)
            {
                return UnescapeLuaString(match.Groups[2].Value);
            }
        }

        return null;
    }

    private static long? ExtractLong(string block, string fieldName)
    {
        foreach (Match match in NumberFieldRegex.Matches(block))
        {
            // A match whose value is not an integer, such as "70.5", is skipped, and later matches
            // of the same name are still tried.
            if (match.Groups[1].Value == fieldName
                && long.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        return null;
    }

    private static double? ExtractDouble(string block, string fieldName)
    {
        foreach (Match match in NumberFieldRegex.Matches(block))
        {
            if (match.Groups[1].Value == fieldName
                && double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        return null;
    }

    private static bool? ExtractBool(string block, string fieldName)
    {
        foreach (Match match in BoolFieldRegex.Matches(block))
        {
            if (match.Groups[1].Value == fieldName)
            {
                return match.Groups[2].Value == "true";
            }
        }

        return null;
    }

    private static string UnescapeLuaString(string s)
    {
        // Only \", \\ and \n are handled, in one pass so that an escaped backslash before an
        // "n" stays a backslash; other escapes keep their backslash.
        return Regex.Replace(s, @"\\([""\\n])", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
    }

    /// <summary>
    /// Returns the index of the opening brace of the first "key"] = { at or after startIndex, or -1
    /// if there is none.
    /// </summary>
    private static int FindKeyedBlockStart(string text, string keyName, int startIndex)
    {
        var regex = new Regex(Regex.Escape("\"" + keyName + "\"") + @"\]\s*=\s*\{");
        var match = regex.Match(text, startIndex);
        if (!match.Success)
        {
            return -1;
        }

        return match.Index + match.Length - 1;
    }

    /// <summary>
    /// Returns the text between the brace at openBraceIndex and its matching closing brace,
    /// skipping braces inside quoted strings.
    /// </summary>
    private static string? ExtractBalancedBraceBlock(string text, int openBraceIndex)
    {
        // Anything other than a '{' at a valid index yields null.
        if (openBraceIndex < 0 || openBraceIndex >= text.Length || text[openBraceIndex] != '{')
        {
            return null;
        }

        // Depth counts the opening brace itself, so it becomes 1 on the first iteration and 0 at
        // the matching close.
        var depth = 0;
        var inString = false;
        for (var i = openBraceIndex; i < text.Length; i++)
        {
            var ch = text[i];
            if (inString)
            {
                if (ch == '\\')
                {
                    // Skips the escaped character so that \" does not end the string and \{ is not
                    // counted.
                    i++;
                }
                else if (ch == '"')
                {
                    inString = false;
                }
            }
            else if (ch == '"')
            {
                inString = true;
            }
            else if (ch == '{')
            {
                depth++;
            }
            else if (ch == '}')
            {
                depth--;
                if (depth == 0)
                {
                    // For "{a{b}c}" with openBraceIndex 0, the match is at 6 and the result is
                    // "a{b}c", without the outer braces.
                    return text.Substring(openBraceIndex + 1, i - openBraceIndex - 1);
                }
            }
        }

        // Reached when the text ends before depth returns to zero.
        return null;
    }

    #region DTOs

    /// <summary>
    /// The shape of the JSON payload; property names bind case-insensitively via JsonOptions.
    /// </summary>
    private sealed class WowPayloadDto
    {
        public WowIdentityDto? Identity { get; set; }
        public WowWeeklyDto? Weekly { get; set; }
        public List<WowJournalEntryDto>? Journal { get; set; }
    }

    private sealed class WowIdentityDto
    {
        public string? Name { get; set; }
        public string? Realm { get; set; }
        public string? Region { get; set; }
        public string? Class { get; set; }
        public string? Race { get; set; }
        public int? Level { get; set; }
        public string? Spec { get; set; }
        public double? ItemLevel { get; set; }
        public List<WowGearDto>? Gear { get; set; }
        public string? Zone { get; set; }
        public string? Subzone { get; set; }
        public WowInstanceDto? Instance { get; set; }
        public int? MythicPlusKeystoneLevel { get; set; }
        public int? GroupSize { get; set; }
        public string? GroupType { get; set; }
    }

    private sealed class WowGearDto
    {
        public string? Slot { get; set; }
        public string? Link { get; set; }
        public string? Name { get; set; }
        public double? ItemLevel { get; set; }
        public Dictionary<string, int>? Stats { get; set; }
        public bool? HasEnchant { get; set; }
        public List<string>? EmptySockets { get; set; }
    }

    private sealed class WowInstanceDto
    {
        public string? Name { get; set; }
        public string? Difficulty { get; set; }
        /// <summary>
        /// Non-nullable, so a payload without isRaid deserializes to false.
        /// </summary>
        public bool IsRaid { get; set; }
    }

    private sealed class WowWeeklyDto
    {
        public int? MythicPlusRating { get; set; }
        public string? KeystoneDungeon { get; set; }
        public string? TalentString { get; set; }
        public List<string>? RaidLockouts { get; set; }
        public List<string>? Professions { get; set; }
        public long? Gold { get; set; }
        public List<WowRenownDto>? Renown { get; set; }
        public List<string>? QuestLog { get; set; }
        public string? PvpRating { get; set; }
        public List<WowVaultActivityDto>? Vault { get; set; }
        public string? Currencies { get; set; }
    }

    private sealed class WowVaultActivityDto
    {
        public int? Progress { get; set; }
        public int? Threshold { get; set; }
        public int? RewardItemLevel { get; set; }
        public string? Description { get; set; }
        public string? Category { get; set; }
    }

    private sealed class WowRenownDto
    {
        public string? Name { get; set; }
        public int? RenownLevel { get; set; }
    }

    private sealed class WowJournalEntryDto
    {
        /// <summary>
        /// Unix time in seconds, converted in MapDtoToSnapshot.
        /// </summary>
        public long? T { get; set; }
        public string? Text { get; set; }
    }

    #endregion
}
