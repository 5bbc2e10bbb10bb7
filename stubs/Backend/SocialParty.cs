// Stand-in for the social service's party functions (party, party-invite, party-message,
// party-voice-token): parties with owner rights, invites, invite links, chat with images, and the
// voice room grant (no voice server stands behind it). In-memory tables; see Social.cs.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Lanvodex.Backend;

public static partial class BackendApp
{
    private static readonly Dictionary<Guid, PartyRow> Parties = new();
    private static readonly List<PartyInviteRow> PartyInvites = new();
    /// <summary>Party codes and invite-link codes, by <see cref="CodeKey"/>.</summary>
    private static readonly Dictionary<string, PartyCode> PartyCodes = new();

    private const int MaxPartySize = 6, PartyInviteDays = 7, MessageMaxLength = 1000, SharedMaxLength = 8000;
    private const int ImagesPer10Minutes = 30, StillMaxBytes = 400_000, GifMaxBytes = 2_000_000, TextRetentionHours = 24;
    private const string InviteLinkBase = "https://party-links.example/p/";

    internal sealed class PartyRow
    {
        public required Guid Id, OwnerId;
        public required string Code;
        public bool Locked, WingmanEnabled = true;
        public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
        public readonly List<(Guid UserId, DateTimeOffset JoinedAt, bool MutedByLeader)> Members = new();
        public readonly List<JsonObject> Messages = new();
        public readonly Dictionary<Guid, Guid> MessageMedia = new();
    }

    internal sealed record PartyInviteRow(Guid Id, Guid PartyId, Guid From, Guid To, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);

    /// <summary>A code that joins a party: the party's own (never expires) or a link someone made.</summary>
    internal sealed record PartyCode(Guid PartyId, Guid CreatorId, DateTimeOffset? ExpiresAt);

    private static PartyRow? PartyOf(Guid userId) => Parties.Values.FirstOrDefault(p => p.Members.Any(m => m.UserId == userId));

    private static PartyRow MyParty(SocialUser me) => PartyOf(me.Id) ?? throw new SocialFault("NotInParty");

    private static PartyRow OwnedParty(SocialUser me)
    {
        var party = MyParty(me);
        Need(party.OwnerId == me.Id, "NotOwner");
        return party;
    }

    // ---- shapes ----

    private static JsonObject PartyShape(PartyRow p, bool withMessages = true)
    {
        var shape = Obj(("id", p.Id.ToString()), ("ownerId", p.OwnerId.ToString()), ("code", p.Code), ("locked", p.Locked),
            ("wingmanEnabled", p.WingmanEnabled), ("createdAt", Iso(p.CreatedAt)),
            ("members", Arr(p.Members.Select(m =>
            {
                var s = SocialUsers[m.UserId];
                bool online = Online(s);
                return Obj(("userId", s.Id.ToString()), ("displayName", s.Name), ("avatarUrl", s.AvatarUrl), ("online", online),
                    ("game", VisibleGame(s)), ("status", online ? s.Status : null), ("awaySince", online && s.Status == "away" ? s.AwaySince : null),
                    ("presentHidden", Present(s) && !online), ("mutedByLeader", m.MutedByLeader), ("joinedAt", Iso(m.JoinedAt)));
            }))));
        if (withMessages)
        {
            p.Messages.RemoveAll(m => DateTimeOffset.Parse(m["sentAt"]!.GetValue<string>(), CultureInfo.InvariantCulture) < DateTimeOffset.UtcNow.AddHours(-TextRetentionHours));
            shape["messages"] = Arr(p.Messages.Select(m => m.DeepClone()));
        }
        return shape;
    }

    private static JsonObject InviteShape(PartyInviteRow i)
    {
        var from = SocialUsers[i.From];
        return Obj(("id", i.Id.ToString()), ("partyId", i.PartyId.ToString()), ("code", Parties[i.PartyId].Code),
            ("fromUserId", from.Id.ToString()), ("fromDisplayName", from.Name), ("fromAvatarUrl", from.AvatarUrl),
            ("game", VisibleGame(from)), ("memberCount", Parties[i.PartyId].Members.Count),
            ("createdAt", Iso(i.CreatedAt)), ("expiresAt", Iso(i.ExpiresAt)));
    }

