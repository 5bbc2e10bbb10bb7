using System.Text;

namespace Lanvodex.Social;

/// <summary>The limits that apply to friends, parties, messages and the party voice call.</summary>
public static class SocialLimits
{
    /// <summary>The network caps a party at six people.</summary>
    public const int MaxPartySize = 6;

    /// <summary>The cap on each person's own friend list.</summary>
    public const int FriendLimit = 200;

    /// <summary>A sent friend request expires unanswered after fourteen days.</summary>
    public const int FriendRequestExpiryDays = 14;

    /// <summary>A sent party invite expires after seven days.</summary>
    public const int PartyInviteExpiryDays = 7;

    /// <summary>
    /// The party invite expiry above covers seven days; this is a separate span, counted in
    /// minutes.
    /// </summary>
    public const int PartyInvitePendingMinutes = 10;

    /// <summary>Chosen display names are three to twenty letters, numbers or spaces.</summary>
    public const int DisplayNameMinLength = 3;

    public const int DisplayNameMaxLength = 20;

    public const int DefaultPartyTextRetentionHours = 24;

    public const int VoiceTokenTtlMinutes = 10;

    public const int VoiceAloneGraceSeconds = 60;

    public const int VoiceIdleMinutesDefault = 20;

    public const int VoiceEmptyRoomMinutes = 2;

    public const int PresenceHeartbeatSeconds = 60;

    /// <summary>
    /// 150 seconds is two and a half heartbeats of 60 seconds, so one late heartbeat alone does not
    /// show a person as offline.
    /// </summary>
    public const int PresenceOfflineAfterSeconds = 150;

    public const int AutoAwayMinutesDefault = 10;

    public const int AvatarSide = 256;

    /// <summary>
    /// 150 × 1024 = 153,600 bytes.
    /// </summary>
    public const int AvatarMaxBytes = 150 * 1024;

    public const int PartyMessageMaxLength = 1000;

    public const int SharedReplyExcerptMaxLength = 8000;

    /// <summary>Limits on a picture sent with a party message.</summary>
    public const int PartyImageMaxSide = 1600;

    public const int PartyImageMaxJpegBytes = 400_000;

    public const int PartyImageMaxGifBytes = 2_000_000;

    /// <summary>How many pictures an account may send in ten minutes.</summary>
    public const int PartyImagesPer10Minutes = 30;

    /// <summary>One message carries at most this many pictures.</summary>
    public const int PartyPicturesPerMessage = 10;

    public const string InviteLinkBase = "https://party-links.example/p/";

    /// <summary>A grapheme is what a person counts — an emoji or an accented letter is one, whatever it is
    /// made of underneath. Browsers limit by code units, so they count differently on every client.</summary>
    public static int MessageLength(string text) =>
        new System.Globalization.StringInfo(text ?? "").LengthInTextElements;

    /// <summary>A display name has no leading or trailing spaces and is made of letters, digits and spaces,
    /// within the length limits.</summary>
    public static bool IsValidDisplayName(string name)
    {
        // Rejects names that are null, empty or padded with spaces instead of trimming them, so
        // the stored name is exactly what was checked.
        if (string.IsNullOrEmpty(name) || name != name.Trim())
            return false;

        int letters = 0;
        // Counts by rune, so a character outside the Basic Multilingual Plane counts once toward
        // the length limits rather than as two UTF-16 units.
        foreach (var rune in name.EnumerateRunes())
        {
            if (!Rune.IsLetterOrDigit(rune) && rune.Value != ' ')
                return false;
            letters++;
        }

        // For example, "Ana 7" is five runes, which is inside the range of 3 to 20.
        return letters >= DisplayNameMinLength && letters <= DisplayNameMaxLength;
    }
}
