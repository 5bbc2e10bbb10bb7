namespace Lanvodex.Social.Fake;

/// <summary>
/// A fake friends-and-party backend, shaped for development and screenshots.
///
/// <b>The seed is a mockup world.</b> At launch you have five friends in varied
/// presence states, an incoming friend request, and nobody else. The public
/// scenario steps drive the rest: spawning an incoming party invite, making a
/// friend join your party, a teammate sending a chat message, teammate voice and
/// mic states, a Wingman reply, an image, ending or filling the inviter's party,
/// or expiring the invite. <c>ResetWorld</c> puts the world back. Every step
/// raises the real events, so the UI reacts exactly as it would to a live backend.
///
/// Network latency is simulated (150–400 ms) so the pending states show up in
/// testing, unless the backend runs in instant mode.
/// </summary>
public sealed partial class FakePartyBackend
{
    /// <summary>
    /// Shared by every backend instance in the process, so an avatar URL minted by one instance
    /// resolves through any other; guarded by locking the dictionary itself rather than Gate.
    /// </summary>
    internal static readonly Dictionary<string, byte[]> AvatarStore = new();
    internal static readonly string[] NamePool =
        { "Mika", "Razr", "Steve", "Dan", "Alon", "Zeiis", "Noa", "Kai", "Tomer", "Lena", "Yuki", "Omar", "Ivy", "Bram", "Sol", "Rin", "Theo", "Maya", "Jonas", "Ada" };

    /// <summary>
    /// Canned teammate chat lines; IncomingText picks one at random when no text is given.
    /// </summary>
    private static readonly string[] MemberLines =
        { "they have void + breaker, who do we last pick?", "underlord it is, i'll go 4 with jakiro", "brb 2 min", "push mid after this fight?", "who's on wards", "gg, one more?" };

    /// <summary>A canned Wingman answer.</summary>
    private const string CannedWingmanReply =
        "**Underlord** or **Dark Seer**. Both punish Chrono setups and Spirit Breaker's charge, and Vacuum + Wall turns their engage into yours. " +
        "Against Void, Underlord is the safer pick.";

    /// <summary>What the shared lookup comes back with on your behalf.</summary>
    private const string CannedSharedReply =
        "**Play mid to climb.** It best matches your strengths and has the largest sample: 50 games, 48% win rate, strong KDA and your best GPM/XPM profile.";

    /// <summary>
    /// The lock for all world state below. Events are always raised after it is released, so a
    /// handler that calls back into the backend does not run under Gate.
    /// </summary>
    internal readonly object Gate = new();
    /// <summary>
    /// Random is not thread-safe, so every use takes lock(_rng); this is separate from Gate so
    /// latency can be drawn without holding the world lock.
    /// </summary>
    private readonly Random _rng = new();
    /// <summary>
    /// When set, events are posted to this context (the UI thread) instead of running on the
    /// caller's thread.
    /// </summary>
    private readonly SynchronizationContext? _ctx;
    private readonly bool _instant;
    internal readonly Dictionary<Guid, FakePerson> People = new();
    internal readonly Dictionary<Guid, Friend> FriendsById = new();
    internal readonly List<FriendRequest> Incoming = new();
    internal readonly List<FriendRequest> Outgoing = new();
    internal readonly List<BlockedUser> BlockedList = new();

    internal readonly Guid MeId;
    internal SocialProfile Me;
    internal string? MyGame;
    internal SocialStatus MyStatus;
    internal DateTimeOffset? MyAwaySince;
    internal bool Offline;

    internal FakeParty? CurrentParty;
    /// <summary>
    /// Case-insensitive, so a party code typed in either case finds the same party.
    /// </summary>
    internal readonly Dictionary<string, FakeParty> PartiesByCode = new(StringComparer.OrdinalIgnoreCase);
    internal readonly List<PartyInvite> Invites = new();
    internal readonly List<PartyMessage> Messages = new();
    internal readonly Dictionary<Guid, byte[]> Images = new();
    internal int UnreadCount;
    internal string? PendingInviteCode;

