/*
 * Declares the social layer's small enums for presence, status, friend-add policy, request
 * direction and source, report reasons, and error codes.
 */
namespace Lanvodex.Social;

public enum PresenceKind { Offline, Online, InGame, InParty }
public enum SocialStatus { Online, Away, Invisible, Offline }
public enum FriendAddPolicy { AnyoneWithCode, SteamFriendsOnly, Nobody }
public enum FriendRequestDirection { Incoming, Outgoing }
public enum FriendRequestSource { Code, InviteLink, Steam, Party }
public enum ReportReason { Harassment, HateSpeech, Cheating, Spam, InappropriateName, Other }

/// <summary>
/// None is the zero member, so a default SocialError value reads as None, and every other member is
/// a distinct failure code.
/// </summary>
public enum SocialError
{
    None, Network, NotSignedIn, RateLimited, NotFound, NotAllowed, Blocked,
    CodeInvalid, SelfAdd, AlreadyFriends, RequestPending, FriendLimitReached,
    DisplayNameInvalid, AlreadyInParty, NotInParty, NotOwner, PartyFull,
    PartyLocked, InviteExpired, InviteInvalid, WingmanDisabled, MessageTooLong,
    VoiceUnavailable, PartyTooSmall, InvalidEmail, OwnEmail, SendFailed, Unknown,
}
