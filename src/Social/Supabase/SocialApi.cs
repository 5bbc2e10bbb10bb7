using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Lanvodex.Social.Supabase;

/// <summary>
/// Wrapper over the server's edge functions, reached with the signed-in user's JWT. The server
/// holds the service key the client never sees.
/// </summary>
internal sealed class SocialApi
{
    /// <summary>
    /// Shared across all instances so connections are pooled. The 20-second timeout ends a stalled
    /// call as a Network error through the catch.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly AppIdentity _identity;

    public SocialApi(AppIdentity identity)
    {
        _identity = identity;
    }

    /// <summary>
    /// Signed-in call. Refreshes the session first unless told not to; without a refresh the
    /// current session must still be valid for at least a minute. With retryAllowed, transport
    /// failures are retried as in <see cref="CallWithTokenAsync"/>; authenticated: false sends no
    /// session at all.
    /// </summary>
    public async Task<Reply> CallAsync(string function, object? body, bool refreshToken = true,
        bool retryAllowed = false, bool authenticated = true)
    {
        if (!authenticated) return await SendAsync(function, body, null).ConfigureAwait(false);
        var fresh = refreshToken
            ? await AuthStore.EnsureValidAsync().ConfigureAwait(false)
            : AuthStore.Current is { } c && DateTimeOffset.UtcNow < c.ExpiresAt.AddMinutes(-1);
        if (!fresh) return new Reply(default, SocialError.NotSignedIn);
        // Current is non-null here: EnsureValidAsync returning true, or the pattern match above,
        // has just shown a session exists.
        string token = AuthStore.Current!.AccessToken;
        return retryAllowed
            ? await CallWithTokenAsync(function, body, token).ConfigureAwait(false)
            : await SendAsync(function, body, token).ConfigureAwait(false);
    }

    /// <summary>
    /// The current access token, or null when there is no session worth using for sign-off.
    /// Deliberately does NOT refresh.
    /// </summary>
    public static string? CurrentTokenForSignOff()
    {
        var c = AuthStore.Current;
        // A token within a minute of expiry is treated as absent, so a sign-off never starts with
        // one that may lapse mid-request.
        return c != null && DateTimeOffset.UtcNow < c.ExpiresAt.AddMinutes(-1) ? c.AccessToken : null;
    }

    /// <summary>
    /// Signed-in call with an explicit token and a retry ladder over transport hiccups.
    ///
    /// Used for the sign-off after "sign out everywhere", which presents a token that cannot go
    /// through <see cref="CallAsync"/>.
    ///
    /// Retries ONLY transport failures (Network), never domain errors (NotSignedIn, throttle,
    /// server): those are answers, not hiccups.
    /// </summary>
    public async Task<Reply> CallWithTokenAsync(string function, object? body, string accessToken)
    {
        // Immediately, then after 0.6s and 1.5s. Sign-out flow, not a hot path.
        Reply last = default;
        // The 0 entry makes the first attempt go out with no delay. The total wait before the
        // third attempt is 2.1 seconds.
        int[] waitsMs = [0, 600, 1500];
        foreach (int wait in waitsMs)
        {
            if (wait > 0) await Task.Delay(wait).ConfigureAwait(false);
            last = await SendAsync(function, body, accessToken).ConfigureAwait(false);
            // Only Network retries. Any other outcome, success or a domain error, ends the ladder
            // at once. After three Network failures the last Network reply is returned.
            if (last.Error != SocialError.Network) break;
        }
        return last;
    }

    private async Task<Reply> SendAsync(string function, object? body, string? accessToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, SupabaseAuthClient.SupabaseUrl + "/functions/v1/" + function)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            if (accessToken != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.AddLanvodexHeaders(_identity);
            SupabaseAuthClient.ApplyRegionPin(request);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return new Reply(default, SocialError.NotSignedIn);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return new Reply(default, SocialError.RateLimited);
            // Every other non-2xx status, including 5xx, is reported as Network, so
            // CallWithTokenAsync retries server errors as well as dropped connections.
            if (!response.IsSuccessStatusCode)
                return new Reply(default, SocialError.Network);

            // An empty or non-JSON success body throws here and lands in the catch below as
            // Network.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            // Clone detaches the root from the pooled document, which is disposed when this block
            // exits while the Reply still carries the element.
            var root = doc.RootElement.Clone();
            // Server-owned codes map onto the enum by name; an unrecognised code is still an error.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var err)
                && err.ValueKind == JsonValueKind.String)
                return new Reply(root,
                    Enum.TryParse<SocialError>(err.GetString(), out var code) && code != SocialError.None
                        ? code
                        : SocialError.Unknown);

