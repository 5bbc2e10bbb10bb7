/*
 * Adds the chat commands plus the steps that run at start and stop. Each ask goes through
 * AskTurnAsync. It first runs WatchAppAsync, reads the live game, and sends the last twelve chat
 * messages with the memory note. It streams the reply through Streamer and EndStream, then records
 * the exchange, compacts memory and reports analytics. Static state is shared across turns: the
 * chat window, chat session id, research offers and app-session fields. The app-session user, id
 * and heartbeat time change only under AppSessionGate. A loop started at launch calls
 * WatchAppAsync every five seconds until stop cancels it.
 */
using System.Diagnostics;
using System.Text;

namespace Lanvodex;

/// <summary>
/// The chat area: <c>ask</c> with the live game context and the player's memory, the Dota 2 draft
/// and in-game reads, the memory and shared-link commands, the app session's analytics and the
/// Dota 2 flags.
/// </summary>
public static partial class Program
{
    private static readonly OpenAiChatClient ChatClient = new();
    /// <summary>
    /// Gains two entries per completed ask. Only the last ChatWindowSize (12) entries, six
    /// exchanges, go with a request.
    /// </summary>
    private static readonly List<ChatMessage> ChatWindow = new();
    /// <summary>
    /// GistChars caps the length of the reply text that is recorded into the profile.
    /// </summary>
    private const int ChatWindowSize = 12, GistChars = 240;
    /// <summary>
    /// Lets only one caller at a time run WatchAppAsync's session part or EndAppSessionAsync. This
    /// way the five-second loop and an ask never start, beat or end a session together.
    /// </summary>
    private static readonly SemaphoreSlim AppSessionGate = new(1, 1);
    private const string SteamSyncTip = "Tip: sync your Steam match history so draft advice counts the games you played before.";

    private static string _depth = "normal";
    /// <summary>
    /// _acceptedOfferId is set when a reply accepts an offer. The next ask sends it and clears it.
    /// </summary>
    private static string? _chatSessionId, _acceptedOfferId;
    private static ResearchOffer? _openOffer;
    /// <summary>
    /// _appSessionId and _lastHeartbeatUtc only mean something while _appSessionUser is non-null.
    /// </summary>
    private static Guid _appSessionId;
    private static string? _appSessionUser;
    private static DateTime _lastHeartbeatUtc;
    /// <summary>
    /// Becomes true only after a successful detection report, so a failed report is tried again on
    /// the next watch.
    /// </summary>
    private static bool _dota2Reported;
    private static CancellationTokenSource? _chatWatch;

    /// <summary>How often a running app session sends its heartbeat.</summary>
    private static readonly TimeSpan HeartbeatEvery = TimeSpan.FromSeconds(60);

    /// <summary>What the live game gives a turn: the game, the general context (the WoW character,
    /// the software running), the live Dota 2 block and the WoW sections the question asks about.</summary>
    private sealed record LiveGame(string? Game, string? Context, string? Live, Dictionary<string, string>? Wow, Dota2Snapshot? Dota);

