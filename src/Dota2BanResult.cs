/*
 * Mutable result: grid-found flag, banned hero list, detection milliseconds and a debug JSON
 * string.
 */
namespace Lanvodex;

public sealed class Dota2BanResult
{
    public bool GridFound { get; set; }
    public List<string> BannedHeroes { get; set; } = new();
    public long DetectMs { get; set; }
    public string DebugJson { get; set; } = "";
}
