/*
 * Simulates a party voice connection without audio. Connection state, mute sets, scripted speaking
 * windows and a wingman window are kept under one lock, and a 100 ms timer turns them into pulsing
 * speaking levels. Party membership is read from the backend under its Gate, never while the local
 * lock is held. Events are raised through the backend's Raise only after the local lock is
 * released. JoinAsync, ForceState and the network hook move the state, and ResetForPartyEnd undoes
 * a join.
 */
namespace Lanvodex.Social.Fake;

// In-memory party voice for FakePartyBackend / dev scripts.
internal sealed class FakePartyVoice : IPartyVoice
{
    private readonly FakePartyBackend _backend;
    private readonly object _lock = new();
    private readonly HashSet<Guid> _mutedForMe = new();
    private readonly HashSet<Guid> _selfMuted = new();
    /// <summary>
    /// Per-user UTC instant when scripted speech ends; expired entries stay until ResetForPartyEnd
    /// clears them.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _speakingUntil = new();
    /// <summary>
    /// Created lazily by StartTicking; null whenever no timer is running.
    /// </summary>
    private System.Threading.Timer? _tick;
    /// <summary>
    /// Lets a join in progress notice a leave during its delay, and makes OnNetworkChanged ignore
    /// changes when not joined.
    /// </summary>
    private bool _joined;
    private bool _pttHeld;
    private bool _micMuted;
    private VoiceState _state;
    private Guid? _wingmanAsker;
    private DateTime _wingmanUntil;
    /// <summary>
    /// Whether the previous tick had any nonzero level, so one extra all-zero event follows the end
    /// of speech.
    /// </summary>
    private bool _anyoneWasSpeaking;
    private bool _wakeListening;

    public FakePartyVoice(FakePartyBackend backend)
    {
        _backend = backend;
    }

    public event Action<IReadOnlyDictionary<Guid, float>>? Speaking;

    public event Action<Guid>? MicMuteChanged;

    public event Action<VoiceState>? StateChanged;

    public event Action<VoiceError>? Error;

    public event Action<Guid?>? WingmanSpeaking;

    public event Action<int>? RoomPeersChanged;

    // Dev simulation only: FakePartyBackend never opens a real microphone.
    public event Action? LocalSpeech;

    /// <summary>
    /// -1 means not in a room; a join that reached Connected sets the count of other members.
    /// </summary>
    private int _peers = -1;

    public VoiceState State
    {
        get
        {
            lock (_lock)
            {
                return _state;
            }
        }
    }

    public VoiceMode Mode { get; set; }

    public int OpenMicThreshold { get; set; } = 0;

    public bool OutputMuted { get; set; }
    public string? OutputDevice { get; set; }
    public bool DuckOtherApps { get; set; }

    public bool MicMuted
    {
        get
        {
            lock (_lock)
            {
                return _micMuted;
            }
        }

        set
        {
            lock (_lock)
            {
                if (_micMuted == value)
                {
                    return;
                }

                _micMuted = value;
            }

            // Raised outside the lock, and only when the value actually changed.
            RaiseMicMute(_backend.MeId);
        }
    }

    public async Task<SocialResult> JoinAsync(VoiceGrant grant)
    {
        lock (_lock)
        {
            _joined = true;
        }

        SetState(VoiceState.Connecting);
        await _backend.ScriptDelay(700).ConfigureAwait(false);
        lock (_lock)
        {
            // A leave during the delay clears _joined; returning here keeps its Disconnected state
            // from being overwritten by Connected.
            if (!_joined)
            {
                return SocialResult.Success; // left while connecting
            }
        }

        if (_backend.NetworkDown)
        {
            // Stays joined with peers at -1, so OnNetworkChanged(false) finishes the connection
            // later.
            SetState(VoiceState.Reconnecting);
            return SocialResult.Success;
        }

        SetState(VoiceState.Connected);
        StartTicking();
        int others;
        lock (_backend.Gate)
        {
            // A party of 4 gives 3; no party gives 1 - 1 = 0, and an empty member list gives -1,
            // clamped to 0.
            others = Math.Max(0, (_backend.CurrentParty?.Members.Count ?? 1) - 1);
        }

        SetPeers(others);
        return SocialResult.Success;
    }

    public int RoomPeers
    {
        get
        {
            lock (_lock)
            {
                return _peers;
            }
        }
    }

    private void SetPeers(int peers)
    {
        lock (_lock)
        {
            // An unchanged count raises no event.
            if (_peers == peers)
            {
                return;
            }

            _peers = peers;
        }

        var handler = RoomPeersChanged;
        if (handler is not null)
        {
            _backend.Raise(() => handler(peers));
        }
    }

    public void SetWakeListening(bool on)
    {
        lock (_lock)
        {
            _wakeListening = on;
        }
    }

