/*
 * Speaks a stream of text chunks over one realtime voice session, sending each chunk as a tagged
 * request and playing the returned 16-bit mono audio in chunk order even when responses overlap.
 * RunAsync starts the player on a blocking PCM stream and acquires a session through the supplied
 * delegate. It then runs a send loop alongside a receive task and a watchdog, which share state
 * under one lock. The send loop throttles itself with a semaphore: one request in flight until the
 * first audio arrives, then up to MaxInFlight. Afterwards it completes the PCM stream, hands the
 * session back with a reuse flag and fills a SpeechQueuePlayer.Result.
 */
using System.Threading.Channels;

namespace Lanvodex;

public sealed class RealtimeSpeechPlayer
{
    public sealed class Params
    {
        public string Voice = "cedar";
        public double? Speed;
        public string OutputDeviceName;
        /// <summary>
        /// Limit on sentences awaiting their ResponseDone once audio has started; before the first
        /// audio the send loop allows only one.
        /// </summary>
        public int MaxInFlight = 2;
        /// <summary>
        /// Watchdog limit from the first send to the first audio; exceeding it aborts the transport
        /// and reports a timeout.
        /// </summary>
        public TimeSpan FirstAudioTimeout = TimeSpan.FromSeconds(8);
        /// <summary>
        /// After audio has begun, the longest allowed gap between received events while any
        /// sentence is still in flight.
        /// </summary>
        public TimeSpan FinishTimeout = TimeSpan.FromSeconds(15);
    }

    private readonly Params _p;
    private readonly Func<CancellationToken, Task<RealtimeSession>> _acquire;
    /// <summary>
    /// Receives the session when the run ends; the flag is true only when the run succeeded and the
    /// transport is still open.
    /// </summary>
    private readonly Action<RealtimeSession, bool> _release;
    /// <summary>
    /// Optional consumer of the PCM stream; when null, WavPlayer plays it on the configured output
    /// device.
    /// </summary>
    private readonly Func<Stream, Task> _sink;

    public RealtimeSpeechPlayer(Params p, Func<CancellationToken, Task<RealtimeSession>> acquire,
        Action<RealtimeSession, bool> release, Func<Stream, Task> audioSink = null)
    {
        _p = p; _acquire = acquire; _release = release; _sink = audioSink;
    }

    /// <summary>
    /// Holds one sentence's audio deltas in Pending while an earlier sentence is still playing.
    /// </summary>
    private sealed class Piece
    {
        public bool Done;
        public bool Failed;
        public readonly List<byte[]> Pending = new();
    }

