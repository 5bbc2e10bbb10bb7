/*
 * Fake party service that creates, joins, leaves and manages a single current party held in the
 * shared FakePartyBackend. Each public operation awaits simulated latency, fails on NetworkDown,
 * then validates and changes party state under b.Gate before calling backend helpers such as
 * EnterParty, PostToParty, RemoveMember or LeaveCurrentAsMe and raising events outside the lock.
 * Callers receive Snapshot copies rather than the live party. Owner-only actions go through
 * OwnerCheck, and inviting an online friend starts a background task that adds them a few seconds
 * later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Timer = System.Threading.Timer;

namespace Lanvodex.Social.Fake;

// The fake party services share one backend so invites and join results line
// up.

internal sealed class FakePartyService : IPartyService
{
    /// <summary>
    /// Shared backend; its Gate lock guards the party, invite, member and friend state read here.
    /// </summary>
    private readonly FakePartyBackend b;
    public FakePartyService(FakePartyBackend backend) => b = backend;

    public event Action? Changed;
    public event Action<PartyInvite>? InviteReceived;
    public event Action<Guid>? InviteDeclined;
    public event Action<PartyEndReason>? Dissolved;
    public event Action<Guid>? VoiceWake;

    internal void RaiseChanged() => b.Raise(Changed);

    internal void RaiseVoiceWake(Guid from)
    {
        // The handler is copied so an unsubscribe after the null check cannot leave a null
        // delegate to call.
        var handler = VoiceWake;
        if (handler is not null) b.Raise(() => handler(from));
    }

    internal void RaiseInviteReceived(PartyInvite invite)
    {
        var handler = InviteReceived;
        if (handler is not null) b.Raise(() => handler(invite));
    }

    internal void RaiseInviteDeclined(Guid friendId)
    {
        var handler = InviteDeclined;
        if (handler is not null) b.Raise(() => handler(friendId));
    }

    internal void RaiseDissolved(PartyEndReason reason)
    {
        var handler = Dissolved;
        if (handler is not null) b.Raise(() => handler(reason));
    }

    public Party? Current
    {
        // Returns a snapshot of the live party, or null when not in one.
        get { lock (b.Gate) return b.CurrentParty?.Snapshot(); }
    }

    public IReadOnlyList<PartyInvite> PendingInvites
    {
        get
        {
            // Offline mode hides all invites; otherwise expired invites are only filtered out on
            // read and stay in the backend list.
            lock (b.Gate) return b.Offline
                ? new List<PartyInvite>()
                : b.Invites.Where(i => i.ExpiresAt > DateTimeOffset.UtcNow).ToList();
        }
    }

    public async Task<SocialResult<Party>> CreateAsync()
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        FakeParty party;
        lock (b.Gate)
        {
            // Only one party at a time; the caller must leave the current one first.
            if (b.CurrentParty is not null) return SocialError.AlreadyInParty;
            party = b.NewParty(b.MeId);
            party.Members.Add(b.MyMember(owner: true));
            // The creator is added as owner and a PartyCreated line opens the history before the
            // party becomes current.
            party.History.Add(b.SysLine(PartySystemEvent.PartyCreated, b.Me.DisplayName));
        }
        b.EnterParty(party);
        return SocialResult<Party>.Success(party.Snapshot());
    }

    public async Task<SocialResult> InviteAsync(Guid friendId)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        bool sendJoin;
        lock (b.Gate)
        {
            var p = b.CurrentParty;
            if (p is null) return SocialError.NotInParty;
            // The target must appear both in the friend list and in People; either gap is
            // NotFound.
            if (!b.FriendsById.ContainsKey(friendId) || !b.People.TryGetValue(friendId, out var person))
                return SocialError.NotFound;
            // Inviting someone already in the party succeeds with no effect, and this is checked
            // before the size limit, so a full party still returns success for its own members.
            if (p.Members.Any(m => m.UserId == friendId)) return SocialResult.Success;
            if (p.Members.Count >= SocialLimits.MaxPartySize) return SocialError.PartyFull;
            // In a locked party only the owner may invite.
            if (p.Locked && p.OwnerId != b.MeId) return SocialError.PartyLocked;
            if (b.IsBlockedEitherWay(friendId)) return SocialError.Blocked;
            // Offline friends are accepted but never join; only online ones get a scripted join.
            sendJoin = person.Online;
        }
        // The task is not awaited, so InviteAsync returns success before the friend actually
        // joins.
        if (sendJoin) _ = JoinLaterAsync(friendId);
        return SocialResult.Success;
    }

    private async Task JoinLaterAsync(Guid friendId)
    {
        // Waits a random delay drawn between 1500 and 3500 milliseconds before adding the friend
        // as a member.
        await b.ScriptDelay(b.NextInt(1500, 3500)).ConfigureAwait(false);
        b.AddKnownMember(friendId);
    }

    public Task<SocialResult<PartyInviteLink>> InviteLinkAsync()
    {
        Guid? id;
        // Only the id is read under the lock; the invite service builds the link and checks the
        // party again itself.
        lock (b.Gate) id = b.CurrentParty?.Id;
        if (id is null) return Task.FromResult<SocialResult<PartyInviteLink>>(SocialError.NotInParty);
        return b.Services.Invites.CreateLinkAsync(id.Value);
    }

    public async Task<SocialResult<Party>> JoinAsync(string inviteCode, string? via = null)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        // A null result from ExtractPartyCode means the text held no usable code.
        var code = FriendCode.ExtractPartyCode(inviteCode);
        if (code is null) return SocialError.InviteInvalid;

        FakeParty party;
        PartyMessage? joinedNotice;
        lock (b.Gate)
        {
            if (!b.PartiesByCode.TryGetValue(code, out party)) return SocialError.InviteInvalid;
            // Joining the party you are already in returns its snapshot with no change.
            if (b.CurrentParty?.Id == party.Id) return SocialResult<Party>.Success(party.Snapshot());
            var invite = b.Invites.FirstOrDefault(i => i.PartyId == party.Id);
            // Expired when either the invite for this party or the party's own invite window has
            // passed; a party whose InviteExpiresAt was yesterday is expired even with no invite
            // entry.
            var expired = (invite is not null && invite.ExpiresAt <= DateTimeOffset.UtcNow)
                          || party.InviteExpiresAt <= DateTimeOffset.UtcNow;
            if (expired)
            {
                // The expiry check comes before the empty, full, locked and blocked checks, so an
                // expired code reports InviteExpired even for a full party.
                if (invite is not null) b.Invites.Remove(invite);
                return SocialError.InviteExpired;
            }
            // An empty party is treated like an expired invite.
            if (party.Members.Count == 0) return SocialError.InviteExpired;
            if (party.Members.Count >= SocialLimits.MaxPartySize) return SocialError.PartyFull;
            // A locked party refuses every joiner by code, whereas for invites the owner can
            // bypass the lock.
            if (party.Locked) return SocialError.PartyLocked;
            // Refused if any current member is blocked in either direction.
            if (party.Members.Any(m => b.IsBlockedEitherWay(m.UserId))) return SocialError.Blocked;
        }

        // The old party is left only after all checks pass, so a refused join keeps the user in
        // their current party.
        if (b.CurrentParty is not null) b.LeaveCurrentAsMe(PartyEndReason.YouLeft);

        lock (b.Gate)
        {
            // The new member is added as non-owner with a MemberJoined line, then EnterParty makes
            // the party current.
            party.Members.Add(b.MyMember(owner: false));
            joinedNotice = b.SysLine(PartySystemEvent.MemberJoined, b.Me.DisplayName);
            party.History.Add(joinedNotice);
        }
        b.EnterParty(party);
        return SocialResult<Party>.Success(party.Snapshot());
    }

    public async Task<SocialResult> DeclineInviteAsync(Guid inviteId)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate)
        {
            // RemoveAll returns how many were removed; zero means no invite had that id.
            if (b.Invites.RemoveAll(i => i.Id == inviteId) == 0) return SocialError.NotFound;
        }
        RaiseChanged();
        return SocialResult.Success;
    }

    public async Task<SocialResult> LeaveAsync()
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate) { if (b.CurrentParty is null) return SocialError.NotInParty; }
        b.LeaveCurrentAsMe(PartyEndReason.YouLeft);
        return SocialResult.Success;
    }

    private SocialError OwnerCheck(out FakeParty party)
    {
        // Every caller holds b.Gate when calling this; party may be null, and then the result is
        // NotInParty.
        party = b.CurrentParty;
        if (party is null) return SocialError.NotInParty;
        // SocialError.None signals that the current user owns the party.
        return party.OwnerId == b.MeId ? SocialError.None : SocialError.NotOwner;
    }

    public async Task<SocialResult> KickAsync(Guid userId)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate)
        {
            var check = OwnerCheck(out var p);
            if (check != SocialError.None) return check;
            // The owner cannot kick themselves, and the target must be a current member.
            if (userId == b.MeId || p.Members.All(m => m.UserId != userId)) return SocialError.NotFound;
        }
        // Removal and its MemberKicked line happen outside the lock.
        b.RemoveMember(userId, PartySystemEvent.MemberKicked);
        return SocialResult.Success;
    }

    public async Task<SocialResult> SetMutedByLeaderAsync(Guid userId, bool muted)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate)
        {
            var check = OwnerCheck(out var p);
            if (check != SocialError.None) return check;
            var member = p.Members.FirstOrDefault(x => x.UserId == userId);
            if (member is null) return SocialError.NotFound;
            // A changed copy is built with a with expression and swapped in through ReplaceMember.
            p.ReplaceMember(member with { MutedByLeader = muted });
        }
        RaiseChanged();
        return SocialResult.Success;
    }

    public async Task<SocialResult> LockAsync(bool locked)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        PartyMessage notice;
        lock (b.Gate)
        {
            var check = OwnerCheck(out var p);
            if (check != SocialError.None) return check;
            // Setting the current state again succeeds with no notice and no event.
            if (p.Locked == locked) return SocialResult.Success;
            p.Locked = locked;
            notice = b.SysLine(locked ? PartySystemEvent.Locked : PartySystemEvent.Unlocked, b.Me.DisplayName);
        }
        // The system line is posted after the lock is released and does not count as unread.
        b.PostToParty(notice, countsAsUnread: false);
        RaiseChanged();
        return SocialResult.Success;
    }

    public async Task<SocialResult> SetWingmanEnabledAsync(bool enabled)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        PartyMessage notice;
        lock (b.Gate)
        {
            var check = OwnerCheck(out var p);
            if (check != SocialError.None) return check;
            // Setting the current state again succeeds with no notice and no event.
            if (p.WingmanEnabled == enabled) return SocialResult.Success;
            p.WingmanEnabled = enabled;
            notice = b.SysLine(enabled ? PartySystemEvent.WingmanEnabled : PartySystemEvent.WingmanDisabled,
                b.Me.DisplayName);
        }
        b.PostToParty(notice, countsAsUnread: false);
        RaiseChanged();
        return SocialResult.Success;
    }

    public async Task<SocialResult<VoiceGrant>> GetVoiceGrantAsync()
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate)
        {
            var p = b.CurrentParty;
            if (p is null) return SocialError.NotInParty;
            // Voice needs at least two members.
            if (p.Members.Count < 2) return SocialError.PartyTooSmall;
            // The room name uses the party id in N format (32 hex digits, no hyphens), and the
            // grant expires VoiceTokenTtlMinutes from now.
            return SocialResult<VoiceGrant>.Success(new VoiceGrant(
                "wss://voice.fake.invalid", $"party-{p.Id:N}", "fake-token",
                DateTimeOffset.UtcNow.AddMinutes(SocialLimits.VoiceTokenTtlMinutes), b.VoiceIdleMinutes));
        }
    }

    public async Task<SocialResult> SendVoiceWakeAsync()
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        // Only membership is checked; no wake is delivered to other members.
        lock (b.Gate) { if (b.CurrentParty is null) return SocialError.NotInParty; }
        return SocialResult.Success;
    }

    // Nobody to report to in the fake.
    public Task ReportVoiceLeftAsync(string reason) => Task.CompletedTask;
}
