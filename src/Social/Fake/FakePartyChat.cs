/*
 * Fake party chat that checks and posts text, shared replies, Wingman replies and images into the
 * current party through the shared backend's PostToParty, always with countsAsUnread false. Each
 * send first validates its input, then awaits simulated latency, fails on NetworkDown, and checks
 * party membership under the backend's Gate lock before posting outside it. Image bytes are stored
 * in the backend's Images map keyed by message id so GetImageAsync can return them later, and a
 * sliding ten-minute queue of send times enforces the image rate limit. Events are raised through
 * the backend's Raise helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Timer = System.Threading.Timer;

namespace Lanvodex.Social.Fake;

internal sealed class FakePartyChat : IPartyChat
{
    private readonly FakePartyBackend b;
    /// <summary>
    /// Send times of accepted images, oldest first, forming the sliding ten-minute window for the
    /// image rate limit; read and changed only under b.Gate.
    /// </summary>
    private readonly Queue<DateTimeOffset> _imageTimes = new();
    public FakePartyChat(FakePartyBackend backend) => b = backend;

    public event Action<PartyMessage>? Received;
    public event Action? Changed;

    internal void RaiseChanged() => b.Raise(Changed);

    internal void RaiseReceived(PartyMessage message)
    {
        // The handler is copied first so an unsubscribe after the null check cannot leave a null
        // delegate to call.
        var handler = Received;
        if (handler is not null) b.Raise(() => handler(message));
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it without holding Gate.
    /// </summary>
    public IReadOnlyList<PartyMessage> Messages { get { lock (b.Gate) return b.Messages.ToList(); } }
    public int Unread { get { lock (b.Gate) return b.UnreadCount; } }

    public async Task<SocialResult> SendAsync(string text)
    {
        var body = (text ?? string.Empty).Trim();
        // Blank or whitespace-only text is reported as success and nothing is posted.
        if (body.Length == 0) return SocialResult.Success;
        // The length limit is checked on the trimmed body before any latency or network check.
        if (SocialLimits.MessageLength(body) > SocialLimits.PartyMessageMaxLength) return SocialError.MessageTooLong;
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        string me;
        lock (b.Gate)
        {
            if (b.CurrentParty is null) return SocialError.NotInParty;
            me = b.Me.DisplayName;
        }
        b.PostToParty(new PartyMessage(Guid.NewGuid(), PartyMessageKind.Text, DateTimeOffset.UtcNow,
            b.MeId, me, body), countsAsUnread: false);
        return SocialResult.Success;
    }

    public async Task<SocialResult> ShareReplyAsync(string? sourceGame, string replyText)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        string me;
        lock (b.Gate)
        {
            if (b.CurrentParty is null) return SocialError.NotInParty;
            me = b.Me.DisplayName;
        }
        // The reply is cut into a title and a body; with an empty reply both are empty strings.
        var (title, body) = SharedReplyText.Split(replyText);
        b.PostToParty(new PartyMessage(Guid.NewGuid(), PartyMessageKind.SharedReply, DateTimeOffset.UtcNow,
            b.MeId, me, body, SharedSourceGame: sourceGame, SharedTitle: title), countsAsUnread: false);
        return SocialResult.Success;
    }

    public async Task<SocialResult> PostWingmanReplyAsync(string text, WingmanContextSource context, string? game, string? usageEventId)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        string me;
        lock (b.Gate)
        {
            if (b.CurrentParty is null) return SocialError.NotInParty;
            if (!b.CurrentParty.WingmanEnabled) return SocialError.WingmanDisabled;
            me = b.Me.DisplayName;
        }
        // The sender id is null and the name is "Wingman"; the local user's id and name go in the
        // later fields together with game and context.
        b.PostToParty(new PartyMessage(Guid.NewGuid(), PartyMessageKind.Wingman, DateTimeOffset.UtcNow,
            null, "Wingman", text.Trim(), b.MeId, me, game, context), countsAsUnread: false);
        return SocialResult.Success;
    }

    public async Task<SocialResult> SendImageAsync(string caption, PartyImageUpload image, PartyImageGroup? group = null)
    {
        var text = (caption ?? string.Empty).Trim();
        if (SocialLimits.MessageLength(text) > SocialLimits.PartyMessageMaxLength) return SocialError.MessageTooLong;
        // GIFs get their own size cap; every other MIME type falls under the JPEG cap.
        var max = image.Mime == "image/gif" ? SocialLimits.PartyImageMaxGifBytes : SocialLimits.PartyImageMaxJpegBytes;
        // Empty and oversized images both return NotAllowed, before any latency is simulated.
        if (image.Bytes.Length == 0 || image.Bytes.Length > max) return SocialError.NotAllowed;
        await b.Latency();
        // ImageUploadFails simulates a failed upload and reports it as a network error.
        if (b.NetworkDown || b.ImageUploadFails) return SocialError.Network;
        string me;
        var now = DateTimeOffset.UtcNow;
        PartyMessage msg;
        lock (b.Gate)
        {
            if (b.CurrentParty is null) return SocialError.NotInParty;
            // Entries strictly older than ten minutes drop out. With a limit of 3 and sends at
            // minutes 0, 4 and 9, a send at minute 10 is refused (the minute-0 entry is exactly
            // ten minutes old and stays), while a send at minute 11 drops it and is allowed.
            while (_imageTimes.Count > 0 && now - _imageTimes.Peek() > TimeSpan.FromMinutes(10))
                _imageTimes.Dequeue();
            if (_imageTimes.Count >= SocialLimits.PartyImagesPer10Minutes) return SocialError.RateLimited;
            // Only attempts that pass the limit are recorded, so refused attempts do not extend
            // the window.
            _imageTimes.Enqueue(now);
            me = b.Me.DisplayName;
        }
        msg = new PartyMessage(Guid.NewGuid(), PartyMessageKind.Image, now,
            b.MeId, me, text, Attachment: new PartyAttachment(image.Mime, image.Width, image.Height,
                image.Bytes.Length, image.CaptureType, group));
        // Bytes are stored before the message is posted, so they are already there once listeners
        // see the message.
        lock (b.Gate) b.Images[msg.Id] = image.Bytes;
        b.PostToParty(msg, countsAsUnread: false);
        return SocialResult.Success;
    }

    public async Task<SocialResult<byte[]>> GetImageAsync(Guid messageId)
    {
        await b.Latency();
        if (b.NetworkDown) return SocialError.Network;
        lock (b.Gate)
        {
            return b.Images.TryGetValue(messageId, out var bytes)
                ? SocialResult<byte[]>.Success(bytes) : SocialError.NotFound;
        }
    }

    public void MarkRead()
    {
        bool changed;
        // Changed is raised only when there were unread messages to clear.
        lock (b.Gate) { changed = b.UnreadCount != 0; b.UnreadCount = 0; }
        if (changed) RaiseChanged();
    }
}