    // Dev simulation only: fire LocalSpeech as if the wake recognizer heard
    // the real mic. No-op unless wake listening is on.
    internal void SimulateLocalSpeech()
    {
        bool on;
        lock (_lock)
        {
            on = _wakeListening;
        }

        var handler = LocalSpeech;
        if (on && handler is not null)
        {
            _backend.Raise(handler);
        }
    }

    public Task LeaveAsync()
    {
        ResetForPartyEnd();
        return Task.CompletedTask;
    }

    // Party ended underneath us. Stop ticking, forget joined-only state, and
    // report disconnected.
    internal void ResetForPartyEnd()
    {
        bool wingmanWasSpeaking;
        lock (_lock)
        {
            // Remembered so a single null wingman event can be raised after the lock.
            wingmanWasSpeaking = _wingmanAsker.HasValue;
            _joined = false;
            // MicMuted, the push-to-talk key and wake listening are not reset here.
            _speakingUntil.Clear();
            _selfMuted.Clear();
            _mutedForMe.Clear();
            _wingmanAsker = null;
        }

        StopTicking();
        SetPeers(-1);
        SetState(VoiceState.Disconnected);
        if (wingmanWasSpeaking)
        {
            RaiseWingman(null);
        }
    }

    public void SetPushToTalk(bool pressed)
    {
        lock (_lock)
        {
            _pttHeld = pressed;
        }
    }

    public void MuteForMe(Guid userId, bool muted)
    {
        lock (_lock)
        {
            if (muted)
            {
                _mutedForMe.Add(userId);
            }
            else
            {
                _mutedForMe.Remove(userId);
            }
        }
    }

    public bool IsMutedForMe(Guid userId)
    {
        lock (_lock)
        {
            return _mutedForMe.Contains(userId);
        }
    }

    public bool IsMicMuted(Guid userId)
    {
        // The local user counts as muted by their own MicMuted or by the leader's flag on their
        // member record; other users only by the _selfMuted set, which MuteForMe does not touch.
        if (userId == _backend.MeId)
        {
            bool mutedByLeader;
            lock (_backend.Gate)
            {
                mutedByLeader = _backend.CurrentParty?.Members
                    .FirstOrDefault(m => m.UserId == _backend.MeId)?.MutedByLeader == true;
            }

            return MicMuted || mutedByLeader;
        }

        lock (_lock)
        {
            return _selfMuted.Contains(userId);
        }
    }

    public Task PublishWingmanAudioAsync(Stream pcm, CancellationToken ct)
    {
        // Seekable length / 48000 gives seconds, clamped to 1–30: 480000 bytes gives 10 s, 20000
        // bytes gives 0.42, raised to 1 s; a non-seekable stream gives 6 s.
        double seconds = pcm.CanSeek ? Math.Clamp(pcm.Length / 48000d, 1, 30) : 6;
        StartWingman(_backend.MeId, seconds);
        return Task.CompletedTask;
    }

    public void StopWingmanForMe()
    {
        bool wasActive;
        lock (_lock)
        {
            // No active wingman means no event at all.
            wasActive = _wingmanAsker.HasValue;
            if (!wasActive)
            {
                return;
            }

            _wingmanAsker = null;
        }

        RaiseWingman(null);
    }

    // Scripted: a person talks for `seconds`.
    internal void StartSpeaking(Guid userId, double seconds)
    {
        lock (_lock)
        {
            // A repeated call replaces the end instant, so it can extend or shorten speech.
            _speakingUntil[userId] = DateTime.UtcNow.AddSeconds(seconds);
        }

        StartTicking();
    }

    // Dev tool: toggles a member's self-mic (takes effect immediately).
    internal void ToggleSelfMute(Guid userId)
    {
        lock (_lock)
        {
            // Remove returns false when the user is absent, so one call flips the flag.
            if (!_selfMuted.Remove(userId))
            {
                _selfMuted.Add(userId);
            }
        }

        RaiseMicMute(userId);
    }

    internal void StartWingman(Guid askerId, double seconds)
    {
        lock (_lock)
        {
            // A new call replaces any current asker and end time, and the event is raised even for
            // the same asker.
            _wingmanAsker = askerId;
            _wingmanUntil = DateTime.UtcNow.AddSeconds(seconds);
        }

        RaiseWingman(askerId);
        StartTicking();
    }

    internal void ForceState(VoiceState state)
    {
        lock (_lock)
        {
            // Any state but Disconnected counts as joined, so network changes afterwards move this voice
            // between Reconnecting and Connected.
            _joined = state != VoiceState.Disconnected;
        }

        SetState(state);
        if (state == VoiceState.Failed)
        {
            RaiseError(new VoiceError(VoiceErrorKind.NetworkLost, "fake"));
        }

        // Peers are left as they were here, unlike in JoinAsync.
        if (state == VoiceState.Connected)
        {
            StartTicking();
        }
    }

