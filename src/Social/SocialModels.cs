namespace Lanvodex.Social;

/// <summary>The outcome of a service call: a value, or the error that stopped it.</summary>
public readonly record struct SocialResult<T>(T? Value, SocialError Error)
{
    /// <summary>
    /// A success holds whatever value it was given, which can be null.
    /// </summary>
    public bool Ok => Error == SocialError.None;

    public static SocialResult<T> Success(T value) => new(value, SocialError.None);

    /// <summary>
    /// A failure carries the default value for T, so check Ok before reading Value.
    /// </summary>
    public static SocialResult<T> Fail(SocialError error) => new(default, error);

    /// <summary>
    /// Lets a method that returns a result also return a bare SocialError; that converts to a
    /// failure.
    /// </summary>
    public static implicit operator SocialResult<T>(SocialError error) => new(default, error);
}

public readonly record struct SocialResult(SocialError Error)
{
    public bool Ok => Error == SocialError.None;

    /// <summary>
    /// A property that returns a new None-error result on every read.
    /// </summary>
    public static SocialResult Success => new(SocialError.None);

    public static SocialResult Fail(SocialError error) => new(error);

    public static implicit operator SocialResult(SocialError error) => new(error);
}

/// <summary>My profile, as the service reports it.</summary>
public sealed record SocialProfile(
    Guid UserId,
    string DisplayName,
    string FriendCode,
    FriendAddPolicy AddPolicy,
    bool ShowWhatImPlaying,
    bool FindMeThroughSteam,
    string? AvatarUrl = null);

/// <summary>One friend in my list, with their avatar.</summary>
public sealed record Friend(Guid UserId, string DisplayName, string? AvatarUrl, bool MutedByMe, DateTimeOffset FriendsSince);
