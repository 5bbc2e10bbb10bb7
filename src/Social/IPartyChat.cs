namespace Lanvodex.Social;

/// The Party's text messages: arrive, send, appear in order.
public interface IPartyChat
{
    /// This session's traffic for the current Party.
    IReadOnlyList<PartyMessage> Messages { get; }
    /// <summary>
    /// Messages not yet seen; MarkRead resets it.
    /// </summary>
    int Unread { get; }

    /// <summary>
    /// Longer text fails with MessageTooLong.
    /// </summary>
    Task<SocialResult> SendAsync(string text);

    /// Share a Friends DM reply to the current Party.
    Task<SocialResult> ShareReplyAsync(string sourceGame, string replyText);

    /// Publish the user's explicit "Ask Wingman" in the party chat.
    Task<SocialResult> PostWingmanReplyAsync(string text, WingmanContextSource context, string game, string usageEventId);

    /// Send an image with a caption, optionally as part of a group.
    Task<SocialResult> SendImageAsync(string caption, PartyImageUpload image, PartyImageGroup? group = null);

    /// Fetch an image on demand.
    Task<SocialResult<byte[]>> GetImageAsync(Guid messageId);

    void MarkRead();
    /// <summary>
    /// Raised for each new message; Changed covers any change to the list.
    /// </summary>
    event Action<PartyMessage>? Received;
    event Action? Changed;
}