    private readonly FakeFriendsService _friends;
    private readonly FakePresenceService _presence;
    private readonly FakePartyService _party;
    private readonly FakePartyChat _chat;
    private readonly FakePartyVoice _voice;
    private readonly FakeInviteService _invites;

    /// <summary>Minutes a teammate may sit idle in voice; defaults to 20.</summary>
    public int VoiceIdleMinutes { get; set; } = SocialLimits.VoiceIdleMinutesDefault;

    /// <summary>
    /// Services are built before seeding; the seed only fills collections and raises no events, so
    /// nothing observes the world half-built.
    /// </summary>
    public FakePartyBackend(Guid myId, string myDisplayName, SynchronizationContext? ctx = null, bool instant = false, bool seedMockupWorld = true)
    {
        _ctx = ctx;
        _instant = instant;
        MeId = myId;
        // The display name is clamped to 3–20 characters, as every other name is.
        Me = new SocialProfile(myId, ClampName(myDisplayName), FriendCode.NewFriendCode(), FriendAddPolicy.AnyoneWithCode, true, false, null);

        _friends = new FakeFriendsService(this);
        _presence = new FakePresenceService(this);
        _party = new FakePartyService(this);
        _chat = new FakePartyChat(this);
        _voice = new FakePartyVoice(this);
        _invites = new FakeInviteService(this);

        Services = new SocialServices("fake", _friends, _presence, _party, _chat, _voice, _invites);

        if (seedMockupWorld)
            SeedMockupWorld();
    }

    /// <summary>The service graph this backend provides — the UI's only doorway to it.</summary>
    public SocialServices Services { get; }

    /// <summary>Whether the simulated network is down.</summary>
    public bool NetworkDown { get; private set; }

    /// <summary>When true, fake avatar uploads are meant to be rejected.</summary>
    public bool ImageUploadFails { get; set; }

    // ---------------------------------------------------------------- plumbing

    internal async Task Latency()
    {
        if (_instant) return;
        // Next's upper bound is exclusive, so the delay is 150–400 ms inclusive.
        int ms; lock (_rng) ms = _rng.Next(150, 401);
        // ConfigureAwait(false): the continuation does not need the UI thread, because events go
        // through Raise, which posts to _ctx.
        await Task.Delay(ms).ConfigureAwait(false);
    }

    /// <summary>A beat inside a scripted service interaction. Skipped in instant
    /// mode, like <see cref="Latency"/>.</summary>
    internal Task ScriptDelay(int ms) => _instant ? Task.CompletedTask : Task.Delay(ms);

    /// <summary>
    /// A null action is ignored. With a context, the call returns before the handler runs, so
    /// callers must not expect the UI to have reacted yet.
    /// </summary>
    internal void Raise(Action raise)
    {
        if (raise == null) return;
        if (_ctx == null) { raise(); return; }
        _ctx.Post(_ => raise(), null);
    }

    internal int NextInt(int min, int max) { lock (_rng) return _rng.Next(min, max); }
    internal T Pick<T>(IReadOnlyList<T> items) => items[NextInt(0, items.Count)];

    /// <summary>
    /// Trims, pads short names with underscores and cuts at 20 characters. For example, "Al"
    /// becomes "Al_" and null becomes "___".
    /// </summary>
    internal static string ClampName(string name)
    {
        var n = (name ?? "").Trim();
        if (n.Length < SocialLimits.DisplayNameMinLength) n = n.PadRight(SocialLimits.DisplayNameMinLength, '_');
        return n.Length <= SocialLimits.DisplayNameMaxLength ? n : n[..SocialLimits.DisplayNameMaxLength];
    }

    internal bool IsBlockedEitherWay(Guid userId)
        => BlockedList.Any(b => b.UserId == userId) || (People.TryGetValue(userId, out var p) && p.BlocksMe);

    // --------------------------------------------------------- presence/party

