using System.Text.Json.Serialization;

namespace Lanvodex.Social;

/// <summary>
/// One message in a party's shared channel. The wire vocabulary the Party
/// worker's Durable Object stores, drains and redistributes is exactly this
/// shape. <see cref="AuthorId"/> and timestamps are stamped by the server so
/// senders cannot spoof them.
/// </summary>
public sealed record PartyMessage(
    Guid Id,
    PartyMessageKind Kind,
    DateTimeOffset SentAt,
    Guid? AuthorId,
    string? AuthorName,
    string Text,
    Guid? AnsweredForId = null,
    string? AnsweredForName = null,
    string? AnsweredForGame = null,
    WingmanContextSource WingmanContext = WingmanContextSource.None,
    string? SharedSourceGame = null,
    string? SharedTitle = null,
    PartySystemEvent? SystemEvent = null,
    string? SubjectName = null,
    PartyAttachment? Attachment = null);

/// <summary>
/// One image attached to a send: its bytes and MIME type, what produced them
/// and their pixel size.
/// </summary>
public sealed record PartyImageUpload(
    byte[] Bytes,
    string Mime,
    int Width,
    int Height,
    PartyCaptureType CaptureType);

/// <summary>
/// Everything that can go wrong asking for voice. Never carries a token: a
/// bad credential would otherwise end up in a toast.
/// </summary>
public sealed record VoiceError(VoiceErrorKind Kind, string? Detail = null);

/// <summary>
/// The server-issued credential for the party's shared speech room, valid
/// until <see cref="ExpiresAt"/>.
/// </summary>
public sealed record VoiceGrant(
    string ServerUrl,
    string Room,
    string Token,
    DateTimeOffset ExpiresAt,
    int IdleMinutes = SocialLimits.VoiceIdleMinutesDefault);

/// <summary>
/// The single object the app shell shares with the UI: one backend name and
/// every friends/presence/party/chat/voice/invite service instance, handed to
/// every view.
/// </summary>
public sealed class SocialServices
{
    /// <summary>
    /// Every service is taken as given; the constructor neither checks for null nor substitutes a
    /// default, so a null argument surfaces only when a view uses that property.
    /// </summary>
    public SocialServices(
        string backendName,
        IFriendsService friends,
        IPresenceService presence,
        IPartyService party,
        IPartyChat chat,
        IPartyVoice voice,
        IInviteService invites)
    {
        // Each value is stored once and exposed get-only, so views sharing this holder always see
        // the same service instances for the life of the object.
        BackendName = backendName;
        Friends = friends;
        Presence = presence;
        Party = party;
        Chat = chat;
        Voice = voice;
        Invites = invites;
    }

    /// <summary>The backend's name, shown in the UI so a falling-back local
    /// build is never mistaken for a working social one.</summary>
    public string BackendName { get; }

    /// <summary>
    /// The services sit behind interfaces so the chosen backend decides which implementations fill
    /// them; views depend only on these contracts.
    /// </summary>
    public IFriendsService Friends { get; }
    public IPresenceService Presence { get; }
    public IPartyService Party { get; }
    public IPartyChat Chat { get; }
    /// <summary>
    /// When voice is disabled this holds a NullPartyVoice rather than null, which is what
    /// VoiceAvailable checks, so callers can still reach Voice without a null test.
    /// </summary>
    public IPartyVoice Voice { get; }
    public IInviteService Invites { get; }

    /// <summary>
    /// Whether voice can work at all on this backend: false when the voice
    /// service is the disabled one.
    /// </summary>
    public bool VoiceAvailable => Voice is not NullPartyVoice;
}