    /// <summary>Adds a message to the party and pushes it to every member.</summary>
    private static JsonObject Post(PartyRow p, string kind, SocialUser? author, params (string Key, JsonNode? Value)[] fields)
    {
        var message = Obj([("id", Guid.NewGuid().ToString()), ("kind", kind), ("sentAt", Iso(DateTimeOffset.UtcNow)),
            ("authorId", author?.Id.ToString()), ("authorName", author?.Name), .. fields, ("partyId", p.Id.ToString())]);
        p.Messages.Add(message);
        PushParty(p, "party_message", message);
        return message;
    }

    private static void SystemLine(PartyRow p, string systemEvent, SocialUser subject) =>
        Post(p, "system", null, ("systemEvent", systemEvent), ("subjectName", subject.Name));

    /// <summary>Tells every member, and the presence watchers of each, that the roster changed.</summary>
    private static void RosterChanged(PartyRow p)
    {
        PushParty(p, "party", new JsonObject());
        foreach (var m in p.Members) PushPresence(SocialUsers[m.UserId]);
    }

    // ---- joining and leaving ----

    private static JsonObject Join(SocialUser me, string? code)
    {
        var now = DateTimeOffset.UtcNow;
        Need(code != null && PartyCodes.TryGetValue(CodeKey(code), out _), "InviteInvalid");
        var entry = PartyCodes[CodeKey(code)];
        Need(entry.ExpiresAt is not { } expires || expires > now, "InviteExpired");
        Need(Parties.TryGetValue(entry.PartyId, out var party), "InviteExpired");
        if (party!.Members.Any(m => m.UserId == me.Id)) return new JsonObject { ["party"] = PartyShape(party) };
        Need(party.Members.Count < MaxPartySize, "PartyFull");
        // A locked party still takes whom its owner let in: the owner's invite or a link the owner made.
        Need(!party.Locked || (entry.ExpiresAt != null && entry.CreatorId == party.OwnerId)
            || PartyInvites.Any(i => i.PartyId == party.Id && i.To == me.Id && i.From == party.OwnerId && i.ExpiresAt > now), "PartyLocked");
        Need(!party.Members.Any(m => BlockedEitherWay(m.UserId, me.Id)), "Blocked");
        if (PartyOf(me.Id) is { } old) Leave(me, old);
        party.Members.Add((me.Id, now, false));
        PartyInvites.RemoveAll(i => i.PartyId == party.Id && i.To == me.Id);
        SystemLine(party, "member_joined", me);
        RosterChanged(party);
        return new JsonObject { ["party"] = PartyShape(party) };
    }

    /// <summary>Takes the user out; the longest-standing member takes over an owner's party, and an empty party ends.</summary>
    private static void Leave(SocialUser me, PartyRow party, string systemEvent = "member_left")
    {
        party.Members.RemoveAll(m => m.UserId == me.Id);
        PushPresence(me);
        if (party.Members.Count == 0)
        {
            Parties.Remove(party.Id);
            foreach (var key in PartyCodes.Where(c => c.Value.PartyId == party.Id).Select(c => c.Key).ToList()) PartyCodes.Remove(key);
            PartyInvites.RemoveAll(i => i.PartyId == party.Id);
            foreach (var id in party.MessageMedia.Values) Media.Remove(id);
            return;
        }
        SystemLine(party, systemEvent, me);
        if (party.OwnerId == me.Id)
        {
            party.OwnerId = party.Members.OrderBy(m => m.JoinedAt).First().UserId;
            SystemLine(party, "owner_changed", SocialUsers[party.OwnerId]);
        }
        RosterChanged(party);
    }