    static partial void AddChatCommands()
    {
        ProfileStore.MigrateIfNeeded();
        OnStart(async () =>
        {
            // Each run starts a new chat, and reports Dota 2 again when it first sees it.
            ChatWindow.Clear();
            _chatSessionId = _acceptedOfferId = null;
            _openOffer = null;
            _dota2Reported = false;
            _chatWatch = new CancellationTokenSource();
            // The first watch is awaited before the loop starts; the loop's task itself is not
            // awaited.
            await WatchAppAsync();
            _ = WatchAppLoopAsync(_chatWatch.Token);
        });
        OnStop(async () =>
        {
            // Cancelling ends the loop at its next wait. A watch already inside the gate finishes
            // before the session end runs.
            _chatWatch?.Cancel();
            await EndAppSessionAsync("quit");
        });

        Add("ask", "ask <text>: asks the assistant, with the live game and your memory", async rest =>
        {
            if (rest.Length == 0) { Say("usage: ask <text>"); return; }
            await AskTurnAsync(rest);
        });

        Add("depth", "depth [normal|deep|thorough]: how deep each ask goes", rest =>
        {
            // The stored depth stays until this command changes it, and every ask sends it.
            if (rest.Length > 0) _depth = DepthLabels.Normalize(rest.ToLowerInvariant());
            foreach (var stop in DepthLabels.Stops)
            {
                var labels = DepthLabels.Defaults.For(stop);
                // Shows a range from the minimum to UsageX (or the minimum twice when UsageX is
                // null). Without a minimum it shows UsageX alone, or 1 when that is null.
                string usage = labels.UsageMinX is { } min
                    ? $"{DepthLabels.FormatX(min)}-{DepthLabels.FormatX(labels.UsageX ?? min)}x"
                    : $"{DepthLabels.FormatX(labels.UsageX ?? 1)}x";
                // Prefixes the depth in effect with "* "; the other stops are indented to match.
                Say($"{(stop == _depth ? "* " : "  ")}{stop}: {usage} usage, first words in ~{DepthLabels.FormatSeconds(labels.FirstWordS ?? 0)}s, ~{labels.TypicalChars} characters");
            }
            return Task.CompletedTask;
        });

        Add("picks", "picks <image file> <nickname>: reads a Dota 2 draft screenshot and suggests picks", async rest =>
        {
            // The last word is the nickname. All words before it are joined back with single
            // spaces to form the image path.
            var words = Words(rest);
            if (words.Length < 2) { Say("usage: picks <image file> <nickname>"); return; }
            // One snapshot feeds the hero, position, team, slot and rendered context, so they all
            // describe the same moment.
            var dota = Dota2MatchState.Snapshot();
            var shown = new StringBuilder();
            var reply = await ChatClient.AskDota2PicksAsync(AppIdentity.Lanvodex, ChatWindow.TakeLast(ChatWindowSize).ToList(),
                Convert.ToBase64String(await File.ReadAllBytesAsync(string.Join(' ', words[..^1]))), words[^1],
                contextNote: MemoryNote("Dota 2"), chatSessionId: _chatSessionId, gsiOwnHero: dota?.HeroName,
                dotaPosition: Dota2MatchState.RoleToPosition(dota?.MyRole), gsiTeam: dota?.OwnTeamName, gsiTeamSlot: dota?.OwnTeamSlot,
                liveGameContext: Dota2ContextRenderer.Render(dota, DateTime.UtcNow), onPartialText: Streamer(shown));
            EndStream(shown, reply.Text);
            PrintSlots(reply);
            if (reply.Detection is not { Count: > 0 } slots) return;
            var mine = slots.FirstOrDefault(s => s.IsMine);
            // The player's side comes from the slot marked as theirs, or else from the live feed's
            // team name.
            string? side = mine?.Side ?? dota?.OwnTeamName;
            // Records only confirmed, named slots that are not the player's. Those on the player's
            // side become allies and the rest become enemies. With no known side, every slot that
            // has a side lands among the enemies.
            var read = slots.Where(s => !s.IsMine && s.Status == "CONFIRMED" && s.EntityName != null).ToList();
            // Falls back to "0" as the match id when no live snapshot exists.
            Dota2MatchState.RecordDraftRoster(dota?.MatchId ?? "0", mine?.Role,
                read.Where(s => s.Side == side).Select(s => new Dota2AllyEntry(s.EntityName, s.Role, s.SlotIndex)).ToList(),
                read.Where(s => s.Side != side).Select(s => new Dota2EnemyEntry(s.EntityName, s.SlotIndex)).ToList());
        });

        Add("ingame", "ingame <image file>: reads a Dota 2 in-game screenshot", async rest =>
        {
            if (rest.Length == 0) { Say("usage: ingame <image file>"); return; }
            var dota = Dota2MatchState.Snapshot();
            var shown = new StringBuilder();
            var reply = await ChatClient.AskDota2InGameAsync(AppIdentity.Lanvodex, ChatWindow.TakeLast(ChatWindowSize).ToList(),
                Convert.ToBase64String(await File.ReadAllBytesAsync(rest)), contextNote: MemoryNote("Dota 2"),
                gsiOwnHero: dota?.HeroName, dotaPosition: Dota2MatchState.RoleToPosition(dota?.MyRole), gsiTeam: dota?.OwnTeamName,
                gsiTeamSlot: dota?.OwnTeamSlot, liveGameContext: Dota2ContextRenderer.Render(dota, DateTime.UtcNow), onPartialText: Streamer(shown));
            EndStream(shown, reply.Text);
            PrintSlots(reply);
        });

        Add("warm", "warm <player id>: warms the Dota 2 profile of a player id", async rest =>
        {
            if (rest.Length == 0) { Say("usage: warm <player id>"); return; }
            Say(await ChatClient.WarmDota2StratzProfileAsync(AppIdentity.Lanvodex, rest) is { } nickname
                ? $"profile warmed: {nickname}" : "no profile for that player id (or not signed in)");
        });

        Add("memory", "memory [game] | memory forget <game> | memory clear | memory forget-session: what the assistant remembers of you", async rest =>
        {
            var words = Words(rest);
            switch (words.FirstOrDefault()?.ToLowerInvariant())
            {
                case "forget" when words.Length > 1:
                    ProfileStore.DeletePerGameProfile(string.Join(' ', words[1..]));
                    Say($"forgot your {string.Join(' ', words[1..])} memory");
                    break;
                case "clear":
                    // The local profiles are cleared first, whatever the server replies.
                    ProfileStore.ClearAll();
                    Say(await PlayerMemoryClient.ClearAllAsync(AppIdentity.Lanvodex)
                        ? "memory cleared, here and on the server" : "memory cleared here; the server's was not cleared (signed out or unreachable)");
                    break;
                case "forget-session":
                    Say(_chatSessionId == null ? "no chat session yet"
                        : await PlayerMemoryClient.DeleteSessionFactsAsync(_chatSessionId, AppIdentity.Lanvodex)
                            ? "forgot what this chat session taught the server" : "could not forget this session (signed out or unreachable)");
                    break;
                default:
                    // Any first word other than the keywords makes the whole rest of the line a
                    // game name; an empty rest shows the general profile.
                    string profile = rest.Length == 0 ? ProfileStore.GetGeneralProfile() : ProfileStore.GetPerGameProfile(rest);
                    Say(profile.Length > 0 ? profile.TrimEnd() : "(nothing remembered yet)");
                    break;
            }
        });

        Add("links", "links | links forget <id> | links refresh <id>: the pages you shared that the assistant remembers", async rest =>
        {
            var words = Words(rest);
            // forget and refresh need exactly two words. Zero words lists the links, and any other
            // shape prints the usage.
            if (words.Length == 2 && words[0].Equals("forget", StringComparison.OrdinalIgnoreCase))
                Say(await PlayerMemoryClient.ForgetLinkAsync(words[1], AppIdentity.Lanvodex) ? $"forgot link {words[1]}" : $"link {words[1]} was not forgotten");
            else if (words.Length == 2 && words[0].Equals("refresh", StringComparison.OrdinalIgnoreCase))
            {
                var (ok, reason) = await PlayerMemoryClient.RefreshLinkAsync(words[1], AppIdentity.Lanvodex);
                Say(ok ? $"refreshed link {words[1]}" : $"link {words[1]} was not refreshed: {reason ?? "signed out or unreachable"}");
            }
            else if (words.Length == 0)
            {
                var links = await PlayerMemoryClient.ListLinksAsync(AppIdentity.Lanvodex);
                if (links.Count == 0) Say("no shared links");
                foreach (var link in links)
                    Say($"{link.LinkId}  {link.Site}{(link.Game != null ? $" ({link.Game})" : "")}  {link.Url}  as of {link.AsOf:yyyy-MM-dd HH:mm}: {string.Join("; ", link.Facts)}");
            }
            else Say("usage: links | links forget <id> | links refresh <id>");
        });
    }

