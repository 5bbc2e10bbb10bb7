using System;

namespace Lanvodex.Social;

/// <summary>
/// The party voice call follows the party on its own: it connects when there is someone else in it,
/// and drops when there is not for a little while. It does not carry the call — it says when to form
/// and when to drop it.
/// </summary>
public sealed class PartyVoiceGate
{
    /// <summary>How long with nobody else in the party before the call drops.</summary>
    public static readonly TimeSpan AloneGrace = TimeSpan.FromSeconds(SocialLimits.VoiceAloneGraceSeconds);

    /// <summary>How long the user may stay quiet in a connected call before it is paused.</summary>
    public TimeSpan IdleAfter { get; set; } = TimeSpan.FromMinutes(SocialLimits.VoiceIdleMinutesDefault);

    /// <summary>How long a connected call stays up while the room reports nobody else in it.</summary>
    public static readonly TimeSpan EmptyRoomTimeout = TimeSpan.FromMinutes(SocialLimits.VoiceEmptyRoomMinutes);

    public VoiceGateMode Mode { get; private set; } = VoiceGateMode.Off;

    public VoicePauseReason? PauseReason { get; private set; }

    /// <summary>How many other people are in the party.</summary>
    public int OthersPresent => _others;

    public bool IsConnected => _connected;

    private Guid? _party;
    private int _others;
    private DateTime? _othersGoneAt;
    private DateTime _lastActivity;
    private DateTime _lastWakeSent = DateTime.MinValue;
    private bool _connected;

    // A request for the party to join the call is sent at most once in this span.
    private static readonly TimeSpan WakeRepeat = TimeSpan.FromSeconds(30);

    private bool _peersSeenSinceConnect;
    private DateTime? _peersZeroSince;
    private DateTime? _tooSmallAt;
    private int _tooSmallOthers;

    private static readonly TimeSpan TooSmallRetry = TimeSpan.FromMinutes(1);

    /// <summary>The party changed, or is no longer there. Returns what the call should do about it.</summary>
    public VoiceGateStep SetParty(Guid? partyId, int othersPresent, DateTime now)
    {
        // Negative counts are treated as nobody else present, so a bad count can never make the
        // call join.
        othersPresent = Math.Max(0, othersPresent);

        if (partyId == null)
        {
            (_party, _others, _othersGoneAt) = (null, 0, null);
            PauseReason = null;
            Mode = VoiceGateMode.Off;

            // A call still connected from the party we left is left too.
            return _connected ? VoiceGateStep.Leave("left") : VoiceGateStep.None;
        }

        if (partyId != _party)
        {
            // Read before the mode changes, because moving to a new party decides whether the old
            // call has to be left.
            var wasConnected = _connected;
            _tooSmallAt = null;
            _party = partyId;
            _others = othersPresent;
            _othersGoneAt = null;
            _lastActivity = now;
            PauseReason = null;
            Mode = othersPresent > 0 ? VoiceGateMode.Live : VoiceGateMode.Alone;

            if (Mode == VoiceGateMode.Live)
                return VoiceGateStep.Join(false);

            // A call still connected from the party we walked away from is left.
            return wasConnected ? VoiceGateStep.Leave("left") : VoiceGateStep.None;
        }

        _others = othersPresent;

        switch (Mode)
        {
            case VoiceGateMode.Alone when othersPresent > 0:

                // A room that just refused this same count is not retried until TooSmallRetry has passed.
                if (_tooSmallAt is { } refused
                    && othersPresent == _tooSmallOthers
                    && now - refused < TooSmallRetry)
                {
                    break;
                }
                // A different count, or an expired refusal, clears the refusal so that it cannot
                // block a later retry.
                _tooSmallAt = null;

                Mode = VoiceGateMode.Live;
                _lastActivity = now;

                return VoiceGateStep.Join(false);

            case VoiceGateMode.Live:
                // Keeps the first moment the others left, so that repeated zero counts do not push
                // back the AloneGrace deadline; any count above zero clears it.
                _othersGoneAt = othersPresent == 0 ? _othersGoneAt ?? now : null;

                break;

            // A paused call with nobody else left goes back to waiting alone, so a later arrival
            // can join through the Alone case.
            case VoiceGateMode.Paused when othersPresent == 0:
                Mode = VoiceGateMode.Alone;
                PauseReason = null;

                break;
        }

        return VoiceGateStep.None;
    }

    /// <summary>The user spoke, or engaged with the party.</summary>
    public void Activity(DateTime now)
    {
        // Only moves forward, so an out-of-order or older timestamp cannot make the user look idle
        // sooner.
        if (now > _lastActivity)
            _lastActivity = now;
    }

