using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvodex.Social.Supabase;

/// <summary>
/// Composition root for the Supabase backend: wires the REST client, Realtime, and the five service facets into one
/// value. Nothing else constructs these services, and app code holds only the SocialServices facade.
/// </summary>
public sealed class SupabaseSocialBackend : IDisposable
{
    private static readonly string[] AllParts = ["profile", "friends", "requests", "blocked", "invites", "party", "messages"];

    /// <summary>result of StartAsync: the connected backend and whether the tier gave access — a denied account is disabled, not an error, so the caller tells the two apart</summary>
    public readonly record struct StartResult(SupabaseSocialBackend Backend, bool Enabled, SocialError Error);

    public static event Action<string>? Diagnostics;

    /// <summary>Presence ids are split across Realtime channels, this many ids per channel filter.</summary>
    private const int PresenceIdsPerChannel = 100;

    public Guid MeId { get; }
    public SocialServices Services { get; private set; }

    private readonly SynchronizationContext? _ctx;
    internal readonly object Gate = new();
    private SupabaseRealtimeClient _realtime;
    private readonly SupabaseFriendsService _friends;
    private readonly SupabasePresenceService _presence;
    private readonly SupabasePartyService _party;
    private readonly SupabasePartyChat _chat;
    private readonly SupabaseInviteService _invites;
    private bool _disposed, _signedOff;
    private readonly System.Threading.Timer _partyPoll;

    internal readonly SocialApi Api = new(AppIdentity.Lanvodex);

    // local state — everything the Apply path writes
    internal SocialProfile? Me;
    internal FriendInviteState FriendInvites = FriendInviteState.Off;
    internal string? MyGame;
    internal SocialStatus MyStatus;
    internal DateTimeOffset? MyAwaySince;
    internal PresenceState MyPresence = PresenceState.Unknown;
    internal readonly Dictionary<Guid, Friend> Friends = [];
    internal readonly Dictionary<Guid, PresenceState> Presence = [];
    internal List<FriendRequest> Incoming = [], Outgoing = [];
    internal List<BlockedUser> Blocked = [];
    internal List<PartyInvite> Invites = [];
    internal readonly List<PartyMessage> Messages = [];
    // whether avatar uploads are available; the profile UI reads this gate instead of assuming support
    internal bool AvatarUploads;
    // this library is signed in but NOT connected to Lanvodex Social — no realtime, no presence, no invites; the earlier session's rows stay until a real refresh clears them
    internal bool Offline;
    internal Party? CurrentParty;
    internal string? CurrentPartyCode;
    internal int UnreadCount;
    internal string? PendingInviteCode;
    internal Guid? LeavingPartyId;
    internal int PartyEpoch;
    private string _presenceIdsKey = "";             // the set the Realtime filters were built for; rebuilt only when it changes
    private int _presenceChannels;                   // channel count currently active, so a shrink removes the now-unneeded ones

    // inbound coalescing
    private readonly HashSet<string> _pendingParts = [];
    private bool _refreshRunning;

