using System.Threading.Tasks;

namespace Lanvodex.Social.Supabase;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// The party, its invites, and the voice grant.
/// </summary>
internal sealed class SupabasePartyService : IPartyService
{
    private readonly SupabaseSocialBackend b;
    public SupabasePartyService(SupabaseSocialBackend backend) => b = backend;

    public event Action? Changed;
    public event Action<PartyInvite>? InviteReceived;
    public event Action<Guid>? InviteDeclined;
    public event Action<PartyEndReason>? Dissolved;
    public event Action<Guid>? VoiceWake;

    internal void RaiseChanged() => b.Raise(Changed);
    internal void RaiseInviteReceived(PartyInvite invite) { var h = InviteReceived; if (h != null) b.Raise(() => h(invite)); }
    internal void RaiseInviteDeclined(Guid friendId) { var h = InviteDeclined; if (h != null) b.Raise(() => h(friendId)); }
    /// <summary>
    /// The realtime "voice-wake" broadcast from a party mate.
    /// </summary>
    internal void RaiseVoiceWake(Guid from) { var h = VoiceWake; if (h != null) b.Raise(() => h(from)); }
    internal void RaiseDissolved(PartyEndReason reason) { var h = Dissolved; if (h != null) b.Raise(() => h(reason)); }

    public Party? Current { get { lock (b.Gate) return b.CurrentParty; } }
    public IReadOnlyList<PartyInvite> PendingInvites { get { lock (b.Gate) return b.Invites.Where(i => i.ExpiresAt > DateTimeOffset.UtcNow).ToList(); } }

    public async Task<SocialResult<Party>> CreateAsync()
    {
        var r = await b.Api.CallAsync("party", new { action = "create" }).ConfigureAwait(false);
        if (!r.Ok) return r.Error;
        return Entered(r);
    }

    public async Task<SocialResult<Party>> JoinAsync(string inviteCode, string? via = null)
    {
        var code = FriendCode.ExtractPartyCode(inviteCode);
        if (code == null) return SocialError.InviteInvalid;
        var r = await b.Api.CallAsync("party", new { action = "join", invite_code = code, via }).ConfigureAwait(false);
        if (!r.Ok) return r.Error;
        return Entered(r);
    }

    private SocialResult<Party> Entered(SocialApi.Reply r)
    {
        // A success reply without a party object is treated as a network failure rather than an
        // empty success.
        if (!r.Body.TryGetProperty("party", out var p) || p.ValueKind != JsonValueKind.Object) return SocialError.Network;
        b.EnterParty(p);
        // Read back under the lock, because EnterParty may have left no current party.
        lock (b.Gate) return b.CurrentParty is { } party ? SocialResult<Party>.Success(party) : SocialError.Network;
    }

    public async Task<SocialResult> InviteAsync(Guid friendId)
    {
        // Checked only locally; the function is still the final judge.
        lock (b.Gate) if (b.CurrentParty == null) return SocialError.NotInParty;
        var r = await b.Api.CallAsync("party-invite", new { action = "invite", user_id = friendId }).ConfigureAwait(false);
        return r.Ok ? SocialResult.Success : r.Error;
    }

    /// <summary>
    /// A shareable link to my own current party. Without a party there is no id to share, so that is
    /// NOT_IN_PARTY.
    /// </summary>
    public Task<SocialResult<PartyInviteLink>> InviteLinkAsync()
    {
        Guid? id;
        lock (b.Gate) id = b.CurrentParty?.Id;
        // The link itself is made by the invites service; this only supplies the current party id.
        return id is { } partyId ? b.Services.Invites.CreateLinkAsync(partyId) : Task.FromResult<SocialResult<PartyInviteLink>>(SocialError.NotInParty);
    }

    public async Task<SocialResult> DeclineInviteAsync(Guid inviteId)
    {
        var r = await b.Api.CallAsync("party-invite", new { action = "decline", invite_id = inviteId }).ConfigureAwait(false);
        if (!r.Ok) return r.Error;
        // Removed locally only after the server accepted the decline, so a failed call leaves the
        // invite in the list.
        lock (b.Gate) b.Invites.RemoveAll(i => i.Id == inviteId);
        RaiseChanged();
        return SocialResult.Success;
    }

