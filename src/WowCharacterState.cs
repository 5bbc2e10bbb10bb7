using System;
using System.Collections.Generic;
using System.Threading;

namespace Lanvodex;

/// <summary>
/// Thread-safe, in-memory latest WoW player-character snapshot, per flavor. Each flavor has
/// its own snapshot slot and its own file-write change check; nothing crosses between them.
/// A background timer polls every flavor's SavedVariables file once a second and re-parses
/// it only when its last-write time has moved. Each parse is published as one immutable
/// record, so readers always see a primary character and alts list that belong together.
/// </summary>
public static class WowCharacterState
{
    /// <summary>
    /// How long a published snapshot stays trustworthy past its own capture time
    /// before a reader should treat it as stale.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(45);
    private static readonly IReadOnlyList<WowAltSummary> EmptyAlts = Array.Empty<WowAltSummary>();

    /// <summary>Per-flavor snapshot holder — own atomic snapshot slot and own
    /// file-write change check.</summary>
    private sealed class FlavorState
    {
        public WowStateSnapshot? State;
        public DateTime? LastParsedFileWriteUtc;
    }
    /// <summary>
    /// Only flavors listed here have slots; indexing with any other flavor throws
    /// KeyNotFoundException, and PollFlavor swallows that.
    /// </summary>
    private static readonly Dictionary<WowFlavor, FlavorState> _flavors = new()
    {
        [WowFlavor.Retail] = new FlavorState(),
        [WowFlavor.Forever] = new FlavorState(),
    };

    private static Timer? _pollTimer;
    private static Func<WowFlavor, string?>? _fileLocator;
    private static Action<WowFlavor, DateTime>? _onSyncCallback;

    /// <summary>
    /// Sets the function that returns a flavor's SavedVariables file path, or null when
    /// that flavor has no such file.
    /// </summary>
    public static void ConfigureFileLocator(Func<WowFlavor, string?> locator) => _fileLocator = locator;

    /// <summary>
    /// Sets the callback invoked after a parse that found a primary character, with the
    /// flavor and the file's last-write time.
    /// </summary>
    public static void ConfigureOnSyncCallback(Action<WowFlavor, DateTime> callback) => _onSyncCallback = callback;

    /// <summary>
    /// Starts the one-second poll that keeps each flavor's snapshot current.
    /// Idempotent: only the first call starts the timer.
    /// </summary>
    public static void StartPolling()
    {
        if (_pollTimer != null) return;
        // Timer callbacks can overlap if a poll takes over a second; LastParsedFileWriteUtc is a
        // plain field with no lock.
        _pollTimer = new Timer(_ => PollOnce(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    public static WowCharacterSnapshot? Snapshot(WowFlavor flavor)
    {
        // Volatile.Read: see Alts().
        var s = Volatile.Read(in _flavors[flavor].State);
        return s?.Primary;
    }

    public static IReadOnlyList<WowAltSummary> Alts(WowFlavor flavor)
    {
        // Volatile.Read: the poll thread publishes new snapshots concurrently, so the
        // reader must observe the fully built record behind the new pointer.
        return Volatile.Read(in _flavors[flavor].State)?.Alts ?? EmptyAlts;
    }

    private static void PollOnce()
    {
        foreach (var flavor in WowGames.All)
        {
            PollFlavor(flavor);
        }
    }

    private static void PollFlavor(WowFlavor flavor)
    {
        try
        {
            var filePath = _fileLocator?.Invoke(flavor);
            // A null path skips the flavor and keeps its previous snapshot as it was.
            if (filePath == null) return;

            var flavorState = _flavors[flavor];

            var fileWriteTimeUtc = System.IO.File.GetLastWriteTimeUtc(filePath);

            // Cheap change check — only re-read/re-parse the file when its own
            // last-write time actually moved since the last parse, rather than
            // on a fixed cadence regardless (the vast majority of poll cycles,
            // where the game is just sitting idle or already in world, find
            // the file unchanged and skip straight past the read).
            if (flavorState.LastParsedFileWriteUtc == fileWriteTimeUtc) return;

            // The file can be mid-write by the game; a read or parse failure is swallowed, and the
            // write time is not recorded, so the next tick retries.
            var content = System.IO.File.ReadAllText(filePath);
            var observationTimeUtc = DateTime.UtcNow;
            var (primary, alts) = WowSavedVariablesParser.ParseAllCharacters(content, fileWriteTimeUtc, observationTimeUtc);
            var newState = new WowStateSnapshot(primary, alts);

            // Recorded only after a successful parse, so a failed attempt is not mistaken for an
            // unchanged file.
            flavorState.LastParsedFileWriteUtc = fileWriteTimeUtc;
            // Whole-object atomic replacement rather than per-field updates — see class doc.
            Volatile.Write(ref flavorState.State, newState);

            if (primary != null)
                _onSyncCallback?.Invoke(flavor, fileWriteTimeUtc);
        }
        catch { }
    }

    private sealed record WowStateSnapshot(
        WowCharacterSnapshot? Primary,
        IReadOnlyList<WowAltSummary> Alts);
}