            return new Reply(root, SocialError.None);
        }
        catch
        {
            // Offline is normal for a desktop assistant.
            return new Reply(default, SocialError.Network);
        }
    }

    public readonly record struct Reply(JsonElement Body, SocialError Error)
    {
        public bool Ok => Error == SocialError.None;
    }
}

/// <summary>
/// JSON accessors that never throw on missing or null properties. Edge responses are camelCase;
/// realtime rows are snake_case and get their own readers.
/// </summary>
internal static class SocialJson
{
    public static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    public static bool Bool(JsonElement e, string name, bool fallback = false) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : fallback;

    public static int Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

    public static Guid Id(JsonElement e, string name) =>
        Guid.TryParse(Str(e, name), out var g) ? g : Guid.Empty;

    /// <summary>Null when missing, empty, or malformed — for genuinely optional ids.</summary>
    public static Guid? OptId(JsonElement e, string name) =>
        Guid.TryParse(Str(e, name), out var g) ? g : (Guid?)null;

    public static DateTimeOffset? OptTime(JsonElement e, string name) =>
        DateTimeOffset.TryParse(Str(e, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
            ? t : null;

    public static DateTimeOffset Time(JsonElement e, string name) =>
        OptTime(e, name) ?? DateTimeOffset.UtcNow;

    public static bool Has(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null;

    public static IEnumerable<JsonElement> Array(JsonElement e, string name)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array)
            return v.EnumerateArray();
        // A missing or non-array property yields an empty sequence, so callers can loop without a
        // null check.
        return [];
    }

    // --- mappers ---

    public static SocialProfile Profile(JsonElement e) => new(
        Id(e, "userId"), Str(e, "displayName") ?? "", Str(e, "friendCode") ?? "",
        Str(e, "addPolicy") switch
        {
            "nobody" => FriendAddPolicy.Nobody,
            "steam_friends_only" => FriendAddPolicy.SteamFriendsOnly,
            _ => FriendAddPolicy.AnyoneWithCode,
        },
        Bool(e, "showGame", true),
        Bool(e, "findViaSteam"),
        Str(e, "avatarUrl"));

    /// <summary>
    /// These words must stay in step with the strings parsed in Profile.
    /// </summary>
    public static string PolicyName(FriendAddPolicy p) => p switch
    {
        FriendAddPolicy.SteamFriendsOnly => "steam_friends_only",
        FriendAddPolicy.Nobody => "nobody",
        _ => "anyone_with_code",
    };

    /// <summary>
    /// Presence from an edge response. A missing shape is "unknown", which callers must not
    /// render as offline.
    /// </summary>
    public static PresenceState Presence(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return PresenceState.Unknown;
        // Game and lastSeen are mutually exclusive by online: an online state never carries
        // lastSeen, and an offline state never carries game.
        var online = Bool(e, "online");
        return new PresenceState(
            online,
            online ? Str(e, "game") : null,
            Bool(e, "inParty"),
            Int(e, "partySize"),
            online ? null : OptTime(e, "lastSeen"),
            // awaySince is only read when the status is exactly "away".
            IsAway(e),
            IsAway(e) ? OptTime(e, "awaySince") : null);
    }

    /// <summary>
    /// A realtime presence <i>row</i> — snake_case, unlike the camelCase edge responses.
    /// <c>game</c> stays gated on online so an offline row never shows a title.
    /// </summary>
    public static PresenceState PresenceRow(JsonElement e)
    {
        // No object-kind guard is needed here, since a non-object reads as offline through the
        // accessors.
        var online = Bool(e, "online");
        return new PresenceState(
            online,
            online ? Str(e, "game") : null,
            Bool(e, "in_party"),
            Int(e, "party_size"),
            online ? null : OptTime(e, "last_seen"),
            IsAway(e),
            IsAway(e) ? OptTime(e, "away_since") : null);
    }

    /// <summary>Away only counts online — invisible/offline dominate.</summary>
    private static bool IsAway(JsonElement e) => Bool(e, "online") && Str(e, "status") == "away";

    /// <summary>
    /// The wire word for a status in edge bodies and realtime rows — the one place it lives.
    /// </summary>
    public static string StatusName(SocialStatus s) => s switch
    {
        SocialStatus.Away => "away",
        SocialStatus.Invisible => "invisible",
        _ => "online",
    };

    public static Friend Friend(JsonElement e) => new(
        Id(e, "userId"), Str(e, "displayName") ?? "?", Str(e, "avatarUrl"),
        Bool(e, "muted"), Time(e, "since"));

    public static FriendRequest Request(JsonElement e, FriendRequestDirection direction) => new(
        Id(e, "id"), Id(e, "otherUserId"), Str(e, "otherDisplayName") ?? "?",
        Str(e, "otherAvatarUrl"), direction,
        Str(e, "source") switch
        {
            "invite_link" => FriendRequestSource.InviteLink,
            "steam" => FriendRequestSource.Steam,
            "party" => FriendRequestSource.Party,
            _ => FriendRequestSource.Code,
        },
        Time(e, "createdAt"), Time(e, "expiresAt"));

    public static BlockedUser Blocked(JsonElement e) => new(
        Id(e, "userId"), Str(e, "displayName") ?? "?", Time(e, "blockedAt"));

    public static VoiceGrant? VoiceGrant(JsonElement e)
    {
        var url = Str(e, "url");
        var room = Str(e, "room");
        var token = Str(e, "token");
        // A grant missing any part is no grant.
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(room) || string.IsNullOrEmpty(token)) return null;
        var idle = Int(e, "idleMinutes");
        // A missing, zero or negative idle limit falls back to 20 minutes.
        return new VoiceGrant(url, room, token, Time(e, "expiresAt"), idle > 0 ? idle : SocialLimits.VoiceIdleMinutesDefault);
    }

