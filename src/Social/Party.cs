namespace Lanvodex.Social;

using System;
using System.Collections.Generic;
using System.Linq;

// --- Party / group models -------------------------------------------------
// Pure data shapes for parties and the invites that bring players into them.

public sealed record Party(
    Guid Id,
    Guid OwnerId,
    IReadOnlyList<PartyMember> Members,
    bool Locked,
    bool WingmanEnabled,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Cap is six; &gt;= still reports full if the list ever exceeds six.
    /// </summary>
    public bool IsFull => Members.Count >= SocialLimits.MaxPartySize;
    /// <summary>
    /// Null when the user is absent; duplicates return the first match.
    /// </summary>
    public PartyMember? Find(Guid userId)
        => Members.FirstOrDefault(m => m.UserId == userId);
}

public sealed record PartyInvite(
    Guid   Id,
    Guid   PartyId,
    string Code,
    Guid   FromUserId,
    string FromDisplayName,
    string Game,
    int    MemberCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    string? FromAvatarUrl = null);
