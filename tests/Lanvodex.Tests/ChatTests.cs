/*
 * Runs chat commands through the shell against the backend while Dota2MatchState holds a draft in
 * progress. The tests check the printed answers, the per-game memory note on disk, the match state
 * and the analytics rows the backend stores. DraftGoingOn resets and refills the match state
 * before a test asks anything, and MemoryFile works only while a session is signed in. Paced feeds
 * Program.RunAsync slowly enough that frames arriving after an answer are printed between turns.
 */
using System.Diagnostics;
using System.Text.Json;
using Lanvodex.Backend;

namespace Lanvodex.Tests;

public class ChatTests
{
    private const string MatchId = "7700000001";

    /// <summary>A Dota 2 draft going on now, as the game's feed reports it: Pudge locked in for Radiant.</summary>
    private static void DraftGoingOn()
    {
        // Resetting first keeps match state left by another test from mixing into this draft.
        Dota2MatchState.Reset();
        using var doc = JsonDocument.Parse(
            $"{{\"map\":{{\"matchid\":\"{MatchId}\",\"game_state\":\"DOTA_GAMERULES_STATE_HERO_SELECTION\",\"clock_time\":-60}}," +
            "\"player\":{\"player_slot\":1,\"team_slot\":1,\"team_name\":\"radiant\"},\"hero\":{\"id\":14,\"name\":\"npc_dota_hero_pudge\"}}");
        Dota2MatchState.Update(doc.RootElement);
    }

    /// <summary>
    /// The note lives under the signed-in user's id, one Markdown file per game key.
    /// </summary>
    private static string MemoryFile(string game) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Lanvodex", "memory", AuthStore.Current!.UserId, "profile", "games", game + ".md");

    /// <summary>Types the lines with a pause before each, as a player does, so late frames arrive in between.</summary>
    private sealed class Paced(string[] lines) : TextReader
    {
        private int _next;

        public override async Task<string?> ReadLineAsync()
        {
            // The 400 ms pause comes before every line. After the last line, null ends the input
            // just as the end of a stream would.
            await Task.Delay(400);
            return _next < lines.Length ? lines[_next++] : null;
        }
    }

    [Fact]
    public async Task TwoAsksCarryTheFirstTurnTheMemoryAndTheLiveGame()
    {
        await Shell.SignUpAsync();
        DraftGoingOn();

        var output = await Shell.RunAsync("depth deep", "ask how do I lane against Axe?", "ask I'm mid, what next?", "memory Dota 2");

        Assert.Contains("* deep: 2.3x usage, first words in ~2s, ~385 characters", output);
        Assert.Contains("You asked: \"I'm mid, what next?\"\nEarlier in this chat you asked: \"how do I lane against Axe?\".", output);
        Assert.Matches(@"Your memory note \(\d+ lines\) ends with: \[[-\d :]+\] \{s:[^}]+\} Q: how do I lane against Axe\? \| A: You asked", output);
        Assert.Contains("Context received, live game: Phase: hero selection (draft in progress).", output);
        Assert.Contains("Depth: deep.", output);
        // The stated role came back as a match fact and is now the match's role.
        Assert.Equal(("Mid Lane", "stated"), (Dota2MatchState.Snapshot()!.MyRole, Dota2MatchState.Snapshot()!.MyRoleSource));
        // Both exchanges, each on one line of the game's memory, which memory prints.
        var lines = File.ReadAllLines(MemoryFile("dota2"));
        // One line for each of the two asks; the memory command prints them next to each other.
        Assert.Equal(2, lines.Length);
        Assert.Contains("Q: how do I lane against Axe? | A: You asked: \"how do I lane against Axe?\" Context received, live game:", lines[0]);
        Assert.Contains("Q: I'm mid, what next? | A: You asked:", lines[1]);
        Assert.Contains(lines[0] + "\n" + lines[1], output);
    }

    [Fact]
    public async Task AskSignedOutGivesTheClientsOwnMessage()
    {
        // Restores the backend URL and clears the session, so the client itself must answer that
        // no one is signed in.
        Shell.UseBackend();
        AuthStore.Set(null);

        var output = await Shell.RunAsync("ask hello?");

        Assert.Contains("[Not logged in - please restart Lanvodex and sign in.]", output);
    }

    [Fact]
    public async Task PicksPrintsTheSlotsAndTheRosterHoldsThem()
    {
        await Shell.SignUpAsync();
        DraftGoingOn();
        var image = Path.GetTempFileName();
        // A 300-byte image file; the draft read reports that size back.
        File.WriteAllBytes(image, new byte[300]);

        // The ask names allies and enemies, picks reads the image for "tester", and dota2 prints
        // the roster. Pudge comes from the live game state as the player's own slot.
        var output = await Shell.RunAsync("ask allies: Lion, Crystal Maiden; enemies: Axe and Sniper", $"picks {image} tester", "dota2");

        Assert.Contains("Draft read for tester (300 bytes of image", output);
        Assert.Contains("slot radiant 1: Pudge confirmed (you)", output);
        Assert.Contains("slot radiant 0: Lion confirmed", output);
        Assert.Contains("slot dire 1: Sniper confirmed", output);
        Assert.Contains("allied with: Lion, Crystal Maiden. Opponents (Dire): Axe, Sniper", output);
    }

