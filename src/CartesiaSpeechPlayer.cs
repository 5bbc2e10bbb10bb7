/*
 * Turns a stream of text chunks into speech. It opens a transport and sends each chunk as a
 * generate request under one fresh context id. Returned audio goes into a blocking PCM stream,
 * read either by a caller-supplied sink or by the streaming WAV player. A background receive task
 * parses events, keeps PCM in whole two-byte units and reports how the stream ended, while a
 * watchdog polls every 200 ms and aborts the transport when first audio or the finish is overdue.
 * The sender loop, receiver and watchdog share the linked cancellation source and several captured
 * locals, and the outcome, timings and byte counts end up in one SpeechQueuePlayer.Result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Lanvodex
{
    /// <summary>Streams queued text chunks to the voice service and plays the returned audio.</summary>
    public sealed class CartesiaSpeechPlayer
    {
        /// <summary>
        /// Settings for one run; the two timeouts are read by the watchdog.
        /// </summary>
        public sealed class Params
        {
            public string VoiceId = "";
            public string Model = "sonic-3.6-2026-08-27";
            public string LanguageCode;
            public double? Speed = null;
            public string? OutputDeviceName;
            /// <summary>
            /// Measured from the first generate send until the first usable audio bytes arrive.
            /// </summary>
            public TimeSpan FirstAudioTimeout = TimeSpan.FromSeconds(8);
            /// <summary>
            /// After the final send, the longest allowed gap since the last received event (or
            /// since the final send itself).
            /// </summary>
            public TimeSpan FinishTimeout = TimeSpan.FromSeconds(15);
        }

        private readonly Params _p;
        /// <summary>
        /// Called once per run with the linked token; a CartesiaTtsException it throws is copied
        /// into the result's failure and limit fields.
        /// </summary>
        private readonly Func<CancellationToken, Task<ICartesiaTransport>> _connect;
        /// <summary>
        /// When set, it consumes the PCM stream instead of WavPlayer, and SeamGapMsMax is left
        /// unset.
        /// </summary>
        private readonly Func<System.IO.Stream, Task>? _sink;
        public CartesiaSpeechPlayer(
            Params p,
            Func<CancellationToken, Task<ICartesiaTransport>> connect,
            Func<System.IO.Stream, Task>? audioSink = null)
        { _p = p; _connect = connect; _sink = audioSink; }

        public async Task<SpeechQueuePlayer.Result> RunAsync(
            ChannelReader<string> chunks, string? firstChunk, Action? onFirstAudio, CancellationToken ct)
        {
            var result = new SpeechQueuePlayer.Result { Model = _p.Model };
            string? current = firstChunk ?? await SpeechQueuePlayer.DequeueAsync(chunks, ct).ConfigureAwait(false);
            // With nothing to say, no connection is made; the run counts as complete unless the
            // caller cancelled.
            if (current == null) { result.CompletedNaturally = !ct.IsCancellationRequested; return result; }

            var pcm = new BlockingPcmStream();
            var fullPcm = new List<byte>();
            // Playback starts before connecting and blocks reading pcm, so every exit path must
            // call pcm.Complete() or playTask never ends.
            Task playTask = _sink != null
                ? Task.Run(() => _sink(pcm))
                : Task.Run(() => WavPlayer.PlayStreaming(pcm, CartesiaProtocol.SampleRate, 1, 16, _p.OutputDeviceName));

            // Linked so the watchdog and the end of the run can cancel internally, while ct alone
            // is checked later to tell a user stop from a failure.
            var runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                string contextId = Guid.NewGuid().ToString("N");
                result.ContextId = contextId;
                ICartesiaTransport? tx = null;
                // Cancellation during connect sets no failure fields, so it is reported like a
                // stop.
                try { tx = await _connect(runCts.Token).ConfigureAwait(false); }
                catch (CartesiaTtsException cte)
                {
                    result.FailedBeforeAudio = true;
                    result.FailureKind = cte.Kind;
                    result.ErrorMessage = cte.Message;
                    result.LimitWindow = cte.LimitWindow;
                    result.LimitResetsAt = cte.LimitResetsAt;
                    result.LimitMeter = cte.LimitMeter;
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    result.FailedBeforeAudio = true;
                    result.FailureKind = TtsFailureKind.Network;
                    result.ErrorMessage = ex.Message;
                }

                if (tx == null)
                {
                    pcm.Complete();
                    try { await playTask.ConfigureAwait(false); } catch { }
                    return result;
                }

                // The first-audio clock baselines at the first generate send;
                // the finish clock baselines at the final send.
                long firstSendAt = 0;          // 0 = first chunk not yet sent
                long lastEventAt = Environment.TickCount64;  // seed; refreshed on final-send
                bool finalSent = false, firstAudio = false, timedOut = false;
                byte? carry = null;
                string? errorCode = null, errorMessage = null;

                var receiveTask = Task.Run(async () =>
                {
                    try
                    {
                        await foreach (var raw in tx.ReceiveAsync(runCts.Token).ConfigureAwait(false))
                        {
                            Interlocked.Exchange(ref lastEventAt, Environment.TickCount64);
                            var ev = CartesiaProtocol.Parse(raw);
                            // Events tagged with another context are skipped; events with no
                            // context id are handled.
                            if (ev.ContextId != null && ev.ContextId != contextId) continue;
                            switch (ev.Kind)
                            {
                                case CartesiaEventKind.Chunk:
                                    var data = ev.Audio;
                                    // An odd trailing byte is held in carry and prefixed to the
                                    // next chunk: a 5-byte chunk writes 4 bytes and carries 1,
                                    // then a following 3-byte chunk becomes 4 bytes, all usable.
                                    if (carry != null) { var merged = new byte[data.Length + 1]; merged[0] = carry.Value; Buffer.BlockCopy(data, 0, merged, 1, data.Length); data = merged; carry = null; }
                                    int usable = data.Length - (data.Length % 2);
                                    if (usable < data.Length) carry = data[data.Length - 1];
                                    if (usable > 0)
                                    {
                                        if (!firstAudio)
                                        {
                                            firstAudio = true;
                                            // Time to first byte counts from firstSendAt; Max
                                            // clamps it at zero.
                                            result.TtfbMs = (int)Math.Max(0, Environment.TickCount64 - firstSendAt);
                                            // Callback exceptions are swallowed so they cannot end
                                            // the receive loop.
                                            try { onFirstAudio?.Invoke(); } catch { }
                                        }
                                        // This copy feeds AudioMs and FullPcm once the stream is
                                        // over.
                                        for (int i = 0; i < usable; i++) fullPcm.Add(data[i]);
                                        pcm.WriteChunk(data, usable);
                                    }
                                    break;
                                case CartesiaEventKind.Done: return End.Done;
                                case CartesiaEventKind.Error:
                                    errorCode = ev.ErrorCode; errorMessage = ev.Message; return End.Error;
                            }
                        }
                        // The transport ended its event stream without a Done or Error event.
                        return End.Closed;
                    }
                    catch (OperationCanceledException) { return End.Aborted; }
                    catch (Exception ex) { errorMessage ??= ex.Message; return End.Closed; }
                });

                // Watchdog: first-audio clock starts at first-send, finish clock starts at finalSent.
                var watchdog = Task.Run(async () =>
                {
                    while (!receiveTask.IsCompleted && !runCts.IsCancellationRequested)
                    {
                        try { await Task.Delay(200, runCts.Token).ConfigureAwait(false); }
                        catch { break; }
                        long now = Environment.TickCount64;
                        // firstSendAt of 0 means no chunk has been sent yet, so the first-audio
                        // clock is not running.
                        bool firstAudioOverdue = firstSendAt != 0 && !firstAudio
                            && (now - firstSendAt) > _p.FirstAudioTimeout.TotalMilliseconds;
                        bool finishOverdue = finalSent
                            && (now - Interlocked.Read(ref lastEventAt)) > _p.FinishTimeout.TotalMilliseconds;
                        if (firstAudioOverdue || finishOverdue)
                        {
                            // Cancel plus Abort makes the receive loop exit, and timedOut later
                            // picks the timeout message and kind.
                            timedOut = true;
                            runCts.Cancel();
                            tx.Abort();
                            return;
                        }
                    }
                });

                try
                {
                    // Set just before the first send so the watchdog's first-audio clock starts
                    // there.
                    firstSendAt = Environment.TickCount64;
                    // Sending stops early once the receiver has finished, such as after an Error
                    // event.
                    while (current != null && !receiveTask.IsCompleted)
                    {
                        await tx.SendAsync(
                            CartesiaProtocol.BuildGenerate(_p.Model, _p.VoiceId, _p.LanguageCode, _p.Speed, contextId, current, continueContext: true),
                            runCts.Token).ConfigureAwait(false);
                        result.CharsSent += current.Length;
                        result.ChunkCount++;
                        current = await SpeechQueuePlayer.DequeueAsync(chunks, runCts.Token).ConfigureAwait(false);
                    }
                    if (!runCts.IsCancellationRequested && !receiveTask.IsCompleted)
                    {
                        // An empty transcript with continueContext false closes the context; it is
                        // skipped if the run was cancelled or the receiver already ended.
                        await tx.SendAsync(
                            CartesiaProtocol.BuildGenerate(_p.Model, _p.VoiceId, _p.LanguageCode, _p.Speed, contextId, "", continueContext: false),
                            runCts.Token).ConfigureAwait(false);
                        // Restarts the finish clock so FinishTimeout counts from the final send
                        // rather than an older event.
                        Interlocked.Exchange(ref lastEventAt, Environment.TickCount64);  // finish clock now
                        finalSent = true;
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { errorMessage ??= ex.Message; }

                // Aborting the transport lets a receive loop still waiting on it finish.
                if (runCts.IsCancellationRequested) tx.Abort();

                End end = await receiveTask.ConfigureAwait(false);
                // The receiver is awaited before this cancel, so the cancel only stops the
                // watchdog's delay.
                runCts.Cancel();
                try { await watchdog.ConfigureAwait(false); } catch { }
                await tx.DisposeAsync().ConfigureAwait(false);

                // Completing the stream lets the player or sink reach end of input; the player is
                // awaited before its gap statistic is read. A player that failed fails the run.
                pcm.Complete();
                // A player failure is recorded here and makes the run fail even after a Done
                // event.
                try { await playTask.ConfigureAwait(false); } catch (Exception ex) { errorMessage ??= ex.Message; }
                if (_sink == null) result.SeamGapMsMax = WavPlayer.LastStreamingMaxGapMs;
                // Bytes are halved into samples and scaled to ms: with a 24000 Hz rate, 48000
                // bytes give 24000 samples and 1000 ms.
                result.AudioMs = (int)(fullPcm.Count / 2 * 1000L / CartesiaProtocol.SampleRate);
                result.ErrorCode = errorCode;

                // User-initiated stop is not a failure, so bail out cleanly.
                if (ct.IsCancellationRequested) return result;

                // Success needs a Done event and no error message from the sender, receiver or
                // player.
                if (end == End.Done && errorMessage == null)
                {
                    result.CompletedNaturally = true;
                    if (fullPcm.Count > 0) result.FullPcm = fullPcm.ToArray();
                }
                else
                {
                    // After a timeout, the message depends on whether any audio had arrived;
                    // otherwise the first recorded error is used.
                    result.ErrorMessage = timedOut
                        ? (firstAudio ? "The voice service stopped responding." : "The voice service didn't start speaking in time.")
                        : (errorMessage ?? "The voice connection closed unexpectedly.");
                    // Priority: timeout, then the voice_not_found error code, then a service Error
                    // event, else a closed socket.
                    result.FailureKind = timedOut ? TtsFailureKind.Timeout
                        : errorCode == "voice_not_found" ? TtsFailureKind.VoiceNotFound
                        : end == End.Error ? TtsFailureKind.Streaming : TtsFailureKind.SocketClosed;
                    result.FailedBeforeAudio = !firstAudio;
                }
                return result;
            }
            finally { runCts.Dispose(); }
        }

        /// <summary>
        /// How the receive task ended; Aborted means its token was cancelled.
        /// </summary>
        private enum End { Done, Error, Closed, Aborted }
    }
}
