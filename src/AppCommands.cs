using System;
using System.Collections.Generic;

namespace Lanvodex;

/// <summary>
/// Groups stream resources so they are disposed together. Dispose disposes them all unless
/// ownership was handed off first.
/// </summary>
internal sealed class StreamOwnership : IDisposable
{
    private bool _handedOff;
    private readonly List<IDisposable> _items = new();

    /// <summary>
    /// The first item is disposed last, because Release walks the list backwards.
    /// </summary>
    public StreamOwnership(IDisposable first) { _items.Add(first); }

    public void Add(params IDisposable[] more) => _items.AddRange(more);

    /// <summary>
    /// After this call, Dispose does nothing, so whoever took the streams must call Release or
    /// dispose them itself.
    /// </summary>
    public bool HandOff()
    {
        _handedOff = true;
        return true;
    }

    /// <summary>
    /// Release ignores the hand-off flag, and calling it twice disposes every item twice.
    /// </summary>
    public void Release()
    {
        // Disposal runs in reverse order of adding. Items added later, which may wrap earlier
        // ones, close before the things they depend on.
        for (int i = _items.Count - 1; i >= 0; i--)
        {
            // A throwing Dispose is swallowed so the remaining items are still released.
            try { _items[i].Dispose(); } catch { /* disposal is best-effort */ }
        }
    }

    public void Dispose()
    {
        if (!_handedOff) Release();
    }
}

public sealed record RememberedFromLink(
    string LinkId,
    string Site,
    string Game,
    string Line,
    int FactCount);

/// <summary>
/// The string defaults are empty rather than null, so Text and Model are never null unless a caller
/// sets them to null.
/// </summary>
public class ChatApiResponse
{
    public string Text { get; set; } = "";
    public string Model { get; set; } = "";

    // The play-memory summary for the pill: provenance + fact count, never
    // fact text, and the site name only, never its URL.
    public RememberedFromLink Remembered { get; set; }
    public IReadOnlyList<string> Seen { get; set; }
    public int? ReattachTurns { get; set; }
    public double? ReattachMinutes { get; set; }

    // The settled facts of this request's confirmed match. Null when no
    // match was confirmed.
    public ChatMatchFacts MatchFacts { get; set; }
    public bool UsedPlayerData { get; set; }

    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public int WebSearches { get; set; }
    /// <summary>
    /// The cost is an estimate in US dollars, carried alongside the token and web-search counts it
    /// relates to.
    /// </summary>
    public double EstimatedCostUsd { get; set; }
    public string UsageEventId { get; set; }
    public string SessionId { get; set; }
    public bool SessionLimitReached { get; set; }

    // The chat model signalled a typed upstream failure (X-Lanvodex-Error).
    public bool IsError { get; set; }

    // Typed limit failure: "review_cap" (the once-per-day window),
    // "rate_limited" (retry after the hint), or "degraded". Null for an
    // ordinary answer.
    public string LimitKind { get; set; }
    public int? LimitRetryAfterSeconds { get; set; }

    // When withheld: the moment the window reopens. Null when the envelope
    // carried no time.
    public string LimitResetsAt { get; set; }
    public string LimitWindow { get; set; }

    // This request's transcript arrived without a first message.
    public bool EmptyTranscript { get; set; }

    // The model's read of the player's last exchange as a proposal, when one
    // exists. Absent otherwise.
    public string OfferReply { get; set; }   // open|accept|decline|defer|not_an_offer
    public string OfferKind { get; set; }    // candidate kind (open proposals only)

    public string OfferId { get; set; } // the adopt round-trip key
    // The memory extraction this request ran: ran|disabled|failed|skipped.
    // Null for a pre-memory server.
    public string MemoryExtractionStatus { get; set; }
    /// <summary>
    /// Inserted and merged counts describe what happened to the extracted facts.
    /// </summary>
    public int MemoryFactsExtracted { get; set; }
    public int MemoryFactsInserted { get; set; }
    public int MemoryFactsMerged { get; set; }
    public int MemoryExtractionInputTokens { get; set; }
    public int MemoryExtractionOutputTokens { get; set; }
    public double MemoryExtractionCostUsd { get; set; }
}

public class Dota2PicksResponse
{
    public string Text { get; set; } = "";
    public string Model { get; set; } = "";
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public int WebSearches { get; set; }
    public double EstimatedCostUsd { get; set; }
    public string UsageEventId { get; set; }
    public string SessionId { get; set; }
    public bool SessionLimitReached { get; set; }

    // The pick model signalled a typed upstream failure (X-Lanvodex-Error).
    public bool IsError { get; set; }

    // Player-facing cause for a detection problem.
    public string DetectionNote { get; set; }

    // Hero name the endpoint resolved as the player's pick, if any.
    public string PlayerPick { get; set; }
    public List<DraftSlot> Detection { get; set; }
    public string PlayerProfileFetchOutcome { get; set; }
}

// One parsed slot verdict.
public class DraftSlot
{
    public string Side { get; set; }
    public bool IsMine { get; set; }
    public string EntityName { get; set; }
    public string EntitySlug { get; set; }
    /// <summary>
    /// Status defaults to an empty string rather than null when no verdict is set.
    /// </summary>
    public string Status { get; set; } = "";   // CONFIRMED | UNCERTAIN | NONE | EMPTY
    public double? Similarity { get; set; }
    public string Role { get; set; }
    public bool? Locked { get; set; }
    public ArbitrationInfo Arbitration { get; set; }

    // Display slot index.
    public int? SlotIndex { get; set; }
}

public class ArbitrationInfo
{
    public bool Fired { get; set; }
    public string Hero { get; set; }
    public double CaptureSim { get; set; }
    public double CaptureMargin { get; set; }
    public bool CoverageOk { get; set; }
}

public class ChatMessage
{
    /// <summary>
    /// A message defaults to the user role with empty text.
    /// </summary>
    public string Role { get; set; } = "user";
    public string Text { get; set; } = "";

    // The match this message refers to; null when it names none.
    public string MatchId { get; set; }
}

// The confirmed match's settled facts. StatedRole/StatedPosition carry the
// player's settled answer; NextMatchRole is null unless it was asserted.
public record ChatMatchFacts(
    string MatchId,
    string StatedRole,
    int? StatedPosition,
    IReadOnlyList<string> Radiant,
    IReadOnlyList<string> Dire,
    string NextMatchRole = null);