    /// <summary>One turn of <c>ask</c> (also a voice turn's question): asks with the live game and the memory, prints and speaks the reply.</summary>
    private static async Task AskTurnAsync(string rest)
    {
        // Runs first, so a change of user clears the chat window before it is sent with this ask.
        await WatchAppAsync();
        var live = ReadLiveGame(rest);
        // The open offer and the accepted id are read and cleared before the request, so each goes
        // with this ask only. An offer in the reply sets _openOffer again.
        var offer = _openOffer;
        string? accepted = _acceptedOfferId;
        _openOffer = null;
        _acceptedOfferId = null;
        var shown = new StringBuilder();
        // Late frames may arrive while the reply is still printing: they print after it.
        var printed = new TaskCompletionSource();
        // Each Late line waits on printed, which is completed right after EndStream. Lines
        // arriving before then print after the reply, and later ones print without waiting.
        void Late(string line) => printed.Task.ContinueWith(_ => Say(line));
        // The timer keeps running through speaking, recording and compaction, so the reported time
        // covers the whole turn.
        var clock = Stopwatch.StartNew();
        var reply = await ChatClient.AskAsync(AppIdentity.Lanvodex, ChatWindow.TakeLast(ChatWindowSize).ToList(), rest,
            null, null, live.Context,
            contextNote: MemoryNote(live.Game),
            onPartialText: Streamer(shown),
            chatGameName: live.Game,
            replyLanguage: ReplyLanguage,
            liveGameContext: live.Live,
            currentMatchId: live.Dota?.MatchId,
            ownRole: live.Dota?.MyRole,
            ownRoleSource: live.Dota?.MyRoleSource,
            onSignals: signals => Late("signals: " + signals.Signals.GetRawText()),
            wowSections: live.Wow,
            researchOffers: true,
            rememberedLine: true,
            pendingResearchOfferId: offer?.OfferId,
            researchOfferId: accepted,
            onResearchOffer: o =>
            {
                // A null offer is ignored and leaves no offer open.
                if (o == null) return;
                _openOffer = o;
                Late($"research offer ({o.Kind}{(o.Capped ? ", capped" : "")}): {o.Topic} (answer yes in your next ask to accept)");
            },
            depth: _depth);
        EndStream(shown, reply.Text);
        printed.SetResult();
        if (reply.SessionLimitReached) Say("You have reached this session's limit; try again later.");
        // An error or limit reply is printed but not spoken. It is not added to the window or the
        // profile, and it sends no analytics.
        if (reply.IsError || reply.SessionLimitReached || reply.LimitKind != null) return;
        await SpeakReplyAsync(reply.Text);

        // Keeps the previous chat session id when the reply carries none.
        _chatSessionId = reply.SessionId ?? _chatSessionId;
        ChatWindow.Add(new ChatMessage { Role = "user", Text = rest, MatchId = live.Dota?.MatchId });
        ChatWindow.Add(new ChatMessage { Role = "assistant", Text = reply.Text, MatchId = live.Dota?.MatchId });
        if (reply.MatchFacts is { } facts)
        {
            // An empty match id skips the facts, but a role for the next match is still recorded.
            if (facts.MatchId.Length > 0) Dota2MatchState.RecordMatchFacts(facts.MatchId, facts.StatedRole, facts.Radiant, facts.Dire);
            if (facts.NextMatchRole != null) Dota2MatchState.RecordRoleForNextMatch(facts.NextMatchRole);
        }
        if (reply.Remembered is { } r) Say($"remembered: {r.Line} ({r.FactCount} facts from {r.Site}; links lists them)");
        if (reply.OfferReply == "accept" && reply.OfferId != null)
        {
            _acceptedOfferId = reply.OfferId;
            Say("research accepted: it goes with your next ask");
        }

        // The reply's line endings become spaces, and its words are joined with single spaces and
        // cut by ReplyGist.Truncate to GistChars (240). Both game arguments are the live game
        // name, or empty when there is none.
        ProfileStore.RecordExchange(live.Game ?? "", live.Game ?? "", rest, ReplyGist.Truncate(string.Join(' ', Words(reply.Text.ReplaceLineEndings(" "))), GistChars), _chatSessionId);
        // Runs after the exchange is recorded, so a compaction can include it.
        await CompactMemoryAsync(live.Game);
        await AnalyticsClient.TrackAsync("chat_turn", _appSessionId, reply.SessionId, reply.UsageEventId, "ask", live.Game,
            (int)clock.ElapsedMilliseconds, new { depth = _depth, inputTokens = reply.InputTokens, outputTokens = reply.OutputTokens });
    }

