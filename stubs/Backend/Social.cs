// Stand-in for the social service's edge functions (social-bootstrap, presence-heartbeat,
// friend-request, avatar, friend-invite) and its media store: the real rules over in-memory tables.
// The party functions are in SocialParty.cs, the realtime socket in SocialRealtime.cs. Not the real
// service; an account is enabled for social once its user has accepted the terms.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Lanvodex.Backend;

public static partial class BackendApp
{
    /// <summary>One lock over every social table and the realtime subscriptions.</summary>
    private static readonly object SocialGate = new();
    private static readonly Dictionary<Guid, SocialUser> SocialUsers = new();
    private static readonly List<FriendReq> FriendRequests = new();
    private static readonly List<(Guid By, Guid Whom, DateTimeOffset At)> Blocks = new();
    private static readonly List<(Guid By, Guid Whom, string Reason, string? Note, DateTimeOffset At)> Reports = new();
    private static readonly Dictionary<Guid, (byte[] Bytes, string Mime)> Media = new();

    private const int FriendLimit = 200, RequestDays = 14, OfflineAfterSeconds = 150;
    private const int EmailInvitesPerHour = 3, EmailInvitesPerWeek = 10;
    private const string CodeChars = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    internal sealed class SocialUser
    {
        public required Guid Id;
        public required string Name, Code;
        public string Policy = "anyone_with_code";
        public bool ShowGame = true, FindViaSteam, HasPresenceRow, Offline = true;
        public string? AvatarUrl, Game, AwaySince;
        public string Status = "online";
        public DateTimeOffset LastBeat, LastSeen;
        public readonly Dictionary<Guid, (DateTimeOffset Since, bool Muted)> Friends = new();
        public readonly List<DateTimeOffset> Images = new(), EmailInvites = new();
    }

    internal sealed record FriendReq(Guid Id, Guid From, Guid To, string Source, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt)
    {
        public bool Live => ExpiresAt > DateTimeOffset.UtcNow;
    }

    /// <summary>A rule the call broke, answered as 200 <c>{"error":Code}</c>.</summary>
    private sealed class SocialFault(string code) : Exception(code);

    private static void Need(bool ok, string error)
    {
        if (!ok) throw new SocialFault(error);
    }

    /// <summary>What a social function is given: the caller, the body, and the address media is served from.</summary>
    private sealed record SocialCall(SocialUser Me, JsonObject Body, string BaseUrl);

    /// <summary>Maps one edge function: 401 without a user, the rules under the lock, the replies as JSON.</summary>
    private static void MapSocialFunction(WebApplication app, string name, Func<SocialCall, JsonObject> handler) =>
        app.MapPost("/functions/v1/" + name, async (HttpContext context) =>
        {
            var user = UserOf(context);
            if (user == null) return Results.Json(new { error = "NotSignedIn" }, statusCode: 401);
            var body = await BodyAsync(context.Request);
            var r = context.Request;
            JsonObject reply;
            lock (SocialGate)
            {
                try
                {
                    reply = !user.ConsentAccepted
                        ? name == "social-bootstrap" ? new JsonObject { ["enabled"] = false } : Fault("NotAllowed")
                        : handler(new SocialCall(SocialOf(user.Id)!, body, $"{r.Scheme}://{r.Host}"));
                }
                catch (SocialFault fault) { reply = Fault(fault.Message); }
            }
            return Results.Content(reply.ToJsonString(), "application/json");
        });

    private static JsonObject Fault(string error) => new() { ["error"] = error };

    /// <summary>The user's social row, made on first use with the username as display name.</summary>
    private static SocialUser? SocialOf(Guid id)
    {
        if (SocialUsers.TryGetValue(id, out var s)) return s;
        if (!Users.TryGetValue(id, out var user)) return null;
        string name = user.Username.Length > 0 ? user.Username : user.Email.Split('@')[0];
        return SocialUsers[id] = new SocialUser { Id = id, Name = name, Code = NewCode(FriendCodeOf, grouped: true) };
    }

    /// <summary>A fresh code of eight characters without look-alikes, not yet <paramref name="taken"/>; a friend code is grouped as ABCD-EFGH.</summary>
    private static string NewCode(Func<string, object?> taken, bool grouped = false)
    {
        string code;
        do code = RandomNumberGenerator.GetString(CodeChars, 8);
        while (taken(code) != null);
        return grouped ? code[..4] + "-" + code[4..] : code;
    }

    /// <summary>The comparison key of a code: upper case, letters and digits only.</summary>
    private static string CodeKey(string? code) => string.Concat((code ?? "").Where(char.IsLetterOrDigit)).ToUpperInvariant();