    internal PresenceState PresenceOf(Guid userId)
    {
        if (userId == MeId)
        {
            // Party size counts every member, me included; it is 0 outside a party.
            int size = CurrentParty?.Members.Count ?? 0;
            bool away = MyStatus == SocialStatus.Away;
            return new PresenceState(
                Online: !Offline,
                Game: Offline ? null : MyGame,
                InParty: CurrentParty != null,
                PartySize: size,
                LastSeen: null,
                Away: away && !Offline,
                AwaySince: away ? MyAwaySince : null);
        }

        // An unknown id gets Unknown rather than an exception, so stale ids from the UI are
        // harmless.
        if (!People.TryGetValue(userId, out var p)) return PresenceState.Unknown;

        // Where are they: my party (accepted members), or their own party elsewhere?
        int partySize = 0;
        // My own party wins over a remote party code. A member of mine should not still have one,
        // since joining clears it.
        if (CurrentParty != null && CurrentParty.Members.Any(m => m.UserId == userId))
            partySize = CurrentParty.Members.Count;
        else if (p.RemotePartyCode != null && PartiesByCode.TryGetValue(p.RemotePartyCode, out var rp))
            partySize = rp.Members.Count;

        // An invisible person reads as offline to everyone, so the game, party, away and last-seen
        // fields follow this flag rather than p.Online.
        bool online = p.Online && !p.Invisible;
        return new PresenceState(
            Online: online,
            Game: online && p.ShowGame ? p.Game : null,
            InParty: online && partySize > 0,
            PartySize: online ? partySize : 0,
            LastSeen: online ? null : p.LastSeen,
            Away: online && p.Away,
            AwaySince: online && p.Away ? p.AwaySince : null);
    }

    /// <summary>
    /// The last flag marks an invisible member, one who is online but hidden. It is false for
    /// anyone actually offline.
    /// </summary>
    internal PartyMember MemberFor(FakePerson p, bool owner = false)
        => new(p.Id, p.Name, p.AvatarUrl, p.Game, owner, false, DateTimeOffset.UtcNow, p.Online && p.Invisible);

    internal PartyMember MyMember(bool owner) => new(MeId, Me.DisplayName, Me.AvatarUrl, MyGame, owner, false, DateTimeOffset.UtcNow, false);

    /// <summary>Recompute my own affiliation fields (avatar) in the party list.</summary>
    internal void RefreshMyMember()
    {
        lock (Gate)
        {
            var me = CurrentParty?.Members.FirstOrDefault(m => m.UserId == MeId);
            // Member entries are immutable records, so the avatar is swapped in by replacing the
            // whole entry.
            if (me != null) CurrentParty!.ReplaceMember(me with { AvatarUrl = Me.AvatarUrl });
        }
    }

    // ------------------------------------------------------------ avatar store

    /// <summary>Resolve a fake avatar URL to the uploaded bytes, or null.</summary>
    public static byte[]? AvatarBytes(string? url)
    { lock (AvatarStore) return url != null && AvatarStore.TryGetValue(url, out var b) ? b : null; }

    internal static string StoreAvatar(byte[]? bytes)
    {
        // The "N" format is 32 hex digits with no dashes, so each URL is unique per upload.
        var url = "fake-avatar:" + Guid.NewGuid().ToString("N");
        // A null byte array is stored as a null entry; AvatarBytes then returns null for that URL
        // just as it does for an unknown one.
        lock (AvatarStore) AvatarStore[url] = bytes!;
        return url;
    }

    /// <summary>Fake domain-truth message the UI renders as a centered system line.</summary>
    internal PartyMessage SysLine(PartySystemEvent ev, string subject)
        => new(Guid.NewGuid(), PartyMessageKind.System, DateTimeOffset.UtcNow,
               null, "", "", null, null, null, WingmanContextSource.None, null, null, ev, subject, null);

