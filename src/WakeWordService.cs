/*
 * Declares the wake-word detector contract (availability with an unavailable reason, a
 * WakeDetected event, Start/Stop and feeding PCM with a mute flag) and the Dota 2 match phases.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Timer = System.Threading.Timer;
using System.Windows.Automation;

namespace Lanvodex;

public interface IWakeWordDetector : IDisposable
{
    bool IsAvailable { get; }
    string? UnavailableReason { get; }
    event Action<WakeHit>? WakeDetected;
    void Start();
    void Feed(byte[] pcm, bool muted);
    void Stop();
}

public enum Dota2Phase
{
    NoMatch,
    Drafting,
    PreGame,
    Playing,
    Dead,
    PostGame
}
