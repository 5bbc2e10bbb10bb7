/*
 * Tests spoken output end to end through `Shell` commands and, at unit level, through the speech
 * players, voice routing and text cleaning. The shell tests read the WAV paths the program prints
 * and compare the PCM in those files. The player tests use a scripted transport that sends one
 * canned reply and then ends. That shows how each reply is classed as a failure kind. Each shell
 * test starts by signing up.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace Lanvodex.Tests;

public class SpeechTests
{
    private const string Short = "Hello there.", Long = "The second sentence is a good deal longer than the first.";

    [Theory]
    [InlineData("cartesia")]
    [InlineData("realtime")]
    [InlineData("elevenlabs")]
    [InlineData("deepgram")]
    [InlineData("openai")]
    public async Task EachRouteWritesBothSentencesInOrder(string route)
    {
        await Shell.SignUpAsync();
        await ConsentGateClient.AcceptAsync(AppIdentity.Lanvodex); // the account stand-in's accept-tos

        // The third command speaks both sentences in one run, so its audio can be checked against
        // the first two runs.
        string output = await Shell.RunAsync($"speak --via {route} {Short}", $"speak --via {route} {Long}",
            $"speak --via {route} {Short} {Long}");

        Assert.Contains($"spoke 2 sentence(s) over {route}", output);
        // Each printed path is read and then deleted by `Pcm`, giving one PCM array per command in
        // output order.
        var wavs = Regex.Matches(output, @"audio written to (\S+)").Select(m => Pcm(m.Groups[1].Value)).ToList();
        Assert.Equal(3, wavs.Count);
        Assert.True(wavs[0].Length > 0 && wavs[1].Length > wavs[0].Length);
        // The combined run must be exactly the two single-sentence clips joined, with nothing
        // added or reordered between sentences.
        Assert.Equal(wavs[0].Length + wavs[1].Length, wavs[2].Length);
        Assert.True(wavs[2].SequenceEqual(wavs[0].Concat(wavs[1])), "the two sentences, in order");
        // Reads the PCM as little-endian 16-bit samples and requires a peak above 1000, so
        // near-silent audio fails.
        Assert.True(Enumerable.Range(0, wavs[2].Length / 2).Max(i => Math.Abs(BitConverter.ToInt16(wavs[2], i * 2))) > 1000, "not silent");
    }

    [Fact]
    public async Task RefusalsPrintTheClientsOwnText()
    {
        await Shell.SignUpAsync();
        string output = await Shell.RunAsync($"speak --via cartesia {Short}", $"speak {Short}");
        Assert.Contains("speech over cartesia failed: Accept the updated Privacy Policy to use the new voices.", output);
        // Without consent the probe routes to ElevenLabs.
        Assert.Contains("spoke 1 sentence(s) over elevenlabs", output);

        // Clearing the stored auth makes every route refuse for lack of login.
        AuthStore.Set(null);
        output = await Shell.RunAsync($"speak {Short}", $"speak --via deepgram {Short}", "speak --via nowhere hi");
        // A plain `speak` goes to cartesia here, because consent is no longer the deciding factor.
        Assert.Contains("speech over cartesia failed: Not logged in - please restart Lanvodex and sign in.", output);
        Assert.Contains("speech over deepgram failed: Not logged in", output);
        Assert.Contains("unknown route: nowhere", output);
        // Deletes any WAV files written in this run, since nothing else reads them.
        foreach (Match m in Regex.Matches(output, @"audio written to (\S+)")) File.Delete(m.Groups[1].Value);
    }

    [Fact]
    public async Task TheReplyLanguageChoosesTheVoice()
    {
        await Shell.SignUpAsync();
        // Audio is produced in this order: elevenlabs fr, deepgram fr, elevenlabs en-US, deepgram
        // en-US, then Polish. The list ends back on en-US.
        string output = await Shell.RunAsync("language xx", "language fr", "speak --via elevenlabs Bonjour.", "speak --via deepgram Bonjour.",
            "language en-US", "speak --via elevenlabs Bonjour.", "speak --via deepgram Bonjour.", "language pl", "speak --via deepgram Dzień dobry.", "language en-US");

        Assert.Contains("unknown language: xx", output);
        Assert.Contains("reply language: French (fr)", output);
        var wavs = Regex.Matches(output, @"audio written to (\S+)").Select(m => Pcm(m.Groups[1].Value)).ToList();
        // Same route and text under French and English must give different audio, so the language
        // picked the voice.
        Assert.False(wavs[0].SequenceEqual(wavs[2]));
        Assert.False(wavs[1].SequenceEqual(wavs[3]), "deepgram speaks with the reply language's voice");
        Assert.Contains("spoke 1 sentence(s) over openai", output); // no Deepgram voice for Polish
    }

    [Fact]
    public void ProseOpeningWithAHeaderWordIsSpokenAndASourcesListIsNot()
    {
        Assert.Equal("Sources say the patch is out.\nLink the towers.", SpeechTextCleaner.Clean("Sources say the patch is out.\nLink the towers."));
        // A line that is only "Sources" drops itself and everything after it, while the same word
        // opening a prose line is kept.
        Assert.Equal("Buy blink.", SpeechTextCleaner.Clean("Buy blink.\nSources\nSee also: https://wiki.example.com/Blink"));
    }

    [Fact]
    public void VoicesFollowTheReplyLanguage()
    {
        var pt = TtsVoiceRouting.Defaults["pt"];
        // "pt-BR" finds the "pt" entry, and a blank saved voice falls back to the default female
        // voice.
        Assert.Equal(pt.Female, TtsVoiceRouting.ResolveVoice("pt-BR", new Dictionary<string, string> { ["pt"] = " " }, "female"));
        Assert.Equal("saved", TtsVoiceRouting.ResolveVoice("fr", new Dictionary<string, string> { ["fr"] = "saved" }, "female"));
        // With no saved voices, upper-case "PT-BR" and "Female" resolve to the English default
        // male voice.
        Assert.Equal(TtsVoiceRouting.Defaults["en"].Male, TtsVoiceRouting.ResolveVoice("PT-BR", null, "Female"));
        Assert.Null(TtsVoiceRouting.CartesiaLanguageCode("default-en"));
    }

    [Fact]
    public async Task FailuresAreToldApart()
    {
        // A `voice_not_found` error code is its own failure kind, while any other Cartesia error
        // code is a streaming failure. Both happen before any audio.
        Assert.Equal((TtsFailureKind.VoiceNotFound, true), await Cartesia("""{"type":"error","error_code":"voice_not_found","message":"no voice"}"""));
        Assert.Equal((TtsFailureKind.Streaming, true), await Cartesia("""{"type":"error","error_code":"overloaded"}"""));
        // A chunk followed by the end of the reply stream counts as a closed socket after audio
        // has started.
        Assert.Equal((TtsFailureKind.SocketClosed, false), await Cartesia("""{"type":"chunk","data":"AAEC"}"""));
        Assert.Equal(TtsFailureKind.VoiceUnavailable, await Realtime("""{"type":"error","error":{"code":"invalid_value","message":"Invalid voice"}}"""));
        Assert.Equal(TtsFailureKind.MalformedRequest, await Realtime("""{"type":"error","error":{"message":"bad"}}"""));
        Assert.Equal(TtsFailureKind.Other, await Realtime("""{"type":"error","error":{"code":"server_error","message":"down"}}"""));

        var client = new CartesiaTtsClient(AppIdentity.Lanvodex);
        // Network and consent failures leave the circuit closed, but a voice outage opens it.
        client.RecordOutcome(TtsFailureKind.Network);
        client.RecordOutcome(TtsFailureKind.ConsentRequired);
        Assert.False(client.CircuitOpen);
        client.RecordOutcome(TtsFailureKind.VoiceOutage);
        Assert.True(client.CircuitOpen);
    }

    private static async Task<(TtsFailureKind, bool)> Cartesia(string reply)
    {
        // The factory ignores its argument and hands back the scripted transport, and `Drain` acts
        // as the audio sink.
        var result = await new CartesiaSpeechPlayer(new CartesiaSpeechPlayer.Params(), _ => Task.FromResult<ICartesiaTransport>(new Scripted(reply)), Drain)
            .RunAsync(Queue(), null, null, default);
        return (result.FailureKind, result.FailedBeforeAudio);
    }

    /// <summary>Two sentences, so the reply comes while the second waits for a slot; the run must still end.</summary>
    private static async Task<TtsFailureKind> Realtime(string reply) =>
        (await new RealtimeSpeechPlayer(new RealtimeSpeechPlayer.Params(), _ => Task.FromResult(new RealtimeSession(new Scripted(reply), "m", DateTime.UtcNow)), (_, _) => { }, Drain)
            .RunAsync(Queue("How are you?"), null!, null!, default).WaitAsync(TimeSpan.FromSeconds(20))).FailureKind;

    private static ChannelReader<string> Queue(params string[] more)
    {
        // The channel holds "Hello." first, then the extra sentences. Completing the writer lets
        // the player see the end of input.
        var queue = Channel.CreateUnbounded<string>();
        queue.Writer.TryWrite("Hello.");
        foreach (var sentence in more) queue.Writer.TryWrite(sentence);
        queue.Writer.Complete();
        return queue.Reader;
    }

    /// <summary>
    /// Copies the PCM to `Stream.Null`, consuming the audio without keeping it.
    /// </summary>
    private static Task Drain(Stream pcm) => pcm.CopyToAsync(Stream.Null);

    private sealed class Scripted(string reply) : IRealtimeTransport
    {
        public bool IsOpen => true;
        public Task SendAsync(string json, CancellationToken ct) => Task.CompletedTask;
        public async IAsyncEnumerable<string> ReceiveAsync([EnumeratorCancellation] CancellationToken ct)
        {
            // The short delay lets the player send before the single reply arrives. After that,
            // enumeration ends, which the player sees as the stream finishing.
            await Task.Delay(100, ct);
            yield return reply;
        }
        public void Abort() { }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>The PCM of a 24 kHz mono 16-bit WAV the program wrote (the file is removed).</summary>
    private static byte[] Pcm(string path)
    {
        var wav = File.ReadAllBytes(path);
        File.Delete(path);
        // Byte 24 of a canonical WAV header is the sample rate. Slicing from 44 skips that 44-byte
        // header.
        Assert.Equal(24000, BitConverter.ToInt32(wav, 24));
        return wav[44..];
    }
}