    private static SocialUser? FriendCodeOf(string code) =>
        SocialUsers.Values.FirstOrDefault(s => CodeKey(s.Code) == CodeKey(code));

    private static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);

    /// <summary>An object of the given fields, leaving out those that are null.</summary>
    private static JsonObject Obj(params (string Key, JsonNode? Value)[] fields)
    {
        var o = new JsonObject();
        foreach (var (key, value) in fields) if (value != null) o[key] = value;
        return o;
    }

    private static JsonArray Arr(IEnumerable<JsonNode> items) => new(items.ToArray());

    private static bool BlockedEitherWay(Guid a, Guid b) => Blocks.Any(x => (x.By == a && x.Whom == b) || (x.By == b && x.Whom == a));

    private static bool AreFriends(Guid a, Guid b) => SocialUsers.TryGetValue(a, out var s) && s.Friends.ContainsKey(b);

    // ---- presence ----

    /// <summary>Heartbeating and not signed off; presence lapses after two and a half missed beats.</summary>
    private static bool Present(SocialUser s) => !s.Offline && DateTimeOffset.UtcNow - s.LastBeat < TimeSpan.FromSeconds(OfflineAfterSeconds);

    /// <summary>Online as others see it: present and not invisible.</summary>
    private static bool Online(SocialUser s) => Present(s) && s.Status != "invisible";

    private static string? VisibleGame(SocialUser s) => Online(s) && s.ShowGame ? s.Game : null;

    /// <summary>The presence others see (edge shape, camelCase).</summary>
    private static JsonObject PresenceOf(SocialUser s)
    {
        bool online = Online(s);
        var party = PartyOf(s.Id);
        return Obj(("online", online), ("game", VisibleGame(s)), ("inParty", party != null), ("partySize", party?.Members.Count ?? 0),
            ("lastSeen", online || s.LastSeen == default ? null : Iso(s.LastSeen)), ("status", online ? s.Status : null),
            ("awaySince", online && s.Status == "away" ? s.AwaySince : null));
    }

    /// <summary>The presence table's row for the user (snake_case), as pushed to those who may see it.</summary>
    private static JsonObject PresenceRow(SocialUser s)
    {
        var p = PresenceOf(s);
        return Obj(("user_id", s.Id.ToString()), ("online", Online(s)), ("game", VisibleGame(s)), ("in_party", p["inParty"]!.GetValue<bool>()),
            ("party_size", p["partySize"]!.GetValue<int>()), ("last_seen", p["lastSeen"]?.GetValue<string>()),
            ("status", p["status"]?.GetValue<string>()), ("away_since", p["awaySince"]?.GetValue<string>()));
    }

    /// <summary>Whether <paramref name="viewer"/> may read <paramref name="user"/>'s presence row: itself, a friend or a party mate.</summary>
    private static bool MaySee(Guid viewer, Guid user) =>
        viewer == user || AreFriends(viewer, user) || (PartyOf(viewer) is { } p && p.Members.Any(m => m.UserId == user));

    /// <summary>Marks users whose heartbeats stopped as offline and tells those who see them.</summary>
    private static void SweepPresence()
    {
        lock (SocialGate)
            foreach (var s in SocialUsers.Values.Where(s => !s.Offline && !Present(s)))
            {
                s.Offline = true;
                s.LastSeen = s.LastBeat;
                PushPresence(s);
            }
    }

    // ---- shapes ----

    private static JsonObject Profile(SocialUser s) =>
        Obj(("userId", s.Id.ToString()), ("displayName", s.Name), ("friendCode", s.Code), ("addPolicy", s.Policy),
            ("showGame", s.ShowGame), ("findViaSteam", s.FindViaSteam), ("avatarUrl", s.AvatarUrl));

    private static JsonObject RequestShape(FriendReq r, Guid me)
    {
        var other = SocialUsers[r.From == me ? r.To : r.From];
        return Obj(("id", r.Id.ToString()), ("otherUserId", other.Id.ToString()), ("otherDisplayName", other.Name),
            ("otherAvatarUrl", other.AvatarUrl), ("source", r.Source), ("createdAt", Iso(r.CreatedAt)), ("expiresAt", Iso(r.ExpiresAt)));
    }

    // ---- friends ----

    /// <summary>Sends a friend request, or makes the two friends at once when the other side already asked.</summary>
    private static void SendFriendRequest(SocialUser me, SocialUser? target, string source, bool metInParty = false)
    {
        Need(target != null, "NotFound");
        Need(target!.Id != me.Id, "SelfAdd");
        Need(!BlockedEitherWay(me.Id, target.Id), "Blocked");
        Need(!me.Friends.ContainsKey(target.Id), "AlreadyFriends");
        Need(!FriendRequests.Any(r => r.From == me.Id && r.To == target.Id && r.Live), "RequestPending");
        Need(me.Friends.Count < FriendLimit && target.Friends.Count < FriendLimit, "FriendLimitReached");
        Need(target.Policy == "anyone_with_code" || (target.Policy == "steam_friends_only" && metInParty), "NotAllowed");
        FriendRequests.RemoveAll(r => r.From == me.Id && r.To == target.Id);
        var theirs = FriendRequests.FirstOrDefault(r => r.From == target.Id && r.To == me.Id && r.Live);
        if (theirs != null) MakeFriends(theirs);
        else
        {
            var now = DateTimeOffset.UtcNow;
            FriendRequests.Add(new FriendReq(Guid.NewGuid(), me.Id, target.Id, source, now, now.AddDays(RequestDays)));
            PushInbox(target.Id, "friends", Obj(("event", "request"), ("user", me.Id.ToString())));
        }
    }

    private static void MakeFriends(FriendReq r)
    {
        FriendRequests.RemoveAll(x => (x.From == r.From && x.To == r.To) || (x.From == r.To && x.To == r.From));
        var now = DateTimeOffset.UtcNow;
        SocialUsers[r.From].Friends[r.To] = (now, false);
        SocialUsers[r.To].Friends[r.From] = (now, false);
        PushInbox(r.From, "friends", Obj(("event", "accepted"), ("user", r.To.ToString())));
        PushInbox(r.To, "friends", Obj(("event", "accepted"), ("user", r.From.ToString())));
    }

    private static void Unfriend(Guid a, Guid b)
    {
        SocialUsers[a].Friends.Remove(b);
        SocialUsers[b].Friends.Remove(a);
    }

    private static JsonObject FriendRequestFunction(SocialCall c)
    {
        var me = c.Me;
        var body = c.Body;
        Guid.TryParse(Str(body, "user_id"), out var userId);
        Guid.TryParse(Str(body, "request_id"), out var requestId);
        var other = userId == Guid.Empty ? null : SocialOf(userId);
        switch (Str(body, "action"))
        {
            case "regenerate_code":
                me.Code = NewCode(FriendCodeOf, grouped: true);
                return new JsonObject { ["code"] = me.Code };
            case "send":
                if (Str(body, "code") is { } code)
                {
                    Need(CodeKey(code) is { Length: 8 } key && key.All(CodeChars.Contains), "CodeInvalid");
                    SendFriendRequest(me, FriendCodeOf(code), "code");
                }
                else
                {
                    Need(other != null, "NotFound");
                    Need(PartyOf(me.Id) is { } p && p.Members.Any(m => m.UserId == userId), "NotAllowed");
                    SendFriendRequest(me, other, "party", metInParty: true);
                }
                return new JsonObject();
            case "accept":
                var incoming = FriendRequests.FirstOrDefault(r => r.Id == requestId && r.To == me.Id);
                Need(incoming != null, "NotFound");
                if (!incoming!.Live) { FriendRequests.Remove(incoming); throw new SocialFault("InviteExpired"); }
                Need(me.Friends.Count < FriendLimit && SocialUsers[incoming.From].Friends.Count < FriendLimit, "FriendLimitReached");
                MakeFriends(incoming);
                return new JsonObject();
            case "decline" or "cancel":
                bool decline = Str(body, "action") == "decline";
                var request = FriendRequests.FirstOrDefault(r => r.Id == requestId && (decline ? r.To : r.From) == me.Id);
                Need(request != null, "NotFound");
                FriendRequests.Remove(request!);
                PushInbox(decline ? request!.From : request!.To, "friends", Obj(("event", decline ? "declined" : "cancelled"), ("user", me.Id.ToString())));
                return new JsonObject();
            case "remove":
                Need(other != null && me.Friends.ContainsKey(userId), "NotFound");
                Unfriend(me.Id, userId);
                PushInbox(userId, "friends", Obj(("event", "removed"), ("user", me.Id.ToString())));
                return new JsonObject();
            case "mute":
                Need(me.Friends.TryGetValue(userId, out var f), "NotFound");
                me.Friends[userId] = f with { Muted = body["muted"]?.GetValue<bool>() == true };
                return new JsonObject();
            case "block":
                Need(other != null, "NotFound");
                Need(userId != me.Id, "NotAllowed");
                if (!Blocks.Any(x => x.By == me.Id && x.Whom == userId)) Blocks.Add((me.Id, userId, DateTimeOffset.UtcNow));
                if (me.Friends.ContainsKey(userId)) Unfriend(me.Id, userId);
                FriendRequests.RemoveAll(r => (r.From == me.Id && r.To == userId) || (r.From == userId && r.To == me.Id));
                PartyInvites.RemoveAll(i => (i.From == me.Id && i.To == userId) || (i.From == userId && i.To == me.Id));
                PushInbox(userId, "friends", Obj(("event", "blocked"), ("user", me.Id.ToString())));
                return new JsonObject();
            case "unblock":
                Need(Blocks.RemoveAll(x => x.By == me.Id && x.Whom == userId) > 0, "NotFound");
                return new JsonObject();
            case "report":
                Need(other != null && userId != me.Id, "NotFound");
                Reports.Add((me.Id, userId, Str(body, "reason") ?? "other", Str(body, "note"), DateTimeOffset.UtcNow));
                return new JsonObject();
            case "set_profile":
                if (body.ContainsKey("display_name"))
                {
                    string name = Str(body, "display_name") ?? "";
                    Need(ValidDisplayName(name), "DisplayNameInvalid");
                    me.Name = name;
                    foreach (var id in me.Friends.Keys) PushInbox(id, "friends", Obj(("event", "profile"), ("user", me.Id.ToString())));
                    if (PartyOf(me.Id) is { } party) PushParty(party, "party", new JsonObject());
                }
                else
                {
                    string policy = Str(body, "add_policy") ?? me.Policy;
                    Need(policy is "anyone_with_code" or "steam_friends_only" or "nobody", "NotAllowed");
                    me.Policy = policy;
                    me.ShowGame = body["show_playing"]?.GetValue<bool>() ?? me.ShowGame;
                    me.FindViaSteam = body["find_via_steam"]?.GetValue<bool>() ?? me.FindViaSteam;
                    PushPresence(me);
                }
                return new JsonObject { ["me"] = Profile(me) };
            default:
                throw new SocialFault("NotAllowed");
        }
    }

    /// <summary>Three to twenty letters, digits or spaces, with no space at either end.</summary>
    private static bool ValidDisplayName(string name)
    {
        int runes = name.EnumerateRunes().Count();
        return name == name.Trim() && runes is >= 3 and <= 20
            && name.EnumerateRunes().All(r => System.Text.Rune.IsLetterOrDigit(r) || r.Value == ' ');
    }

    private static JsonObject Bootstrap(SocialCall c)
    {
        var me = c.Me;
        var now = DateTimeOffset.UtcNow;
        var asked = c.Body["parts"] is JsonArray a ? a.Select(p => p?.GetValue<string>()).ToHashSet()
            : new HashSet<string?> { "profile", "friends", "requests", "blocked", "invites", "party", "messages" };
        me.EmailInvites.RemoveAll(t => now - t > TimeSpan.FromDays(7));
        var reply = new JsonObject
        {
            ["enabled"] = true,
            ["voice"] = false,
            ["friendInvites"] = Obj(("enabled", true), ("perWeek", EmailInvitesPerWeek), ("usedThisWeek", me.EmailInvites.Count)),
            ["avatarUploads"] = true,
            ["myPresence"] = PresenceOf(me),
        };
        if (asked.Contains("profile")) reply["me"] = Profile(me);
        if (asked.Contains("friends"))
            reply["friends"] = Arr(me.Friends.Select(f => SocialUsers[f.Key]).Select(s => Obj(("userId", s.Id.ToString()), ("displayName", s.Name),
                ("avatarUrl", s.AvatarUrl), ("muted", me.Friends[s.Id].Muted), ("since", Iso(me.Friends[s.Id].Since)), ("presence", PresenceOf(s)))));
        if (asked.Contains("requests"))
        {
            reply["incoming"] = Arr(FriendRequests.Where(r => r.To == me.Id && r.Live).Select(r => RequestShape(r, me.Id)));
            reply["outgoing"] = Arr(FriendRequests.Where(r => r.From == me.Id && r.Live).Select(r => RequestShape(r, me.Id)));
        }
        if (asked.Contains("blocked"))
            reply["blocked"] = Arr(Blocks.Where(x => x.By == me.Id).Select(x => Obj(("userId", x.Whom.ToString()),
                ("displayName", SocialUsers[x.Whom].Name), ("blockedAt", Iso(x.At)))));
        if (asked.Contains("invites"))
            reply["invites"] = Arr(PartyInvites.Where(i => i.To == me.Id && i.ExpiresAt > now && Parties.ContainsKey(i.PartyId)
                && PartyOf(me.Id)?.Id != i.PartyId).Select(InviteShape));
        if (asked.Contains("party")) reply["party"] = PartyOf(me.Id) is { } party ? PartyShape(party, asked.Contains("messages")) : null;
        return reply;
    }

    private static JsonObject Heartbeat(SocialCall c)
    {
        var me = c.Me;
        bool wasRow = me.HasPresenceRow;
        me.HasPresenceRow = true;
        if (c.Body["offline"]?.GetValue<bool>() == true)
        {
            if (!me.Offline) me.LastSeen = DateTimeOffset.UtcNow;
            me.Offline = true;
        }
        else
        {
            string status = Str(c.Body, "status") ?? "online";
            Need(status is "online" or "away" or "invisible", "NotAllowed");
            (me.Offline, me.LastBeat, me.Status, me.Game) = (false, DateTimeOffset.UtcNow, status, Str(c.Body, "game"));
            me.AwaySince = status == "away" ? Str(c.Body, "away_since") ?? Iso(DateTimeOffset.UtcNow) : null;
        }
        PushPresence(me, wasRow ? "UPDATE" : "INSERT");
        return new JsonObject();
    }

    private static JsonObject Avatar(SocialCall c)
    {
        var me = c.Me;
        if (Str(c.Body, "action") == "remove") me.AvatarUrl = null;
        else
        {
            byte[] data;
            try { data = Convert.FromBase64String(Str(c.Body, "data") ?? ""); }
            catch (FormatException) { throw new SocialFault("NotAllowed"); }
            Need(data.Length is > 0 and <= 150 * 1024, "NotAllowed");
            me.AvatarUrl = MediaUrl(c.BaseUrl, StoreMedia(data, "image/webp"));
        }
        foreach (var id in me.Friends.Keys) PushInbox(id, "friends", Obj(("event", "profile"), ("user", me.Id.ToString())));
        return new JsonObject { ["me"] = Profile(me) };
    }

    /// <summary>Keeps the bytes under a new unguessable id.</summary>
    private static Guid StoreMedia(byte[] bytes, string mime)
    {
        var id = Guid.NewGuid();
        Media[id] = (bytes, mime);
        return id;
    }

    /// <summary>Where the media is fetched with a plain GET, no sign-in.</summary>
    private static string MediaUrl(string baseUrl, Guid id) => $"{baseUrl}/storage/v1/social-media/{id:N}";

    private static JsonObject FriendInvite(SocialCall c)
    {
        var me = c.Me;
        string email = Str(c.Body, "email")?.Trim() ?? "";
        Need(Str(c.Body, "action") == "send", "NotAllowed");
        int at = email.IndexOf('@');
        Need(at > 0 && email.IndexOf('.', at) > at + 1 && !email.EndsWith('.') && !email.Contains(' '), "InvalidEmail");
        Need(!string.Equals(email, Users[me.Id].Email, StringComparison.OrdinalIgnoreCase), "OwnEmail");
        var now = DateTimeOffset.UtcNow;
        me.EmailInvites.RemoveAll(t => now - t > TimeSpan.FromDays(7));
        if (me.EmailInvites.Count(t => now - t < TimeSpan.FromHours(1)) >= EmailInvitesPerHour)
            return Obj(("error", "RateLimited"), ("window", "hour"), ("limit", EmailInvitesPerHour));
        if (me.EmailInvites.Count >= EmailInvitesPerWeek)
            return Obj(("error", "RateLimited"), ("window", "week"), ("limit", EmailInvitesPerWeek));
        // No mail goes out from the stand-in; the invite is counted against the sender's allowance.
        me.EmailInvites.Add(now);
        return new JsonObject();
    }

    static partial void MapSocial(WebApplication app)
    {
        MapSocialFunction(app, "social-bootstrap", Bootstrap);
        MapSocialFunction(app, "presence-heartbeat", Heartbeat);
        MapSocialFunction(app, "friend-request", FriendRequestFunction);
        MapSocialFunction(app, "avatar", Avatar);
        MapSocialFunction(app, "friend-invite", FriendInvite);
        MapParty(app);
        MapRealtime(app);
        app.MapGet("/storage/v1/social-media/{id:guid}", (Guid id) =>
        {
            lock (SocialGate)
                return Media.TryGetValue(id, out var m) ? Results.Bytes(m.Bytes, m.Mime) : Results.NotFound();
        });
        var sweep = new Timer(_ => SweepPresence(), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        app.Lifetime.ApplicationStopping.Register(() => sweep.Dispose());
    }
}
