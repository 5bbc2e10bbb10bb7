/*
 * Adds the speak, voice and language commands and the code that turns text into audio. SpeakAsync
 * splits text into sentences and picks a route from the --via choice or the Cartesia probe. It
 * queues the sentences in a channel and hands them to the Cartesia player, the realtime player or
 * the per-sentence HTTP loop. One realtime session can be kept in _realtime between turns; it is
 * dropped when the signed-in user changes and on stop. Off Windows, a sink gathers the PCM into
 * one WAV file instead of playing it.
 */
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace Lanvodex;

/// <summary>
/// Speech out: <c>speak</c> over one of the five routes, <c>voice on|off</c> for the replies to
/// <c>ask</c>, and <c>language</c> for the reply language. On Windows the audio plays through
/// WavPlayer; elsewhere it is written to a WAV file whose path is printed.
/// </summary>
public static partial class Program
{
    /// <summary>
    /// Route names accepted after --via, compared after the route word is lowercased.
    /// </summary>
    private static readonly string[] SpeechRoutes = { "cartesia", "realtime", "elevenlabs", "deepgram", "openai" };
    private static readonly CartesiaTtsClient Cartesia = new(AppIdentity.Lanvodex);
    private static readonly TextToSpeechClient Tts = new(AppIdentity.Lanvodex);
    // The realtime session the last clean run left open, reused by the next turn.
    private static RealtimeSession? _realtime;
    /// <summary>
    /// Gates SpeakReplyAsync; only voice on|off changes it.
    /// </summary>
    private static bool _voiceOn;
    /// <summary>
    /// Null until voice device names one, so the players get no device name by default; off Windows
    /// it stays null because that branch refuses.
    /// </summary>
    private static string? _outputDevice;
    /// <summary>
    /// The user id that the Cartesia token and the kept realtime session belong to, checked at the
    /// start of every SpeakAsync.
    /// </summary>
    private static string? _speechUser;

    // A sentence ends at . ! ? or … (with any closing quote or bracket) before a space, after a
    // full-width mark (Japanese leaves no space), or at a line break.
    private static readonly Regex SentenceEnd = new(@"(?<=[.!?…]['""”’)\]]*)\s+|(?<=[。！？])|\s*\n\s*", RegexOptions.Compiled);

    /// <summary>The reply language (a LanguageCatalog code), sent with <c>ask</c> and used for the voice.</summary>
    internal static string ReplyLanguage { get; private set; } = LanguageCatalog.Options[0].Code;

    /// <summary>Speaks a chat reply when <c>voice on</c> is set; otherwise does nothing.</summary>
    internal static Task SpeakReplyAsync(string text) =>
        _voiceOn ? SpeakAsync(MarkdownStripper.StripForSpeech(text), null, "reply") : Task.CompletedTask;

    /// <summary>The sentences of speech-ready text, in order, each trimmed.</summary>
    private static List<string> SplitSentences(string text) =>
        SentenceEnd.Split(text).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    static partial void AddSpeechCommands()
    {
        Add("speak", "speak [--via cartesia|realtime|elevenlabs|deepgram|openai] <text>: speaks the text", async rest =>
        {
            string? via = null;
            if (rest.StartsWith("--via", StringComparison.OrdinalIgnoreCase))
            {
                // Splitting into at most three pieces keeps the spaces inside the text, so "--via
                // deepgram Hello there" gives the route "deepgram" and the text "Hello there".
                var words = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                // A missing route word becomes "", which fails the check below and is reported as
                // unknown.
                via = words.Length > 1 ? words[1].ToLowerInvariant() : "";
                rest = words.Length > 2 ? words[2] : "";
                if (!SpeechRoutes.Contains(via))
                {
                    Say($"unknown route: {via} (cartesia, realtime, elevenlabs, deepgram or openai)");
                    return;
                }
            }
            await SpeakAsync(SpeechTextCleaner.Clean(rest), via, "speak");
        });
        Add("voice", "voice on|off | voice device [name]: speaks the replies to ask; picks the output device (Windows)", rest =>
        {
            var words = Words(rest);
            if (words.Length > 0 && words[0] is "on" or "off")
            {
                _voiceOn = words[0] == "on";
                Say($"voice replies {words[0]}");
            }
            else if (words.Length > 0 && words[0] == "device")
            {
                if (!OperatingSystem.IsWindows()) Say("voice device needs Windows; elsewhere speech is written to a WAV file");
                else if (words.Length == 1) Say("output devices: " + string.Join(", ", AudioDevices.GetOutputDeviceNames()));
                else Say($"output device: {_outputDevice = rest["device".Length..].Trim()}");
            }
            else Say($"voice replies are {(_voiceOn ? "on" : "off")} (voice on|off)");
            return Task.CompletedTask;
        });
        Add("language", "language <code>: the reply language (en-US, he, fr, de, es, pt-BR, pl, tr, ru, ja)", rest =>
        {
            // The match ignores case, but the catalog's own spelling of the code is what gets
            // stored.
            var option = LanguageCatalog.OptionsWithAuto.FirstOrDefault(o => o.Code.Equals(rest, StringComparison.OrdinalIgnoreCase));
            if (option != null) ReplyLanguage = option.Code;
            else if (rest.Length > 0) Say($"unknown language: {rest} (codes: {string.Join(", ", LanguageCatalog.OptionsWithAuto.Select(o => o.Code))})");
            // Printed after every call, so an empty or unknown code still shows the current
            // setting.
            Say($"reply language: {LanguageCatalog.Resolve(ReplyLanguage).Label} ({ReplyLanguage})");
            return Task.CompletedTask;
        });
        OnStop(async () =>
        {
            // Exchange takes the session out of the field, so only the caller that got it disposes
            // it.
            if (Interlocked.Exchange(ref _realtime, null) is { } session) await session.Connection.DisposeAsync();
        });
    }