    /// <summary>
    /// Append a transcript line to my party's shared history, count it as unread and
    /// raise the chat event — the FakeBackend's side of the domain-truth chat.
    /// </summary>
    internal void PostToParty(PartyMessage message, bool countsAsUnread)
    {
        lock (Gate)
        {
            // Outside a party the line is dropped and no event fires.
            if (CurrentParty == null) return;
            // The line goes to both lists: Messages is the live transcript, and History is what
            // EnterParty replays if this party is joined again.
            Messages.Add(message);
            CurrentParty.History.Add(message);
            if (countsAsUnread) UnreadCount++;
        }
        // Raised outside the lock. The changed event only fires when the unread count actually
        // moved.
        _chat.RaiseReceived(message);
        if (countsAsUnread) _chat.RaiseChanged();
    }

    internal void RaisePartyChanged() => _party.RaiseChanged();
    internal void RaiseFriendsChanged() => _friends.RaiseChanged();
    internal void RaisePresenceChanged(Guid userId) => _presence.RaiseChanged(userId);
    internal void RaiseChatChanged() => _chat.RaiseChanged();
    internal void RaiseInviteReceived(PartyInvite invite) => _party.RaiseInviteReceived(invite);
    internal void RaiseInviteDeclined(Guid friendId) => _party.RaiseInviteDeclined(friendId);
    internal void RaiseDissolved(PartyEndReason reason) => _party.RaiseDissolved(reason);

    internal FakePartyVoice Voice => _voice;

    internal void EnterParty(FakeParty party)
    {
        lock (Gate)
        {
            // The party is registered by code as well, so lookups by code find it.
            CurrentParty = party;
            PartiesByCode[party.Code] = party;
            // The transcript is rebuilt from the party's own history, so messages from a previous
            // party never leak in.
            Messages.Clear();
            Messages.AddRange(party.History);
            UnreadCount = 0;
            // Any pending invite to this same party is consumed by joining it.
            Invites.RemoveAll(i => i.PartyId == party.Id);
        }
        RaisePartyChanged();
        RaiseChatChanged();
        RaisePresenceChanged(MeId);
        foreach (var m in party.Members) if (m.UserId != MeId) RaisePresenceChanged(m.UserId);
    }

    internal void ExitParty(PartyEndReason reason)
    {
        FakeParty? old;
        // The current party is captured under the lock so its members can still be notified after
        // CurrentParty is cleared.
        lock (Gate)
        {
            old = CurrentParty;
            // Calling this when not in a party is a no-op and raises nothing.
            if (old == null) return;
            CurrentParty = null;
            Messages.Clear();
            UnreadCount = 0;
        }
        // Voice is reset before the dissolved event, so handlers never see live voice state for a
        // party that is gone.
        _voice.ResetForPartyEnd();
        RaiseDissolved(reason);
        RaisePartyChanged();
        RaiseChatChanged();
        RaisePresenceChanged(MeId);
        // Each former member gets a presence event, because their party size as seen from here
        // just changed.
        foreach (var m in old.Members) if (m.UserId != MeId) RaisePresenceChanged(m.UserId);
    }

    /// <summary>Remove a member from my current party (kick/leave) and post the line.</summary>
    internal void RemoveMember(Guid userId, PartySystemEvent why)
    {
        PartyMessage? line = null;
        PartyMessage? successorLine = null;
        lock (Gate)
        {
            var party = CurrentParty;
            if (party == null) return;
            var m = party.Members.FirstOrDefault(x => x.UserId == userId);
            // Member entries are records; matching default means the user was not in the party.
            if (m == default) return;
            party.Members.Remove(m);
            // The leaver is freed from any remote party too, so presence does not report a stale
            // party for them.
            if (People.TryGetValue(userId, out var leaver)) leaver.RemotePartyCode = null;
            line = SysLine(why, m.DisplayName);
            // When the owner leaves, ownership passes to the earliest JoinedAt. For example,
            // members joined 2 h and 30 min ago means the 2 h member becomes owner.
            if (m.IsOwner && party.Members.Count > 0)
            {
                var heir = party.Members.OrderBy(x => x.JoinedAt).First();
                party.ReplaceMember(heir with { IsOwner = true });
                party.OwnerId = heir.UserId;
                successorLine = SysLine(PartySystemEvent.OwnerChanged, heir.DisplayName);
            }
        }
        // Posting happens after the lock is released, because PostToParty takes Gate itself and
        // raises events. Lines do not count as unread.
        PostToParty(line, false);
        if (successorLine != null) PostToParty(successorLine, false);
        RaisePartyChanged();
        RaisePresenceChanged(userId);
        RaisePresenceChanged(MeId);
    }

