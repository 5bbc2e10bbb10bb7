using System.Text;
using System.Text.RegularExpressions;

namespace Lanvodex;

public static class ProfileStore
{
    /// <summary>
    /// Character threshold above which a profile is considered due for
    /// compaction.
    /// </summary>
    public const int CompactionThresholdChars = 5000;

    // Minimum raw chars accumulated since the last compaction before an
    // opportunistic compaction is worthwhile.
    private const int MinOpportunisticFlushChars = 200;

    // Raw transcript chars accumulated into the general profile since its last
    // compaction.
    private static int _generalRawCharsSinceCompaction;

    // ---- User scoping ----

    // The user whose memory subtree the cached profiles below were read under.
    // EnsureCacheScope clears them on any change, so a profile read under one
    // account is never served (or written) under another.
    private static string? _cachedForUserId;

    // The general profile's contents — read once per session, kept current by
    // appends and replacements.
    private static string? _generalProfileCache;

    // ---- Configuration ----

    private static string _appDataFolderName = "Lanvodex";
    private static string _perContextSubfolder = "games";
    private static string _contextsSeenLinePrefix = "Games played: ";

    /// <summary>
    /// Configure the host's memory layout. Must be called once at app startup
    /// before any method on this class.
    /// </summary>
    public static void Configure(string appDataFolderName, string perContextSubfolder, string contextsSeenLinePrefix)
    {
        _appDataFolderName = appDataFolderName;
        _perContextSubfolder = perContextSubfolder;
        _contextsSeenLinePrefix = contextsSeenLinePrefix;
    }

    /// <summary>
    /// Literal text of the per-context seen line (e.g. "Games played: ").
    /// </summary>
    public static string ContextsSeenLinePrefix => _contextsSeenLinePrefix;

    // ---- Per-user scoped paths ----
    // Each signed-in account gets its own memory subtree so profiles never
    // leak between users.

