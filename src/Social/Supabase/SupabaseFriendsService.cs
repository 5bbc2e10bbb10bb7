/*
 * Exposes the user's friends, pending requests, blocks, profile and avatar on top of a shared
 * backend object. Reads take the backend's Gate lock and build new lists from its snapshot
 * collections, filtering or sorting them on the way out. Writes call remote functions through
 * b.Api. On success, most ask the backend to reload named snapshot parts, while regenerating the
 * code, muting, and profile and avatar changes patch the snapshot under the lock and raise Changed
 * themselves. On failure, the reply's error is returned and local state is left alone.
 */
using System.Threading.Tasks;

namespace Lanvodex.Social.Supabase;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Friends, requests, blocks. The set lives in <see cref="SupabaseSocialBackend"/>'s snapshot; changes
/// go through the <c>friend-request</c> function.
/// </summary>
internal sealed class SupabaseFriendsService : IFriendsService
{
    private readonly SupabaseSocialBackend b;
    public SupabaseFriendsService(SupabaseSocialBackend backend) => b = backend;

    public event Action? Changed;
    /// <summary>
    /// Handlers go through the backend's Raise rather than being invoked here. The code, mute,
    /// avatar and profile paths call this after patching local state.
    /// </summary>
    internal void RaiseChanged() => b.Raise(Changed);

    public SocialProfile? Me { get { lock (b.Gate) { return b.Me; } } }
    public string MyCode { get { lock (b.Gate) { return b.Me?.FriendCode ?? ""; } } }

