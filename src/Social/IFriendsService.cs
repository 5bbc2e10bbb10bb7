/*
 * Defines the friends contract: read-only snapshots of the profile, friend code, friends, incoming
 * and outgoing requests and blocked users, plus async operations that return SocialResult, or
 * FriendInviteResult for email invites. Changed passes no arguments, so listeners reread the
 * snapshot properties they need.
 */
namespace Lanvodex.Social;

public interface IFriendsService
{
    SocialProfile Me { get; }
    string MyCode { get; }
    IReadOnlyList<Friend> Friends { get; }
    IReadOnlyList<FriendRequest> IncomingRequests { get; }
    IReadOnlyList<FriendRequest> OutgoingRequests { get; }
    IReadOnlyList<BlockedUser> Blocked { get; }
    bool IsFriend(Guid userId);

    Task<SocialResult> RefreshAsync();
    /// <summary>
    /// The new code comes back as the string value of the result.
    /// </summary>
    Task<SocialResult<string>> RegenerateCodeAsync();
    Task<SocialResult> SendRequestAsync(string friendCode);
    /// <summary>
    /// Unlike SendRequestAsync, this targets a user by Guid rather than by friend code.
    /// </summary>
    Task<SocialResult> SendRequestToMemberAsync(Guid userId);
    Task<SocialResult> AcceptAsync(Guid requestId);
    Task<SocialResult> DeclineAsync(Guid requestId);
    Task<SocialResult> CancelRequestAsync(Guid requestId);
    Task<SocialResult> RemoveAsync(Guid friendId);
    Task<SocialResult> SetMutedAsync(Guid friendId, bool muted);
    Task<SocialResult> BlockAsync(Guid userId);
    Task<SocialResult> UnblockAsync(Guid userId);
    Task<SocialResult> ReportAsync(Guid userId, ReportReason reason, string note, Guid? partyId);
    Task<SocialResult> SetDisplayNameAsync(string displayName);
    Task<SocialResult> SetPrivacyAsync(FriendAddPolicy addPolicy, bool showWhatImPlaying, bool findMeThroughSteam);

    bool AvatarUploadsAllowed { get; }
    /// <summary>
    /// The avatar is passed as raw bytes; AvatarUploadsAllowed is exposed alongside so callers can
    /// check it first.
    /// </summary>
    Task<SocialResult> SetAvatarAsync(byte[] webp);
    Task<SocialResult> RemoveAvatarAsync();

    FriendInviteState InviteState { get; }
    Task<FriendInviteResult> InviteByEmailAsync(string email);

    event Action? Changed;
}