    internal void OnNetworkChanged(bool down)
    {
        bool joined;
        lock (_lock)
        {
            joined = _joined;
        }

        // Not joined: the network change leaves the state untouched.
        if (!joined)
        {
            return;
        }

        SetState(down ? VoiceState.Reconnecting : VoiceState.Connected);
        // A join made while the network was down connects only now: ticking and the room count,
        // as in JoinAsync.
        if (!down && RoomPeers < 0)
        {
            StartTicking();
            int others;
            lock (_backend.Gate) others = Math.Max(0, (_backend.CurrentParty?.Members.Count ?? 1) - 1);
            SetPeers(others);
        }
    }

    internal void RaiseMicMute(Guid userId)
    {
        var handler = MicMuteChanged;
        if (handler is not null)
        {
            _backend.Raise(() => handler(userId));
        }
    }

    private void SetState(VoiceState state)
    {
        lock (_lock)
        {
            if (_state == state)
            {
                return;
            }

            _state = state;
        }

        var handler = StateChanged;
        if (handler is not null)
        {
            _backend.Raise(() => handler(state));
        }
    }

    private void RaiseError(VoiceError error)
    {
        var handler = Error;
        if (handler is not null)
        {
            _backend.Raise(() => handler(error));
        }
    }

    private void RaiseWingman(Guid? asker)
    {
        var handler = WingmanSpeaking;
        if (handler is not null)
        {
            _backend.Raise(() => handler(asker));
        }
    }

    private void StartTicking()
    {
        lock (_lock)
        {
            // ??= keeps a single timer; it fires at once, then every 100 ms on the thread pool.
            _tick ??= new System.Threading.Timer(_ => Tick(), null, 0, 100);
        }
    }

    private void StopTicking()
    {
        System.Threading.Timer? timer;
        lock (_lock)
        {
            timer = _tick;
            _tick = null;
        }

        timer?.Dispose();
    }

    private void Tick()
    {
        var now = DateTime.UtcNow;
        var levels = new Dictionary<Guid, float>();
        var wingmanExpired = false;
        bool anySpeaking;

        List<Guid> memberIds;
        lock (_backend.Gate)
        {
            // Member ids are copied under Gate, so the loop below runs without holding it.
            memberIds = _backend.CurrentParty?.Members
                    .Select(m => m.UserId).ToList()
                ?? new List<Guid>();
        }

        // Evaluated before taking _lock, since IsMicMuted takes Gate and then _lock through
        // MicMuted.
        bool meMuted = IsMicMuted(_backend.MeId);
        lock (_lock)
        {
            double second = now.TimeOfDay.TotalSeconds;
            foreach (var id in memberIds)
            {
                float level = 0;
                bool speaking = _speakingUntil.TryGetValue(id, out var until)
                    && until > now
                    && !_selfMuted.Contains(id);
                if (id == _backend.MeId)
                {
                    // For the local user, mute wins; PushToTalk uses the held key, and any other
                    // mode uses the scripted window.
                    speaking = !meMuted
                        && (Mode == VoiceMode.PushToTalk ? _pttHeld : speaking);
                }

                if (speaking)
                {
                    // Deterministic pulsing, looks like speech.
                    double phase = (id.GetHashCode() & 0xFF) / 40.0;
                    level = (float)Math.Clamp(
                        0.35 + 0.45 * Math.Abs(Math.Sin(second * 9 + phase))
                        + 0.1 * Math.Sin(second * 23 + phase),
                        0, 1);
                }

                // Every member gets an entry, silent ones at 0.
                levels[id] = level;
            }

            // Wingman expiry is detected here, and its null event is raised after the lock.
            if (_wingmanAsker is not null && _wingmanUntil <= now)
            {
                _wingmanAsker = null;
                wingmanExpired = true;
            }

            anySpeaking = levels.Values.Any(l => l > 0);
            // Stop the 100 ms pulse timer once nobody is speaking, nothing is
            // left to decay, no wingman is active and voice is not joined.
            if (!anySpeaking && !_anyoneWasSpeaking && _wingmanAsker is null && !_joined)
            {
                // The timer disposes itself; _tick becomes null, so the next StartTicking builds a
                // new one.
                _tick?.Dispose();
                _tick = null;
            }

            // Speaking ticks publish; the first silent tick still publishes all zeros because
            // _anyoneWasSpeaking is true, and the next silent tick publishes nothing.
            bool publish = anySpeaking || _anyoneWasSpeaking;
            _anyoneWasSpeaking = anySpeaking;
            if (!publish)
            {
                levels.Clear(); // nobody speaking: no event at all (idle party)
            }
        }

        // Also empty when there is no party or no members.
        if (levels.Count > 0)
        {
            var handler = Speaking;
            if (handler is not null)
            {
                _backend.Raise(() => handler(levels));
            }
        }

        if (wingmanExpired)
        {
            RaiseWingman(null);
        }
    }
}
