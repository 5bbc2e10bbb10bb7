using System;
using System.Collections.Generic;
using System.Linq;
using System.Speech.AudioFormat;
using System.Speech.Recognition;

namespace Lanvodex;

/// <summary>
/// "Hey wingman" from the box: an in-process Windows speech recognizer fed
/// with pushed 16 kHz, 16-bit mono PCM. Reports which part of the pushed
/// audio the recognizer attributes to the wake phrase.
/// </summary>
public sealed class SystemSpeechWakeWordDetector : IWakeWordDetector, IDisposable
{
    /// <summary>
    /// 16000 samples a second times 2 bytes times one channel. This must stay in step with the
    /// format passed to SetInputToAudioStream.
    /// </summary>
    public const int BytesPerSecond = 32000;

    private static readonly string[] GreetingPhrases = { "hey wingman", "hi wingman", "hey wing man", "hi wing man" };
    private static readonly string[] BarePhrases = { "wingman", "wing man" };

    private readonly WakeWordOptions _options;
    private readonly SpeechRecognitionEngine? _engine;
    private BlockingPcmStream? _stream;
    private bool _running;
    // The stream the engine reads, a cancelled run's until it has ended; null when idle. Guarded
    // by _gate.
    private BlockingPcmStream? _recognizing;
    private readonly object _gate = new();

    /// <summary>Called with a diagnostic line for every result the recognizer produces.</summary>
    public static Action<string>? Trace;

    public bool IsAvailable => _engine is not null;
    public string? UnavailableReason { get; }
    public event Action<WakeHit>? WakeDetected;

    public SystemSpeechWakeWordDetector(float minConfidence) : this(new WakeWordOptions(minConfidence))
    {
    }