    private static JsonObject PartyFunction(SocialCall c)
    {
        var me = c.Me;
        var body = c.Body;
        Guid.TryParse(Str(body, "user_id"), out var userId);
        switch (Str(body, "action"))
        {
            case "create":
                Need(PartyOf(me.Id) == null, "AlreadyInParty");
                var party = new PartyRow { Id = Guid.NewGuid(), OwnerId = me.Id, Code = NewCode(code => PartyCodes.GetValueOrDefault(CodeKey(code))) };
                Parties[party.Id] = party;
                PartyCodes[CodeKey(party.Code)] = new PartyCode(party.Id, me.Id, null);
                party.Members.Add((me.Id, DateTimeOffset.UtcNow, false));
                SystemLine(party, "party_created", me);
                RosterChanged(party);
                return new JsonObject { ["party"] = PartyShape(party) };
            case "join":
                return Join(me, Str(body, "invite_code"));
            case "leave":
                Leave(me, MyParty(me));
                return new JsonObject();
            case "kick":
                var owned = OwnedParty(me);
                Need(userId != me.Id && owned.Members.Any(m => m.UserId == userId), "NotFound");
                var kicked = SocialUsers[userId];
                Leave(kicked, owned, "member_kicked");
                PartyInvites.RemoveAll(i => i.PartyId == owned.Id && i.To == userId);
                PushInbox(userId, "party_removed", Obj(("partyId", owned.Id.ToString()), ("reason", "kicked")));
                return new JsonObject();
            case "mute":
                owned = OwnedParty(me);
                int index = owned.Members.FindIndex(m => m.UserId == userId);
                Need(index >= 0, "NotFound");
                owned.Members[index] = owned.Members[index] with { MutedByLeader = body["muted"]?.GetValue<bool>() == true };
                PushParty(owned, "party", new JsonObject());
                return new JsonObject();
            case "lock":
                owned = OwnedParty(me);
                return Switch(owned, me, owned.Locked, body["locked"], on => owned.Locked = on, "locked", "unlocked");
            case "wingman":
                owned = OwnedParty(me);
                return Switch(owned, me, owned.WingmanEnabled, body["enabled"], on => owned.WingmanEnabled = on, "wingman_enabled", "wingman_disabled");
            default:
                throw new SocialFault("NotAllowed");
        }
    }

    /// <summary>An owner's switch: a change is told to the party as a system line; setting the same value does nothing.</summary>
    private static JsonObject Switch(PartyRow p, SocialUser me, bool was, JsonNode? value, Action<bool> set, string onEvent, string offEvent)
    {
        bool on = value?.GetValue<bool>() == true;
        if (was != on)
        {
            set(on);
            SystemLine(p, on ? onEvent : offEvent, me);
            PushParty(p, "party", new JsonObject());
        }
        return new JsonObject();
    }

    private static JsonObject PartyInviteFunction(SocialCall c)
    {
        var me = c.Me;
        var body = c.Body;
        var now = DateTimeOffset.UtcNow;
        switch (Str(body, "op") ?? Str(body, "action"))
        {
            case "invite":
                var party = MyParty(me);
                Need(Guid.TryParse(Str(body, "user_id"), out var friendId) && me.Friends.ContainsKey(friendId), "NotFound");
                if (party.Members.Any(m => m.UserId == friendId)) return new JsonObject();
                Need(party.Members.Count < MaxPartySize, "PartyFull");
                Need(!party.Locked || party.OwnerId == me.Id, "PartyLocked");
                Need(!BlockedEitherWay(me.Id, friendId), "Blocked");
                PartyInvites.RemoveAll(i => i.PartyId == party.Id && i.To == friendId);
                PartyInvites.Add(new PartyInviteRow(Guid.NewGuid(), party.Id, me.Id, friendId, now, now.AddDays(PartyInviteDays)));
                PushInbox(friendId, "invite", new JsonObject());
                return new JsonObject();
            case "decline":
                Need(Guid.TryParse(Str(body, "invite_id"), out var inviteId), "NotFound");
                var invite = PartyInvites.FirstOrDefault(i => i.Id == inviteId && i.To == me.Id);
                Need(invite != null, "NotFound");
                PartyInvites.Remove(invite!);
                PushInbox(invite!.From, "friends", Obj(("event", "invite_declined"), ("user", me.Id.ToString())));
                return new JsonObject();
            case "link":
                party = MyParty(me);
                Need(!party.Locked || party.OwnerId == me.Id, "PartyLocked");
                string code = NewCode(k => PartyCodes.GetValueOrDefault(CodeKey(k)));
                var expires = now.AddDays(PartyInviteDays);
                PartyCodes[CodeKey(code)] = new PartyCode(party.Id, me.Id, expires);
                return Obj(("code", code), ("url", InviteLinkBase + code), ("expiresAt", Iso(expires)));
            case "consume":
                string? given = Str(body, "code");
                if (given != null && PartyCodes.TryGetValue(CodeKey(given), out var entry))
                {
                    if (entry.ExpiresAt <= now || !Parties.ContainsKey(entry.PartyId)) return new JsonObject { ["outcome"] = "expired" };
                    var joined = Join(me, given);
                    joined["outcome"] = "joined";
                    return joined;
                }
                if (given != null && FriendCodeOf(given) is { } owner)
                {
                    SendFriendRequest(me, owner, "invite_link");
                    return new JsonObject { ["outcome"] = "friend_request_sent" };
                }
                return new JsonObject { ["outcome"] = "invalid" };
            default:
                throw new SocialFault("NotAllowed");
        }
    }

