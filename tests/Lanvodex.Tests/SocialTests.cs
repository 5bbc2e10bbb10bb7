/*
 * Covers friends, parties, chat and the party call on the local backend, typed as a user would
 * through Type. Typist feeds lines to the command loop: "~" lines wait for printed text, and
 * functions build a line from the output so far. Output is the same writer the loop prints to, so
 * Typist reads what the loop printed. The remaining tests call the code, invite and voice-gate
 * rules directly.
 */
using System.Text;
using System.Text.RegularExpressions;
using Lanvodex.Social;

namespace Lanvodex.Tests;

/// <summary>Friends, parties, party chat and the party call on the local backend, typed as a user does.</summary>
public class SocialTests
{
    [Fact]
    public async Task SeededFriendsAddByCodeAndAcceptARequest()
    {
        var session = await Shell.SignUpAsync();

        // "accept Zeiis" takes a seeded request. The "~" line waits until the local backend
        // reports the friendship with Noa before friends is listed.
        string output = await Type("social local", "add nonsense", "add ABCD-EFGH", "accept Zeiis",
            "~Noa is now your friend", "friends");

        // The display name shown is the local part of the signup email.
        Assert.Contains($"as {session.Email.Split('@')[0]};", output);
        Assert.Contains("Mika: online, in Dota 2", output);
        Assert.Contains("request from Zeiis (via Steam)", output);
        Assert.Contains("add: CodeInvalid", output);
        Assert.Contains("friends: Zeiis is now your friend", output);
        Assert.Contains("Noa: online", output);
        Assert.Contains("Zeiis: online", output);
    }

    [Fact]
    public async Task PartyInviteChatLockKickLeaveAndJoinByLink()
    {
        // A message one character over PartyMessageMaxLength is refused. The function line builds
        // a join from the link that "party link" printed earlier.
        string output = await Type("social local", "party create", "party invite Steve", "~Steve joined",
            "say hello team", "say " + new string('x', SocialLimits.PartyMessageMaxLength + 1),
            "party lock", "party kick Steve", "party unlock", "party invite Mika", "~Mika joined",
            "party link", "party leave",
            (string typed) => "party join " + Regex.Match(typed, @"https://\S+/p/\w+").Value,
            "party kick Mika");

        Assert.Contains("party: created", output);
        Assert.Matches(@"\[party\] .+: hello team", output);
        Assert.Contains("say: MessageTooLong", output);
        Assert.Contains("locked the party", output);
        Assert.Contains("[party] Steve was kicked", output);
        Assert.Contains("party ended: you left", output);
        Assert.Contains("party: joined, 2 members", output);
        Assert.Contains("party kick: NotOwner", output);
    }

    [Fact]
    public async Task VoiceJoinsWithASecondMemberAndLeavesWhenAlone()
    {
        // The call starts once a second member joins, and the kick leaves the owner alone, so it
        // leaves the call.
        string output = await Type("social local", "party create", "party invite Steve", "~voice: Connected",
            "party kick Steve", "~voice: left the call (alone)");

        Assert.Contains("voice: 1 other(s) in the call", output);
        // Searching only after the kick line shows that the disconnect follows the kick.
        Assert.Contains("voice: Disconnected", output[output.IndexOf("party: kicked Steve")..]);
    }

    [Fact]
    public void LeavingThePartyLeavesItsCall()
    {
        var gate = new PartyVoiceGate();
        var now = DateTime.UtcNow;
        // Setting a party makes the gate ask to join its call.
        Assert.True(gate.SetParty(Guid.NewGuid(), 1, now).JoinCall);
        gate.Connected(now);

        // Setting no party after Connected gives "left" as the reason to leave the call.
        Assert.Equal("left", gate.SetParty(null, 0, now).LeaveReason);
    }

    [Fact]
    public async Task LocalScenariosPlayAnInviteAndAKick()
    {
        // The join code is read from the invite line printed by "local invite".
        string output = await Type("social local", "local invite",
            (string typed) => "party join " + Regex.Match(typed, @"party join (\w+),").Groups[1].Value,
            "local text gg", "local kick-me");

        Assert.Matches(@"invites you to a party of \d+ in \w.* \(party join \w+, expires \S+ \d", output);
        Assert.Contains("party: joined, 3 members", output);
        Assert.Matches(@"\[party\] \w+: gg", output);
        Assert.Contains("party ended: you were kicked", output);
    }

