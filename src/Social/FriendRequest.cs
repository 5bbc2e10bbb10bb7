/*
 * Immutable record holding one friend request's counterpart, direction, source, and creation and
 * expiry times.
 */
using System;

namespace Lanvodex.Social;

/// <summary>
/// Record equality compares all eight values, so equal Ids alone do not make two requests equal.
/// </summary>
public sealed record FriendRequest(
    Guid Id,
    Guid OtherUserId,
    string OtherDisplayName,
    string OtherAvatarUrl,
    FriendRequestDirection Direction,
    FriendRequestSource Source,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt);
