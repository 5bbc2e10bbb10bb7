/*
 * Lists text-to-speech failure kinds, with None first as the default and Other last.
 */
namespace Lanvodex;

public enum TtsFailureKind
{
    None,
    Limit,
    ProviderDisabled,
    ConsentRequired,
    NotLoggedIn,
    Network,
    Upstream,
    VoiceNotFound,
    Timeout,
    VoiceAllowance,
    VoiceOutage,
    Streaming,
    SocketClosed,
    VoiceUnavailable,
    MalformedRequest,
    Other,
}
