/*
 * Sends party chat text, images, shared replies and wingman replies through one Post helper that
 * calls the party-message function and hands the returned message to the backend. The message list
 * and unread count live in the backend and are read under its Gate lock, and events go out through
 * b.Raise. Image bytes sit in a small cache with its own lock, filled both when an image is sent
 * and when one is downloaded from the url the server returns.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Lanvodex.Social.Fake;

namespace Lanvodex.Social.Supabase;

// Party chat over the party-message Edge Function. The dictionary keeps the
// bytes of the 40 most recently sent or downloaded images.
internal sealed class SupabasePartyChat : IPartyChat
{
    private readonly SupabaseSocialBackend b;

    internal void RaiseChanged() => b.Raise(Changed);
    internal void RaiseReceived(PartyMessage message)
    {
        // Copying the delegate first means a handler removed after this check is not read as null
        // later; the copy is what b.Raise runs.
        Action<PartyMessage> handler = Received;
        if (handler != null) b.Raise(() => handler(message));
    }

    private const int ImageCacheSize = 40;
    /// <summary>
    /// Both collections are changed together under lock(_images); _imageOrder records insertion
    /// order for eviction.
    /// </summary>
    private readonly Dictionary<Guid, byte[]> _images = new Dictionary<Guid, byte[]>();
    private readonly LinkedList<Guid> _imageOrder = new LinkedList<Guid>();

    public SupabasePartyChat(SupabaseSocialBackend backend) => b = backend;

    public event Action<PartyMessage> Received;
    public event Action Changed;

    public System.Collections.Generic.IReadOnlyList<PartyMessage> Messages
    { get { lock (b.Gate) return System.Linq.Enumerable.ToList(b.Messages); } }

    public int Unread { get { lock (b.Gate) return b.UnreadCount; } }

    public async Task<SocialResult> SendAsync(string text)
    {
        string body = (text ?? "").Trim();
        // Empty or whitespace-only text sends nothing and still reports success.
        if (body.Length == 0) return SocialResult.Success;   // whitespace only
        if (SocialLimits.MessageLength(body) > SocialLimits.PartyMessageMaxLength)
            return SocialError.MessageTooLong;
        return await Post(new { op = "send", text = body });
    }

    public async Task<SocialResult> SendImageAsync(string caption, PartyImageUpload image,
                                                   PartyImageGroup group = null)
    {
        string description = (caption ?? "").Trim();
        if (SocialLimits.MessageLength(description) > SocialLimits.PartyMessageMaxLength)
            return SocialError.MessageTooLong;
        // Only image/gif gets the GIF cap; any other mime uses the JPEG cap, and zero bytes or
        // more than the cap fail with NotAllowed before any upload.
        int cap = image.Mime == "image/gif" ? SocialLimits.PartyImageMaxGifBytes : SocialLimits.PartyImageMaxJpegBytes;
        if (image.Bytes.Length == 0 || image.Bytes.Length > cap)
            return SocialError.NotAllowed;
        // The callback caches the uploaded bytes under the id the server assigned, so a later
        // GetImageAsync for that message needs no download.
        return await Post(new
        {
            op = "image",
            text = description,
            image = Convert.ToBase64String(image.Bytes),
            mime = image.Mime,
            width = image.Width,
            height = image.Height,
            captureType = SocialJson.CaptureTypeName(image.CaptureType),
            group = group == null ? null : new { id = group.Id, index = group.Index, count = group.Count },
        }, onMessage: id => RememberImage(id, image.Bytes));
    }

    private void RememberImage(Guid id, byte[] bytes)
    {
        lock (_images)
        {
            // A repeated id keeps its first bytes and position. A cache hit never moves an entry,
            // so eviction goes by insertion order: with 40 entries, the 41st removes the
            // oldest-added id.
            if (_images.ContainsKey(id)) return;
            _images[id] = bytes;
            _imageOrder.AddLast(id);
            while (_imageOrder.Count > ImageCacheSize)
            { _images.Remove(_imageOrder.First.Value); _imageOrder.RemoveFirst(); }
        }
    }

    /// <summary>
    /// One shared client with a 30-second timeout serves every image download.
    /// </summary>
    private static readonly HttpClient Download =
        new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<SocialResult<byte[]>> GetImageAsync(Guid messageId)
    {
        lock (_images)
        {
            if (_images.TryGetValue(messageId, out var cached)) return SocialResult<byte[]>.Success(cached);
        }
        SocialApi.Reply r = await b.Api.CallAsync("party-message",
            new { op = "media", messageId }, authenticated: true).ConfigureAwait(false);
        if (!r.Ok) return r.Error;
        string url = SocialJson.Str(r.Body, "url");
        // A success reply without a url counts as NotFound.
        if (string.IsNullOrEmpty(url)) return SocialError.NotFound;
        // Any exception from the download, a timeout included, becomes Network.
        try
        {
            byte[] data = await Download.GetByteArrayAsync(url).ConfigureAwait(false);
            RememberImage(messageId, data);
            return SocialResult<byte[]>.Success(data);
        }
        catch (Exception) { return SocialError.Network; }
    }

    public async Task<SocialResult> ShareReplyAsync(string sourceGame, string replyText)
    {
        (string title, string advice) = SharedReplyText.Split(replyText);
        return await Post(new { op = "share", sourceGame, title, advice });
    }

    public async Task<SocialResult> PostWingmanReplyAsync(string text, WingmanContextSource context,
                                                           string game, string usageEventId)
    {
        // A wingman reply without a usage event id is refused locally.
        if (string.IsNullOrWhiteSpace(usageEventId)) return SocialError.NotAllowed;
        return await Post(new
        {
            op = "wingman",
            text = (text ?? "").Trim(),
            context = SocialJson.ContextName(context),
            game,
            usageEventId,
        });
    }

    private async Task<SocialResult> Post(object body, Action<Guid> onMessage = null)
    {
        Guid? partyId;
        lock (b.Gate) partyId = b.CurrentParty?.Id;
        // The cached party id is only checked here; it is not added to the request body.
        if (partyId is null) return SocialError.NotInParty;
        SocialApi.Reply r = await b.Api.CallAsync("party-message", body, authenticated: true).ConfigureAwait(false);

        if (!r.Ok) return r.Error;
        // A success reply without a message object still counts as success but adds nothing
        // locally.
        if (r.Body.TryGetProperty("message", out JsonElement m) && m.ValueKind == JsonValueKind.Object)
        {
            var message = SocialJson.Message(m);
            // The callback runs before OnPartyMessage, so image bytes are cached before the
            // backend handles the message.
            onMessage?.Invoke(message.Id);
            b.OnPartyMessage(message, SocialJson.OptId(m, "partyId"));
        }
        return SocialResult.Success;
    }

    public void MarkRead()
    {
        bool changed;
        // Changed is raised only if the count was nonzero, and outside the lock.
        lock (b.Gate) { changed = b.UnreadCount != 0; b.UnreadCount = 0; }
        if (changed) RaiseChanged();
    }
}