    [Fact]
    public void FriendAndPartyCodesReadAsTyped()
    {
        // Lowercase letters and a space read as a valid code. Format puts the code in upper case
        // with one hyphen.
        Assert.True(FriendCode.IsFriendCode("abcd efgh"));
        Assert.Equal("ABCD-EFGH", FriendCode.Format(" abcd efgh"));
        Assert.Equal(FriendCode.Normalize("ABCD-EFGH"), FriendCode.Normalize("abcdefgh"));
        // A 0 makes the code invalid, and so does a 3+4 grouping.
        Assert.False(FriendCode.IsFriendCode("ABCD-EFG0"));
        Assert.False(FriendCode.IsFriendCode("ABC-DEFG"));
        Assert.True(FriendCode.IsFriendCode(FriendCode.NewFriendCode()));

        var party = FriendCode.NewPartyCode();
        // The code is found in a lowercase invite link with a query string and is returned in the
        // generated case.
        Assert.Equal(party, FriendCode.ExtractPartyCode(SocialLimits.InviteLinkBase + party.ToLowerInvariant() + "?from=chat"));
        Assert.Equal(party, FriendCode.ExtractPartyCode(" " + party));
        // A link with no code, or null, gives null.
        Assert.Null(FriendCode.ExtractPartyCode("https://party-links.example/p/"));
        Assert.Null(FriendCode.ExtractPartyCode(null));
    }

    [Fact]
    public void EmailInvitesCheckTheAddress()
    {
        // Surrounding spaces are allowed. A missing dot in the domain, a double @ or an inner
        // space is rejected.
        Assert.True(FriendInvite.LooksLikeEmail(" ana@mail.example "));
        Assert.False(FriendInvite.LooksLikeEmail("ana@mail"));
        Assert.False(FriendInvite.LooksLikeEmail("ana@@mail.example"));
        Assert.False(FriendInvite.LooksLikeEmail("an a@mail.example"));
        // Comparison ignores case and trailing spaces.
        Assert.True(FriendInvite.SameAddress("Ana@Mail.example ", "ana@mail.example"));
    }

    /// <summary>Types the lines into the command loop one by one and returns all it printed. A line
    /// "~text" waits (at most 90 s) until text is printed after the last wait's match; a function
    /// makes the line from what was printed so far.</summary>
    private static async Task<string> Type(params object[] lines)
    {
        var output = new Output();
        // The same Output is the loop's writer and the Typist's view of what was printed.
        await Program.RunAsync(new Typist(lines, output), output);
        return output.ToString();
    }

    private sealed class Output : TextWriter
    {
        private readonly StringBuilder _text = new();
        public override Encoding Encoding => Encoding.UTF8;
        /// <summary>
        /// Only Write(char) is overridden. TextWriter's other writes end up here, so the lock
        /// covers every write.
        /// </summary>
        public override void Write(char value) { lock (_text) _text.Append(value); }
        public override string ToString() { lock (_text) return _text.ToString(); }
    }

    private sealed class Typist(object[] lines, Output output) : TextReader
    {
        /// <summary>
        /// _next is the index of the next line. _seen is the output offset just past the last "~"
        /// match.
        /// </summary>
        private int _next, _seen;

        public override async Task<string?> ReadLineAsync()
        {
            while (_next < lines.Length)
            {
                var line = lines[_next++];
                // A function line gets all output so far and returns the line to type.
                if (line is Func<string, string> make) return make(output.ToString());
                // Any line other than a non-empty string starting with "~" is returned as typed,
                // an empty string included.
                if (line is not string { Length: > 0 } text || text[0] != '~') return (string)line;
                var deadline = DateTime.UtcNow.AddSeconds(90);
                int at;
                // The search starts at _seen, so text printed before the previous wait's match
                // can't satisfy this one.
                while ((at = output.ToString().IndexOf(text[1..], _seen, StringComparison.Ordinal)) < 0)
                {
                    if (DateTime.UtcNow > deadline) throw new TimeoutException($"\"{text[1..]}\" was not printed:\n{output}");
                    await Task.Delay(50);
                }
                // Moves past the match. For "~Steve joined" found at 100, _seen becomes
                // 100+13-1=112, the end of "Steve joined".
                _seen = at + text.Length - 1;
            }
            // null after the last line ends the command loop.
            return null;
        }
    }
}
