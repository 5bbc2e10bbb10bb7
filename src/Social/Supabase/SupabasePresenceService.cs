using System.Threading.Tasks;

namespace Lanvodex.Social.Supabase;

using System;

/// <summary>
/// What I'm playing, and what my friends and party mates are playing. My own state is sent to the
/// <c>presence-heartbeat</c> function; everything else is applied by the snapshot and the realtime channel.
/// </summary>
internal sealed class SupabasePresenceService : IPresenceService
{
    private readonly SupabaseSocialBackend b;
    public SupabasePresenceService(SupabaseSocialBackend backend) => b = backend;

    public event Action<Guid>? Changed;
    internal void RaiseChanged(Guid userId)
    {
        var handler = Changed;
        if (handler != null) b.Raise(() => handler(userId));
    }

    public PresenceState Mine { get { lock (b.Gate) return b.MyPresence; } }

    public PresenceState Get(Guid userId)
    {
        // My own state is kept apart from the presence map, so looking up my own id always gives
        // Mine.
        if (userId == b.MeId) return Mine;
        // Users not in the map read as Unknown rather than offline.
        lock (b.Gate) return b.Presence.TryGetValue(userId, out var p) ? p : PresenceState.Unknown;
    }

    public bool IsOffline { get { lock (b.Gate) return b.Offline; } }

    public Task SetOfflineAsync(bool offline) => b.SetOfflineAsync(offline);

    public async Task SetMineAsync(string? game, SocialStatus status = SocialStatus.Online, DateTimeOffset? awaySince = null)
    {
        if (status == SocialStatus.Offline) return;   // offline is SetOfflineAsync, and means sending nothing at all
        var away = status == SocialStatus.Away;
        if (!away) awaySince = null;   // a timestamp only means something while away
        bool changed;
        lock (b.Gate)
        {
            if (b.Offline) return;   // what SetOfflineAsync did is neither undone nor overwritten
            // Compared before the fields are overwritten, so listeners only fire when something
            // visible changed; the heartbeat below is still sent every time.
            changed = b.MyGame != game || !b.MyPresence.Online || b.MyStatus != status || b.MyAwaySince != awaySince;
            b.MyGame = game; b.MyStatus = status; b.MyAwaySince = awaySince;
            b.MyPresence = b.MyPresence with { Online = true, Game = game, LastSeen = null, Away = away, AwaySince = awaySince };
            var me = b.CurrentParty?.Find(b.MeId);
            // My party row's game is patched here so the chip row updates without waiting for a
            // party refresh.
            if (me != null && me.Game != game) b.CurrentParty = SupabaseSocialBackend.ReplaceMember(b.CurrentParty!, me with { Game = game });
        }
        if (changed) { RaiseChanged(b.MeId); b.RaisePartyChanged(); }   // the overlay's party-chip row shows what I'm playing
        // Sent even when nothing changed, so it also serves as a keep-alive; the reply is ignored.
        await b.Api.CallAsync("presence-heartbeat", new { game, status = SocialJson.StatusName(status), away_since = awaySince?.UtcDateTime.ToString("o") }).ConfigureAwait(false);
    }
}
