/*
 * Checks the voice path with real recordings and checks the wake-phrase and turn-state logic
 * directly. Recording synthesizes speech, converts it to a 16 kHz mono 16-bit WAV and returns its
 * path. The transcribe and talk commands are then typed with that path, after a session has been
 * stored. The later tests call WakePhrase and VoiceTurnPresenter without the command loop.
 */
using System.Diagnostics;

namespace Lanvodex.Tests;

public class HearingTests
{
    /// <summary>Speaks the text with espeak-ng into a 16 kHz mono WAV file (sox), as a microphone would record it.</summary>
    private static string Recording(string text)
    {
        // A GUID in the file name keeps recordings from different calls apart.
        string path = Path.Combine(Path.GetTempPath(), $"lanvodex heard-{Guid.NewGuid():N}.wav");
        var start = new ProcessStartInfo("sh") { RedirectStandardError = true };
        // The text and path go in as the positional $1 and $2, with "sh" as $0. The spoken words
        // are never parsed as shell syntax.
        foreach (var arg in new[] { "-c", "espeak-ng -v en-us+klatt2 -s 150 --stdout \"$1\" | sox -t wav - -r 16000 -c 1 -b 16 \"$2\"", "sh", text, path })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Reading stderr to the end before WaitForExit keeps a full pipe from blocking the child
        // process.
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return path;
    }

    [Fact]
    public async Task TranscribePrintsTheWordsHeard()
    {
        await Shell.SignUpAsync();
        string output = await Shell.RunAsync($"transcribe {Recording("hello world this is a test")}");
        // \w+ lets the recognizer hear the second word differently.
        Assert.Matches(@"hello \w+ this is a test", output);
    }

    [Fact]
    public async Task TalkAsksWhatFollowsTheWakePhrase()
    {
        await Shell.SignUpAsync();
        string output = await Shell.RunAsync($"talk {Recording("hey wingman what is the best item")}");
        Assert.Contains("voice turn: Thinking", output);
        Assert.Contains("heard: hey wingman what is the best", output);
        Assert.Contains("asking: What is the best", output);
        Assert.Contains("You asked: \"What is the best", output); // the chat stand-in's reply
        // The last printed line returns the turn to Idle after the reply.
        Assert.EndsWith("voice turn: Idle", output.TrimEnd());
    }

    [Fact]
    public async Task TurnsWithoutAQuestionOrASessionAskNothing()
    {
        await Shell.SignUpAsync();
        // Covers four cases: a question with no wake phrase, the wake phrase alone, an unsupported
        // language code, and a recording of "." that yields no words.
        string output = await Shell.RunAsync($"talk {Recording("what is the best item")}", $"talk {Recording("hey wingman")}",
            $"transcribe {Recording("hello")} fr", $"transcribe {Recording(".")}");
        Assert.Contains("no leading hey wingman: nothing asked", output);
        Assert.Contains("only the wake phrase: nothing asked", output);
        Assert.Contains("[Transcription API error 400: {\"error\":\"No recognizer for language fr.\"}]", output);
        Assert.EndsWith("nothing heard", output.TrimEnd());

        // Clearing the stored session makes talk print the sign-in message and never reach
        // "asking:".
        AuthStore.Set(null);
        output = await Shell.RunAsync($"talk {Recording("hey wingman what is the best item")}");
        Assert.Contains("[Not logged in - please restart Lanvodex and sign in.]", output);
        Assert.DoesNotContain("asking:", output);
    }

    [Fact]
    public async Task TheDesktopCommandsNeedWindows()
    {
        // On this platform each of these commands prints a "needs Windows" line instead of acting.
        string output = await Shell.RunAsync("ptt Ctrl+T", "wake on", "autostart on", "borderless dota2");
        foreach (var command in new[] { "ptt", "wake", "autostart", "borderless" })
            Assert.Contains($"{command} needs Windows", output);
    }

    [Fact]
    public void TheWakePhraseMustLeadTheTurn()
    {
        // Speech-to-text writes "wing, man" too.
        Assert.True(WakePhrase.TryStripWake("wing, man where is it", out var rest));
        Assert.Equal("Where is it", rest);
        Assert.Equal("Where is it", WakePhrase.StripLeading("Hey wing, man where is it"));

        // Filler such as "um" may come before the wake phrase, and "win men" is taken as it. With
        // false, text where the wake phrase does not lead gives "".
        Assert.Equal("Where is roshan", WakePhrase.QuestionAfterWake("um hey win men, where is roshan", false));
        Assert.Equal("", WakePhrase.QuestionAfterWake("so um yeah wingman where is it", false));
        Assert.Equal("", WakePhrase.QuestionAfterWake("hey wing where is it", false));
        // "swingman" does not count as the wake phrase.
        Assert.False(WakePhrase.TryStripWake("swingman stats", out _));
        // With true, a question with no wake phrase is still returned, capitalized.
        Assert.Equal("Where is it", WakePhrase.QuestionAfterWake("where is it", true));
        Assert.True(WakePhrase.IsWakeOnly("Wing Man!"));
    }

    [Fact]
    public void TheTurnStateFollowsTheSignals()
    {
        var turn = new VoiceTurnPresenter();
        // Update returned true here when the state left Idle for Recording, and false at the next
        // call when it stayed Recording.
        Assert.True(turn.Update(new VoiceTurnSignals(true, true, true, true, true)));
        Assert.Equal(VoiceTurnState.Recording, turn.State);
        turn.Level = 0.7;
        Assert.False(turn.Update(new VoiceTurnSignals(true, false, false, false, false)));
        Assert.True(turn.Update(new VoiceTurnSignals(false, false, false, true, true)));
        // Leaving Recording resets Level from 0.7 to 0.
        Assert.Equal((VoiceTurnState.Searching, 0.0), (turn.State, turn.Level));
        turn.Update(new VoiceTurnSignals(false, false, true, true, true));
        Assert.Equal(VoiceTurnState.Speaking, turn.State);
        // Between spoken parts of one reply the turn shows Idle, until a new turn begins.
        turn.Update(new VoiceTurnSignals(false, false, false, true, false));
        Assert.Equal(VoiceTurnState.Idle, turn.State);
        // A new turn's signals end the Idle shown between spoken parts, and the next update shows
        // Thinking.
        turn.Update(new VoiceTurnSignals(false, true, false, false, false));
        turn.Update(new VoiceTurnSignals(false, false, false, true, false));
        Assert.Equal(VoiceTurnState.Thinking, turn.State);
    }
}
