namespace Lanvodex;

/// <summary>
/// The current user's identity, or null when none is set.
/// </summary>
public static class UserScope
{
    /// <summary>
    /// One static value for the whole process, not per thread or request.
    /// </summary>
    public static string? CurrentUserId { get; set; }
}
