using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Lanvodex;

/// <summary>
/// One allowance block (daily, weekly, and bonus credit) parsed out of the
/// "allowance" snapshot. Chat and voice each keep their own percentages,
/// usage gates and bonus credit.
///
/// Split payload: one snapshot carries the shared firstWeekUntil clock plus
/// a per-surface block under meters.chat / meters.voice. The flat
/// single-block form still parses: its top-level fields land on dailyPct /
/// weeklyPct / overDaily / overWeekly / resetsAt / bonus* exactly as they
/// used to.
///
/// Every field has a fallback: a snapshot with nothing to show yields null
/// (Parse).
/// </summary>
public sealed record AllowanceStatus(
    bool Capped,
    int? DailyPct,
    int? WeeklyPct,
    bool OverDaily,
    bool OverWeekly,
    DateTime? DailyResetsAtUtc,
    DateTime? WeeklyResetsAtUtc,
    bool BonusActive,
    int? BonusPctLeft,
    DateTime? BonusUntilUtc,
    bool Split = false,
    AllowanceStatus Voice = null,
    DateTime? FirstWeekUntilUtc = null)
{
    /// <summary>
    /// The usage percentage at or above which a window raises a notice.
    /// </summary>
    public const int NoticePercent = 80;

    /// <summary>
    /// The higher of the daily and weekly percentages.
    /// </summary>
    public int Pct => Math.Max(DailyPct ?? 0, WeeklyPct ?? 0);

    /// <summary>
    /// Which window the current Pct is against: "weekly" when the weekly
    /// percentage is higher, "daily" otherwise.
    /// </summary>
    public string Window => (WeeklyPct ?? -1) > (DailyPct ?? -1) ? "weekly" : "daily";

    /// <summary>True once either window of this block is over its cap.</summary>
    public bool UsedUp => OverDaily || OverWeekly;

    /// <summary>
    /// The window that is used up: "daily" when over the daily cap,
    /// "weekly" otherwise. Only meaningful alongside UsedUp.
    /// </summary>
    public string UsedUpWindow => OverDaily ? "daily" : "weekly";

    /// <summary>
    /// The reset instant for one of this block's two windows.
    /// </summary>
    public DateTime? ResetsAtUtcFor(string window) =>
        window == "weekly" ? WeeklyResetsAtUtc : DailyResetsAtUtc;

    /// <summary>
    /// True when this payload has something real to show: capped, or over
    /// either cap.
    /// </summary>
    public bool Shown => Capped || UsedUp;

    /// <summary>
    /// The current notices - up to one per window, daily then weekly - as
    /// (Window, Key) pairs, one per window at or past NoticePercent. Empty
    /// when under the line, when the window has no reset boundary, or once
    /// a cap is used up.
    /// </summary>
    public IReadOnlyList<(string Window, string Key)> Notices(string idPrefix = "allowance")
    {
        var keys = new List<(string Window, string Key)>();
        // The !UsedUp test covers both windows, so a block over its weekly cap shows no daily
        // notice either, and vice versa. With a reset at 2024-05-02T00:00Z the key ends in
        // 2024-05-01, so every snapshot inside one daily window yields the same key.
        if (DailyPct is { } daily && daily >= NoticePercent && !UsedUp)
        {
            // The key carries the calendar date a day before the reset
            // instant rather than the raw timestamp.
            if (DailyResetsAtUtc is { } dailyReset)
                keys.Add(("daily", $"{idPrefix}-daily-{dailyReset.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}"));
        }

        // A reset at 2024-05-08T00:00Z gives a key ending in 2024-05-01: the start of that week,
        // stable for the whole window.
        if (WeeklyPct is { } weekly && weekly >= NoticePercent && !UsedUp)
        {
            // The weekly key carries the calendar date a week before the
            // reset instant.
            if (WeeklyResetsAtUtc is { } weeklyReset)
                keys.Add(("weekly", $"{idPrefix}-weekly-{weeklyReset.AddDays(-7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}"));
        }

        // Order is fixed: daily before weekly, so callers can take the first entry as the most
        // urgent by date.
        return keys;
    }

    /// <summary>
    /// Every notice across both meters, as (Meter, Window, Key) triples:
    /// this block's notices first, then voice's on a split payload. The
    /// Meter names which feature the notice belongs to ("chat" / "voice",
    /// or "" on a flat payload).
    /// </summary>
    public IReadOnlyList<(string Meter, string Window, string Key)> AllNotices()
    {
        var all = new List<(string Meter, string Window, string Key)>();

        // On a split payload the top-level block is chat's; a flat payload
        // carries no meter label.
        var self = this;
        // Chat keys use the default "allowance" prefix, while voice keys use "allowance-voice", so
        // the same window and date never collide across meters.
        foreach (var (window, key) in self.Notices())
            all.Add((self.Split ? "chat" : "", window, key));

        // Voice is only consulted on a split payload; a flat payload never carries one, since
        // Parse sets Voice only when split is true.
        if (self.Split && self.Voice is { } voice)
        {
            // Voice keys get their own prefix so dismissing one meter's
            // notice doesn't dismiss the other's.
            foreach (var (window, key) in voice.Notices("allowance-voice"))
                all.Add(("voice", window, key));
        }

        return all;
    }

    /// <summary>
    /// The "allowance" block of a snapshot root, or null when there is none,
    /// the JSON isn't an object, or neither meter has anything to show.
    ///
    /// A payload carrying split:true and a meters object yields the
    /// meters.chat block with Voice = meters.voice; a payload without them
    /// parses as the flat single-block form. Either way FirstWeekUntilUtc
    /// is the shared firstWeekUntil clock.
    /// </summary>
    public static AllowanceStatus? Parse(JsonElement root)
    {
        // Any other root shape, or an allowance value that is an array or scalar, yields null
        // rather than throwing.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("allowance", out var allowance) ||
            allowance.ValueKind != JsonValueKind.Object)
            return null;

        // Chat's block: meters.chat under a split payload, every field at
        // the top level otherwise.
        var chat = ParseBlock(allowance);
        // Only a literal JSON true counts; "true" as a string or 1 leaves the payload flat.
        var split = allowance.TryGetProperty("split", out var splitEl) && splitEl.ValueKind == JsonValueKind.True;
        AllowanceStatus voice = null;
        // With split:true but no meters object, chat stays the top-level block and Voice stays
        // null.
        if (split && allowance.TryGetProperty("meters", out var meters) && meters.ValueKind == JsonValueKind.Object)
        {
            // A malformed meters.chat keeps the top-level parse as chat's block instead of
            // dropping it.
            if (meters.TryGetProperty("chat", out var chatMeter) && chatMeter.ValueKind == JsonValueKind.Object)
                chat = ParseBlock(chatMeter);
            if (meters.TryGetProperty("voice", out var voiceMeter) && voiceMeter.ValueKind == JsonValueKind.Object)
                voice = ParseBlock(voiceMeter);
        }

        // The shared clock belongs to the snapshot, not to either meter.
        chat = chat with { Split = split, Voice = voice, FirstWeekUntilUtc = Time(allowance, "firstWeekUntil") };

        // Shown when the chat block has something to show, or when only
        // voice does.
        if (!chat.Shown)
        {
            // A voice-only payload still returns the chat record, which is the carrier for Voice
            // and the shared clock even when chat itself shows nothing.
            if (voice is null || !voice.Shown)
                return null;
        }

        return chat;
    }

    private static AllowanceStatus ParseBlock(JsonElement block) => new(
        Bool(block, "capped"),
        Int(block, "dailyPct"),
        Int(block, "weeklyPct"),
        Bool(block, "overDaily"),
        Bool(block, "overWeekly"),
        Time(block, "dailyResetsAt"),
        Time(block, "weeklyResetsAt"),
        Bool(block, "bonusActive"),
        Int(block, "bonusPctLeft"),
        Time(block, "bonusUntil"));

    /// <summary>
    /// GetInt32 throws on a fractional or out-of-range number such as 80.5, which Parse does not
    /// catch.
    /// </summary>
    private static int? Int(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    private static bool Bool(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A timestamp without an offset is read as UTC, not local time; unparseable strings become
    /// null rather than failing the block.
    /// </summary>
    private static DateTime? Time(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String &&
        DateTimeOffset.TryParse(v.GetString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var t) ? t.UtcDateTime : null;
}
