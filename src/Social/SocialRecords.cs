namespace Lanvodex.Social;

/// <summary>A person's presence as others see it.</summary>
public sealed record PresenceState(bool Online, string? Game, bool InParty, int PartySize, DateTimeOffset? LastSeen, bool Away, DateTimeOffset? AwaySince)
{
    /// <summary>Nothing known yet: offline, no game, no party.</summary>
    public static PresenceState Unknown { get; } = new(false, null, false, 0, null, false, null);
}

/// <summary>One member of a party; PresentHidden marks a member online but hidden.</summary>
public sealed record PartyMember(Guid UserId, string DisplayName, string? AvatarUrl, string? Game, bool IsOwner, bool MutedByLeader, DateTimeOffset JoinedAt, bool PresentHidden);

public sealed record BlockedUser(Guid UserId, string DisplayName, DateTimeOffset BlockedAt);

/// <summary>Whether email invites are offered, and this week's allowance.</summary>
public sealed record FriendInviteState(bool Enabled, int PerWeek, int UsedThisWeek)
{
    public static FriendInviteState Off { get; } = new(false, 0, 0);
}

/// <summary>The outcome of an email invite; a RateLimited one says which window and its limit.</summary>
public readonly record struct FriendInviteResult(SocialError Error, bool HourlyWindow = false, int Limit = 0)
{
    public bool Ok => Error == SocialError.None;

    public static FriendInviteResult Success => new(SocialError.None);

    public static implicit operator FriendInviteResult(SocialError error) => new(error);
}

/// <summary>What the party voice call should do next: join (asking the party to join too when
/// SendWake), leave for LeaveReason, or only ask the party to join.</summary>
public readonly record struct VoiceGateStep(bool JoinCall, string? LeaveReason, bool SendWake)
{
    public static VoiceGateStep None => default;

    public static VoiceGateStep Join(bool sendWake) => new(true, null, sendWake);

    public static VoiceGateStep Leave(string reason) => new(false, reason, false);
}
