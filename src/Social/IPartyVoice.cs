namespace Lanvodex.Social;

/// <summary>
/// PushToTalk sends audio only while SetPushToTalk(true) holds.
/// </summary>
public enum VoiceMode { OpenMic, PushToTalk }
public enum VoiceState { Disconnected, Connecting, Connected, Reconnecting, Failed }
/// <summary>
/// Why voice was paused when the gate is in Paused mode.
/// </summary>
public enum VoicePauseReason { Idle, EmptyRoom, Removed }
/// <summary>
/// Off, Alone, Live or Paused describe when the voice gate lets audio through.
/// </summary>
public enum VoiceGateMode { Off, Alone, Live, Paused }

public interface IPartyVoice
{
    VoiceState State { get; }
    VoiceMode Mode { get; set; }

    /// Local mic sensitivity.
    int OpenMicThreshold { get; set; }
    /// <summary>
    /// Mutes own microphone for everyone; MicMuteChanged tells peers.
    /// </summary>
    bool MicMuted { get; set; }
    /// <summary>
    /// Silences all incoming audio on this device only.
    /// </summary>
    bool OutputMuted { get; set; }
    string? OutputDevice { get; set; }
    bool DuckOtherApps { get; set; }

    /// <summary>
    /// Requires a grant from IPartyService.GetVoiceGrantAsync; watch StateChanged for progress.
    /// </summary>
    Task<SocialResult> JoinAsync(VoiceGrant grant);
    Task LeaveAsync();

    /// Mutes another player's incoming audio on this device only.
    void MuteForMe(Guid userId, bool muted);
    bool IsMutedForMe(Guid userId);

    /// The player muted themselves for everyone (their own microphone control).
    /// Distinct from <see cref="IsMutedForMe"/>, which only silences your own
    /// hearing of a peer.
    bool IsMicMuted(Guid userId);

    /// <summary>
    /// Only has effect in PushToTalk mode.
    /// </summary>
    void SetPushToTalk(bool pressed);

    /// <summary>
    /// Streams PCM audio as Wingman's voice until the stream ends or ct is cancelled.
    /// </summary>
    Task PublishWingmanAudioAsync(Stream pcm, CancellationToken ct);

    /// The user silenced Wingman on this client.
    void StopWingmanForMe();

    /// Participants in the room right now, Wingman excluded.
    int RoomPeers { get; }

    void SetWakeListening(bool on);

    /// Audible levels per peer userId.
    event Action<IReadOnlyDictionary<Guid, float>>? Speaking;

    /// A player muted or unmuted themselves.
    event Action<Guid>? MicMuteChanged;

    event Action<VoiceState>? StateChanged;
    /// <summary>
    /// Carries a VoiceErrorKind, never display text.
    /// </summary>
    event Action<VoiceError>? Error;

    /// <summary>
    /// Null when Wingman stops speaking.
    /// </summary>
    event Action<Guid?>? WingmanSpeaking;
    /// Raised with the current value of <see cref="RoomPeers"/>.
    event Action<int>? RoomPeersChanged;
    /// <summary>
    /// Raised when the local user is heard speaking.
    /// </summary>
    event Action? LocalSpeech;
}