    private static JsonObject PartyMessageFunction(SocialCall c)
    {
        var me = c.Me;
        var body = c.Body;
        var party = MyParty(me);
        string text = Str(body, "text")?.Trim() ?? "";
        Need(new StringInfo(text).LengthInTextElements <= MessageMaxLength, "MessageTooLong");
        switch (Str(body, "op"))
        {
            case "send":
                Need(text.Length > 0, "NotAllowed");
                return new JsonObject { ["message"] = Post(party, "text", me, ("text", text)).DeepClone() };
            case "image":
                var now = DateTimeOffset.UtcNow;
                me.Images.RemoveAll(t => now - t > TimeSpan.FromMinutes(10));
                Need(me.Images.Count < ImagesPer10Minutes, "RateLimited");
                string mime = Str(body, "mime") ?? "";
                byte[] image;
                try { image = Convert.FromBase64String(Str(body, "image") ?? ""); }
                catch (FormatException) { throw new SocialFault("NotAllowed"); }
                Need(mime is "image/jpeg" or "image/png" or "image/webp" or "image/gif", "NotAllowed");
                Need(image.Length > 0 && image.Length <= (mime == "image/gif" ? GifMaxBytes : StillMaxBytes), "NotAllowed");
                me.Images.Add(now);
                var attachment = Obj(("mime", mime), ("width", body["width"]?.GetValue<int>() ?? 0), ("height", body["height"]?.GetValue<int>() ?? 0),
                    ("bytes", image.Length), ("captureType", Str(body, "captureType") ?? "screenshot"), ("group", body["group"]?.DeepClone()));
                var message = Post(party, "image", me, ("text", text), ("attachment", attachment));
                party.MessageMedia[Guid.Parse(message["id"]!.GetValue<string>())] = StoreMedia(image, mime);
                return new JsonObject { ["message"] = message.DeepClone() };
            case "share":
                string advice = Str(body, "advice")?.Trim() ?? "";
                Need(advice.Length > 0, "NotAllowed");
                Need(new StringInfo(advice).LengthInTextElements <= SharedMaxLength, "MessageTooLong");
                return new JsonObject { ["message"] = Post(party, "shared_reply", me, ("text", advice),
                    ("sharedSourceGame", Str(body, "sourceGame")), ("sharedTitle", Str(body, "title"))).DeepClone() };
            case "wingman":
                Need(party.WingmanEnabled, "WingmanDisabled");
                Need(!string.IsNullOrWhiteSpace(Str(body, "usageEventId")) && text.Length > 0, "NotAllowed");
                return new JsonObject { ["message"] = Post(party, "wingman", null, ("text", text), ("answeredForId", me.Id.ToString()),
                    ("answeredForName", me.Name), ("answeredForGame", Str(body, "game")), ("wingmanContext", Str(body, "context"))).DeepClone() };
            case "media":
                Guid.TryParse(Str(body, "messageId"), out var messageId);
                Need(party.MessageMedia.TryGetValue(messageId, out var mediaId), "NotFound");
                return new JsonObject { ["url"] = MediaUrl(c.BaseUrl, mediaId) };
            default:
                throw new SocialFault("NotAllowed");
        }
    }

    private static JsonObject VoiceToken(SocialCall c)
    {
        var me = c.Me;
        var party = MyParty(me);
        switch (Str(c.Body, "action"))
        {
            case "token":
                Need(party.Members.Count >= 2, "PartyTooSmall");
                var expires = DateTimeOffset.UtcNow.AddMinutes(10);
                return Obj(("url", c.BaseUrl.Replace("http", "ws") + "/voice/v1"), ("room", "party-" + party.Id.ToString("N")),
                    ("token", NewToken()), ("expiresAt", Iso(expires)), ("idleMinutes", 20));
            case "wake":
                foreach (var m in party.Members.Where(m => m.UserId != me.Id))
                    PushInbox(m.UserId, "voice_wake", Obj(("partyId", party.Id.ToString()), ("from", me.Id.ToString())));
                return new JsonObject();
            case "left":
                return new JsonObject();
            default:
                throw new SocialFault("NotAllowed");
        }
    }

    private static void MapParty(WebApplication app)
    {
        MapSocialFunction(app, "party", PartyFunction);
        MapSocialFunction(app, "party-invite", PartyInviteFunction);
        MapSocialFunction(app, "party-message", PartyMessageFunction);
        MapSocialFunction(app, "party-voice-token", VoiceToken);
    }
}
