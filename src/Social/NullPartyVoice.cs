/*
 * Implements IPartyVoice for a backend with no voice: its state is always Disconnected with no
 * room peers, the settings it exposes are only stored and read back, joining reports
 * VoiceUnavailable, each other call returns at once without effect, and its events keep no
 * handlers, so none is ever raised.
 */
namespace Lanvodex.Social;

/// <summary>The voice service of a backend without voice: it never connects.</summary>
public sealed class NullPartyVoice : IPartyVoice
{
    public VoiceState State => VoiceState.Disconnected;
    public VoiceMode Mode { get; set; }
    public int OpenMicThreshold { get; set; }
    public bool MicMuted { get; set; }
    public bool OutputMuted { get; set; }
    public string? OutputDevice { get; set; }
    public bool DuckOtherApps { get; set; }
    public int RoomPeers => 0;

    /// <summary>
    /// The refusal comes back as a SocialResult built from SocialError.VoiceUnavailable rather than
    /// as an exception.
    /// </summary>
    public Task<SocialResult> JoinAsync(VoiceGrant grant) => Task.FromResult<SocialResult>(SocialError.VoiceUnavailable);
    public Task LeaveAsync() => Task.CompletedTask;
    public void MuteForMe(Guid userId, bool muted) { }
    public bool IsMutedForMe(Guid userId) => false;
    public bool IsMicMuted(Guid userId) => false;
    public void SetPushToTalk(bool pressed) { }
    public Task PublishWingmanAudioAsync(Stream pcm, CancellationToken ct) => Task.CompletedTask;
    public void StopWingmanForMe() { }
    public void SetWakeListening(bool on) { }

    public event Action<IReadOnlyDictionary<Guid, float>>? Speaking { add { } remove { } }
    public event Action<Guid>? MicMuteChanged { add { } remove { } }
    public event Action<VoiceState>? StateChanged { add { } remove { } }
    public event Action<VoiceError>? Error { add { } remove { } }
    public event Action<Guid?>? WingmanSpeaking { add { } remove { } }
    public event Action<int>? RoomPeersChanged { add { } remove { } }
    public event Action? LocalSpeech { add { } remove { } }
}