    /// <summary>The live game for a turn: Dota 2 while its feed is current (the blocks <c>dota2</c>
    /// prints), else a current WoW character with the sections the question asks about; and the
    /// known software running now.</summary>
    private static LiveGame ReadLiveGame(string text)
    {
        var now = DateTime.UtcNow;
        var dota = Dota2MatchState.Snapshot();
        // Dota counts as live when the renderer returns a block for the snapshot. That block is
        // not kept here; Dota2Context(now) supplies the live text.
        bool dotaLive = Dota2ContextRenderer.Render(dota, now) != null;
        string? game = dotaLive ? "Dota 2" : null;
        var context = new List<string>();
        Dictionary<string, string>? wow = null;
        foreach (var flavor in WowGames.All)
        {
            // Stops once a game is set, so a live Dota 2 feed wins over WoW and only the first WoW
            // flavor with a block is used.
            if (game != null) break;
            var snap = WowCharacterState.Snapshot(flavor);
            // Rendering with no sections gives only the general character block; the sections are
            // chosen below.
            string? block = WowContextRenderer.Render(snap!, WowCharacterState.Alts(flavor), WowContextTriggers.WowSections.None, now, WowGames.GameName(flavor));
            if (block == null) continue;
            game = WowGames.GameName(flavor);
            context.Add(block);
            // The wanted sections come from the question plus the last two user messages in the
            // window.
            var wanted = WowContextTriggers.DetectSections(text, ChatWindow.Where(m => m.Role == "user").TakeLast(2).Select(m => m.Text));
            // Keeps a rendered section only when its key, parsed case-insensitively as a section
            // flag, is set in wanted.
            wow = WowContextRenderer.RenderSections(snap!, now)
                .Where(s => wanted.HasFlag(Enum.Parse<WowContextTriggers.WowSections>(s.Key, ignoreCase: true)))
                .ToDictionary(s => s.Key, s => s.Value);
        }
        // The running software is added whatever the game, Dota included.
        if (RunningSoftware() is { Count: > 0 } running)
            context.Add("Software running now: " + string.Join(", ", running) + ".");
        // The context is null when nothing was gathered, and the Dota snapshot is passed only
        // while its feed is live.
        return new LiveGame(game, context.Count > 0 ? string.Join("\n\n", context) : null,
            dotaLive ? Dota2Context(now) : null, wow, dotaLive ? dota : null);
    }

