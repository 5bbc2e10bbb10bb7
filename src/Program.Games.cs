/*
 * Runs the live game context. At start a loopback HttpListener takes the Dota 2 feed: a background
 * loop parses each POSTed JSON body, passes it to Dota2MatchState.Update and stamps the post time.
 * The wow command keeps one SavedVariables path per flavor in WowFiles, and the file locator given
 * to WowCharacterState reads from that dictionary. Callbacks from both game states print results.
 * The dota2, wow and detect commands combine the current snapshots on demand.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace Lanvodex;

/// <summary>
/// The live game context: the Dota 2 game-state feed (the game POSTs its state to a loopback
/// listener), the WoW add-on's SavedVariables file, and the known software running.
/// </summary>
public static partial class Program
{
    /// <summary>The loopback port the Dota 2 game-state feed posts to (LANVODEX_GSI_PORT).</summary>
    public static int GsiPort { get; set; } =
        int.TryParse(Environment.GetEnvironmentVariable("LANVODEX_GSI_PORT"), out var port) ? port : 47815;

    /// <summary>
    /// Set only after Start succeeds. OnStop closes it, which makes the pending GetContextAsync in
    /// ServeGsiAsync throw and ends that loop.
    /// </summary>
    private static HttpListener? _gsiListener;
    /// <summary>
    /// Ticks of the last handled POST, or zero before any. It goes through Interlocked because the
    /// serving loop writes it on a pool thread while commands read it.
    /// </summary>
    private static long _lastGsiPostTicks;
    /// <summary>
    /// The wow command writes these paths and the locator configured below reads them. A later wow
    /// for the same flavor replaces the earlier path.
    /// </summary>
    private static readonly ConcurrentDictionary<WowFlavor, string> WowFiles = new();
    /// <summary>
    /// One shared detector. RunningSoftware locks on this instance around each refresh and read.
    /// </summary>
    private static readonly KnownProcessDetector SoftwareDetector = new(KnownSoftwareCatalog.Catalog);

    /// <summary>When the Dota 2 feed last posted, or null before its first post.</summary>
    internal static DateTime? LastGsiPostUtc =>
        Interlocked.Read(ref _lastGsiPostTicks) is > 0 and var ticks ? new DateTime(ticks, DateTimeKind.Utc) : null;

    static partial void AddGameCommands()
    {
        OnStart(() => { StartGsiListener(); return Task.CompletedTask; });
        OnStop(() => { _gsiListener?.Close(); _gsiListener = null; return Task.CompletedTask; });
        // The match counts as won when WinTeam equals OwnTeamName, ignoring case, and as lost
        // otherwise. A null hero name is passed on as an empty string.
        Dota2MatchState.MatchReadyForProfileMerge += snap =>
            Say($"Dota 2: match {snap.MatchId} finished as {Dota2ContextRenderer.HeroDisplayName(snap.HeroName ?? "")} ({snap.MyRole}), " +
                $"{(string.Equals(snap.WinTeam, snap.OwnTeamName, StringComparison.OrdinalIgnoreCase) ? "won" : "lost")}, " +
                $"KDA {snap.Kills}/{snap.Deaths}/{snap.Assists}; ready for the role profile.");
        // The locator returns null for any flavor that has had no wow command yet.
        WowCharacterState.ConfigureFileLocator(flavor => WowFiles.TryGetValue(flavor, out var path) ? path : null);
        WowCharacterState.ConfigureOnSyncCallback((flavor, writtenUtc) =>
            Say($"WoW: synced {WowCharacterState.Snapshot(flavor)?.Name} from the {WowGames.GameName(flavor)} add-on file (written {writtenUtc.ToLocalTime():HH:mm:ss})."));

        Add("dota2", "dota2: the live Dota 2 match as the game's feed shows it", _ =>
        {
            Say(Dota2Context(DateTime.UtcNow));
            return Task.CompletedTask;
        });
        Add("heroes", "heroes <query>: finds Dota 2 heroes by name, nickname or initials", rest =>
        {
            var found = Dota2HeroList.Search(rest);
            Say(found.Count == 0
                ? $"no hero matches \"{rest}\""
                : string.Join("\n", found.Select(h => $"{h.Name} ({h.Attribute})" +
                    (h.Nicknames.Length > 0 ? " aka " + string.Join(", ", h.Nicknames) : ""))));
            return Task.CompletedTask;
        });
        Add("wow", "wow [<SavedVariables file> [retail|forever]]: follows the WoW add-on's file; alone, shows the synced character and its alts", rest =>
        {
            if (rest.Length == 0)
            {
                Say(WowContext(WowContextTriggers.WowSections.All, DateTime.UtcNow)
                    ?? "no WoW character synced yet (wow <SavedVariables file> follows the add-on's file)");
                return Task.CompletedTask;
            }
            var words = Words(rest);
            var flavor = WowFlavor.Retail;
            // A flavor word is taken only when there are at least two words and the last one is
            // retail or forever, in any case. For example, "wow C:\WoW\file.lua Forever" selects
            // the forever flavor and cuts the text at its last space.
            if (words.Length > 1 && words[^1].ToLowerInvariant() is "retail" or "forever")
            {
                flavor = Enum.Parse<WowFlavor>(words[^1], ignoreCase: true);
                // Cutting at the last space keeps spaces inside the path and drops only the
                // trailing flavor word.
                rest = rest[..rest.LastIndexOf(' ')];
            }
            // Whitespace is trimmed, then surrounding quotes, and the result is made absolute
            // against the current directory.
            var path = Path.GetFullPath(rest.Trim().Trim('"'));
            WowFiles[flavor] = path;
            // Polling starts on every wow command with a path. The file need not exist yet.
            WowCharacterState.StartPolling();
            Say($"WoW: following {path} for {WowGames.GameName(flavor)}" + (File.Exists(path) ? "." : " (no such file yet)."));
            return Task.CompletedTask;
        });
        Add("detect", "detect: the known software running now", _ =>
        {
            var running = RunningSoftware();
            Say(running.Count == 0 ? "no known software running" : "running: " + string.Join(", ", running));
            return Task.CompletedTask;
        });
    }

    /// <summary>The Dota 2 blocks <c>dota2</c> prints: the live match state (when current) and what
    /// the feed does and does not show.</summary>
    internal static string Dota2Context(DateTime nowUtc)
    {
        var snap = Dota2MatchState.Snapshot();
        // Before the first post LastGsiPostUtc is null, so the age passed here is null rather than
        // a TimeSpan.
        var explained = Dota2LiveContextExplainer.Build(snap, nowUtc - LastGsiPostUtc, null, null, nowUtc);
        // When the renderer returns no block, only the explanation is printed.
        return Dota2ContextRenderer.Render(snap, nowUtc) is { } block ? block + "\n" + explained : explained;
    }

    /// <summary>The WoW blocks of every flavor with a current character, or null when none.</summary>
    internal static string? WowContext(WowContextTriggers.WowSections sections, DateTime nowUtc)
    {
        // Flavors without a snapshot yield null, and so do renders that return null.
        // OfType<string> drops both.
        var blocks = WowGames.All
            .Select(flavor => WowCharacterState.Snapshot(flavor) is { } snap
                ? WowContextRenderer.Render(snap, WowCharacterState.Alts(flavor), sections, nowUtc, WowGames.GameName(flavor))
                : null)
            .OfType<string>()
            .ToList();
        return blocks.Count == 0 ? null : string.Join("\n", blocks);
    }

    /// <summary>The friendly names of the known software running now.</summary>
    internal static IReadOnlyList<string> RunningSoftware()
    {
        // The lock keeps a refresh and the read of its matches from interleaving with another
        // caller's refresh.
        lock (SoftwareDetector)
        {
            SoftwareDetector.RefreshAndCheckChanged();
            return SoftwareDetector.AllCurrentMatches;
        }
    }

    private static void StartGsiListener()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{GsiPort}/");
        try
        {
            listener.Start();
        }
        catch (Exception ex)
        {
            // If Start fails, the listener is closed, _gsiListener stays null, and OnStop has
            // nothing to close.
            listener.Close();
            Say($"Dota 2 feed: cannot listen on 127.0.0.1:{GsiPort} ({ex.Message}); going on without it.");
            return;
        }
        _gsiListener = listener;
        Say($"Dota 2 feed: listening on http://127.0.0.1:{GsiPort}/");
        // The serving loop runs on a pool thread, and its task is deliberately not awaited.
        _ = Task.Run(() => ServeGsiAsync(listener));
    }

    /// <summary>Hands each posted body to Dota2MatchState.Update until the listener closes.</summary>
    private static async Task ServeGsiAsync(HttpListener listener)
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch
            {
                // Any failure to get a context ends the loop. Closing the listener causes such a
                // failure.
                return; // closed at quit
            }
            try
            {
                // Requests other than POST change nothing and still get an empty response.
                if (context.Request.HttpMethod == "POST")
                {
                    // A body that fails to parse, or an Update that throws, is reported and the
                    // loop goes on. The timestamp moves only after Update returns.
                    using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
                    Dota2MatchState.Update(body.RootElement);
                    Interlocked.Exchange(ref _lastGsiPostTicks, DateTime.UtcNow.Ticks);
                }
            }
            catch (Exception ex)
            {
                Say($"Dota 2 feed: a payload was not read ({ex.Message}).");
            }
            // The response is closed in every case, so the sender's request completes.
            context.Response.Close();
        }
    }
}
