using System;
using System.Linq;
using System.Threading.Tasks;

namespace Lanvodex.Social.Fake;

internal sealed class FakePresenceService : IPresenceService
{
    private readonly FakePartyBackend b;
    public FakePresenceService(FakePartyBackend backend) => b = backend;

    public event Action<Guid>? Changed;
    internal void RaiseChanged(Guid userId)
    {
        var handler = Changed;
        if (handler != null) b.Raise(() => handler(userId));
    }

    public PresenceState Mine { get { lock (b.Gate) return b.PresenceOf(b.MeId); } }
    public PresenceState Get(Guid userId) { lock (b.Gate) return b.PresenceOf(userId); }
    public bool IsOffline { get { lock (b.Gate) return b.Offline; } }

    public async Task SetOfflineAsync(bool offline)
    {
        await b.Latency();
        System.Collections.Generic.List<PartyInvite> redelivered;
        lock (b.Gate)
        {
            // Setting the current state again is a no-op and raises nothing.
            if (b.Offline == offline) return;
            b.Offline = offline;
            // Entering Offline cancels pending invites; coming back resurfaces the still-live ones.
            redelivered = offline ? new() : b.Invites.Where(i => i.ExpiresAt > DateTimeOffset.UtcNow).ToList();
        }
        RaiseChanged(b.MeId);
        b.RaisePartyChanged(); // others-in-party see me go offline
        // Invites are raised outside the lock so handlers can call back into the services.
        foreach (var i in redelivered) b.RaiseInviteReceived(i);
    }

    public async Task SetMineAsync(string? game, SocialStatus status = SocialStatus.Online, DateTimeOffset? awaySince = null)
    {
        // Offline is refused here before any latency or network check, so this call never changes
        // the offline flag.
        if (status == SocialStatus.Offline) return; // going offline goes through SetOfflineAsync — it also cancels invites
        await b.Latency();
        if (b.NetworkDown) return;
        // The away timestamp is kept only with Away, so switching status clears it and counts as a
        // presence change.
        if (status != SocialStatus.Away) awaySince = null;
        bool gameChanged, presenceChanged;
        lock (b.Gate)
        {
            if (b.Offline) return; // offline means no writing at all
            presenceChanged = b.MyStatus != status || b.MyAwaySince != awaySince;
            b.MyStatus = status;
            b.MyAwaySince = awaySince;
            gameChanged = b.MyGame != game;
            b.MyGame = game;
            // My own member row in the party carries the presence too — ride along with the game change so
            // tests asserting party-propagated playing-context see it immediately.
            var mine = b.CurrentParty?.Members.FirstOrDefault(m => m.UserId == b.MeId);
            // The party row is replaced only on a game change; a status-only change does not touch
            // the party.
            if (mine != null && gameChanged) b.CurrentParty!.ReplaceMember(mine with { Game = game });
        }
        if (gameChanged || presenceChanged) RaiseChanged(b.MeId);
        if (gameChanged) b.RaisePartyChanged();
    }
}
