using System.Threading.Channels;

namespace Lanvodex;

/// <summary>What the speech players share: the outcome of one run and the read of the next queued chunk.</summary>
public static class SpeechQueuePlayer
{
    /// <summary>The outcome of one spoken run, for the caller's fallback, metering and diagnostics.</summary>
    public sealed class Result
    {
        public string? Model { get; set; }
        public string? ContextId { get; set; }
        public bool CompletedNaturally { get; set; }
        public bool FailedBeforeAudio { get; set; }
        public TtsFailureKind FailureKind { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ErrorCode { get; set; }
        public string? LimitWindow { get; set; }
        public string? LimitResetsAt { get; set; }
        public string? LimitMeter { get; set; }
        public int? TtfbMs { get; set; }
        public int CharsSent { get; set; }
        public int ChunkCount { get; set; }
        public int SeamGapMsMax { get; set; }
        public int AudioMs { get; set; }
        public byte[]? FullPcm { get; set; }
        public RealtimeUsage RealtimeUsage { get; set; }
    }

    /// <summary>The next chunk, or null once the channel is done or the wait is cancelled.</summary>
    public static async Task<string?> DequeueAsync(ChannelReader<string> chunks, CancellationToken ct)
    {
        try
        {
            return await chunks.ReadAsync(ct).ConfigureAwait(false);
        }
        catch (ChannelClosedException) { return null; }
        catch (OperationCanceledException) { return null; }
    }
}