    internal FakePerson NewPerson(string? name = null, FakePresence presence = FakePresence.Online)
    {
        lock (Gate)
        {
            // Names are unique case-insensitively. The pool is used in order; when it runs out,
            // names fall back to Player100–Player998, which can repeat.
            var taken = People.Values.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            name ??= NamePool.FirstOrDefault(n => !taken.Contains(n)) ?? $"Player{NextInt(100, 999)}";
            var p = new FakePerson(Guid.NewGuid(), name, FriendCode.NewFriendCode());
            ApplyPresence(p, presence);
            People[p.Id] = p;
            return p;
        }
    }

    internal static void ApplyPresence(FakePerson p, FakePresence presence)
    {
        // Only Online, InDota2, InWoW and the two away presets count as online; every other preset
        // is offline.
        p.Online = presence is FakePresence.Online or FakePresence.InDota2 or FakePresence.InWoW or FakePresence.AwayChosen or FakePresence.Away12Min;
        p.Away = presence is FakePresence.AwayChosen or FakePresence.Away12Min;
        // AwayChosen leaves AwaySince null, while Away12Min backdates it by 12 minutes.
        p.AwaySince = presence switch
        {
            FakePresence.Away12Min => DateTimeOffset.UtcNow.AddMinutes(-12),
            _ => null,
        };
        p.Game = presence switch
        {
            FakePresence.InDota2 => "Dota 2",
            FakePresence.InWoW => "World of Warcraft",
            _ => null,
        };
        var now = DateTimeOffset.UtcNow;
        // Last-seen is truncated to the hour in UTC, so an offline time reads as a whole number of
        // hours. For example, at 14:37 "3h ago" becomes 11:00 and "yesterday" becomes 12:00 on the
        // previous day.
        var hour = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, TimeSpan.Zero);
        p.LastSeen = presence switch
        {
            FakePresence.Offline3h => hour.AddHours(-3),
            FakePresence.OfflineYesterday => hour.AddHours(-26),
            _ => null,
        };
    }

    private void SeedMockupWorld()
    {
        AddFriend(NewPerson("Mika", FakePresence.InDota2));
        AddFriend(NewPerson("Razr", FakePresence.InWoW));
        AddFriend(NewPerson("Steve", FakePresence.Online));
        AddFriend(NewPerson("Dan", FakePresence.Offline3h));
        AddFriend(NewPerson("Alon", FakePresence.OfflineYesterday));

        var requester = NewPerson("Zeiis", FakePresence.Online);
        // Zeiis is a person but not a friend; the request ends up in Incoming.
        Incoming.Add(NewRequest(requester, FriendRequestDirection.Incoming, FriendRequestSource.Steam));
    }

    internal void AddFriend(FakePerson p)
    {
        // Writing by id means adding the same person twice replaces the earlier entry instead of
        // duplicating it.
        lock (Gate) FriendsById[p.Id] = new Friend(p.Id, p.Name, p.AvatarUrl, false, DateTimeOffset.UtcNow);
    }

    internal FriendRequest NewRequest(FakePerson p, FriendRequestDirection dir, FriendRequestSource src)
    {
        var now = DateTimeOffset.UtcNow;
        // Requests expire 14 days after creation.
        return new FriendRequest(Guid.NewGuid(), p.Id, p.Name, p.AvatarUrl, dir, src, now, now.AddDays(SocialLimits.FriendRequestExpiryDays));
    }

    internal FakeParty NewParty(Guid ownerId)
    {
        var party = new FakeParty(Guid.NewGuid(), FriendCode.NewPartyCode(), ownerId, DateTimeOffset.UtcNow);
        // New parties are only registered by code; the caller decides whether to enter one.
        lock (Gate) PartiesByCode[party.Code] = party;
        return party;
    }
}