    public SystemSpeechWakeWordDetector(WakeWordOptions options)
    {
        _options = options;
        SpeechRecognitionEngine? engine = null;
        try
        {
            // An InProc recognizer — the whole point is that it's OUR process.
            var installed = SpeechRecognitionEngine.InstalledRecognizers()
                .FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == "en");
            if (installed is null)
            {
                UnavailableReason = "No English speech recognizer is installed on this PC.";
                return;
            }

            engine = new SpeechRecognitionEngine(installed);

            var phrases = options.AllowBareWingman
                ? GreetingPhrases.Concat(BarePhrases).ToArray()
                : GreetingPhrases;

            // One grammar with two alternates: the wake phrase on its own, or
            // the wake phrase followed by free dictation.
            var alone = new GrammarBuilder { Culture = installed.Culture };
            alone.Append(new Choices(phrases));

            var withCommand = new GrammarBuilder { Culture = installed.Culture };
            withCommand.Append(new Choices(phrases));
            withCommand.AppendDictation();

            var wake = new GrammarBuilder { Culture = installed.Culture };
            wake.Append(new Choices(new[] { alone, withCommand }));
            engine.LoadGrammar(new Grammar(wake) { Name = "wake" });

            if (options.DictationCompetitor)
            {
                try
                {
                    // If dictation can't load, wake detection still runs, just without a
                    // competitor.
                    engine.LoadGrammar(new DictationGrammar { Name = "other" });
                }
                catch
                {
                    // Without dictation the wake grammar simply has no competitor.
                }
            }

            engine.SpeechRecognized += OnRecognized;
            engine.SpeechRecognitionRejected += (_, e) =>
                Trace?.Invoke($"rejected \"{e.Result?.Text}\" conf={e.Result?.Confidence:F2}");
            // A Start that came while a cancelled run was still ending begins its run here.
            engine.RecognizeCompleted += (_, _) =>
            {
                BlockingPcmStream? stream;
                lock (_gate)
                {
                    stream = _recognizing = _running && _stream != _recognizing ? _stream : null;
                    if (stream is null) return;
                }
                _engine!.SetInputToAudioStream(stream,
                    new SpeechAudioFormatInfo(16000, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
                _engine.RecognizeAsync(RecognizeMode.Multiple);
            };

            _engine = engine;
        }
        catch (Exception ex)
        {
            UnavailableReason = "The speech recognizer couldn't start: " + ex.Message;
            engine?.Dispose();
            _engine = null;
        }
    }

    public void Start()
    {
        if (_engine is null || _running)
        {
            return;
        }

        // A fresh stream is needed on each Start, because a completed stream drops every later
        // chunk.
        _stream = new BlockingPcmStream();
        _running = true;
        // While a cancelled run is still ending the engine refuses new input; its
        // RecognizeCompleted then begins this run.
        lock (_gate)
        {
            if (_recognizing is not null) return;
            _recognizing = _stream;
        }
        _engine.SetInputToAudioStream(_stream,
            new SpeechAudioFormatInfo(16000, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
        _engine.RecognizeAsync(RecognizeMode.Multiple);
    }

    /// <summary>
    /// Pushes PCM to the recognizer. Muted audio is replaced by silence of the
    /// same length so byte offsets keep lining up with the caller's stream.
    /// </summary>
    public void Feed(byte[] pcm, bool muted)
    {
        // Read once so that a Stop on another thread nulling _stream can't change it between the
        // check and the write.
        var stream = _stream;
        if (!_running || stream is null || pcm.Length == 0)
        {
            return;
        }

        // A zeroed 16-bit sample is silence, so the recognizer hears nothing while every later
        // byte keeps its offset.
        stream.WriteChunk(muted ? new byte[pcm.Length] : pcm, pcm.Length);
    }

    public void Stop()
    {
        if (_engine is null || !_running)
        {
            return;
        }

        // Cleared first so Feed stops pushing. Complete then lets a blocked Read return so
        // recognition can end.
        _running = false;
        _stream?.Complete();
        _stream = null;
        try
        {
            _engine.RecognizeAsyncCancel();
        }
        catch
        {
            // Already stopped.
        }
    }

    private void OnRecognized(object? sender, SpeechRecognizedEventArgs e)
    {
        var result = e.Result;
        // Without audio there is no position to report, so such a result is ignored.
        if (result is null || result.Audio is null)
        {
            return;
        }

        var words = result.Words;
        bool isWakeGrammar = result.Grammar?.Name == "wake";
        int wakeWords = isWakeGrammar ? WakeWordCount(words) : 0;

        // Score only the wake words when a command follows them.
        float confidence = wakeWords == words.Count
            ? result.Confidence
            : wakeWords > 0
                ? words.Take(wakeWords).Average(w => w.Confidence)
                : 0f;

        // The checks run in this order and the first failing one names the verdict. Only "WAKE"
        // raises the event.
        string verdict = !isWakeGrammar
            ? "not the wake grammar"
            : wakeWords == 0
                ? "no wake phrase at the start"
                : confidence < _options.MinConfidence
                    ? $"below MinConfidence {_options.MinConfidence:F2}"
                    : words.Take(wakeWords).Any(w => w.Confidence < _options.MinWordConfidence)
                        ? $"a word below MinWordConfidence {_options.MinWordConfidence:F2}"
                        : "WAKE";

        Trace?.Invoke($"heard [{result.Grammar?.Name}] \"{result.Text}\" conf={result.Confidence:F2} wakeWords={wakeWords} words={string.Join(",", words.Select(w => w.Confidence.ToString("F2")))} -> {verdict}");

        if (verdict != "WAKE")
        {
            return;
        }

        // When a command follows the wake words, only their audio is wanted. If the recognizer
        // can't give that range, the whole result's audio is used instead.
        var wakeAudio = wakeWords != words.Count
            ? result.GetAudioForWordRange(words[0], words[wakeWords - 1]) ?? result.Audio
            : result.Audio;

        // AudioPosition counts from the start of the pushed stream, so these bytes index the
        // caller's audio. For example, 1.00005 s gives 32001.6, which becomes 32000 after
        // truncating and clearing the low bit.
        long startByte = ToBytes(wakeAudio.AudioPosition);
        long endByte = ToBytes(wakeAudio.AudioPosition + wakeAudio.Duration);
        string phrase = string.Join(" ", words.Take(wakeWords).Select(w => w.Text.ToLowerInvariant()));

        WakeDetected?.Invoke(new WakeHit(phrase, confidence, startByte, endByte));
    }

    /// <summary>
    /// How many of the leading words form the wake phrase: an optional
    /// "hey"/"hi" followed by "wingman" or "wing man". Zero when there is none.
    /// </summary>
    private int WakeWordCount(IReadOnlyList<RecognizedWordUnit> words)
    {
        // Past the last word this yields "", which matches no wake word, so the checks below need
        // no bounds tests.
        string Word(int i) => i >= words.Count
            ? ""
            : words[i].Text.ToLowerInvariant().Trim(',', '.', '!', '?');

        // Bare "wingman" counts only when AllowBareWingman is set. Otherwise a missing greeting
        // means no wake.
        int greeted = Word(0) is "hey" or "hi" ? 1 : 0;
        if (greeted == 0 && !_options.AllowBareWingman)
        {
            return 0;
        }

        if (Word(greeted) == "wingman")
        {
            return greeted + 1;
        }

        if (Word(greeted) == "wing" && Word(greeted + 1) == "man")
        {
            return greeted + 2;
        }

        return 0;
    }

    // Rounded down to a whole 16-bit sample.
    private static long ToBytes(TimeSpan t) => (long)(t.TotalSeconds * BytesPerSecond) & -2L;

    public void Dispose()
    {
        Stop();
        _engine?.Dispose();
    }
}
