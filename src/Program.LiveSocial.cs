using Lanvodex.Social;
using Lanvodex.Social.Supabase;

namespace Lanvodex;

/// <summary>
/// Friends and parties on the live backend: <c>social</c> connects the signed-in user, and the
/// social commands then act on the live services. Presence is kept up by a heartbeat while
/// connected; <c>quit</c> signs off. Voice stays off on this backend (NullPartyVoice).
/// </summary>
public static partial class Program
{
    private static SupabaseSocialBackend? _liveSocial;
    private static System.Threading.Timer? _presenceBeat;

    static partial void AddLiveSocialCommands()
    {
        var local = Commands["social"];
        Add("social", "social [local]: friends and parties on the live backend as the signed-in user (local: on the local backend)", async rest =>
        {
            await StopLiveSocialAsync();
            if (rest.Length > 0) { await local.Run(rest); return; }
            if (!Guid.TryParse(AuthStore.Current?.UserId, out var myId)) { Say("social: sign in first"); return; }
            var start = await SupabaseSocialBackend.StartAsync(myId, null);
            if (!start.Enabled)
            {
                Say(start.Error == SocialError.None ? "social: this account is not enabled for Lanvodex Social" : $"social: could not connect ({start.Error})");
                return;
            }
            _liveSocial = start.Backend;
            UseSocial(start.Backend.Services);
            Say($"social: connected as {Social.Friends.Me.DisplayName}; your friend code is {Social.Friends.MyCode}");
            SayFriends();
            SayRequests();
            await BeatAsync(start.Backend.Services.Presence);
            var beat = TimeSpan.FromSeconds(SocialLimits.PresenceHeartbeatSeconds);
            _presenceBeat = new System.Threading.Timer(_ => _ = BeatAsync(start.Backend.Services.Presence), null, beat, beat);
        });
        Add("picture", "picture: fetches the party chat's latest picture and saves it to a file", async _ =>
        {
            var message = Social.Chat.Messages.LastOrDefault(m => m.Kind == PartyMessageKind.Image)
                          ?? throw new InvalidOperationException("no picture in the party chat");
            var image = await Social.Chat.GetImageAsync(message.Id);
            if (!image.Ok) { Say($"picture: {image.Error}"); return; }
            var path = Path.Combine(Path.GetTempPath(), $"lanvodex-picture-{message.Id:N}.{(message.Attachment?.Mime ?? "image/jpeg")[6..]}");
            await File.WriteAllBytesAsync(path, image.Value!);
            Say($"picture: {message.AuthorName}'s picture, {image.Value!.Length} bytes, saved to {path}");
        });
        OnStop(StopLiveSocialAsync);
    }

    /// <summary>Tells the server again what I am doing, so friends keep seeing me online.</summary>
    private static Task BeatAsync(IPresenceService presence)
    {
        var mine = presence.Mine;
        return presence.SetMineAsync(mine.Game, mine.Away ? SocialStatus.Away : SocialStatus.Online, mine.AwaySince);
    }

    /// <summary>Signs the live backend off (offline, out of the party) and lets it go.</summary>
    private static async Task StopLiveSocialAsync()
    {
        _presenceBeat?.Dispose();
        _presenceBeat = null;
        if (_liveSocial is not { } live) return;
        _liveSocial = null;
        if (_social == live.Services) UseSocial(null);
        await live.SignOffAsync();
        live.Dispose();
    }
}
