namespace Lanvodex.Social;

/// Coarse outcome of following a pending invite code.
public enum PendingInviteOutcome
{
    /// <summary>
    /// None means no code was pending.
    /// </summary>
    None,
    JoinedParty,
    FriendRequestSent,
    Expired,
    Invalid,
}

/// <summary>
/// System messages carry a PartySystemEvent; Image messages load their bytes through GetImageAsync.
/// </summary>
public enum PartyMessageKind { Text, Wingman, SharedReply, System, Image }

public enum PartyCaptureType { Screenshot, AreaCapture, LastScene }

public enum PartySystemEvent
{
    PartyCreated, MemberJoined, MemberLeft, MemberKicked, OwnerChanged,
    Locked, Unlocked, WingmanEnabled, WingmanDisabled,
}

/// <summary>
/// What the Wingman reply drew on; None means no game context.
/// </summary>
public enum WingmanContextSource { None, LiveMatch, GameProfile }

/// <summary>
/// Why this client is no longer in a party.
/// </summary>
public enum PartyEndReason { YouLeft, YouWereKicked, PartyDissolved }

/// Why the room operation failed. Never UI text; the client maps it to static copy.
public enum VoiceErrorKind
{
    TokenRejected,
    NetworkLost,
    MicUnavailable,
    OutputUnavailable,
    MediaEngineFailed,
}