    private static async Task SpeakAsync(string text, string? via, string source)
    {
        // Empty or whitespace-only text yields no sentences and stops here before any probe or
        // connection.
        var sentences = SplitSentences(text);
        if (sentences.Count == 0)
        {
            Say("nothing to speak");
            return;
        }
        // A token or session minted for another user (signout, signin) is not reused.
        if (_speechUser != UserScope.CurrentUserId)
        {
            _speechUser = UserScope.CurrentUserId;
            Cartesia.ClearToken();
            if (Interlocked.Exchange(ref _realtime, null) is { } kept) await kept.Connection.DisposeAsync();
        }
        // The probe also names the model the backend wants; an open circuit skips Cartesia.
        string? probed = await Cartesia.ProbeProviderAsync();
        // An explicit route wins; otherwise a "cartesia" probe with an open circuit becomes
        // elevenlabs, and a null probe falls back to cartesia.
        string route = via ?? (probed == "cartesia" && Cartesia.CircuitOpen ? "elevenlabs" : probed ?? "cartesia");
        string? path = OperatingSystem.IsWindows() ? null
            : Path.Combine(Path.GetTempPath(), $"lanvodex-speech-{DateTime.Now:yyyyMMdd-HHmmss-fff}.wav");
        // Null on Windows, where the players play to the output device; elsewhere the whole stream
        // goes to WriteWav.
        Func<Stream, Task>? sink = path == null ? null : pcm => { WriteWav(pcm, path); return Task.CompletedTask; };
        // Every sentence is written and the writer completed before playback, so the reader ends
        // after the last sentence.
        var queue = Channel.CreateUnbounded<string>();
        foreach (var sentence in sentences) queue.Writer.TryWrite(sentence);
        queue.Writer.Complete();
        // Deepgram has a fixed voice per reply language, or hands the language to the OpenAI fallback.
        var locked = LanguageCatalog.ResolveLockedVoice(ReplyLanguage);
        // Decided after the route, so an explicit --via deepgram can still end up on openai for
        // such a language.
        if (route == "deepgram" && locked.UseOpenAiFallback) route = "openai";
        // Deepgram uses the locked voice for the language; every other route takes the routed
        // voice for the default gender.
        string voice = route == "deepgram" ? locked.Voice! : TtsVoiceRouting.ResolveVoice(ReplyLanguage, null, TtsVoiceRouting.DefaultGender);

        SpeechQueuePlayer.Result result;
        if (route == "cartesia")
        {
            var cartesia = new CartesiaSpeechPlayer.Params
            {
                VoiceId = voice, Model = Cartesia.Model, OutputDeviceName = _outputDevice,
                LanguageCode = TtsVoiceRouting.CartesiaLanguageCode(ReplyLanguage)!,
            };
            result = await new CartesiaSpeechPlayer(cartesia, Cartesia.ConnectAsync, sink).RunAsync(queue.Reader, null, null, default);
            // Feeds the success or failure kind back to the client, which is what CircuitOpen
            // reflects on the next probe.
            Cartesia.RecordOutcome(result.CompletedNaturally ? TtsFailureKind.None : result.FailureKind);
            Cartesia.LogUsage(new CartesiaTtsClient.UsageReport(result.Model ?? Cartesia.Model, voice,
                cartesia.LanguageCode ?? "en", result.CharsSent, source,
                result.CompletedNaturally ? "completed" : result.FailureKind.ToString(), result.TtfbMs, result.AudioMs,
                result.ContextId, result.ErrorCode));
        }
        else if (route == "realtime")
        {
            var realtime = new RealtimeSpeechPlayer.Params { OutputDeviceName = _outputDevice! };
            // The acquire and release callbacks tie the player to the _realtime slot, so a session
            // left reusable serves the next turn.
            result = await new RealtimeSpeechPlayer(realtime, ct => AcquireRealtimeAsync(realtime, ct), ReleaseRealtime, sink!)
                .RunAsync(queue.Reader, null!, null!, default);
        }
        else result = await SpeakOverHttpAsync(route, sentences, voice, sink);
        // Recorded for every route, failures included.
        StreamDiagnostics.Record(new
        {
            route, source, result.Model, result.CompletedNaturally, FailureKind = result.FailureKind.ToString(), result.ErrorMessage,
            result.TtfbMs, result.AudioMs, result.CharsSent, result.ChunkCount, result.SeamGapMsMax,
        });

        if (result.CompletedNaturally)
            Say($"spoke {result.ChunkCount} sentence(s) over {route} ({result.Model}): {result.AudioMs} ms of audio");
        else Say($"speech over {route} failed: {result.ErrorMessage ?? "stopped"}");
        // The file exists only when WriteWav received at least one byte of audio.
        if (path != null && File.Exists(path)) Say($"audio written to {path}");
    }