    /// <summary>Something needs the call up. A paused call comes back, and a local wake asks the party
    /// to join, at most once per <see cref="WakeRepeat"/>.</summary>
    public VoiceGateStep Wake(DateTime now, bool local)
    {
        Activity(now);

        if (Mode != VoiceGateMode.Paused)
            return VoiceGateStep.None;

        Mode = VoiceGateMode.Live;
        PauseReason = null;
        _othersGoneAt = null;

        // Only a local wake can ask the party to join, and only when the WakeRepeat window has
        // passed; otherwise the call rejoins without asking.
        return VoiceGateStep.Join(local && MarkWakeSent(now));
    }

    /// <summary>The room refused the join. The call goes back to waiting alone, and the same count is
    /// not retried until <see cref="TooSmallRetry"/> has passed.</summary>
    public void TooSmall(DateTime now)
    {
        // A refusal that arrives after the mode has already moved on from Live is ignored.
        if (Mode != VoiceGateMode.Live)
            return;

        Mode = VoiceGateMode.Alone;
        _othersGoneAt = null;
        _tooSmallAt = now;
        // Stores the count that was refused, so that only a change in the count or TooSmallRetry
        // can trigger another try.
        _tooSmallOthers = _others;
    }

    public void Connected(DateTime now)
    {
        _connected = true;
        _lastActivity = now;
        // Each connection starts a fresh first-count check and a fresh empty-room timer.
        _peersSeenSinceConnect = false;
        _peersZeroSince = null;
    }

    public void Disconnected()
    {
        _connected = false;
        _peersSeenSinceConnect = false;
        _peersZeroSince = null;
    }

    /// <summary>This client was removed from the call. A live call is paused while others remain in the
    /// party, and otherwise goes back to waiting alone.</summary>
    public void Removed()
    {
        // Clears the connection state first, so that a later Tick cannot send Leave for a call
        // this client is no longer in.
        Disconnected();

        if (Mode != VoiceGateMode.Live)
            return;

        // Paused keeps the call ready for Wake while others remain; with nobody left there is
        // nothing to resume.
        Mode = _others > 0 ? VoiceGateMode.Paused : VoiceGateMode.Alone;
        PauseReason = Mode == VoiceGateMode.Paused ? VoicePauseReason.Removed : null;
    }

    /// <summary>The signaling endpoint reports how many are in this room. Returns the step that follows.</summary>
    public VoiceGateStep RoomPeers(int peers, DateTime now)
    {
        if (!_connected)
            return VoiceGateStep.None;

        // Keeps the moment the room first reported empty; the empty-room timeout counts from there
        // until a count above zero clears it.
        _peersZeroSince = peers == 0 ? _peersZeroSince ?? now : null;

        var firstCount = !_peersSeenSinceConnect;
        _peersSeenSinceConnect = true;

        // On the first count after connecting, an empty room while others are in the party means they
        // have not joined the call yet, so they are asked to.
        if (firstCount && peers == 0 && Mode == VoiceGateMode.Live && _others > 0 && MarkWakeSent(now))
            return new VoiceGateStep(false, null, true);

        return VoiceGateStep.None;
    }

    /// <summary>Called periodically. Drops the call once nobody else has been in the party for a while,
    /// the user has gone quiet, or the room has stayed empty.</summary>
    public VoiceGateStep Tick(DateTime now)
    {
        switch (Mode)
        {
            // The checks run in this order: dropping for being alone comes before pausing for
            // idleness or an empty room, and only one step is returned per tick.
            case VoiceGateMode.Live when _othersGoneAt is { } goneAt && now - goneAt >= AloneGrace:
                Mode = VoiceGateMode.Alone;
                _othersGoneAt = null;

                // Leave is sent only if a call is actually up, since the gate can be Live before
                // Connected has been reported.
                return _connected ? VoiceGateStep.Leave("alone") : VoiceGateStep.None;

            // Idleness is counted only while connected; with IdleAfter at the default 20 minutes,
            // the call pauses once 20 minutes pass with no Activity.
            case VoiceGateMode.Live when _connected && now - _lastActivity >= IdleAfter:
                Mode = VoiceGateMode.Paused;
                PauseReason = VoicePauseReason.Idle;

                return VoiceGateStep.Leave("idle");

            case VoiceGateMode.Live when _connected && _peersZeroSince is { } emptySince
                                         && now - emptySince >= EmptyRoomTimeout:

                // The room has had nobody else in it for the whole timeout.
                Mode = VoiceGateMode.Paused;
                PauseReason = VoicePauseReason.EmptyRoom;

                return VoiceGateStep.Leave("alone");

            default: return VoiceGateStep.None;
        }
    }

    private bool MarkWakeSent(DateTime now)
    {
        // _lastWakeSent starts at DateTime.MinValue, so the first request always passes this
        // check.
        if (now - _lastWakeSent < WakeRepeat)
            return false;

        _lastWakeSent = now;
        return true;
    }
}