    public static PartyInvite Invite(JsonElement e) => new(
        Id(e, "id"), Id(e, "partyId"), Str(e, "code") ?? "",
        Id(e, "fromUserId"), Str(e, "fromDisplayName") ?? "?",
        Str(e, "game"), Int(e, "memberCount"), Time(e, "createdAt"), Time(e, "expiresAt"),
        Str(e, "fromAvatarUrl"));

    public static (Party party, string Code, IReadOnlyList<(Guid userId, bool online, string? game, bool awayFlag, DateTimeOffset? awaySince)> Presence) Party(JsonElement e)
    {
        var owner = Id(e, "ownerId");
        var members = new List<PartyMember>();
        var presence = new List<(Guid, bool, string?, bool, DateTimeOffset?)>();
        foreach (var m in Array(e, "members"))
        {
            var id = Id(m, "userId");
            var online = Bool(m, "online");
            var game = online ? Str(m, "game") : null;
            var away = IsAway(m);
            // The member opted out of being seen online elsewhere, so the room shows them as
            // present while hidden. Only meaningful while offline.
            var presentHidden = !online && Bool(m, "presentHidden");
            members.Add(new PartyMember(
                id, Str(m, "displayName") ?? "?", Str(m, "avatarUrl"), game,
                id == owner, Bool(m, "mutedByLeader"), Time(m, "joinedAt"),
                presentHidden));
            // The presence tuple reuses the game already gated on online, so an offline member
            // carries no title here either.
            presence.Add((id, online, game, away, away ? OptTime(m, "awaySince") : null));
        }
        return (new Party(
            Id(e, "id"), owner, members, Bool(e, "locked"), Bool(e, "wingmanEnabled", true),
            Time(e, "createdAt")),
            Str(e, "code") ?? "", presence);
    }

