using System.Collections.Concurrent;
using System.Speech.AudioFormat;
using System.Speech.Recognition;

namespace Lanvodex;

/// <summary>
/// One "hey wingman" as it was heard: the matched phrase (lowercased,
/// e.g. "hey wingman" or "hi wing man"), how sure the recognizer was, and
/// WHERE in the pushed audio it was so the command that follows can be cut
/// out of the same stream.
/// <see cref="WakeStartByte"/> is the word's FIRST byte.
/// A struct because it only ever moves through events.
/// </summary>
public readonly record struct WakeHit(
    string Phrase,
    float Confidence,
    long WakeStartByte,
    long WakeEndByte);

/// <summary>
/// How strict the detector is about what it will call "hey wingman".
/// Lives in its own file (not nested in the detector) so the settings
/// panel can reach it.
/// </summary>
public sealed record WakeWordOptions(
    float MinConfidence = 0.85f,
    float MinWordConfidence = 0.70f,
    // Whether bare "wingman" (without "hey" or "hi") still counts as a wake.
    bool AllowBareWingman = false,
    // Also load a dictation grammar as a competitor, so ordinary speech is
    // claimed by it instead of being forced onto the wake grammar.
    bool DictationCompetitor = true);