    /// <summary>The player's memory sent as the context note: the general profile and the game's own.</summary>
    private static string MemoryNote(string? game) =>
        string.Join("\n\n", new[] { ProfileStore.GetGeneralProfile(), game == null ? "" : ProfileStore.GetPerGameProfile(game) }
            .Select(p => p.Trim()).Where(p => p.Length > 0));

    /// <summary>Condenses a profile the store says is due, and stores the summary in its place.</summary>
    private static async Task CompactMemoryAsync(string? game)
    {
        // The per-game profile is checked before the general one. An empty summary leaves the
        // profile as it was.
        if (game != null && ProfileStore.ShouldCompactPerGame(game))
        {
            var summary = await ChatClient.SummarizeAsync(ProfileStore.GetCompactablePerGameBody(game), summaryType: "game", gameKey: game, chatSessionId: _chatSessionId);
            if (summary.Text.Length > 0) ProfileStore.ReplacePerGameProfile(game, summary.Text);
        }
        if (ProfileStore.ShouldCompactGeneral())
        {
            var summary = await ChatClient.SummarizeAsync(ProfileStore.GetCompactableGeneralBody(), summaryType: "general", chatSessionId: _chatSessionId);
            if (summary.Text.Length > 0) ProfileStore.ReplaceGeneralProfile(summary.Text);
        }
    }

    /// <summary>Prints what a streamed reply added since the last call.</summary>
    private static Action<string> Streamer(StringBuilder shown) => text =>
    {
        lock (OutGate)
        {
            // The callback receives the whole reply so far, and only the part past what was shown
            // is written. For example, shown "Hel" and text "Hello" writes "lo"; text no longer
            // than shown writes nothing.
            if (text.Length <= shown.Length) return;
            _out.Write(text[shown.Length..]);
            _out.Flush();
            shown.Clear().Append(text);
        }
    };

    /// <summary>Ends a streamed reply's line: the rest of the final text, or the text itself when it
    /// is not what was streamed (an error, a limit, the signed-out message).</summary>
    private static void EndStream(StringBuilder shown, string text)
    {
        string streamed = shown.ToString();
        // Prints only the missing tail when the final text extends what was streamed. For example,
        // streamed "Hello" and final "Hello world" print " world", while a final "Error" prints a
        // newline and then "Error".
        Say(streamed.Length > 0 && text.StartsWith(streamed, StringComparison.Ordinal) ? text[streamed.Length..]
            : (streamed.Length > 0 ? "\n" : "") + text);
    }

