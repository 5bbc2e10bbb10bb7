/*
 * Immutable per-session usage totals: streamed seconds, wake and utterance counts; keytermSeconds
 * defaults to zero.
 */
using System.Text.Json;

namespace Lanvodex;

public sealed record OpenMicUsageReport(
    string sessionKey,
    double streamedSeconds,
    double wakeListeningSeconds,
    int wakes,
    int utterancesSent,
    int emptyWakes,
    int pttAfterSpeech,
    bool final,
    double keytermSeconds = 0);