    public async Task<SocialResult> LeaveAsync()
    {
        Guid partyId;
        lock (b.Gate)
        {
            if (b.CurrentParty == null) return SocialError.NotInParty;
            partyId = b.CurrentParty.Id;
            b.LeavingPartyId = partyId;   // the refresh that's already in flight for our own removal must not put this party back
        }
        var r = await b.Api.CallAsync("party", new { action = "leave" }).ConfigureAwait(false);
        // NOT_IN_PARTY from the server means the party is already left, so local exit still runs
        // and Success is returned.
        if (!r.Ok && r.Error != SocialError.NotInParty)       // already gone isn't really an error
        {
            // Cleared only if it still holds this party, so a later leave of another party isn't
            // undone.
            lock (b.Gate) if (b.LeavingPartyId == partyId) b.LeavingPartyId = null;   // the request failed; the party wasn't left at all, so stop ignoring it
            return r.Error;
        }
        b.ExitParty(PartyEndReason.YouLeft);
        return SocialResult.Success;
    }

    public async Task<SocialResult> KickAsync(Guid userId)
    {
        var r = await b.Api.CallAsync("party", new { action = "kick", user_id = userId }).ConfigureAwait(false);
        if (!r.Ok) return r.Error;
        // Kick changes nothing locally; the member list comes from the refresh.
        b.RequestRefresh("party");
        return SocialResult.Success;
    }

    public Task<SocialResult> SetMutedByLeaderAsync(Guid userId, bool muted)
        => Leader(new { action = "mute", user_id = userId, muted }, p =>
        {
            var m = p.Find(userId); return m == null ? p : SupabaseSocialBackend.ReplaceMember(p, m with { MutedByLeader = muted });
        });

    public Task<SocialResult> LockAsync(bool locked) => Leader(new { action = "lock", locked }, p => p with { Locked = locked });
    public Task<SocialResult> SetWingmanEnabledAsync(bool enabled) => Leader(new { action = "wingman", enabled }, p => p with { WingmanEnabled = enabled });

    private async Task<SocialResult> Leader(object body, Func<Party, Party> apply)
    {
        var r = await b.Api.CallAsync("party", body).ConfigureAwait(false);
        if (!r.Ok) return r.Error;
        // The local change is applied only after the server accepts, and is skipped if the party
        // was left meanwhile.
        lock (b.Gate) { if (b.CurrentParty != null) b.CurrentParty = apply(b.CurrentParty); }
        RaiseChanged();
        return SocialResult.Success;              // the member-row update follows; nothing to apply locally beyond the party row itself
    }

    /// <returns>the grant read by <see cref="SocialJson.VoiceGrant"/>, or VoiceUnavailable when the reply holds none.</returns>
    public async Task<SocialResult<VoiceGrant>> GetVoiceGrantAsync()
    {
        // asked for with its URL included
        var r = await b.Api.CallAsync("party-voice-token", new { action = "token", withUrl = true }).ConfigureAwait(false);
        if (!r.Ok) return r.Error;
        var grant = SocialJson.VoiceGrant(r.Body);
        // A successful call whose body has no readable grant is reported as VoiceUnavailable, not
        // as success.
        return grant != null ? SocialResult<VoiceGrant>.Success(grant) : SocialError.VoiceUnavailable;
    }

    /// <summary>
    /// Ask the other members of my current party to turn their own Wingman panel on now; the message
    /// itself is sent by the party-voice-token function's "wake" action.
    /// </summary>
    public async Task<SocialResult> SendVoiceWakeAsync()
    {
        var r = await b.Api.CallAsync("party-voice-token", new { action = "wake" }).ConfigureAwait(false);
        return r.Ok ? SocialResult.Success : r.Error;
    }

    public async Task ReportVoiceLeftAsync(string reason)
    {
        // Told so the party shows who is actually in voice.
        try { await b.Api.CallAsync("party-voice-token", new { action = "left", reason }).ConfigureAwait(false); } catch { /* best effort */ }
    }
}
