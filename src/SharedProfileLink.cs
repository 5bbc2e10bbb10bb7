namespace Lanvodex;

/// <summary>
/// One entry on the "active links" list — a page the player shared: the game,
/// the site, the URL as visited, when it was read, and the extracted player
/// facts.
/// </summary>
public sealed record SharedProfileLink(
    string LinkId,
    string Game,
    string Site,
    string Url,
    DateTime? AsOf,
    IReadOnlyList<string> Facts);