    public static PartyMessage Message(JsonElement e)
    {
        var id = Id(e, "id");
        var kind = Str(e, "kind") switch
        {
            "wingman" => PartyMessageKind.Wingman,
            "shared_reply" => PartyMessageKind.SharedReply,
            "system" => PartyMessageKind.System,
            "image" => PartyMessageKind.Image,
            _ => PartyMessageKind.Text,
        };
        var sentAt = Time(e, "sentAt");
        var author = OptId(e, "authorId");
        var authorName = Str(e, "authorName") ?? "";
        var text = Str(e, "text") ?? "";
        var answeredFor = OptId(e, "answeredForId");
        var answeredForName = Str(e, "answeredForName");
        var answeredForGame = Str(e, "answeredForGame");
        var ctx = Str(e, "wingmanContext") switch
        {
            "live_match" => WingmanContextSource.LiveMatch,
            "game_profile" => WingmanContextSource.GameProfile,
            _ => WingmanContextSource.None,
        };
        var sharedSourceGame = Str(e, "sharedSourceGame");
        var sharedTitle = Str(e, "sharedTitle");
        var systemEvent = SystemEvent(Str(e, "systemEvent"));
        var subjectName = Str(e, "subjectName");
        var attachment = Attachment(e);
        return new PartyMessage(
            id, kind, sentAt, author, authorName, text, answeredFor, answeredForName, answeredForGame,
            ctx, sharedSourceGame, sharedTitle, systemEvent, subjectName, attachment);
    }

    /// <summary>
    /// The image on a message, or null. A malformed attachment reads as absent so the text under
    /// it still renders — a broken picture must never hide what was said.
    /// </summary>
    private static PartyAttachment? Attachment(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("attachment", out var a)
            || a.ValueKind != JsonValueKind.Object) return null;
        // A missing mime is taken as JPEG. Missing dimensions or size read as 0 rather than
        // dropping the attachment.
        var mime = Str(a, "mime") ?? "image/jpeg";
        var w = Int(a, "width");
        var h = Int(a, "height");
        var size = Int(a, "bytes");
        var type = Str(a, "captureType") switch
        {
            "area_capture" => PartyCaptureType.AreaCapture,
            "last_scene" => PartyCaptureType.LastScene,
            _ => PartyCaptureType.Screenshot,
        };
        return new PartyAttachment(mime, w, h, size, type, Group(a));
    }

    /// <summary>
    /// The multi-image group this frame belongs to, or null when absent or out of bounds — a null
    /// <c>group</c> keeps the image on the ordinary single-image path.
    /// </summary>
    private static PartyImageGroup? Group(JsonElement a)
    {
        // Only an object-shaped group counts. Any other shape keeps the frame on the single-image
        // path.
        if (!a.TryGetProperty("group", out var g) || g.ValueKind != JsonValueKind.Object) return null;
        // A group without a parseable id cannot be joined with its siblings, so it is dropped.
        if (OptId(g, "id") is not { } gid) return null;
        int index = Int(g, "index"), count = Int(g, "count");
        // Groups hold 2 to 10 frames and index is zero-based, so count 3 accepts index 0, 1 or 2.
        // A missing index or count reads as 0, which fails the count check and drops the group.
        return count is >= 2 and <= 10 && index >= 0 && index < count
            ? new PartyImageGroup(gid, index, count)
            : null;
    }

    /// <summary>
    /// These words must stay in step with the strings parsed in Attachment.
    /// </summary>
    public static string CaptureTypeName(PartyCaptureType t) => t switch
    {
        PartyCaptureType.AreaCapture => "area_capture",
        PartyCaptureType.LastScene => "last_scene",
        _ => "screenshot",
    };

    private static PartySystemEvent? SystemEvent(string? name) => name switch
    {
        "party_created" => PartySystemEvent.PartyCreated,
        "member_joined" => PartySystemEvent.MemberJoined,
        "member_left" => PartySystemEvent.MemberLeft,
        "member_kicked" => PartySystemEvent.MemberKicked,
        "owner_changed" => PartySystemEvent.OwnerChanged,
        "locked" => PartySystemEvent.Locked,
        "unlocked" => PartySystemEvent.Unlocked,
        "wingman_enabled" => PartySystemEvent.WingmanEnabled,
        "wingman_disabled" => PartySystemEvent.WingmanDisabled,
        _ => null,
    };

    public static string ContextName(WingmanContextSource c) => c switch
    {
        WingmanContextSource.LiveMatch => "live_match",
        WingmanContextSource.GameProfile => "game_profile",
        _ => "none",
    };

    public static string ReasonName(ReportReason r) => r switch
    {
        ReportReason.Harassment => "harassment",
        ReportReason.HateSpeech => "hate_speech",
        ReportReason.Cheating => "cheating",
        ReportReason.Spam => "spam",
        ReportReason.InappropriateName => "inappropriate_name",
        _ => "other",
    };
}
