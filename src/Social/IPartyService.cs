/*
 * Defines party management: the Current party and pending invites, calls to create, invite, join,
 * leave, kick, mute, lock and toggle Wingman, voice grant and wake calls, and events for changes,
 * invites, dissolution and voice wakes.
 */
namespace Lanvodex.Social;

public interface IPartyService
{
    Party? Current { get; }
    IReadOnlyList<PartyInvite> PendingInvites { get; }

    /// Fails <see cref="SocialError.AlreadyInParty"/>.
    Task<SocialResult<Party>> CreateAsync();

    Task<SocialResult> InviteAsync(Guid friendId);

    /// A shareable invite code for the current Party.
    Task<SocialResult<PartyInviteLink>> InviteLinkAsync();

    /// Join by invite code.
    Task<SocialResult<Party>> JoinAsync(string inviteCode, string? via = null);
    Task<SocialResult> DeclineInviteAsync(Guid inviteId);

    Task<SocialResult> LeaveAsync();

    Task<SocialResult> KickAsync(Guid userId);
    Task<SocialResult> SetMutedByLeaderAsync(Guid userId, bool muted);

    Task<SocialResult> LockAsync(bool locked);
    Task<SocialResult> SetWingmanEnabledAsync(bool enabled);

    Task<SocialResult<VoiceGrant>> GetVoiceGrantAsync();
    Task<SocialResult> SendVoiceWakeAsync();
    /// <summary>
    /// Returns a plain Task, so no SocialResult reports its outcome.
    /// </summary>
    Task ReportVoiceLeftAsync(string reason);

    event Action? Changed;
    event Action<PartyInvite>? InviteReceived;
    event Action<Guid>? InviteDeclined;
    /// <summary>
    /// Handlers get a PartyEndReason: the user left, was kicked, or the party dissolved.
    /// </summary>
    event Action<PartyEndReason>? Dissolved;
    event Action<Guid>? VoiceWake;
}