    private static void PrintSlots(Dota2PicksResponse reply)
    {
        if (reply.DetectionNote != null) Say("note: " + reply.DetectionNote);
        // A null detection list prints no slots. The status is shown in lower case, with the role
        // and "(you)" added when present.
        foreach (var slot in reply.Detection ?? [])
            Say($"slot {slot.Side} {slot.SlotIndex}: {slot.EntityName ?? "-"} {slot.Status.ToLowerInvariant()}{(slot.Role != null ? $", {slot.Role}" : "")}{(slot.IsMine ? " (you)" : "")}");
    }

    /// <summary>Keeps the app session and the Dota 2 flags in step: a session starts for a user who
    /// signed in (then the installed flag is reported once), ends for one who left, beats while
    /// the program runs; the first sight of Dota 2 (its feed or its process) is reported.</summary>
    private static async Task WatchAppAsync()
    {
        await AppSessionGate.WaitAsync();
        try
        {
            string? user = AuthStore.Current?.UserId;
            // Any change of user is caught here: signing in, signing out, or switching to another
            // account.
            if (user != _appSessionUser)
            {
                // The previous user's session ends with the reason "signed_out" before the new
                // user's state is set up.
                if (_appSessionUser != null) await AnalyticsClient.EndAppSessionAsync(_appSessionId, "signed_out");
                _appSessionUser = user;
                ChatWindow.Clear(); // another player's chat is not sent with this one's
                _chatSessionId = null;
                _dota2Reported = false; // the Dota 2 flag is per account
                if (user != null)
                {
                    _appSessionId = Guid.NewGuid();
                    _lastHeartbeatUtc = DateTime.UtcNow;
                    // The profile migration runs before the session is started and the installed
                    // flag is reported.
                    ProfileStore.MigrateToUserScopeIfNeeded();
                    await AnalyticsClient.StartAppSessionAsync(_appSessionId);
                    if ((await Dota2InstalledFlagClient.ReportInstalledAsync(Dota2Installed(), AppIdentity.Lanvodex)).ShowSteamSyncTip)
                        Say(SteamSyncTip);
                }
            }
            else if (user != null && DateTime.UtcNow - _lastHeartbeatUtc >= HeartbeatEvery)
            {
                // A beat happens only when the watch is called (on an ask or on the five-second
                // loop) and 60 seconds have passed. Without asks, beats therefore land 60 to 65
                // seconds apart.
                _lastHeartbeatUtc = DateTime.UtcNow;
                await AnalyticsClient.HeartbeatAsync(_appSessionId);
            }
        }
        finally { AppSessionGate.Release(); }

        // Runs outside the gate. Dota 2 counts as seen if a live feed post has arrived or a
        // process named dota2 is running.
        if (!_dota2Reported && (LastGsiPostUtc != null || Process.GetProcessesByName("dota2").Length > 0))
        {
            var report = await Dota2DetectionFlagClient.ReportDetectedAsync(AppIdentity.Lanvodex);
            _dota2Reported = report.Success;
            if (report.ShowSteamSyncTip) Say(SteamSyncTip);
        }
    }

    /// <summary>Ends the app session while its token still serves (at quit, before signing out).</summary>
    private static async Task EndAppSessionAsync(string reason)
    {
        await AppSessionGate.WaitAsync();
        try
        {
            if (_appSessionUser != null) await AnalyticsClient.EndAppSessionAsync(_appSessionId, reason);
            // Clearing the user means the next watch with a signed-in user starts a fresh session.
            _appSessionUser = null;
        }
        finally { AppSessionGate.Release(); }
    }

    private static async Task WatchAppLoopAsync(CancellationToken stop)
    {
        // A PeriodicTimer does not pile up ticks missed during a long watch. Cancelling the token
        // ends the loop through the caught exception.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            while (await timer.WaitForNextTickAsync(stop)) await WatchAppAsync();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Whether Dota 2 is in a Steam library folder where Steam puts it by default.</summary>
    private static bool Dota2Installed() =>
        new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".steam", "steam"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Steam"),
        }.Any(steam => Path.IsPathRooted(steam) && Directory.Exists(Path.Combine(steam, "steamapps", "common", "dota 2 beta")));
}
