/*
 * Drives the program's command loop end to end on game inputs: HTTP posts to the game feed port, a
 * saved-variables file rewritten mid-run, hero lookups and a running process. Steps mixes typed
 * command lines with async actions, so a post or a file edit lands between two commands. Printed
 * gathers output that handlers on other threads write, and an action can wait on it before the
 * loop reads the next line. RunAsync points the program at the backend and returns all it printed.
 * FreePort picks a loopback port that a test stores in Program.GsiPort before the run opens its
 * listener.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Lanvodex.Tests;

public class GamesTests
{
    /// <summary>Types the lines into the command loop, running the actions between them.</summary>
    private sealed class Steps(object[] steps) : TextReader
    {
        /// <summary>
        /// Index of the next step. Each step is used once, so a reader that has run out keeps
        /// returning null.
        /// </summary>
        private int _next;

        /// <summary>
        /// Awaits any actions, in order, until a string step comes. An action therefore runs after
        /// the loop has handled the line before it and before it gets the next one. For steps
        /// [post, "dota2", post], the first call sends the post and returns "dota2", and the second
        /// sends the other post and returns null.
        /// </summary>
        public override async Task<string?> ReadLineAsync()
        {
            while (_next < steps.Length)
            {
                var step = steps[_next++];
                if (step is string line) return line;
                // Every step that is not a string is cast to Func<Task>. Any other type would
                // throw InvalidCastException from the read.
                await ((Func<Task>)step)();
            }
            // null ends the command loop's input, as the end of a stream would.
            return null;
        }
    }

    /// <summary>Output that events from other threads may write while the test reads it.</summary>
    private sealed class Printed : StringWriter
    {
        /// <summary>
        /// The lock keeps WriteLine calls from event threads from running while the test thread
        /// calls ToString.
        /// </summary>
        public override void WriteLine(string? value) { lock (this) base.WriteLine(value); }
        public override string ToString() { lock (this) return base.ToString(); }

        public async Task WaitForAsync(string text)
        {
            // Polls every 100 ms, at most 100 times (about 10 s). On timeout it returns without
            // throwing, so a missing line shows up later as a failed Contains assertion.
            for (var i = 0; i < 100 && !ToString().Contains(text); i++) await Task.Delay(100);
        }
    }

    /// <summary>
    /// Calls UseBackend before every run, so the program's URLs point at the backend again even if
    /// an earlier test changed them.
    /// </summary>
    private static async Task<string> RunAsync(Printed output, params object[] steps)
    {
        Shell.UseBackend(); // the run's own folder for the match files
        await Program.RunAsync(new Steps(steps), output);
        return output.ToString();
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the OS assign a free loopback port. The listener is stopped at
        // once so the program can bind that port next.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Used in every feed post and as the name of the saved match file checked at the end.
    /// </summary>
    private const string MatchId = "8123456789";
    /// <summary>
    /// Left open after the trailing comma, so each Post appends its own player fields and closes
    /// the object.
    /// </summary>
    private const string Player = "\"player\":{\"accountid\":\"39734272\",\"team_name\":\"radiant\",\"player_slot\":2,\"team_slot\":2,";

    [Fact]
    public async Task Dota2FeedPostsShowEachPhaseAndTheFinishedMatch()
    {
        // Must be set before RunAsync, because the listener opens on this port when the run
        // starts.
        Program.GsiPort = FreePort();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Program.GsiPort}/") };
        // Builds a deferred action: the JSON is put together and sent only when Steps reaches it.
        // map and player are spliced inside their objects. hero adds fields after the hero's id
        // and name, and extra adds top-level keys such as items or events. EnsureSuccessStatusCode
        // turns a non-success reply into an exception thrown from ReadLineAsync.
        Func<Task> Post(string map, string player, string hero, string extra = "") => async () =>
            (await http.PostAsync("", new StringContent(
                $"{{\"provider\":{{\"name\":\"Dota 2\",\"appid\":570}},\"map\":{{\"matchid\":\"{MatchId}\",{map}}}," +
                $"{Player}{player}}},\"hero\":{{\"id\":108,\"name\":\"npc_dota_hero_abyssal_underlord\"{hero}}}{extra}}}"))).EnsureSuccessStatusCode();

        // Order matters. A draft-phase post and the roster record come before the first "dota2".
        // Then a mid-game post, a death post with a kill event, a post with match id "0", and a
        // post-game post each precede a "dota2", except the unkeyed one, which goes straight into
        // the post-game post.
        var output = await RunAsync(new Printed(),
            Post("\"clock_time\":-70,\"game_state\":\"DOTA_GAMERULES_STATE_HERO_SELECTION\"", "\"gold\":600", ""),
            // The draft widget's read: the role, and the enemy in slot 2.
            () => { Dota2MatchState.RecordDraftRoster(MatchId, "Off Lane", [new("Lina", "Mid Lane", 1)], [new("Lion", 2)]); return Task.CompletedTask; },
            "dota2",
            Post("\"clock_time\":312,\"daytime\":true,\"game_state\":\"DOTA_GAMERULES_STATE_GAME_IN_PROGRESS\"",
                "\"kills\":1,\"deaths\":0,\"assists\":2,\"last_hits\":31,\"denies\":4,\"gold\":740,\"gpm\":402,\"xpm\":455",
                ",\"xpos\":-1200,\"level\":6,\"alive\":true,\"health\":820,\"max_health\":1020,\"mana\":300,\"max_mana\":420,\"buyback_cost\":610",
                ",\"items\":{\"slot0\":{\"name\":\"item_phase_boots\"},\"slot1\":{\"name\":\"empty\"},\"teleport0\":{\"name\":\"item_tpscroll\"}}"),
            "dota2",
            Post("\"clock_time\":330,\"game_state\":\"DOTA_GAMERULES_STATE_GAME_IN_PROGRESS\"", "\"kills\":1,\"deaths\":1,\"gold\":540",
                ",\"alive\":false,\"respawn_seconds\":26,\"buyback_cost\":610",
                ",\"events\":[{\"event_type\":\"generic_event\",\"data\":\"{\\\"type\\\":\\\"CHAT_MESSAGE_HERO_KILL\\\",\\\"value\\\":250,\\\"time\\\":329,\\\"playerid1\\\":2,\\\"playerid2\\\":7}\"}]"),
            "dota2",
            // An unkeyed payload between, after which the match's state is made anew.
            () => http.PostAsync("", new StringContent($"{{\"map\":{{\"matchid\":\"0\",\"game_state\":\"DOTA_GAMERULES_STATE_HERO_SELECTION\"}},{Player}\"gold\":600}}}}")),
            Post("\"clock_time\":2400,\"game_state\":\"DOTA_GAMERULES_STATE_POST_GAME\",\"win_team\":\"radiant\"",
                "\"kills\":5,\"deaths\":1,\"assists\":9,\"last_hits\":180,\"gpm\":512,\"xpm\":640", ",\"level\":22,\"alive\":true"),
            "dota2");

        // A clock_time of -70 is still hero selection, shown with the hero as locked in.
        Assert.Contains("Phase: hero selection (draft in progress).\nYour hero: Underlord (locked in).", output);
        Assert.Contains("Draft, from the widget's last read: you're Off Lane on Radiant. Allies: Lina. Enemies: Lion.", output);
        // A clock_time of 312 seconds prints as 5:12 (5×60+12).
        Assert.Contains("Phase: laning stage (clock 5:12, day).\nYou: Underlord, level 6, HP 820/1020", output);
        Assert.Contains("Live from Dota's feed (updated just now): you're Underlord, level 6, 1/0/2, 740 gold (can buy back), items Phase Boots. Alive.", output);
        // The kill event in the feed carries only numeric player ids. The killer's name can only
        // come from the roster recorded by the earlier action.
        Assert.Contains("THE PLAYER IS DEAD (death #1 this game). Respawning in ~26s.\nKilled by: Lion.", output);
        Assert.Contains("Dead — respawn in 26s.", output);
        // win_team radiant matches the player's team_name, so the result is VICTORY. A clock_time
        // of 2400 seconds prints as 40:00.
        Assert.Contains("The match ended: VICTORY - your team (Radiant) won. Duration 40:00.", output);
        Assert.Contains($"Dota 2: match {MatchId} finished as Underlord (Off Lane), won, KDA 5/1/9; ready for the role profile.", output);
        // The 512 GPM and 640 XPM come from the last post. The 40 min is the same 2400-second
        // clock.
        Assert.Contains("Match over: Won as Underlord (Off Lane), 5/1/9, 512 GPM / 640 XPM, 40 min. Saving this match", output);
        // The per-user match folder under ApplicationData. "_no_user" is used when no user id is
        // set.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WingHUD", "chats", UserScope.CurrentUserId ?? "_no_user", "Dota 2", "matches", MatchId + ".json");
        // Polls up to 50×100 ms, because the ended state may reach the file after the run has
        // returned.
        for (var i = 0; i < 50 && !File.ReadAllText(file).Contains("\"MatchState\":\"ended\""); i++) await Task.Delay(100);
        Assert.Contains("\"MatchState\":\"ended\"", File.ReadAllText(file));
    }

    [Fact]
    public async Task ATakenFeedPortLeavesTheRestRunning()
    {
        Program.GsiPort = FreePort();
        // Holding the port first makes the program's feed listener fail to bind.
        var holder = new TcpListener(IPAddress.Loopback, Program.GsiPort);
        holder.Start();
        try
        {
            // A later command still answers, which shows that a failed listener does not end the
            // loop.
            var output = await RunAsync(new Printed(), "heroes am");

            Assert.Contains($"Dota 2 feed: cannot listen on 127.0.0.1:{Program.GsiPort}", output);
            Assert.Contains("Anti-Mage (Agility) aka AM", output);
        }
        finally
        {
            // Stopping in finally frees the port even when an assertion fails.
            holder.Stop();
        }
    }

    [Fact]
    public async Task HeroesFindsByNicknameOrSaysNone()
    {
        // A multi-word query matches a nickname. An unknown word prints a "no hero matches" line
        // rather than failing.
        var output = await Shell.RunAsync("heroes pit lord", "heroes qqq");

        Assert.Contains("Underlord (Strength) aka Pit Lord", output);
        Assert.Contains("no hero matches \"qqq\"", output);
    }

    /// <summary>
    /// One character entry of the Lua saved-variables table, keyed name-realm. It holds a
    /// server-time write stamp and a payload of JSON escaped inside a Lua string. extra is spliced
    /// in after the identity object, inside the payload JSON.
    /// </summary>
    private static string WowCharacter(string name, string cls, long writtenAt, string extra = "") =>
        $"\t[\"{name}-Draenor\"] = {{\n\t\t[\"_version\"] = 4,\n\t\t[\"_writtenAtServerTime\"] = {writtenAt},\n" +
        $"\t\t[\"payload\"] = \"{{\\\"identity\\\":{{\\\"name\\\":\\\"{name}\\\",\\\"realm\\\":\\\"Draenor\\\",\\\"class\\\":\\\"{cls}\\\"," +
        $"\\\"level\\\":80,\\\"spec\\\":\\\"Frost\\\",\\\"itemLevel\\\":612.5}}{extra}}}\",\n\t}},\n";

    [Fact]
    public async Task WowShowsTheNewerCharacterListsTheOtherAndFollowsEdits()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("wow").FullName, "WingHUD.lua");
        // The first character has the larger write stamp (1765700000 against 1765600000), so it is
        // shown as current and the other is listed.
        File.WriteAllText(file, "WingHUDCharacterData = {\n" + WowCharacter("Thrall", "SHAMAN", 1765700000) + WowCharacter("Jaina", "MAGE", 1765600000) + "}\n");
        // Backdating the file by 10 minutes gives the "~10 minute(s) ago" age on the first sync.
        // The rewrite at a later step gets a fresh write time and reads "just now".
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-10));
        var output = new Printed();

        // After setting the file, the run waits for the first sync line before typing "wow", then
        // rewrites the file and waits for the second sync before the last "wow".
        await RunAsync(output,
            $"wow {file} retail",
            () => output.WaitForAsync("WoW: synced Thrall"),
            "wow",
            () =>
            {
                // Raising the second character's stamp to 1765800000, above 1765700000, makes it
                // the newest, so it becomes current and the first one moves to the list.
                File.WriteAllText(file, "WingHUDCharacterData = {\n" + WowCharacter("Thrall", "SHAMAN", 1765700000) + WowCharacter("Jaina", "MAGE", 1765800000) + "}\n");
                return output.WaitForAsync("WoW: synced Jaina");
            },
            "wow");

        var text = output.ToString();
        // Slicing between the two sync lines keeps each group of assertions to the output of one
        // sync.
        var first = text[text.IndexOf("WoW: synced Thrall")..text.IndexOf("WoW: synced Jaina")];
        Assert.Contains("(last synced ~10 minute(s) ago)", first);
        Assert.Contains("Character: Thrall (SHAMAN), level 80\nRealm: Draenor\nCurrent Spec: Frost", first);
        Assert.Contains("Other characters on this account: Jaina (MAGE, level 80, 612.5 ilvl)", first);
        var second = text[text.IndexOf("WoW: synced Jaina")..];
        Assert.Contains("(last synced just now)", second);
        Assert.Contains("Character: Jaina (MAGE), level 80", second);
        Assert.Contains("Other characters on this account: Thrall (SHAMAN, level 80, 612.5 ilvl)", second);
    }

    [Fact]
    public void AJournalLineWithALineBreakKeepsTheCharacter()
    {
        // The journal text carries a newline and quotes that are escaped once for JSON and again
        // for the Lua string. The parser has to undo both layers to give the plain text.
        var file = "WingHUDCharacterData = {\n" +
            WowCharacter("Thrall", "SHAMAN", 1765700000, ",\\\"journal\\\":[{\\\"t\\\":1765699000,\\\"text\\\":\\\"Killed Ragnaros\\\\nLooted a \\\\\\\"staff\\\\\\\"\\\"}]") + "}\n";

        // Takes the file's text and two times. The second item of the result is not used here.
        var (character, _) = WowSavedVariablesParser.ParseAllCharacters(file, DateTime.UtcNow, DateTime.UtcNow);

        // Assert.Single also fails unless exactly one journal entry was parsed.
        Assert.Equal("Killed Ragnaros\nLooted a \"staff\"", Assert.Single(character!.Journal!).Text);
    }

    [Fact]
    public async Task DetectNamesAKnownProgramRunning()
    {
        var discord = Path.Combine(Directory.CreateTempSubdirectory("detect").FullName, "discord");
        // Copies the sleep binary under a name the detector knows, so the running process carries
        // that name.
        File.Copy("/bin/sleep", discord);
        // The 30-second sleep keeps the process alive while detect runs.
        using var running = Process.Start(discord, "30");
        try
        {
            var output = await Shell.RunAsync("detect");

            Assert.Matches("running: .*Discord", output);
        }
        finally
        {
            // Killing in finally ends the process even when the assertion fails.
            running.Kill();
        }
    }
}
