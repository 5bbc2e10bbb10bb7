namespace Lanvodex.Social;

/// Invite links for a Party and the pending invite code of this client.
public interface IInviteService
{
    /// Requests the invite link of the given Party.
    Task<SocialResult<PartyInviteLink>> CreateLinkAsync(Guid partyId);

    /// Stage an inbound invite code for later consumption.
    void SetPendingCode(string code);

    /// The currently held invite code, without side effects.
    string? PendingCode { get; }

    /// Resolve and clear the pending code.
    Task<SocialResult<PendingInviteOutcome>> ConsumePendingAsync();
}