    /// <summary>Opens (or reuses) the realtime session: the bearer is the signed-in session.</summary>
    private static async Task<RealtimeSession> AcquireRealtimeAsync(RealtimeSpeechPlayer.Params p, CancellationToken ct)
    {
        // The kept session is taken out of the slot; an open one is handed back, a closed one is
        // disposed and replaced.
        if (Interlocked.Exchange(ref _realtime, null) is { } kept)
        {
            if (kept.Connection.IsOpen) return kept;
            await kept.Connection.DisposeAsync();
        }
        if (!await AuthStore.EnsureValidAsync())
            throw new CartesiaTtsException(TtsFailureKind.NotLoggedIn,
                $"Not logged in - please restart {AppIdentity.Lanvodex.DisplayName} and sign in.");
        var connection = await RealtimeConnection.ConnectAsync(RealtimeProtocol.DefaultModel, AuthStore.Current!.AccessToken,
            TimeSpan.FromSeconds(5), ct);
        // Caps the handshake at five seconds on top of the caller's token.
        using var ready = CancellationTokenSource.CreateLinkedTokenSource(ct);
        ready.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            await connection.SendAsync(RealtimeProtocol.BuildSessionUpdate(p.Voice, p.Speed), ready.Token);
            // Events other than ready or error are skipped while waiting.
            await foreach (var raw in connection.ReceiveAsync(ready.Token))
            {
                var ev = RealtimeProtocol.Parse(raw);
                if (ev.Kind == RealtimeEventKind.SessionReady)
                    return new RealtimeSession(connection, RealtimeProtocol.DefaultModel, DateTime.UtcNow);
                if (ev.Kind == RealtimeEventKind.Error) throw new CartesiaTtsException(TtsFailureKind.Upstream, ev.Message!);
            }
            throw new CartesiaTtsException(TtsFailureKind.SocketClosed, "The voice session closed before it was ready.");
        }
        catch (Exception ex)
        {
            // The connection is disposed on any handshake failure; a cancel caused by the
            // five-second cap rather than by ct is reported as Timeout.
            await connection.DisposeAsync();
            if (ex is OperationCanceledException && !ct.IsCancellationRequested)
                throw new CartesiaTtsException(TtsFailureKind.Timeout, "The voice session didn't get ready in time.");
            throw;
        }
    }

    /// <summary>
    /// A reusable session is stamped and stored for the next turn; any other is disposed without
    /// waiting.
    /// </summary>
    private static void ReleaseRealtime(RealtimeSession session, bool reusable)
    {
        if (!reusable)
        {
            _ = session.Connection.DisposeAsync().AsTask();
            return;
        }
        session.LastUsedUtc = DateTime.UtcNow;
        _realtime = session;
    }

    /// <summary>
    /// The HTTP routes, one sentence a call: elevenlabs and deepgram stream PCM, openai is the
    /// buffered fallback (a WAV whose data is played).
    /// </summary>
    private static async Task<SpeechQueuePlayer.Result> SpeakOverHttpAsync(string route, List<string> sentences, string voice,
        Func<Stream, Task>? sink)
    {
        // Only elevenlabs reports the Cartesia client's model; the other routes report the route
        // name.
        var result = new SpeechQueuePlayer.Result { Model = route == "elevenlabs" ? Cartesia.Model : route };
        var pcm = new BlockingPcmStream();
        // Playback or the WAV sink reads pcm on its own task while the loop below writes sentence
        // audio into it.
        Task play = sink != null ? Task.Run(() => sink(pcm))
            : Task.Run(() => WavPlayer.PlayStreaming(pcm, CartesiaProtocol.SampleRate, 1, 16, _outputDevice!));
        long bytes = 0;
        var buffer = new byte[16 * 1024];
        try
        {
            // The loop stops after the first sentence that leaves an error message.
            for (int i = 0; i < sentences.Count && result.ErrorMessage == null; i++)
            {
                string sentence = sentences[i];
                if (route == "openai")
                {
                    var wav = await Tts.SynthesizeAsync(sentence, TtsVoiceRouting.OpenAiFallbackVoice(TtsVoiceRouting.DefaultGender), useOpenAiFallback: true);
                    if (wav != null)
                    {
                        // Skips the four-byte "data" tag and its four-byte size; with a plain
                        // 44-byte header the tag sits at 36, so the samples start at 44.
                        int data = wav.AsSpan().IndexOf("data"u8) + 8;
                        pcm.WriteChunk(wav[data..], wav.Length - data);
                        bytes += wav.Length - data;
                    }
                }
                else
                {
                    var (stream, response) = route == "elevenlabs"
                        ? await Tts.SynthesizeElevenLabsStreamingAsync(sentence, voice, Cartesia.Model,
                            LanguageCatalog.ElevenLabsLanguageCode(ReplyLanguage), null,
                            i > 0 ? sentences[i - 1] : null, i + 1 < sentences.Count ? sentences[i + 1] : null)
                        : await Tts.SynthesizeStreamingAsync(sentence, voice);
                    using (response)
                    {
                        int n;
                        while (stream != null && (n = await stream.ReadAsync(buffer)) > 0)
                        {
                            pcm.WriteChunk(buffer, n);
                            bytes += n;
                        }
                    }
                }
                // LastError is read after each sentence, so a failed synthesis ends the loop even
                // when no exception was thrown.
                result.ErrorMessage = Tts.LastError;
                result.CharsSent += sentence.Length;
                result.ChunkCount++;
            }
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
        }
        finally
        {
            // Completing in finally lets the reader reach its end, so awaiting play cannot wait
            // forever after a failure.
            pcm.Complete();
            await play;
        }
        // Sixteen-bit mono means two bytes per sample: 48000 bytes at a 24000 rate are 24000
        // samples, 1000 ms.
        result.AudioMs = (int)(bytes / 2 * 1000 / CartesiaProtocol.SampleRate);
        result.CompletedNaturally = result.ErrorMessage == null;
        // True only when the run failed and no audio byte was written.
        result.FailedBeforeAudio = !result.CompletedNaturally && bytes == 0;
        if (!result.CompletedNaturally) result.FailureKind = TtsFailureKind.Upstream;
        return result;
    }

    /// <summary>The audio sink off Windows: the whole PCM stream (24 kHz mono s16le) as one WAV file.</summary>
    private static void WriteWav(Stream pcm, string path)
    {
        // CopyTo blocks until the producer completes the stream, so the file holds the whole
        // utterance.
        using var data = new MemoryStream();
        pcm.CopyTo(data);
        // No file is written when no audio arrived, which the file check in SpeakAsync depends on.
        if (data.Length == 0) return;
        File.WriteAllBytes(path, Wav(data.ToArray(), CartesiaProtocol.SampleRate));
    }

    /// <summary>Mono s16le PCM at the rate as the bytes of a WAV file.</summary>
    private static byte[] Wav(byte[] pcm, int rate)
    {
        using var wav = new MemoryStream();
        using var file = new BinaryWriter(wav);
        // The RIFF size counts everything after its own field: 36 header bytes plus the sample
        // data; the fmt chunk is 16 bytes.
        file.Write("RIFF"u8); file.Write(36 + pcm.Length); file.Write("WAVEfmt "u8); file.Write(16);
        // PCM format 1, one channel, the rate, a byte rate of rate times two, two-byte frames and
        // 16 bits per sample.
        file.Write((short)1); file.Write((short)1); file.Write(rate); file.Write(rate * 2); file.Write((short)2); file.Write((short)16);
        file.Write("data"u8); file.Write(pcm.Length); file.Write(pcm);
        // Flushes the writer so every header and sample byte is in the memory stream before
        // ToArray copies it.
        file.Flush();
        return wav.ToArray();
    }
}
