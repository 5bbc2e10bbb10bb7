using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Threading;

namespace Lanvodex;

/// <summary>
/// Hearing the player: <c>transcribe</c> a recording, <c>talk</c> (a recording standing in for the
/// microphone) and, on Windows, <c>ptt</c> (push-to-talk) and <c>wake</c> (the wake word), each
/// turn asked as <c>ask</c> asks; and the desktop parts <c>autostart</c> and <c>borderless</c>.
/// </summary>
public static partial class Program
{
    private const int MicRate = 16000, WakeTurnSeconds = 5;
    private static readonly WhisperClient Whisper = new(AppIdentity.Lanvodex);
    private static readonly VoiceTurnPresenter Turn = new();
    private static string? _inputDevice;
    // Set while push-to-talk or the wake word is on; each ends its own.
    private static Action? _stopPtt, _stopWake;

    static partial void AddHearingCommands()
    {
        Add("transcribe", "transcribe <wav file> [language]: prints the words heard in the recording", async rest =>
        {
            var words = Words(rest);
            if (words.Length == 0) { Say("usage: transcribe <wav file> [language]"); return; }
            // The last word is the language only when it is a reply-language code; the rest is the path.
            string? language = words.Length > 1 ? LanguageCatalog.Options.FirstOrDefault(o => o.Code.Equals(words[^1], StringComparison.OrdinalIgnoreCase))?.Code : null;
            var heard = await Whisper.TranscribeAsync(await File.ReadAllBytesAsync(language == null ? rest : rest[..^language.Length].TrimEnd()), language);
            Say(heard.SessionLimitReached ? VoiceLimitText : string.IsNullOrWhiteSpace(heard.Text) ? "nothing heard" : heard.Text);
        });
        Add("talk", "talk <wav file>: a voice turn from a recording that begins with hey wingman", async rest =>
        {
            if (rest.Length == 0) { Say("usage: talk <wav file>"); return; }
            await VoiceTurnAsync(await File.ReadAllBytesAsync(rest), wakeHeard: false);
        });
        Add("ptt", "ptt on|off: push-to-talk or open mic in the party call | ptt <combo> | ptt none | ptt device [name]: hold the combo (e.g. Ctrl+Alt+T) to ask by voice; the microphone for ptt and wake (Windows)", rest =>
        {
            if (rest is "on" or "off") { PartyPushToTalk(rest); return Task.CompletedTask; }
            if (NeedsWindows("ptt")) return Task.CompletedTask;
            var words = Words(rest);
            if (words.Length == 0) Say("usage: ptt <combo> | ptt none | ptt device [name]");
            else if (words[0] == "device" && words.Length == 1) Say("input devices: " + string.Join(", ", AudioDevices.GetInputDeviceNames()));
            else if (words[0] == "device") Say($"input device: {_inputDevice = rest["device".Length..].Trim()}");
            else
            {
                Interlocked.Exchange(ref _stopPtt, null)?.Invoke();
                if (words[0] != "none") return StartPushToTalkAsync(rest);
                Say("push-to-talk off");
            }
            return Task.CompletedTask;
        });
        Add("wake", "wake on|off: listens for hey wingman and asks what follows (Windows)", rest =>
        {
            if (NeedsWindows("wake")) return Task.CompletedTask;
            Interlocked.Exchange(ref _stopWake, null)?.Invoke();
            if (rest == "on") StartWakeWord();
            else Say("wake word off");
            return Task.CompletedTask;
        });
        Add("autostart", "autostart on|off|status: starts Lanvodex when you sign in to Windows (Windows)", rest =>
        {
            if (NeedsWindows("autostart")) return Task.CompletedTask;
            if (rest is "on" or "off") StartupManager.SetEnabled(rest == "on");
            Say($"autostart is {(StartupManager.IsEnabled() ? "on" : "off")}");
            return Task.CompletedTask;
        });
        Add("borderless", "borderless <process>|off: makes the game's window cover the screen without a frame (Windows)", rest =>
        {
            if (NeedsWindows("borderless")) return Task.CompletedTask;
            if (rest == "off")
            {
                WindowBorderlessForcer.Restore();
                Say("borderless off");
            }
            else if (WindowBorderlessForcer.TryForce(rest)) Say($"{rest} is borderless (borderless off restores it)");
            else Say(WindowBorderlessForcer.IsForcing ? "a window is borderless already (borderless off first)" : $"no window of {rest} found");
            return Task.CompletedTask;
        });
        OnStop(() =>
        {
            Interlocked.Exchange(ref _stopPtt, null)?.Invoke();
            Interlocked.Exchange(ref _stopWake, null)?.Invoke();
            return Task.CompletedTask;
        });
    }

    private const string VoiceLimitText = "You have reached this session's voice limit; try again later.";

    private static bool NeedsWindows(string command)
    {
        if (OperatingSystem.IsWindows()) return false;
        Say($"{command} needs Windows");
        return true;
    }

    /// <summary>Prints the voice turn's state when the signals change it.</summary>
    private static void ShowTurn(bool recording = false, bool busy = false)
    {
        lock (Turn)
            if (Turn.Update(new VoiceTurnSignals(recording, false, false, busy, false))) Say($"voice turn: {Turn.State}");
    }

