namespace Lanvodex;

/// Display names and helpers for the two WoW flavors the integration knows about:
///   • Retail — "World of Warcraft", the default flavor.
///   • Forever — "World of Warcraft: Forever".
public static class WowGames
{
    public const string RetailName = "World of Warcraft";
    public const string ForeverName = "World of Warcraft: Forever";

    /// <summary>
    /// Only the two exact names are recognised; any other string, including a differently cased
    /// one, is not WoW.
    /// </summary>
    public static WowFlavor? FlavorOf(string gameName) => gameName switch
    {
        RetailName => WowFlavor.Retail,
        ForeverName => WowFlavor.Forever,
        _ => null,
    };

    public static bool IsWow(string gameName) => FlavorOf(gameName) is not null;

    /// <summary>
    /// Any flavor other than Forever, including a value outside the enum, maps to the retail name.
    /// </summary>
    public static string GameName(WowFlavor flavor) => flavor switch
    {
        WowFlavor.Forever => ForeverName,
        _ => RetailName,
    };

    /// All known WoW flavors.
    public static readonly WowFlavor[] All = [WowFlavor.Retail, WowFlavor.Forever];
}
