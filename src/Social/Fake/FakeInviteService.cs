/*
 * Fake invite service that holds one pending invite code and creates or redeems party invite links
 * against the shared fake backend, reading and writing that state under the backend's Gate lock.
 * Creating a link pushes the current party's invite expiry forward and returns a link built from
 * the party code. Consuming takes and clears the pending code, joins through the backend's party
 * service, and maps the join error to an outcome. An expired invite can instead turn into an
 * outgoing friend request to the inviter.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Timer = System.Threading.Timer;

namespace Lanvodex.Social.Fake;

internal sealed class FakeInviteService : IInviteService
{
    private readonly FakePartyBackend b;
    public FakeInviteService(FakePartyBackend backend) => b = backend;

    public string? PendingCode { get { lock (b.Gate) return b.PendingInviteCode; } }

    public void SetPendingCode(string? code)
    {
        // Only the party code extracted from the text is kept, and it replaces any earlier code,
        // including with null.
        lock (b.Gate) b.PendingInviteCode = FriendCode.ExtractPartyCode(code);
    }

    public async Task<SocialResult<PartyInviteLink>> CreateLinkAsync(Guid partyId)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate)
        {
            var p = b.CurrentParty;
            if (p is null || p.Id != partyId) return SocialError.NotInParty;
            if (p.Locked && p.OwnerId != b.MeId) return SocialError.PartyLocked;
            // Each call restarts the expiry window from now, so the returned link and the party
            // carry the same expiry.
            p.InviteExpiresAt = DateTimeOffset.UtcNow.AddDays(SocialLimits.PartyInviteExpiryDays);
            return SocialResult<PartyInviteLink>.Success(
                new PartyInviteLink(p.Code, SocialLimits.InviteLinkBase + p.Code, p.InviteExpiresAt));
        }
    }

    public async Task<SocialResult<PendingInviteOutcome>> ConsumePendingAsync()
    {
        string? code;
        lock (b.Gate)
        {
            code = b.PendingInviteCode;
            // The code is cleared before the join, so every outcome, including a failed join,
            // drops it and a second call cannot redeem it again.
            b.PendingInviteCode = null;
        }
        if (code is null) return SocialResult<PendingInviteOutcome>.Success(PendingInviteOutcome.None);
        var join = await b.Services.Party.JoinAsync(code);
        if (join.Ok) return SocialResult<PendingInviteOutcome>.Success(PendingInviteOutcome.JoinedParty);
        if (join.Error == SocialError.Network) return SocialError.Network;
        if (join.Error == SocialError.InviteInvalid)
            return SocialResult<PendingInviteOutcome>.Success(PendingInviteOutcome.Invalid);
        if (join.Error == SocialError.InviteExpired)
        {
            var sent = false;
            lock (b.Gate)
            {
                // A request is queued only when the expired code's party and its inviter are
                // known, the inviter is not already a friend, neither side blocks the other, and
                // no outgoing request to them exists yet.
                if (b.PartiesByCode.TryGetValue(code, out var p)
                    && b.People.TryGetValue(p.InviterId, out var inviter)
                    && !b.FriendsById.ContainsKey(inviter.Id)
                    && !b.IsBlockedEitherWay(inviter.Id)
                    && b.Outgoing.All(r => r.OtherUserId != inviter.Id))
                {
                    b.Outgoing.Add(b.NewRequest(inviter, FriendRequestDirection.Outgoing,
                        FriendRequestSource.InviteLink));
                    sent = true;
                }
            }
            if (!sent) return SocialResult<PendingInviteOutcome>.Success(PendingInviteOutcome.Expired);
            // Raised only after the lock is released, and only when a request was added.
            b.RaiseFriendsChanged();
            return SocialResult<PendingInviteOutcome>.Success(PendingInviteOutcome.FriendRequestSent);
        }
        // Any other join error passes through unchanged.
        return join.Error;
    }
}
