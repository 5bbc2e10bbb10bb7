using System;
using System.Text.Json;

namespace Lanvodex;

// One "Want me to research...?" offer: a topic the model offered to look
// up, awaiting the player's next turn.
public sealed record ResearchOffer(string OfferId, string Topic, string Kind,
    bool Capped)
{
    // Kind falls back to "other" when the frame carries none; an offer
    // without an id or a topic is dropped.
    public static ResearchOffer Parse(JsonElement frame)
    {
        // An offer whose offerId is missing or not a JSON string is dropped before any other field
        // is read.
        if (!frame.TryGetProperty("offerId", out var oid)
            || oid.ValueKind != JsonValueKind.String)
            return null;
        string topic = frame.TryGetProperty("topic", out var t) ? (t.GetString() ?? "") : "";
        // A JSON null kind also falls back to "other", the same as a missing one.
        string kind = frame.TryGetProperty("kind", out var k) ? (k.GetString() ?? "other") : "other";
        bool capped = frame.TryGetProperty("capped", out var c) && c.ValueKind == JsonValueKind.True;
        // A topic that is empty or only whitespace drops the whole offer.
        return string.IsNullOrWhiteSpace(topic) ? null : new ResearchOffer(oid.GetString(), topic, kind, capped);
    }
}
