using System.Text.Json;

namespace Lanvodex;

/// <summary>
/// A local debug record of each backend request: one JSON line per request appended to
/// %APPDATA%\Lanvodex\debug\{user}\requests.jsonl. Never throws into the request it describes.
/// </summary>
public static class RequestLog
{
    private static readonly object Gate = new();

    public static void Record(object entry)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Lanvodex", "debug", UserScope.CurrentUserId ?? "_no_user");
            string line = JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, entry }) + Environment.NewLine;
            lock (Gate)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "requests.jsonl"), line);
            }
        }
        catch { }
    }
}
