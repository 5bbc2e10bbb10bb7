/*
 * Reads presence for this user or any user by Guid, sets this user's, and signals changes by Guid.
 */
namespace Lanvodex.Social;

public interface IPresenceService
{
    PresenceState Mine { get; }
    PresenceState Get(Guid userId);

    Task SetMineAsync(string? game, SocialStatus status = SocialStatus.Online, DateTimeOffset? awaySince = null);
    Task SetOfflineAsync(bool offline);
    bool IsOffline { get; }

    event Action<Guid>? Changed;
}
