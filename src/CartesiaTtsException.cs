namespace Lanvodex;

/// <summary>
/// A speech request that failed, with the kind the players report; a limit refusal also names its
/// window ("daily" or "weekly"), when it resets and the meter it counts against.
/// </summary>
public sealed class CartesiaTtsException : Exception
{
    public CartesiaTtsException(TtsFailureKind kind, string message) : base(message) => Kind = kind;

    public TtsFailureKind Kind { get; }
    public string? LimitWindow { get; init; }
    public string? LimitResetsAt { get; init; }
    public string? LimitMeter { get; init; }
}