    private static string MemoryRootDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _appDataFolderName, "memory");

    /// <summary>
    /// Before sign-in, everything reads and writes under "_no_user", which is kept separate from
    /// every account.
    /// </summary>
    private static string MemoryDir =>
        Path.Combine(MemoryRootDir, UserScope.CurrentUserId ?? "_no_user");

    private static string ProfileDir =>
        Path.Combine(MemoryDir, "profile");

    private static string PerContextProfileDir =>
        Path.Combine(ProfileDir, _perContextSubfolder);

    private static string GeneralProfilePath =>
        Path.Combine(ProfileDir, "general.md");

    // ---- Data migrations ----

    /// <summary>
    /// One-shot migration of the flat memory/general.md + memory/games/
    /// layout into memory/profile/. Skipped once the memory is user-scoped or
    /// the profile/ folder already exists.
    /// </summary>
    public static void MigrateIfNeeded()
    {
        try
        {
            // A user-scoped root means the flat layout was already handled, or is no longer
            // relevant, so this must come first.
            if (File.Exists(Path.Combine(MemoryRootDir, ".user_scoped")))
            {
                return;
            }

            string profileDir = Path.Combine(MemoryRootDir, "profile");
            if (Directory.Exists(profileDir))
            {
                return;
            }

            string generalPath = Path.Combine(MemoryRootDir, "general.md");
            string gamesPath = Path.Combine(MemoryRootDir, "games");
            // Creating profile/ before moving anything makes this one-shot; if a move fails
            // partway, the next run returns at the profile/ check and skips the leftovers.
            Directory.CreateDirectory(profileDir);

            if (File.Exists(generalPath))
            {
                File.Move(generalPath, Path.Combine(profileDir, "general.md"));
            }

            if (Directory.Exists(gamesPath))
            {
                string newGames = Path.Combine(profileDir, "games");
                Directory.CreateDirectory(newGames);
                foreach (string file in Directory.GetFiles(gamesPath, "*.md"))
                {
                    // A file that fails to move throws to the catch below, and any remaining files
                    // stay behind.
                    File.Move(file, Path.Combine(newGames, Path.GetFileName(file)));
                }
            }
        }
        catch
        {
            // Best-effort, like every memory write.
        }
    }

    /// <summary>
    /// One-shot migration from the shared layout to the per-user one: the
    /// shared profile/ folder is moved into the subtree of the user signed in
    /// now. The .user_scoped sentinel keeps it one-shot. Best-effort.
    /// </summary>
    public static void MigrateToUserScopeIfNeeded()
    {
        // With no signed-in user there is nowhere to move to, so the sentinel is not written and
        // the migration is tried again later.
        if (UserScope.CurrentUserId is null)
        {
            return;
        }

        string sentinel = Path.Combine(MemoryRootDir, ".user_scoped");
        if (File.Exists(sentinel))
        {
            return;
        }

        string sharedProfile = Path.Combine(MemoryRootDir, "profile");
        if (Directory.Exists(sharedProfile))
        {
            try
            {
                Directory.CreateDirectory(MemoryDir);
                string scopedProfile = Path.Combine(MemoryDir, "profile");
                // An existing scoped profile is never overwritten; the shared folder then stays
                // behind, and the sentinel still ends further attempts.
                if (!Directory.Exists(scopedProfile))
                {
                    Directory.Move(sharedProfile, scopedProfile);
                }
            }
            catch
            {
                // Best-effort, like every memory write. No sentinel is written, so the next sign-in
                // tries the move again.
                return;
            }
        }

        try
        {
            Directory.CreateDirectory(MemoryRootDir);
            // The sentinel is written even when there was nothing to move, so later sign-ins by
            // other users never take over the shared folder.
            File.WriteAllText(sentinel, DateTime.UtcNow.ToString("o"));
        }
        catch
        {
        }
    }

    private static bool IsOverThreshold(string profile)
    {
        return profile.Length > CompactionThresholdChars;
    }

    private static bool HasOpportunisticContent(int rawCharsSinceCompaction, string profile)
    {
        // Opportunistic means enough new raw text has built up, for example 201 or more chars,
        // while the profile is still at or under 5000 chars; once it is over, ShouldCompact
        // applies instead.
        return rawCharsSinceCompaction > MinOpportunisticFlushChars && !IsOverThreshold(profile);
    }

    // Drops every cached profile and raw-char counter when the signed-in user
    // changed since the caches were filled.
    private static void EnsureCacheScope()
    {
        // Both sides may be null before sign-in; null == null counts as the same scope, so the
        // "_no_user" subtree keeps its caches until an account signs in.
        if (_cachedForUserId == UserScope.CurrentUserId)
        {
            return;
        }

        _generalProfileCache = null;
        _perGameProfileCache.Clear();
        _generalRawCharsSinceCompaction = 0;
        _perGameRawCharsSinceCompaction.Clear();
        _cachedForUserId = UserScope.CurrentUserId;
    }

    public static string GetGeneralProfile()
    {
        EnsureCacheScope();
        if (_generalProfileCache is null)
        {
            _generalProfileCache = File.Exists(GeneralProfilePath)
                ? File.ReadAllText(GeneralProfilePath)
                : "";
        }
        return _generalProfileCache;
    }

    public static bool ShouldCompactGeneral()
    {
        return IsOverThreshold(GetGeneralProfile());
    }

    public static bool HasOpportunisticGeneralContent()
    {
        // The scope is settled first, so a previous user's counter is not read.
        EnsureCacheScope();
        return HasOpportunisticContent(_generalRawCharsSinceCompaction, GetGeneralProfile());
    }

    /// <summary>
    /// Parses the seen line of the general profile for the list of contexts
    /// (games) already played.
    /// </summary>
    public static List<string> GetPlayedGames()
    {
        string profile = GetGeneralProfile();
        if (profile.Length == 0)
        {
            return [];
        }

        // The parse looks for the prefix on any line, while the compaction paths only check the
        // first line.
        string? seenLine = profile.Split('\n').FirstOrDefault(l => l.StartsWith(_contextsSeenLinePrefix, StringComparison.Ordinal));
        if (seenLine == null)
        {
            return [];
        }

        return seenLine.Substring(_contextsSeenLinePrefix.Length)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    /// <summary>
    /// The body of general.md that gets sent for compaction, with the
    /// machine-maintained seen line elided and the line tokens stripped.
    /// </summary>
    public static string GetCompactableGeneralBody()
    {
        string profile = GetGeneralProfile();
        string[] lines = profile.Split('\n');
        // Only a seen line on the first line is elided; a seen line elsewhere stays in the body
        // and passes through as an unparsed line.
        string bodyText = lines.Length > 0 && lines[0].StartsWith(_contextsSeenLinePrefix, StringComparison.Ordinal)
            ? string.Join('\n', lines.Skip(1)).TrimStart()
            : profile;
        return StripTokensDropProduct(bodyText);
    }

    /// <summary>
    /// Writes a freshly compacted profile body, preserving the seen line at
    /// the top (which is machine-maintained).
    /// </summary>
    public static void ReplaceGeneralProfile(string summary)
    {
        // The seen line is taken from disk, not from the cache, and only when it is the first
        // line; a seen line further down is dropped on replace.
        string[] existing = File.Exists(GeneralProfilePath) ? File.ReadAllLines(GeneralProfilePath) : [];
        string? seenLine = existing.Length > 0 && existing[0].StartsWith(_contextsSeenLinePrefix, StringComparison.Ordinal) ? existing[0] : null;

        Directory.CreateDirectory(ProfileDir);
        string content = seenLine != null
            ? $"{seenLine}\n\n{summary.Trim()}\n"
            : $"{summary.Trim()}\n";
        File.WriteAllText(GeneralProfilePath, content);
        EnsureCacheScope();
        // The cache and the counter are reset after the write, so a failed write leaves the old
        // cache and counter in place.
        _generalProfileCache = content;
        _generalRawCharsSinceCompaction = 0;
    }

    // ── Per-context profile ───────────────────────────────────────────────────

    private static string GameProfilePath(string processName) =>
        Path.Combine(PerContextProfileDir, NormalizeGameKey(processName) + ".md");

    // Lowercase, alphanumerics plus hyphens/underscores only.
    private static string NormalizeGameKey(string processName) =>
        new string(processName.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray()).ToLowerInvariant();

    // ---- Per-game profile ----

    // Per-game raw chars accumulated since that game's last compaction.
    private static readonly Dictionary<string, int> _perGameRawCharsSinceCompaction = new(StringComparer.Ordinal);

    // Per-game profiles' contents — read once per session, kept current by
    // appends and replacements.
    private static readonly Dictionary<string, string> _perGameProfileCache = new(StringComparer.Ordinal);

    // Raw memory line: "[YYYY-MM-DD HH:mm] " followed by an optional
    // "{s:session} " token, any "[widget] " / "[product] " tokens, and the body.
    private static readonly Regex RawTailTokenPattern = new(
        @"^(\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}\] )(?:\{s:[^}]*\} )?((?:\[(?:widget|product)\] )*)(.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Reads a game's profile body (empty before anything has been recorded
    /// or after that game's profile is deleted). Cached across reads for the
    /// session.
    /// </summary>
    public static string GetPerGameProfile(string processName)
    {
        if (string.IsNullOrEmpty(processName))
        {
            return "";
        }

        EnsureCacheScope();
        // Process names that differ only in case or punctuation share one key, so "Game.exe" and
        // "game-exe" resolve to different files, but "GAME" and "game" resolve to the same one.
        string key = NormalizeGameKey(processName);
        if (_perGameProfileCache.TryGetValue(key, out string? cached))
        {
            return cached;
        }

        string path = GameProfilePath(processName);
        string profile = File.Exists(path) ? File.ReadAllText(path) : "";
        _perGameProfileCache[key] = profile;
        return profile;
    }

    public static bool ShouldCompactPerGame(string processName)
    {
        return IsOverThreshold(GetPerGameProfile(processName));
    }

    public static bool HasOpportunisticPerGameContent(string processName)
    {
        if (string.IsNullOrEmpty(processName))
        {
            return false;
        }

        EnsureCacheScope();
        int raw = _perGameRawCharsSinceCompaction.GetValueOrDefault(NormalizeGameKey(processName));
        return HasOpportunisticContent(raw, GetPerGameProfile(processName));
    }

    /// <summary>
    /// The per-game profile body to compact, with every line's [widget] /
    /// [product] tokens stripped and [product] lines dropped.
    /// </summary>
    public static string GetCompactablePerGameBody(string processName)
    {
        return StripTokensDropProduct(GetPerGameProfile(processName));
    }

    /// <summary>
    /// Strips the [widget]/[product] tokens from each line's body and drops
    /// whole [product] lines — shared core of both compactable-body methods.
    /// Lines that don't parse are kept verbatim.
    /// </summary>
    private static string StripTokensDropProduct(string body)
    {
        if (string.IsNullOrEmpty(body))
        {
            return body;
        }

        StringBuilder sb = new();
        foreach (string line in body.Split('\n'))
        {
            Match m = RawTailTokenPattern.Match(line);
            if (!m.Success)
            {
                sb.Append(line).Append('\n');
                continue;
            }

            // Group 2 holds every widget/product token, so a single [product] token drops the
            // whole line.
            if (m.Groups[2].Value.Contains("[product]"))
            {
                continue;
            }

            // The session token sits outside every group and is always removed, as are the widget
            // tokens; only the timestamp and body are kept.
            sb.Append(m.Groups[1].Value).Append(m.Groups[3].Value).Append('\n');
        }

        // Trailing newlines are trimmed, so the result never ends with a blank line, even though
        // each kept line had one appended.
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// One-shot hygiene pass: deletes raw memory entries that carry a
    /// [product] token or whose question <paramref name="isProductText"/>
    /// flags, across the current user's profile files. Behind a per-user
    /// sentinel. Returns the number of entries deleted.
    /// </summary>
    public static int RunProductLineCleanup(Func<string, bool> isProductText)
    {
        // The sentinel sits under the user's MemoryDir, so the cleanup runs once for each account,
        // not once per machine.
        string sentinel = Path.Combine(MemoryDir, ".diet_product_cleanup_v1");
        try
        {
            if (File.Exists(sentinel))
            {
                return 0;
            }
        }
        catch
        {
            return 0;
        }

        int deleted = 0;
        List<string> files = [];
        if (File.Exists(GeneralProfilePath)) { files.Add(GeneralProfilePath); }
        if (Directory.Exists(PerContextProfileDir)) { files.AddRange(Directory.GetFiles(PerContextProfileDir, "*.md")); }

        foreach (string file in files)
        {
            try
            {
                string text = File.ReadAllText(file);
                StringBuilder sb = new();
                bool changed = false;
                foreach (string line in text.Split('\n'))
                {
                    Match m = RawTailTokenPattern.Match(line);
                    // Only lines that parse as raw entries are candidates; compacted summary text
                    // is never passed to isProductText.
                    if (m.Success && (m.Groups[2].Value.Contains("[product]") || isProductText(QuestionTextOf(m.Groups[3].Value))))
                    {
                        deleted++;
                        changed = true;
                    }
                    else
                    {
                        sb.Append(line).Append('\n');
                    }
                }

                if (changed)
                {
                    // The rewrite keeps exactly one trailing newline so that later appends begin
                    // on a fresh line.
                    File.WriteAllText(file, sb.ToString().TrimEnd('\n') + "\n");
                }
            }
            catch
            {
            }
        }

        try
        {
            Directory.CreateDirectory(MemoryDir);
            File.WriteAllText(sentinel, DateTime.UtcNow.ToString("o"));
        }
        catch
        {
        }

        // Both caches are dropped because the files may have been rewritten; the raw-char counters
        // are left unchanged.
        EnsureCacheScope();
        _generalProfileCache = null;
        _perGameProfileCache.Clear();
        return deleted;
    }

    // The question part of a raw memory body ("Q: ... | A: ..."), or the whole
    // body when it isn't in that form.
    private static string QuestionTextOf(string body) =>
        body.StartsWith("Q: ", StringComparison.Ordinal)
            ? (body.IndexOf(" | A: ", StringComparison.Ordinal) is var assist && assist >= 0
                ? body.Substring(3, assist - 3)
                : body.Substring(3))
            : body;

    /// <summary>
    /// Writes a freshly compacted per-game profile body, replacing the
    /// accumulated raw entries wholesale.
    /// </summary>
    public static void ReplacePerGameProfile(string processName, string summary)
    {
        Directory.CreateDirectory(PerContextProfileDir);
        string content = $"{summary.Trim()}\n";
        File.WriteAllText(GameProfilePath(processName), content);
        EnsureCacheScope();
        _perGameProfileCache[NormalizeGameKey(processName)] = content;
        _perGameRawCharsSinceCompaction[NormalizeGameKey(processName)] = 0;
    }

    public static void DeletePerGameProfile(string processName)
    {
        try
        {
            string path = GameProfilePath(processName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            EnsureCacheScope();
            _perGameProfileCache.Remove(NormalizeGameKey(processName));
            _perGameRawCharsSinceCompaction.Remove(NormalizeGameKey(processName));
        }
        catch
        {
        }
    }

    // Bumped by ClearAll before it wipes, so callers can tell that a reset
    // happened in between.
    private static int _clearGeneration;

    /// <summary>The current reset generation — see <see cref="ClearAll"/>.</summary>
    public static int ClearGeneration => Volatile.Read(ref _clearGeneration);

    /// <summary>
    /// Wipe every profile the memory layer holds for the current user,
    /// including the seen-games list.
    /// </summary>
    public static void ClearAll()
    {
        // The generation is bumped before the wipe, so a caller that read it earlier sees a change
        // even if the delete fails.
        Interlocked.Increment(ref _clearGeneration);
        try
        {
            if (Directory.Exists(ProfileDir))
            {
                Directory.Delete(ProfileDir, recursive: true);
            }
        }
        catch
        {
        }
        EnsureCacheScope();
        _generalProfileCache = null;
        _perGameProfileCache.Clear();
        _generalRawCharsSinceCompaction = 0;
        _perGameRawCharsSinceCompaction.Clear();
    }

    /// <summary>
    /// Append an exchange to the raw per-context log and, once per
    /// context, to general.md's game list; without a context it goes to the
    /// general profile. When there is no assistant reply, the user input
    /// alone is logged. sessionId (when provided) is stamped on the raw line.
    /// </summary>
    public static void RecordExchange(string processName, string friendlyGame, string userMessage, string? assistantGist = null, string? sessionId = null, bool isWidget = false, bool isProduct = false)
    {
        // {s:sessionId} stamps the exchange's session; [widget] marks an
        // exchange from a widget session.
        string characteristicsTag = "";
        if (!string.IsNullOrEmpty(sessionId))
        {
            characteristicsTag += $"{{s:{sessionId}}}";
        }
        if (isWidget)
        {
            characteristicsTag += (characteristicsTag.Length > 0 ? " " : "") + "[widget]";
        }

        // [product] marks a product entry, which compaction drops.
        if (isProduct)
        {
            characteristicsTag += (characteristicsTag.Length > 0 ? " " : "") + "[product]";
        }

        string tags = characteristicsTag.Length > 0 ? characteristicsTag + " " : "";
        // Invariant, so the time reads HH:mm (as RawTailTokenPattern expects) whatever the culture's separator.
        string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        string rawLine = string.IsNullOrEmpty(assistantGist)
            ? $"[{stamp}] {tags}{CollapseWhitespace(userMessage)}"
            : $"[{stamp}] {tags}Q: {CollapseWhitespace(userMessage)} | A: {CollapseWhitespace(assistantGist)}";

        EnsureCacheScope();
        // The per-game path needs both names; a process name without a friendly name goes to the
        // general profile.
        if (!string.IsNullOrEmpty(processName) && !string.IsNullOrEmpty(friendlyGame))
        {
            Directory.CreateDirectory(PerContextProfileDir);
            AppendLine(GameProfilePath(processName), rawLine);
            // Keep a resident profile current without a re-read; an
            // unprimed game's next GetPerGameProfile reads the disk.
            string gameKey = NormalizeGameKey(processName);
            if (_perGameProfileCache.TryGetValue(gameKey, out string? cachedGame))
            {
                _perGameProfileCache[gameKey] = cachedGame + rawLine + Environment.NewLine;
            }
            // The counter grows even when the profile is not cached, so opportunistic compaction
            // still sees activity for games that were never read.
            _perGameRawCharsSinceCompaction[gameKey] = _perGameRawCharsSinceCompaction.GetValueOrDefault(gameKey) + rawLine.Length;
            // Only exchanges with both a process name and a friendly name reach the seen line; an
            // exchange missing either one goes to general.md instead.
            RecordGamePlayed(friendlyGame);
        }
        else
        {
            AppendLine(GeneralProfilePath, rawLine);
            if (_generalProfileCache is not null)
            {
                _generalProfileCache = _generalProfileCache + rawLine + Environment.NewLine;
            }
            _generalRawCharsSinceCompaction += rawLine.Length;
        }
    }

    private static string CollapseWhitespace(string text)
    {
        return string.Join(' ', text
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Adds game to the seen line at the top of general.md the first time
    /// that game is played, preserving any body the profile has already
    /// accumulated.
    /// </summary>
    public static void RecordGamePlayed(string friendlyGame)
    {
        List<string> lines = File.Exists(GeneralProfilePath)
            ? [.. File.ReadAllLines(GeneralProfilePath)]
            : [];
        int seenIndex = lines.FindIndex(l => l.StartsWith(_contextsSeenLinePrefix, StringComparison.Ordinal));
        List<string> seen = seenIndex >= 0
            ? [.. lines[seenIndex].Substring(_contextsSeenLinePrefix.Length).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)]
            : [];

        // The match ignores case, so "Minecraft" and "minecraft" count as one game; the spelling
        // first seen is the one kept.
        if (seen.Contains(friendlyGame, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }
        seen.Add(friendlyGame);

        string updatedSeenLine = _contextsSeenLinePrefix + string.Join(", ", seen);

        if (seenIndex >= 0)
        {
            lines[seenIndex] = updatedSeenLine;
        }
        else
        {
            lines.Insert(0, updatedSeenLine);
        }

        Directory.CreateDirectory(ProfileDir);
        File.WriteAllLines(GeneralProfilePath, lines);
        EnsureCacheScope();
        // File.WriteAllLines may rewrite line endings and appended raw lines, so the cache is
        // dropped rather than patched to match the disk.
        _generalProfileCache = null; // re-read lazily
    }

    // ---- Append + helpers ----

    private static void AppendLine(string path, string line)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllText(path, line + Environment.NewLine);
    }
}
