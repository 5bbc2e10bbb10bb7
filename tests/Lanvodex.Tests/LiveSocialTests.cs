/*
 * Runs two signed-in users on the same backend. A works in this process through the social
 * services. B is the built program in a child process that is fed typed lines, and its printed
 * lines are awaited. The flow covers a friend request, presence, a party invite and join, chat
 * text and a picture, a lock and kick, and a rejoin by link. A second test checks why social did
 * not connect and the server's refusals. Until polls A's state, and ProgramProcess.WaitFor scans
 * B's output forward so each line is matched once.
 */
using System.Diagnostics;
using System.Text;
using Lanvodex.Social;
using Lanvodex.Social.Supabase;

namespace Lanvodex.Tests;

public class LiveSocialTests
{
    /// <summary>
    /// A is this process's session on the live classes; B is a second program, run as a user runs
    /// it, against the same stand-in. What B is sent must arrive and print by itself.
    /// </summary>
    [Fact]
    public async Task TwoUsersBefriendPartyChatAndRejoinByLink()
    {
        // Both users share this backend URL, and B receives it through its environment.
        string backend = Shell.UseBackend();
        await using var b = new ProgramProcess(backend);
        // A random name lets repeated runs sign up on the same backend without clashing.
        string bName = "b" + Guid.NewGuid().ToString("N")[..8];
        // All three lines are written at once, and B reads them in order.
        b.Type($"signup {bName}@mail.example secret-pass Bo Player {bName}", "accept-tos", "social");
        // The friend code is the line's last 9 characters, as in "ABCD-EFGH" (4+1+4).
        string bCode = (await b.WaitFor("your friend code is "))[^9..];
        // B's session file must appear under its own XDG_CONFIG_HOME, so its state is separate
        // from A's.
        Assert.True(File.Exists(Path.Combine(b.Settings, "Lanvodex", "session.json")), "a new settings folder is made, not the current one");

        var aSession = await Shell.SignUpAsync();
        Assert.True((await ConsentGateClient.AcceptAsync(AppIdentity.Lanvodex)).Success);
        // A needs the consent accepted before the live backend can start for its user id.
        var start = await SupabaseSocialBackend.StartAsync(Guid.Parse(aSession.UserId), null);
        using var aBackend = start.Backend;
        var a = aBackend.Services;
        string aName = a.Friends.Me.DisplayName;
        // The game set here is what B's presence line reports for A.
        await a.Presence.SetMineAsync("dota2");

        Assert.True((await a.Friends.SendRequestAsync(bCode)).Ok);
        await b.WaitFor($"friends: {aName} asks to be friends");
        b.Type($"accept {aName}");
        await b.WaitFor($"presence: {aName} is online, in dota2");
        await Until(() => a.Friends.Friends.Count == 1);
        var bId = a.Friends.Friends[0].UserId;
        await Until(() => a.Presence.Get(bId).Online);
        b.Type("offline on");
        await Until(() => !a.Presence.Get(bId).Online);
        b.Type("offline off");
        // Presence returns as soon as offline mode is turned off, without waiting for the next
        // heartbeat.
        await Until(() => a.Presence.Get(bId).Online); // at once, not at the next heartbeat

        // With no game set, the invite line B prints reads "party of 1 (party join" with no game
        // named.
        await a.Presence.SetMineAsync(null);
        Assert.True((await a.Party.CreateAsync()).Ok);
        Assert.True((await a.Party.InviteAsync(bId)).Ok);
        string invite = await b.WaitFor($"party invite: {aName} invites you to a party of 1 (party join");
        // The code is taken after "party join " (11 characters) up to the next comma. So "(party
        // join X1, expires …" gives "X1".
        string code = invite[(invite.IndexOf("party join ") + 11)..invite.IndexOf(',', invite.IndexOf("party join "))];
        b.Type("party join " + code);
        await b.WaitFor("party: joined, 2 members");
        await Until(() => a.Party.Current?.Members.Count == 2);
        b.Type("party kick " + aName);
        // B is not the owner, so its kick is refused.
        await b.WaitFor("party kick: NotOwner");

        b.Type("say hello from b");
        // The message must reach A with B's user id as author.
        await Until(() => a.Chat.Messages.Any(m => m.Text == "hello from b" && m.AuthorId == bId));
        Assert.True((await a.Chat.SendAsync("hi b")).Ok);
        await b.WaitFor($"[party] {aName}: hi b");
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4, 5, 0xFF, 0xD9];
        Assert.True((await a.Chat.SendImageAsync("look", new PartyImageUpload(jpeg, "image/jpeg", 2, 2, PartyCaptureType.Screenshot))).Ok);
        // The picture arrives as a chat line carrying its type, size and caption.
        await b.WaitFor($"[party] {aName} sends a picture (image/jpeg, 2x2) look");
        b.Type("picture");
        string saved = await b.WaitFor($"picture: {aName}'s picture, 11 bytes, saved to ");
        // The saved file's path follows "saved to " (9 characters). Its bytes must equal those A
        // sent.
        Assert.Equal(jpeg, await File.ReadAllBytesAsync(saved[(saved.IndexOf("saved to ") + 9)..]));

