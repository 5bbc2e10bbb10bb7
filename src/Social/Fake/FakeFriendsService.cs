/*
 * Implements the friends service over the shared FakePartyBackend, whose Gate lock guards every
 * read and write of the backend's state. Most operations first await a simulated latency, fail
 * with Network if the backend is down, change the backend's collections under the lock, and raise
 * events only after the lock is released. A request to an unknown code creates a person on the
 * spot. That request, and every party-member request, is accepted after a scripted delay by
 * AcceptLaterAsync. Blocking clears friendship, requests and party invites, and email invites are
 * rate-limited over a rolling seven-day window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lanvodex.Social.Fake;

/// <summary>Friends book over the shared <c>FakePartyBackend</c>; scripts connect/accept on delays.</summary>
internal sealed class FakeFriendsService : IFriendsService
{
    /// <summary>
    /// Holds all friend, request, block and profile state; its Gate must be held for any access to
    /// these collections.
    /// </summary>
    private readonly FakePartyBackend b;

    // Email invites are a local log here.
    private readonly List<DateTimeOffset> _emailInvites = new();

    public FakeFriendsService(FakePartyBackend backend) => b = backend;

    public event Action? Changed;
    /// <summary>
    /// Handlers are dispatched through the backend's Raise rather than invoked directly; every
    /// caller here invokes this after leaving the lock.
    /// </summary>
    internal void RaiseChanged() => b.Raise(Changed);

    public SocialProfile Me { get { lock (b.Gate) return b.Me; } }
    public string MyCode { get { lock (b.Gate) return b.Me.FriendCode; } }
    /// <summary>
    /// Returns a new list sorted by display name, so callers get a snapshot that stays valid after
    /// the lock is released.
    /// </summary>
    public IReadOnlyList<Friend> Friends { get { lock (b.Gate) return b.FriendsById.Values.OrderBy(f => f.DisplayName).ToList(); } }
    /// <summary>
    /// Expired requests stay in the backend lists and are only filtered out here, so they can
    /// disappear from view without a Changed event.
    /// </summary>
    public IReadOnlyList<FriendRequest> IncomingRequests { get { lock (b.Gate) return b.Incoming.Where(Live).ToList(); } }
    public IReadOnlyList<FriendRequest> OutgoingRequests { get { lock (b.Gate) return b.Outgoing.Where(Live).ToList(); } }
    public IReadOnlyList<BlockedUser> Blocked { get { lock (b.Gate) return b.BlockedList.ToList(); } }
    public bool IsFriend(Guid userId) { lock (b.Gate) return b.FriendsById.ContainsKey(userId); }

    private static bool Live(FriendRequest r) => r.ExpiresAt > DateTimeOffset.UtcNow;

    public async Task<SocialResult> RefreshAsync()
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        // Backend state is always current here, so a refresh only notifies listeners.
        RaiseChanged();
        return SocialResult.Success;
    }

    public async Task<SocialResult<string>> RegenerateCodeAsync()
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        string code;
        lock (b.Gate)
        {
            // The old code is replaced, so SendRequestAsync's self-add check compares against the
            // new one from now on.
            code = FriendCode.NewFriendCode();
            b.Me = b.Me with { FriendCode = code };
        }
        RaiseChanged();
        return SocialResult<string>.Success(code);
    }

    public async Task<SocialResult> SendRequestAsync(string friendCode)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        if (!FriendCode.IsFriendCode(friendCode)) return SocialError.CodeInvalid;
        // Format then Normalize gives one canonical form, so codes that differ only in formatting
        // compare equal.
        var normalized = FriendCode.Normalize(FriendCode.Format(friendCode));

        bool becameFriend = false;
        bool scripted = false;
        FakePerson? target;
        lock (b.Gate)
        {
            // Checked under the lock because RegenerateCodeAsync can change Me concurrently.
            if (FriendCode.Normalize(b.Me.FriendCode) == normalized) return SocialError.SelfAdd;
            target = b.People.Values.FirstOrDefault(p => FriendCode.Normalize(p.Code) == normalized);
            if (target == null)
            {
                // An unknown code whose normalized form ends in "ZZ" reports NotFound. Any other
                // unknown code creates a new online person holding it, marked as scripted so it is
                // accepted later.
                if (normalized.EndsWith("ZZ")) return SocialError.NotFound;
                target = b.NewPerson(null, FakePresence.Online);
                target.Code = FriendCode.Format(friendCode);
                scripted = true;
            }
            SocialError err = CanRequest(target);
            if (err != SocialError.None) return err;

            // If the target has already sent me a request, sending one back completes the
            // friendship at once: their request is consumed and no outgoing request is added.
            var theirs = b.Incoming.FirstOrDefault(r => r.OtherUserId == target.Id);
            if (theirs != null) // mutual
            {
                b.Incoming.Remove(theirs);
                b.AddFriend(target);
                becameFriend = true;
            }
            else b.Outgoing.Add(b.NewRequest(target, FriendRequestDirection.Outgoing, FriendRequestSource.Code));
        }
        RaiseChanged();
        // Not awaited, so this call returns before the acceptance happens. It runs only for a
        // person created by this call who did not become a friend immediately.
        if (scripted && !becameFriend) AcceptLaterAsync(target.Id);
        return SocialResult.Success;
    }

    public async Task<SocialResult> SendRequestToMemberAsync(Guid userId)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate)
        {
            // The target must be a current party member. With no party, or no member with this
            // UserId, the result is NotInParty, before the person is looked up.
            if (b.CurrentParty == null || b.CurrentParty.Members.All(m => m.UserId != userId)) return SocialError.NotInParty;
            if (!b.People.TryGetValue(userId, out var target)) return SocialError.NotFound;
            // viaParty lets targets whose policy is SteamFriendsOnly through.
            SocialError err = CanRequest(target, viaParty: true);
            if (err != SocialError.None) return err;
            b.Outgoing.Add(b.NewRequest(target, FriendRequestDirection.Outgoing, FriendRequestSource.Party));
        }
        RaiseChanged();
        AcceptLaterAsync(userId);
        return SocialResult.Success;
    }

    /// <summary>
    /// The checks run in order and the first failure wins, so a blocked user who is also a friend
    /// reports Blocked. Only a live outgoing request counts as pending, so an expired one can be
    /// sent again.
    /// </summary>
    private SocialError CanRequest(FakePerson target, bool viaParty = false) // Gate held
    {
        if (b.IsBlockedEitherWay(target.Id)) return SocialError.Blocked;
        if (b.FriendsById.ContainsKey(target.Id)) return SocialError.AlreadyFriends;
        if (b.Outgoing.Any(r => r.OtherUserId == target.Id && Live(r))) return SocialError.RequestPending;
        // Because the test is >=, no new request is allowed once the friend count reaches
        // FriendLimit.
        if (b.FriendsById.Count >= SocialLimits.FriendLimit) return SocialError.FriendLimitReached;
        if (target.Policy == FriendAddPolicy.Nobody) return SocialError.NotAllowed;
        if (target.Policy == FriendAddPolicy.SteamFriendsOnly && !viaParty) return SocialError.NotAllowed;
        return SocialError.None;
    }

    private async Task AcceptLaterAsync(Guid userId)
    {
        // ConfigureAwait(false) lets the rest run on any thread, which is why the state is touched
        // only inside the lock.
        await b.ScriptDelay(3000).ConfigureAwait(false);
        lock (b.Gate)
        {
            // A request cancelled, or removed by a block, during the delay is gone here and the
            // acceptance is skipped; an expired one left from before is not taken for it.
            var req = b.Outgoing.FirstOrDefault(r => r.OtherUserId == userId && Live(r));
            // If the person is no longer in People, the request is left as it is and nothing is
            // raised.
            if (req == null || !b.People.TryGetValue(userId, out var p)) return;
            b.Outgoing.Remove(req);
            b.AddFriend(p);
        }
        RaiseChanged();
        // Also raises a presence event for the new friend.
        b.RaisePresenceChanged(userId);
    }

    public async Task<SocialResult> AcceptAsync(Guid requestId)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        Guid userId;
        lock (b.Gate)
        {
            var req = b.Incoming.FirstOrDefault(r => r.Id == requestId);
            if (req == null) return SocialError.NotFound;
            // An expired request is removed and reports InviteExpired, so a second accept of the
            // same id then gets NotFound.
            if (!Live(req)) { b.Incoming.Remove(req); return SocialError.InviteExpired; }
            // The limit is checked after expiry, and hitting it leaves the live request in place
            // so it can be accepted later.
            if (b.FriendsById.Count >= SocialLimits.FriendLimit) return SocialError.FriendLimitReached;
            b.Incoming.Remove(req);
            // If the sender is not in People, the request is still consumed and Success is
            // returned, but no friend is added.
            if (b.People.TryGetValue(req.OtherUserId, out var p)) b.AddFriend(p);
            userId = req.OtherUserId;
        }
        RaiseChanged();
        b.RaisePresenceChanged(userId);
        return SocialResult.Success;
    }

    public Task<SocialResult> DeclineAsync(Guid requestId) => RemoveRequest(b.Incoming, requestId);
    public Task<SocialResult> CancelRequestAsync(Guid requestId) => RemoveRequest(b.Outgoing, requestId);

    private async Task<SocialResult> RemoveRequest(List<FriendRequest> list, Guid requestId)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate)
        {
            // Zero removals means the id was not in this list, which gives NotFound.
            if (list.RemoveAll(r => r.Id == requestId) == 0) return SocialError.NotFound;
        }
        RaiseChanged();
        return SocialResult.Success;
    }

    public async Task<SocialResult> RemoveAsync(Guid friendId)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate)
        {
            // Only the friendship is dropped; requests and blocks are not touched.
            if (!b.FriendsById.Remove(friendId)) return SocialError.NotFound;
        }
        RaiseChanged();
        return SocialResult.Success;
    }

    public async Task<SocialResult> SetMutedAsync(Guid friendId, bool muted)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate)
        {
            if (!b.FriendsById.TryGetValue(friendId, out var f)) return SocialError.NotFound;
            // Friends are records, so muting stores a modified copy under the same id.
            b.FriendsById[friendId] = f with { MutedByMe = muted };
        }
        RaiseChanged();
        return SocialResult.Success;
    }

    public async Task<SocialResult> BlockAsync(Guid userId)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate)
        {
            // Blocking an already-blocked user returns Success and raises no events.
            if (b.BlockedList.Any(x => x.UserId == userId)) return SocialResult.Success;
            // An unknown user is still blocked, recorded under the name "?".
            var name = b.People.TryGetValue(userId, out var p) ? p.Name : "?";
            b.FriendsById.Remove(userId);
            b.Incoming.RemoveAll(r => r.OtherUserId == userId);
            b.Outgoing.RemoveAll(r => r.OtherUserId == userId);
            // Party invites from the blocked user are dropped, which is why a party event follows
            // the Changed event.
            b.Invites.RemoveAll(i => i.FromUserId == userId);
            b.BlockedList.Add(new BlockedUser(userId, name, DateTimeOffset.UtcNow));
        }
        RaiseChanged();
        b.RaisePartyChanged();
        return SocialResult.Success;
    }

    public async Task<SocialResult> UnblockAsync(Guid userId)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate)
        {
            // Unblocking does not restore the friendship or any requests cleared by the block.
            if (b.BlockedList.RemoveAll(x => x.UserId == userId) == 0) return SocialError.NotFound;
        }
        RaiseChanged();
        return SocialResult.Success;
    }

    public async Task<SocialResult> ReportAsync(Guid userId, ReportReason reason, string? note, Guid? partyId)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate)
        {
            // Only checks that the user exists; the reason, note and party id are not used.
            if (!b.People.ContainsKey(userId)) return SocialError.NotFound;
        }
        return SocialResult.Success;
    }

    public async Task<SocialResult> SetDisplayNameAsync(string displayName)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        // Null is treated as empty and the name is trimmed before validation, so "  Ana  " is
        // stored as "Ana".
        var name = (displayName ?? "").Trim();
        if (!SocialLimits.IsValidDisplayName(name)) return SocialError.DisplayNameInvalid;
        lock (b.Gate)
        {
            b.Me = b.Me with { DisplayName = name };
            var mine = b.CurrentParty?.Members.FirstOrDefault(m => m.UserId == b.MeId);
            // Keeps my member row in the current party showing the same name.
            if (mine != null) b.CurrentParty!.ReplaceMember(mine with { DisplayName = name });
        }
        RaiseChanged();
        b.RaisePartyChanged();
        return SocialResult.Success;
    }

    public FriendInviteState InviteState
    {
        get
        {
            lock (b.Gate)
            {
                var cutoff = DateTimeOffset.UtcNow.AddDays(-7);
                // Reports a limit of 3 and the number of invites sent within the last seven days;
                // older timestamps are kept but not counted.
                return new FriendInviteState(true, 3, _emailInvites.Count(t => t > cutoff));
            }
        }
    }

    public async Task<FriendInviteResult> InviteByEmailAsync(string email)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        if (!FriendInvite.LooksLikeEmail(email)) return SocialError.InvalidEmail;
        // The fake backend's "signed-in" address.
        if (FriendInvite.SameAddress(email, "me@example.com")) return SocialError.OwnEmail;
        lock (b.Gate)
        {
            var cutoff = DateTimeOffset.UtcNow.AddDays(-7);
            // For example, invites sent on days 1, 2 and 3 block a fourth until the day-1 invite
            // is more than seven days old.
            if (_emailInvites.Count(t => t > cutoff) >= 3)
                return new FriendInviteResult(SocialError.RateLimited, false, 3);
            _emailInvites.Add(DateTimeOffset.UtcNow);
        }
        return FriendInviteResult.Success;
    }

    public bool AvatarUploadsAllowed => true;

    public async Task<SocialResult> SetAvatarAsync(byte[] webp)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        // Empty or oversized data is rejected with NotAllowed before anything is stored.
        if (webp.Length == 0 || webp.Length > SocialLimits.AvatarMaxBytes) return SocialError.NotAllowed;
        // The avatar is stored outside the lock; only the URL assignment on Me is guarded.
        string url = FakePartyBackend.StoreAvatar(webp);
        lock (b.Gate) b.Me = b.Me with { AvatarUrl = url };
        // Called after the lock is released, before the three events are raised.
        b.RefreshMyMember();
        RaiseChanged();
        b.RaisePresenceChanged(b.MeId);
        b.RaisePartyChanged();
        return SocialResult.Success;
    }

    public async Task<SocialResult> RemoveAvatarAsync()
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate) b.Me = b.Me with { AvatarUrl = null };
        b.RefreshMyMember();
        RaiseChanged();
        b.RaisePresenceChanged(b.MeId);
        b.RaisePartyChanged();
        return SocialResult.Success;
    }

    public async Task<SocialResult> SetPrivacyAsync(FriendAddPolicy addPolicy, bool showWhatImPlaying, bool findMeThroughSteam)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        // All three privacy settings are replaced together in one copy of Me.
        lock (b.Gate) b.Me = b.Me with { AddPolicy = addPolicy, ShowWhatImPlaying = showWhatImPlaying, FindMeThroughSteam = findMeThroughSteam };
        RaiseChanged();
        b.RaisePresenceChanged(b.MeId); // hiding what-you're-playing changes what friends see immediately
        return SocialResult.Success;
    }
}