    public async Task<SpeechQueuePlayer.Result> RunAsync(ChannelReader<string> chunks, string firstChunk,
        Action onFirstAudio, CancellationToken ct)
    {
        var result = new SpeechQueuePlayer.Result();

        var current = firstChunk ?? await SpeechQueuePlayer.DequeueAsync(chunks, ct).ConfigureAwait(false);
        if (current == null)
        {
            // Having nothing to say counts as a natural completion unless the caller cancelled.
            result.CompletedNaturally = !ct.IsCancellationRequested;
            return result;
        }

        // The player starts before the session is acquired and reads from this stream until
        // Complete is called.
        var pcm = new BlockingPcmStream();
        var fullPcm = new List<byte>();
        var playTask = _sink != null
            ? Task.Run(() => _sink(pcm))
            : Task.Run(() => WavPlayer.PlayStreaming(pcm, RealtimeProtocol.SampleRate, 1, 16, _p.OutputDeviceName));

        RealtimeSession session = null;
        try
        {
            session = await _acquire(ct).ConfigureAwait(false);
            result.Model = session.Model;
        }
        catch (CartesiaTtsException ex)
        {
            result.FailedBeforeAudio = true;
            result.FailureKind = ex.Kind;
            result.ErrorMessage = ex.Message;
            result.LimitWindow = ex.LimitWindow;
            result.LimitResetsAt = ex.LimitResetsAt; result.LimitMeter = ex.LimitMeter;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            result.FailedBeforeAudio = true;
            result.FailureKind = TtsFailureKind.Network;
            result.ErrorMessage = ex.Message;
        }

        // Without a session the stream must still be completed, or the running player task would
        // never end; a cancelled acquisition lands here with no failure recorded.
        if (session == null)
        {
            pcm.Complete();
            try { await playTask.ConfigureAwait(false); } catch { }
            return result;
        }

        var tx = session.Connection;

        // ---- state shared between the send loop, the receive task and the watchdog ----
        var gate = new object();                   // guards the fields below
        var pieces = new List<Piece>();            // pieces[tag] = audio for that sentence
        var byResponse = new Dictionary<string, int>();   // response id → tag
        var playIndex = 0;                         // next piece we're allowed to play
        var inFlight = 0;                          // sent but not yet finished
        var channelDone = false;                   // the text stream ended
        var firstAudio = false;
        var timedOut = false;
        // Stays zero until the send loop starts, so the first-audio timeout cannot fire during
        // setup.
        var firstSendAt = 0L;
        var lastEventAt = Environment.TickCount64;
        byte? carry = null;                        // odd leftover byte of pcm16
        string errorCode = null, errorMessage = null;
        RealtimeUsage usage = default;
        var slot = new SemaphoreSlim(0);           // released once per free in-flight slot
        using var runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task<bool> receiveTask = null;

        void Emit(byte[] data)
        {
            var buf = data;
            if (carry != null)
            {
                buf = new byte[data.Length + 1];
                buf[0] = carry.Value;
                Buffer.BlockCopy(data, 0, buf, 1, data.Length);
                carry = null;
            }
            // Keeps whole 16-bit samples: a 5-byte delta emits 4 bytes and carries the fifth,
            // which is prefixed to the next delta, so a following 3-byte delta yields 4 usable
            // bytes.
            var usable = buf.Length - (buf.Length % 2);
            if (usable < buf.Length) carry = buf[buf.Length - 1];
            if (usable <= 0) return;

            if (!firstAudio)
            {
                firstAudio = true;
                // Time to first audio is measured from the first send, not from the call.
                result.TtfbMs = (int)Math.Max(0, Environment.TickCount64 - firstSendAt);
                try { onFirstAudio?.Invoke(); } catch { }
                // only now may a second sentence go out
                slot.Release();
            }
            for (var i = 0; i < usable; i++) fullPcm.Add(buf[i]);
            pcm.WriteChunk(buf, usable);
        }

        void FlushOrdered()
        {
            // Emits the current piece's buffered audio and moves past finished pieces only; an
            // unfinished piece stops the walk so later sentences cannot play ahead of it.
            while (playIndex < pieces.Count)
            {
                var p = pieces[playIndex];
                foreach (var seg in p.Pending) Emit(seg);
                p.Pending.Clear();
                if (!p.Done) break;
                playIndex++;
            }
        }

        // True only when no more text will be sent, every sent sentence has its ResponseDone and
        // all buffered audio has been emitted.
        bool AllFinished() => channelDone && inFlight == 0 && playIndex >= pieces.Count;

        async Task<bool> ReceiveAsync()
        {
            try
            {
                await foreach (var raw in tx.ReceiveAsync(runCts.Token).ConfigureAwait(false))
                {
                    Interlocked.Exchange(ref lastEventAt, Environment.TickCount64);
                    var evt = RealtimeProtocol.Parse(raw);
                    lock (gate)
                    {
                        switch (evt.Kind)
                        {
                            case RealtimeEventKind.ResponseCreated:
                                // The tag sent with each request is its index in pieces, so this
                                // maps the response id back to its sentence; events for unknown
                                // ids are ignored.
                                if (evt.ResponseId != null && int.TryParse(evt.Tag, out var tag))
                                    byResponse[evt.ResponseId] = tag;
                                break;
                            case RealtimeEventKind.AudioDelta:
                                if (evt.ResponseId != null && byResponse.TryGetValue(evt.ResponseId, out var idx))
                                {
                                    // Flushing first keeps the current piece's buffered deltas
                                    // ahead of this one; deltas for later pieces wait until the
                                    // play position reaches them.
                                    if (idx == playIndex) { FlushOrdered(); Emit(evt.Audio); }
                                    else pieces[idx].Pending.Add(evt.Audio);
                                }
                                break;
                            case RealtimeEventKind.ResponseDone:
                                if (evt.ResponseId != null && byResponse.TryGetValue(evt.ResponseId, out var doneIdx))
                                {
                                    usage = usage + evt.Usage;
                                    pieces[doneIdx].Done = true;
                                    // A null status counts as completed; any other status marks
                                    // the piece failed and keeps the first such message, which
                                    // makes the run fail.
                                    if (evt.Status != "completed" && evt.Status != null)
                                    {
                                        pieces[doneIdx].Failed = true;
                                        errorMessage ??= $"A sentence ended as '{evt.Status}'.";
                                    }
                                    inFlight--;
                                    FlushOrdered();
                                    slot.Release();
                                    // Needs channelDone, so receiving continues while more text
                                    // may still be sent.
                                    if (AllFinished()) return true;
                                }
                                break;
                            case RealtimeEventKind.Error:
                                errorCode = evt.ErrorCode;
                                errorMessage = evt.Message;
                                // The send loop sees the completed task and stops sending.
                                return false;
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { errorMessage ??= ex.Message; }
            return false;
        }

        async Task WatchdogAsync()
        {
            while (!receiveTask.IsCompleted && !runCts.IsCancellationRequested)
            {
                try { await Task.Delay(200, runCts.Token).ConfigureAwait(false); }
                catch { break; }
                var now = Environment.TickCount64;
                // Example: with the 8-second default, no audio 8.2 seconds after the first send
                // trips this check.
                var beforeAudio = firstSendAt != 0 && !firstAudio
                    && now - firstSendAt > _p.FirstAudioTimeout.TotalMilliseconds;
                var stalled = firstAudio && Volatile.Read(ref inFlight) > 0
                    && now - Interlocked.Read(ref lastEventAt) > _p.FinishTimeout.TotalMilliseconds;
                if (!beforeAudio && !stalled) continue;
                timedOut = true;
                runCts.Cancel();
                tx.Abort();
                break;
            }
        }

        receiveTask = Task.Run(ReceiveAsync);
        // The send loop may be waiting for a slot that the ended receive side will never free.
        _ = receiveTask.ContinueWith(_ => slot.Release(), TaskScheduler.Default);
        var watchdog = Task.Run(WatchdogAsync);

        try
        {
            firstSendAt = Environment.TickCount64;
            var sent = 0;
            // Stops early once the receive task has ended, since no further responses would be
            // read.
            while (current != null && !receiveTask.IsCompleted)
            {
                // the first sentence always goes out; the rest wait for a slot
                lock (gate) { pieces.Add(new Piece()); inFlight++; }
                await tx.SendAsync(RealtimeProtocol.BuildSpeak(current, sent.ToString()), runCts.Token).ConfigureAwait(false);
                result.CharsSent += current.Length;
                result.ChunkCount++;
                sent++;

                current = await SpeechQueuePlayer.DequeueAsync(chunks, runCts.Token).ConfigureAwait(false);
                if (current == null) break;

                while (true)
                {
                    int room;
                    lock (gate)
                    {
                        // before first audio only one sentence may be in flight
                        room = (firstAudio ? _p.MaxInFlight : 1) - inFlight;
                    }
                    // Example: with MaxInFlight 2 and one sentence in flight after first audio,
                    // room is 1 and the next chunk goes out at once; with two in flight the loop
                    // waits for a slot.
                    if (room > 0 || receiveTask.IsCompleted) break;
                    await slot.WaitAsync(runCts.Token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { errorMessage ??= ex.Message; }

        bool done;
        lock (gate)
        {
            channelDone = true;
            done = AllFinished();
        }
        bool clean;
        // The last ResponseDone may have arrived before channelDone was set, so the receive loop
        // never saw AllFinished; it is cancelled here and the run counts as clean unless the
        // caller cancelled.
        if (done && !receiveTask.IsCompleted)
        {
            runCts.Cancel();
            try { await receiveTask.ConfigureAwait(false); } catch { }
            clean = !ct.IsCancellationRequested;
        }
        else
        {
            if (runCts.IsCancellationRequested) tx.Abort();
            // The receive task returns true once the last in-flight response is done with
            // channelDone set.
            clean = await receiveTask.ConfigureAwait(false);
        }

        runCts.Cancel();
        try { await watchdog.ConfigureAwait(false); } catch { }

        // Completing the stream lets the player drain and end. It must happen before the player
        // task is awaited, or that await never returns. A player that failed fails the run.
        pcm.Complete();
        try { await playTask.ConfigureAwait(false); } catch (Exception ex) { errorMessage ??= ex.Message; }
        // The maximum seam gap is only known for the WavPlayer path.
        if (_sink == null) result.SeamGapMsMax = WavPlayer.LastStreamingMaxGapMs;

        // Bytes halved give 16-bit samples; e.g. 96,000 bytes are 48,000 samples, or 2,000 ms at a
        // rate of 24,000.
        result.AudioMs = (int)(fullPcm.Count / 2 * 1000L / RealtimeProtocol.SampleRate);
        result.ErrorCode = errorCode;
        result.RealtimeUsage = usage;

        var success = clean && errorMessage == null && !timedOut && !ct.IsCancellationRequested;
        _release(session, success && tx.IsOpen);

        // A caller cancellation leaves both CompletedNaturally and the error message unset.
        if (ct.IsCancellationRequested) return result;

        if (success)
        {
            result.CompletedNaturally = true;
            if (fullPcm.Count > 0) result.FullPcm = fullPcm.ToArray();
        }
        else
        {
            result.ErrorMessage = timedOut
                ? (firstAudio ? "The voice service stopped responding." : "The voice service didn't start speaking in time.")
                : errorMessage ?? "The voice connection closed unexpectedly.";
            // A timeout gives Network, an invalid_value error mentioning a voice gives
            // VoiceUnavailable, no server error code gives MalformedRequest, and anything else
            // Other.
            result.FailureKind = timedOut ? TtsFailureKind.Network
                : errorCode == "invalid_value" && (errorMessage?.Contains("voice", StringComparison.OrdinalIgnoreCase) ?? false)
                    ? TtsFailureKind.VoiceUnavailable
                    : (errorCode == null ? TtsFailureKind.MalformedRequest : TtsFailureKind.Other);
            // Audio already played marks a failure partway through rather than before speaking.
            result.FailedBeforeAudio = !firstAudio;
        }

        return result;
    }
}