    [Fact]
    public async Task ASharedLinkIsListedRefreshedAndForgotten()
    {
        await Shell.SignUpAsync();
        DraftGoingOn();

        var output = await Shell.RunAsync("ask my main is Pudge https://stats.example/players/42", "links");
        // The first group captures the 12-character link id from the links listing, for use in the
        // refresh and forget commands.
        var id = System.Text.RegularExpressions.Regex.Match(output, @"(\w{12})  stats\.example \(Dota 2\)  https://stats\.example/players/42  as of [-\d :]+: my main is Pudge").Groups[1].Value;
        Assert.Contains("remembered: Remembered from stats.example (1 facts from stats.example; links lists them)", output);
        Assert.NotEqual("", id);

        // Refreshing and forgetting again after the link is gone covers the no-such-link replies.
        output = await Shell.RunAsync($"links refresh {id}", $"links forget {id}", "links", $"links refresh {id}", $"links forget {id}");

        Assert.Contains($"refreshed link {id}\nforgot link {id}\nno shared links\nlink {id} was not refreshed: no such link\nlink {id} was not forgotten", output);
    }

    [Fact]
    public async Task MemoryForgetsAGameAndClears()
    {
        await Shell.SignUpAsync();
        DraftGoingOn();

        var output = await Shell.RunAsync("ask remember I like Pudge", "memory forget Dota 2", "memory Dota 2", "memory",
            "memory forget-session", "memory clear", "memory");

        Assert.Contains("forgot your Dota 2 memory\n(nothing remembered yet)\nGames played: Dota 2\nforgot what this chat session taught the server\n" +
            "memory cleared, here and on the server\n(nothing remembered yet)", output);
    }

    [Fact]
    public async Task AProfileOverTheThresholdIsCondensedWithoutItsTokensInAnyCulture()
    {
        await Shell.SignUpAsync();
        DraftGoingOn();
        // The question is 4,889 characters (w0 to w999 plus 999 spaces). The test expects it to
        // push the note past the compaction threshold.
        string question = string.Join(" ", Enumerable.Range(0, 1000).Select(i => $"w{i}"));
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // The culture is put back in finally because CurrentCulture flows on to later code and
        // tests.
        System.Globalization.CultureInfo.CurrentCulture = new("fi-FI"); // writes times as 13.05

        try { await Shell.RunAsync($"ask {question}", "ask short one"); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

        var memory = File.ReadAllText(MemoryFile("dota2"));
        // At least 100 characters and no more than the threshold: condensed, but with the first
        // exchange still kept at the start.
        Assert.InRange(memory.Length, 100, ProfileStore.CompactionThresholdChars);
        Assert.StartsWith("Q: w0 w1 w2", memory);
        Assert.Contains("Q: short one | A: You asked", memory);
    }

    [Fact]
    public async Task AResearchOfferIsAcceptedAndSentOnTheNextTurn()
    {
        await Shell.SignUpAsync();
        DraftGoingOn();
        var output = new StringWriter();

        // The first ask is about a game that is not running, which brings a research offer. "yes
        // please" accepts it, and the research goes out with "go on".
        await Program.RunAsync(new Paced(["ask what is the latest patch for wow?", "ask yes please", "ask go on"]), output);

        var text = output.ToString();
        Assert.Contains("signals: {\"game_not_detected\":{\"name\":\"World of Warcraft\"}}", text);
        Assert.Contains("research offer (web): what is the latest patch for wow? (answer yes in your next ask to accept)", text);
        Assert.Contains("I'll research \"what is the latest patch for wow?\" with your next question.", text);
        Assert.Contains("research accepted: it goes with your next ask", text);
        Assert.Contains("You asked: \"go on\"", text);
        Assert.Contains("Research on \"what is the latest patch for wow?\"", text);
    }

    [Fact]
    public async Task TheAppSessionAndEachChatTurnReachTheServer()
    {
        var session = await Shell.SignUpAsync();
        DraftGoingOn();

        await Shell.RunAsync("ask hi there");

        // Exactly one app-session row for this user, closed with end reason "quit" when the run
        // ended.
        var row = Assert.Single(BackendApp.AppSessions.Values, r => (string?)r["user_id"] == session.UserId);
        Assert.NotNull(row["started_at"]);
        Assert.Equal("quit", (string?)row["end_reason"]);
        var turn = Assert.Single(BackendApp.AnalyticsEvents, e => (string?)e["user_id"] == session.UserId);
        // The chat turn points at that session row and names the game taken from the match state.
        Assert.Equal(("chat_turn", (string?)row["id"], "Dota 2"), ((string?)turn["event_name"], (string?)turn["app_session_id"], (string?)turn["game_name"]));
        Assert.NotNull(turn["usage_event_id"]);
    }

    [Fact]
    public async Task Dota2SeenRunningIsReportedAndTheSteamTipPrintedOnce()
    {
        await Shell.SignUpAsync();
        var dota2 = Path.Combine(Directory.CreateTempSubdirectory("dota").FullName, "dota2");
        // A copy of sleep named dota2 keeps a process by that name running for 30 seconds.
        File.Copy("/bin/sleep", dota2);
        using var running = Process.Start(dota2, "30");
        try
        {
            var output = await Shell.RunAsync("quit");
            output += await Shell.RunAsync("quit");

            // Two runs, but the tip line must appear only once across both.
            Assert.Single(output.Split('\n'), l => l.StartsWith("Tip: sync your Steam match history"));
            string other = "dota" + Guid.NewGuid().ToString("N")[..8]; // another account in the same run is reported too
            // A new account signed up while the game still runs gets the tip again.
            Assert.Contains("Tip: sync your Steam", await Shell.RunAsync($"signup {other}@mail.example secret-pass Ann Lee {other}"));
        }
        finally
        {
            // Kills the process even when an assertion fails, so it does not outlive the test.
            running.Kill();
        }
    }
}