    /// <summary>
    /// Sorted on every read with a case-insensitive ordinal comparison, so "bob" and "Alice" come
    /// back as Alice, bob.
    /// </summary>
    public IReadOnlyList<Friend> Friends { get { lock (b.Gate) return b.Friends.Values.OrderBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase).ToList(); } }

    public IReadOnlyList<FriendRequest> IncomingRequests
    {
        // Expired requests stay in the snapshot and are only dropped from each returned list
        // through Live.
        get { lock (b.Gate) return b.Incoming.Where(Live).ToList(); }
    }

    public IReadOnlyList<FriendRequest> OutgoingRequests
    {
        get { lock (b.Gate) return b.Outgoing.Where(Live).ToList(); }
    }

    public IReadOnlyList<BlockedUser> Blocked { get { lock (b.Gate) return b.Blocked.ToList(); } }

    public bool IsFriend(Guid userId) { lock (b.Gate) return b.Friends.ContainsKey(userId); }

    /// <summary>
    /// The comparison is strict, so a request whose ExpiresAt equals the current instant already
    /// counts as expired.
    /// </summary>
    private static bool Live(FriendRequest r) => r.ExpiresAt > DateTimeOffset.UtcNow;

    /// <summary>
    /// Shared path for actions that change only server state. The refresh names are the snapshot
    /// parts to reload; with none, as for mute and report, no reload is requested. On failure it
    /// returns before any refresh.
    /// </summary>
    private async Task<SocialResult> Act(object body, params string[] refresh)
    {
        var r = await b.Api.CallAsync("friend-request", body).ConfigureAwait(false);
        if (!r.Ok) return r.Error;
        if (refresh.Length > 0) b.RequestRefresh(refresh);
        return SocialResult.Success;
    }

    public async Task<SocialResult> RefreshAsync()
    {
        var r = await b.Api.CallAsync("social-bootstrap", new { parts = new[] { "profile", "friends", "requests", "blocked" } }).ConfigureAwait(false);
        if (!r.Ok) return r.Error;
        // Applies exactly the four parts requested above, marked as a non-initial load.
        b.Apply(r.Body, ["profile", "friends", "requests", "blocked"], initial: false);
        return SocialResult.Success;
    }

    public async Task<SocialResult<string>> RegenerateCodeAsync()
    {
        var r = await b.Api.CallAsync("friend-request", new { action = "regenerate_code" }).ConfigureAwait(false);
        if (!r.Ok) return r.Error;
        // A reply without "code" yields an empty string, which is still stored and returned as a
        // success.
        var code = SocialJson.Str(r.Body, "code") ?? "";
        // With no profile loaded yet, the new code is returned but not kept locally.
        lock (b.Gate) if (b.Me != null) b.Me = b.Me with { FriendCode = code };
        RaiseChanged();
        return SocialResult<string>.Success(code);
    }

    public Task<SocialResult> SendRequestAsync(string friendCode)
    {
        // Malformed codes are rejected here without a server call; valid ones are normalised by
        // FriendCode.Format before sending.
        if (!FriendCode.IsFriendCode(friendCode)) return Task.FromResult<SocialResult>(SocialError.CodeInvalid);
        return Act(new { action = "send", code = FriendCode.Format(friendCode) }, "friends", "requests");
    }

    public Task<SocialResult> SendRequestToMemberAsync(Guid userId)
        => Act(new { action = "send", user_id = userId }, "friends", "requests");

    public Task<SocialResult> AcceptAsync(Guid requestId) => Act(new { action = "accept", request_id = requestId }, "friends", "requests");
    public Task<SocialResult> DeclineAsync(Guid requestId) => Act(new { action = "decline", request_id = requestId }, "requests");
    public Task<SocialResult> CancelRequestAsync(Guid requestId) => Act(new { action = "cancel", request_id = requestId }, "requests");
    public Task<SocialResult> RemoveAsync(Guid friendId) => Act(new { action = "remove", user_id = friendId }, "friends");

    public async Task<SocialResult> SetMutedAsync(Guid friendId, bool muted)
    {
        // No parts are refreshed, so the local friend entry is patched instead. If that friend is
        // not in the snapshot, nothing is patched but Changed still fires.
        var r = await Act(new { action = "mute", user_id = friendId, muted });
        if (!r.Ok) return r;
        lock (b.Gate) if (b.Friends.TryGetValue(friendId, out var f)) b.Friends[friendId] = f with { MutedByMe = muted };
        RaiseChanged();
        return r;
    }

    /// <summary>
    /// Blocking asks for the widest reload here, four parts including invites.
    /// </summary>
    public Task<SocialResult> BlockAsync(Guid userId) => Act(new { action = "block", user_id = userId }, "friends", "requests", "blocked", "invites");
    public Task<SocialResult> UnblockAsync(Guid userId) => Act(new { action = "unblock", user_id = userId }, "blocked");
    public Task<SocialResult> ReportAsync(Guid userId, ReportReason reason, string? note, Guid? partyId)
        => Act(new { action = "report", user_id = userId, reason = SocialJson.ReasonName(reason), note, party_id = partyId });

    public async Task<SocialResult> SetDisplayNameAsync(string displayName)
    {
        // A null name is treated as empty and surrounding whitespace is trimmed before validation,
        // so "  Ann " is sent as "Ann".
        var name = (displayName ?? "").Trim();
        if (!SocialLimits.IsValidDisplayName(name)) return SocialError.DisplayNameInvalid;
        return await SetProfileAsync(new { action = "set_profile", display_name = name }, "party");   // a party row shows it
    }

    public Task<SocialResult> SetPrivacyAsync(FriendAddPolicy addPolicy, bool showWhatImPlaying, bool findMeThroughSteam)
        => SetProfileAsync(new { action = "set_profile", add_policy = SocialJson.PolicyName(addPolicy), show_playing = showWhatImPlaying, find_via_steam = findMeThroughSteam });

    public FriendInviteState InviteState { get { lock (b.Gate) return b.FriendInvites; } }

    public bool AvatarUploadsAllowed { get { lock (b.Gate) return b.AvatarUploads; } }

    public async Task<SocialResult> SetAvatarAsync(byte[] webp)
    {
        // Empty or oversized images are refused locally with NotAllowed; a length exactly equal to
        // AvatarMaxBytes passes.
        if (webp.Length == 0 || webp.Length > SocialLimits.AvatarMaxBytes) return SocialError.NotAllowed;
        return await AvatarAsync(new { action = "set", data = Convert.ToBase64String(webp) });
    }

    public Task<SocialResult> RemoveAvatarAsync() => AvatarAsync(new { action = "remove" });

    private async Task<SocialResult> AvatarAsync(object body)
    {
        var r = await b.Api.CallAsync("avatar", body).ConfigureAwait(false);
        if (!r.Ok) return r.Error;
        // The profile is replaced only when the reply carries a "me" object; otherwise the old
        // profile stays, yet Changed and the presence event are still raised.
        if (r.Body.TryGetProperty("me", out var me) && me.ValueKind == JsonValueKind.Object)
            lock (b.Gate) b.Me = SocialJson.Profile(me);
        RaiseChanged();
        b.RaisePresenceChanged(b.MeId);                 // the name tag under my own head: the new avatar shows there at once, not at the next refresh
        var inParty = false;
        // Party membership is copied out under the lock so that RequestRefresh runs after the lock
        // is released.
        lock (b.Gate) inParty = b.CurrentParty != null;
        if (inParty) b.RequestRefresh("party");         // my own row in the overlay
        return SocialResult.Success;
    }

    public async Task<FriendInviteResult> InviteByEmailAsync(string email)
    {
        var r = await b.Api.CallAsync("friend-invite", new { action = "send", email = email.Trim() }).ConfigureAwait(false);
        if (r.Ok) return FriendInviteResult.Success;
        // For rate limiting, the reply body tells whether the window is hourly and what the limit
        // is; other failures convert straight to the result.
        if (r.Error == SocialError.RateLimited)
            return new FriendInviteResult(SocialError.RateLimited, SocialJson.Str(r.Body, "window") == "hour", SocialJson.Int(r.Body, "limit"));
        return r.Error;
    }

    private async Task<SocialResult> SetProfileAsync(object body, params string[] refresh)
    {
        var r = await b.Api.CallAsync("friend-request", body).ConfigureAwait(false);
        if (!r.Ok) return r.Error;
        // Unlike AvatarAsync, this uses "me" without checking that it is an object.
        if (r.Body.TryGetProperty("me", out var me)) lock (b.Gate) b.Me = SocialJson.Profile(me);
        RaiseChanged();
        b.RaisePresenceChanged(b.MeId);   // the name tag under my own head: avatar or active title changed, show it there now
        if (refresh.Length > 0) b.RequestRefresh(refresh);
        return SocialResult.Success;
    }
}