    private SupabaseSocialBackend(Guid myId, SynchronizationContext? ctx)
    {
        MeId = myId;
        _ctx = ctx;
        _friends = new(this);
        _presence = new(this);
        _party = new(this);
        _chat = new(this);
        _invites = new(this);
        Services = new("supabase", _friends, _presence, _party, _chat, new NullPartyVoice(), _invites);
        _realtime = NewRealtime();
        // Changes only matter while a party is open; this poll is the long safety net.
        _partyPoll = new(_ =>
        {
            bool inParty;
            lock (Gate) inParty = CurrentParty != null && !Offline;
            // The poll only queues a "party" re-read while a party is open and online. It goes
            // through the same coalescer as pushes.
            if (inParty && !_disposed) RequestRefresh("party"); // the coalescer is intentionally fire-and-forget
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    /// <summary>A fresh, unopened socket — a socket is disposed and replaced on every Offline toggle.</summary>
    private SupabaseRealtimeClient NewRealtime()
    {
        var client = new SupabaseRealtimeClient(SupabaseAuthClient.SupabaseUrl, SupabaseAuthClient.AnonKey,
            async () => { await AuthStore.EnsureValidAsync().ConfigureAwait(false); return AuthStore.Current?.AccessToken; }); // null never connects
        // After a reconnect, every part is re-read, since pushes sent while the socket was down
        // were missed.
        client.Reconnected += _ => RequestRefresh(AllParts);
        client.Log += msg => Diagnostics?.Invoke(msg);
        return client;
    }

    /// <summary>Attaches Realtime — shared by StartAsync and SetOfflineAsync so the subscription set can't drift between the connect and reconnect paths.</summary>
    private void OpenLive()
    {
        // The inbox filter is scoped to my own user id, so only rows addressed to this account
        // arrive.
        _realtime.Subscribe("social-inbox", [new("INSERT", "social_inbox", $"user_id=eq.{MeId}")], OnInbox);
        UpdatePresenceSubscription();
        _realtime.Start();
    }

    /// <summary>Backend is null when the call failed or the signed-in account is not enabled for this game's tier — Error tells the two apart</summary>
    public static async Task<StartResult> StartAsync(Guid myId, SynchronizationContext? ctx,
        Func<IPartyVoice>? voice = null, bool offline = false)
    {
        var backend = new SupabaseSocialBackend(myId, ctx);
        var reply = await backend.Api.CallAsync("social-bootstrap", new { }, retryAllowed: true).ConfigureAwait(false);
        // Backend is null here. Callers must check Enabled before touching it; the half-built
        // instance is disposed, with no offline heartbeat since it never went online.
        if (!reply.Ok || !SocialJson.Bool(reply.Body, "enabled")) { backend._signedOff = true; backend.Dispose(); }
        if (!reply.Ok) return new(null!, false, reply.Error);
        // A disabled account returns SocialError.None, which is how the caller tells "not enabled"
        // apart from a failed call.
        if (!SocialJson.Bool(reply.Body, "enabled")) return new(null!, false, SocialError.None);
        if (voice != null && SocialJson.Bool(reply.Body, "voice"))
        {
            var s = backend.Services;
            // SocialServices is rebuilt rather than mutated, swapping only the voice facet. The
            // voice factory runs only when the server reports voice as available.
            backend.Services = new SocialServices(s.BackendName, s.Friends, s.Presence, s.Party, s.Chat, voice(), s.Invites);
        }
        if (reply.Body.TryGetProperty("friendInvites", out var fi) && fi.ValueKind == JsonValueKind.Object)
            backend.FriendInvites = new(SocialJson.Bool(fi, "enabled"), SocialJson.Int(fi, "perWeek"), SocialJson.Int(fi, "usedThisWeek"));
        backend.Offline = offline;
        // With initial true, invites present at start raise no InviteReceived, and myPresence is
        // taken from the server.
        backend.Apply(reply.Body, AllParts, initial: true);
        if (offline)
        {
            lock (backend.Gate) backend.Invites.Clear(); // same firewall SetOfflineAsync applies at runtime
            _ = backend.Api.CallAsync("presence-heartbeat", new { offline = true }, retryAllowed: true); // matches what SetOfflineAsync sends, so a restart while hidden does not go out visible
        }
        else backend.OpenLive();
        return new(backend, true, SocialError.None);
    }

    /// <summary>Leave or rejoin Lanvodex Social without signing out — going offline replaces the socket and clears live state; going back online re-opens the socket and re-reads everything.</summary>
    internal async Task SetOfflineAsync(bool offline)
    {
        lock (Gate)
        {
            // The flag is flipped under Gate, so concurrent toggles to the same value return early
            // and only one tear-down or reopen runs.
            if (Offline == offline || _disposed) return;
            Offline = offline;
        }
        if (offline)
        {
            // a replaced client is disposed, so nothing reconnects and nothing dispatches from the old session while it is offline
            var dropped = _realtime;
            // The replacement is created before the old socket is disposed, so _realtime never
            // refers to a disposed client.
            _realtime = NewRealtime();
            dropped.Dispose();
            lock (Gate)
            {
                // Clearing the key forces UpdatePresenceSubscription to rebuild every filter when
                // OpenLive runs on the new socket. Zeroing the channel count matches the fresh
                // socket having no channels.
                _presenceIdsKey = ""; _presenceChannels = 0; Invites.Clear(); // restarting Realtime must not silently pick up a stale set, and a leftover invite must not reach the UI while offline
                MyPresence = MyPresence with { Online = false, Game = null, Away = false, AwaySince = null };
            }
            RaisePartyChanged();
            RaisePresenceChanged(MeId);
            await Api.CallAsync("presence-heartbeat", new { offline = true }, retryAllowed: true).ConfigureAwait(false);
        }
        else
        {
            OpenLive();
            RequestRefresh(AllParts);
        }
    }

    /// <summary>Schedules the raise on the stored context — synchronous, safe to call from a worker thread. No-op once Disposed has run.</summary>
    internal void Raise(Action? raise)
    {
        if (raise == null || _disposed) return;
        // With no context, the raise runs inline on the caller's thread.
        if (_ctx == null) { raise(); return; }
        _ctx.Post(_ =>
        {
            // _disposed is checked again when the posted callback runs, because Dispose may have
            // happened between Post and dispatch.
            if (!_disposed) { raise(); }
        }, null);
    }

    internal void RaiseFriendsChanged() => _friends.RaiseChanged();
    internal void RaisePresenceChanged(Guid userId) => _presence.RaiseChanged(userId);
    internal void RaisePartyChanged() => _party.RaiseChanged();
    internal void RaiseChatChanged() => _chat.RaiseChanged();

    // ---- inbound ----

    private void OnInbox(RealtimeChange change)
    {
        var kind = SocialJson.Str(change.Record, "kind") ?? "";
        Diagnostics?.Invoke("inbox: " + kind);
        var record = change.Record;
        record.TryGetProperty("payload", out var payload);
        switch (kind)
        {
            case "party_message":
                // OnPartyMessage requires the open party to match, so a message for another party only triggers a re-read
                OnPartyMessage(SocialJson.Message(payload), SocialJson.OptId(payload, "partyId"));
                break;
            case "party_removed":
                OnRemovedFromParty(SocialJson.OptId(payload, "partyId"), SocialJson.Str(payload, "reason"));
                break;
            case "party": // a change announced without its row — just redo the party read
                RequestRefresh("party");
                break;
            // voice_wake is transport-route state, deliberately not the public outbound/heard state. Any live
            // party member must be able to revive an idle TCP route if that is the only voice route left.
            case "voice_wake":
                var wakePartyId = SocialJson.OptId(payload, "partyId");
                bool wake;
                // A wake with no partyId is accepted for whatever party is open.
                lock (Gate) wake = CurrentParty != null && (wakePartyId == null || wakePartyId == CurrentParty.Id);
                if (wake) _party.RaiseVoiceWake(SocialJson.OptId(payload, "from") ?? Guid.Empty);
                break;
            case "friends":
                var friendsEvent = SocialJson.Str(payload, "event");
                if (friendsEvent == "invite_declined")
                {
                    var who = SocialJson.OptId(payload, "user");
                    if (who != null) _party.RaiseInviteDeclined(who.Value);
                }
                // Every friends event re-reads friends, requests and blocked together, since one
                // change can move a user between those lists.
                RequestRefresh("friends", "requests", "blocked");
                break;
            case "invite":
                RequestRefresh("invites");
                break;
        }
    }

    private void OnPresenceRow(RealtimeChange change)
    {
        var userId = SocialJson.Id(change.Record, "user_id");
        // Rows for my own id are ignored; my presence is owned by the local status paths.
        if (userId == Guid.Empty || userId == MeId) return;
        var presence = SocialJson.PresenceRow(change.Record);
        bool partyChanged = false;
        lock (Gate)
        {
            Presence[userId] = presence;
            // keep the open party card in step with what someone's library just reported
            if (CurrentParty?.Find(userId) is { } member && member.Game != presence.Game)
            {
                CurrentParty = ReplaceMember(CurrentParty, member with { Game = presence.Game });
                partyChanged = true;
            }
        }
        RaisePresenceChanged(userId);
        if (partyChanged) RaisePartyChanged();
    }

    internal void OnPartyMessage(PartyMessage message, Guid? partyId)
    {
        bool unread, refresh;
        lock (Gate)
        {
            if (CurrentParty == null || (partyId != null && partyId != CurrentParty.Id)) // a message for another party must not become a chat line in the one open now
            {
                // outside the open party: re-read instead of appending it here
                unread = true; refresh = true;
            }
            else
            {
                unread = false;
                // This de-duplicates on Id against the list an earlier read or push already
                // filled, so a message delivered both ways is shown and counted once.
                if (Messages.Any(m => m.Id == message.Id)) return; // already delivered by an earlier read
                Messages.Add(message);
                refresh = false;
                unread = CountsAsUnread(message);
                if (unread) UnreadCount++;
            }
        }
        if (refresh)
        {
            // Without a party id there is nothing to re-read for, so the message is dropped.
            if (partyId != null) RequestRefresh("party", "messages");
        }
        else
        {
            _chat.RaiseReceived(message);
            if (unread) RaiseChatChanged();
        }
    }

    /// <summary>
    /// A message counts as unread only if it is not a system line, not my own, and not a wingman
    /// reply answered for me. For an attachment group, only the item with Index 0 counts, so a
    /// group of three adds 1, not 3.
    /// </summary>
    private bool CountsAsUnread(PartyMessage m) =>
        m.Kind != PartyMessageKind.System &&
        m.AuthorId != MeId &&
        !(m.Kind == PartyMessageKind.Wingman && m.AnsweredForId == MeId) &&
        m.Attachment?.Group is not { Index: > 0 };

    private void OnRemovedFromParty(Guid? partyId, string? reason)
    {
        lock (Gate)
        {
            // scoped to the party the event names — an event meant for a party we already left must
            // not end the one we are in now
            if (CurrentParty == null || (partyId != null && partyId != CurrentParty.Id)) return;
        }
        // Any reason other than "kicked", including null, is reported as the user leaving.
        ExitParty(reason == "kicked" ? PartyEndReason.YouWereKicked : PartyEndReason.YouLeft);
    }

    /// <summary>Coalesces rapid pushes into one re-read per 150 ms, running on the thread pool — never the socket's
    /// receive loop. The generation check discards a stale result if the party changed while the read was in flight.</summary>
    internal void RequestRefresh(params string[] parts)
    {
        lock (Gate)
        {
            foreach (var p in parts) _pendingParts.Add(p);
            if (_refreshRunning) return;
            _refreshRunning = true;
        }
        // fire-and-forget by design: the loop owns its state under Gate and exits on its own once the queue drains;
        // a loop that throws (the call or Apply) is retired so that the next push starts a new one
        _ = Task.Run(RefreshLoopAsync).ContinueWith(_ => { lock (Gate) _refreshRunning = false; }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task RefreshLoopAsync()
    {
        while (!_disposed)
        {
            // Delays each pass, so pushes arriving within the 150 ms window are merged into one
            // bootstrap call.
            await Task.Delay(150).ConfigureAwait(false);
            string[] parts;
            int epoch;
            lock (Gate)
            {
                // the loop and _refreshRunning are retired together under one lock
                if (_pendingParts.Count == 0) { _refreshRunning = false; break; }
                parts = [.. _pendingParts];
                _pendingParts.Clear();
                // The epoch is captured with the parts, so Apply can tell whether a party entry or
                // exit happened while the call was in flight.
                epoch = PartyEpoch;
            }
            var reply = await Api.CallAsync("social-bootstrap", new { parts }, retryAllowed: true).ConfigureAwait(false);
            Diagnostics?.Invoke("re-read [" + string.Join(",", parts) + "]: " + (reply.Ok ? "ok" : reply.Error.ToString()));
            // A reply with enabled false is treated like a non-network failure: nothing is applied
            // and nothing is re-queued.
            if (reply.Ok && SocialJson.Bool(reply.Body, "enabled"))
            {
                Apply(reply.Body, parts, initial: false, epoch);
            }
            else if (reply.Error == SocialError.Network)
            {
                // no route right now — re-queue the parts rather than drop them, and wait before trying again
                lock (Gate) foreach (var p in parts) _pendingParts.Add(p);
                await Task.Delay(3000).ConfigureAwait(false);
            }
            // any other failure is left for the next change-signalled read
        }
    }

    internal void Apply(JsonElement body, IReadOnlyCollection<string> parts, bool initial, int? epoch = null)
    {
        bool friendsChanged = false, partyChanged = false, chatChanged = false, refresh = false;
        var presenceChangedIds = new HashSet<Guid>();
        var liveInvites = new List<PartyInvite>();

        PartyEndReason? ended = null;
        lock (Gate)
        {
            // a party read started before a leave answered after it: drop only the party part, keep everything
            // independent of it, and read it again for whatever has happened since
            if (epoch is int e && e != PartyEpoch && parts.Contains("party"))
            {
                // Drops both "party" and "messages", because a message list read alongside a stale
                // party answer is just as stale. Setting refresh re-queues both once the lock is
                // released.
                parts = [.. parts.Where(p => p != "party" && p != "messages")];
                refresh = true;
            }
            if (SocialJson.Has(body, "me") && body.GetProperty("me").ValueKind == JsonValueKind.Object)
            {
                Me = SocialJson.Profile(body.GetProperty("me"));
                friendsChanged = true;
            }
            if (SocialJson.Has(body, "avatarUploads")) AvatarUploads = SocialJson.Bool(body, "avatarUploads");
            if (initial && SocialJson.Has(body, "myPresence")) MyPresence = SocialJson.Presence(body.GetProperty("myPresence"));

            if (parts.Contains("friends"))
            {
                var before = new HashSet<Guid>(Friends.Keys);
                Friends.Clear();
                foreach (var f in SocialJson.Array(body, "friends"))
                {
                    var friend = SocialJson.Friend(f);
                    Friends[friend.UserId] = friend;
                    if (f.TryGetProperty("presence", out var p)) Presence[friend.UserId] = SocialJson.Presence(p);
                    presenceChangedIds.Add(friend.UserId);
                }
                // Friends that dropped out of the list also get a presence event, so their badge
                // is refreshed or cleared.
                foreach (var removed in before.Where(id => !Friends.ContainsKey(id))) presenceChangedIds.Add(removed);
                friendsChanged = true;
            }
            if (parts.Contains("requests"))
            {
                Incoming = [.. SocialJson.Array(body, "incoming").Select(e => SocialJson.Request(e, FriendRequestDirection.Incoming))];
                Outgoing = [.. SocialJson.Array(body, "outgoing").Select(e => SocialJson.Request(e, FriendRequestDirection.Outgoing))];
                friendsChanged = true;
            }
            if (parts.Contains("blocked"))
            {
                Blocked = [.. SocialJson.Array(body, "blocked").Select(SocialJson.Blocked)];
                friendsChanged = true;
            }
            // If the library went offline before this response arrived, the invites part is
            // skipped.
            if (parts.Contains("invites") && !Offline) // a response that was already en route when the library went offline lands here after the tear-down ran — drop it rather than repopulate
            {
                var known = new HashSet<Guid>(Invites.Select(i => i.Id));
                Invites = [.. SocialJson.Array(body, "invites").Select(SocialJson.Invite)];
                // Only invite ids not seen before are raised as live, so a re-read does not
                // re-announce invites already shown.
                if (!initial) liveInvites.AddRange(Invites.Where(i => !known.Contains(i.Id)));
                partyChanged = true; // invites ride on the party facet's event
            }
            if (parts.Contains("party"))
            {
                body.TryGetProperty("party", out var pj);
                var previousParty = CurrentParty;
                if (pj.ValueKind != JsonValueKind.Object)
                {
                    // no party in the answer: the one we were in is gone, unless it is the one we are leaving ourselves
                    if (previousParty != null && LeavingPartyId != previousParty.Id) ended = PartyEndReason.PartyDissolved;
                }
                else
                {
                    var (party, code, freshness) = SocialJson.Party(pj);
                    // This must be taken before CurrentParty is overwritten on the next line;
                    // after the swap it would always compare the party with itself.
                    var sameParty = party.Id == previousParty?.Id; // last known before the swap
                    CurrentParty = party; CurrentPartyCode = code;
                    foreach (var fm in freshness)
                    {
                        // Freshness entries for me are skipped.
                        if (fm.userId == MeId) continue; // me is owned by the local status/voice paths, never downgraded by one read
                        // Unchanged members are skipped, so a re-read that agrees with the live
                        // presence feed raises no presence event for them.
                        if (Presence.TryGetValue(fm.userId, out var prev) && prev.Online == fm.online && prev.Game == fm.game &&
                            prev.Away == fm.awayFlag && prev.AwaySince == fm.awaySince) continue;
                        // PartySize is taken from this read's roster. For example, a four-member
                        // party gives PartySize 4 to every other member whose presence changed.
                        Presence[fm.userId] = (prev ?? PresenceState.Unknown) with { Online = fm.online, Game = fm.game, InParty = true, PartySize = party.Members.Count, Away = fm.awayFlag, AwaySince = fm.awaySince };
                        presenceChangedIds.Add(fm.userId);
                    }
                    if (pj.TryGetProperty("messages", out var msgs) && msgs.ValueKind == JsonValueKind.Array)
                    {
                        var merged = msgs.EnumerateArray().Select(SocialJson.Message).ToList();
                        // The read's copy of a message replaces the local one with the same Id.
                        // Local messages the read lacks are kept, and everything is re-sorted by
                        // SentAt, so an append that arrived during the read survives. A different
                        // party starts from an empty list.
                        var existing = sameParty ? Messages.ToList() : new List<PartyMessage>(); // the read's copy wins; earlier messages it lacks are kept
                        foreach (var m in existing)
                            if (merged.All(x => x.Id != m.Id)) merged.Add(m);
                        Messages.Clear();
                        Messages.AddRange(merged.OrderBy(m => m.SentAt));
                        chatChanged = true;
                    }
                    else if (!sameParty)
                    {
                        Messages.Clear();
                        chatChanged = true; // entering a new party with no messages still has to clear the previous one's
                        // The previous party's messages are cleared here so none of them show in
                        // the new one.
                        refresh = true;     // history genuinely unknown, not known-empty — re-read it
                    }
                    if (!sameParty)
                    {
                        // A new party starts with no unread messages; re-reads of the same party
                        // keep the count.
                        UnreadCount = 0;
                        Invites.RemoveAll(i => i.PartyId == party.Id); // the invite that brought us in would otherwise keep showing an Accept card over the very party it got us into
                    }
                    // Only my party fields are updated here; online, game and away are left to the
                    // local paths.
                    MyPresence = MyPresence with { InParty = true, PartySize = party.Members.Count };
                    partyChanged = true;
                }
            }
        }
        // ExitParty and the raises run outside Gate, because they take the lock themselves and
        // post to listeners.
        if (ended is { } r) ExitParty(r);
        if (refresh) RequestRefresh("party", "messages");
        if (friendsChanged) RaiseFriendsChanged();
        foreach (var id in presenceChangedIds) RaisePresenceChanged(id);
        if (partyChanged) RaisePartyChanged();
        if (chatChanged) RaiseChatChanged();
        foreach (var invite in liveInvites) _party.RaiseInviteReceived(invite); // raised outside the lock, after the state above is settled
        UpdatePresenceSubscription();
    }

    /// <summary>Enters the party described by the JSON, leaving the current one first if it is a different party.</summary>
    internal void EnterParty(JsonElement partyJson)
    {
        Party? existing;
        lock (Gate) existing = CurrentParty;
        var entering = SocialJson.Party(partyJson).party;
        // Leaving first ends the old party (dissolved event, chat cleared) before the new one is
        // applied. Re-entering the same party skips this.
        if (existing != null && existing.Id != entering.Id) ExitParty(PartyEndReason.YouLeft);
        // The bump happens before Apply, so any refresh already holding the old epoch drops its
        // party part.
        lock (Gate) PartyEpoch++; // an earlier refresh's party answer must not land over this entry
        // The party JSON is wrapped as a bootstrap-shaped body, so entry goes through the same
        // Apply merge as a re-read.
        Apply(JsonSerializer.SerializeToElement(new Dictionary<string, object?> { ["party"] = partyJson }), ["party"], initial: false);
        RaisePresenceChanged(MeId);
    }

    internal void ExitParty(PartyEndReason reason)
    {
        Party? left;
        lock (Gate)
        {
            left = CurrentParty;
            // Does nothing when no party is open, so duplicate removal events raise nothing twice.
            if (left == null) return;
            CurrentParty = null; CurrentPartyCode = null;
            // LeavingPartyId is reset once the exit is done, so a later party with the same id can
            // be reported as dissolved again.
            Messages.Clear(); UnreadCount = 0; LeavingPartyId = null;
            PartyEpoch++; // any party read still in flight is about a party we just left, and must not repopulate what is cleared above
            MyPresence = MyPresence with { InParty = false, PartySize = 0 };
        }
        _party.RaiseDissolved(reason);
        RaisePartyChanged();
        RaiseChatChanged();
        RaisePresenceChanged(MeId);
        foreach (var m in left.Members)
            if (m.UserId != MeId) RaisePresenceChanged(m.UserId); // a former member's badge no longer shows the party
        UpdatePresenceSubscription();
    }

    internal static Party ReplaceMember(Party party, PartyMember member) =>
        party with { Members = [.. party.Members.Select(m => m.UserId == member.UserId ? member : m)] };

    /// <summary>Re-subscribes presence rows for our friends plus every party member — so a roster change (someone
    /// joined a party we are in) adds that person without any friendships read, and vice versa.</summary>
    internal void UpdatePresenceSubscription()
    {
        List<Guid> ids;
        lock (Gate)
        {
            if (Offline) return;
            IEnumerable<Guid> members = CurrentParty?.Members.Select(m => m.UserId) ?? [];
            // The ids are de-duplicated, exclude me and are sorted, so the same set always yields
            // the same key. A reordered friends list or a friend who is also a party member then
            // causes no resubscribe.
            ids = [.. Friends.Keys.Concat(members).Where(id => id != MeId).Distinct().OrderBy(id => id)];
            var key = string.Join(",", ids);
            if (key == _presenceIdsKey) return;
            _presenceIdsKey = key;
            // The filters are built under the same lock as the key, so a concurrent call cannot
            // leave filters for another set than the stored key.
            int ch = 0;
            // Each channel gets at most PresenceIdsPerChannel ids. For example, 250 ids give channels
            // 0, 1 and 2 with 100, 100 and 50 ids. An empty set subscribes nothing and leaves ch at 0.
            for (int i = 0; i < ids.Count; i += PresenceIdsPerChannel, ch++)
            {
                string filter = "user_id=in.(" + string.Join(",", ids.Skip(i).Take(PresenceIdsPerChannel)) + ")";
                _realtime.Subscribe($"social-presence-{ch}", [new("INSERT","presence",filter), new("UPDATE","presence",filter)], OnPresenceRow);
            }
            // Removes channels left over from a larger set. For example, going from 250 to 150 ids
            // leaves ch at 2, so channel 2 is unsubscribed.
            for (int c = ch; c < _presenceChannels; c++) _realtime.Unsubscribe($"social-presence-{c}");
            _presenceChannels = ch;
        }
    }

    /// <summary>Marks this account offline and, when a party is open, leaves it — using a token captured now, so the requests still go out while the app shuts down.</summary>
    public Task SignOffAsync()
    {
        bool hadParty;
        lock (Gate) hadParty = CurrentParty != null;
        // This is set before the token check, so Dispose skips its fallback heartbeat even when no
        // token was available here.
        _signedOff = true;
        string? token = SocialApi.CurrentTokenForSignOff();
        if (token == null) return Task.CompletedTask;
        var hb = Api.CallWithTokenAsync("presence-heartbeat", new { offline = true }, token);
        if (!hadParty) return hb;
        // The leave and the heartbeat are sent in parallel with the same captured token.
        return Task.WhenAll(Api.CallWithTokenAsync("party", new { action = "leave" }, token), hb);
    }

    public void Dispose()
    {
        // This makes a second Dispose a no-op. _disposed is also what stops the refresh loop and
        // pending raises.
        if (_disposed) return;
        _disposed = true;
        _partyPoll.Dispose();
        _realtime.Dispose();
        // fallback for apps that did not call SignOffAsync before disposal
        if (!_signedOff) _ = Api.CallAsync("presence-heartbeat", new { offline = true }, retryAllowed: true);
    }
}