        Assert.True((await a.Party.LockAsync(true)).Ok);
        Assert.True((await a.Party.KickAsync(bId)).Ok);
        await b.WaitFor("party ended: you were kicked");
        b.Type("party join " + code);
        // A locked party refuses a join by code.
        await b.WaitFor("party join: PartyLocked");
        var link = await a.Party.InviteLinkAsync();
        b.Type("redeem " + link.Value!.Url);
        // The invite link still admits B while the party is locked.
        await b.WaitFor("redeem: JoinedParty");
        await Until(() => a.Party.Current?.Members.Count == 2);

        b.Type("quit");
        // Quitting B drops it from the party and from presence.
        await Until(() => a.Party.Current?.Members.Count == 1 && !a.Presence.Get(bId).Online);
        await aBackend.SignOffAsync();
    }

    [Fact]
    public async Task SocialSaysWhyItDidNotConnectAndTheServerRefusesWhatItsRulesForbid()
    {
        // With no stored session, social stops before connecting.
        AuthStore.Set(null);
        Assert.Contains("social: sign in first", await Shell.RunAsync("social"));
        await Shell.SignUpAsync();
        Assert.Contains("social: this account is not enabled for Lanvodex Social", await Shell.RunAsync("social"));
        // Port 9 on loopback is an unreachable URL, which gives the Network error. The finally
        // block puts the backend URL back for later tests.
        Assert.True((await ConsentGateClient.AcceptAsync(AppIdentity.Lanvodex)).Success);
        SupabaseAuthClient.SupabaseUrl = "http://127.0.0.1:9";
        var unreachable = new StringWriter();
        try { await Program.RunAsync(new StringReader("social\n"), unreachable); }
        finally { Shell.UseBackend(); }
        Assert.Contains("social: could not connect (Network)", unreachable.ToString());

        // "2345-6789" is well formed but names nobody, so the result is NotFound. A second create
        // fails because the user is already in a party. The join code and link name no party.
        string output = await Shell.RunAsync("social", "add 2345-6789", "party create", "party create",
            "party join 23456789", "redeem https://party-links.example/p/23456789");

        Assert.Contains("social: connected as ", output);
        Assert.Contains("add: NotFound", output);
        Assert.Contains("party create: AlreadyInParty", output);
        Assert.Contains("party join: InviteInvalid", output);
        Assert.Contains("redeem: Invalid", output);
    }

    private static async Task Until(Func<bool> done)
    {
        // Checks every 50 ms for up to 15 s, then throws.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); !done(); await Task.Delay(50))
            if (DateTime.UtcNow > deadline) throw new TimeoutException("the state never came");
    }

    /// <summary>The program in a process of its own, with its own settings folder: lines typed in, lines printed out.</summary>
    private sealed class ProgramProcess : IAsyncDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new();
        /// <summary>
        /// Offset in the output where the next search starts. Text printed before it can't match
        /// again.
        /// </summary>
        private int _read;

        /// <summary>The settings folder, which does not exist until the program makes it.</summary>
        public string Settings { get; } = Path.Combine(Path.GetTempPath(), "lanvodex-b-" + Guid.NewGuid().ToString("N"));

        public ProgramProcess(string backend)
        {
            // Runs the built program with dotnet, with stdin and stdout redirected.
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Lanvodex.dll")}\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            };
            start.Environment["LANVODEX_SUPABASE_URL"] = backend;
            // Points B's settings at a folder of its own, so its session does not touch this
            // process's files.
            start.Environment["XDG_CONFIG_HOME"] = Settings;
            _process = Process.Start(start)!;
            // Lines arrive on another thread, hence the lock around the buffer.
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
        }

        public void Type(params string[] lines)
        {
            foreach (var line in lines) _process.StandardInput.WriteLine(line);
        }

        /// <summary>The next printed line holding the text, waiting up to 15 seconds for it.</summary>
        public async Task<string> WaitFor(string text)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < deadline; await Task.Delay(50))
                lock (_output)
                {
                    string all = _output.ToString();
                    // Searches only from _read onward, so repeated waits walk forward through the
                    // output.
                    int at = all.IndexOf(text, _read, StringComparison.Ordinal);
                    if (at < 0) continue;
                    int end = all.IndexOf('\n', at);
                    // Moves _read to the end of the matched line. For "ab\nxy hit\nz" and the text
                    // "hit", the result is "xy hit" and _read stops at the second newline.
                    _read = end < 0 ? all.Length : end;
                    return all[(all.LastIndexOf('\n', at) + 1).._read].TrimEnd('\r');
                }
            // On timeout the message carries everything B printed.
            lock (_output) throw new TimeoutException($"B never printed \"{text}\"; it printed:\n{_output}");
        }

        public async ValueTask DisposeAsync()
        {
            // Writing quit throws IOException if B has already exited, which is ignored.
            try { Type("quit"); } catch (IOException) { }
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // B gets 15 s to exit after quit, and is killed if it doesn't.
            try { await _process.WaitForExitAsync(wait.Token); }
            catch (OperationCanceledException) { _process.Kill(); }
            _process.Dispose();
        }
    }
}