    /// <summary>
    /// One voice turn: the recording is transcribed and the question after a leading wake phrase is
    /// asked as <c>ask</c> asks it. Without <paramref name="wakeHeard"/> only a turn that begins with
    /// the wake phrase is asked.
    /// </summary>
    private static async Task VoiceTurnAsync(byte[] wav, bool wakeHeard)
    {
        ShowTurn(busy: true);
        try
        {
            var heard = await Whisper.TranscribeAsync(wav);
            // The client hands failures back as bracketed text.
            if (heard.SessionLimitReached || heard.Text.StartsWith('['))
            {
                Say(heard.SessionLimitReached ? VoiceLimitText : heard.Text);
                return;
            }
            Say($"heard: {heard.Text}");
            string question = WakePhrase.QuestionAfterWake(heard.Text, wakeHeard);
            if (question.Length == 0)
                Say(string.IsNullOrWhiteSpace(heard.Text) ? "nothing heard"
                    : WakePhrase.IsWakeOnly(heard.Text) ? "only the wake phrase: nothing asked"
                    : "no leading hey wingman: nothing asked");
            else
            {
                Say($"asking: {question}");
                await AskTurnAsync(question);
            }
        }
        finally
        {
            ShowTurn();
        }
    }

    /// <summary>
    /// Push-to-talk on a hidden WPF window on an STA thread of its own: HotkeyManager registers the
    /// combo, HeldHotkeyWatcher sees it held, and the microphone records while it is.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static Task StartPushToTalkAsync(string combo)
    {
        var started = new TaskCompletionSource();
        var thread = new Thread(() =>
        {
            var window = new Window();
            var hotkeys = new HotkeyManager(window);
            string shown = HotkeyManager.FormatForDisplay(combo);
            // Registered so the combo reaches no other app; the watcher tells held from released.
            if (!hotkeys.Register(combo, () => { }))
            {
                hotkeys.Dispose();
                Say($"push-to-talk {shown} can't be used: unreadable, or another app has it");
                started.SetResult();
                return;
            }
            var watcher = new HeldHotkeyWatcher();
            watcher.SetCombo(combo);
            var mic = new OpenMicStreamer();
            var pcm = new MemoryStream();
            watcher.HeldChanged += held =>
            {
                // The held combo is also the party call's push-to-talk key.
                _social?.Voice.SetPushToTalk(held);
                if (held)
                {
                    lock (pcm) pcm.SetLength(0);
                    ShowTurn(recording: true);
                    mic.Start(_inputDevice, chunk => { lock (pcm) pcm.Write(chunk); }, error => Say("microphone: " + error));
                    return;
                }
                mic.Stop();
                _ = Task.Run(async () =>
                {
                    while (mic.IsCapturing) await Task.Delay(10);
                    byte[] recorded;
                    lock (pcm) recorded = pcm.ToArray();
                    await VoiceTurnAsync(Wav(recorded, MicRate), wakeHeard: true);
                });
            };
            watcher.Start();
            var dispatcher = Dispatcher.CurrentDispatcher;
            _stopPtt = () => dispatcher.InvokeShutdown();
            Say($"push-to-talk on {shown}: hold it and speak");
            started.SetResult();
            Dispatcher.Run();
            watcher.Dispose();
            mic.Stop();
            hotkeys.Dispose();
            window.Close();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return started.Task;
    }

    /// <summary>
    /// The open microphone feeds a ring of recent audio and the wake-word recognizer; a hit asks
    /// what follows, from the audio at the hit's start.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void StartWakeWord()
    {
        var detector = new SystemSpeechWakeWordDetector(new WakeWordOptions());
        if (!detector.IsAvailable)
        {
            Say($"wake word unavailable: {detector.UnavailableReason}");
            detector.Dispose();
            return;
        }
        int turnBytes = WakeTurnSeconds * SystemSpeechWakeWordDetector.BytesPerSecond;
        var ring = new PcmRingBuffer(6 * turnBytes);
        var mic = new OpenMicStreamer();
        detector.WakeDetected += hit =>
        {
            Say($"wake: {hit.Phrase} ({hit.Confidence:P0})");
            _ = Task.Run(async () =>
            {
                while (ring.Position < hit.WakeStartByte + turnBytes && mic.IsCapturing) await Task.Delay(50);
                var heard = ring.ReadFrom(hit.WakeStartByte);
                await VoiceTurnAsync(Wav(heard[..Math.Min(heard.Length, turnBytes)], MicRate), wakeHeard: true);
            });
        };
        // The ring and the recognizer start together, so the hit's byte offsets are the ring's.
        detector.Start();
        mic.Start(_inputDevice, chunk =>
        {
            ring.Write(chunk);
            detector.Feed(chunk, muted: false);
        }, error => Say("microphone: " + error));
        _stopWake = () =>
        {
            mic.Stop();
            detector.Dispose();
        };
        Say("wake word on: say hey wingman and your question");
    }
}
